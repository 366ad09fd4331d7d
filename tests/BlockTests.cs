/*
 * Issue 4's jobs: the breakable block that replaces falling blocks in the pack, its debris, and
 * the side lift of a ducking player onto it.
 */
using Celeste;
using CelesteDemoHelp;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class BlockTests : HostTest
    {
        /// <summary>
        /// Played when the block starts shaking; counting it tells one break cycle from the next.
        /// </summary>
        private const string Shake = "event:/game/01_forsaken_city/fallblock_ice_shake";
        /// <summary>
        /// Played once each time the block breaks.
        /// </summary>
        private const string Rock = "event:/new_content/game/10_farewell/quake_rockbreak";
        /// <summary>
        /// Found by name, so the debris class is reached only through reflection; if it is renamed
        /// or moved out of this namespace this is null and every debris test fails.
        /// </summary>
        private static readonly Type DebrisType = typeof(DemoMapBlock).Assembly.GetType("CelesteDemoHelp.DemoDebris");

        /// <summary>
        /// A pack room with a 24x16 falling block at (40,160) and these solid tile boxes; the
        /// player stands on the block's top.
        /// </summary>
        private static DemoMapBlock Block(params Rectangle[] solids)
        {
            // Solid boxes are in 8-pixel tiles, as the 3x2 grid of the 24x16 block shows, so the
            // block covers tiles 5 to 7 across and 20 to 21 down.
            LevelData room = Room("a-1", 0, 0, 640, 184, solids);
            AddEntity(room, "fallingBlock", 40, 160, 24, 16);
            Load(room);
            // x 52 is the block's centre (40 + 24 / 2) and y 160 its top, so the player's feet
            // rest on the block.
            Find<Player>().Position = new Vector2(52, 160);
            return Find<DemoMapBlock>();
        }

        private static List<Entity> Debris()
        {
            // An exact type match, so only debris pieces are counted.
            return Engine.Scene.Where(e => e.GetType() == DebrisType).ToList();
        }

        private static int Emitted => ((Level)Engine.Scene).ParticlesFG.Emitted;

        private static int Count(string sound) => Audio.Played.Count(p => p == sound);

        [Fact]
        public void BlockBreaksUnderThePlayerAndComesBack()
        {
            Random shared = Calc.Random;
            DemoMapBlock block = Block();
            // Loading the block must not replace the shared Calc.Random.
            Assert.Same(shared, Calc.Random);
            Assert.True(block.Get<ClimbBlocker>().Edge);
            TileGrid grid = block.Get<TileGrid>();
            Assert.Equal((3, 2), (grid.TilesX, grid.TilesY));
            Assert.Same(grid, block.Get<TileInterceptor>().Grid);
            Assert.NotNull(block.Get<LightOcclude>());

            // The break routine starts the frame after the landing and shakes until 0.12 s have
            // passed, breaking on the first frame past it.
            Frames(2);
            Assert.Equal(new[] { Shake }, Audio.Played);
            Frames(7);
            Assert.True(block.Collidable && block.Visible);
            Frames(1);
            Assert.False(block.Collidable || block.Visible);
            Assert.Equal(new[] { Shake, Rock }, Audio.Played);
            // One piece and five particles for each cell of the 3x2 grid: 6 pieces and 30
            // particles.
            Assert.Equal(6, Debris().Count);
            Assert.Equal(30, Emitted);
            Assert.Empty(EventInstance.Stopped);

            // The block stays gone for at least 180 frames after the break and returns within the
            // next four.
            Frames(180);
            Assert.False(block.Collidable);
            Frames(4);
            Assert.True(block.Collidable && block.Visible);
            // Once per cycle: the player stayed on top throughout, and only now shakes it again.
            Assert.Equal(new[] { Shake, Rock, Rock }, Audio.Played);
            // Returning emits two particles per cell: 30 + 6 × 2 = 42.
            Assert.Equal(42, Emitted);
            Frames(2);
            Assert.Equal(2, Count(Shake));
        }

        [Fact]
        public void PlayerMovingUpDoesNotBreakIt()
        {
            DemoMapBlock block = Block();
            // A negative vertical speed means the player is rising, which must not start the
            // shake.
            Find<Player>().Speed.Y = -1;
            Frames(12);
            Assert.Empty(Audio.Played);
            Assert.True(block.Collidable);
        }

        [Fact]
        public void SteppingOffFadesTheShakeAndStillBreaks()
        {
            DemoMapBlock block = Block();
            Frames(3);
            // x 200 is well clear of the block's span from 40 to 64.
            Find<Player>().X = 200;
            Frames(1);
            // Leaving the block stops the shake sound with fade-out, yet the break still comes on
            // the same frame.
            Assert.Equal(new[] { (Shake, STOP_MODE.ALLOWFADEOUT) }, EventInstance.Stopped);
            Assert.False(block.Collidable);
            Assert.Equal(6, Debris().Count);
        }

        [Theory]
        [InlineData(7, 21, 5)]
        [InlineData(8, 20, 6)]
        public void CellsUnderAnotherSolidGetNoDebris(int tileX, int tileY, int free)
        {
            Block(new Rectangle(tileX, tileY, 1, 1));
            Frames(10);
            Assert.Equal(free, Debris().Count);
            Assert.Equal(free * 5, Emitted);
            Frames(184);
            Assert.Equal(free * 7, Emitted);
        }

        [Fact]
        public void DebrisFliesAwayThenRewindsItsPathAndLeaves()
        {
            DemoMapBlock block = Block();
            Frames(10);
            Entity piece = Debris()[0];
            Assert.Same(GFX.Game["debris/bliz"], piece.Get<Image>().Texture);
            Vector2 from = block.BottomCenter;
            float start = Vector2.Distance(piece.Position, from);
            List<Vector2> path = new List<Vector2>();
            for (int i = 0; i < 400 && piece.Scene != null; i++)
            {
                Engine.Update();
                path.Add(piece.Position);
            }
            // Ten frames in, the piece is more than 3 pixels further from the block's bottom
            // centre than it started.
            Assert.True(Vector2.Distance(path[10], from) > start + 3);
            // 183 updates until it leaves the scene: 91 outward, 91 retracing those positions in
            // reverse, and a last one back where it began.
            Assert.Equal(183, path.Count);
            Assert.Equal(path.Take(91).Reverse(), path.Skip(91).Take(91));
            Assert.Equal(path[0], path[182]);
        }

        [Theory]
        [InlineData(78, 100, 0, -80, 0)]
        [InlineData(40, 0, 100, 0, -60)]
        [InlineData(40, 0, 70, 0, 0)]
        public void DebrisBouncesOffWallsAndFloors(float x, float speedX, float speedY, float endX, float endY)
        {
            // A floor along tile row 22 (y 176) and a wall in tile column 10 (x 80 to 88); a piece
            // at y 174 starts just above that floor.
            Level level = Load(Room("a-1", 0, 0, 640, 184, new Rectangle(0, 22, 80, 1), new Rectangle(10, 0, 1, 22)));
            Entity piece = (Entity)Activator.CreateInstance(DebrisType);
            DebrisType.GetMethod("Init").Invoke(piece, new object[] { new Vector2(x, 174) });
            FieldInfo speed = DebrisType.GetField("speed", BindingFlags.Instance | BindingFlags.NonPublic);
            // The private speed field is written directly so each case starts with a known
            // velocity.
            speed.SetValue(piece, new Vector2(speedX, speedY));
            level.Add(piece);
            Frames(1);
            Vector2 end = (Vector2)speed.GetValue(piece);
            // Worked cases: at x 78 moving right at 100 it meets the wall and leaves at -80; at x
            // 40 falling at 100 it meets the floor and leaves at -60; falling at only 70 it comes
            // to rest.
            Assert.Equal(endX, end.X, 1f);
            Assert.Equal(endY, end.Y, 1f);
        }

        private static Player SideLift(bool ducking, float bottom, bool block)
        {
            // Without the block, solid tiles 5 to 7 by 19 to 20 cover the same 24x16 area at
            // (40,152), so the cases differ only in what is hit.
            LevelData room = Room("a-1", 0, 0, 640, 184, block ? new Rectangle[0] : new[] { new Rectangle(5, 19, 3, 2) });
            if (block)
            {
                AddEntity(room, "fallingBlock", 40, 152, 24, 16);
            }
            Load(room);
            Player player = Find<Player>();
            player.Ducking = ducking;
            // x 36 puts the player just left of the block's side at 40; moving right at 90 it
            // reaches that side within the frame.
            player.Position = new Vector2(36, 0);
            // 158 is 6 pixels below the block's top at 152.
            player.Bottom = bottom;
            player.Speed.X = 90;
            Frames(1);
            return player;
        }

        [Fact]
        public void DuckingPlayerIsLiftedOntoTheBlock()
        {
            Player player = SideLift(true, 158, true);
            // Lifted onto the top at 152, keeping its horizontal speed.
            Assert.Equal(152, player.Bottom);
            Assert.Equal(90, player.Speed.X);
        }

        /// <summary>
        /// Cases: 8 pixels below the top is not lifted; not ducking stops against the side; solid
        /// tiles of the same shape do not lift.
        /// </summary>
        [Theory]
        [InlineData(true, 160, true, 160, 90)]
        [InlineData(false, 158, true, 158, 0)]
        [InlineData(true, 158, false, 158, 0)]
        public void OtherSideHitsAreNotLifted(bool ducking, float bottom, bool block, float endBottom, float endSpeedX)
        {
            Player player = SideLift(ducking, bottom, block);
            Assert.Equal(endBottom, player.Bottom);
            Assert.Equal(endSpeedX, player.Speed.X);
        }
    }
}
