/*
 * Pooled debris piece that flies out from a broken block, records its path, then replays that path
 * backwards and removes itself. Init must be called on each reuse to reset state, then BlastFrom
 * sets the launch speed. Update runs three phases by age: flight up to 1.53 s, rewind until the
 * path list is empty, and removal after 3 s.
 */
using Celeste;
using Monocle;
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace CelesteDemoHelp
{
    [Pooled]
    class DemoDebris : Actor
    {
        private float rotatespeed;
        private float age;

        
        //X will hold speed
        private List<Vector3> positions;

        private Image image;
        private Vector2 speed;
        private Collision collideH;
        private Collision collideV;

        private int rotateSign;

        public DemoDebris() : base(Vector2.Zero)
        {
            Collider = new Hitbox(4, 4, -2, -2);
            // Persistent so the piece is not removed between scenes and can finish its rewind.
            Tag = Tags.Persistent;
            Depth = 2000;
            Add(image = new Image(null));
            collideH = new Collision(OnCollideH);
            collideV = new Collision(OnCollideV);

            positions = new List<Vector3>(128);
        }

        /// <summary>
        /// Resets every per-use field, since pooled instances keep values from their last use. The
        /// default texture is replaced by a random custom debris frame when the foreground tileset
        /// '3' defines one.
        /// </summary>
        public DemoDebris Init(Vector2 pos)
        {
            Position = pos;
            speed = Vector2.Zero;
            rotateSign = Calc.Choose(Calc.Random, 1, -1);

            image.Texture = GFX.Game["debris/bliz"];
            image.CenterOrigin();
            image.Color = Color.White;
            image.Rotation = Calc.NextAngle(Calc.Random);
            image.Scale.X = Calc.Range(Calc.Random, 0.5f, 1f);
            image.Scale.Y = Calc.Range(Calc.Random, 0.5f, 1f);
            image.FlipX = Calc.Chance(Calc.Random, 0.5f);
            image.FlipY = Calc.Chance(Calc.Random, 0.5f);
            age = 0.0f;

            positions.Clear();

            string overlayDebris;
            if (GFX.FGAutotiler.TryGetCustomDebris(out overlayDebris, '3'))
            {
                List<MTexture> customdebris = GFX.Game.GetAtlasSubtextures("debris/" + overlayDebris);
                image.Texture = Calc.Choose(Calc.Random, customdebris);
            }

            return this;
        }

        /// <summary>
        /// Aims away from the given point at 30 to 40 units, turns up to 0.5 rad either way, and
        /// makes the vertical part 1.5 times stronger.
        /// </summary>
        public DemoDebris BlastFrom(Vector2 from)
        {
            float scale = Calc.Range(Calc.Random, 30, 40);
            speed = Calc.SafeNormalize(Position-from, scale);
            speed = Calc.Rotate(speed, Calc.Range(Calc.Random, -0.5f, 0.5f));
            speed.Y *= 1.5f;
            rotatespeed = Calc.Range(Calc.Random, -30, 30);

            return this;
        }

        private void OnCollideH(CollisionData data)
        {
            speed.X *= -0.8f;
        }

        private void OnCollideV(CollisionData data)
        {
            // Bounces at 60 percent; upward rebounds slower than 50 are zeroed so the piece
            // settles, so landing at 70 stops while landing at 100 rebounds at -60.
            speed.Y *= -0.6f;

            if (speed.Y < 0.0f && speed.Y > -50.0f)
            {
                speed.Y = 0.0f;
            }
        }

        public override void Update()
        {
            base.Update();
            age += Engine.DeltaTime;

            // Time factor is 1 at age 0, 0 at 1.5 and 1 again at 3. After the 0.9 scale and 0.25
            // offset it is 0.65 at age 0, 0.2 at 0.75, and the 0.005 floor from about 1.08 on.
            float calcFactor = Math.Abs(age-1.5f)/1.5f;

            calcFactor = Calc.Clamp(calcFactor * 0.9f - 0.25f, 0.005f, 1);
            calcFactor *= Engine.DeltaTime;


            if(age <= 1.53f)
            {
                image.Rotation += rotatespeed * calcFactor;
                MoveH(speed.X * calcFactor * 4, collideH);
                MoveV(speed.Y * calcFactor * 4, collideV);
                positions.Add(new Vector3(Position, speed.X));

                bool onGround = OnGround();
                speed.X = Calc.Approach(speed.X, 0f, (onGround ? 50f : 20f) * calcFactor);
                if (!onGround)
                {
                    speed.Y = Calc.Approach(speed.Y, 100f, 400f * calcFactor);
                }
            } else if(positions.Count > 0)
            {
                // Rewind replays one recorded frame per update, in reverse order, turning the
                // image back the other way.
                int index = positions.Count-1;

                image.Rotation -= rotatespeed * calcFactor;

                Position = new Vector2(positions[index].X, positions[index].Y);

                positions.RemoveAt(index);
            } else if(age > 3f)
            {
                RemoveSelf();
            }
        }
    }
}
