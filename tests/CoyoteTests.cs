/*
 * Issue 3's jobs: DemoCoyote's key glitches and music, givekey, the torn key, the crouch gap
 * dash, the key lost after the map editor and the heart music; issue 10: one glitch a request.
 */
using Celeste;
using Celeste.Editor;
using Celeste.Mod;
using CelesteDemoHelp;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class CoyoteTests : HostTest
    {
        /// <summary>
        /// A map id outside the pack, where the pack's glitches and key handling must not apply.
        /// </summary>
        private const string Other = "other/1";

        // Queued samples first, then seeded ones.
        private class Script : Random
        {
            /// <summary>
            /// Values queued by the test; each Sample call takes the next one before falling back
            /// to the seeded generator.
            /// </summary>
            private readonly Queue<double> samples;

            public Script(params double[] values) : base(1)
            {
                samples = new Queue<double>(values);
            }

            /// <summary>
            /// NextDouble on a derived Random draws through Sample, so queued values decide the
            /// next random choices made through Calc.Random, in order.
            /// </summary>
            protected override double Sample()
            {
                return samples.Count > 0 ? samples.Dequeue() : base.Sample();
            }
        }

        private static Player Spawn(string sid = Pack, AreaMode mode = AreaMode.Normal, LevelData room = null)
        {
            Load(room ?? Room(), sid, mode);
            return Find<Player>();
        }

        private static Key GiveKey(Player player)
        {
            // A key with a fixed id and no path nodes, put in the scene and made to follow the
            // player.
            Key key = new Key(player.Position, new EntityID("a-0", 7), new Vector2[0]);
            player.Scene.Add(key);
            player.Leader.GainFollower(key.Follower);
            return key;
        }

        // Runs frames while Glitching, recording Glitch.Value after each.
        private static List<float> RunGlitch()
        {
            List<float> values = new List<float>();
            // The 300-frame cap ends the loop if the glitch never stops.
            while (DemoCoyote.Glitching && values.Count < 300)
            {
                Engine.Update();
                values.Add(Glitch.Value);
            }
            return values;
        }

        private static List<float> Start(bool music, params double[] samples)
        {
            // Queued samples replace Calc.Random for this glitch; with none the current generator
            // is kept.
            Calc.Random = samples.Length > 0 ? new Script(samples) : Calc.Random;
            DemoCoyote.PerformGlitch(music);
            // One frame lets the glitch begin, so RunGlitch finds Glitching set.
            Frames(1);
            return RunGlitch();
        }

        [Fact]
        public void CarriedKeyGlitchesAndChangesTheMusic()
        {
            Player player = Spawn();
            Key key = GiveKey(player);
            // A key-carried glitch is a chance per frame, so up to 600 frames are allowed for one
            // to start.
            for (int f = 0; f < 600 && !DemoCoyote.Glitching; f++)
            {
                Engine.Update();
            }
            Assert.True(DemoCoyote.Glitching);
            // At x 9032 the chance is zero, as GlitchChanceFallsWithX shows, so no further glitch
            // starts by chance for the rest of the test.
            player.X = 9032;
            // No sound plays until the glitch's first frame has run.
            Assert.Empty(Audio.Played);
            List<float> values = RunGlitch();

            Assert.Matches("^event:/new_content/game/10_farewell/glitch_(short|medium|long)$", Assert.Single(Audio.Played));
            Assert.Equal(RumbleStrength.Strong, Assert.Single(Input.Rumbles).Item1);
            Assert.InRange(Audio.MusicParams["track"], 1f, 8f);
            // The screen effect only switches between off and 0.3.
            Assert.Equal(new[] { 0f, 0.3f }, values.Distinct().OrderBy(v => v));
            // After the last burst, 18 to 20 frames of 0 pass before Glitching clears.
            Assert.InRange(values.Count - 1 - values.FindLastIndex(v => v > 0f), 18, 20);

            // Requests made about 0 and 56 frames after the glitch ends are refused, and the one
            // about 63 frames after starts a glitch, so the wait between glitches runs out between
            // those two.
            foreach (int wait in new[] { 0, 55, 6 })
            {
                Frames(wait);
                DemoCoyote.PerformGlitch(true);
                Frames(1);
                Assert.Equal(wait == 6, DemoCoyote.Glitching);
            }

            RunGlitch();
            // Losing the key brings the music track back to 0 within 80 frames.
            player.Leader.LoseFollower(key.Follower);
            Frames(80);
            Assert.Equal(0f, Audio.MusicParams["track"]);
        }

        [Fact]
        public void MusicResetGlitchesOnce()
        {
            Spawn();
            // A pending track change with no key carried gives exactly one glitch, which resets
            // the music.
            SetStatic(typeof(DemoCoyote), "newTrack", 3);
            Frames(120);

            Assert.Single(Audio.Played);
            Assert.Equal(0f, Audio.MusicParams["track"]);
        }

        [Fact]
        public void FlashesOffKeepsTheScreenStill()
        {
            // With flashes disabled the glitch keeps its sound and music change, but Glitch.Value
            // stays 0.
            Settings.Instance.DisableFlashes = true;
            Spawn();

            Assert.Equal(new[] { 0f }, Start(true).Distinct());
            Assert.Single(Audio.Played);
            Assert.InRange(Audio.MusicParams["track"], 1f, 8f);
        }

        /// <summary>
        /// The first sample picks the length: 0.1 gives short, 0.5 medium and 0.9 long, each with
        /// its own rumble, burst count and frame span.
        /// </summary>
        [Theory]
        [InlineData(0.1, "short", RumbleLength.Medium, 1, 18)]
        [InlineData(0.5, "medium", RumbleLength.Medium, 2, 43)]
        [InlineData(0.9, "long", RumbleLength.Long, 2, 69)]
        public void GlitchLengthPicksItsSoundAndBursts(double sample, string sound, RumbleLength length, int bursts, int span)
        {
            Spawn();
            List<float> values = Start(false, sample);

            Assert.Equal("event:/new_content/game/10_farewell/glitch_" + sound, Assert.Single(Audio.Played));
            Assert.Equal(length, Input.Rumbles.Single().Item2);
            // A burst begins at each nonzero value that opens the run or follows a 0.
            Assert.Equal(bursts, values.Where((v, i) => v > 0f && (i == 0 || values[i - 1] == 0f)).Count());
            // Frames from the first to the last nonzero value, with a little slack either way.
            Assert.InRange(values.FindLastIndex(v => v > 0f) - values.FindIndex(v => v > 0f), span - 2, span + 5);
        }

        [Fact]
        public void PickedTrackIsNotAmongTheLastThree()
        {
            Player player = Spawn();
            GiveKey(player);
            player.X = 9032;
            SetStatic(typeof(DemoCoyote), "lastTracks", new[] { 0, 5, 7 });

            // With the last tracks 0, 5 and 7, the x/9 samples stand for tracks 0, 5, 7 and 2; the
            // first three are refused and 2 is taken.
            Start(true, 0.9, 0.1, 0.5 / 9, 5.5 / 9, 7.5 / 9, 2.5 / 9);
            Assert.Equal(2f, Audio.MusicParams["track"]);
            Frames(70);

            // The history is now 5, 7 and 2: 2 is refused, and 0, having dropped out of it, is
            // taken.
            Start(true, 0.9, 0.1, 2.5 / 9, 0.5 / 9);
            Assert.Equal(0f, Audio.MusicParams["track"]);
            // The oldest track drops off and the newest goes last.
            Assert.Equal(new[] { 7, 2, 0 }, typeof(DemoCoyote).GetField("lastTracks", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
        }

        /// <summary>
        /// The chance is about 0.015 per frame at x 0 and 512 and falls in a line to 0 at 9032; at
        /// 4772, halfway, it is about 0.0075. A sample just above the chance fails and one just
        /// below starts a glitch.
        /// </summary>
        [Theory]
        [InlineData(0f, 0.0151, false)]
        [InlineData(512f, 0.0149, true)]
        [InlineData(4772f, 0.0074, true)]
        [InlineData(4772f, 0.0076, false)]
        [InlineData(9032f, 0.0, false)]
        public void GlitchChanceFallsWithX(float x, double sample, bool starts)
        {
            Player player = Spawn();
            GiveKey(player);
            player.X = x;
            Calc.Random = new Script(sample);
            Frames(2);

            Assert.Equal(starts, DemoCoyote.Glitching);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void GiveKeyGlitchesInThePackOnly(bool pack)
        {
            Player player = Spawn(pack ? Pack : Other);
            // Cleared so the check below sees only a track set by givekey.
            Audio.MusicParams.Clear();
            Commands.CmdGiveKey();
            Frames(10);

            Assert.Equal(pack, DemoCoyote.Glitching);
            Assert.Equal(pack ? 1 : 0, Audio.Played.Count);
            // In the pack givekey leaves no key following the player; elsewhere the player gets an
            // ordinary key.
            Assert.Equal(pack ? 0 : 1, player.Leader.Followers.Count(f => f.Entity is Key));
            Assert.Equal(pack, Audio.MusicParams.TryGetValue("track", out float track) && track == 0f);
        }

        [Theory]
        [InlineData(Pack, true, true)]
        [InlineData(Pack, false, false)]
        [InlineData(Other, true, false)]
        public void GlitchTearsTheKeyInThePack(string sid, bool glitch, bool torn)
        {
            // The glitch always runs in the pack; for another map the player is then spawned
            // there, to see whether the torn look carries over.
            Player player = Spawn(glitch ? Pack : sid);
            if (glitch)
            {
                DemoCoyote.PerformGlitch(false);
                Frames(1);
                player = sid == Pack ? player : Spawn(sid);
            }
            Key key = GiveKey(player);
            Frames(1);
            Sprite sprite = key.Get<Sprite>();
            sprite.Position = new Vector2(1, 2);
            // Only the key's own draw calls are read below.
            Draw.Calls.Clear();
            key.Render();

            // Drawing the torn strips must put back the sprite's position and flip.
            Assert.Equal(new Vector2(1, 2), sprite.Position);
            Assert.False(sprite.FlipX);
            if (!torn)
            {
                Assert.StartsWith("Image ", Assert.Single(Draw.Calls));
                return;
            }
            // Fields of each line: kind, texture, draw position, source position and size.
            List<string[]> strips = Draw.Calls.Select(c => c.Split(' ')).ToList();
            int size = int.Parse(strips[0][4].Split('x')[1]);
            Assert.InRange(size, 2, 4);
            // (15 + size) / size splits 16 rows into strips, rounding up: size 3 gives 6 strips,
            // size 4 gives 4.
            Assert.Equal((15 + size) / size, strips.Count);
            for (int i = 0; i < strips.Count; i++)
            {
                float[] at = strips[i][2].Split(',').Select(float.Parse).ToArray();
                Assert.Equal($"Subrect 0,{i * size} 16x{size}", $"{strips[i][0]} {strips[i][3]} {strips[i][4]}");
                // Each strip shifts sideways by at most 2 pixels from the sprite's position, while
                // its height follows its rows exactly.
                Assert.InRange(at[0] - key.X - 1, -2f, 2f);
                Assert.Equal(key.Y + 2 + i * size, at[1]);
            }
        }

        /// <summary>
        /// A floor along tile row 13 (y 104), or none when floor is false, and a ceiling on row
        /// ceiling; a spinner at (104,84) can take the ceiling's place.
        /// </summary>
        private static Player Gap(int ceiling, bool spike, bool floor, bool duck = true)
        {
            LevelData room = Room("a-1", 0, 0, 640, 184, new Rectangle(0, ceiling, 80, 1), new Rectangle(0, 13, floor ? 80 : 0, 1));
            if (spike)
            {
                AddEntity(room, "spinner", 104, 84);
            }
            Player player = Spawn(room: room);
            // The player dashes slowly down at x 100 just above the floor with no dashes or
            // stamina left, so the refill on landing shows.
            player.Position = new Vector2(100, 101);
            player.Ducking = duck;
            player.Speed = new Vector2(6, 30);
            player.Dashes = 0;
            player.Stamina = 0;
            player.StateMachine.State = Player.StDash;
            Frames(1);
            return player;
        }

        [Fact]
        public void CrouchGapHoldsTheDash()
        {
            Player player = Gap(11, false, true);

            Assert.True(Private<bool>(player, "onGround"));
            Assert.Equal(1, player.Dashes);
            Assert.Equal(110f, player.Stamina);
            Assert.True(player.JumpGraceTimer > 0f);
            Assert.Equal(0f, player.Speed.Y);
            // Ceiling row 11 ends at y 96, leaving an 8-pixel gap above the floor at 104, where
            // the player now stands.
            Assert.Equal(104f, player.Y);
            Frames(30);
            // The dash state is held in the gap until Dash is pressed.
            Assert.Equal(Player.StDash, player.StateMachine.State);
            Input.Dash.Pressed = true;
            Frames(1);
            Assert.Equal(Player.StNormal, player.StateMachine.State);
        }

        /// <summary>
        /// Cases: a spinner above holds the dash; ceiling row 10 leaves 16 pixels and fails; no
        /// floor fails; not ducking fails; nothing above fails.
        /// </summary>
        [Theory]
        [InlineData(-1, true, true, true, true)]
        [InlineData(10, false, true, true, false)]
        [InlineData(11, false, false, true, false)]
        [InlineData(11, false, true, false, false)]
        [InlineData(-1, false, true, true, false)]
        public void CrouchGapNeedsBothSides(int ceiling, bool spike, bool floor, bool duck, bool held)
        {
            Player player = Gap(ceiling, spike, floor, duck);
            Frames(30);

            Assert.Equal(held, player.StateMachine.State == Player.StDash);
        }

        [Theory]
        [InlineData(true, AreaMode.Normal, true)]
        [InlineData(false, AreaMode.Normal, false)]
        [InlineData(true, AreaMode.CSide, false)]
        public void MapEditorTripCostsTheCarriedKey(bool editor, AreaMode mode, bool lost)
        {
            LevelData room = Room();
            AddEntity(room, "lockBlock", 300, 40, 16, 32);
            // Registered so that spawning later reloads this same room with its lock block.
            MapData.Maps[Pack] = new List<LevelData> { room };
            Spawn();
            if (editor)
            {
                // Enters the map editor and runs one update of it.
                Engine.Scene = new MapEditor(new AreaKey(Pack));
                Engine.Update();
            }
            Key key = null;
            // The key is given at spawn through the event, which is unhooked in finally so later
            // spawns get no key.
            Action<Player> carry = p => key = GiveKey(p);
            Everest.Events.Player.OnSpawn += carry;
            try
            {
                Spawn(Pack, mode, room);
            }
            finally
            {
                Everest.Events.Player.OnSpawn -= carry;
            }
            Frames(4);

            // When the key is lost, the lock block is gone and an invisible barrier stands in its
            // place, and the key is out of the scene, follows no one and is marked not to load
            // again.
            Assert.Equal(lost, Find<LockBlock>() == null);
            Assert.Equal(lost, All<InvisibleBarrier>().Any(b => b.Position == new Vector2(300, 40)));
            Assert.Equal(lost, key.Scene == null);
            Assert.Equal(lost, key.Follower.Leader == null);
            Assert.Equal(lost, ((Level)Engine.Scene).Session.DoNotLoad.Contains(key.ID));
        }

        [Fact]
        public void CSideKeyNeverGlitches()
        {
            // In C-side mode a carried key never glitches, even over 600 frames.
            GiveKey(Spawn(Pack, AreaMode.CSide));
            Frames(600);

            Assert.False(DemoCoyote.Glitching);
            Assert.Empty(Audio.Played);
        }

        /// <summary>
        /// With the gem at x -100, a player at 200, -80 and 500 gives heart 250, 0 and 500; a gem
        /// at 0 gives 10000 for a player at 200.
        /// </summary>
        [Theory]
        [InlineData(-100f, 200f, 250f)]
        [InlineData(-100f, -80f, 0f)]
        [InlineData(-100f, 500f, 500f)]
        [InlineData(0f, 200f, 10000f)]
        public void HeartMusicFollowsTheX(float gem, float x, float heart)
        {
            LevelData room = Room();
            AddEntity(room, "heartGem", gem, 100);
            Spawn(room: room).X = x;
            Frames(1);

            Assert.Equal(heart, Audio.MusicParams["heart"]);
        }
    }
}
