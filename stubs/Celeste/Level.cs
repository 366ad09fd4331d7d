/*
 * Stand-in for the host game's levels: sessions, rooms built in code as LevelData, the loader and
 * the room load that offers each entity to Everest before making the stock one.
 */
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste
{
    public enum AreaMode
    {
        Normal,
        BSide,
        CSide
    }

    public struct AreaKey
    {
        public string SID;
        public AreaMode Mode;

        public AreaKey(string sid, AreaMode mode = AreaMode.Normal)
        {
            SID = sid;
            Mode = mode;
        }

        public string LevelSet => SID.Contains('/') ? SID.Substring(0, SID.LastIndexOf('/')) : "";
    }

    public struct EntityID
    {
        public string Level;
        public int ID;

        public EntityID(string level, int id)
        {
            Level = level;
            ID = id;
        }
    }

    public class EntityData
    {
        public string Name;
        public Vector2 Position;
        public int Width;
        public int Height;
        public int ID;
    }

    /// <summary>
    /// A room. Solids and Bg are rows of text, one character per 8 px tile, '0' empty; spawns are
    /// world positions.
    /// </summary>
    public class LevelData
    {
        public string Name;
        public Rectangle Bounds;
        public List<Vector2> Spawns = new List<Vector2>();
        public List<EntityData> Entities = new List<EntityData>();
        public string Solids = "";
        public string Bg = "";

        /// <summary>
        /// One rectangle, in tile units, for each run of non-empty tiles in a row.
        /// </summary>
        public static List<Rectangle> TileRuns(string tiles)
        {
            List<Rectangle> runs = new List<Rectangle>();
            string[] rows = tiles.Split('\n');
            for (int y = 0; y < rows.Length; y++)
            {
                for (int x = 0; x < rows[y].Length; x++)
                {
                    int start = x;
                    while (x < rows[y].Length && rows[y][x] != '0' && !char.IsWhiteSpace(rows[y][x]))
                    {
                        x++;
                    }
                    if (x > start)
                    {
                        runs.Add(new Rectangle(start, y, x - start, 1));
                    }
                }
            }
            return runs;
        }
    }

    /// <summary>
    /// The rooms of each map, by SID, as the host's part registers them.
    /// </summary>
    public class MapData
    {
        public static readonly Dictionary<string, List<LevelData>> Maps = new Dictionary<string, List<LevelData>>();
    }

    public class Session
    {
        public AreaKey Area;
        public LevelData LevelData;
        public HashSet<EntityID> DoNotLoad = new HashSet<EntityID>();
        public Vector2? RespawnPoint;

        public Session(AreaKey area)
        {
            Area = area;
        }
    }

    public class Level : Scene
    {
        public Session Session;
        public Rectangle Bounds;
        public Camera Camera = new Camera();
        public ParticleSystem ParticlesFG = new ParticleSystem();

        /// <summary>
        /// Builds far less than the game's LoadLevel. It makes only the solid-tile collider, the
        /// entities and a player, with no backgrounds, decals or tile graphics. Each entity is
        /// first offered to Everest and is made as a stock type only when Everest does not take it.
        /// </summary>
        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false)
        {
            LevelData data = Session.LevelData;
            Bounds = data.Bounds;
            Vector2 offset = new Vector2(data.Bounds.Left, data.Bounds.Top);
            Add(new SolidTiles(offset, data.Solids));
            foreach (EntityData entity in data.Entities)
            {
                EntityID id = new EntityID(data.Name, entity.ID);
                if (Session.DoNotLoad.Contains(id) || Everest.Events.Level.LoadEntity(this, data, offset, entity))
                {
                    continue;
                }
                Entity stock = CreateStock(entity, offset, id);
                if (stock != null)
                {
                    Add(stock);
                }
            }
            if (Tracker.GetEntity<Player>() == null)
            {
                Add(new Player(Session.RespawnPoint ?? (data.Spawns.Count > 0 ? data.Spawns[0] : offset)));
            }
            Entities.UpdateLists();
            Everest.Events.Level.LoadLevel(this, playerIntro, isFromLoader);
        }

        private static Entity CreateStock(EntityData data, Vector2 offset, EntityID id)
        {
            Vector2 at = data.Position + offset;
            // Only these eleven names make a stock entity in this stub; any other name gives null,
            // where the game knows many more.
            switch (data.Name)
            {
                case "spinner":
                    return new CrystalStaticSpinner(at);
                case "booster":
                    return new Booster(at);
                case "torch":
                    return new Torch(id, at);
                case "lockBlock":
                    return new LockBlock(at, data.Width, data.Height);
                case "fallingBlock":
                    return new FallingBlock(at, data.Width, data.Height);
                case "heartGem":
                    return new HeartGem(at);
                case "invisibleBarrier":
                    return new InvisibleBarrier(at, data.Width, data.Height);
                case "respawnTargetTrigger":
                    return new RespawnTargetTrigger(data, offset);
                case "theoCrystal":
                    return new TheoCrystal(at);
                case "key":
                    return new Key(at, id, new Vector2[0]);
                case "goldenBerry":
                    return new Strawberry(at, true);
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Is Engine.Scene while it loads the session's room, then hands over the Level.
    /// </summary>
    public class LevelLoader : Scene
    {
        public Session Session;
        public Level Level { get; private set; }

        public LevelLoader(Session session)
        {
            Session = session;
        }

        /// <summary>
        /// Loads the room in one step inside Begin. The game's LevelLoader loads on a background
        /// thread over several frames before switching scene.
        /// </summary>
        public override void Begin()
        {
            Level = new Level { Session = Session };
            Level.LoadLevel(Player.IntroTypes.Respawn, true);
            Engine.Scene = Level;
        }
    }
}
