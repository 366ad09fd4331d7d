/*
 * The host's part for the tests: loads DemoModule as the game would (Register, Load, then
 * LoadContent), builds rooms in code and runs frames. The host is static state, so the tests run
 * one at a time and each starts from a clean host.
 */
using Celeste;
using Celeste.Mod;
using CelesteDemoHelp;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Gives each test a fresh module on a reset host. The constructor first returns the static
    /// engine, input, audio, draw records, random seed and module statics to their starting values,
    /// then brings the module up. Dispose unloads the module again. The helpers build rooms as tile
    /// grids, add entity data, load a room through the real LevelLoader, step frames and read or
    /// write private fields by reflection.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// The sid the module treats as its pack. Other sids such as "Celeste/1" or "other/set/1"
        /// show stock behaviour in the tests.
        /// </summary>
        public const string Pack = "midato/blizzard/1";
        /// <summary>
        /// xUnit builds a new test class instance for each test, so each test registers and unloads
        /// its own module.
        /// </summary>
        protected readonly DemoModule Module = new DemoModule();

        protected HostTest()
        {
            Engine.Scene = null;
            // Clears the scene left by the previous test, with one update so the change takes
            // effect before anything else is set up.
            Engine.Update();
            Engine.ContentDirectory = AppContext.BaseDirectory;
            GFX.Game = Atlas.FromDirectory(Path.Combine(AppContext.BaseDirectory, "Graphics", "Atlases", "Gameplay"));
            // A fixed seed, so counts that rest on Calc.Random repeat from run to run.
            Calc.Random = new Random(1);
            Audio.Played.Clear();
            Audio.MusicParams.Clear();
            Input.Rumbles.Clear();
            Input.Dash.Pressed = false;
            Input.CrouchDash.Pressed = false;
            Draw.Calls.Clear();
            GFX.Drawn.Clear();
            FMOD.Studio.EventInstance.Stopped.Clear();
            Glitch.Value = 0f;
            Settings.Instance.DisableFlashes = false;
            Everest.Modules.Clear();
            // These module statics keep their values between tests, so each one is put back to its
            // start value here. windSpeed in particular is read by the snow tests.
            SetStatic(typeof(DemoCoyote), "newTrack", 0);
            SetStatic(typeof(DemoCoyote), "lastTracks", new int[] { 0, 0, 0 });
            SetStatic(typeof(DemoCoyote), "killTimer", 0);
            SetStatic(typeof(FrostSpikes), "hasBeenAdded", false);
            SetStatic(typeof(DemoModule), "windSpeed", 0f);
            DemoCoyote.Respawned();
            // Name and version are set before Register.
            Module.Metadata.Name = "CelesteDemoHelp";
            Module.Metadata.Version = new Version(1, 0, 0);
            Everest.Register(Module);
            Module.Load();
            Module.LoadContent(true);
        }

        public void Dispose()
        {
            Module.Unload();
        }

        /// <summary>
        /// Finds only static non-public fields; a wrong name gives a null FieldInfo, and the call
        /// then throws NullReferenceException.
        /// </summary>
        protected static void SetStatic(Type type, string name, object value)
        {
            type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        }

        /// <summary>
        /// Looks on the runtime type, so a private field declared only in a base class is not
        /// found.
        /// </summary>
        protected static T Private<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        /// <summary>
        /// A room of empty tiles with the given boxes of solid tiles (in tiles).
        /// </summary>
        protected static LevelData Room(string name = "a-1", int x = 0, int y = 0, int width = 640, int height = 184, params Rectangle[] solids)
        {
            // There are height / 8 rows of width / 8 characters, and a cell is '1' when any solid
            // rectangle contains its (column, row). A 640x184 room gives 23 rows of 80. Leftover
            // pixels below 8 are dropped, and so is the trailing newline.
            StringBuilder grid = new StringBuilder();
            for (int row = 0; row < height / 8; row++)
            {
                for (int column = 0; column < width / 8; column++)
                {
                    grid.Append(solids.Any(s => s.Contains(column, row)) ? '1' : '0');
                }
                grid.Append('\n');
            }
            return new LevelData { Name = name, Bounds = new Rectangle(x, y, width, height), Solids = grid.ToString().TrimEnd('\n') };
        }

        protected static void AddEntity(LevelData room, string name, float x, float y, int width = 0, int height = 0)
        {
            // IDs count up from 1 in the order entities are added, so a room's second entity has
            // ID 2.
            room.Entities.Add(new EntityData { Name = name, Position = new Vector2(x, y), Width = width, Height = height, ID = room.Entities.Count + 1 });
        }

        /// <summary>
        /// Loads the room through the level loader and hands over the level, then runs one frame.
        /// </summary>
        protected static Level Load(LevelData room, string sid = Pack, AreaMode mode = AreaMode.Normal)
        {
            // A room without spawns gets one at (20,160) from its top-left, so the loader has
            // somewhere to put the player.
            if (room.Spawns.Count == 0)
            {
                room.Spawns.Add(new Vector2(room.Bounds.X + 20, room.Bounds.Y + 160));
            }
            Engine.Scene = new LevelLoader(new Session(new AreaKey(sid, mode)) { LevelData = room });
            Engine.Update();
            Engine.Update();
            // The cast throws if the two updates have not yet left a Level as the scene.
            return (Level)Engine.Scene;
        }

        protected static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.Update();
            }
        }

        protected static T Find<T>() where T : Entity
        {
            // The first tracked entity of that type, or null when there is none.
            return Engine.Scene.Tracker.GetEntity<T>();
        }

        protected static List<T> All<T>() where T : Entity
        {
            return Engine.Scene.Tracker.GetEntities<T>();
        }
    }
}
