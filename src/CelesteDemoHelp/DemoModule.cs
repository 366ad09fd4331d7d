/*
 * Runs the map-pack add-on by hooking Everest events and game methods in Load and unhooking them
 * in Unload. Every hook is gated on the isBlizzard flag, and outside the pack's level set each
 * hook simply calls orig. The flag is recomputed whenever a level loads, an entity loads, the
 * player spawns or the overworld snow updates, so the most recent of these decides what the other
 * hooks do. Level loading swaps stock entities for themed ones, the overworld snow grows or thins
 * with wind drift, editor hooks drop or reshape rooms, and dialogue keys get hardcoded text.
 */
using Celeste;
using Celeste.Editor;
using Celeste.Mod;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CelesteDemoHelp
{
    public class DemoModule : EverestModule
    {
        /// <summary>
        /// Reset to false on every level load and set true only inside the pack's level set when
        /// the area mode is CSide; LoadLevel then uses it to leave lock blocks alone.
        /// </summary>
        public static bool isCSide { get; private set; }

        // Appearance Stuff
        static FieldInfo currentChapter = typeof(OuiChapterSelect).GetField("currentLevelSet", BindingFlags.Instance | BindingFlags.NonPublic);
        static OuiChapterSelect chapterSelect;

        /// <summary>
        /// The particle list of the most recently built Snow3D, captured after its constructor
        /// runs; it is the same list object the Snow3D holds, so adding or removing entries here
        /// changes the menu snow directly.
        /// </summary>
        static List<Snow3D.Particle> snowParticles;
        /// <summary>
        /// Private InLastView check, used so thinning removes only particles that were off-screen
        /// on the last frame.
        /// </summary>
        static MethodInfo inView = typeof(Snow3D.Particle).GetMethod("InLastView", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Wind strength from 0 to 1, eased at one unit per second and used to scale the snow
        /// drift.
        /// </summary>
        static float windSpeed;

        public static SpriteBank bank { get; private set; }

        /// <summary>
        /// True while the current level, or the level set picked in the overworld, is the pack's
        /// set; all hooks share this one instance field.
        /// </summary>
        private bool isBlizzard = false;

        /// <summary>
        /// True on the frame either dash input is pressed.
        /// </summary>
        public static bool DashButton => Input.Dash.Pressed || Input.CrouchDash.Pressed;

        public DemoModule()
        {
        }

        public override void Load()
        {
            HitboxFixer.Load();
            
            Everest.Events.Level.OnLoadLevel += LoadLevel;
            Everest.Events.Player.OnSpawn += Player_OnSpawn;
            Everest.Events.Level.OnExit += Level_OnExit;
            Everest.Events.Level.OnLoadEntity += Level_OnLoadEntity;
            // Every hook added here has a matching removal in Unload, so a new hook must be added
            // to both.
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

        /// <summary>
        /// When the player runs sideways into a DemoMapBlock with a hitbox at most 7 tall, the
        /// stock collision response is skipped entirely. If the feet are less than 8 px below the
        /// block top, the player is lifted onto it: Bottom 100 against Top 95 gives 92 &lt; 95, so
        /// Bottom becomes 95. At Bottom 110, 102 is not below 95, so nothing is lifted, and orig is
        /// still not called.
        /// </summary>
        private void Player_OnCollideH(On.Celeste.Player.orig_OnCollideH orig, Player self, CollisionData data)
        {
            if (data.Hit is DemoMapBlock block && self.Height <= 7 && self.Speed.X != 0)
            {
                if (self.Bottom - 8f < block.Top)
                {
                    self.Bottom = block.Top;
                }
            }
            else
            {
                orig(self, data);
            }
        }

        /// <summary>
        /// While glitching in the pack, a key's sprite is drawn as horizontal strips 2 to 4 px
        /// tall, each shifted -2 to 2 px and flipped at random, which gives a tearing effect. With
        /// height 12 and strip size 3, strips start at 0, 3, 6 and 9. orig is not called, so only
        /// the sprite strips are drawn for that key.
        /// </summary>
        private void Entity_Render(On.Monocle.Entity.orig_Render orig, Entity self)
        {
            if (isBlizzard && self is Key && DemoCoyote.Glitching)
            {
                Sprite image = self.Get<Sprite>();
                Vector2 pos = image.Position;
                int tearKeySize = Calc.Random.Next(2, 5);
                for (int i = 0; i < image.Height; i += tearKeySize)
                {
                    image.Position = pos + new Vector2(Calc.Random.Next(-2, 3), 0);
                    image.FlipX = Calc.Chance(Calc.Random, 0.5f);
                    image.DrawSubrect(Vector2.UnitY * i, new Rectangle(0, i, (int)image.Width, tearKeySize));
                }
                // The flip and position are put back so the random jitter does not carry into the
                // key's own sprite state.
                image.FlipX = false;
                image.Position = pos;
            }
            else
            {
                orig(self);
            }
        }

        public override void Unload()
        {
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

        /// <summary>
        /// Returning true tells Everest the entity is handled, so the stock spinner is not created
        /// and FrostSpikes takes its place at the same world position. Any other entity returns
        /// false and loads normally.
        /// </summary>
        private bool Level_OnLoadEntity(Level level, LevelData levelData, Vector2 offset, EntityData entityData)
        {
            // Recomputed for every entity, so the flag is current before any level hook runs.
            isBlizzard = level.Session.Area.LevelSet == "midato/blizzard";

            if (!isBlizzard)
            {
                return false;
            }
            else
            {
                switch (entityData.Name)
                {
                    case "spinner":
                        level.Add(new FrostSpikes(entityData.Position + offset));
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For room a-5 in the pack, unless either Shift key is held, the room is placed at its
        /// template X and Y times 8 instead of the position the editor passed in.
        /// </summary>
        private void MapEditor_LoadLevel(On.Celeste.Editor.MapEditor.orig_LoadLevel orig, MapEditor self, LevelTemplate level, Vector2 at)
        {
            KeyboardState keyboardState = Microsoft.Xna.Framework.Input.Keyboard.GetState();

            if (isBlizzard && level.Name == "a-5" && (!keyboardState.IsKeyDown(Keys.LeftShift) && !keyboardState.IsKeyDown(Keys.RightShift)))
            {
                orig(self, level, new Vector2(level.X * 8, level.Y * 8));
            }
            else
            {
                orig(self, level, at);
            }
        }

        /// <summary>
        /// After the stock constructor fills the private levels list, each room goes through
        /// OnEditorLoad and is dropped when that returns true. The loop runs backwards so a removal
        /// does not shift rooms that have not been checked yet.
        /// </summary>
        private void MapEditor_ctor(On.Celeste.Editor.MapEditor.orig_ctor orig, MapEditor self, AreaKey area, bool reloadMapData)
        {
            orig(self, area, reloadMapData);

            List<LevelTemplate> levels = typeof(MapEditor).GetField("levels", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(self) as List<LevelTemplate>;

            for (int i = levels.Count - 1; i >= 0; i--)
            {
                if (OnEditorLoad(levels[i]))
                    levels.Remove(levels[i]);
            }
        }

        /// <summary>
        /// Inside the pack, four dialogue keys get hardcoded text instead of a lookup. Three of
        /// them pick a line by whether any Key entity exists in the scene. The bracket markup is
        /// then turned into engine tags. The "]\r\n" replacement must run before the bare "\r\n"
        /// one; otherwise the newline after a portrait would become a break and the bracket would
        /// stay. For example, "[MADELINE right sad]\r\nWas that" becomes "{portrait MADELINE right
        /// sad}Was that".
        /// </summary>
        private string Dialog_Get(On.Celeste.Dialog.orig_Get orig, string name, Language language)
        {
            string dialog;

            if (isBlizzard && Engine.Scene is Level level)
            {
                bool hasPortrait = true;

                // Checks for any Key in the scene, whether or not the player is carrying it.
                bool noKey = level.Entities.FindFirst<Key>() == null;
                switch (name)
                {
                    case "why":
                        dialog = !noKey ? "[MADELINE right upset]\r\nWhy did I pick up this darn key?" :
                            "[MADELINE right distracted]\r\nI don't know why I did that.";
                        break;
                    case "why2":
                        dialog = !noKey ? "[MADELINE right distracted]\r\nThis has been quite the journey." :
                            "[MADELINE right sad]\r\nWas that really worth it?";
                        break;
                    case "why3":
                        dialog = !noKey ? "[MADELINE right sad]\r\nI hope whatever is at the end is worth it." :
                             "[MADELINE right upset]\r\nThis is the dumbest decision I've ever made.";
                        break;
                    case "found_key":
                        dialog = "\r\n[MADELINE right sad]\r\nWait, this area wasn't on the trail map.\r\n[MADELINE right distracted]" +
                            "\r\nSomething's not right here, doesn't feel like{n}this place should even exist.\r\n{trigger 0}\r\n...\r\nWhy does this key feel...\r" +
                            "\n[MADELINE right distracted]\r\n{*}creepy?{/*}\r\nI should probably turn back before{n}something bad happens.\r\n{trigger 1}\r\nI guess there's no turning back now.\r\n[MADELINE right sad]\r\nSo, where do I put you?";
                        break;
                    default:
                        // Text from orig is returned as is, without the markup conversion.
                        hasPortrait = false;
                        dialog = orig(name, language);
                        break;
                }

                if (hasPortrait)
                    dialog = dialog.Replace("[", "{portrait ").Replace("]\r\n", "}").Replace("\r\n", "{break}");
            }
            else
            {
                dialog = orig(name, language);
            }

            return dialog;
        }

        /// <summary>
        /// Inside the pack, the give-key command triggers DemoCoyote.PerformGlitch instead of
        /// granting a key.
        /// </summary>
        private void Commands_CmdGiveKey(On.Celeste.Commands.orig_CmdGiveKey orig)
        {
            if (!isBlizzard)
            {
                orig();
            }
            else
            {
                DemoCoyote.PerformGlitch(false, -1);
            }

            return;
        }

        /// <summary>
        /// Inside the pack, a poem shown in a level whose bounds start left of x = 200 gets fixed
        /// text in place of the given text.
        /// </summary>
        private void CreatePoem(On.Celeste.Poem.orig_ctor orig, Poem self, string text, int heartIndex, float heartAlpha)
        {
            if (isBlizzard && (Engine.Scene as Level).Bounds.X < 200)
            {
                orig(self, "The Loop is Broken", heartIndex, heartAlpha);
            }
            else
            {
                orig(self, text, heartIndex, heartAlpha);
            }
        }

        /// <summary>
        /// Returns true to drop a room from the editor; otherwise it edits the room's private solid
        /// and back rectangles in place. Rectangle is a value type, so each change must be written
        /// back into the list as a new Rectangle. Rooms whose name contains "secret" are always
        /// dropped.
        /// </summary>
        private bool OnEditorLoad(LevelTemplate self)
        {
            if (isBlizzard) 
            {
                List<Rectangle> backs = typeof(LevelTemplate).GetField("backs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(self) as List<Rectangle>;
                List<Rectangle> solids = typeof(LevelTemplate).GetField("solids", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(self) as List<Rectangle>;

                if (self.Name.Contains("secret"))
                {
                    return true;
                }

                if (self.Name == "a-5")
                {
                    // Removes the second spawn point; this throws if the room has fewer than two.
                    self.Spawns.RemoveAt(1);

                    for (int i = 0; i < solids.Count; i++)
                    {
                        if (solids[i].X == 24)
                        {
                            // Widens the solid leftward by one while keeping its right edge: X 24
                            // with width 5 becomes X 23 with width 6.
                            solids[i] = new Rectangle(solids[i].X - 1, solids[i].Y, solids[i].Width + 1, solids[i].Height);
                        }
                    }
                }
                else if (self.Name == "a-6")
                {
                    for (int i = 0; i < solids.Count; i++)
                    {
                        if (solids[i].X == 1)
                        {
                            // Solids at X 1 are stretched to X 0; the one at Y 19 also grows one
                            // unit upward.
                            if (solids[i].Y == 19)
                                solids[i] = new Rectangle(solids[i].X - 1, solids[i].Y - 1, solids[i].Width + 1, solids[i].Height + 1);
                            else
                                solids[i] = new Rectangle(solids[i].X - 1, solids[i].Y, solids[i].Width + 1, solids[i].Height);
                        }
                    }
                }
                else if (self.Name == "b-1")
                {
                    for (int i = 0; i < solids.Count; i++)
                    {
                        if (solids[i].X == 35 && solids[i].Y != 17)
                        {
                            // Solids at X 35, except the one at Y 17, are stretched five units
                            // left to X 30 with width plus 5.
                            solids[i] = new Rectangle(solids[i].X - 5, solids[i].Y, solids[i].Width + 5, solids[i].Height);
                        }
                    }
                }
                else if (self.Name == "heart")
                {
                    // Crops the top 31 rows. Rectangles starting at Y 31 or below move up by 31
                    // and the rest are deleted; a solid at Y 40 ends at Y 9. Reverse iteration
                    // keeps RemoveAt indices valid.
                    for (int i = backs.Count - 1; i >= 0; i--)
                    {
                        if (backs[i].Y >= 31)
                            backs[i] = new Rectangle(backs[i].X, backs[i].Y - 31, backs[i].Width, backs[i].Height);
                        else
                            backs.RemoveAt(i);
                    }

                    for (int i = solids.Count - 1; i >= 0; i--)
                    {
                        if (solids[i].Y >= 31)
                            solids[i] = new Rectangle(solids[i].X, solids[i].Y - 31, solids[i].Width, solids[i].Height);
                        else
                            solids.RemoveAt(i);
                    }

                    // The spawn, the height of 23 and the room Y shift of 31 together keep the
                    // remaining content at its original absolute place.
                    self.Spawns[0] -= new Vector2(0, 31);
                    self.Resize(new Vector2(self.Width, 23));
                    self.Y += 31;
                }
            }

            return false;
        }

        private void Snow3D_ctor(On.Celeste.Snow3D.orig_ctor orig, Snow3D self, MountainModel model)
        {
            orig(self, model);
            // Captured after orig so the list already exists and is filled.
            snowParticles = (List<Snow3D.Particle>)typeof(Snow3D).GetField("particles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(self);
        }

        /// <summary>
        /// Runs after the stock update and only in the overworld. The current menu screen sets
        /// isBlizzard; screens not listed here leave it unchanged.
        /// </summary>
        private void Snow3D_Update(On.Celeste.Snow3D.orig_Update orig, Snow3D self)
        {
            orig(self);

            if (snowParticles == null || self.Scene == null || !(self.Scene is Overworld))
                return;

            if (self.SceneAs<Overworld>().Current is OuiChapterSelect)
            {
                chapterSelect = self.SceneAs<Overworld>().Current as OuiChapterSelect;
                string chapter = (string)currentChapter.GetValue(chapterSelect);
                isBlizzard = chapter == "midato/blizzard";
            }
            else if (self.SceneAs<Overworld>().Current is OuiChapterPanel panel)
            {
                isBlizzard = panel.Area.LevelSet == "midato/blizzard";
            }
            else if (self.SceneAs<Overworld>().Current is OuiMainMenu || self.SceneAs<Overworld>().Current is OuiFileSelect)
            {
                isBlizzard = false;
            }

            if (isBlizzard)
            {
                // Adds up to 200 particles per frame until there are 7000, so growing from 400
                // takes 6600 / 200 = 33 frames.
                for (int i = 0; i < 200 && snowParticles.Count < 7000; i++)
                {
                    Snow3D.Particle item = new Snow3D.Particle(self, 1f);
                    snowParticles.Add(item);
                    self.Add(item);
                }

                // Easing at one unit per second, the wind reaches full strength one second after
                // entering the pack.
                windSpeed = Calc.Approach(windSpeed, 1, Engine.DeltaTime);
            }
            else
            {
                // Removes at most 25 particles per frame that were off-screen on the last frame,
                // scanning from the end. It stops once the count is down to 400, so the stock
                // amount is kept.
                for (int i = 25, j = snowParticles.Count - 1; snowParticles.Count > 400 && j >= 0 && i > 0; j--)
                {
                    Snow3D.Particle particle = snowParticles[j];
                    if (!(bool)inView.Invoke(particle, new object[0]))
                    {
                        self.Remove(particle);
                        snowParticles.Remove(particle);
                        i--;
                    }
                }

                windSpeed = Calc.Approach(windSpeed, 0, Engine.DeltaTime);
            }

            if (windSpeed > 0)
            {
                foreach (Snow3D.Particle particle in snowParticles)
                {
                    // Pushes every particle along X and Z by up to 6 units per second at full
                    // wind.
                    particle.Position += new Vector3(6, 0, 6) * windSpeed * Engine.DeltaTime;
                }
            }
        }

        // Loads sprite banks
        public override void LoadContent(bool firstLoad)
        {
            // Builds the shared sprite bank from this XML in the game atlas; bank is null until
            // content has loaded.
            bank = new SpriteBank(GFX.Game, "Graphics/eldetor.xml");

            base.LoadContent(firstLoad);
        }

        private void Level_OnExit(Level level, LevelExit exit, LevelExit.Mode mode, Session session, HiresSnow snow)
        {
            return;
        }

        /// <summary>
        /// In the pack, the player gets a single DemoCoyote component and loses any WindMover, and
        /// every falling block is handed to DemoCoyote. Outside the pack, a leftover DemoCoyote is
        /// removed.
        /// </summary>
        private void Player_OnSpawn(Player obj)
        {
            isBlizzard = obj.SceneAs<Level>().Session.Area.LevelSet == "midato/blizzard";

            if (isBlizzard)
            {
                DemoCoyote.Respawned();

                if (obj.Get<DemoCoyote>() == null)
                    obj.Add(new DemoCoyote(true, false));

                if (obj.Get<WindMover>() != null)
                    obj.Get<WindMover>().RemoveSelf();

                foreach (Entity entity in obj.SceneAs<Level>())
                {
                    if (entity is FallingBlock)
                    {
                        DemoCoyote.FindBlock(entity as FallingBlock);
                    }
                }
            }
            else
            {
                if (obj.Get<DemoCoyote>() != null)
                    obj.Get<DemoCoyote>().RemoveSelf();
            }
        }

        private void LoadStuff(Player obj)
        {
            return;
        }

        private void LoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader)
        {
            isCSide = false;
            isBlizzard = level.Session.Area.LevelSet == "midato/blizzard";
            // Iterating a snapshot keeps the loop independent of the adds and removals made inside
            // it.
            List<Entity> entities = new List<Entity>(level);

            if (isBlizzard)
            {
                // The C-side flag is set only inside the pack, so lock blocks there are never
                // replaced.
                isCSide = level.Session.Area.Mode == AreaMode.CSide;

                Audio.SetMusicParam("heart", 10000f);

                foreach (Entity entity in entities)
                {
                    if (entity is FallingBlock)
                    {
                        DemoCoyote.FindBlock(entity as FallingBlock);
                    }
                    else if (entity is Booster)
                    {
                        // Replace boosters with relics
                        entity.RemoveSelf();
                        // The relic takes the booster's position, which is still readable after
                        // RemoveSelf.
                        level.Add(new SecretRelic(entity.Position));
                    }
                    else if (entity is Torch)
                    {
                        // Change torch to keys
                        entity.RemoveSelf();
                        // The key reuses the torch's private EntityID, so session tracking follows
                        // the torch's id. A 64 by 128 Dialogue trigger is placed 64 px above it.
                        level.Add(new Key(entity.Position, (EntityID)typeof(Torch).GetField("id", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(entity), new Vector2[0]));
                        level.Add(new Dialogue("key", entity.Position - Vector2.UnitY * 64f, 64, 128));
                    }
                    else if (!isCSide && entity is LockBlock)
                    {
                        // Replace lock blocks with barriers when no key is carried
                        bool noKey = true;

                        if (level.Tracker.GetEntity<Player>() != null)
                        {
                            // Only the first follower is inspected, because the break runs after
                            // the first pass whatever that follower is.
                            foreach (Follower follower in level.Tracker.GetEntity<Player>().Leader.Followers)
                            {
                                if (follower.Entity is Key)
                                    noKey = false;
                                break;
                            }
                        }

                        // A lock block becomes a barrier of the same size when the first follower
                        // is not a key or when DemoCoyote.killKey is set.
                        if (noKey || DemoCoyote.killKey)
                        {
                            entity.RemoveSelf();
                            level.Add(new InvisibleBarrier(entity.Position, entity.Width, entity.Height));
                        }
                    }
                    else if (entity is HeartGem && entity.Position.X > 400)
                    {
                        // Forces heart pickup cutscene to not happen on outside route
                        bool hasKey = false;

                        if (level.Tracker.GetEntity<Player>() != null)
                        {
                            foreach (Follower follower in level.Tracker.GetEntity<Player>().Leader.Followers)
                            {
                                if (follower.Entity is Key)
                                    hasKey = true;
                                break;
                            }
                        }

                        // The heart gem right of x = 400 is removed when the first follower is a
                        // Key.
                        if (hasKey)
                            entity.RemoveSelf();
                    }
                    // Remove invisible barriers while carrying a golden strawberry
                    else if (entity is InvisibleBarrier)
                    {
                        if (level.Tracker.GetEntity<Player>() != null)
                        {
                            foreach (Follower follower in level.Tracker.GetEntity<Player>().Leader.Followers)
                            {
                                // Barriers are removed only when the first follower is a golden
                                // strawberry.
                                if (follower.Entity is Strawberry && (follower.Entity as Strawberry).Golden)
                                    entity.RemoveSelf();
                                break;
                            }
                        }
                    }
                    else if (entity is RespawnTargetTrigger)
                    {
                        // Replaces respawn triggers with a dialogue trigger
                        entity.RemoveSelf();
                        // The replacement trigger covers the respawn trigger's exact area.
                        level.Add(new Dialogue("below", entity.Position, (int)entity.Width, (int)entity.Height));
                    }
                }


            }
        }
    }
}
