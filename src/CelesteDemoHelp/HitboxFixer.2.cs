using System;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using TAS;

namespace CelesteDemoHelp
{
    public static class HitboxFixer
    {
        private static bool drawingHitboxes;
        
        public static void Load()
        {
            On.Monocle.Entity.DebugRender += EntityListOnDebugRender;
            On.Monocle.Draw.Circle_Vector2_float_Color_int += ModDrawCircle;
        }
        
        public static void Unload()
        {
            On.Monocle.Entity.DebugRender -= EntityListOnDebugRender;
            On.Monocle.Draw.Circle_Vector2_float_Color_int -= ModDrawCircle;
        }

        private static bool CheckSettings()
        {
            if(Celeste.Mod.Everest.Loader.DependencyLoaded(new Celeste.Mod.EverestModuleMetadata
            {
                Name = "CelesteTAS",
                Version = new Version(3, 0)
            }))
            {
                return hasSettings();
            }
            
            return false;
        }

        private static bool hasSettings()
        {
            return GlobalVariables.TasSettings.ShowHitboxes;
        }

        private static void EntityListOnDebugRender(On.Monocle.Entity.orig_DebugRender orig, Entity self, Camera camera)
        {
            var player = Monocle.Engine.Scene.Tracker.GetEntity<Player>();
            if (player != null)
            {
                // Trigger for spikes
                if (self is FrostSpikes)
                {
                    if (player.Height <= 6f)
                    {
                        drawingHitboxes = true;
                    }
                }
            }

            orig.Invoke(self, camera);
            drawingHitboxes = false;
        }
        
        private static void ModDrawCircle(On.Monocle.Draw.orig_Circle_Vector2_float_Color_int orig, Vector2 center, float radius, Color color, int resolution)
        {
            // If we aren't drawing a Circle given our conditions, just run regularly
            if (!drawingHitboxes || !CheckSettings())
            {
                orig.Invoke(center, radius, color, resolution);
                return;
            }
            // X and Y are the "proper" values, for drawing in the correct place
            int x = (int)center.X - 6;
            int y = (int)center.Y - 6;
            
            // Side lines because there are odd differences
            Draw.Rect(x, y + 3, 1f, 6f, Color.Red);
            Draw.Rect(x + 11, y + 3, 1f, 6f, Color.Red);
            
            // Core shape
            Draw.Rect(x + 2, y + 1, 8f, 1f, Color.Red);
            Draw.Rect(x + 2, y + 10, 8f, 1f, Color.Red);
            Draw.Rect(x, y + 3, 1f, 6f, Color.Red);
            Draw.Rect(x + 2, y + 1, 8f, 1f, Color.Red);
            
            // Fill in the corners (the points in each that... stick in, the other ones stick out)
            Draw.Rect(x + 1, y + 2, 1f, 1f, Color.Red);
            Draw.Rect(x + 10, y + 2, 1f, 1f, Color.Red);
            Draw.Rect(x + 1, y + 9, 1f, 1f, Color.Red);
            Draw.Rect(x + 10, y + 9, 1f, 1f, Color.Red);
        }
    }
}
