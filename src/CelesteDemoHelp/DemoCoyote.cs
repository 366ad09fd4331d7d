/*
 * Player component that runs several level effects through static state shared with the rest of
 * the mod. It swaps falling blocks for breakable DemoMapBlocks, queuing them while the level is
 * still loading. While the player carries a key, it fires random glitches that also change the
 * music. It replaces the player's dash-state coroutine so a dash can be held in low crouch gaps.
 * The constructor must run before PerformGlitch does anything, and Added must receive a Player.
 */
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CelesteDemoHelp
{
    public class DemoCoyote : Component
    {
        /// <summary>
        /// Set by the newest constructor and cleared in SceneEnd; PerformGlitch does nothing while
        /// it is null.
        /// </summary>
        private static DemoCoyote instance;
        /// <summary>
        /// True from the start of a glitch until 0.3 s after the screen effect ends; Update starts
        /// no new random glitch meanwhile.
        /// </summary>
        public static bool Glitching { get; private set; }
        /// <summary>
        /// Stays true 1 s longer than Glitching and blocks every PerformGlitch call, including the
        /// music reset from Update.
        /// </summary>
        private static bool waitingForGlitch;
        private const float WAIT_TIMER = -1.0f;
        /// <summary>
        /// Last value sent to the music "track" parameter; any nonzero value while no key is
        /// carried makes Update request a reset to 0.
        /// </summary>
        private static int newTrack;

        private Player maddy;
        private FieldInfo onGround;
        private IEnumerator dashinitial;

        /// <summary>
        /// Blocks created while a LevelLoader is the scene wait here until the next Update adds
        /// them.
        /// </summary>
        private static List<DemoMapBlock> addLater = new List<DemoMapBlock>();
        /// <summary>
        /// Set to 5 when leaving for or from the map editor, then counted down once per Update
        /// inside a non-C-side Level; while above zero, a carried key is consumed.
        /// </summary>
        private static int killTimer = 0;
        public static bool killKey { get => killTimer > 0; }

        /// <summary>
        /// Last three randomly chosen tracks, oldest first. They start as zeros, so track 0 cannot
        /// be picked until three picks have pushed those zeros out.
        /// </summary>
        private static int[] lastTracks = new int[]
        {
            0,0,0
        };

        /// <summary>
        /// Replaces a falling block with a DemoMapBlock of the same position and size.
        /// </summary>
        public static void FindBlock(FallingBlock _block)
        {
            _block.RemoveSelf();

            AddBlockSetLook(_block);
        }

        private static void AddBlockSetLook(FallingBlock _block)
        {
            DemoMapBlock block = new DemoMapBlock(_block);
            if(Engine.Scene is LevelLoader)
            {
                addLater.Add(block);
            }else Engine.Scene.Add(block);
        }

        public static void Respawned()
        {
            Glitching = false;
            waitingForGlitch = false;
        }

        public static void PerformGlitch(bool changeMusic, int track = -1)
        {
            // Requests made during a glitch or its 1 s cooldown are dropped, not queued.
            if (instance == null || waitingForGlitch) return;
            Glitching = waitingForGlitch = true;
            instance.Entity.Add(new Coroutine(GlitchRoutine(changeMusic, track)));
        }

        private static IEnumerator GlitchRoutine(bool changeMusic, int track = -1)
        {
            // Total glitch length in seconds; it also chooses the sound tier: under 0.4 short,
            // under 0.8 medium, else long with a long rumble.
            float duration = Calc.Range(Calc.Random, 0.2f, 1.25f);
            Glitching = waitingForGlitch = true;
            
            yield return 0.1f;
            if(duration < 0.4f)
            {
                Input.Rumble(RumbleStrength.Strong, RumbleLength.Medium);
                Audio.Play("event:/new_content/game/10_farewell/glitch_short");
            } else if(duration < 0.8f)
            {
                Input.Rumble(RumbleStrength.Strong, RumbleLength.Medium);
                Audio.Play("event:/new_content/game/10_farewell/glitch_medium");
            } else
            {
                Input.Rumble(RumbleStrength.Strong, RumbleLength.Long);
                Audio.Play("event:/new_content/game/10_farewell/glitch_long");
            }

            newTrack = -1;
            if(changeMusic)
            {
                // Draws from 0 to 8 until the value is not among the last three tracks. Example:
                // with [0,0,5] it retries 0 and 5; a pick of 3 gives [0,5,3].
                while (newTrack < 0)
                {
                    newTrack = Calc.Random.Next(0, 9);
                    if (lastTracks.Contains(newTrack)) newTrack = -1;
                }

                for(int i = 0; i < lastTracks.Length-1; i++)
                {
                    lastTracks[i] = lastTracks[i + 1];
                }
                lastTracks[lastTracks.Length-1] = newTrack;
            }else if(track > 0) newTrack = track; else newTrack = 0;

            Audio.SetMusicParam("track", newTrack);

            // With flashes disabled the visual glitch strength is 0, but sound, rumble and music
            // still change.
            float glitchFactor = Settings.Instance.DisableFlashes ? 0 : 1;

            // Long glitches get two 0.2 s bursts around a quiet gap; for duration 1.0 that is 0.2
            // on, 0.6 off, 0.2 on.
            if(duration > 0.4f)
            {
                Glitch.Value = 0.3f * glitchFactor;
                yield return 0.2f;
                Glitch.Value = 0.0f;
                yield return duration-0.4f;
                Glitch.Value = 0.3f * glitchFactor;
                yield return 0.2f;
                Glitch.Value = 0.0f;
            } else
            {
                Glitch.Value = 0.3f * glitchFactor;
                yield return duration;
                Glitch.Value = 0.0f;
            }

            yield return 0.3f;
            Glitching = false;
            yield return 1.0f;
            waitingForGlitch = false;
        }
            
        public DemoCoyote(bool active, bool visible) : base(active, visible)
        {

            // Private Player field, written in Update to count the player as grounded inside a
            // crouch gap.
            onGround = typeof(Player).GetField("onGround", BindingFlags.NonPublic | BindingFlags.Instance);

            instance = this;
        }

        public override void Added(Entity entity)
        {
            maddy = entity as Player;
            base.Added(entity);
            // Replaces the player state machine's coroutine for the dash state in its private
            // array, so each later entry into that state runs ContinueDashing.
            FieldInfo coroutinesField = typeof(StateMachine).GetField("coroutines", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<IEnumerator>[] coroutines = coroutinesField.GetValue(maddy.StateMachine) as Func<IEnumerator>[];
            dashinitial = coroutines[Player.StDash]();
            coroutines[Player.StDash] = ContinueDashing;
        }

        /// <summary>
        /// Recreates the player's own DashCoroutine and forwards its yields. After each timed wait
        /// it checks whether Update found a crouch gap while moving sideways. If so, it keeps the
        /// coroutine alive one frame at a time while the gap persists, unless the dash button is
        /// held, which keeps the player in the dash state.
        /// </summary>
        private IEnumerator ContinueDashing()
        {
            inDemoSpot = false;
            wasDemoSpot = false;
            dashinitial = typeof(Player).GetMethod("DashCoroutine", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(maddy, null) as IEnumerator;
            while (dashinitial.MoveNext())
            {
                if(dashinitial.Current is float dashTime)
                {
                    yield return dashTime;
                    if(wasDemoSpot && maddy.Speed.X != 0)
                    {
                        while (inDemoSpot)
                        {
                            if (DemoModule.DashButton)
                            {
                                break;
                            }
                            yield return null;
                        }
                        if (!DemoModule.DashButton) yield return null;
                    }
                } else yield return dashinitial.Current;
            }
        }

        /// <summary>
        /// killTimer is static, so it is reset here and the editor value carries into the next
        /// scene.
        /// </summary>
        public override void SceneEnd(Scene scene)
        {
            killTimer = 0;
            if(Engine.Scene is Celeste.Editor.MapEditor || Engine.NextScene is Celeste.Editor.MapEditor)
            {
                //At this point, you're cheating
                killTimer = 5;
            }
            instance = null;
            base.SceneEnd(scene);
        }

        private bool inDemoSpot;
        private bool wasDemoSpot;

        public override void Update()
        {
            base.Update();
            bool hasKey = false;
            // Only the first key found counts; the loop breaks after handling it.
            if (Engine.Scene is Level && !DemoModule.isCSide)
            {
                foreach (Follower f in maddy.Leader.Followers)
                {
                    if (f.Entity is Key)
                    {
                        hasKey = true;
                        if (killKey)
                        {
                            maddy.Leader.LoseFollower(f);
                            f.Entity.RemoveSelf();
                            (f.Entity as Key).RegisterUsed();
                            // The lock block is swapped for an invisible barrier of the same
                            // bounds, so the path stays closed after the key is consumed.
                            LockBlock lb = Scene.Tracker.GetEntity<LockBlock>();
                            if (lb != null)
                            {
                                lb.RemoveSelf();
                                Scene.Add(new InvisibleBarrier(lb.Position, lb.Width, lb.Height));
                            }
                        }
                        else
                        {
                            // Chance factor is 1 for X up to 512 and 0 from 9032; at X 4772 it is
                            // 0.5, giving 0.0075 per frame.
                            float chance = Calc.ClampedMap(Entity.X - 256, 256, 8776, 1, 0);
                            if (!Glitching && Calc.Chance(Calc.Random, 0.015f * chance))
                            {
                                PerformGlitch(true);
                            }
                        }
                        break;
                    }
                }
                if (killTimer > 0) killTimer--;
            }
            // Runs every frame until the glitch actually starts, because PerformGlitch ignores
            // calls during the cooldown.
            if (!hasKey && newTrack != 0)
            {
                PerformGlitch(false, 0);
            }

            inDemoSpot = false;
            Rectangle ctb = maddy.Collider.Bounds;
            try
            {
                // A collider height of 6 or less marks the short crouched hitbox while dashing.
                if (maddy.StateMachine.State == Player.StDash && ctb.Height <= 6)
                {
                    int originalHeight = ctb.Height;

                    // ctb becomes the 4-pixel strip just above the player's top; ctb2 the 4-pixel
                    // strip just below the feet; ctb3 the 12-pixel strip above the top.
                    ctb.Height = 4;
                    ctb.Y = (int)maddy.Top - ctb.Height;

                    Rectangle ctb2 = ctb;
                    ctb2.Y += originalHeight + 4;

                    Rectangle ctb3 = ctb;
                    ctb3.Y -= 8;
                    ctb3.Height += 8;

                    // Counts as a gap when a solid or frost spikes are above and a solid is below.
                    // The player is then treated as grounded, refilled, stopped vertically and
                    // snapped to the nearest multiple of 8, so Y 101 becomes 104.
                    if ((Scene.CollideCheck<Solid>(ctb) || Scene.CollideCheck<FrostSpikes>(ctb3)) && Scene.CollideCheck<Solid>(ctb2))
                    {
                        inDemoSpot = true;
                        wasDemoSpot = true;
                        maddy.StartJumpGraceTime();
                        maddy.RefillDash();
                        maddy.RefillStamina();
                        onGround.SetValue(maddy, true);
                        maddy.Speed.Y = 0;
                        maddy.Position.Y = Calc.Snap(maddy.Position.Y, 8);
                    }
                }
            }catch
            {
            }

            // Only a heart gem left of X 0 drives the "heart" music parameter, using the player's
            // distance to its right minus 50, clamped to 0..500; 300 pixels gives 250.
            if(Scene.Tracker.GetEntity<HeartGem>() != null && Scene.Tracker.GetEntity<HeartGem>().X < 0f)
            {
                HeartGem gem = Scene.Tracker.GetEntity<HeartGem>();
                Audio.SetMusicParam("heart", Calc.Clamp(Entity.Position.X - gem.Position.X - 50f, 0f, 500f));
            }

            if(addLater.Count > 0)
            {
                foreach(DemoMapBlock dmb in addLater)
                {
                    Scene.Add(dmb);
                }
                addLater.Clear();
            }
        }
    }
}
