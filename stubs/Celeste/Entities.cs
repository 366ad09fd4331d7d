/*
 * Stand-in for the host game's stock entities that the mod swaps, reads or collides with.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections.Generic;

namespace Celeste
{
    public class Trigger : Entity
    {
        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Collider = new Hitbox(data.Width, data.Height);
            Visible = false;
        }

        public virtual void OnEnter(Player player)
        {
        }
    }

    public class RespawnTargetTrigger : Trigger
    {
        public RespawnTargetTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
        }
    }

    public class Booster : Entity
    {
        public Booster(Vector2 position) : base(position)
        {
            Collider = new Circle(10f, 0f, 2f);
        }
    }

    public class Torch : Entity
    {
        private EntityID id;

        public Torch(EntityID id, Vector2 position) : base(position)
        {
            this.id = id;
            Collider = new Hitbox(32f, 32f, -16f, -16f);
        }
    }

    public class Key : Entity
    {
        public EntityID ID;
        public Follower Follower;

        public Key(Vector2 position, EntityID id, Vector2[] nodes) : base(position)
        {
            ID = id;
            Collider = new Hitbox(12f, 12f, -6f, -6f);
            Add(Follower = new Follower());
            Sprite sprite = new Sprite();
            sprite.Add("idle", new List<MTexture> { new MTexture("key/idle00", 16, 16) });
            sprite.Play("idle");
            Add(sprite);
        }

        public void RegisterUsed()
        {
            SceneAs<Level>().Session.DoNotLoad.Add(ID);
        }
    }

    public class HeartGem : Entity
    {
        public HeartGem(Vector2 position) : base(position)
        {
            Collider = new Hitbox(16f, 16f, -8f, -8f);
        }
    }

    public class Strawberry : Entity
    {
        public static ParticleType P_GoldGlow = new ParticleType { Color = Color.Gold, Color2 = Color.LightGoldenrodYellow, LifeMin = 0.8f, LifeMax = 1.2f, SpeedMin = 2f, SpeedMax = 6f };
        public Follower Follower;

        public Strawberry(Vector2 position, bool golden) : base(position)
        {
            Golden = golden;
            Collider = new Hitbox(14f, 14f, -7f, -7f);
            Add(Follower = new Follower());
        }

        public bool Golden { get; private set; }
    }

    public class CrystalStaticSpinner : Entity
    {
        public CrystalStaticSpinner(Vector2 position) : base(position)
        {
            Collider = new Circle(6f);
        }
    }

    public class LockBlock : Solid
    {
        public LockBlock(Vector2 position, float width, float height) : base(position, width, height, false)
        {
        }
    }

    public class FallingBlock : Solid
    {
        /// <summary>
        /// A plain solid that never falls in this stub, unlike the game's FallingBlock.
        /// </summary>
        public FallingBlock(Vector2 position, float width, float height) : base(position, width, height, false)
        {
        }
    }

    public class InvisibleBarrier : Solid
    {
        public InvisibleBarrier(Vector2 position, float width, float height) : base(position, width, height, true)
        {
            Visible = false;
        }
    }

    /// <summary>
    /// A throwable that moves by its speed; hitting a spinner bounces it away at the same speed.
    /// </summary>
    public class TheoCrystal : Actor
    {
        public Vector2 Speed;
        public Holdable Hold;

        public TheoCrystal(Vector2 position) : base(position)
        {
            Collider = new Hitbox(8f, 10f, -4f, -10f);
            Add(Hold = new Holdable { SpeedGetter = () => Speed, OnHitSpinner = HitSpinner });
        }

        /// <summary>
        /// Moves by Speed alone in this stub, with none of the gravity or friction the game's
        /// TheoCrystal applies.
        /// </summary>
        public override void Update()
        {
            MoveH(Speed.X * Engine.DeltaTime);
            MoveV(Speed.Y * Engine.DeltaTime);
            base.Update();
        }

        public void HitSpinner(Entity spinner)
        {
            Speed = (Center - spinner.Center).SafeNormalize(Speed.Length());
        }
    }

    public static class CrystalDebris
    {
        public static int Bursts;

        /// <summary>
        /// Burst only counts calls here and ignores position, color, boss and count, while the
        /// game's CrystalDebris.Burst spawns debris around the position.
        /// </summary>
        public static void Burst(Vector2 position, Color color, bool boss, int count)
        {
            Bursts++;
        }
    }
}
