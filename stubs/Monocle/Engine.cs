/*
 * Stand-in for the host's engine (Monocle): the game loop, scenes, entities, components and the
 * tracker, with only the members the mod calls and the behaviour its code needs to run.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Monocle
{
    public class Engine
    {
        private static Scene scene;

        public static Scene Scene
        {
            get => scene;
            set => NextScene = value;
        }
        public static Scene NextScene { get; private set; }
        /// <summary>
        /// Fixed at one sixtieth of a second unless set; Monocle's engine recomputes it each frame
        /// from the elapsed game time and its time rate.
        /// </summary>
        public static float DeltaTime { get; set; } = 1f / 60f;
        public static Pooler Pooler { get; } = new Pooler();
        public static GraphicsStandIn Graphics { get; } = new GraphicsStandIn();
        /// <summary>
        /// The mod's folder: SpriteBank reads its XML files below it.
        /// </summary>
        public static string ContentDirectory { get; set; } = AppContext.BaseDirectory;

        /// <summary>
        /// One frame: switches to the next scene first, then updates the current one.
        /// </summary>
        public static void Update()
        {
            // Switches before updating; Monocle's engine updates the current scene first and
            // switches to the next one at the end of the frame.
            if (NextScene != scene)
            {
                scene?.End();
                scene = NextScene;
                scene?.Begin();
            }
            scene?.Update();
        }
    }

    public class GraphicsStandIn
    {
        public DeviceStandIn GraphicsDevice { get; } = new DeviceStandIn();
    }

    public class DeviceStandIn
    {
        /// <summary>
        /// A fixed 1920 by 1080 viewport; in the game it follows the window size.
        /// </summary>
        public Viewport Viewport = new Viewport(0, 0, 1920, 1080);
    }

    public class Pooler
    {
        /// <summary>
        /// Always makes a new entity; Monocle's pooler reuses freed instances of types marked
        /// Pooled.
        /// </summary>
        public T Create<T>() where T : Entity, new()
        {
            return new T();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackedAttribute : Attribute
    {
        public bool Inherited;

        public TrackedAttribute(bool inherited = false)
        {
            Inherited = inherited;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PooledAttribute : Attribute
    {
    }

    public static class Tags
    {
        public static int Persistent = 1;
    }

    public class Camera
    {
        public Vector2 Position;

        /// <summary>
        /// Translation only; Monocle's camera matrix also applies its origin, zoom and rotation,
        /// which this stub lacks.
        /// </summary>
        public Matrix Matrix => Matrix.CreateTranslation(-Position.X, -Position.Y, 0f);
    }

    public class Scene : IEnumerable<Entity>
    {
        public EntityList Entities { get; }
        public Tracker Tracker { get; }
        public float TimeActive { get; private set; }

        public Scene()
        {
            Entities = new EntityList(this);
            Tracker = new Tracker(this);
        }

        public virtual void Begin()
        {
        }

        public virtual void End()
        {
            foreach (Entity entity in Entities.ToArray())
            {
                entity.SceneEnd(this);
            }
        }

        public virtual void Update()
        {
            TimeActive += Engine.DeltaTime;
            Entities.UpdateLists();
            foreach (Entity entity in Entities.ToArray())
            {
                if (entity.Active && entity.Scene == this)
                {
                    entity.Update();
                }
            }
            Entities.UpdateLists();
        }

        public bool OnInterval(float interval)
        {
            return (int)((TimeActive - Engine.DeltaTime) / interval) < (int)(TimeActive / interval);
        }

        public void Add(Entity entity)
        {
            Entities.Add(entity);
        }

        public void Remove(Entity entity)
        {
            Entities.Remove(entity);
        }

        public bool CollideCheck<T>(Rectangle rect) where T : Entity
        {
            return CollideAll<T>(rect).Count > 0;
        }

        public bool CollideCheck<T>(Vector2 point) where T : Entity
        {
            return Tracker.GetEntities<T>().Any(e => e.Collidable && e.Collider != null && e.Collider.Collide(point));
        }

        public List<T> CollideAll<T>(Rectangle rect) where T : Entity
        {
            return Tracker.GetEntities<T>().Where(e => e.Collidable && e.Collider != null && e.Collider.Collide(rect)).ToList();
        }

        public IEnumerator<Entity> GetEnumerator()
        {
            return Entities.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Adds and removals wait for UpdateLists: new entities are listed, then each gets Added and
    /// then Awake; removals made meanwhile are applied after that.
    /// </summary>
    public class EntityList : IEnumerable<Entity>
    {
        private readonly Scene scene;
        private readonly List<Entity> entities = new List<Entity>();
        private readonly List<Entity> toAdd = new List<Entity>();
        private readonly List<Entity> toRemove = new List<Entity>();

        public EntityList(Scene scene)
        {
            this.scene = scene;
        }

        public int Count => entities.Count;

        public void Add(Entity entity)
        {
            if (!toAdd.Contains(entity) && !entities.Contains(entity))
            {
                toAdd.Add(entity);
            }
        }

        public void Remove(Entity entity)
        {
            if (toAdd.Remove(entity))
            {
                return;
            }
            if (!toRemove.Contains(entity) && entities.Contains(entity))
            {
                toRemove.Add(entity);
            }
        }

        public void UpdateLists()
        {
            if (toAdd.Count > 0)
            {
                List<Entity> adding = new List<Entity>(toAdd);
                toAdd.Clear();
                // Entities stay in the order they were added; Monocle's entity list also sorts
                // them by Depth.
                entities.AddRange(adding);
                foreach (Entity entity in adding)
                {
                    entity.Added(scene);
                }
                foreach (Entity entity in adding)
                {
                    entity.Awake(scene);
                }
            }
            if (toRemove.Count > 0)
            {
                List<Entity> removing = new List<Entity>(toRemove);
                toRemove.Clear();
                foreach (Entity entity in removing)
                {
                    entities.Remove(entity);
                    entity.Removed(scene);
                }
            }
        }

        public T FindFirst<T>() where T : Entity
        {
            return entities.OfType<T>().FirstOrDefault();
        }

        public Entity[] ToArray()
        {
            return entities.ToArray();
        }

        public IEnumerator<Entity> GetEnumerator()
        {
            return entities.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Finds the scene's entities and their components by type, subclasses included.
    /// </summary>
    public class Tracker
    {
        private readonly Scene scene;

        public Tracker(Scene scene)
        {
            this.scene = scene;
        }

        public T GetEntity<T>() where T : Entity
        {
            return scene.Entities.FindFirst<T>();
        }

        /// <summary>
        /// Builds a new list by scanning the scene on each call and works for any type; Monocle's
        /// tracker keeps lists only for types marked Tracked.
        /// </summary>
        public List<T> GetEntities<T>() where T : Entity
        {
            return scene.Entities.OfType<T>().ToList();
        }

        public List<T> GetComponents<T>() where T : Component
        {
            return scene.Entities.SelectMany(e => e.Components).OfType<T>().ToList();
        }
    }

    public class Entity : IEnumerable<Component>
    {
        public Vector2 Position;
        public bool Active = true;
        public bool Visible = true;
        public bool Collidable = true;
        public int Depth;
        public int Tag;
        private Collider collider;
        private readonly List<Component> components = new List<Component>();

        public Entity(Vector2 position)
        {
            Position = position;
        }

        public Entity() : this(Vector2.Zero)
        {
        }

        public Scene Scene { get; private set; }
        public IEnumerable<Component> Components => components;

        public Collider Collider
        {
            get => collider;
            set
            {
                collider = value;
                collider?.Added(this);
            }
        }

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Width => collider?.Width ?? 0f;
        public float Height => collider?.Height ?? 0f;
        public float Left { get => collider == null ? X : X + collider.Left; set => X = collider == null ? value : value - collider.Left; }
        public float Right { get => collider == null ? X : X + collider.Right; set => X = collider == null ? value : value - collider.Right; }
        public float Top { get => collider == null ? Y : Y + collider.Top; set => Y = collider == null ? value : value - collider.Top; }
        public float Bottom { get => collider == null ? Y : Y + collider.Bottom; set => Y = collider == null ? value : value - collider.Bottom; }
        public Vector2 Center => collider == null ? Position : Position + collider.Center;
        public Vector2 BottomCenter => new Vector2(Center.X, Bottom);

        public T SceneAs<T>() where T : Scene
        {
            return Scene as T;
        }

        public virtual void Added(Scene scene)
        {
            Scene = scene;
        }

        public virtual void Removed(Scene scene)
        {
            Scene = null;
        }

        public virtual void Awake(Scene scene)
        {
        }

        public virtual void SceneEnd(Scene scene)
        {
            foreach (Component component in components.ToArray())
            {
                component.SceneEnd(scene);
            }
        }

        public virtual void Update()
        {
            foreach (Component component in components.ToArray())
            {
                if (component.Active && component.Entity == this)
                {
                    component.Update();
                }
            }
        }

        public virtual void Render()
        {
            On.Monocle.Entity.CallRender(self => self.RenderComponents(), this);
        }

        private void RenderComponents()
        {
            foreach (Component component in components.ToArray())
            {
                if (component.Visible)
                {
                    component.Render();
                }
            }
        }

        public virtual void DebugRender(Camera camera)
        {
            // Draws only the collider, always in red, and skips the components; Monocle draws a
            // non-collidable entity's collider in dark red and then calls each component's
            // DebugRender.
            On.Monocle.Entity.CallDebugRender((self, cam) => self.Collider?.Render(cam, Color.Red), this, camera);
        }

        public void Add(Component component)
        {
            components.Add(component);
            component.Added(this);
        }

        public void Remove(Component component)
        {
            if (components.Remove(component))
            {
                component.Removed(this);
            }
        }

        public T Get<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void RemoveSelf()
        {
            Scene?.Remove(this);
        }

        public bool CollideCheck(Entity other)
        {
            return other != this && other.Collidable && collider != null && other.collider != null && collider.Collide(other.collider);
        }

        public bool CollideCheck<T>(Vector2 at) where T : Entity
        {
            return CollideFirst<T>(at) != null;
        }

        public T CollideFirst<T>(Vector2 at) where T : Entity
        {
            Vector2 was = Position;
            Position = at;
            T hit = Scene?.Tracker.GetEntities<T>().FirstOrDefault(e => CollideCheck(e));
            Position = was;
            return hit;
        }

        public IEnumerator<Component> GetEnumerator()
        {
            return components.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Component
    {
        public bool Active;
        public bool Visible;

        public Component(bool active, bool visible)
        {
            Active = active;
            Visible = visible;
        }

        public Entity Entity { get; private set; }
        public Scene Scene => Entity?.Scene;

        public virtual void Added(Entity entity)
        {
            Entity = entity;
        }

        public virtual void Removed(Entity entity)
        {
            Entity = null;
        }

        public virtual void Update()
        {
        }

        public virtual void Render()
        {
        }

        public virtual void SceneEnd(Scene scene)
        {
        }

        public void RemoveSelf()
        {
            Entity?.Remove(this);
        }
    }
}
