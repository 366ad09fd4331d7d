using System.Collections;
using Celeste;
using Monocle;
using Microsoft.Xna.Framework;

namespace CelesteDemoHelp
{	
	public class SecretRelic : Entity
	{
		private Sprite[] sprites = new Sprite[3];
		
		private BloomPoint[] blooms = new BloomPoint[3];
		
		public static Vector2 position { get; private set; } = new Vector2(-10000f, 0f);

		public static ParticleType[] P_Relics;
		
		static SecretRelic()
		{
			P_Relics = new ParticleType[3];
			P_Relics[0] = new ParticleType(Strawberry.P_GoldGlow);
			P_Relics[0].SpeedMin = 3f;
			P_Relics[0].SpeedMax = 9f;
			P_Relics[0].LifeMin = 1.5f;
			P_Relics[0].LifeMax = 2.5f;
			P_Relics[1] = new ParticleType(P_Relics[0]);
			P_Relics[1].Color = new Color(220, 215, 255);
			P_Relics[1].Color2 = new Color(255, 255, 255);
			P_Relics[2] = new ParticleType(P_Relics[0]);
			P_Relics[2].Color.G = P_Relics[2].Color.R;
			P_Relics[2].Color.R = P_Relics[2].Color.B;
			P_Relics[2].Color2.G = P_Relics[2].Color2.R;
			P_Relics[2].Color2.R = P_Relics[2].Color2.B;
		}

		
		private const float BLOOM_START = 0.45f;

		private HeartGem gem;
		
		public SecretRelic(Vector2 pos)
			: base(pos)
		{
			for (int i = 0; i < 3; i++)
			{
				sprites[i] = DemoModule.bank.Create("relic");
				sprites[i].Play(string.Format("idle_{0}", i), restart: false, randomizeFrame: false);
				Add(sprites[i]);
				Add(blooms[i] = new BloomPoint(0.45f, 35f));
			}
			Collider = (Collider)new Hitbox(275f, 200f, -50f, -125f);
			sprites[1].Position = new Vector2(40f, 20f);
			sprites[2].Position = new Vector2(-40f, 20f);
			blooms[1].Position = sprites[1].Position;
			blooms[2].Position = sprites[2].Position;
			Add(new PlayerCollider(OnCollide));
			Add(new VertexLight());
			base.Depth = -4000;
		}

		public override void Awake(Scene scene)
		{
			gem = scene.Tracker.GetEntity<HeartGem>();
			base.Awake(scene);
			position = Position - new Vector2(0f, 256f);
		}
		
		private void OnCollide(Celeste.Player player)
		{
			Add(new Coroutine(CollectCoroutine()));
			Collidable = false;
		}
		
		
		private IEnumerator RelicFloatAway(int index)
		{
			Sprite sprite = sprites[index];
			BloomPoint bloom = blooms[index];
			Level level = SceneAs<Level>();
			ParticleType type = new ParticleType
			{
				Color = Color.White,
				Acceleration = Vector2.UnitY * 120f,
				LifeMin = 0.5f,
				LifeMax = 1f,
				DirectionRange = (float)System.Math.PI * 2f,
				SpeedMin = 20f,
				SpeedMax = 90f,
				ColorMode = ParticleType.ColorModes.Fade,
				Size = 1f,
				FadeMode = ParticleType.FadeModes.Linear
			};
			float speed = 80f;
			while (sprite.Position.Y > -150f)
			{
				yield return null;
				sprite.Position.Y += speed * Engine.DeltaTime;
				speed = Calc.Approach(speed, -900f, 220f * Engine.DeltaTime);
				bloom.Position = sprite.Position;
				level.ParticlesFG.Emit(type, 10, sprite.Position, Vector2.One * 2f);
			}
			for (float e = 0f; e < 1f; e += Engine.DeltaTime)
			{
			}
		}

		private IEnumerator CollectCoroutine()
		{
			// The heart gem offset out of the screen
			Vector2 restPosition = Position - new Vector2(0f, 256f);
			yield return 1.5f;
			Add(new Coroutine(RelicFloatAway(0)));
			yield return 0.3f;
			Add(new Coroutine(RelicFloatAway(1)));
			yield return 0.3f;
			Add(new Coroutine(RelicFloatAway(2)));
			yield return 6;
			float speed = 0f;
			while (speed != 0f || System.Math.Abs(restPosition.Y - gem.Position.Y) > 2f)
			{
				speed += (restPosition.Y - gem.Position.Y) * Engine.DeltaTime * 2f;
				speed = Calc.Approach(speed, 0f, 40f * Engine.DeltaTime);
				gem.Position.Y += speed * Engine.DeltaTime;
				if (speed < 0f)
				{
					restPosition = Position - new Vector2(0f, 24f);
				}
				yield return null;
			}
		}
		
		public override void Update()
		{
			base.Update();
			if (!Scene.OnInterval(0.06f))
			{
				return;
			}
			for (int i = 0; i < 3; i++)
			{
				SceneAs<Level>().ParticlesFG.Emit(P_Relics[i], sprites[i].RenderPosition + Calc.Range(Calc.Random, -Vector2.One * 15f, Vector2.One * 15f));
			}
		}

		public override void Render()
		{
			Sprite[] array = sprites;
			foreach (Sprite sprite in array)
			{
				sprite.Color = Color.Black;
				sprite.Position.Y++;
				sprite.Render();
				sprite.Position.Y -= 2f;
				sprite.Render();
				sprite.Position.Y++;
				sprite.Position.X++;
				sprite.Render();
				sprite.Position.X -= 2f;
				sprite.Render();
				sprite.Position.X++;
				sprite.Color = Color.White;
			}
			base.Render();
		}
	}
}
