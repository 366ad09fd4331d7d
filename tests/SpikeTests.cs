/*
 * Issue 5's jobs: frost spikes in a pack room (killing, passing upward movers, shattering under
 * thrown items, colliders from the cells around them, the shared ice mesh) and the CelesteTAS
 * hitbox outline, then the rules they rest on.
 */
using Celeste;
using Celeste.Mod;
using CelesteDemoHelp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System;
using System.Collections;
using System.Linq;
using TAS.EverestInterop;
using Xunit;

namespace Tests
{
    public class SpikeTests : HostTest
    {
        /// <summary>
        /// Color.Red formatted as text, matched against the strings Draw.Calls records, so expected
        /// entries end in the same color text.
        /// </summary>
        private static readonly string Red = $"{Color.Red}";

        public SpikeTests()
        {
            // ShowHitboxes is reached through the type and Tas() turns it on, so each test starts
            // with it off; otherwise a later DebugRender could draw the outline instead of the
            // circle.
            CelesteTasModule.Settings.ShowHitboxes = false;
        }

        /// <summary>
        /// A pack room with spikes at the given x (y 96) and solid tiles in the given boxes.
        /// </summary>
        private static Level SpikeRoom(int[] xs, params Rectangle[] solids)
        {
            // Solids are rectangles in 8-pixel cells, so cell (20,12) starts at the spike point
            // (160,96) and cell (19,11) ends just above-left of it.
            LevelData room = Room("a-1", 0, 0, 640, 184, solids);
            foreach (int x in xs)
            {
                AddEntity(room, "spinner", x, 96);
            }
            return Load(room);
        }

        private static FrostSpikes Spike(float x)
        {
            // Single throws unless exactly one spike has that X, so every lookup also checks that
            // spikes are not duplicated at one x.
            return All<FrostSpikes>().Single(s => s.X == x);
        }

        private static Player Touch(Vector2 at, float speedY = 0f, bool ducking = false)
        {
            Player player = Find<Player>();
            player.Position = at;
            player.Speed = new Vector2(0f, speedY);
            player.Ducking = ducking;
            // One frame runs so collisions resolve; callers read Dead after it.
            Frames(1);
            return player;
        }

        private static Entity Renderer()
        {
            // Found by type name; Single fails if the spikes have made no renderer or more than
            // one.
            return Engine.Scene.Single(e => e.GetType().Name == "Renderer");
        }

        /// <summary>
        /// Each render point as (position, number of links, spiky).
        /// </summary>
        private static (Vector2, int, bool)[] Points()
        {
            // Reads the renderer's private point list by reflection and turns each point into a
            // tuple.
            return Private<IList>(Renderer(), "points").Cast<object>()
                .Select(p => (Private<Vector2>(p, "Position"), Private<IList>(p, "Connections").Count, Private<bool>(p, "Spiky"))).ToArray();
        }

        [Fact]
        public void HurtboxOnSpikeKills()
        {
            SpikeRoom(new[] { 160 });

            // Standing at y 104 the hurtbox spans 93 to 102, inside the circle's 90 to 102.
            Assert.True(Touch(new Vector2(160, 104)).Dead);
        }

        [Theory]
        [InlineData(-1f, false)]
        [InlineData(1f, true)]
        public void SpikeOnSolidCellLetsUpwardMoversPass(float speedY, bool dies)
        {
            // Cell (20,12) is the spike's lower-right cell; with it solid, speed -1 survives and
            // +1 dies at the same spot.
            SpikeRoom(new[] { 160 }, new Rectangle(20, 12, 1, 1));

            Assert.Equal(dies, Touch(new Vector2(156, 104), speedY).Dead);
        }

        /// <summary>
        /// The spike's circle spans y 90 to 102; a ducking hurtbox is y-6 to y-2, a standing one
        /// y-11 to y-2 inside a y-11 to y collider.
        /// </summary>
        [Theory]
        [InlineData(93f, true, false)]
        [InlineData(107f, true, false)]
        [InlineData(94f, true, true)]
        [InlineData(93f, false, true)]
        [InlineData(91f, false, false)]
        public void DuckingSurvivesOnePixelOverlap(float y, bool ducking, bool dies)
        {
            // Ducking at y 93 gives a hurtbox of 87 to 91, overlapping the circle by one pixel and
            // surviving; at y 94 it is 88 to 92, two pixels, and dies. Standing at y 91 gives 80
            // to 89, clear of the circle.
            SpikeRoom(new[] { 160 });

            Player player = Touch(new Vector2(160, y), 0f, ducking);

            Assert.Equal(dies, player.Dead);
            // Checks that setting Ducking moved the hurtbox, so the deaths above come from its
            // height.
            Assert.Equal(new Vector2(-4, ducking ? -6 : -11), Private<Hitbox>(player, "hurtbox").Position);
        }

