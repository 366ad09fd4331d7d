using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace CelesteDemoHelp {
	//handles weird coyote stuff and a bunch of grab plus other tweaks/kills
	public class DemoCoyote : Component {
			private static DemoCoyote instance;
			private static bool waitingForGlitch = false;
			private const float WAIT_TIMER = -1f;
			private static List<DemoMapBlock> addLater = new List<DemoMapBlock>();
			public static bool Glitching { get; private set; }
			private static int killTimer = 0;

			private static int[] trackArrays = new int[3];
			private static int newTrack;


			private Player maddy;
			private FieldInfo onGround;
			private IEnumerator dashinitial;
			private bool inDemoSpot = false;
			private bool wasDemoSpot = false;

			public static bool killKey => killTimer > 0;
			public static void FindBlock(FallingBlock _block) {
					_block.RemoveSelf();
					DemoCoyote.AddBlockSetLook(_block);
			}

			private static void AddBlockSetLook(FallingBlock _block) {
					DemoMapBlock demoBlock = new DemoMapBlock(_block);

					if (Engine.Scene is LevelLoader) {
							addLater.Add(demoBlock);
							return;
					}
					Engine.Scene.Add(demoBlock);
			}

			public static void Respawned() {
					Glitching = false;
					waitingForGlitch = false;
			}

			public static void PerformGlitch(bool changeMusic, int track = -1) {
					if (instance == null || DemoCoyote.waitingForGlitch)
							return;
					instance.Entity.Add((Component)new Coroutine(DemoCoyote.GlitchRoutine(changeMusic, track)));
			}

			private static IEnumerator GlitchRoutine(bool changeMusic, int track = -1) {
					float duration = Calc.Range(Calc.Random, 0.2f, 1.25f);
					DemoCoyote.Glitching = DemoCoyote.waitingForGlitch = true;
					yield return 0.1f;
					if (duration < 0.4f) {
							Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
							Audio.Play("event:/new_content/game/10_farewell/glitch_short");
					} else if (duration < 0.8f) {
							Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
							Audio.Play("event:/new_content/game/10_farewell/glitch_medium");
					} else {
							Input.Rumble(RumbleStrength.Medium, RumbleLength.Long);
							Audio.Play("event:/new_content/game/10_farewell/glitch_long");
					}
					newTrack = -1;
					if (changeMusic) {
						while (newTrack < 0) {
							newTrack = Calc.Random.Next(0, 9);	
							if (trackArrays.Contains(newTrack))
								newTrack = -1;
						}		
						for (int i = 0; i < trackArrays.Length - 1; i++) {
							trackArrays[i] = trackArrays[i + 1];
						}
						trackArrays[trackArrays.Length - 1] = newTrack;
					}					
					else if (track > 0)
						newTrack = track;
					else
						newTrack = 0;
					
					Audio.SetMusicParam("track", newTrack);
					float glitchFactor = Settings.Instance.DisableFlashes ? 0 : 1;
					if (duration > 0.4f) {
							Glitch.Value = 0.3f * glitchFactor;
							yield return 0.2f;
							Glitch.Value = 0.0f;
							yield return duration - 0.4f;
							Glitch.Value = 0.3f * glitchFactor;
							yield return 0.2f;
							Glitch.Value = 0.0f;
					} else {
							Glitch.Value = 0.3f * glitchFactor;
							yield return duration;
							Glitch.Value = 0.0f;
					}
					yield return 0.3f;
					DemoCoyote.Glitching = false;
					yield return 1f;
					DemoCoyote.waitingForGlitch = false;
			}

			public DemoCoyote(bool active, bool visible) : base(active, visible) {
					onGround = typeof(Player).GetField("onGround", BindingFlags.Instance | BindingFlags.NonPublic);
					DemoCoyote.instance = this;
			}

			public override void Added(Entity entity) {
					this.maddy = entity as Player;
					base.Added(entity);

					var stmchn = typeof(StateMachine).GetField("coroutines", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(maddy.StateMachine) as Func<IEnumerator>[];
					dashinitial = stmchn[2]();
					stmchn[2] = ContinueDashing;
			}

			private IEnumerator ContinueDashing() {
					this.inDemoSpot = false;
					this.wasDemoSpot = false;
					dashinitial = (typeof(Player).GetMethod("DashCoroutine", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(maddy, null) as IEnumerator);

					while (dashinitial.MoveNext()) {
							if (dashinitial.Current is float) {
									var currdash = (float)dashinitial.Current;

									yield return currdash;

									if (wasDemoSpot && maddy.Speed.X != 0) {
											while (this.inDemoSpot) {
													if (DemoModule.DashButton) {
															break;
													}
													yield return null;
											}

											if (!DemoModule.DashButton) {
													yield return null;
											}
									}
							} else {
									yield return dashinitial.Current;
							}
					}
			}

			public override void SceneEnd(Scene scene) {
					killTimer = 0;
					if (Engine.Scene is Celeste.Editor.MapEditor || Engine.NextScene is Celeste.Editor.MapEditor)
							killTimer = 5;
					DemoCoyote.instance = null;
					base.SceneEnd(scene);
			}

			public override void Update() {
					base.Update();

					var keysp = false;

					if (Engine.Scene is Level && !DemoModule.isCSide) {
						foreach (Follower fol in maddy.Leader.Followers) {
							if (fol.Entity is Key) {
								keysp = true;
								if (DemoCoyote.killKey) {
										maddy.Leader.LoseFollower(fol);
										fol.Entity.RemoveSelf();
										(fol.Entity as Key).RegisterUsed();
										var lockBlock = this.Scene.Tracker.GetEntity<LockBlock>();
										if (lockBlock == null)
												break;
										lockBlock.RemoveSelf();
										this.Scene.Add((Entity)new InvisibleBarrier(lockBlock.Position, lockBlock.Width, lockBlock.Height));
										break;
								}
								float factor = Calc.ClampedMap(this.Entity.X - 256f, 256f, 8776f, 1f, 0.0f);
								if (DemoCoyote.Glitching || !Calc.Chance(Calc.Random, 0.015f * factor))
										break;
								DemoCoyote.PerformGlitch(true, -1);
								break;
							}
						}

						if (DemoCoyote.killTimer > 0)
							DemoCoyote.killTimer--;
					}
					

					if (!keysp && newTrack != 0) { //in case no more keys but still the current track
							DemoCoyote.PerformGlitch(false, 0);
					}

					inDemoSpot = false;
					var collideCheck = maddy.Collider.Bounds;
					try {
							if ((int)maddy.StateMachine == 2 && collideCheck.Height <= 6) {
									int organized = collideCheck.Height;
									collideCheck.Height = 4;
									collideCheck.Y = (int) maddy.Top - collideCheck.Height;
									var groundcheck = collideCheck;
									groundcheck.Y += organized + 4;
									var forgivecheck = collideCheck;
									forgivecheck.Y -= 8;
									forgivecheck.Height += 8;

									if (Scene.CollideCheck<Solid>(collideCheck) || Scene.CollideCheck<FrostSpikes>(forgivecheck)) {
											if (Scene.CollideCheck<Solid>(groundcheck)) {
												inDemoSpot = true;	
												wasDemoSpot = true;
												maddy.StartJumpGraceTime();
												maddy.RefillDash();
												maddy.RefillStamina();
												this.onGround.SetValue(maddy, true);
												maddy.Speed.Y = 0f;
												maddy.Position.Y = Calc.Snap(maddy.Position.Y, 8);
											}
									}
							}
					} catch {
						
					}

					if (this.Scene.Tracker.GetEntity<HeartGem>() != null && this.Scene.Tracker.GetEntity<HeartGem>().X < 0.0) {
						var heartGem = this.Scene.Tracker.GetEntity<HeartGem>();
						Audio.SetMusicParam("heart", Calc.Clamp(this.Entity.Position.X - heartGem.Position.X - 50f, 0.0f, 500f));
					}

					if (addLater.Count > 0) {
					foreach (DemoMapBlock _ent in addLater) {
							this.Scene.Add(_ent);
					}
					addLater.Clear();
					}
			}
	}
}
