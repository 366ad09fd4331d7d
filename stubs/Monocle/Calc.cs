/*
 * Stand-in for the host engine's math and random helpers that the mod calls.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Monocle
{
    public static class Calc
    {
        public static Random Random = new Random();
        private static readonly Stack<Random> randomStack = new Stack<Random>();

        public static void PushRandom(int seed)
        {
            randomStack.Push(Random);
            Random = new Random(seed);
        }

        public static void PopRandom()
        {
            Random = randomStack.Pop();
        }

        public static float ClampedMap(float val, float min, float max, float newMin = 0f, float newMax = 1f)
        {
            return MathHelper.Clamp((val - min) / (max - min), 0f, 1f) * (newMax - newMin) + newMin;
        }

        public static float Clamp(float value, float min, float max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        public static float Approach(float val, float target, float maxMove)
        {
            return val > target ? Math.Max(val - maxMove, target) : Math.Min(val + maxMove, target);
        }

        public static float Snap(float value, float increment)
        {
            return (float)Math.Round(value / increment) * increment;
        }

        public static float Range(this Random random, float min, float max)
        {
            return min + random.NextFloat(max - min);
        }

        public static int Range(this Random random, int min, int max)
        {
            return min + random.Next(max - min);
        }

        public static Vector2 Range(this Random random, Vector2 min, Vector2 max)
        {
            return min + new Vector2(random.NextFloat(max.X - min.X), random.NextFloat(max.Y - min.Y));
        }

        public static bool Chance(this Random random, float chance)
        {
            return random.NextFloat() < chance;
        }

        public static T Choose<T>(this Random random, params T[] choices)
        {
            return choices[random.Next(choices.Length)];
        }

        public static T Choose<T>(this Random random, List<T> choices)
        {
            return choices[random.Next(choices.Count)];
        }

        public static float NextFloat(this Random random)
        {
            return (float)random.NextDouble();
        }

        public static float NextFloat(this Random random, float max)
        {
            return random.NextFloat() * max;
        }

        public static float NextAngle(this Random random)
        {
            return random.NextFloat() * MathHelper.TwoPi;
        }

        public static Vector2 SafeNormalize(this Vector2 vec)
        {
            return SafeNormalize(vec, 1f);
        }

        public static Vector2 SafeNormalize(this Vector2 vec, float length)
        {
            return vec == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(vec) * length;
        }

        public static Vector3 SafeNormalize(this Vector3 vec)
        {
            return vec == Vector3.Zero ? Vector3.Zero : Vector3.Normalize(vec);
        }

        public static Vector2 Rotate(this Vector2 vec, float angleRadians)
        {
            return AngleToVector(vec.Angle() + angleRadians, vec.Length());
        }

        public static float Angle(this Vector2 vector)
        {
            return (float)Math.Atan2(vector.Y, vector.X);
        }

        public static Vector2 AngleToVector(float angleRadians, float length)
        {
            return new Vector2((float)Math.Cos(angleRadians) * length, (float)Math.Sin(angleRadians) * length);
        }

        public static Color HexToColor(string hex)
        {
            int value = int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber);
            return new Color((value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
        }
    }
}