        [Theory]
        [InlineData(20f, 0f, false, false, true)]
        [InlineData(15f, 10f, false, false, false)]
        [InlineData(20f, 0f, true, false, false)]
        [InlineData(20f, 0f, false, true, false)]
        public void FastUnheldItemShattersSpike(float speedX, float speedY, bool held, bool slowFall, bool shatters)
        {
            Level level = SpikeRoom(new[] { 160 });
            // Bursts is read before the frame, so only bursts from this test are counted.
            int bursts = CrystalDebris.Bursts;
            // The crystal starts inside the spike's circle, so it touches the spike on the first
            // frame; the (15,10) row does not shatter, nor does a held or slow-falling crystal.
            TheoCrystal crystal = new TheoCrystal(new Vector2(160, 100)) { Speed = new Vector2(speedX, speedY) };
            crystal.Hold.Holder = held ? Find<Player>() : null;
            crystal.Hold.SlowFall = slowFall;
            level.Add(crystal);

            Frames(1);

            Assert.Equal(shatters, Find<FrostSpikes>() == null);
            Assert.Equal(shatters ? 3 : 0, Audio.Played.Count(p => p == "event:/game/06_reflection/fall_spike_smash"));
            Assert.Equal(shatters ? 1 : 0, CrystalDebris.Bursts - bursts);
            // A crystal that does not shatter the spike ends the frame moving upward.
            Assert.Equal(!shatters, crystal.Speed.Y < 0f);
        }

        [Fact]
        public void CellsAroundSpikeChooseItsCollider()
        {
            // Cell (10,12) is the lower-right cell of the spike at 80; cells (29,11) and (30,11)
            // are the upper cells of the spike at 240, and nothing is near the one at 160.
            LevelData room = Room("a-1", 0, 0, 640, 184, new Rectangle(10, 12, 1, 1), new Rectangle(29, 11, 2, 1));
            AddEntity(room, "spinner", 80, 96);
            AddEntity(room, "spinner", 160, 96);
            AddEntity(room, "fallingBlock", 232, 112, 16, 8);
            Level level = Load(room);
            // Added after loading, beside the falling block, so its collider is chosen from the
            // entities present then.
            level.Add(new FrostSpikes(new Vector2(240, 96)));
            Frames(1);

            // The cross collider's bounds are wider than the 12-pixel circle: x 72 to 88 against a
            // circle's 74 to 86.
            Assert.Equal(new Rectangle(72, 90, 16, 12), Spike(80).Collider.Bounds);
            Assert.IsType<ColliderList>(Spike(80).Collider);
            Assert.IsType<Circle>(Spike(160).Collider);
            Assert.Equal(new Rectangle(154, 90, 12, 12), Spike(160).Collider.Bounds);
            Assert.IsType<ColliderList>(Spike(240).Collider);
            Assert.True(Private<bool>(Spike(240), "spikeLike"));
        }

        [Fact]
        public void SpikesShareOneCachedIceMesh()
        {
            Level level = SpikeRoom(new[] { 160, 176, 200 });
            Entity renderer = Renderer();
            // Spikes at 160 and 176 are 16 apart and link to each other; the one at 200 is 24 from
            // 176 and gets no link.
            Assert.Equal(new[] { 1, 1, 0 }, Points().Select(p => p.Item2));

            renderer.Render();
            // Drawn[4] is the colored mesh, drawn after the four shifted passes checked below.
            VertexPositionColor[] mesh = GFX.Drawn[4].Vertices;
            object built = Private<object>(renderer, "visualPoints");
            renderer.Render();

            // The same visualPoints object after a second render shows the mesh is not rebuilt
            // while the points are unchanged.
            Assert.Same(built, Private<object>(renderer, "visualPoints"));
            // Four passes one pixel off in each direction, then the mesh at no offset.
            Assert.Equal(new[] { "1,0", "-1,0", "0,1", "0,-1", "0,0" }, GFX.Drawn.Take(5).Select(d => $"{d.Matrix.Translation.X},{d.Matrix.Translation.Y}"));
            Assert.All(GFX.Drawn.Take(4), d => Assert.All(d.Vertices, v => Assert.Equal(Color.Black, v.Color)));
            Assert.DoesNotContain(mesh, v => v.Color == Color.Black);
            Assert.Equal(mesh.Length, GFX.Drawn[0].Vertices.Length);

            // As for spikes added within one frame.
            SetStatic(typeof(FrostSpikes), "hasBeenAdded", true);
            FrostSpikes added = new FrostSpikes(new Vector2(184, 96));
            level.Add(added);
            Frames(1);
            // The new spike joins the existing renderer; no second one is made.
            Assert.Same(renderer, Renderer());
            // The spike at 184 is appended last; it links to 176 (8 away) and 200 (16 away),
            // raising both counts.
            Assert.Equal(new[] { 1, 2, 1, 2 }, Points().Select(p => p.Item2));
            GFX.Drawn.Clear();
            renderer.Render();
            Assert.True(GFX.Drawn[4].Vertices.Length > mesh.Length);

            added.RemoveSelf();
            Frames(1);
            GFX.Drawn.Clear();
            renderer.Render();
            Assert.Equal(new[] { 1, 1, 0 }, Points().Select(p => p.Item2));
            // After removal the vertices match the first mesh exactly, so the mesh is rebuilt from
            // the current points.
            Assert.Equal(mesh, GFX.Drawn[4].Vertices);
        }

