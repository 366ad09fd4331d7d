/*
 * Issue 6's jobs: the secret relic sequence, the key-finding cutscene, the pack's dialogue texts
 * and the poem text, then the rules they rest on.
 */
using Celeste;
using CelesteDemoHelp;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives the secret relic and the torch-key cutscene frame by frame, reading sprite positions,
    /// player state and emitted particle counts. It also checks the dialog texts the pack supplies
    /// and the poem text. The frame counts are tied to the cutscene waits and relic speeds, so
    /// changing either moves the asserted windows. The later tests check the rules these sequences
    /// rest on: one cutscene only, only a key ends the wait, and a player leaving ends it.
    /// </summary>
    public class RelicTests : HostTest
    {
        /// <summary>
        /// The booster at (100,80) becomes the relic; the heart gem sits at (300,100).
        /// </summary>
        private static Level LoadRelicRoom()
        {
            LevelData room = Room();
            AddEntity(room, "booster", 100, 80);
            AddEntity(room, "heartGem", 300, 100);
            return Load(room);
        }

        /// <summary>
        /// A floor along the bottom row, a torch at (200,120) (its Dialogue trigger spans
        /// (200,56) to (264,184)) and a HeartGem.
        /// </summary>
        private static Level LoadKeyRoom(string sid = Pack)
        {
            LevelData room = Room("a-1", 0, 0, 640, 184, new Rectangle(0, 22, 80, 1));
            AddEntity(room, "torch", 200, 120);
            AddEntity(room, "heartGem", 300, 100);
            return Load(room, sid);
        }

        /// <summary>
        /// Enters the trigger standing on the floor and runs until AllowKey hands control back.
        /// </summary>
        private static Player ReachAllowKey()
        {
            // (230,176) stands on the floor inside the torch trigger. The 330 frames match the
            // cutscene's waits up to the point where it waits for the key.
            LoadKeyRoom();
            Player player = Find<Player>();
            player.Position = new Vector2(230, 176);
            Frames(330);
            return player;
        }

        private static void AssertPlayer(Player player, int state, bool locked, Facings facing)
        {
            // Comparing as one tuple reports state, lock and facing together when any of them is
            // off.
            Assert.Equal((state, locked, facing), (player.StateMachine.State, player.StateMachine.Locked, player.Facing));
        }

        [Fact]
        public void RelicReplacesTheBoosterAndPullsTheGemUp()
        {
            Level level = LoadRelicRoom();
            SecretRelic relic = Find<SecretRelic>();
            Sprite[] sprites = relic.Components.OfType<Sprite>().ToArray();
            Vector2[] offsets = { Vector2.Zero, new Vector2(40, 20), new Vector2(-40, 20) };
            Assert.Equal(new[] { "idle_0", "idle_1", "idle_2" }, sprites.Select(s => s.CurrentAnimationID));
            Assert.Equal(offsets, sprites.Select(s => s.Position));
            // The relic sits at (100,80) with a collider reaching 50 left and 125 up from it. Its
            // static position field reads (100,−176).
            Assert.Equal(new Rectangle(50, -45, 275, 200), relic.Collider.Bounds);
            Assert.Equal(new Vector2(100, -176), SecretRelic.position);

            int emitted = level.ParticlesFG.Emitted;
            Frames(30);
            // The idle glow emits 3 particles every 0.06 s, and 30 frames cover 8 such intervals,
            // so 24 in all.
            Assert.Equal(emitted + 3 * 8, level.ParticlesFG.Emitted);

            Draw.Calls.Clear();
            relic.Render();
            List<string> expected = new List<string>();
            Vector2[] nudges = { Vector2.UnitY, -Vector2.UnitY, Vector2.UnitX, -Vector2.UnitX };
            for (int i = 0; i < 3; i++)
            {
                // Render draws each sprite four times in black, nudged one pixel down, up, right
                // and left, and then all three in white at their offsets from (100,80).
                expected.AddRange(nudges.Select(n => $"Image relic/idle_{i}_00 {100 + offsets[i].X + n.X},{80 + offsets[i].Y + n.Y} {Color.Black}"));
            }
            expected.AddRange(offsets.Select((o, i) => $"Image relic/idle_{i}_00 {100 + o.X},{80 + o.Y} {Color.White}"));
            Assert.Equal(expected, Draw.Calls);

            Find<Player>().Position = relic.Position;
            Frames(10);
            // Touching the relic turns off its collider and starts a single coroutine.
            Assert.False(relic.Collidable);
            Assert.Single(relic.Components.OfType<Coroutine>());
            HeartGem gem = Find<HeartGem>();
            // After 470 frames every sprite is at −150 or higher while the gem has not moved. The
            // gem starts rising within 25 more frames, stops after 400, stays still over the next
            // 60, and settles within 20 of y = 56.
            Frames(470);
            Assert.All(sprites, s => Assert.True(s.Position.Y <= -150f));
            Assert.Equal(100f, gem.Y);
            Frames(25);
            Assert.True(gem.Y < 100f);
            Frames(400);
            float rest = gem.Y;
            Frames(60);
            Assert.Equal(rest, gem.Y);
            Assert.InRange(rest, 56f - 20f, 56f + 20f);
        }

        [Fact]
        public void RelicsDipThenRiseInTurnEmittingWhileTheyMove()
        {
            Level level = LoadRelicRoom();
            SecretRelic relic = Find<SecretRelic>();
            Sprite[] sprites = relic.Components.OfType<Sprite>().ToArray();
            Find<Player>().Position = relic.Position;
            int[] start = { -1, -1, -1 };
            float[] lowest = sprites.Select(s => s.Position.Y).ToArray();
            for (int frame = 0; frame < 300; frame++)
            {
                int emitted = level.ParticlesFG.Emitted;
                float[] was = sprites.Select(s => s.Position.Y).ToArray();
                Engine.Update();
                int moving = 0;
                for (int i = 0; i < 3; i++)
                {
                    if (sprites[i].Position.Y != was[i])
                    {
                        moving++;
                        start[i] = start[i] < 0 ? frame : start[i];
                    }
                    lowest[i] = Math.Max(lowest[i], sprites[i].Position.Y);
                }
                // Each frame, each moving sprite emits 10 particles, plus the 3 of the idle glow
                // on a 0.06 s interval.
                Assert.Equal(10 * moving + (level.OnInterval(0.06f) ? 3 : 0), level.ParticlesFG.Emitted - emitted);
            }

            // The first sprite starts moving 90 to 95 frames after the touch, and the others
            // follow 18 to 19 frames apart. Each dips about 15 below its start (the third starts
            // at 20) and ends between −160 and −150.
            Assert.InRange(start[0], 90, 95);
            Assert.InRange(start[1] - start[0], 18, 19);
            Assert.InRange(start[2] - start[1], 18, 19);
            Assert.InRange(lowest[0], 14f, 16f);
            Assert.InRange(lowest[2] - 20f, 14f, 16f);
            Assert.All(sprites, s => Assert.InRange(s.Position.Y, -160f, -150f));
            // The bloom points end where the sprites do.
            Assert.Equal(sprites.Select(s => s.Position), relic.Components.OfType<BloomPoint>().Select(b => b.Position));
        }

        [Fact]
        public void GlowTypesDeriveFromTheGoldGlow()
        {
            ParticleType gold = Strawberry.P_GoldGlow;
            ParticleType[] types = SecretRelic.P_Relics;
            // The first glow type copies the gold glow's colour and uses speeds 3 to 9 and lives
            // of 1.5 to 2.5. The second goes from a pale lilac to white. The third moves the gold
            // colours' channels around: blue into red and blue, red into green.
            Assert.Equal((gold.Color, 3f, 9f, 1.5f, 2.5f), (types[0].Color, types[0].SpeedMin, types[0].SpeedMax, types[0].LifeMin, types[0].LifeMax));
            Assert.Equal((new Color(220, 215, 255), Color.White, 9f), (types[1].Color, types[1].Color2, types[1].SpeedMax));
            Assert.Equal(new Color(gold.Color.B, gold.Color.R, gold.Color.B, gold.Color.A), types[2].Color);
            Assert.Equal(new Color(gold.Color2.B, gold.Color2.R, gold.Color2.B, gold.Color2.A), types[2].Color2);
        }

        [Fact]
        public void DialogueTriggerRunsTheKeyCutscene()
        {
            Level level = LoadKeyRoom();
            Player player = Find<Player>();
            Dialogue trigger = Assert.Single(All<Dialogue>());
            player.Position = new Vector2(230, 150);
            Frames(2);
            // Entering the trigger adds a heart-room ID to DoNotLoad, turns the trigger off, and
            // starts one cutscene that holds the player as a locked dummy facing left.
            Assert.Contains(new EntityID("heart", 4557055), level.Session.DoNotLoad);
            Assert.False(trigger.Collidable);
            Assert.Single(All<CutsceneEntity>());
            AssertPlayer(player, Player.StDummy, true, Facings.Left);

            Frames(90);
            AssertPlayer(player, Player.StDummy, true, Facings.Left);
            // The player is put on the floor partway through. The turns come about 148 to 158
            // frames in (right) and about 90 frames later (left), and then control returns with
            // the facing the player set.
            player.Position.Y = 176;
            Frames(58);
            Assert.Equal(Facings.Left, player.Facing);
            Frames(10);
            AssertPlayer(player, Player.StDummy, true, Facings.Right);
            Frames(80);
            Assert.Equal(Facings.Right, player.Facing);
            Frames(12);
            AssertPlayer(player, Player.StDummy, true, Facings.Left);
            Frames(140);
            Assert.True(player.StateMachine.Locked);
            Frames(10);
            player.Facing = Facings.Right;
            Frames(60);
            AssertPlayer(player, Player.StNormal, false, Facings.Right);
            Assert.NotNull(Find<HeartGem>());

            // Picking up the key ends the cutscene, removes the heart gem and turns the player
            // left.
            player.Leader.GainFollower(Find<Key>().Follower);
            Frames(2);
            AssertPlayer(player, Player.StNormal, false, Facings.Left);
            Assert.Null(Find<HeartGem>());
            Assert.Empty(All<CutsceneEntity>());
        }

        [Fact]
        public void DialogueTriggerStartsOneCutsceneOnly()
        {
            LoadKeyRoom();
            Player player = Find<Player>();
            player.Position = new Vector2(230, 150);
            Frames(1);
            // Leaving and entering the trigger again does not start a second cutscene.
            player.Position = new Vector2(400, 150);
            Frames(1);
            player.Position = new Vector2(230, 150);
            Frames(2);
            Assert.Single(All<CutsceneEntity>());
        }

        [Fact]
        public void OnlyAKeyAmongTheFollowersEndsTheWait()
        {
            Player player = ReachAllowKey();
            Follower other = new Follower();
            new Entity().Add(other);
            // A follower that isn't a key keeps the wait going; only the key ends it.
            player.Leader.GainFollower(other);
            Frames(30);
            Assert.Single(All<CutsceneEntity>());
            player.Leader.GainFollower(Find<Key>().Follower);
            Frames(2);
            Assert.Empty(All<CutsceneEntity>());
        }

        [Fact]
        public void PlayerLeavingWithoutAKeyEndsTheCutscene()
        {
            Player player = ReachAllowKey();
            Frames(60);
            Assert.Single(All<CutsceneEntity>());
            // Removing the player ends the cutscene and returns it to normal control.
            player.RemoveSelf();
            Frames(2);
            Assert.Empty(All<CutsceneEntity>());
            AssertPlayer(player, Player.StNormal, false, Facings.Left);
        }

        [Fact]
        public void PackTextsFollowTheKeyAndTurnMarkupIntoTags()
        {
            LoadKeyRoom();
            // The "why" text depends on whether the key is still in the level. found_key comes
            // back with the markup turned into portrait, break, newline, emphasis and trigger
            // tags.
            Assert.Equal("{portrait MADELINE right upset}Why did I pick up this darn key?", Dialog.Get("why"));
            Find<Key>().RemoveSelf();
            Frames(1);
            Assert.Equal("{portrait MADELINE right distracted}I don't know why I did that.", Dialog.Get("why"));
            Assert.Equal("{break}{portrait MADELINE right sad}Wait, this area wasn't on the trail map.{break}{portrait MADELINE right distracted}"
                + "Something's not right here, doesn't feel like{n}this place should even exist.{break}{trigger 0}{break}...{break}Why does this key feel...{break}"
                + "{portrait MADELINE right distracted}{*}creepy?{/*}{break}I should probably turn back before{n}something bad happens.{break}{trigger 1}{break}"
                + "I guess there's no turning back now.{break}{portrait MADELINE right sad}So, where do I put you?", Dialog.Get("found_key"));
        }

        [Theory]
        [InlineData("why2", "{portrait MADELINE right distracted}This has been quite the journey.", "{portrait MADELINE right sad}Was that really worth it?")]
        [InlineData("why3", "{portrait MADELINE right sad}I hope whatever is at the end is worth it.", "{portrait MADELINE right upset}This is the dumbest decision I've ever made.")]
        public void LaterTextsFollowTheKey(string name, string withKey, string withoutKey)
        {
            LoadKeyRoom();
            // why2 and why3 also switch text once the key is gone.
            Assert.Equal(withKey, Dialog.Get(name));
            Find<Key>().RemoveSelf();
            Frames(1);
            Assert.Equal(withoutKey, Dialog.Get(name));
        }

        [Theory]
        [InlineData(Pack, true, "other")]
        [InlineData("Celeste/1", true, "why")]
        [InlineData(Pack, false, "found_key")]
        public void OtherTextsAreTheLanguagesOwn(string sid, bool inLevel, string name)
        {
            // Outside the pack, with no level loaded, or for a name the pack does not supply,
            // Dialog.Get returns the language's own text untouched.
            LoadKeyRoom(sid);
            if (!inLevel)
            {
                Engine.Scene = new Scene();
                Frames(1);
            }
            Language language = new Language();
            language.Dialog[name] = "[MADELINE right sad]\r\nOwn text";
            Assert.Equal(language.Dialog[name], Dialog.Get(name, language));
        }

        [Theory]
        [InlineData(Pack, 199, "The Loop is Broken")]
        [InlineData(Pack, 200, "Given")]
        [InlineData("Celeste/1", 0, "Given")]
        public void PoemTextInThePackLeftOfX200IsFixed(string sid, int x, string shown)
        {
            // The room's x is its left edge, so in the pack x = 199 gives the fixed text and x =
            // 200 or another set keeps the given one.
            Load(Room("a-1", x), sid);
            Assert.Equal(shown, new Poem("Given", 0, 1f).Text);
        }
    }
}
