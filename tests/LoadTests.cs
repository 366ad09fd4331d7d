/*
 * Issue 2's jobs: loading and unloading the module, its content, the pack room swaps, entity
 * loading, the player's spawn and the log call.
 */
using AAAAA__PleaseReadFirst;
using Celeste;
using CelesteDemoHelp;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Checks what the loaded module does to levels of the pack and what it leaves alone. It covers
    /// the entity swaps made while a room loads, the spinner-to-FrostSpikes change, the coyote
    /// component given to pack players, and the followers that decide whether the lock block, heart
    /// gem and barrier appear. Unloading the module or loading another set must give stock
    /// entities. Two further tests check the relic sprite content and the single log line.
    /// </summary>
    public class LoadTests : HostTest
    {
        /// <summary>
        /// One entity of each kind the pack swaps, over a floor filling the bottom tile row (row 22
        /// of 23, all 80 columns). The torch is added second, so its ID is 2.
        /// </summary>
        private static LevelData PackRoom()
        {
            LevelData room = Room("a-1", 0, 0, 640, 184, new Rectangle(0, 22, 80, 1));
            AddEntity(room, "booster", 100, 80);
            AddEntity(room, "torch", 200, 120);
            AddEntity(room, "lockBlock", 300, 40, 16, 32);
            AddEntity(room, "fallingBlock", 40, 160, 24, 16);
            AddEntity(room, "heartGem", 500, 100);
            AddEntity(room, "invisibleBarrier", 600, 0, 8, 32);
            AddEntity(room, "respawnTargetTrigger", 64, 64, 32, 48);
            AddEntity(room, "spinner", 160, 96);
            room.Spawns.Add(new Vector2(20, 160));
            return room;
        }

        [Fact]
        public void PackRoomSwapsItsEntities()
        {
            Load(PackRoom());

            // The booster becomes the relic, and the torch becomes a key keeping the torch's place
            // and ID. The torch also gets a 64x128 Dialogue trigger whose top is 64 above it (120
            // − 64 = 56), and the respawn trigger becomes a Dialogue with its own bounds. The lock
            // block becomes a barrier of the same size, the falling block a DemoMapBlock, and the
            // heart gem stays and sets the heart music parameter.
            Assert.Equal(new Vector2(100, 80), Find<SecretRelic>().Position);
            Assert.Null(Find<Booster>());
            Key key = Find<Key>();
            Assert.Equal(new Vector2(200, 120), key.Position);
            Assert.Equal(new EntityID("a-1", 2), key.ID);
            Assert.Null(Find<Torch>());
            Assert.Contains(All<Dialogue>(), d => d.Position == new Vector2(200, 56) && d.Width == 64 && d.Height == 128);
            Assert.Contains(All<Dialogue>(), d => d.Position == new Vector2(64, 64) && d.Width == 32 && d.Height == 48);
            Assert.Null(Find<RespawnTargetTrigger>());
            Assert.Contains(All<InvisibleBarrier>(), b => b.Position == new Vector2(300, 40) && b.Width == 16 && b.Height == 32);
            Assert.Contains(All<InvisibleBarrier>(), b => b.Position == new Vector2(600, 0));
            Assert.Null(Find<LockBlock>());
            DemoMapBlock block = Assert.Single(All<DemoMapBlock>());
            Assert.Equal(new Rectangle(40, 160, 24, 16), block.Collider.Bounds);
            Assert.Null(Find<FallingBlock>());
            Assert.Equal(new Vector2(500, 100), Find<HeartGem>().Position);
            Assert.Equal(10000f, Audio.MusicParams["heart"]);
        }

        [Fact]
        public void UnloadLeavesThePackRoomStock()
        {
            // After Unload the same room loads with its stock entities.
            Module.Unload();
            Load(PackRoom());

            Assert.NotNull(Find<Booster>());
            Assert.NotNull(Find<CrystalStaticSpinner>());
            Assert.Null(Find<SecretRelic>());
            Assert.Null(Find<FrostSpikes>());
        }

        [Fact]
        public void OtherLevelSetLoadsStock()
        {
            // A sid outside the pack loads every entity as it is and sets no heart parameter.
            Load(PackRoom(), "other/set/1");

            Assert.NotNull(Find<Booster>());
            Assert.NotNull(Find<Torch>());
            Assert.NotNull(Find<LockBlock>());
            Assert.NotNull(Find<FallingBlock>());
            Assert.NotNull(Find<RespawnTargetTrigger>());
            Assert.NotNull(Find<CrystalStaticSpinner>());
            Assert.Null(Find<DemoMapBlock>());
            Assert.False(Audio.MusicParams.ContainsKey("heart"));
        }

        [Fact]
        public void CSideKeepsItsLockBlock()
        {
            // On a C-side the flag is set and the lock block stays, while the booster is still
            // swapped.
            Load(PackRoom(), Pack, AreaMode.CSide);

            Assert.True(DemoModule.isCSide);
            Assert.NotNull(Find<LockBlock>());
            Assert.NotNull(Find<SecretRelic>());
        }

        /// <summary>
        /// Only the first follower of a player already in the level decides.
        /// </summary>
        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        [InlineData(false, false)]
        public void FirstFollowerDecidesLockHeartAndBarrier(bool key, bool golden)
        {
            // The room is reloaded with a Transition so the player in the level keeps its
            // follower. A key lets the lock block load and removes the heart gem, and a golden
            // strawberry removes the barrier at (600,0). Either way only one player remains.
            Level level = Load(Room("a-0"));
            Player player = Find<Player>();
            Entity follower = key ? new Key(player.Position, new EntityID("a-0", 9), new Vector2[0]) : new Strawberry(player.Position, golden);
            level.Add(follower);
            player.Leader.GainFollower(follower.Get<Follower>());
            level.Session.LevelData = PackRoom();
            level.LoadLevel(Player.IntroTypes.Transition, false);
            Frames(1);

            Assert.Equal(key, Find<LockBlock>() != null);
            Assert.Equal(!key, Find<HeartGem>() != null);
            Assert.Equal(!golden, All<InvisibleBarrier>().Any(b => b.Position == new Vector2(600, 0)));
            Assert.Single(All<Player>());
        }

        [Fact]
        public void PackSpinnerLoadsAsFrostSpikesAtItsWorldPlace()
        {
            // In a room at x = 320 the spinner's local x of 160 becomes 480, so FrostSpikes take
            // world coordinates.
            LevelData room = Room("a-2", 320, 0);
            AddEntity(room, "spinner", 160, 96);
            Load(room);

            Assert.Equal(new Vector2(480, 96), Assert.Single(All<FrostSpikes>()).Position);
            Assert.Null(Find<CrystalStaticSpinner>());
        }

        [Fact]
        public void PackPlayerHoldsOneCoyoteAndNoWindMover()
        {
            // Removing and re-adding a pack player still leaves it with one coyote component and
            // no WindMover.
            Level level = Load(Room());
            Player player = Find<Player>();
            player.RemoveSelf();
            Frames(1);
            level.Add(player);
            Frames(1);

            Assert.Single(player.Components.OfType<DemoCoyote>());
            Assert.Null(player.Get<WindMover>());
        }

        [Fact]
        public void PlayerOutsideThePackLosesItsCoyote()
        {
            // Outside the pack, a coyote added by hand is removed when the player is added again,
            // and the stock WindMover stays.
            Level level = Load(Room(), "other/set/1");
            Player player = Find<Player>();
            Assert.Null(player.Get<DemoCoyote>());
            player.Add(new DemoCoyote(true, false));
            player.RemoveSelf();
            Frames(1);
            level.Add(player);
            Frames(1);

            Assert.Null(player.Get<DemoCoyote>());
            Assert.NotNull(player.Get<WindMover>());
        }

        [Fact]
        public void LoadContentBuildsTheRelicSprite()
        {
            // Each of the three relic animations can be played and has a texture.
            Sprite sprite = DemoModule.bank.Create("relic");
            foreach (string id in new[] { "idle_0", "idle_1", "idle_2" })
            {
                sprite.Play(id);
                Assert.Equal(id, sprite.CurrentAnimationID);
                Assert.NotNull(sprite.Texture);
            }

            // With an empty content directory, loading content again throws.
            Engine.ContentDirectory = Directory.CreateTempSubdirectory().FullName;
            Assert.ThrowsAny<Exception>(() => Module.LoadContent(false));
        }

        [Fact]
        public void ForTheHackersLogsOneLineUnderHi()
        {
            // Captures console output and puts the old writer back in finally, even when the call
            // throws.
            TextWriter stdout = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                AAA_JustOneRequest.ForTheHackers();
            }
            finally
            {
                Console.SetOut(stdout);
            }

            // The output must be exactly one non-empty line holding the three fragments.
            string line = Assert.Single(log.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
            Assert.Contains("Hi", line);
            Assert.Contains("so I won't.I just ask", line);
            Assert.Contains("Thanks :3Enjoy the look around!", line);
        }
    }
}