        /// <summary>
        /// Cells: a upper-left, b upper-right, c lower-left, d lower-right, e and f the cells below
        /// c and d, around a spike at (160, 96).
        /// </summary>
        [Theory]
        [InlineData("c", true, true, true)]
        [InlineData("e", true, false, true)]
        [InlineData("f", true, false, true)]
        [InlineData("bd", false, false, true)]
        [InlineData("ab", false, false, true)]
        [InlineData("bcd", true, true, true)]
        [InlineData("abcd", false, false, false)]
        public void CellRules(string cells, bool cross, bool passes, bool spiky)
        {
            // Letter index i gives cell (19 + i % 2, 11 + i / 2): a (19,11), b (20,11), c (19,12),
            // d (20,12), e (19,13), f (20,13).
            Rectangle[] tiles = cells.Select(c => new Rectangle(19 + (c - 'a') % 2, 11 + (c - 'a') / 2, 1, 1)).ToArray();
            SpikeRoom(new[] { 160 }, tiles);

            Assert.Equal(cross, Spike(160).Collider is ColliderList);
            Assert.Equal(passes, Private<bool>(Spike(160), "spikeLike"));
            Assert.Equal(spiky, Points().Single().Item3);
        }

        private static FrostSpikes Tas(string version, bool show, bool ducking)
        {
            if (version != null)
            {
                // With a null version no module is registered, which the null row uses.
                Everest.Register(new CelesteTasModule { Metadata = { Version = new Version(version) } });
            }
            CelesteTasModule.Settings.ShowHitboxes = show;
            SpikeRoom(new[] { 160 });
            Find<Player>().Ducking = ducking;
            // Clears the calls from loading so only the DebugRender under test is counted.
            Draw.Calls.Clear();
            return Spike(160);
        }

        [Fact]
        public void TasShowsDuckingOutlineForSpikes()
        {
            FrostSpikes spike = Tas("3.1.0", true, true);
            Entity other = new Entity(new Vector2(40, 40)) { Collider = new Circle(6f) };

            spike.DebugRender(null);

            // The outline is built from ten one-pixel rectangles, all red.
            Assert.Equal(10, Draw.Calls.Count);
            Assert.All(Draw.Calls, c => Assert.True(c.StartsWith("Rect ") && c.EndsWith(Red)));
            // Left edge at 160-6 and right edge at 165; top at 91 and bottom at 100.
            Assert.Contains($"Rect 154,93 1x6 {Red}", Draw.Calls);
            Assert.Contains($"Rect 165,93 1x6 {Red}", Draw.Calls);
            Assert.Contains($"Rect 156,91 8x1 {Red}", Draw.Calls);
            Assert.Contains($"Rect 156,100 8x1 {Red}", Draw.Calls);

            Draw.Calls.Clear();
            // An entity that is not a spike still draws its circle while the outline is active.
            other.DebugRender(null);
            Module.Unload();
            spike.DebugRender(null);
            // After Module.Unload the spike draws its circle again.
            Assert.Equal(new[] { $"Circle 40,40 r6 {Red}", $"Circle 160,96 r6 {Red}" }, Draw.Calls);
        }

        [Theory]
        [InlineData("3.0.0", true, false)]
        [InlineData("2.9.0", true, true)]
        [InlineData(null, true, true)]
        [InlineData("3.0.0", false, true)]
        public void TasOutlineNeedsAllConditions(string version, bool show, bool ducking)
        {
            // Each row drops one condition from the 3.1.0 case: an older version, no module,
            // ducking off or hitboxes hidden; each still draws only the circle.
            Tas(version, show, ducking).DebugRender(null);

            Assert.Equal(new[] { $"Circle 160,96 r6 {Red}" }, Draw.Calls);
        }
    }
}
