/*
 * Draws a screen transition as a twelve-part star made of flat triangles in the wipe color, which
 * opens up and grows as the wipe runs. The constructor sizes one vertex per entry of faces and
 * colors them once. Each Render call rewrites only the positions: it blends the closed and open
 * point sets and scales most points up. It then draws the same mesh twelve times at six angles,
 * once plain and once mirrored, before the base class renders.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System;

namespace Celeste
{
    public class SnowflakeWipe: ScreenWipe
    {
        /// <summary>
        /// Converts the shape's local units to pixels on a 1920-wide reference frame, before the
        /// final fit to the real viewport.
        /// </summary>
        private const float SCALE = 125f;

        /// <summary>
        /// Point set used while opening has not started; it must keep the same length and order as
        /// open, because Render blends entries that share an index.
        /// </summary>
        private static readonly Vector3[] closed = new Vector3[]
        {
            new Vector3(7.548f,  16.1866f, 0f),
            new Vector3(0,       17.86f,   0f),
            new Vector3(1.5566f, 17.792f,  0f),
            new Vector3(3.1014f, 17.5886f, 0f),
            new Vector3(4.6225f, 17.2514f, 0f),
            new Vector3(6.1085f, 16.7829f, 0f),
            new Vector3(8.9299f, 15.4672f, 0f),
            new Vector3(0.3541f, 2.2211f,  0f),
            new Vector3(0.3201f, 2.9205f,  0f),
            new Vector3(0.4931f, 5.3582f,  0f),
            new Vector3(0.6398f, 1.579f,   0f),
            new Vector3(0f,      1.579f,   0f),
            new Vector3(0.2898f, 6.2552f,  0f),
            new Vector3(1.5458f, 4.8998f,  0f),
            new Vector3(1.6373f, 5.0466f,  0f),
            new Vector3(0f,      8.0241f,  0f),
            new Vector3(0.1743f, 7.6393f,  0f),
            new Vector3(0.2707f, 7.0631f,  0f),
            new Vector3(0.7863f, 5.1359f,  0f),
            new Vector3(0.872f,  6.4822f,  0f),
            new Vector3(0.9659f, 6.3097f,  0f),
            new Vector3(0.2943f, 4.1294f,  0f),
            new Vector3(0.2983f, 0.9884f,  0f),
            new Vector3(-0f,     1.1531f,  0f),
            new Vector3(0.5076f, 5.8764f,  0f),
            new Vector3(1.1129f, 5.672f,   0f),
            new Vector3(0.5581f, 6.4679f,  0f),
            new Vector3(0.8379f, 6.0215f,  0f),
            new Vector3(1.2258f, 2.9223f,  0f),
            new Vector3(1.6835f, 4.474f,   0f),
            new Vector3(0.2937f, 4.5716f,  0f),
            new Vector3(0.5074f, 4.8594f,  0f),
            new Vector3(1.0278f, 4.1294f,  0f),
            new Vector3(1.2746f, 2.2199f,  0f),
            new Vector3(1.857f,  3.2197f,  0f),
            new Vector3(2.3576f, 4.0803f,  0f),
            new Vector3(2.6739f, 4.6208f,  0f),

        };

        /// <summary>
        /// Point set reached at full opening; entries 0 to 6 equal those in closed and Render never
        /// scales them, so only the points from index 7 up move and grow.
        /// </summary>
        private static readonly Vector3[] open = new Vector3[]
        {
            new Vector3(7.548f,  16.1866f, 0f),
            new Vector3(0,       17.86f,   0f),
            new Vector3(1.5566f, 17.792f,  0f),
            new Vector3(3.1014f, 17.5886f, 0f),
            new Vector3(4.6225f, 17.2514f, 0f),
            new Vector3(6.1085f, 16.7829f, 0f),
            new Vector3(8.9299f, 15.4672f, 0f),
            new Vector3(0.4141f, 3.4273f,  0f),
            new Vector3(0.4114f, 3.7538f,  0f),
            new Vector3(0.4931f, 5.3582f,  0f),
            new Vector3(1.2447f, 3.0717f,  0f),
            new Vector3(-0f,     3.0717f,  0f),
            new Vector3(0.2898f, 6.2552f,  0f),
            new Vector3(1.5458f, 4.8998f,  0f),
            new Vector3(1.6373f, 5.0466f,  0f),
            new Vector3(0f,      8.0241f,  0f),
            new Vector3(0.1743f, 7.6393f,  0f),
            new Vector3(0.2707f, 7.0631f,  0f),
            new Vector3(0.7863f, 5.1359f,  0f),
            new Vector3(0.872f,  6.4822f,  0f),
            new Vector3(0.9659f, 6.3097f,  0f),
            new Vector3(0.3056f, 4.288f,   0f),
            new Vector3(0.7203f, 2.3863f,  0f),
            new Vector3(-0f,     2.7839f,  0f),
            new Vector3(0.5076f, 5.8764f,  0f),
            new Vector3(1.1129f, 5.672f,   0f),
            new Vector3(0.5581f, 6.4679f,  0f),
            new Vector3(0.8379f, 6.0215f,  0f),
            new Vector3(1.5756f, 3.7561f,  0f),
            new Vector3(1.6835f, 4.474f,   0f),
            new Vector3(0.2937f, 4.5716f,  0f),
            new Vector3(0.5074f, 4.8594f,  0f),
            new Vector3(1.0673f, 4.288f,   0f),
            new Vector3(1.9669f, 3.4255f,  0f),
            new Vector3(2.2725f, 3.9403f,  0f),
            new Vector3(2.3576f, 4.0803f,  0f),
            new Vector3(2.6739f, 4.6208f,  0f),

        };

        /// <summary>
        /// Indices into closed and open, read in threes as triangles: 93 entries give 31 triangles,
        /// and every value must stay below 37, the length of both point arrays.
        /// </summary>
        private static readonly int[] faces = new int[]
        {
            32, 30, 21, 18, 31, 32, 13, 32, 29, 24, 25, 27, 12, 26, 17,
            36, 29, 35, 13, 36, 14, 7, 28, 8, 28, 33, 34, 11, 22, 10, 27,
            25, 20, 26, 19, 17, 4, 17, 19, 20, 4, 19, 5, 20, 25, 0, 25, 14,
            3, 16, 17, 36, 0, 14, 2, 15, 16, 32, 31, 30, 18, 9, 31, 13, 18,
            32, 36, 13, 29, 7, 33, 28, 11, 23, 22, 4, 3, 17, 5, 4, 20, 0, 5, 25,
            3, 2, 16, 36, 6, 0, 2, 1, 15
        };

        /// <summary>
        /// Extra turn in radians added to every copy of the mesh; it is static, so one value
        /// applies to all instances.
        /// </summary>
        private static float rotation = 0.25f;
        /// <summary>
        /// One expanded vertex per face index, so a point shared by several triangles is repeated;
        /// colors are set once in the constructor and positions on every Render.
        /// </summary>
        private VertexPositionColor[] vertex;

        public SnowflakeWipe(Scene scene, bool wipeIn, Action action): base(scene, wipeIn, action)
        {
            vertex = new VertexPositionColor[faces.Length];
            for(int i = 0; i < vertex.Length; i++)
            {
                vertex[i].Color = ScreenWipe.WipeColor;
            }
        }

        /// <summary>
        /// Places one copy of the mesh. The X scale of 1.02, negated when mirrored, widens each
        /// copy slightly so neighbours overlap. The copy is then turned, enlarged by SCALE, centred
        /// on a 1920 by 1080 frame, and scaled by viewport width over 1920; a 1280-wide viewport
        /// gives 0.667.
        /// </summary>
        private void DrawRotFlip(float angle, bool flipped)
        {
            GFX.DrawVertices(
                Matrix.CreateScale(flipped ? -1.02f : 1.02f, 1f, 0f) * 
                Matrix.CreateRotationZ(angle+rotation) * 
                Matrix.CreateScale(SCALE) *
                Matrix.CreateTranslation(960,540,0) *
                Matrix.CreateScale(Engine.Graphics.GraphicsDevice.Viewport.Width/1920f
                    ), 
                vertex,
                vertex.Length);
        }

        public override void Render(Scene scene)
        {
            // Gives a 0-to-1 progress for both directions, so wiping out plays the wipe-in frames
            // in reverse.
            float progress = !WipeIn? 1f-Percent: Percent;
            // Blend factor stays 0 until progress 0.5 and reaches 1 at the end; at progress 0.75
            // it is 0.5.
            float at = Calc.ClampedMap(progress, 0.5f, 1f);
            // Grows from 0 at progress 0.25 to 3 at progress 1; at 0.5 it is exactly 1. Below
            // 0.25, every point from index 7 up collapses onto the centre.
            float m = Calc.ClampedMap(progress, 0.25f, 1f, 0f, 3f);
            for(int i = 0; i < vertex.Length; i++)
            {
                int index = faces[i];
                vertex[i].Position = Vector3.Lerp(closed[index], open[index], at);
                if(index >= 7)
                {
                    vertex[i].Position *= m;
                }
            }

            // j / 2 is integer division, so j=0 and 1 share angle 0, j=2 and 3 share 60 degrees,
            // and so on; even j draws the plain copy and odd j the mirrored one.
            for(int j = 0; j < 12; j++)
            {
                DrawRotFlip(j / 2 * ((float)Math.PI * 2f) / 6f, j % 2 == 0);
            }

            base.Render(scene);
        }
    }
}
