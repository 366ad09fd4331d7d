/*
 * Breakable solid that stands in for a falling block. When the player lands on it, it shatters
 * into pooled debris and particles and returns after 3 s. Update starts SpawnRoutine only while no
 * previous run is active, so one block breaks at most once per cycle. The look comes from a
 * position-seeded autotiled box built in Awake.
 */
using Celeste;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections;

namespace CelesteDemoHelp
{
    [Tracked(false)]
    public class DemoMapBlock : Solid
    {
        /// <summary>
        /// Shared by all blocks; built once in the static constructor.
        /// </summary>
        private static readonly ParticleType breakParticle;
        public const float RESPAWN_TIME = 1.5f;
        private float delay = 0.12f;
        private Coroutine breakSpawnRoutine = null;
        static DemoMapBlock()
        {
            breakParticle = new ParticleType
            {
                Acceleration = Vector2.UnitY*120f,
                Color = Color.White,
                Color2 = Color.Lavender,
                ColorMode = ParticleType.ColorModes.Fade,
                FadeMode = ParticleType.FadeModes.Late,
                LifeMin = 0.4f,
                LifeMax = 0.6f,
                DirectionRange = (float)Math.PI*2,
                SpeedMin = 20f,
                SpeedMax = 40f,
                Size = 1f,
                Friction = 0f
            };
        }

        public DemoMapBlock(FallingBlock _block) : base(_block.Position, _block.Width, _block.Height, false)
        {
            Depth = -12999;
            // The argument true makes the player unable to climb or grab this block.
            Add(new ClimbBlocker(true));
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            GenerateVisuals();
        }

        public override void Update()
        {
            base.Update();
            // Skips the check while a break cycle is still running, so landing again cannot start
            // a second one.
            if (breakSpawnRoutine != null && breakSpawnRoutine.Active) return;
            Player player = Scene.Tracker.GetEntity<Player>();
            // A player moving upward through the block does not trigger it.
            if(HasPlayerOnTop() && player.Speed.Y >= 0f)
            {
                Add(breakSpawnRoutine = new Coroutine(SpawnRoutine()));
            }
        }

        private IEnumerator SpawnRoutine()
        {
            EventInstance audioEvent = Audio.Play("event:/game/01_forsaken_city/fallblock_ice_shake", Position);
            // Waits up to delay seconds, ending early if the player steps off. The block breaks
            // either way; leaving only fades out the shake sound.
            for(float f = 0f; f < delay && HasPlayerOnTop(); f += Engine.DeltaTime)
            {
                yield return null;
            }

            if (!HasPlayerOnTop())
            {
                audioEvent.stop(STOP_MODE.ALLOWFADEOUT);
            }

            // Made non-collidable before the cell checks, so the block's own area does not count
            // as covered by a solid.
            Collidable = false;
            Visible = false;

            Audio.Play("event:/new_content/game/10_farewell/quake_rockbreak", Position);
            ParticleSystem emitter = SceneAs<Level>().ParticlesFG;
            // Steps over 8-pixel cells; a 24-wide block gives x = 0, 1, 2. Cells overlapping
            // another solid get no debris or particles.
            for(int x = 0; x < Width/8f; x++)
            {
                for(int y = 0; y < Height/8f; y++)
                {
                    if(!Scene.CollideCheck<Solid>(new Rectangle((int) X + x * 8, (int) Y + y * 8,8,8)))
                    {
                        Vector2 pos = Position + new Vector2(4 + x*8, 4+y*8);
                        Scene.Add(Engine.Pooler.Create<DemoDebris>().Init(pos).BlastFrom(BottomCenter));
                        emitter.Emit(breakParticle, 5, pos, new Vector2(4,4));
                    }
                }
            }

            // The two waits total 3 s, the same age after which a debris piece removes itself.
            yield return RESPAWN_TIME;
            yield return RESPAWN_TIME;

            for (int x = 0; x < Width/8f; x++)
            {
                for (int y = 0; y < Height/8f; y++)
                {
                    if (!Scene.CollideCheck<Solid>(new Rectangle((int)X + x * 8, (int)Y + y * 8, 8, 8)))
                    {
                        Vector2 pos = Position + new Vector2(4 + x * 8, 4 + y*8);
                        emitter.Emit(breakParticle, 2, pos, new Vector2(4, 4));
                    }
                }
            }

            Audio.Play("event:/new_content/game/10_farewell/quake_rockbreak", Position);
            Collidable = true;
            Visible = true;
        }

        private void GenerateVisuals()
        {
            // Seeding from the position gives each block the same tiles every time it is built,
            // and PopRandom restores the shared random state afterwards.
            Calc.PushRandom((int)(Position.X + Position.Y) + 21227);
            TileGrid tiles = GFX.FGAutotiler.GenerateBox('o', (int)(Width / 8f), (int)(Height / 8f)).TileGrid;
            Add(tiles);
            Add(new TileInterceptor(tiles, true));
            Add(new LightOcclude(1f));
            Calc.PopRandom();
        }
    }
}
