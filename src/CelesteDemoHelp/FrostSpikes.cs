/*
 * Places hazard points that kill the player and shatter when a fast, unheld item hits them. One
 * shared Renderer entity draws all of them, so the spikes themselves are invisible. Each spike
 * registers its position with the Renderer in Awake and unregisters it in Removed. The Renderer
 * links points closer than 24 px and caches a triangle mesh, rebuilt only when the point set
 * changes. In Awake each spike also probes the 8x8 cells around its position to choose its
 * collider and whether players moving upward pass through it.
 */
using Celeste;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CelesteDemoHelp {
    [Tracked(false)]
    public class FrostSpikes : Entity {

        /// <summary>
        /// Shared by all spikes; Awake and Removed go through it, so it must exist before any spike
        /// wakes, which Added ensures.
        /// </summary>
        private static Renderer renderInstance = null;

        /// <summary>
        /// Set by the first spike added and cleared by every spike's Update, so only the first
        /// spike added before the next update creates a Renderer.
        /// </summary>
        private static bool hasBeenAdded = false;

        /// <summary>
        /// When true, a player moving upward passes through; decided in Awake.
        /// </summary>
        bool spikeLike = false;
        public FrostSpikes(Vector2 position) : base(position) {
            Add(new PlayerCollider(OnCollide, null, null));
            Add(new HoldableCollider(OnHoldable, null));
            Add(new LedgeBlocker(null));
            Visible = false;
        }

        public override void Added(Scene scene) {
            if (!hasBeenAdded) {
                hasBeenAdded = true;
                scene.Add(renderInstance = new Renderer());
            }
            base.Added(scene);
        }


        /// <summary>
        /// Position acts as the corner of four 8x8 cells: (X,Y) below-right, (X-8,Y) below-left,
        /// (X,Y-8) above-right, (X-8,Y-8) above-left. Collider is still unset here, so Center is
        /// Position.
        /// </summary>
        public override void Awake(Scene scene) {
            // The point is non-spiky only when all four cells are solid.
            renderInstance.AddPoint(Center, !(
                SolidCheck(new Vector2(X + 0f, Y + 0f)) &&
                SolidCheck(new Vector2(X - 8f, Y + 0f)) &&
                SolidCheck(new Vector2(X + 0f, Y - 8f))) ||
                !SolidCheck(new Vector2(X - 8f, Y - 8f))
            );
            bool cross = false;
            spikeLike = false;
            // For each empty upper cell, solid directly below it sets spikeLike, and solid in
            // either of the two cells below it enables the wider cross collider.
            if (!SolidCheck(new Vector2(X - 0f, Y - 8f))) {
                if (SolidCheck(new Vector2(X - 0f, Y - 0f)))
                    spikeLike = true;
    
                if (SolidCheck(new Vector2(X - 0f, Y - 0f)) || SolidCheck(new Vector2(X - 0f, Y + 8f)))
                    cross = true;
            }
            if (!SolidCheck(new Vector2(X - 8f, Y - 8f))) {
                if (SolidCheck(new Vector2(X - 8f, Y - 0f)))
                    spikeLike = true;

                if (SolidCheck(new Vector2(X - 8f, Y - 0f)) || SolidCheck(new Vector2(X - 8f, Y + 8f)))
                    cross = true;
            }
            // Both upper cells solid, with a DemoMapBlock 16 px below Position, also gets both
            // behaviours.
            if (
                SolidCheck(new Vector2(X - 0f, Y - 8f)) &&
                SolidCheck(new Vector2(X - 8f, Y - 8f)) &&
                SceneAs<Level>().CollideCheck<DemoMapBlock>(Position + Vector2.UnitY * 16f)
            ) {
                cross = true;
                spikeLike = true;
            }
            
            if (cross) {
                // The 16x4 box spans 8 px either side of Position and from 3 px above to 1 px
                // below it, reaching past the radius-6 circle sideways.
                Collider = new ColliderList(new Circle(6f), new Hitbox(16f, 4f, -8f, -3f));
            } else
                Collider = new Circle(6);

            base.Awake(scene);
        }
        public override void Update() {
            hasBeenAdded = false;
            base.Update();
        }
        /// <summary>
        /// Tests the 8x8 cell whose top-left is position, truncated to int; only SolidTiles and
        /// DemoMapBlock count.
        /// </summary>
        private bool SolidCheck(Vector2 position) {
            Rectangle rectangle = new Rectangle((int)position.X, (int)position.Y, 8, 8);
            foreach (Solid solid in Scene.CollideAll<Solid>(rectangle)) {
                if (solid is SolidTiles || solid is DemoMapBlock) {
                    return true;
                }
            }
            return false;
        }

        public void Destroy() {
            Audio.Play("event:/game/06_reflection/fall_spike_smash", Position);
            Audio.Play("event:/game/06_reflection/fall_spike_smash", Position);
            Audio.Play("event:/game/06_reflection/fall_spike_smash", Position);
            CrystalDebris.Burst(Position, Color.White, false, 8);
            RemoveSelf();
        }

        private void OnCollide(Player player) {
            FieldInfo hurtboxField = typeof(Player).GetField("hurtbox", BindingFlags.Instance | BindingFlags.NonPublic);
            Hitbox hurtbox = hurtboxField.GetValue(player) as Hitbox;
            // A 4 px tall hurtbox is tested 1 px below and then 1 px above its start; if either
            // shifted box misses, the player is spared. The original position is restored on every
            // path.
            if (hurtbox != null && hurtbox.Height == 4f) {
                Vector2 position = hurtbox.Position;
                hurtbox.Position.Y++;
                if (!Collider.Collide(hurtbox)) {
                    hurtbox.Position = position;
                    return;
                }
                hurtbox.Position.Y -= 2f;
                if (!Collider.Collide(hurtbox)) {
                    hurtbox.Position = position;
                    return;
                }
                hurtbox.Position = position;
            }
            // Negative Y speed means moving up, which passes through spikeLike spikes.
            if (player.Speed.Y < 0f && spikeLike)
                return;
            player.Die(Calc.SafeNormalize(player.Center - Center), false, true);
        }

        /// <summary>
        /// An unheld, non-slow-falling item shatters the spike above sqrt(350), about 18.7 px/s:
        /// (20,0) gives 400 and shatters, (15,10) gives 325 and does not. Otherwise it reacts as to
        /// a spinner.
        /// </summary>
        private void OnHoldable(Holdable holding) {
            if (holding.Holder == null && !holding.SlowFall) {
                if (holding.SpeedGetter().LengthSquared() > 350f) {
                    Destroy();
                    return;
                }
            }
            holding.HitSpinner(this);
        }
        /// <summary>
        /// RemovePoint matches exact positions; both collider shapes have bounds centred on
        /// Position, so Center equals the point added in Awake.
        /// </summary>
        public override void Removed(Scene scene) {
            base.Removed(scene);
            renderInstance.RemovePoint(Center);
        }
        /// <summary>
        /// Node of the ice web; AddPoint and RemovePoint keep Connections symmetric.
        /// </summary>
        private class RenderPoint {
            public Vector2 Position;
            public bool Spiky = true;
            public List<RenderPoint> Connections = new List<RenderPoint>();
            public RenderPoint(Vector2 pos) {
                Position = pos;
            }
        }
        private class Renderer : Entity {
            public List<RenderPoint> points = new List<RenderPoint>();
            private VertexPositionColor[] visualPoints;
            /// <summary>
            /// Original vertex colours, needed because each Render paints visualPoints black for
            /// the outline.
            /// </summary>
            private Color[] visualColor;
            private static float depth;
            private bool dirty = true;
            public Renderer() { }
            /// <summary>
            /// Duplicates are ignored. New points link both ways to points strictly closer than 24
            /// px: on an 8 px grid, 8 and 16 px neighbours and diagonals of about 22.6 px connect,
            /// 24 px does not.
            /// </summary>
            public void AddPoint(Vector2 point, bool spiky) {
                foreach (var renderPoint in points) {
                    if (renderPoint.Position == point)
                        return;
                }
                RenderPoint p = new RenderPoint(point) {
                    Spiky = spiky
                };
                foreach (var renderPoint in points) {
                    if (Vector2.DistanceSquared(point, renderPoint.Position) < 24f * 24f) {
                        p.Connections.Add(renderPoint);
                        renderPoint.Connections.Add(p);
                    }
                }
                dirty = true;
                points.Add(p);
            }
            /// <summary>
            /// With several matches the last is removed, after every other point drops its link to
            /// it.
            /// </summary>
            public void RemovePoint(Vector2 point) {
                RenderPoint p = null;
                foreach (var renderPoint in points) {
                    if (renderPoint.Position == point)
                        p = renderPoint;
                }
                if (p == null)
                    return;
                foreach (var renderPoint in points) {
                    if (renderPoint.Connections.Contains(p))
                        renderPoint.Connections.Remove(p);
                }
                dirty = true;
                points.Remove(p);
            }

            private void AddLine(List<VertexPositionColor> list, Vector3 start, Vector3 end, Color color, float thickness = 1f) {
                AddLine(list, start, end, color, color, thickness, thickness);
            }

            /// <summary>
            /// Emits two triangles. The normal is (start - end) turned a quarter, (x,y) to (y,-x),
            /// with depth as Z, then normalised; start (0,0), end (10,0) gives (0,1,0) when depth
            /// is 0, and thickness 2 offsets each end by 1. normalEnd is scaled from the unit
            /// normal before normal itself is. A zero thickness drops one triangle, leaving a taper
            /// to a point.
            /// </summary>
            private void AddLine(List<VertexPositionColor> list, Vector3 start, Vector3 end, Color colorStart, Color colorEnd, float thicknessStart, float thicknessEnd) {
                Vector3 normal = start - end;
                normal.Z = normal.X;
                normal.X = normal.Y;
                normal.Y = -normal.Z;
                normal.Z = depth;
                normal = Calc.SafeNormalize(normal);

                Vector3 normalEnd = normal * thicknessEnd / 2f;
                normal *= thicknessStart / 2f;
                normalEnd.Z = 0f;

                if (thicknessStart != 0f) {
                    list.Add(new VertexPositionColor(start + normal, colorStart));
                    list.Add(new VertexPositionColor(start - normal, colorStart));
                    list.Add(new VertexPositionColor(end - normalEnd, colorEnd));
                }
                if (thicknessEnd != 0f) {
                    list.Add(new VertexPositionColor(start + normal, colorStart));
                    list.Add(new VertexPositionColor(end + normalEnd, colorEnd));
                    list.Add(new VertexPositionColor(end - normalEnd, colorEnd));
                }
            }
            private void AddLine(List<VertexPositionColor> list, Vector3 start, Vector3 end, Color colorStart, Color colorEnd, float thickness = 1f) {
                AddLine(list, start, end, colorStart, colorEnd, thickness, thickness);
            }
            public override void Update() {
                base.Update();
            }
            public override void Render() {
                base.Render();
                // Every random draw below is seeded from positions, so each rebuild produces the
                // same mesh.
                if (dirty) {
                    Color colorIce = Color.White;
                    Color colorMain = Calc.HexToColor("c0d8e5");
                    Color colorGlow = Calc.HexToColor("c0d8e5");
                    Color colorExtra = Calc.HexToColor("c0d8e5");
                    List<VertexPositionColor> list = new List<VertexPositionColor>();
                    foreach (var point in points) {
                        Vector3 start = new Vector3(point.Position, 0f);
                        foreach (var connection in point.Connections) {

                            // Each link is drawn from both its points to the midpoint.
                            Vector3 end = new Vector3((point.Position + connection.Position) / 2f, 0f);

                            // Seeding from the midpoint gives both halves of a link the same
                            // draws.
                            Calc.PushRandom((int)(end.X * end.Y * 502f));
                            int randomUnused = Calc.Random.Next();
                            randomUnused = Calc.Random.Next();

                            // Base line
                            bool longStraight = Vector2.DistanceSquared(point.Position, connection.Position) > 256f && 
                                (point.Position.X == connection.Position.X || point.Position.Y == connection.Position.Y);
                            // Links longer than 16 px sharing an X or Y get 1 px lines and fewer,
                            // half-length pips.
                            AddLine(list, start, end, colorGlow, colorExtra, longStraight ? 1 : 2, longStraight ? 1 : 2);

                            // Pips
                            float gap = longStraight ? 1f / 3f : 1f / 6f;
                            // Pips point across the link. Gap 1/6 places four, near 0.27, 0.43,
                            // 0.60 and 0.77 of the whole link; gap 1/3 places two, near 0.43 and
                            // 0.77. Each is jittered by up to ±gap.
                            float direction = Calc.Angle(point.Position - connection.Position) + (float)Math.PI / 2f;
                            end = new Vector3(connection.Position, 0f);
                            for (float along = gap + 0.1f; along < 0.8f; along += gap) {
                                Vector3 pos = Vector3.Lerp(start, end, along + (Calc.NextFloat(Calc.Random, gap * 2f) - gap));
                                // Angle jitter up to ±π/8; length 8 with a 10% chance on spiky
                                // points, else 3 to 9.
                                Vector3 extra = new Vector3(Calc.AngleToVector(direction + (Calc.NextFloat(Calc.Random, (float)Math.PI) - (float)Math.PI / 2f) / 4f, 
                                    (point.Spiky && Calc.Chance(Calc.Random, 0.1f) ? 8f : Calc.NextFloat(Calc.Random, 6f) + 3f)), 0f);
                                if (longStraight)
                                    extra *= 0.5f;
                                extra += pos;
                                AddLine(list, pos, extra + Vector3.UnitZ * 0.01f, colorExtra, colorIce, longStraight ? 1 : 2, 0.5f);
                            }
                            Calc.PopRandom();
                        }
                        Calc.PushRandom((int)(point.Position.X * point.Position.Y * 502f));
                        int randomUnused1 = Calc.Random.Next();
                        randomUnused1 = Calc.Random.Next();
                        // Steps by 2π/3; the 0.03 tolerance also admits about 2π, giving four
                        // spokes, the last sharing the first's base direction with its own jitter
                        // of up to ±π/9.
                        for (float spokeAngle = 0f; spokeAngle < (float)Math.PI * 2f + 0.03f; spokeAngle += (float)Math.PI / 1.5f) {
                            Vector3 end = start + new Vector3(Calc.AngleToVector(spokeAngle + (Calc.NextFloat(Calc.Random, (float)Math.PI / 1.5f) - (float)Math.PI / 3f) / 3f, 
                                Calc.Chance(Calc.Random, 0.1f) ? 2.1f : Calc.Range(Calc.Random, 1, point.Spiky ? 2 : 1)), 0f);

                            AddLine(list, start + Vector3.UnitZ * 0.03f, end + Vector3.UnitZ * 0.02f, colorExtra, colorMain);

                            // Three branches at -π/4, 0 and π/4 off the spoke, jittered up to
                            // ±π/24.
                            for (float branchAngle = -(float)Math.PI / 4f; branchAngle <= (float)Math.PI / 4f + 0.03f; branchAngle += (float)Math.PI / 4f) {
                                Vector3 end2 = end + new Vector3(Calc.AngleToVector(spokeAngle + branchAngle + (Calc.NextFloat(Calc.Random, (float)Math.PI / 4f) -  (float)Math.PI / 8f) / 3f, 
                                    (point.Spiky ? Calc.Range(Calc.Random, 6, 8) : 4)), 0f);
                                AddLine(list, end + Vector3.UnitZ * 0.02f, end2 + Vector3.UnitZ * 0.01f, colorMain, colorIce, 2f, 0.5f);
                            }
                        }
                        Calc.PopRandom();
                    }
                    visualPoints = list.ToArray();
                    visualColor = new Color[list.Count];
                    for (int i = 0; i < visualPoints.Length; i++) {
                        visualColor[i] = list[i].Color;
                    }
                    dirty = false;
                }
                // The sprite batch is ended around the raw vertex draws and restarted after.
                GameplayRenderer.End();
                for (int i = 0; i < visualPoints.Length; i++) {
                    // Black copies shifted 1 px in four directions form an outline under the
                    // coloured mesh.
                    visualPoints[i].Color = Color.Black;
                }
                GFX.DrawVertices(SceneAs<Level>().Camera.Matrix * Matrix.CreateTranslation(1f, 0f, 0f), visualPoints, visualPoints.Length, null, null);
                GFX.DrawVertices(SceneAs<Level>().Camera.Matrix * Matrix.CreateTranslation(-1f, 0f, 0f), visualPoints, visualPoints.Length, null, null);
                GFX.DrawVertices(SceneAs<Level>().Camera.Matrix * Matrix.CreateTranslation(0f, 1f, 0f), visualPoints, visualPoints.Length, null, null);
                GFX.DrawVertices(SceneAs<Level>().Camera.Matrix * Matrix.CreateTranslation(0f, -1f, 0f), visualPoints, visualPoints.Length, null, null);
                for (int i = 0; i < visualPoints.Length; i++) {
                    visualPoints[i].Color = visualColor[i];
                }
                GFX.DrawVertices(SceneAs<Level>().Camera.Matrix * Matrix.CreateTranslation(0f, 0f, 0.0001f), visualPoints, visualPoints.Length, null, null);
                GameplayRenderer.Begin();
            }

        }
    }
}
