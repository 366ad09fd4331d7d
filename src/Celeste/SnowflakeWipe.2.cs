using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste {
	public class SnowflakeWipe : ScreenWipe {
		private const float SCALE = 125;
		private static readonly Vector3[] closed = new Vector3[] {
			new Vector3(7.5480f, 16.1866f, 0.0000f),//0
			new Vector3(0.0000f, 17.8600f, 0.0000f),//1
			new Vector3(1.5566f, 17.7920f, 0.0000f),//2
			new Vector3(3.1014f, 17.5886f, 0.0000f),//3
			new Vector3(4.6225f, 17.2514f, 0.0000f),//4
			new Vector3(6.1085f, 16.7829f, 0.0000f),//5
			new Vector3(8.9299f, 15.4672f, 0.0000f),//6
			new Vector3(0.3541f, 2.2211f, 0.0000f),//7
			new Vector3(0.3201f, 2.9205f, 0.0000f),//8
			new Vector3(0.4931f, 5.3582f, 0.0000f),//9
			new Vector3(0.6398f, 1.5790f, 0.0000f),//10
			new Vector3(0.0000f, 1.5790f, 0.0000f),//11
			new Vector3(0.2898f, 6.2552f, 0.0000f),//12
			new Vector3(1.5458f, 4.8998f, 0.0000f),//13
			new Vector3(1.6373f, 5.0466f, 0.0000f),//14
			new Vector3(0.0000f, 8.0241f, 0.0000f),//15
			new Vector3(0.1743f, 7.6393f, 0.0000f),//16
			new Vector3(0.2707f, 7.0631f, 0.0000f),//17
			new Vector3(0.7863f, 5.1359f, 0.0000f),//18
			new Vector3(0.8720f, 6.4822f, 0.0000f),//19
			new Vector3(0.9659f, 6.3097f, 0.0000f),//20
			new Vector3(0.2943f, 4.1294f, 0.0000f),//21
			new Vector3(0.2983f, 0.9884f, 0.0000f),//22
			new Vector3(-0.000f, 1.1531f, 0.0000f),//23
			new Vector3(0.5076f, 5.8764f, 0.0000f),//24
			new Vector3(1.1129f, 5.6720f, 0.0000f),//25
			new Vector3(0.5581f, 6.4679f, 0.0000f),//26
			new Vector3(0.8379f, 6.0215f, 0.0000f),//27
			new Vector3(1.2258f, 2.9223f, 0.0000f),//28
			new Vector3(1.6835f, 4.4740f, 0.0000f),//29
			new Vector3(0.2937f, 4.5716f, 0.0000f),//30
			new Vector3(0.5074f, 4.8594f, 0.0000f),//31
			new Vector3(1.0278f, 4.1294f, 0.0000f),//32
			new Vector3(1.2746f, 2.2199f, 0.0000f),//33
			new Vector3(1.8570f, 3.2197f, 0.0000f),//34
			new Vector3(2.3576f, 4.0803f, 0.0000f),//35
			new Vector3(2.6739f, 4.6208f, 0.0000f)};//36
		
		private static readonly Vector3[] open = new Vector3[] {
			new Vector3(7.5480f, 16.1866f, 0.0000f),//0
			new Vector3(0.0000f, 17.8600f, 0.0000f),//1
			new Vector3(1.5566f, 17.7920f, 0.0000f),//2
			new Vector3(3.1014f, 17.5886f, 0.0000f),//3
			new Vector3(4.6225f, 17.2514f, 0.0000f),//4
			new Vector3(6.1085f, 16.7829f, 0.0000f),//5
			new Vector3(8.9299f, 15.4672f, 0.0000f),//6
			new Vector3(0.4141f, 3.4273f, 0.0000f),//7
			new Vector3(0.4114f, 3.7538f, 0.0000f),//8
			new Vector3(0.4931f, 5.3582f, 0.0000f),//9
			new Vector3(1.2447f, 3.0717f, 0.0000f),//10
			new Vector3(0.0000f, 3.0717f, 0.0000f),//11
			new Vector3(0.2898f, 6.2552f, 0.0000f),//12
			new Vector3(1.5458f, 4.8998f, 0.0000f),//13
			new Vector3(1.6373f, 5.0466f, 0.0000f),//14
			new Vector3(0.0000f, 8.0241f, 0.0000f),//15
			new Vector3(0.1743f, 7.6393f, 0.0000f),//16
			new Vector3(0.2707f, 7.0631f, 0.0000f),//17
			new Vector3(0.7863f, 5.1359f, 0.0000f),//18
			new Vector3(0.8720f, 6.4822f, 0.0000f),//19
			new Vector3(0.9659f, 6.3097f, 0.0000f),//20
			new Vector3(0.3056f, 4.2880f, 0.0000f),//21
			new Vector3(0.7203f, 2.3863f, 0.0000f),//22
			new Vector3(-0.000f, 2.7839f, 0.0000f),//23
			new Vector3(0.5076f, 5.8764f, 0.0000f),//24
			new Vector3(1.1129f, 5.6720f, 0.0000f),//25
			new Vector3(0.5581f, 6.4679f, 0.0000f),//26
			new Vector3(0.8379f, 6.0215f, 0.0000f),//27
			new Vector3(1.5756f, 3.7561f, 0.0000f),//28
			new Vector3(1.6835f, 4.4740f, 0.0000f),//29
			new Vector3(0.2937f, 4.5716f, 0.0000f),//30
			new Vector3(0.5074f, 4.8594f, 0.0000f),//31
			new Vector3(1.0673f, 4.2880f, 0.0000f),//32
			new Vector3(1.9669f, 3.4255f, 0.0000f),//33
			new Vector3(2.2725f, 3.9403f, 0.0000f),//34
			new Vector3(2.3576f, 4.0803f, 0.0000f),//35
			new Vector3(2.6739f, 4.6208f, 0.0000f)};//36

		private static readonly int[] faces = new int[] {
			32, 30, 21,
			18, 31, 32,
			13, 32, 29,
			24, 25, 27,
			
			12, 26, 17,
			36, 29, 35,
			13, 36, 14,
			7, 28, 8,
			
			28, 33, 34,
			11, 22, 10,
			27, 25, 20,
			26, 19, 17,
			
			4, 17, 19,
			20, 4, 19,
			5, 20, 25,
			0, 25, 14,
			
			3, 16, 17,
			36, 0, 14,
			2, 15, 16,
			32, 31, 30,
			
			18, 9, 31,
			13, 18, 32,
			36, 13, 29,
			7, 33, 28,
			
			11, 23, 22,
			4, 3, 17,
			5, 4, 20,
			0, 5, 25,
			
			3, 2, 16,
			36, 6, 0,
			2, 1, 15};

		private VertexPositionColor[] vertex;
		private static float rotation = 0.25f;
		
		public SnowflakeWipe(Scene scene, bool wipeIn, Action action) : base(scene, wipeIn, action) {
			vertex = new Microsoft.Xna.Framework.Graphics.VertexPositionColor[faces.Length];
			for (int i = 0; i < vertex.Length; i++) {
				vertex[i].Color = WipeColor;
			}
		}
		
		private void DrawRotFlip(float angle, bool flipped) {
			GFX.DrawVertices(Matrix.CreateScale(flipped ? -1.02f : 1.02f, 1.00f, 0.00f) * 
				Matrix.CreateRotationZ(angle + rotation) * 
				Matrix.CreateScale(SCALE) *
				Matrix.CreateTranslation(1920 / 2, 1080 / 2, 0.00f) *
				Matrix.CreateScale(Engine.Graphics.GraphicsDevice.Viewport.Width / 1920f),
				vertex, vertex.Length);
		}
		
		public override void Render(Scene scene) {
			float wipeProgress = (!WipeIn ? (1f - Percent) : Percent);
			float vertexLerp = Calc.ClampedMap(wipeProgress, 0.5f, 1f, 0f, 1f);
			float scaleFactor = Calc.ClampedMap(wipeProgress, 0.25f, 1f, 0f, 3f);
			for (int index = 0; index < vertex.Length; index++) {
				int faceIndex = faces[index];
				vertex[index].Position = Vector3.Lerp(closed[faceIndex], open[faceIndex], vertexLerp);
				if (faceIndex >= 7) {
					vertex[index].Position *= scaleFactor;
				}
			}
			for (int i = 0; i < 12; i++) {
				DrawRotFlip((i / 2) * (2 * (float) Math.PI / 6), i % 2 == 0);
			}
			base.Render(scene);
		}

	}
}
