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
    public class LoadTests : HostTest
    {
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
    }
}
