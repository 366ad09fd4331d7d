/*
 * Stand-in for the host game's services: audio, input and settings only record what they are
 * asked; dialogue, textboxes, cutscenes, the poem and the debug command do the plain work the
 * mod's code relies on.
 */
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Celeste
{
    public static class Audio
    {
        public static readonly List<string> Played = new List<string>();
        public static readonly Dictionary<string, float> MusicParams = new Dictionary<string, float>();

        public static EventInstance Play(string path)
        {
            Played.Add(path);
            return new EventInstance(path);
        }

        /// <summary>
        /// The position is ignored in this stub; the game's overload places the sound event at that
        /// point.
        /// </summary>
        public static EventInstance Play(string path, Vector2 position)
        {
            return Play(path);
        }

        public static void SetMusicParam(string path, float value)
        {
            MusicParams[path] = value;
        }
    }

    public enum RumbleStrength
    {
        Light,
        Medium,
        Strong
    }

    public enum RumbleLength
    {
        Short,
        Medium,
        Long
    }

    public static class Input
    {
        public static VirtualButton Dash = new VirtualButton();
        public static VirtualButton CrouchDash = new VirtualButton();
        public static readonly List<(RumbleStrength, RumbleLength)> Rumbles = new List<(RumbleStrength, RumbleLength)>();

        /// <summary>
        /// Only records the request here; no controller rumbles, as it would in the game.
        /// </summary>
        public static void Rumble(RumbleStrength strength, RumbleLength length)
        {
            Rumbles.Add((strength, length));
        }
    }

    public class Settings
    {
        public static Settings Instance = new Settings();
        public bool DisableFlashes;
    }

    public static class Glitch
    {
        public static float Value;
    }

    public static class GameplayRenderer
    {
        /// <summary>
        /// Empty here, where the game's GameplayRenderer.Begin starts the sprite batch for drawing
        /// gameplay.
        /// </summary>
        public static void Begin()
        {
        }

        public static void End()
        {
        }
    }

    public class Language
    {
        public Dictionary<string, string> Dialog = new Dictionary<string, string>();
    }

    public static class Dialog
    {
        public static Language Language = new Language();

        public static string Get(string name, Language language = null)
        {
            return On.Celeste.Dialog.CallGet((key, lang) => (lang ?? Language).Dialog.TryGetValue(key, out string text) ? text : "[" + key + "]", name, language);
        }
    }

    public static class Textbox
    {
        /// <summary>
        /// Says the text of the dialogue name, running events[N] to its end at each {trigger N}.
        /// </summary>
        public static IEnumerator Say(string dialog, params Func<IEnumerator>[] events)
        {
            // Unlike the game's textbox, which shows the dialogue and waits for input, this stub
            // shows no text: it only runs the trigger events in the order their tags appear, and
            // it skips tags whose number is past the end of events.
            foreach (Match trigger in Regex.Matches(Dialog.Get(dialog), @"\{trigger (\d+)\}"))
            {
                int index = int.Parse(trigger.Groups[1].Value);
                if (index < events.Length)
                {
                    yield return events[index]();
                }
            }
        }
    }

    public class Poem : Entity
    {
        public string Text;

        public Poem(string text, int heartIndex, float heartAlpha)
        {
            On.Celeste.Poem.CallCtor((self, t, index, alpha) => self.Text = t, this, text, heartIndex, heartAlpha);
        }
    }

    public static class Commands
    {
        /// <summary>
        /// Gives the player in the current level a key that follows them.
        /// </summary>
        public static void CmdGiveKey()
        {
            On.Celeste.Commands.CallCmdGiveKey(() =>
            {
                Player player = Engine.Scene?.Tracker.GetEntity<Player>();
                if (player != null)
                {
                    Key key = new Key(player.Position, new EntityID("unknown", Calc.Random.Next()), new Vector2[0]);
                    Engine.Scene.Add(key);
                    player.Leader.GainFollower(key.Follower);
                }
            });
        }
    }

    public abstract class CutsceneEntity : Entity
    {
        public Level Level;

        public CutsceneEntity(bool fadeInOnSkip = true, bool endingChapterAfter = false)
        {
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Level = scene as Level;
            OnBegin(Level);
        }

        public void EndCutscene(Level level, bool removeSelf = true)
        {
            OnEnd(level);
            if (removeSelf)
            {
                RemoveSelf();
            }
        }

        public abstract void OnBegin(Level level);

        public abstract void OnEnd(Level level);
    }

    public class LevelExit
    {
        public enum Mode
        {
            SaveAndQuit,
            GiveUp,
            Restart,
            Completed
        }
    }

    public class HiresSnow
    {
    }
}
