/*
 * Stand-in for the host's colliders: boxes, circles and lists of them, tested against each other
 * in absolute coordinates (the entity's position plus the collider's own). Touching edges do not
 * overlap.
 */
using Microsoft.Xna.Framework;
using System;
using System.Linq;

namespace Monocle
{
    public abstract class Collider
    {
        public Vector2 Position;

        public Entity Entity { get; private set; }

        public virtual void Added(Entity entity)
        {
            Entity = entity;
        }

        public abstract float Width { get; }
        public abstract float Height { get; }
        public abstract float Left { get; }
        public abstract float Top { get; }
        public float Right => Left + Width;
        public float Bottom => Top + Height;
        public Vector2 Center => new Vector2(Left + Width / 2f, Top + Height / 2f);
        public Vector2 AbsoluteOrigin => Entity == null ? Vector2.Zero : Entity.Position;

        public Rectangle Bounds => new Rectangle((int)(AbsoluteOrigin.X + Left), (int)(AbsoluteOrigin.Y + Top), (int)Width, (int)Height);

        public bool Collide(Collider other)
        {
            if (other is ColliderList list)
            {
                return list.Colliders.Any(c => Collide(c));
            }
            if (other is Hitbox box)
            {
                return CollideRect(box.AbsoluteLeft, box.AbsoluteTop, box.Width, box.Height);
            }
            Circle circle = (Circle)other;
            return CollideCircle(circle.AbsoluteCenter, circle.Radius);
        }

        public bool Collide(Rectangle rect)
        {
            return CollideRect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        public bool Collide(Vector2 point)
        {
            return CollideRect(point.X, point.Y, 0f, 0f);
        }

        protected abstract bool CollideRect(float x, float y, float width, float height);

        protected abstract bool CollideCircle(Vector2 center, float radius);

        public abstract void Render(Camera camera, Color color);

        /// <summary>
        /// A point counts as the rectangle of no size at it, and is inside a box when within its
        /// edges or on its top-left ones.
        /// </summary>
        protected static bool RectOverlap(float ax, float ay, float aw, float ah, float bx, float by, float bw, float bh)
        {
            if (aw == 0f && ah == 0f)
            {
                return ax >= bx && ax < bx + bw && ay >= by && ay < by + bh;
            }
            if (bw == 0f && bh == 0f)
            {
                return RectOverlap(bx, by, bw, bh, ax, ay, aw, ah);
            }
            return ax < bx + bw && ax + aw > bx && ay < by + bh && ay + ah > by;
        }

        protected static bool RectCircle(float x, float y, float width, float height, Vector2 center, float radius)
        {
            float nearestX = Math.Clamp(center.X, x, x + width);
            float nearestY = Math.Clamp(center.Y, y, y + height);
            return Vector2.DistanceSquared(center, new Vector2(nearestX, nearestY)) < radius * radius;
        }
    }

    public class Hitbox : Collider
    {
        private float width;
        private float height;

        public Hitbox(float width, float height, float x = 0f, float y = 0f)
        {
            this.width = width;
            this.height = height;
            Position = new Vector2(x, y);
        }

        /// <summary>
        /// Width and Height are read-only here; in Monocle a hitbox's size can be set after it is
        /// made.
        /// </summary>
        public override float Width => width;
        public override float Height => height;
        public override float Left => Position.X;
        public override float Top => Position.Y;
        public float AbsoluteLeft => AbsoluteOrigin.X + Left;
        public float AbsoluteTop => AbsoluteOrigin.Y + Top;

        protected override bool CollideRect(float x, float y, float width, float height)
        {
            return RectOverlap(AbsoluteLeft, AbsoluteTop, Width, Height, x, y, width, height);
        }

        protected override bool CollideCircle(Vector2 center, float radius)
        {
            return RectCircle(AbsoluteLeft, AbsoluteTop, Width, Height, center, radius);
        }

        public override void Render(Camera camera, Color color)
        {
            Draw.HollowRect(AbsoluteLeft, AbsoluteTop, Width, Height, color);
        }
    }

    public class Circle : Collider
    {
        public float Radius;

        public Circle(float radius, float x = 0f, float y = 0f)
        {
            Radius = radius;
            Position = new Vector2(x, y);
        }

        public override float Width => Radius * 2f;
        public override float Height => Radius * 2f;
        public override float Left => Position.X - Radius;
        public override float Top => Position.Y - Radius;
        public Vector2 AbsoluteCenter => AbsoluteOrigin + Position;

        protected override bool CollideRect(float x, float y, float width, float height)
        {
            if (width == 0f && height == 0f)
            {
                return Vector2.DistanceSquared(AbsoluteCenter, new Vector2(x, y)) < Radius * Radius;
            }
            return RectCircle(x, y, width, height, AbsoluteCenter, Radius);
        }

        protected override bool CollideCircle(Vector2 center, float radius)
        {
            return Vector2.DistanceSquared(AbsoluteCenter, center) < (Radius + radius) * (Radius + radius);
        }

        public override void Render(Camera camera, Color color)
        {
            Draw.Circle(AbsoluteCenter, Radius, color, 4);
        }
    }

    public class ColliderList : Collider
    {
        public Collider[] Colliders;

        public ColliderList(params Collider[] colliders)
        {
            Colliders = colliders;
        }

        public override void Added(Entity entity)
        {
            base.Added(entity);
            foreach (Collider collider in Colliders)
            {
                collider.Added(entity);
            }
        }

        public override float Left => Colliders.Length == 0 ? 0f : Colliders.Min(c => c.Left);
        public override float Top => Colliders.Length == 0 ? 0f : Colliders.Min(c => c.Top);
        public override float Width => Colliders.Length == 0 ? 0f : Colliders.Max(c => c.Right) - Left;
        public override float Height => Colliders.Length == 0 ? 0f : Colliders.Max(c => c.Bottom) - Top;

        protected override bool CollideRect(float x, float y, float width, float height)
        {
            return Colliders.Any(c => c.Collide(new Hitbox(width, height, x, y)));
        }

        protected override bool CollideCircle(Vector2 center, float radius)
        {
            return Colliders.Any(c => c.Collide(new Circle(radius, center.X, center.Y)));
        }

        public override void Render(Camera camera, Color color)
        {
            foreach (Collider collider in Colliders)
            {
                collider.Render(camera, color);
            }
        }
    }
}
