/*
 * Changes CelesteTAS hitbox view for frost spikes. While a FrostSpikes entity draws its debug view
 * and the player is at most 6 px tall, its circle draws become a red pixel outline. Load and
 * Unload add and remove the same two hooks.
 */
using System;
using Monocle;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TAS.EverestInterop;
using Celeste.Mod;

namespace CelesteDemoHelp {
    public static class HitboxFixer {
        /// <summary>
        /// True only inside a FrostSpikes DebugRender call, so circles of other entities draw
        /// normally.
        /// </summary>
        private static bool drawingHitboxes = false;
        public static void Load() {

            On.Monocle.Entity.DebugRender += EntityOnDebugRender;
            On.Monocle.Draw.Circle_Vector2_float_Color_int += ModDrawCircle;
        }
        public static void Unload() {
            On.Monocle.Entity.DebugRender -= EntityOnDebugRender;
            On.Monocle.Draw.Circle_Vector2_float_Color_int -= ModDrawCircle;
        }

        /// <summary>
        /// Needs CelesteTAS 3.0 or newer with ShowHitboxes on; the settings read sits in
        /// ShowHitboxes so it is reached only after the dependency check passes.
        /// </summary>
        private static bool CheckSettings() {
            if (Celeste.Mod.Everest.Loader.DependencyLoaded(
                new EverestModuleMetadata() {
                    Name = "CelesteTAS",
                    Version = new Version(3, 0)
                })
            )
                return ShowHitboxes();
            return false;
        }
        private static bool ShowHitboxes() {
            return CelesteTasModule.Settings.ShowHitboxes;
        }

        private static void EntityOnDebugRender(On.Monocle.Entity.orig_DebugRender orig, Entity self, Camera camera) {
            var player = Engine.Scene.Tracker.GetEntity<Celeste.Player>();
            if (self is FrostSpikes && player != null && player.Height <= 6f)
                drawingHitboxes = true;
            orig(self, camera);
            drawingHitboxes = false;
        }
        private static void ModDrawCircle(On.Monocle.Draw.orig_Circle_Vector2_float_Color_int orig, Vector2 center, float radius, Color color, int resolution) {
            if (!drawingHitboxes || !CheckSettings()) {
                orig(center, radius, color, resolution);
                return;
            }
            // Top-left of a 12x12 box. Side columns cover rows 3-8; top and bottom rows 1 and 10
            // cover columns 2-9; single pixels join the corners.
            int x = (int)center.X - 6;
            int y = (int)center.Y - 6;

            Draw.Rect(x + 0, y + 3, 1, 6, Color.Red);
            Draw.Rect(x + 11, y + 3, 1, 6, Color.Red);
            Draw.Rect(x + 2, y + 1, 8, 1, Color.Red);
            Draw.Rect(x + 2, y + 10, 8, 1, Color.Red);

            Draw.Rect(x + 0, y + 3, 1, 6, Color.Red);
            Draw.Rect(x + 2, y + 1, 8, 1, Color.Red);
            Draw.Rect(x + 1, y + 2, 1, 1, Color.Red);
            Draw.Rect(x + 10, y + 2, 1, 1, Color.Red);
            Draw.Rect(x + 1, y + 9, 1, 1, Color.Red);
            Draw.Rect(x + 10, y + 9, 1, 1, Color.Red);
        }
    }
}
