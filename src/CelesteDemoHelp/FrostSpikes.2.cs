using System;
using System.Collections.Generic;
using System.Reflection;
using Celeste;
using Monocle;
using TAS;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CelesteDemoHelp
{
	[Tracked(false)]
	public class FrostSpikes : Entity
	{
		private static Renderer renderInstance;

		private static bool hasBeenAdded;

		private bool spikeLike;

		public FrostSpikes(Vector2 position)
			: base(position)
		{
			Add(new PlayerCollider(OnCollide));
			Add(new HoldableCollider(OnHoldable));
			Add(new LedgeBlocker());
			Visible = false;
		}

		public override void Added(Scene scene)
		{
			if (!hasBeenAdded)
			{
				hasBeenAdded = true;
				scene.Add((Entity)(renderInstance = new Renderer()));
			}

			base.Added(scene);
		}

		public override void Awake(Scene scene)
		{
			renderInstance.AddPoint(Center, !SolidCheck(new Vector2(X + 0f, Y + 0f)) || !SolidCheck(new Vector2(X - 8f, Y + 0f)) || !SolidCheck(new Vector2(X + 0f, Y - 8f)) || !SolidCheck(new Vector2(X - 8f, Y - 8f)));
			bool flag = false;
			spikeLike = false;

			if (!SolidCheck(new Vector2(X - 0f, Y - 8f)))
			{
				if (SolidCheck(new Vector2(X - 0f, Y - 0f)))
				{
					spikeLike = true;
				}
				if (SolidCheck(new Vector2(X - 0f, Y - 0f)) || SolidCheck(new Vector2(X - 0f, Y + 8f)))
				{
					flag = true;
				}
			}
			if (!SolidCheck(new Vector2(X - 8f, Y - 8f)))
			{
				if (SolidCheck(new Vector2(X - 8f, Y - 0f)))
				{
					spikeLike = true;
				}
				if (SolidCheck(new Vector2(X - 8f, Y - 0f)) || SolidCheck(new Vector2(X - 8f, Y + 8f)))
				{
					flag = true;
				}
			}
			if (SolidCheck(new Vector2(X - 0f, Y - 8f)) && SolidCheck(new Vector2(X - 8f, Y - 8f)) && SceneAs<Level>().CollideCheck<DemoMapBlock>(Position + Vector2.UnitY * 16f))
			{
				flag = true;
				spikeLike = true;
			}
			if (flag)
			{
				Collider = new ColliderList((Collider)new Circle(6f), (Collider)new Hitbox(16f, 4f, -8f, -3f));
			}
			else
			{
				Collider = (Collider)new Circle(6f);
			}

			base.Awake(scene);
		}

		public override void Update()
		{
			hasBeenAdded = false;
			base.Update();
		}

		private bool SolidCheck(Vector2 position)
		{
			Rectangle val = new Rectangle((int)position.X, (int)position.Y, 8, 8);
			foreach (Solid item in Scene.CollideAll<Solid>(val))
			{
				if (item is SolidTiles || item is DemoMapBlock)
				{
					return true;
				}
			}

			return false;
		}

		public void Destroy()
		{
			Audio.Play("event:/game/06_reflection/fall_spike_smash", Position);
			Audio.Play("event:/game/06_reflection/fall_spike_smash", Position);
			Audio.Play("event:/game/06_reflection/fall_spike_smash", Position);
			CrystalDebris.Burst(Position, Color.White, false, 8);
			RemoveSelf();
		}

		private void OnCollide(Player player)
		{
			FieldInfo hurtboxField = typeof(Player).GetField("hurtbox", BindingFlags.NonPublic | BindingFlags.Instance);
			Hitbox hurtbox = hurtboxField.GetValue(player) as Hitbox;
			if (hurtbox != null && hurtbox.Height == 4f)
			{
				Vector2 position = hurtbox.Position;
				hurtbox.Position.Y += 1f;
				if (!Collider.Collide(hurtbox))
				{
					hurtbox.Position = position;
					return;
				}

				hurtbox.Position.Y -= 2f;
				if (!Collider.Collide(hurtbox))
				{
					hurtbox.Position = position;
					return;
				}
				hurtbox.Position = position;
			}

			if (player.Speed.Y < 0f && spikeLike)
			{
				return;
			}

			player.Die((player.Center - Center).SafeNormalize());
		}

		private void OnHoldable(Holdable holding)
		{
			if (holding.Holder == null && !holding.SlowFall && holding.SpeedGetter().LengthSquared() > 350f)
			{
				Destroy();
			}
			else
			{
				holding.HitSpinner(this);
			}
		}

		public override void Removed(Scene scene)
		{
			base.Removed(scene);
			renderInstance.RemovePoint(Center);
		}

		private class RenderPoint
		{
			public Vector2 Position;

			public bool Spiky = true;

			public List<RenderPoint> Connections = new List<RenderPoint>();

			public RenderPoint(Vector2 pos)
			{
				Position = pos;
			}
		}

		private class Renderer : Entity
		{
			private VertexPositionColor[] visualPoints;

			private Color[] visualColor;

			private bool dirty = true;

			private static float depth;

			public List<RenderPoint> points = new List<RenderPoint>();

			public void AddPoint(Vector2 point, bool spiky)
			{
				foreach (RenderPoint point2 in points)
				{
					if (point2.Position == point)
					{
						return;
					}
				}

				RenderPoint renderPoint = new RenderPoint(point)
				{
					Spiky = spiky
				};
				for (int i = 0; i < points.Count; i++)
				{
					if (Vector2.DistanceSquared(point, points[i].Position) < 576f)
					{
						renderPoint.Connections.Add(points[i]);
						points[i].Connections.Add(renderPoint);
					}
				}
				dirty = true;
				points.Add(renderPoint);
			}

			public void RemovePoint(Vector2 point)
			{
				RenderPoint renderPoint = null;
				foreach (RenderPoint point2 in points)
				{
					if (point2.Position == point)
					{
						renderPoint = point2;
					}
				}
				if (renderPoint == null)
				{
					return;
				}

				foreach (RenderPoint point3 in points)
				{
					if (point3.Connections.Contains(renderPoint))
					{
						point3.Connections.Remove(renderPoint);
					}
				}
				dirty = true;
				points.Remove(renderPoint);
			}

			private void AddLine(List<VertexPositionColor> list, Vector3 start, Vector3 end, Color color, float thickness = 1f)
			{
				AddLine(list, start, end, color, color, thickness, thickness);
			}

			private void AddLine(List<VertexPositionColor> list, Vector3 start, Vector3 end, Color colorStart, Color colorEnd, float thicknessStart, float thicknessEnd)
			{
				Vector3 vector = start - end;
				vector.Z = vector.X;
				vector.X = vector.Y;
				vector.Y = (0f - vector.Z);
				vector.Z = depth;
				vector = vector.SafeNormalize();
				Vector3 val = vector * thicknessEnd / 2f;
				vector *= thicknessStart / 2f;
				val.Z = 0f;
				if (thicknessStart != 0f)
				{
					list.Add(new VertexPositionColor(start + vector, colorStart));
					list.Add(new VertexPositionColor(start - vector, colorStart));
					list.Add(new VertexPositionColor(end - val, colorEnd));
				}
				if (thicknessEnd != 0f)
				{
					list.Add(new VertexPositionColor(start + vector, colorStart));
					list.Add(new VertexPositionColor(end + val, colorEnd));
					list.Add(new VertexPositionColor(end - val, colorEnd));
				}
			}

			private void AddLine(List<VertexPositionColor> list, Vector3 start, Vector3 end, Color colorStart, Color colorEnd, float thickness = 1f)
			{
				AddLine(list, start, end, colorStart, colorEnd, thickness, thickness);
			}

			public override void Update()
			{
				base.Update();
			}

			public override void Render()
			{
				base.Render();
				if (dirty)
				{
					Color color = Color.White;
					Color color2 = Calc.HexToColor("c0d8e5");
					Color color3 = Calc.HexToColor("c0d8e5");
					Color color4 = Calc.HexToColor("c0d8e5");
					List<VertexPositionColor> list = new List<VertexPositionColor>();
					foreach (RenderPoint point in points)
					{
						Vector3 val = new Vector3(point.Position, 0f);
						foreach (RenderPoint connection in point.Connections)
						{
							Vector3 val2 = new Vector3((point.Position + connection.Position) / 2f, 0f);
							Calc.PushRandom((int)(val2.X * val2.Y * 502f));
							Calc.Random.Next();
							Calc.Random.Next();
							bool flag = Vector2.DistanceSquared(point.Position, connection.Position) > 256f && (point.Position.X == connection.Position.X || point.Position.Y == connection.Position.Y);
							AddLine(list, val, val2, color3, color4, flag ? 1 : 2, (float)(flag ? 1 : 2));
							float num = (flag ? 1f / 3f : 1f / 6f);
							float num2 = Calc.Angle(point.Position - connection.Position) + (float)Math.PI / 2f;
							val2 = new Vector3(connection.Position, 0f);
							for (float num3 = num + 0.1f; num3 < 0.8f; num3 += num)
							{
								Vector3 val3 = Vector3.Lerp(val, val2, num3 + (Calc.NextFloat(Calc.Random, num * 2f) - num));
								Vector3 val4 = new Vector3(Calc.AngleToVector(num2 + (Calc.NextFloat(Calc.Random, (float)Math.PI) - (float)Math.PI / 2f) / 4f, (!point.Spiky || !Calc.Chance(Calc.Random, 0.1f)) ? (Calc.NextFloat(Calc.Random, 6f) + 3f) : 8f), 0f);
								if (flag)
								{
									val4 *= 0.5f;
								}
								val4 += val3;
								AddLine(list, val3, val4 + Vector3.UnitZ * 0.01f, color3, color, (float)(flag ? 1 : 2), 0.5f);
							}
							Calc.PopRandom();
						}
						Calc.PushRandom((int)(point.Position.X * point.Position.Y * 502f));
						Calc.Random.Next();
						Calc.Random.Next();
						for (float num4 = 0f; num4 < 6.3131857f; num4 += (float)Math.PI * 2f / 3f)
						{
							Vector3 val5 = val + new Vector3(Calc.AngleToVector(num4 + (Calc.NextFloat(Calc.Random, (float)Math.PI * 2f / 3f) - (float)Math.PI / 3f) / 3f, Calc.Chance(Calc.Random, 0.1f) ? 2.1f : ((float)Calc.Range(Calc.Random, 1, point.Spiky ? 2 : 1))), 0f);
							AddLine(list, val + Vector3.UnitZ * 0.03f, val5 + Vector3.UnitZ * 0.02f, color3, color2, 1f, 1f);
							for (float num5 = (float)Math.PI / -4f; num5 <= 0.8153982f; num5 += (float)Math.PI / 4f)
							{
								Vector3 val6 = val5 + new Vector3(Calc.AngleToVector(num4 + num5 + (Calc.NextFloat(Calc.Random, (float)Math.PI / 4f) - (float)Math.PI / 8f) / 3f, (float)(point.Spiky ? Calc.Range(Calc.Random, 6, 8) : 4)), 0f);
								AddLine(list, val5 + Vector3.UnitZ * 0.02f, val6 + Vector3.UnitZ * 0.01f, color2, color, 2f, 0.5f);
							}
						}
						Calc.PopRandom();
					}
					visualPoints = list.ToArray();
					visualColor = new Color[list.Count];
					for (int num6 = 0; num6 < visualPoints.Length; num6++)
					{
						visualColor[num6] = list[num6].Color;
					}
					dirty = false;
				}
				GameplayRenderer.End();
				for (int num7 = 0; num7 < visualPoints.Length; num7++)
				{
					visualPoints[num7].Color = Color.Black;
				}
				GFX.DrawVertices(base.SceneAs<Level>().Camera.Matrix * Matrix.CreateTranslation(1f, 0f, 0f), visualPoints, visualPoints.Length, null);
				GFX.DrawVertices(base.SceneAs<Level>().Camera.Matrix * Matrix.CreateTranslation(-1f, 0f, 0f), visualPoints, visualPoints.Length, null);
				GFX.DrawVertices(base.SceneAs<Level>().Camera.Matrix * Matrix.CreateTranslation(0f, 1f, 0f), visualPoints, visualPoints.Length, null);
				GFX.DrawVertices(base.SceneAs<Level>().Camera.Matrix * Matrix.CreateTranslation(0f, -1f, 0f), visualPoints, visualPoints.Length, null);
				for (int num8 = 0; num8 < visualPoints.Length; num8++)
				{
					visualPoints[num8].Color = visualColor[num8];
				}
				GFX.DrawVertices(base.SceneAs<Level>().Camera.Matrix * Matrix.CreateTranslation(0f, 0f, 0.0001f), visualPoints, visualPoints.Length, null);
				GameplayRenderer.Begin();
			}
		}
	}
}
