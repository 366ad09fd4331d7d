/*
 * Stand-in for the host game's player and its physics: actors move by whole pixels and stop at
 * collidable solids, and the player runs its components, moves by its speed, then calls the
 * player colliders it touches with its hurtbox and enters the triggers it newly overlaps.
 */
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Celeste
{
    public delegate void Collision(CollisionData data);

    public struct CollisionData
    {
        public Vector2 Direction;
        public Solid Hit;
        public Solid Pusher;
    }

    public enum Facings
    {
        Right = 1,
        Left = -1
    }

    public class Actor : Entity
    {
        private Vector2 movementCounter;

        public Actor(Vector2 position) : base(position)
        {
        }

        public bool MoveH(float moveH, Collision onCollide = null, Solid pusher = null)
        {
            movementCounter.X += moveH;
            int move = (int)Math.Round(movementCounter.X);
            movementCounter.X -= move;
            return MoveExact(Vector2.UnitX, move, onCollide, pusher);
        }

        public bool MoveV(float moveV, Collision onCollide = null, Solid pusher = null)
        {
            movementCounter.Y += moveV;
            int move = (int)Math.Round(movementCounter.Y);
            movementCounter.Y -= move;
            return MoveExact(Vector2.UnitY, move, onCollide, pusher);
        }

        private bool MoveExact(Vector2 axis, int move, Collision onCollide, Solid pusher)
        {
            Vector2 step = axis * Math.Sign(move);
            for (; move != 0; move -= Math.Sign(move))
            {
                Solid hit = CollideFirst<Solid>(Position + step);
                if (hit != null)
                {
                    movementCounter -= movementCounter * axis;
                    onCollide?.Invoke(new CollisionData { Direction = step, Hit = hit, Pusher = pusher });
                    return true;
                }
                Position += step;
            }
            return false;
        }

        public bool OnGround(int downCheck = 1)
        {
            return CollideCheck<Solid>(Position + Vector2.UnitY * downCheck);
        }
    }

    public class Solid : Entity
    {
        /// <summary>
        /// The safe argument is ignored in this stub; the game's Solid keeps it as Safe.
        /// </summary>
        public Solid(Vector2 position, float width, float height, bool safe) : base(position)
        {
            Collider = new Hitbox(width, height);
        }

        public bool HasPlayerOnTop()
        {
            return CollideFirst<Player>(Position - Vector2.UnitY) != null;
        }
    }

    /// <summary>
    /// The room's solid tiles: one box for each run of solid tiles in a row.
    /// </summary>
    public class SolidTiles : Solid
    {
        public SolidTiles(Vector2 position, string tiles) : base(position, 0f, 0f, true)
        {
            List<Collider> boxes = new List<Collider>();
            foreach (Rectangle run in LevelData.TileRuns(tiles))
            {
                boxes.Add(new Hitbox(run.Width * 8, run.Height * 8, run.X * 8, run.Y * 8));
            }
            Collider = new ColliderList(boxes.ToArray());
        }
    }

    public class Player : Actor
    {
        public enum IntroTypes
        {
            Transition,
            Respawn,
            None
        }

        public const int StNormal = 0;
        public const int StDash = 2;
        public const int StDummy = 11;
        public const float DashTime = 0.15f;

        public Vector2 Speed;
        public Facings Facing = Facings.Right;
        public bool ForceCameraUpdate;
        public StateMachine StateMachine;
        public Leader Leader;
        public int Dashes = 1;
        public int MaxDashes = 1;
        public float Stamina = 110f;
        public float JumpGraceTimer;

        private bool onGround;
        private Hitbox hurtbox;
        private readonly Hitbox normalHitbox = new Hitbox(8f, 11f, -4f, -11f);
        private readonly Hitbox duckHitbox = new Hitbox(8f, 6f, -4f, -6f);
        private readonly Hitbox normalHurtbox = new Hitbox(8f, 9f, -4f, -11f);
        private readonly Hitbox duckHurtbox = new Hitbox(8f, 4f, -4f, -6f);
        private readonly HashSet<Trigger> triggersInside = new HashSet<Trigger>();

        public Player(Vector2 position) : base(position)
        {
            Collider = normalHitbox;
            hurtbox = normalHurtbox;
            Add(StateMachine = new StateMachine());
            StateMachine.SetCallbacks(StDash, DashCoroutine);
            Add(Leader = new Leader());
            Add(new WindMover(wind => Speed += wind));
        }

        public bool Dead { get; private set; }

        public bool Ducking
        {
            get => Collider == duckHitbox;
            set
            {
                Collider = value ? duckHitbox : normalHitbox;
                hurtbox = value ? duckHurtbox : normalHurtbox;
            }
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Everest.Events.Player.Spawn(this);
        }

        /// <summary>
        /// The game's player also applies gravity, input and the work of its states. This one only
        /// moves by Speed, then calls the player colliders and triggers it touches.
        /// </summary>
        public override void Update()
        {
            onGround = OnGround();
            base.Update();
            MoveH(Speed.X * Engine.DeltaTime, OnCollideH);
            MoveV(Speed.Y * Engine.DeltaTime, data => Speed.Y = 0f);

            Collider collider = Collider;
            Collider = hurtbox;
            foreach (PlayerCollider playerCollider in Scene.Tracker.GetComponents<PlayerCollider>())
            {
                playerCollider.Check(this);
            }
            Collider = collider;

            foreach (Trigger trigger in Scene.Tracker.GetEntities<Trigger>())
            {
                if (!CollideCheck(trigger))
                {
                    triggersInside.Remove(trigger);
                }
                else if (triggersInside.Add(trigger))
                {
                    trigger.OnEnter(this);
                }
            }
        }

        private void OnCollideH(CollisionData data)
        {
            On.Celeste.Player.CallOnCollideH((self, hit) => self.Speed.X = 0f, this, data);
        }

        /// <summary>
        /// This stub only waits DashTime and returns to the normal state; the game's dash also sets
        /// the dash speed and direction.
        /// </summary>
        private IEnumerator DashCoroutine()
        {
            yield return DashTime;
            StateMachine.State = StNormal;
        }

        /// <summary>
        /// This stub only sets Dead and returns nothing, while the game's Die returns the dead-body
        /// entity it spawns.
        /// </summary>
        public void Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true)
        {
            Dead = true;
        }

        public bool RefillDash()
        {
            bool refilled = Dashes < MaxDashes;
            Dashes = MaxDashes;
            return refilled;
        }

        public void RefillStamina()
        {
            Stamina = 110f;
        }

        public void StartJumpGraceTime()
        {
            JumpGraceTimer = 0.1f;
        }
    }

    public class Leader : Component
    {
        public List<Follower> Followers = new List<Follower>();

        public Leader() : base(true, false)
        {
        }

        public void GainFollower(Follower follower)
        {
            Followers.Add(follower);
            follower.Leader = this;
        }

        public void LoseFollower(Follower follower)
        {
            Followers.Remove(follower);
            follower.Leader = null;
        }
    }

    public class Follower : Component
    {
        public Leader Leader;

        public Follower() : base(true, false)
        {
        }
    }

    public class WindMover : Component
    {
        public Action<Vector2> Move;

        public WindMover(Action<Vector2> move) : base(false, false)
        {
            Move = move;
        }
    }

    /// <summary>
    /// Calls onCollide when the player overlaps the entity, through this collider when it has one.
    /// </summary>
    public class PlayerCollider : Component
    {
        public Action<Player> OnCollide;
        public Collider Collider;

        /// <summary>
        /// cameraCollider is dropped in this stub, while the game's PlayerCollider stores it.
        /// </summary>
        public PlayerCollider(Action<Player> onCollide, Collider collider = null, Collider cameraCollider = null) : base(false, false)
        {
            OnCollide = onCollide;
            Collider = collider;
        }

        public bool Check(Player player)
        {
            if (!Overlaps(Entity, Collider, player))
            {
                return false;
            }
            OnCollide(player);
            return true;
        }

        internal static bool Overlaps(Entity entity, Collider collider, Entity other)
        {
            Collider was = entity.Collider;
            if (collider != null)
            {
                entity.Collider = collider;
            }
            bool hit = other.CollideCheck(entity);
            entity.Collider = was;
            return hit;
        }
    }

    public class HoldableCollider : Component
    {
        public Action<Holdable> OnCollide;
        public Collider Collider;

        public HoldableCollider(Action<Holdable> onCollide, Collider collider = null) : base(false, false)
        {
            OnCollide = onCollide;
            Collider = collider;
        }
    }

    /// <summary>
    /// Calls the holdable colliders its entity touches, each frame.
    /// </summary>
    public class Holdable : Component
    {
        public Player Holder;
        public bool SlowFall;
        public Func<Vector2> SpeedGetter;
        public Action<Entity> OnHitSpinner;

        public Holdable() : base(true, false)
        {
        }

        public override void Update()
        {
            foreach (HoldableCollider collider in Scene.Tracker.GetComponents<HoldableCollider>())
            {
                if (PlayerCollider.Overlaps(collider.Entity, collider.Collider, Entity))
                {
                    collider.OnCollide(this);
                }
            }
        }

        public void HitSpinner(Entity spinner)
        {
            OnHitSpinner?.Invoke(spinner);
        }
    }

    public class LedgeBlocker : Component
    {
        /// <summary>
        /// blockChecker is ignored and the component blocks nothing in this stub, unlike the game's
        /// LedgeBlocker.
        /// </summary>
        public LedgeBlocker(Func<Player, bool> blockChecker = null) : base(false, false)
        {
        }
    }

    public class ClimbBlocker : Component
    {
        public bool Edge;

        public ClimbBlocker(bool edge) : base(false, false)
        {
            Edge = edge;
        }
    }

    public class TileInterceptor : Component
    {
        public TileGrid Grid;

        /// <summary>
        /// highPriority is ignored in this stub, while the game's TileInterceptor keeps it.
        /// </summary>
        public TileInterceptor(TileGrid applyTo, bool highPriority) : base(false, false)
        {
            Grid = applyTo;
        }
    }

    public class LightOcclude : Component
    {
        public float Alpha;

        public LightOcclude(float alpha = 1f) : base(false, false)
        {
            Alpha = alpha;
        }
    }

    public class BloomPoint : Component
    {
        public Vector2 Position;
        public float Alpha;
        public float Radius;

        public BloomPoint(float alpha, float radius) : base(false, true)
        {
            Alpha = alpha;
            Radius = radius;
        }
    }

    public class VertexLight : Component
    {
        public VertexLight() : base(false, true)
        {
        }
    }
}
