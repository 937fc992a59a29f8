/*
 * Wraps System.Math for float as extension methods, then builds angle helpers on them: degree and
 * radian conversion, wrapping a value into [0, width), the heading from one 2D point to another,
 * and a test of whether a heading points at a target within a tolerance. It also picks uniform
 * random points in a flat disc and derives an orientation matrix or Euler angles from a forward
 * vector. Two area shapes share one interface, and each 3D check reuses the 2D check plus an
 * inclusive Z range from Start.Z to End.Z.
 */
using System;
using GTA.Math;

namespace SixStar.Helpers
{
    public static class Geometry
    {
        public static float PI => (float) Math.PI;

        public static float Cos(this float value)
        {
            return (float) Math.Cos(value);
        }

        public static float Sin(this float value)
        {
            return (float) Math.Sin(value);
        }

        public static float Tan(this float value)
        {
            return (float) Math.Tan(value);
        }

        public static float ACos(this float value)
        {
            return (float) Math.Acos(value);
        }

        public static float ASin(this float value)
        {
            return (float) Math.Asin(value);
        }

        public static float ATan(this float value)
        {
            return (float) Math.Atan(value);
        }

        public static float ATan2(this float value, float value2)
        {
            return (float) Math.Atan2(value, value2);
        }

        public static float Floor(this float value)
        {
            return (float) Math.Floor(value);
        }

        /// <summary>
        /// Math.Round uses banker's rounding by default, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public static int Round(this float value)
        {
            return (int) Math.Round(value);
        }

        public static float ToDeg(this float value)
        {
            return value * (180.0f / PI);
        }

        public static float ToRad(this float value)
        {
            return value * (PI / 180.0f);
        }

        public static float Normalize(this float value, float width = 360.0f)
        {
            // Flooring the quotient keeps negatives in range too: -30 becomes -30 - (-1 * 360) =
            // 330, and 725 becomes 725 - 720 = 5.
            return value - ((value / width).Floor() * width);
        }

        public static float GetAngleBetweenTwoPoints(Vector2 source, Vector2 target)
        {
            var dir = target - source;
            dir = dir.Normalized;

            return dir.ToHeading();
        }

        public static bool IsAnglePointLookingAtPoint(Vector3 position, Vector3 target, float direction, float angle)
        {
            // Both headings are wrapped into [0, 360) first, so their raw difference lies in [0,
            // 360).
            var deltaAngle = System.Math.Abs(GetAngleBetweenTwoPoints((Vector2)position, (Vector2)target).Normalize() - direction.Normalize());
            // Takes the shorter way round the circle: headings 350 and 10 differ by 340, which
            // becomes 20, and the check passes only when angle exceeds 20.
            deltaAngle = System.Math.Min(deltaAngle, 360.0f - deltaAngle);
            return deltaAngle < angle;
        }

        public static Vector3 RandomPointInsideCircle(this Vector3 center, float radius)
        {
            // The square root spreads points evenly by area; a plain uniform radius would crowd
            // them toward the center.
            var r = radius * System.Math.Sqrt(RandomNumber.GetDouble());
            var theta = RandomNumber.GetDouble() * 2 * System.Math.PI;
            // Only X and Y are offset, so every point lies in the horizontal plane of the center.
            return new Vector3(center.X + (float)(r * System.Math.Cos(theta)), center.Y + (float)(r * System.Math.Sin(theta)),
                center.Z);
        }

        public static Matrix MatrixFromDirection(Vector3 position, Vector3 forward)
        {
            forward = forward.Normalized;
            // A forward pointing straight up or down is parallel to RelativeTop, which makes this
            // cross product zero.
            var right = Vector3.Cross(forward, Vector3.RelativeTop).Normalized;
            var up = Vector3.Cross(right, forward);
            // Right, forward, up and position fill the first, second, third and fourth entries of
            // the first three rows.
            return new Matrix(new[] { right.X, forward.X, up.X, position.X, right.Y, forward.Y, up.Y, position.Y,
                right.Z, forward.Z, up.Z, position.Z, 0.0f, 0.0f, 0.0f, 0.0f });
        }

        public static Vector3 EulerFromDirection(Vector3 forward)
        {
            forward = forward.Normalized;
            var right = Vector3.Cross(forward, Vector3.RelativeTop);
            var right2 = right.Normalized;
            var up = Vector3.Cross(right2, forward);

            // X is pitch from the forward Z component, Y is roll from right and up, and Z is yaw;
            // a forward of (-1, 0, 0) gives yaw atan2(1, 0) = 90.
            return new Vector3
            {
                X = forward.Z.ASin().ToDeg(),
                Y = (-right2.Z).ATan2(up.Z).ToDeg(),
                Z = (-forward.X).ATan2(forward.Y).ToDeg()
            };
        }

        public interface IArea
        {
            bool IsPointInArea(Vector2 vPoint);

            bool IsPointInArea(Vector3 vPoint);
        }

        public class BoxArea : IArea
        {
            public Vector3 Start;

            public Vector3 End;

            public bool IsPointInArea(Vector2 vPoint)
            {
                // The box is axis-aligned and inclusive, and it needs Start at or below End on
                // each axis, or no point passes.
                return vPoint.X >= Start.X && vPoint.Y >= Start.Y && vPoint.X <= End.X && vPoint.Y <= End.Y;
            }

            public bool IsPointInArea(Vector3 vPoint)
            {
                return IsPointInArea((Vector2)vPoint) && vPoint.Z >= Start.Z && vPoint.Z <= End.Z;
            }
        }

        public class AngledArea : IArea
        {
            public Vector3 Start;

            public Vector3 End;

            public float Width;

            public bool IsPointInArea(Vector2 vPoint)
            {
                var angle = GTA.Math.Vector2.Angle((Vector2)Start, (Vector2)End) + PI / 2;
                angle.Normalize(PI * 2);
                var v1 = new Vector2((Width / 2) * Sin(angle) + (Start.X), (Width / 2) * -Cos(angle) + (Start.Y));
                var A = new Vector2(Start.X, Start.Y);
                var B = new Vector2(End.X, End.Y) - A;
                var C = A - v1;

                // The lengths are taken before B and C are normalized, so the later dot products
                // are distances that compare against them.
                var AB_mag = B.Length();
                var AC_mag = C.Length();

                B.Normalize();
                C.Normalize();

                var AP = new Vector2(vPoint.X - A.X, vPoint.Y - A.Y);

                var dot1 = GTA.Math.Vector2.Dot(AP, B);

                // dot1 is the distance of the point along Start to End; the second term is its
                // offset along C, which is accepted up to C's length.
                return dot1 >= 0 && dot1 <= AB_mag && Math.Abs(GTA.Math.Vector2.Dot(AP, C)) <= AC_mag;
            }

            public bool IsPointInArea(Vector3 vPoint)
            {
                return IsPointInArea((Vector2)vPoint) && vPoint.Z >= Start.Z && vPoint.Z <= End.Z;
            }
        }
    }
}
