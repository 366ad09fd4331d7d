using Monocle;
using Celeste;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CelesteDemoHelp {
    [Pooled]
    class DemoDebris : Actor {

        private float rotatespeed;
        private float age;
        private List<Vector3> positions;
        private Image image;
        private Vector2 speed;
        private Collision collideH;
        private Collision collideV;
        private int rotateSign;

        public DemoDebris() : base(Vector2.Zero) {
            base.Collider = (Collider)new Hitbox(4f, 4f, -2f, -2f);
            base.Tag = (int)Tags.Persistent;
            base.Depth = 2000;
            this.Add((Component)(this.image = new Image((MTexture)null)));
            this.collideH = new Collision(this.OnCollideH);
            this.collideV = new Collision(this.OnCollideV);
            this.positions = new List<Vector3>(128);
        }

        public DemoDebris Init(Vector2 pos) {
            this.Position = pos;
            this.speed = Vector2.Zero;
            this.rotateSign = Calc.Choose<int>(Calc.Random, 1, -1);
            this.image.Texture = GFX.Game["debris/bliz"];
            this.image.CenterOrigin();
            this.image.Color = Color.White;
            this.image.Rotation = Calc.NextAngle(Calc.Random);
            this.image.Scale.X = Calc.Range(Calc.Random, 0.5f, 1f);
            this.image.Scale.Y = Calc.Range(Calc.Random, 0.5f, 1f);
            this.image.FlipX = Calc.Chance(Calc.Random, 0.5f);
            this.image.FlipY = Calc.Chance(Calc.Random, 0.5f);
            this.age = 0.0f;
            this.positions.Clear();
            string custom;
            if (GFX.FGAutotiler.TryGetCustomDebris(out custom, '3')) {
                List<MTexture> atlasSubtextures = GFX.Game.GetAtlasSubtextures("debris/" + custom);
                this.image.Texture = Calc.Choose<MTexture>(Calc.Random, atlasSubtextures);
            }
            return this;
        }

        public DemoDebris BlastFrom(Vector2 from) {
            var str = Calc.Range(Calc.Random, 30, 40);
            this.speed = Calc.SafeNormalize(this.Position - from, str);
            this.speed = Calc.Rotate(this.speed, Calc.Range(Calc.Random, -0.5f, 0.5f));
            this.speed.Y *= 1.5f;
            this.rotatespeed = Calc.Range(Calc.Random, -30f, 30f);
            return this;
        }

        private void OnCollideH(CollisionData data) {
            this.speed.X *= -0.8f;
        }

        private void OnCollideV(CollisionData data) {
            this.speed.Y *= -0.6f;
            if ((double)this.speed.Y >= 0.0 || (double)this.speed.Y <= -50.0)
                return;
            this.speed.Y = 0.0f;
        }

        public override void Update() {
            base.Update();
            this.age += Engine.DeltaTime;
            var mult = Math.Abs(age - 1.5f) / 1.5f;
            mult = Calc.Clamp(mult * 0.9f - 0.25f, 0.005f, 1f);
            mult *= Engine.DeltaTime;
            if (this.age <= 1.53f) {
                this.image.Rotation += rotatespeed * mult;
                this.MoveH(this.speed.X * mult * 4, this.collideH, (Solid)null);
                this.MoveV(this.speed.Y * mult * 4, this.collideV, (Solid)null);
                this.positions.Add(new Vector3(this.Position, speed.X));
                bool flag = this.OnGround(1);
                this.speed.X = Calc.Approach(this.speed.X, 0.0f, (flag ? 50f : 20f) * mult);
                if (!flag)
                    this.speed.Y = Calc.Approach(this.speed.Y, 100f, 400f * mult);
            }
            else {
                if (this.positions.Count > 0) {
                    int index = this.positions.Count - 1;
                    this.image.Rotation -= rotatespeed * mult;
                    this.Position = new Vector2(this.positions[index].X, this.positions[index].Y);
                    this.positions.RemoveAt(index);
                }
                else if ((double)this.age > 3.0)
                    this.RemoveSelf();
            }
        }
    }
}
