/*
 * Stand-in for the host's renderer and content: nothing is rasterised. Each draw appends one line
 * saying what was drawn and where to Draw.Calls (vertex draws also keep their matrix and vertices
 * in GFX.Drawn), atlases are folders of PNGs, and sprite banks are read from XML.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Monocle
{
    public static class Draw
    {
        public static readonly List<string> Calls = new List<string>();

        internal static void Record(FormattableString line)
        {
            Calls.Add(line.ToString(CultureInfo.InvariantCulture));
        }

        public static void Rect(float x, float y, float width, float height, Color color)
        {
            Record($"Rect {x},{y} {width}x{height} {color}");
        }

        public static void HollowRect(float x, float y, float width, float height, Color color)
        {
            Record($"HollowRect {x},{y} {width}x{height} {color}");
        }

        public static void Circle(Vector2 position, float radius, Color color, int resolution)
        {
            On.Monocle.Draw.CallCircle((p, r, c, res) => Record($"Circle {p.X},{p.Y} r{r} {c}"), position, radius, color, resolution);
        }
    }

    public class DrawnVertices
    {
        public Matrix Matrix;
        public VertexPositionColor[] Vertices;
    }

    public static class GFX
    {
        public static Atlas Game;
        public static Autotiler FGAutotiler = new Autotiler();
        public static readonly List<DrawnVertices> Drawn = new List<DrawnVertices>();

        /// <summary>
        /// effect and blendState are ignored and nothing is drawn; only the first vertexCount
        /// vertices are kept, with the matrix, for the tests to read.
        /// </summary>
        public static void DrawVertices(Matrix matrix, VertexPositionColor[] vertices, int vertexCount, Effect effect = null, BlendState blendState = null)
        {
            Drawn.Add(new DrawnVertices { Matrix = matrix, Vertices = vertices.Take(vertexCount).ToArray() });
            Draw.Record($"Vertices {vertexCount} at {matrix.Translation.X},{matrix.Translation.Y}");
        }
    }

    public class MTexture
    {
        public string AtlasPath;
        public int Width;
        public int Height;

        public MTexture(string atlasPath, int width, int height)
        {
            AtlasPath = atlasPath;
            Width = width;
            Height = height;
        }
    }

    public class Atlas
    {
        private readonly Dictionary<string, MTexture> textures = new Dictionary<string, MTexture>();

        /// <summary>
        /// Each PNG below the folder, keyed by its path without extension; its size is read from
        /// the PNG header.
        /// </summary>
        public static Atlas FromDirectory(string path)
        {
            Atlas atlas = new Atlas();
            foreach (string file in Directory.GetFiles(path, "*.png", SearchOption.AllDirectories))
            {
                string key = Path.ChangeExtension(Path.GetRelativePath(path, file), null).Replace('\\', '/');
                byte[] header = new byte[24];
                using (FileStream stream = File.OpenRead(file))
                {
                    stream.ReadExactly(header, 0, 24);
                }
                int width = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
                int height = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
                atlas.textures[key] = new MTexture(key, width, height);
            }
            return atlas;
        }

        public MTexture this[string id] => textures[id];

        /// <summary>
        /// The textures named by the key followed by a frame number, in order.
        /// </summary>
        public List<MTexture> GetAtlasSubtextures(string key)
        {
            return textures.Where(t => t.Key.Length > key.Length && t.Key.StartsWith(key) && t.Key.Substring(key.Length).All(char.IsDigit))
                .OrderBy(t => t.Key, StringComparer.Ordinal).Select(t => t.Value).ToList();
        }
    }

    public class Image : Component
    {
        public MTexture Texture;
        public Vector2 Position;
        public Vector2 Origin;
        public Vector2 Scale = Vector2.One;
        public float Rotation;
        public Color Color = Color.White;
        public bool FlipX;
        public bool FlipY;

        public Image(MTexture texture) : base(false, true)
        {
            Texture = texture;
        }

        public float Width => Texture?.Width ?? 0;
        public float Height => Texture?.Height ?? 0;
        public Vector2 RenderPosition => (Entity?.Position ?? Vector2.Zero) + Position;

        public void CenterOrigin()
        {
            Origin = new Vector2(Width / 2f, Height / 2f);
        }

        public override void Render()
        {
            // Origin, Scale, Rotation, FlipX and FlipY never reach the recorded line; Monocle's
            // Image.Render draws the texture with all of them applied.
            Draw.Record($"Image {Texture?.AtlasPath} {RenderPosition.X},{RenderPosition.Y} {Color}");
        }

        public void DrawSubrect(Vector2 offset, Rectangle rectangle)
        {
            Vector2 at = RenderPosition + offset;
            Draw.Record($"Subrect {Texture?.AtlasPath} {at.X},{at.Y} {rectangle.X},{rectangle.Y} {rectangle.Width}x{rectangle.Height} flip {FlipX}");
        }
    }

    public class Sprite : Image
    {
        private readonly Dictionary<string, List<MTexture>> animations = new Dictionary<string, List<MTexture>>();

        public Sprite() : base(null)
        {
            Active = true;
        }

        public string CurrentAnimationID { get; private set; }

        public void Add(string id, List<MTexture> frames)
        {
            animations[id] = frames;
        }

        /// <summary>
        /// restart and randomizeFrame are ignored, and each call shows the first frame, even for
        /// the animation already playing; Monocle's Sprite.Play leaves a running animation alone
        /// unless restart is set, randomizeFrame starts it on a random frame, and its Update steps
        /// through the frames, which nothing does here.
        /// </summary>
        public void Play(string id, bool restart = false, bool randomizeFrame = false)
        {
            if (!animations.TryGetValue(id, out List<MTexture> frames))
            {
                throw new Exception("No Animation defined for ID: " + id);
            }
            CurrentAnimationID = id;
            Texture = frames.FirstOrDefault();
        }
    }

    /// <summary>
    /// Each child of Sprites is a sprite, each of its children an animation by id; frames come
    /// from the atlas under the sprite's path and the animation's path.
    /// </summary>
    public class SpriteBank
    {
        private readonly Dictionary<string, Dictionary<string, List<MTexture>>> sprites = new Dictionary<string, Dictionary<string, List<MTexture>>>();

        public SpriteBank(Atlas atlas, string xmlPath)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(Path.Combine(Engine.ContentDirectory, xmlPath));
            foreach (XmlElement sprite in xml["Sprites"].ChildNodes.OfType<XmlElement>())
            {
                Dictionary<string, List<MTexture>> animations = new Dictionary<string, List<MTexture>>();
                foreach (XmlElement animation in sprite.ChildNodes.OfType<XmlElement>())
                {
                    animations[animation.GetAttribute("id")] = atlas.GetAtlasSubtextures(sprite.GetAttribute("path") + animation.GetAttribute("path"));
                }
                sprites[sprite.Name] = animations;
            }
        }

        public Sprite Create(string id)
        {
            if (!sprites.TryGetValue(id, out Dictionary<string, List<MTexture>> animations))
            {
                throw new Exception("Missing sprite in SpriteBank: '" + id + "'");
            }
            Sprite sprite = new Sprite();
            foreach (KeyValuePair<string, List<MTexture>> animation in animations)
            {
                sprite.Add(animation.Key, animation.Value);
            }
            return sprite;
        }
    }

    public class TileGrid : Component
    {
        public int TileWidth;
        public int TileHeight;
        public int TilesX;
        public int TilesY;

        public TileGrid(int tileWidth, int tileHeight, int tilesX, int tilesY) : base(false, true)
        {
            TileWidth = tileWidth;
            TileHeight = tileHeight;
            TilesX = tilesX;
            TilesY = tilesY;
        }
    }

    public class ParticleType
    {
        public enum ColorModes { Static, Choose, Blink, Fade }
        public enum FadeModes { None, Linear, Late, InAndOut }

        public Color Color = Color.White;
        public Color Color2 = Color.White;
        public ColorModes ColorMode;
        public FadeModes FadeMode;
        public Vector2 Acceleration;
        public float LifeMin;
        public float LifeMax;
        public float DirectionRange;
        public float SpeedMin;
        public float SpeedMax;
        public float Size = 1f;
        public float Friction;

        public ParticleType()
        {
        }

        public ParticleType(ParticleType copy)
        {
            Color = copy.Color;
            Color2 = copy.Color2;
            ColorMode = copy.ColorMode;
            FadeMode = copy.FadeMode;
            Acceleration = copy.Acceleration;
            LifeMin = copy.LifeMin;
            LifeMax = copy.LifeMax;
            DirectionRange = copy.DirectionRange;
            SpeedMin = copy.SpeedMin;
            SpeedMax = copy.SpeedMax;
            Size = copy.Size;
            Friction = copy.Friction;
        }
    }

    /// <summary>
    /// Counts the particles it was asked to emit.
    /// </summary>
    public class ParticleSystem
    {
        public int Emitted;

        public void Emit(ParticleType type, Vector2 position)
        {
            Emitted++;
        }

        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange)
        {
            Emitted += amount;
        }
    }
}
