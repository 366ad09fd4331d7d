using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace CelesteDemoHelp {
    public class DemoModule : EverestModule {
        private static FieldInfo currentChapter = typeof(OuiChapterSelect).GetField("currentLevelSet", BindingFlags.Instance | BindingFlags.NonPublic);
        private static MethodInfo inView = typeof(Snow3D.Particle).GetMethod("InLastView", BindingFlags.Instance | BindingFlags.NonPublic);

        private bool isBlizzard;
        private static OuiChapterSelect chapterSelect;
        private static List<Snow3D.Particle> snowParticles;

        private static float windSpeed;

        public static bool isCSide { get; private set; }

        public static SpriteBank bank { get; private set; }

        public static bool DashButton => Input.Dash.Pressed || Input.CrouchDash.Pressed;

        public override void Load() {
            new List<string>();

            HitboxFixer.Load();
            Everest.Events.Level.OnLoadLevel += LoadLevel;
            Everest.Events.Player.OnSpawn += Player_OnSpawn;
            Everest.Events.Level.OnExit += Level_OnExit;
            Everest.Events.Level.OnLoadEntity += Level_OnLoadEntity;
            On.Celeste.Player.OnCollideH += Player_OnCollideH;
            On.Celeste.Snow3D.ctor += Snow3D_ctor;
            On.Celeste.Snow3D.Update += Snow3D_Update;
            On.Celeste.Editor.MapEditor.ctor += MapEditor_ctor;
            On.Celeste.Poem.ctor += CreatePoem;
            On.Celeste.Commands.CmdGiveKey += Commands_CmdGiveKey;
            On.Celeste.Dialog.Get += Dialog_Get;
            On.Celeste.Editor.MapEditor.LoadLevel += MapEditor_LoadLevel;
            On.Monocle.Entity.Render += Entity_Render;
        }

        private void Player_OnCollideH(On.Celeste.Player.orig_OnCollideH orig, Player self, CollisionData data) {
            if (data.Hit is DemoMapBlock && self.Height <= 7f && self.Speed.X != 0f) {
                DemoMapBlock block = data.Hit as DemoMapBlock;
                if (self.Bottom - 8 < block.Top) {
                    self.Bottom = block.Top;
                }
            } else {
                orig(self, data);
            }
        }

        private void Entity_Render(On.Monocle.Entity.orig_Render orig, Entity self) {
            if (isBlizzard && self is Key && DemoCoyote.Glitching) {
                Sprite sprite = self.Get<Sprite>();
                Vector2 origPos = sprite.Position;
                int frameOffset = Calc.Random.Next(2, 5);
                for (int i = 0; i < sprite.Height; i += frameOffset) {
                    sprite.Position = origPos + new Vector2(Calc.Random.Next(-2, 3), 0);
                    sprite.FlipX = Calc.Chance(Calc.Random, 0.5f);
                    sprite.DrawSubrect(Vector2.UnitY * i, new Rectangle(0, i, (int) sprite.Width, frameOffset));
                }
                sprite.FlipX = false;
                sprite.Position = origPos;
            } else {
                orig(self);
            }
        }

        public override void Unload() {
            HitboxFixer.Unload();
            Everest.Events.Level.OnLoadLevel -= LoadLevel;
            Everest.Events.Player.OnSpawn -= Player_OnSpawn;
            Everest.Events.Level.OnExit -= Level_OnExit;
            Everest.Events.Level.OnLoadEntity -= Level_OnLoadEntity;
            On.Celeste.Player.OnCollideH -= Player_OnCollideH;
            On.Celeste.Snow3D.ctor -= Snow3D_ctor;
            On.Celeste.Snow3D.Update -= Snow3D_Update;
            On.Celeste.Poem.ctor -= CreatePoem;
            On.Celeste.Commands.CmdGiveKey -= Commands_CmdGiveKey;
            On.Celeste.Dialog.Get -= Dialog_Get;
            On.Celeste.Editor.MapEditor.ctor -= MapEditor_ctor;
            On.Celeste.Editor.MapEditor.LoadLevel -= MapEditor_LoadLevel;
            On.Monocle.Entity.Render -= Entity_Render;
        }

        private bool Level_OnLoadEntity(Level level, LevelData levelData, Vector2 offset, EntityData entityData) {
            isBlizzard = level.Session.Area.LevelSet == "midato/blizzard";
            if (!isBlizzard) {
                return false;
            }
            if (entityData.Name == "spinner") {
                level.Add(new FrostSpikes(entityData.Position + offset));
                return true;
            }
            return false;
        }

        private void MapEditor_LoadLevel(On.Celeste.Editor.MapEditor.orig_LoadLevel orig, Celeste.Editor.MapEditor self, Celeste.Editor.LevelTemplate level, Vector2 at) {
            KeyboardState kb = Keyboard.GetState();
            if (isBlizzard && level.Name == "a-5" && !(kb.IsKeyDown(Keys.LeftAlt) || kb.IsKeyDown(Keys.RightAlt))) {
                orig(self, level, new Vector2(level.X * 8, level.Y * 8));
            } else {
                orig(self, level, at);
            }
        }

        private void MapEditor_ctor(On.Celeste.Editor.MapEditor.orig_ctor orig, Celeste.Editor.MapEditor self, AreaKey area, bool reloadMapData) {
            orig(self, area, reloadMapData);
            List <Celeste.Editor.LevelTemplate> levels = typeof(Celeste.Editor.MapEditor).GetField("levels", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(self) as List<Celeste.Editor.LevelTemplate>;
            for (int i = levels.Count - 1; i >= 0; i--) {
                if (OnEditorLoad(levels[i])) {
                    levels.Remove(levels[i]);
                }
            }
        }

        private string Dialog_Get(On.Celeste.Dialog.orig_Get orig, string name, Language language) {
            string text;
            if (isBlizzard && Engine.Scene is Level) {
                bool replace = true;
                bool first = (Engine.Scene as Level).Entities.FindFirst<Key>() == null;
                switch (name) {
                    case "why":
                        text = first ? "[MADELINE right distracted]\r\nI don't know why I did that."
                            : "[MADELINE right upset]\r\nWhy did I pick up this darn key?";
                        break;
                    case "why2":
                        text = first ? "[MADELINE right sad]\r\nWas that really worth it?"
                            : "[MADELINE right distracted]\r\nThis has been quite the journey.";
                        break;
                    case "why3":
                        text = first ? "[MADELINE right upset]\r\nThis is the dumbest decision I've ever made."
                            : "[MADELINE right sad]\r\nI hope whatever is at the end is worth it.";
                        break;
                    case "found_key":
                        text = "\r\n[MADELINE right sad]\r\nWait, this area wasn't on the trail map.\r\n[MADELINE right distracted]\r\nSomething's not right here, doesn't feel like{n}this place should even exist.\r\n{trigger 0}\r\n...\r\nWhy does this key feel...\r\n[MADELINE right distracted]\r\n{*}creepy?{/*}\r\nI should probably turn back before{n}something bad happens.\r\n{trigger 1}\r\nI guess there's no turning back now.\r\n[MADELINE right sad]\r\nSo, where do I put you?";
                        break;
                    default:
                        replace = false;
                        text = orig(name, language);
                        break;
                }
                if (replace) {
                    text = text.Replace("[", "{portrait ").Replace("]\r\n", "}").Replace("\r\n", "{break}");
                }
            } else {
                text = orig(name, language);
            }
            return text;
        }

        private void Commands_CmdGiveKey(On.Celeste.Commands.orig_CmdGiveKey orig) {
            if (!isBlizzard) {
                orig();
                return;
            }
            DemoCoyote.PerformGlitch(false, -1);
        }

        private void CreatePoem(On.Celeste.Poem.orig_ctor orig, Poem self, string text, int heartIndex, float heartAlpha) {
            if (isBlizzard && (Engine.Scene as Level).Bounds.X < 200) {
                orig(self, "The Loop is Broken", heartIndex, heartAlpha);
            } else {
                orig(self, text, heartIndex, heartAlpha);
            }
        }

        private bool OnEditorLoad(Celeste.Editor.LevelTemplate self) {
            if (isBlizzard) {
                List<Rectangle> backs = typeof(Celeste.Editor.LevelTemplate).GetField("backs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(self) as List<Rectangle>;
                List<Rectangle> solids = typeof(Celeste.Editor.LevelTemplate).GetField("solids", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(self) as List<Rectangle>;
                if (self.Name.Contains("secret")) {
                    return true;
                }
                if (self.Name == "a-5") {
                    self.Spawns.RemoveAt(1);
                    for (int i = 0; i < solids.Count; i++) {
                        if (solids[i].X == 24) {
                            solids[i] = new Rectangle(solids[i].X - 1, solids[i].Y, solids[i].Width + 1, solids[i].Height);
                        }
                    }
                } else if (self.Name == "a-6") {
                    for (int i = 0; i < solids.Count; i++) {
                        if (solids[i].X == 1) {
                            if (solids[i].Y == 19) {
                                solids[i] = new Rectangle(solids[i].X -1 , solids[i].Y - 1, solids[i].Width + 1, solids[i].Height + 1);
                            } else {
                                solids[i] = new Rectangle(solids[i].X - 1, solids[i].Y, solids[i].Width + 1, solids[i].Height);
                            }
                        }
                    }
                }else if(self.Name == "b-1") {
                    for (int i = 0; i < solids.Count; i++) {
                        if(solids[i].X == 35 && solids[i].Y != 17) {
                            solids[i] = new Rectangle(solids[i].X - 5, solids[i].Y, solids[i].Width + 5, solids[i].Height);
                        }
                    }
                } else if (self.Name == "heart") {
                    for (int i = backs.Count - 1; i >= 0; i--) {
                        if (backs[i].Y >= 31) {
                            backs[i] = new Rectangle(backs[i].X, backs[i].Y - 31, backs[i].Width, backs[i].Height);
                        } else {
                            backs.RemoveAt(i);
                        }
                    }
                    for (int i = solids.Count - 1; i >= 0; i--) {
                        if (solids[i].Y >= 31) {
                            solids[i] = new Rectangle(solids[i].X, solids[i].Y - 31, solids[i].Width, solids[i].Height);
                        } else {
                            solids.RemoveAt(i);
                        }
                    }
                    self.Spawns[0] -= new Vector2(0, 31);
                    self.Resize(new Vector2(self.Width, 23));
                    self.Y += 31;
                }
            }
            return false;
        }

        private void Snow3D_ctor(On.Celeste.Snow3D.orig_ctor orig, Snow3D self, MountainModel model) {
            orig(self, model);
            snowParticles = (List<Snow3D.Particle>) typeof(Snow3D).GetField("particles", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(self);
        }

        private void Snow3D_Update(On.Celeste.Snow3D.orig_Update orig, Snow3D self) {
            orig(self);
            if (snowParticles == null || self.Scene == null || !(self.Scene is Overworld)) {
                return;
            }
            if (self.SceneAs<Overworld>().Current is OuiChapterSelect) {
                chapterSelect = self.SceneAs<Overworld>().Current as OuiChapterSelect;
                string chapter = (string) currentChapter.GetValue(chapterSelect);
                isBlizzard = chapter == "midato/blizzard";
            } else if (self.SceneAs<Overworld>().Current is OuiChapterPanel) {
                OuiChapterPanel panel = self.SceneAs<Overworld>().Current as OuiChapterPanel;
                isBlizzard = panel.Area.LevelSet == "midato/blizzard";
            } else if (self.SceneAs<Overworld>().Current is OuiMainMenu || self.SceneAs<Overworld>().Current is OuiFileSelect) {
                isBlizzard = false;
            }
            if (isBlizzard) {
                for (int i = 0; i < 200 && snowParticles.Count < 7000; i++) {
                    Snow3D.Particle particle = new Snow3D.Particle(self, 1);
                    snowParticles.Add(particle);
                    self.Add(particle);
                }
                windSpeed = Calc.Approach(windSpeed, 1, Engine.DeltaTime);
            } else {
                for (int i = 25, j = snowParticles.Count - 1; snowParticles.Count > 400 && j >= 0 && i > 0; j--) {
                    Snow3D.Particle particle = snowParticles[j];
                    if ((bool) inView.Invoke(particle, new object[0])) {
                        continue;
                    }
                    self.Remove(particle);
                    snowParticles.Remove(particle);
                    i--;
                }
                windSpeed = Calc.Approach(windSpeed, 0, Engine.DeltaTime);
            }
            if (windSpeed > 0) {
                foreach (Snow3D.Particle particle in snowParticles) {
                    particle.Position += new Vector3(6, 0, 6) * windSpeed * Engine.DeltaTime;
                }
            }
        }

        public override void LoadContent(bool firstLoad) {
            bank = new SpriteBank(GFX.Game, "Graphics/isablizzard.xml");
            base.LoadContent(firstLoad);
        }

        private void Level_OnExit(Level level, LevelExit exit, LevelExit.Mode mode, Session session, HiresSnow snow) {
        }

        private void Player_OnSpawn(Player obj) {
            isBlizzard = obj.SceneAs<Level>().Session.Area.LevelSet == "midato/blizzard";
            if (isBlizzard) {
                DemoCoyote.Respawned();
                if (obj.Get<DemoCoyote>() == null) {
                    obj.Add(new DemoCoyote(true, false));
                }
                if (obj.Get<WindMover>() != null) {
                    obj.Get<WindMover>().RemoveSelf();
                }
                foreach (Entity entity in obj.SceneAs<Level>()) {
                    if (entity is FallingBlock) {
                        DemoCoyote.FindBlock(entity as FallingBlock);
                    }
                }
            } else if (!isBlizzard && obj.Get<DemoCoyote>() != null) {
                obj.Get<DemoCoyote>().RemoveSelf();
            }
        }

        private void LoadStuff(Player obj) {
        }

        private void LoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader) {
            isCSide = false;
            isBlizzard = level.Session.Area.LevelSet == "midato/blizzard";
            List<Entity> entities = new List<Entity>(level);
            if (isBlizzard) {
                isCSide = level.Session.Area.Mode == AreaMode.CSide;
                Audio.SetMusicParam("heart", 10000);
                foreach (Entity entity in entities) {
                    if (entity is FallingBlock) {
                        DemoCoyote.FindBlock(entity as FallingBlock);
                    } else if (entity is Booster) {
                        entity.RemoveSelf();
                        level.Add(new SecretRelic(entity.Position));
                    } else if (entity is Torch) {
                        entity.RemoveSelf();
                        level.Add(new Key(entity.Position, (EntityID) typeof(Torch).GetField("id", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(entity), new Vector2[0]));
                        level.Add(new Dialogue("key", entity.Position - Vector2.UnitY * 64, 64, 128));
                    } else if (!isCSide && entity is LockBlock) {
                        bool oswald = true;
                        if (level.Tracker.GetEntity<Player>() != null) {
                            foreach (Follower follower in level.Tracker.GetEntity<Player>().Leader.Followers) {
                                if (!(follower.Entity is Key)) {
                                    break;
                                }
                                oswald = false;
                                break;
                            }
                        }
                        if (oswald || DemoCoyote.killKey) {
                            entity.RemoveSelf();
                            level.Add(new InvisibleBarrier(entity.Position, entity.Width, entity.Height));
                        }
                    } else if (entity is HeartGem && entity.Position.X > 400f) {
                        bool oswald = false;
                        if (level.Tracker.GetEntity<Player>() != null) {
                            foreach (Follower follower in level.Tracker.GetEntity<Player>().Leader.Followers) {
                                if (!(follower.Entity is Key)) {
                                    break;
                                }
                                oswald = true;
                                break;
                            }
                        }
                        if (oswald) {
                            entity.RemoveSelf();
                        }
                    } else if (entity is InvisibleBarrier) {
                        if (level.Tracker.GetEntity<Player>() != null) {
                            foreach (Follower follower in level.Tracker.GetEntity<Player>().Leader.Followers) {
                                if (!(follower.Entity is Strawberry) || !(follower.Entity as Strawberry).Golden) {
                                    break;
                                }
                                entity.RemoveSelf();
                                break;
                            }
                        }
                    } else if (entity is RespawnTargetTrigger) {
                        entity.RemoveSelf();
                        level.Add(new Dialogue("below", entity.Position, (int) (entity as RespawnTargetTrigger).Width, (int) (entity as RespawnTargetTrigger).Height));
                    }
                }
            }
        }
    }

    class CutsceneFindKey: CutsceneEntity {
        private Player player;

        public CutsceneFindKey() : base(true, false) { }

        private IEnumerator Cutscene() {
            player.StateMachine.State = Player.StDummy;
            player.StateMachine.Locked = true;
            player.Facing = Facings.Left;
            player.ForceCameraUpdate = true;
            while (!player.OnGround()) {
                yield return null;
            }
            yield return 0.5f;
            yield return Textbox.Say("found_key", LookAround, AllowKey);
            EndCutscene(SceneAs<Level>());
        }

        private IEnumerator LookAround() {
            yield return 0.5f;
            player.Facing = Facings.Right;
            yield return 1.5f;
            player.Facing = Facings.Left;
            yield return 2.5f;
        }

        private IEnumerator AllowKey() {
            player.StateMachine.Locked = false;
            player.StateMachine.State = Player.StNormal;
            bool found = false;
            while (!found) {
                foreach (Follower follower in player.Leader.Followers) {
                    if (!(follower.Entity is Key)) {
                        continue;
                    }
                    found = true;
                    break;
                }
                yield return null;
                if (player.Scene != Scene) {
                    EndCutscene(SceneAs<Level>());
                    yield break;
                }
            }
            player.StateMachine.State = Player.StDummy;
            player.StateMachine.Locked = true;
            player.Facing = Facings.Left;
            player.ForceCameraUpdate = true;
            Scene.Tracker.GetEntity<HeartGem>().RemoveSelf();
        }

        public override void OnBegin(Level level) {
            player = level.Tracker.GetEntity<Player>();
            Add(new Coroutine(Cutscene()));
        }

        public override void OnEnd(Level level) {
            player.StateMachine.Locked = false;
            player.StateMachine.State = Player.StNormal;
            if (Scene.Tracker.GetEntity<HeartGem>() != null) {
                Scene.Tracker.GetEntity<HeartGem>().RemoveSelf();
            }
        }
    }

    public class Dialogue : Trigger {
        private string cutscene;
        private EntityID id = new EntityID("heart", 4557055);

        public Dialogue(string cutscene, Vector2 pos, int width, int height) : base(new EntityData() { Width = width, Height = height, ID = 4557055 }, pos) {
            this.cutscene = cutscene;
        }

        public override void OnEnter(Player player) {
            SceneAs<Level>().Session.DoNotLoad.Add(id);
            Collidable = false;
            Scene.Add(new CutsceneFindKey());
            base.OnEnter(player);
        }
    }
}
