// Stand-in for the script host's math types (GTA.Math): plain vectors with the members the parts call.
using System;

namespace GTA.Math;

public struct Vector3 : IEquatable<Vector3>
{
	public float X;
	public float Y;
	public float Z;

	public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

	public static Vector3 Zero => new Vector3(0, 0, 0);
	public static Vector3 WorldUp => new Vector3(0, 0, 1);
	public static Vector3 WorldNorth => new Vector3(0, 1, 0);
	public static Vector3 RelativeFront => new Vector3(0, 1, 0);

	public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);
	public float LengthSquared() => X * X + Y * Y + Z * Z;
	public float DistanceTo(Vector3 v) => (this - v).Length();
	public float DistanceToSquared(Vector3 v) => (this - v).LengthSquared();
	public float DistanceTo2D(Vector3 v) => new Vector3(X - v.X, Y - v.Y, 0).Length();
	public float DistanceToSquared2D(Vector3 v) => new Vector3(X - v.X, Y - v.Y, 0).LengthSquared();
	public static float Distance(Vector3 a, Vector3 b) => a.DistanceTo(b);
	public static float DistanceSquared(Vector3 a, Vector3 b) => a.DistanceToSquared(b);
	public static float Distance2D(Vector3 a, Vector3 b) => a.DistanceTo2D(b);
	public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
	public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
	public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * t;

	public Vector3 Normalized { get { var l = Length(); return l == 0 ? Zero : this / l; } }
	public void Normalize() { this = Normalized; }
	public static Vector3 Normalize(Vector3 v) => v.Normalized;

	public float ToHeading() => (float)((System.Math.Atan2(X, -Y) * 180.0 / System.Math.PI + 180.0) % 360.0);

	public Vector3 Around(float distance) => this + RandomXY() * distance;
	public static Vector3 RandomXY()
	{
		var angle = Sim.Random.NextDouble() * 2 * System.Math.PI;
		return new Vector3((float)System.Math.Cos(angle), (float)System.Math.Sin(angle), 0);
	}

	public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
	public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
	public static Vector3 operator *(float s, Vector3 a) => a * s;
	public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);
	public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
	public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

	public bool Equals(Vector3 v) => X == v.X && Y == v.Y && Z == v.Z;
	public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
	public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2);
	public override string ToString() => $"X:{X:0.###} Y:{Y:0.###} Z:{Z:0.###}";
}

public struct Vector2 : IEquatable<Vector2>
{
	public float X;
	public float Y;

	public Vector2(float x, float y) { X = x; Y = y; }

	public static Vector2 Zero => new Vector2(0, 0);
	public float Length() => (float)System.Math.Sqrt(X * X + Y * Y);
	public float DistanceTo(Vector2 v) => (this - v).Length();
	public Vector2 Normalized { get { var l = Length(); return l == 0 ? Zero : new Vector2(X / l, Y / l); } }

	public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
	public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
	public static Vector2 operator *(Vector2 a, float s) => new Vector2(a.X * s, a.Y * s);
	public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
	public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
	public static implicit operator Vector3(Vector2 v) => new Vector3(v.X, v.Y, 0);

	public bool Equals(Vector2 v) => X == v.X && Y == v.Y;
	public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
	public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2);
	public override string ToString() => $"X:{X:0.###} Y:{Y:0.###}";
}
