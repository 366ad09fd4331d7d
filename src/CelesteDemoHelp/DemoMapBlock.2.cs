using Monocle;
using Celeste;
using Microsoft.Xna.Framework;
using System;
using System.Collections;
using System.Collections.Generic;
using FMOD.Studio;

namespace CelesteDemoHelp {
    [Tracked(false)]
    public class DemoMapBlock : Solid {
        private static readonly ParticleType breakParticle = new ParticleType {
            Acceleration = Vector2.UnitY * 120,
            Color = Color.White,
            Color2 = Color.Lavender,
            ColorMode = ParticleType.ColorModes.Fade,
            FadeMode = ParticleType.FadeModes.Late,
            LifeMin = 0.4f,
            LifeMax = 0.6f,
            DirectionRange = (float) Math.PI * 2f,
            SpeedMin = 20f,
            SpeedMax = 40f,
            Size = 1f,
            Friction = 0f,
        };

        private float delay = 0.12f;
        private Coroutine breakSpawnRoutine;
        public const float RESPAWN_TIME = 1.5f;

        public DemoMapBlock(FallingBlock _block) : base(_block.Position, (float)_block.Width, (float)_block.Height, false) {
            this.Depth = -12999;
            base.Add(new ClimbBlocker(true));
        }

        public override void Awake(Scene scene) {
            GenerateVisuals();
        }

        public override void Update() {
            base.Update();
            if (breakSpawnRoutine != null && breakSpawnRoutine.Active)
                return;
            Player entity = Scene.Tracker.GetEntity<Player>();
            if (HasPlayerOnTop() && (double) entity.Speed.Y >= 0.0) 
                Add(breakSpawnRoutine = new Coroutine(SpawnRoutine()));
        }

        private IEnumerator SpawnRoutine() {
            EventInstance audioEvent = Audio.Play("event:/game/01_forsaken_city/fallblock_ice_shake", Position);
            for (float f = 0.0f; f < delay && HasPlayerOnTop(); f += Engine.DeltaTime)
                yield return null;
            if (!HasPlayerOnTop())
                audioEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            Collidable = false;
            Visible = false;
            Audio.Play("event:/new_content/game/10_farewell/quake_rockbreak", Position);
            
            ParticleSystem emitter = SceneAs<Level>().ParticlesFG;
            for (int index1 = 0; index1 < Width / 8f; ++index1) {
                for (int index2 = 0; index2 < Height / 8f; ++index2) {
                    if (!Scene.CollideCheck<Solid>(new Rectangle((int) X + index1 * 8, (int) Y + index2 * 8, 8, 8))) {
                        Vector2 position = Position + new Vector2(4 + index1 * 8, 4 + index2 * 8);
                        Scene.Add(Engine.Pooler.Create<DemoDebris>().Init(position).BlastFrom(BottomCenter));
                        emitter.Emit(breakParticle, 5, position, new Vector2(4f, 4f));
                    }
                }
            }
            yield return RESPAWN_TIME;
            yield return RESPAWN_TIME;
            for (int index1 = 0; (double) index1 < (double) Width / 8.0; ++index1) {
                for (int index2 = 0; (double) index2 < (double) Height / 8.0; ++index2) {
                    if (!Scene.CollideCheck<Solid>(new Rectangle((int) X + index1 * 8, (int) Y + index2 * 8, 8, 8))) {
                        Vector2 position = Position + new Vector2(4 + index1 * 8, 4 + index2 * 8);
                        emitter.Emit(breakParticle, 2, position, new Vector2(4f, 4f));
                    }
                }
            }
            Audio.Play("event:/new_content/game/10_farewell/quake_rockbreak", Position);
            Collidable = true;
            Visible = true;
        }

        private void GenerateVisuals() {
            Calc.PushRandom((int)(this.Position.X + this.Position.Y)+21227);
            TileGrid tileGrid = GFX.FGAutotiler.GenerateBox('o', (int)(this.Width / 8.0), (int)(this.Height / 8.0)).TileGrid;
            this.Add(tileGrid);
            this.Add(new TileInterceptor(tileGrid, true));
            this.Add((Component)new LightOcclude(1f));
            Calc.PopRandom();
        }
    }
}
