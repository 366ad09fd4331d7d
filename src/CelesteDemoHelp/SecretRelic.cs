/*
 * A large trigger holding three relic sprites. Touching it once makes the relics fly up one after
 * another, then eases the level's HeartGem down on a damped spring. The relics emit glow particles
 * and are drawn with a black 1 px outline. Awake stores a point 256 px above the relic and finds
 * the gem the collect sequence moves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Monocle;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CelesteDemoHelp {
    public class SecretRelic : Entity {
        /// <summary>
        /// Holds (-10000, 0) until a relic wakes, then the point 256 px above the last relic that
        /// woke.
        /// </summary>
        public static Vector2 position { get; private set; } = new Vector2(-10000, 0);

        private Sprite[] sprites;
        private BloomPoint[] blooms;

        public static ParticleType[] P_Relics;
        private const float BLOOM_START = 0.45f;

        /// <summary>
        /// Three glow types: a slower, longer-lived copy of the gold strawberry glow, a pale
        /// lavender variant, and a copy whose G takes the old R and R the old B.
        /// </summary>
        static SecretRelic() {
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
        
        public SecretRelic(Vector2 pos) : base(pos) {
            sprites = new Sprite[3];
            blooms = new BloomPoint[3];
            for (int i = 0; i < 3; i++) {
                sprites[i] = DemoModule.bank.Create("relic");
                sprites[i].Play(string.Format("idle_{0}", i), false, false);
                Add(sprites[i]);
                Add(blooms[i] = new BloomPoint(BLOOM_START, 35f));
            }

            // A 275x200 trigger starting 50 px left of and 125 px above Position.
            Collider = new Hitbox(275, 200, -50, -125);

            sprites[1].Position = new Vector2(40, 20);
            sprites[2].Position = new Vector2(-40, 20);

            blooms[1].Position = sprites[1].Position;
            blooms[2].Position = sprites[2].Position;

            Add(new PlayerCollider(OnCollide));
            Add(new VertexLight());
            Depth = -4000;
        }
        HeartGem gem;
        public override void Awake(Scene scene) {
            gem = scene.Tracker.GetEntity<HeartGem>();
            base.Awake(scene);
            position = Position - new Vector2(0, 256);
        }
        private void OnCollide(Player player) {
            Add(new Coroutine(CollectCoroutine()));
            // Disabling collision lets the sequence start only once.
            Collidable = false;
        }

        private IEnumerator RelicFloatAway(int index) {
            Sprite sprite = sprites[index];
            BloomPoint bloom = blooms[index];
            Level level = SceneAs<Level>();
            ParticleType type = new ParticleType() {
                Color = Color.White,
                Acceleration = Vector2.UnitY * 120f,
                LifeMin = 0.5f,
                LifeMax = 1f,
                DirectionRange = (float)Math.PI * 2f,
                SpeedMin = 20f,
                SpeedMax = 90f,
                ColorMode = ParticleType.ColorModes.Fade,
                Size = 1f,
                FadeMode = ParticleType.FadeModes.Linear
            };
            // Starts 80 px/s downward and eases toward -900 at 220 px/s², so each relic dips for
            // about 0.36 s before rising until its offset reaches -150.
            float speed = 80f;
            while (sprite.Position.Y > -150) {
                yield return null;
                sprite.Position.Y += speed * Engine.DeltaTime;
                speed = Calc.Approach(speed, -900f, 220f * Engine.DeltaTime);
                bloom.Position = sprite.Position;
                level.ParticlesFG.Emit(type, 10, sprite.Position, Vector2.One * 2);
            }
        }

        private IEnumerator CollectCoroutine() {
            Vector2 restPosition = Position - new Vector2(0, 256);
            yield return 1.5f;
            Add(new Coroutine(RelicFloatAway(0)));
            yield return 0.3f;
            Add(new Coroutine(RelicFloatAway(1)));
            yield return 0.3f;
            Add(new Coroutine(RelicFloatAway(2)));
            yield return 6;
            float speed = 0f; 
            // Spring: acceleration is twice the distance to the target and speed decays by 40
            // px/s². The loop ends only at exactly zero speed within 2 px. Once the gem moves up,
            // the target becomes 24 px above the relic.
            while (speed != 0 || Math.Abs(restPosition.Y - gem.Position.Y) > 2f) {
                speed += (restPosition.Y - gem.Position.Y) * Engine.DeltaTime * 2f;
                speed = Calc.Approach(speed, 0f, 40f * Engine.DeltaTime);
                gem.Position.Y += speed * Engine.DeltaTime;
                if (speed < 0)
                    restPosition = Position - new Vector2(0, 24);
                yield return null;

            }
        }

        public override void Update() {
            base.Update();
            // Every 0.06 s each relic emits one particle within 15 px of it.
            if (!Scene.OnInterval(0.06f)) return;
            for (int i = 0; i < 3; i++) {
                SceneAs<Level>().ParticlesFG.Emit(P_Relics[i], sprites[i].RenderPosition + Calc.Range(Calc.Random, -Vector2.One * 15f, Vector2.One * 15f));
            }
        }

        public override void Render() {
            // Each sprite is drawn black 1 px down, up, right and left, returning to its start,
            // before base.Render draws it normally on top.
            foreach (Sprite sprite in sprites) {
                sprite.Color = Color.Black;
                sprite.Position.Y++;
                sprite.Render();
                sprite.Position.Y -= 2;
                sprite.Render();
                sprite.Position.Y++;
                sprite.Position.X++;
                sprite.Render();
                sprite.Position.X -= 2;
                sprite.Render();
                sprite.Position.X++;
                sprite.Color = Color.White;
            }
            base.Render();
        }
    }
}
