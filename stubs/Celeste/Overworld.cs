/*
 * Stand-in for the host game's overworld, its menu snow, the map editor and screen wipes.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;

namespace Celeste
{
    public class Overworld : Scene
    {
        public Oui Current;
    }

    public class Oui : Entity
    {
    }

    public class OuiChapterSelect : Oui
    {
        private string currentLevelSet;
    }

    public class OuiChapterPanel : Oui
    {
        public AreaKey Area;
    }

    public class OuiMainMenu : Oui
    {
    }

    public class OuiFileSelect : Oui
    {
    }

    public class MountainModel
    {
    }

    public class Snow3D : Entity
    {
        private readonly List<Particle> particles = new List<Particle>();

        public Snow3D(MountainModel model)
        {
            On.Celeste.Snow3D.CallCtor((self, m) => self.Fill(), this, model);
        }

        private void Fill()
        {
            for (int i = 0; i < 400; i++)
            {
                Particle particle = new Particle(this, 1f);
                particles.Add(particle);
                Add(particle);
            }
        }

        public override void Update()
        {
            On.Celeste.Snow3D.CallUpdate(self => self.UpdateComponents(), this);
        }

        private void UpdateComponents()
        {
            base.Update();
        }

        /// <summary>
        /// A flake somewhere in a 40-unit cube; the view is the middle of it along X and Y.
        /// </summary>
        public class Particle : Component
        {
            public Vector3 Position;

            public Particle(Snow3D manager, float size) : base(false, true)
            {
                Position = new Vector3(Calc.Random.Range(-20f, 20f), Calc.Random.Range(-20f, 20f), Calc.Random.Range(-20f, 20f));
            }

            private bool InLastView()
            {
                return Math.Abs(Position.X) < 10f && Math.Abs(Position.Y) < 10f;
            }
        }
    }

    /// <summary>
    /// Percent runs from 0 to 1 over Duration; onComplete is called when it gets there.
    /// </summary>
    public abstract class ScreenWipe
    {
        public static Color WipeColor = Color.Black;
        public Scene Scene;
        public bool WipeIn;
        public float Percent;
        public float Duration = 0.5f;
        public bool Completed;
        private readonly Action onComplete;

        public ScreenWipe(Scene scene, bool wipeIn, Action onComplete = null)
        {
            Scene = scene;
            WipeIn = wipeIn;
            this.onComplete = onComplete;
        }

        public virtual void Update(Scene scene)
        {
            if (Completed)
            {
                return;
            }
            Percent = Calc.Approach(Percent, 1f, Engine.DeltaTime / Duration);
            if (Percent >= 1f)
            {
                Completed = true;
                onComplete?.Invoke();
            }
        }

        public virtual void Render(Scene scene)
        {
        }
    }
}

namespace Celeste.Editor
{
    /// <summary>
    /// A room as the editor shows it, in tile units: solids and backs are the runs of tiles in
    /// each row.
    /// </summary>
    public class LevelTemplate
    {
        public string Name;
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public List<Vector2> Spawns;
        internal LevelData Data;
        private List<Rectangle> solids;
        private List<Rectangle> backs;

        public LevelTemplate(LevelData data)
        {
            Data = data;
            Name = data.Name;
            X = data.Bounds.X / 8;
            Y = data.Bounds.Y / 8;
            Width = data.Bounds.Width / 8;
            Height = data.Bounds.Height / 8;
            Spawns = new List<Vector2>(data.Spawns);
            solids = LevelData.TileRuns(data.Solids);
            backs = LevelData.TileRuns(data.Bg);
        }

        public void Resize(Vector2 size)
        {
            Width = (int)size.X;
            Height = (int)size.Y;
        }
    }

    public class MapEditor : Scene
    {
        public AreaKey Area;
        public LevelTemplate PlayedLevel;
        public Vector2 PlayedAt;
        private readonly List<LevelTemplate> levels = new List<LevelTemplate>();

        /// <summary>
        /// reloadMapData is passed on but never read here, while the game's editor reloads the map
        /// data when it is true.
        /// </summary>
        public MapEditor(AreaKey area, bool reloadMapData = true)
        {
            On.Celeste.Editor.MapEditor.CallCtor((self, a, reload) => self.Fill(a), this, area, reloadMapData);
        }

        private void Fill(AreaKey area)
        {
            Area = area;
            foreach (LevelData data in MapData.Maps[area.SID])
            {
                levels.Add(new LevelTemplate(data));
            }
        }

        /// <summary>
        /// Starts play in the template's room at the given point.
        /// </summary>
        private void LoadLevel(LevelTemplate level, Vector2 at)
        {
            On.Celeste.Editor.MapEditor.CallLoadLevel((self, l, point) =>
            {
                self.PlayedLevel = l;
                self.PlayedAt = point;
                Engine.Scene = new LevelLoader(new Session(self.Area) { LevelData = l.Data, RespawnPoint = point });
            }, this, level, at);
        }
    }
}
