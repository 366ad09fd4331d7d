/*
 * Stand-in for the host's mod loader (Everest), FMOD's event type and the CelesteTAS module: the
 * members the mod calls, with the events raised where the game would raise them.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod
{
    public class EverestModuleMetadata
    {
        public string Name;
        public Version Version;
    }

    public abstract class EverestModule
    {
        public EverestModuleMetadata Metadata = new EverestModuleMetadata();

        public abstract void Load();

        public abstract void Unload();

        public virtual void LoadContent(bool firstLoad)
        {
        }
    }

    public static class Logger
    {
        public static void Log(string tag, string message)
        {
            Console.WriteLine("[" + tag + "] " + message);
        }
    }

    public static class Everest
    {
        public static readonly List<EverestModule> Modules = new List<EverestModule>();

        /// <summary>
        /// Only adds the module to Modules; Everest's Register also loads the module's settings and
        /// calls its Load, so here Load runs only if something else calls it.
        /// </summary>
        public static void Register(EverestModule module)
        {
            Modules.Add(module);
        }

        public static class Loader
        {
            /// <summary>
            /// True for a registered module of that name with the same major version, not lower.
            /// </summary>
            public static bool DependencyLoaded(EverestModuleMetadata dependency)
            {
                return Modules.Any(m => m.Metadata.Name == dependency.Name && m.Metadata.Version.Major == dependency.Version.Major && m.Metadata.Version >= dependency.Version);
            }
        }

        public static class Events
        {
            public static class Level
            {
                public delegate void LoadLevelHandler(global::Celeste.Level level, global::Celeste.Player.IntroTypes playerIntro, bool isFromLoader);
                public delegate bool LoadEntityHandler(global::Celeste.Level level, LevelData levelData, Vector2 offset, EntityData entityData);
                public delegate void ExitHandler(global::Celeste.Level level, LevelExit exit, LevelExit.Mode mode, Session session, HiresSnow snow);

                public static event LoadLevelHandler OnLoadLevel;
                public static event LoadEntityHandler OnLoadEntity;
                public static event ExitHandler OnExit;

                internal static void LoadLevel(global::Celeste.Level level, global::Celeste.Player.IntroTypes playerIntro, bool isFromLoader)
                {
                    OnLoadLevel?.Invoke(level, playerIntro, isFromLoader);
                }

                /// <summary>
                /// True when a handler claimed the entity.
                /// </summary>
                internal static bool LoadEntity(global::Celeste.Level level, LevelData levelData, Vector2 offset, EntityData entityData)
                {
                    return OnLoadEntity != null && OnLoadEntity.GetInvocationList().Cast<LoadEntityHandler>().Any(handler => handler(level, levelData, offset, entityData));
                }
            }

            public static class Player
            {
                public static event Action<global::Celeste.Player> OnSpawn;

                internal static void Spawn(global::Celeste.Player player)
                {
                    OnSpawn?.Invoke(player);
                }
            }
        }
    }
}

namespace FMOD.Studio
{
    public enum STOP_MODE
    {
        ALLOWFADEOUT,
        IMMEDIATE
    }

    /// <summary>
    /// Each stop is recorded in Stopped (the event's path and the mode), readable afterwards.
    /// </summary>
    public class EventInstance
    {
        public static readonly List<(string, STOP_MODE)> Stopped = new List<(string, STOP_MODE)>();
        public string Path;

        public EventInstance(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Records the stop and returns nothing; FMOD's stop returns a RESULT code and fades out or
        /// halts a playing sound, neither of which happens here.
        /// </summary>
        public void stop(STOP_MODE mode)
        {
            Stopped.Add((Path, mode));
        }
    }
}

namespace TAS.EverestInterop
{
    public class CelesteTasModuleSettings
    {
        public bool ShowHitboxes;
    }

    public class CelesteTasModule : Celeste.Mod.EverestModule
    {
        public static CelesteTasModuleSettings Settings = new CelesteTasModuleSettings();

        public CelesteTasModule()
        {
            Metadata.Name = "CelesteTAS";
        }

        public override void Load()
        {
        }

        public override void Unload()
        {
        }
    }
}
