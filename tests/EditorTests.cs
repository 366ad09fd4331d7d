/*
 * Issue 7's jobs: the map editor's room edits and a-5 start, the overworld's blizzard snow and the
 * snowflake screen wipe.
 */
using Celeste;
using Celeste.Editor;
using CelesteDemoHelp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Checks how the map editor turns pack rooms into templates and where it starts play, how the
    /// overworld snow grows, thins and resets with the shown screen, and how the snowflake wipe
    /// draws and advances. Private state is reached by reflection: the editor's template list, its
    /// LoadLevel method, the snow's particle list, the module's static wind speed and the wipe's
    /// point tables. Editor() loads a throwaway level first and only then puts the test rooms under
    /// Pack in MapData.Maps, so the MapEditor constructor reads them. The snow and wipe tests count
    /// on HostTest having zeroed the wind and cleared the recorded draws before each test.
    /// </summary>
    public class EditorTests : HostTest
    {
        /// <summary>
        /// Flags covering private static and private instance members, used for every reflective
        /// lookup in this class.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// A one-tile-high run of solid tiles, in tile units, for Room's solids; R(6, 30, 2) covers
        /// columns 6 and 7 of row 30.
        /// </summary>
        private static Rectangle R(int x, int y, int w)
        {
            return new Rectangle(x, y, w, 1);
        }

        /// <summary>
        /// Reads the floats as x,y pairs, so the list must have an even length; each pair is
        /// appended after any spawns the room already has.
        /// </summary>
        private static LevelData Spawned(LevelData room, params float[] xy)
        {
            for (int i = 0; i < xy.Length; i += 2)
            {
                room.Spawns.Add(new Vector2(xy[i], xy[i + 1]));
            }
            return room;
        }

        /// <summary>
        /// The order matters because the tests compare templates by position; rooms[5] is c-2. The
        /// heart room also gets a background layer, taken from the Solids grid of a second room of
        /// the same size.
        /// </summary>
        private static List<LevelData> Rooms()
        {
            LevelData heart = Spawned(Room("heart", 0, 80, 320, 432, R(6, 30, 2), R(4, 31, 2), R(2, 40, 3)), 20, 400, 30, 400);
            heart.Bg = Room("bg", 0, 0, 320, 432, R(1, 12, 3), R(1, 31, 5)).Solids;
            // c-2 reuses runs that the editor moves or widens in a-5, b-1, a-6 and heart, yet it
            // is expected unchanged, so the reshaping is tied to those rooms rather than to the
            // runs themselves.
            Rectangle[] mixed = { R(24, 3, 5), R(35, 4, 3), R(1, 19, 4), R(2, 40, 3) };
            return new List<LevelData>
            {
                Room("a-secret"),
                Spawned(Room("a-5", 320, 80, 320, 184, R(24, 3, 5), R(10, 6, 4), R(25, 6, 3)), 20, 160, 100, 160, 200, 160),
                Room("a-6", 0, 0, 320, 184, R(1, 5, 3), R(2, 8, 3), R(1, 19, 4)),
                Room("b-1", 0, 0, 320, 184, R(35, 4, 3), R(36, 9, 2), R(35, 17, 2)),
                heart,
                Spawned(Room("c-2", 0, 0, 320, 432, mixed), 1, 2, 3, 4),
            };
        }

        /// <summary>
        /// The loaded sid decides whether the pack edits apply: with "Celeste/1" the same rooms
        /// come through untouched. Assigning MapData.Maps after Load keeps the loader from reading
        /// the test rooms.
        /// </summary>
        private static MapEditor Editor(List<LevelData> rooms, string loaded = Pack)
        {
            Load(Room("z-1"), loaded);
            MapData.Maps[Pack] = rooms;
            return new MapEditor(new AreaKey(Pack), true);
        }

        /// <summary>
        /// The editor's private template list, in the order the rooms were given.
        /// </summary>
        private static List<LevelTemplate> Levels(MapEditor editor)
        {
            return Private<List<LevelTemplate>>(editor, "levels");
        }

        /// <summary>
        /// Flattens a template into one comparable string: name, position and size in tiles, then
        /// the private solids and backs rectangles as x,y,w,h, then the spawn points. For example
        /// a-5 at pixel (320,80), sized 320x184, shows as 40,10 40x23, since 184 / 8 = 23.
        /// </summary>
        private static string Shape(LevelTemplate t)
        {
            Func<string, string> runs = name => string.Join(" ", Private<List<Rectangle>>(t, name).Select(r => $"{r.X},{r.Y},{r.Width},{r.Height}"));
            return $"{t.Name} {t.X},{t.Y} {t.Width}x{t.Height} s {runs("solids")} b {runs("backs")} p {string.Join(" ", t.Spawns.Select(v => $"{v.X},{v.Y}"))}";
        }

        [Fact]
        public void EditorReshapesPackRooms()
        {
            List<LevelData> rooms = Rooms();
            List<LevelTemplate> levels = Levels(Editor(rooms));

            // a-secret has no entry, so the pack drops it, and a-5 loses its middle spawn at
            // (100,160). In heart the window starts 31 tile rows down: y goes from 10 to 41,
            // height from 54 rows to 23, and rows 31 and 40 become rows 0 and 9 in both layers.
            // Rows above 31 are gone and the first spawn's Y drops by 31. a-6 and b-1 get their
            // edge runs moved, widened or thickened.
            Assert.Equal(new[]
            {
                "a-5 40,10 40x23 s 23,3,6,1 10,6,4,1 25,6,3,1 b  p 20,160 200,160",
                "a-6 0,0 40x23 s 0,5,4,1 2,8,3,1 0,18,5,2 b  p ",
                "b-1 0,0 40x23 s 30,4,8,1 36,9,2,1 35,17,2,1 b  p ",
                "heart 0,41 40x23 s 4,0,2,1 2,9,3,1 b 1,0,5,1 p 20,369 30,400",
                Shape(new LevelTemplate(rooms[5])),
            }, levels.Select(Shape));
        }

        [Fact]
        public void EditorLeavesRoomsOutsidePack()
        {
            List<LevelData> rooms = Rooms();
            List<LevelTemplate> levels = Levels(Editor(rooms, "Celeste/1"));

            // Outside the pack every room, a-secret included, matches what a plain LevelTemplate
            // builds from it.
            Assert.Equal(rooms.Select(r => Shape(new LevelTemplate(r))), levels.Select(Shape));
        }

        [Fact]
        public void EditorThrowsForPackA5WithOneSpawn()
        {
            Load(Room("z-1"));
            MapData.Maps[Pack] = new List<LevelData> { Spawned(Room("a-5"), 20, 160) };

            // A pack a-5 with only one spawn makes the constructor throw, so the a-5 edit needs
            // more than one spawn to work on.
            Assert.Throws<ArgumentOutOfRangeException>(() => new MapEditor(new AreaKey(Pack), true));
        }

        /// <summary>
        /// Sets the keyboard's held keys through its private static SetKeys, then calls the
        /// editor's private LoadLevel with the named template and the click point. The finally
        /// block empties the keys again so a held shift cannot leak into later tests; First throws
        /// if no template has that name.
        /// </summary>
        private static void Play(MapEditor editor, string name, Vector2 at, Keys? held = null)
        {
            MethodInfo setKeys = typeof(Keyboard).GetMethod("SetKeys", Hidden);
            setKeys.Invoke(null, new object[] { held == null ? new List<Keys>() : new List<Keys> { held.Value } });
            try
            {
                typeof(MapEditor).GetMethod("LoadLevel", Hidden).Invoke(editor, new object[] { Levels(editor).First(l => l.Name == name), at });
            }
            finally
            {
                setKeys.Invoke(null, new object[] { new List<Keys>() });
            }
        }

        [Fact]
        public void EditorStartsA5AtItsTemplate()
        {
            MapEditor editor = Editor(Rooms());

            // With no shift held, a pack a-5 ignores the click at (400,150) and starts at the
            // room's top-left corner (320,80), where the player also stands two frames later.
            Play(editor, "a-5", new Vector2(400, 150));
            Frames(2);

            Assert.Equal(new Vector2(320, 80), editor.PlayedAt);
            Assert.Equal(new Vector2(320, 80), Find<Player>().Position);
        }

        [Theory]
        [InlineData("a-5", Pack, Keys.LeftShift)]
        [InlineData("a-5", Pack, Keys.RightShift)]
        [InlineData("a-6", Pack, null)]
        [InlineData("a-5", "Celeste/1", null)]
        public void EditorStartsAtTheClick(string name, string loaded, Keys? held)
        {
            MapEditor editor = Editor(Rooms(), loaded);

            Play(editor, name, new Vector2(400, 150), held);

            Assert.Equal(new Vector2(400, 150), editor.PlayedAt);
        }

        /// <summary>
        /// Without a scene given, the snow goes on an Overworld whose current screen is the one
        /// passed in. Setting Engine.Scene lets Frames() update the snow.
        /// </summary>
        private static Snow3D Snow(Oui screen, Scene scene = null)
        {
            scene ??= new Overworld { Current = screen };
            Snow3D snow = new Snow3D(new MountainModel());
            scene.Add(snow);
            Engine.Scene = scene;
            return snow;
        }

        /// <summary>
        /// A chapter select whose private current level set is forced to the given set, without
        /// going through the menu.
        /// </summary>
        private static OuiChapterSelect Select(string set)
        {
            OuiChapterSelect select = new OuiChapterSelect();
            typeof(OuiChapterSelect).GetField("currentLevelSet", Hidden).SetValue(select, set);
            return select;
        }

        /// <summary>
        /// Read fresh on every access, so each assert sees the value from the latest frame.
        /// </summary>
        private static float Wind => (float)typeof(DemoModule).GetField("windSpeed", Hidden).GetValue(null);

        [Fact]
        public void OverworldSnowGrowsInThePackAndThinsInTheMenu()
        {
            // The snow starts at 400 particles. On the blizzard set's chapter select it gains 200
            // per frame, so 400 + 32 × 200 = 6800 after 32 frames, and it stops at 7000.
            Snow3D snow = Snow(Select("midato/blizzard"));
            List<Snow3D.Particle> particles = Private<List<Snow3D.Particle>>(snow, "particles");
            Assert.Equal(400, particles.Count);

            Frames(32);
            Assert.Equal(6800, particles.Count);
            Snow3D.Particle first = particles[0];
            Vector3 was = first.Position;
            Frames(1);
            Assert.Equal(7000, particles.Count);
            // Each particle is also a component of the snow entity, so both counts have to move
            // together.
            Assert.Equal(7000, snow.Components.Count());
            // After 33 frames the wind is 33/60, and the tracked particle moves by (6,0,6) × wind
            // × DeltaTime in that frame.
            Assert.Equal(33 / 60f, Wind, 4);
            Assert.Equal(was + new Vector3(6, 0, 6) * Wind * Engine.DeltaTime, first.Position);
            Frames(1);
            Assert.Equal(7000, particles.Count);

            ((Overworld)Engine.Scene).Current = new OuiMainMenu();
            MethodInfo inView = typeof(Snow3D.Particle).GetMethod("InLastView", Hidden);
            // Notes which particles were in the last view before leaving the blizzard menu. One
            // frame later 25 particles are gone, none of them from this set, and the wind holds.
            List<Snow3D.Particle> seen = particles.Where(p => (bool)inView.Invoke(p, null)).ToList();
            Frames(1);
            Assert.Equal(6975, particles.Count);
            Assert.Equal(6975, snow.Components.Count());
            Assert.True(seen.All(particles.Contains));
            Assert.Equal(33 / 60f, Wind, 4);

            ((Overworld)Engine.Scene).Current = new OuiFileSelect();
            // Every particle is put at one point so the thinning doesn't depend on where they
            // drifted. After 300 frames on the file select the count is back to 400 and the wind
            // is back to zero.
            particles.ForEach(p => p.Position = new Vector3(15, 0, 0));
            Frames(300);
            Assert.Equal(400, particles.Count);
            Assert.Equal(0f, Wind);
        }

        [Theory]
        [InlineData("select", Pack, 600)]
        [InlineData("select", "Celeste/1", 400)]
        [InlineData("panel", "midato/blizzard/2", 600)]
        [InlineData("panel", "Celeste/1", 400)]
        [InlineData("other", Pack, 600)]
        [InlineData("other", "Celeste/1", 400)]
        [InlineData("scene", Pack, 400)]
        public void OverworldScreenDecidesTheSnow(string screen, string sid, int count)
        {
            AreaKey area = new AreaKey(sid);
            Load(Room(), sid);
            // The select case passes area.LevelSet, so with Pack the chapter select shows
            // "midato/blizzard". Any chapter of the set counts for the panel, and any other screen
            // counts when a pack level was loaded last. A bare Scene instead of an Overworld keeps
            // 400.
            Snow3D snow = screen == "select" ? Snow(Select(area.LevelSet))
                : screen == "panel" ? Snow(new OuiChapterPanel { Area = area })
                : Snow(new Oui(), screen == "scene" ? new Scene() : null);
            List<Snow3D.Particle> particles = Private<List<Snow3D.Particle>>(snow, "particles");
            Vector3[] was = particles.Select(p => p.Position).ToArray();

            Frames(1);

            Assert.Equal(count, particles.Count);
            // The first 400 particles keep their exact positions when nothing is added, and they
            // move when the snow grows.
            Assert.Equal(count == 400, was.SequenceEqual(particles.Take(400).Select(p => p.Position)));
        }

        /// <summary>
        /// One of the wipe's private static point tables; the tests use "closed" and "open".
        /// </summary>
        private static Vector3[] Points(string name)
        {
            return (Vector3[])typeof(SnowflakeWipe).GetField(name, Hidden).GetValue(null);
        }

        [Fact]
        public void SnowflakeWipeDrawsTwelveCopies()
        {
            Viewport viewport = Engine.Graphics.GraphicsDevice.Viewport;
            // The wipe is rendered against a 1280x720 viewport in red. Both are put back in
            // finally because the graphics device and WipeColor are shared by every later test.
            Engine.Graphics.GraphicsDevice.Viewport = new Viewport(0, 0, 1280, 720);
            ScreenWipe.WipeColor = Color.Red;
            int done = 0;
            // Counts calls of the completion callback.
            SnowflakeWipe wipe = new SnowflakeWipe(new Scene(), true, () => done++);
            try
            {
                wipe.Percent = 0.5f;
                wipe.Render(null);
            }
            finally
            {
                Engine.Graphics.GraphicsDevice.Viewport = viewport;
                ScreenWipe.WipeColor = Color.Black;
            }

            // Twelve draw calls were recorded, each with 93 vertices in the wipe colour.
            Assert.Equal(12, GFX.Drawn.Count);
            List<string> copies = new List<string>();
            foreach (DrawnVertices drawn in GFX.Drawn)
            {
                Assert.Equal(93, drawn.Vertices.Length);
                Assert.All(drawn.Vertices, v => Assert.Equal(Color.Red, v.Color));
                // Takes the images of the origin and of the unit axes under each copy's matrix,
                // which gives the copy's centre, its axis vectors and its scale.
                Vector3 centre = Vector3.Transform(Vector3.Zero, drawn.Matrix);
                Vector3 y = Vector3.Transform(Vector3.UnitY, drawn.Matrix) - centre;
                Vector3 x = Vector3.Transform(Vector3.UnitX, drawn.Matrix) - centre;
                Assert.Equal(640, centre.X, 3);
                Assert.Equal(360, centre.Y, 3);
                // Each copy is centred on the screen and scaled by the width against 1920, so 125
                // × 1280 / 1920 ≈ 83.33 per unit along Y.
                Assert.Equal(125 * 1280 / 1920f, y.Length(), 3);
                Assert.Equal(1.02f * y.Length(), x.Length(), 3);
                // Turns the Y axis into an angle, subtracts 0.25 rad, adds 4π so the remainder is
                // never negative, and counts in sixths of a turn. Since the result must be whole,
                // copies sit at 0.25 + k·π/3.
                double angle = (Math.Atan2(-y.X, y.Y) - 0.25 + 4 * Math.PI) % (2 * Math.PI) * 3 / Math.PI;
                Assert.Equal(Math.Round(angle), angle, 3);
                // Keys each copy by its sixth and by the sign of the axes' cross product, which
                // tells a mirrored copy from a plain one.
                copies.Add($"{Math.Round(angle) % 6} {Math.Sign(x.X * y.Y - x.Y * y.X)}");
            }
            // Sorted, the keys show exactly one plain and one mirrored copy at each of the six
            // angles.
            Assert.Equal(Enumerable.Range(0, 6).SelectMany(a => new[] { $"{a} -1", $"{a} 1" }), copies.OrderBy(c => c));

            wipe.Percent = 0f;
            // Starting from 0, thirty updates leave Percent at 1, and by then the callback has run
            // exactly once.
            for (int i = 0; i < 30; i++)
            {
                wipe.Update(null);
            }
            Assert.Equal(1f, wipe.Percent);
            Assert.Equal(1, done);
        }

        /// <summary>
        /// Each vertex of the first copy must be its faces point lerped from closed to open by
        /// blend, with points of index 7 and up scaled by grow. Wiping in at 0.2 it is closed, with
        /// those points at zero. At 0.5 it is closed at full size, and at 1 it is open and tripled.
        /// Wiping out at 0.25 it is half open and doubled.
        /// </summary>
        [Theory]
        [InlineData(true, 0.2f, 0f, 0f)]
        [InlineData(true, 0.5f, 0f, 1f)]
        [InlineData(true, 1f, 1f, 3f)]
        [InlineData(false, 0.25f, 0.5f, 2f)]
        public void SnowflakeWipeOpensWithProgress(bool wipeIn, float percent, float blend, float grow)
        {
            // The private index list: drawn vertex i comes from point faces[i], so points are
            // repeated as the triangles need them.
            int[] faces = (int[])typeof(SnowflakeWipe).GetField("faces", Hidden).GetValue(null);
            new SnowflakeWipe(new Scene(), wipeIn, null) { Percent = percent }.Render(null);

            VertexPositionColor[] drawn = GFX.Drawn[0].Vertices;
            for (int i = 0; i < faces.Length; i++)
            {
                Vector3 point = Vector3.Lerp(Points("closed")[faces[i]], Points("open")[faces[i]], blend) * (faces[i] >= 7 ? grow : 1f);
                // Compares within 1e-4 and names the vertex and its position on failure.
                Assert.True(Vector3.Distance(point, drawn[i].Position) < 1e-4f, $"vertex {i}: {drawn[i].Position}, not {point}");
            }
        }
    }
}
