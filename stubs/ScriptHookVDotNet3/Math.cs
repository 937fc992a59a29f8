// Stand-in for the script host's math types (GTA.Math): plain vectors with the members the parts call.
using System;
using System.Linq;

namespace GTA.Math;

public struct Vector3 : IEquatable<Vector3>
{
	public float X;
	public float Y;
	public float Z;

	public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
	public Vector3(float value) : this(value, value, value) { }

	public static Vector3 Zero => new Vector3(0, 0, 0);
	public static Vector3 WorldUp => new Vector3(0, 0, 1);
	public static Vector3 WorldNorth => new Vector3(0, 1, 0);
	public static Vector3 RelativeFront => new Vector3(0, 1, 0);
	public static Vector3 RelativeTop => new Vector3(0, 0, 1);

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
	public static Vector3 Clamp(Vector3 value, Vector3 min, Vector3 max) =>
		new Vector3(System.Math.Max(min.X, System.Math.Min(max.X, value.X)), System.Math.Max(min.Y, System.Math.Min(max.Y, value.Y)), System.Math.Max(min.Z, System.Math.Min(max.Z, value.Z)));

	public Vector3 Normalized { get { var l = Length(); return l == 0 ? Zero : this / l; } }
	public void Normalize() { this = Normalized; }
	public static Vector3 Normalize(Vector3 v) => v.Normalized;

	/// <summary>The angle between two vectors in degrees.</summary>
	public static float Angle(Vector3 from, Vector3 to)
	{
		var d = Dot(from.Normalized, to.Normalized);
		return (float)(System.Math.Acos(System.Math.Max(-1f, System.Math.Min(1f, d))) * 180.0 / System.Math.PI);
	}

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
	public float LengthSquared() => X * X + Y * Y;
	public float DistanceToSquared(Vector2 v) => (this - v).LengthSquared();
	public void Normalize() { this = Normalized; }
	public static float Dot(Vector2 a, Vector2 b) => a.X * b.X + a.Y * b.Y;
	public static Vector2 operator *(float s, Vector2 a) => a * s;
	public static Vector2 operator /(Vector2 a, float s) => new Vector2(a.X / s, a.Y / s);
	public static Vector2 operator -(Vector2 a) => new Vector2(-a.X, -a.Y);
	public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
	public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
	public static implicit operator Vector3(Vector2 v) => new Vector3(v.X, v.Y, 0);
	public static implicit operator Vector2(Vector3 v) => new Vector2(v.X, v.Y);
	public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * t;
	/// <summary>The angle between two vectors in degrees.</summary>
	public static float Angle(Vector2 from, Vector2 to)
	{
		var d = Dot(from.Normalized, to.Normalized);
		return (float)(System.Math.Acos(System.Math.Max(-1f, System.Math.Min(1f, d))) * 180.0 / System.Math.PI);
	}
	public float ToHeading() => ((Vector3)this).ToHeading();

	public bool Equals(Vector2 v) => X == v.X && Y == v.Y;
	public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
	public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2);
	public override string ToString() => $"X:{X:0.###} Y:{Y:0.###}";
}

public struct Vector4 : IEquatable<Vector4>
{
	public float X;
	public float Y;
	public float Z;
	public float W;

	public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

	public static Vector4 Zero => new Vector4(0, 0, 0, 0);
	public static explicit operator Vector3(Vector4 v) => new Vector3(v.X, v.Y, v.Z);

	public bool Equals(Vector4 v) => X == v.X && Y == v.Y && Z == v.Z && W == v.W;
	public override bool Equals(object obj) => obj is Vector4 v && Equals(v);
	public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2) ^ W.GetHashCode();
	public override string ToString() => $"X:{X:0.###} Y:{Y:0.###} Z:{Z:0.###} W:{W:0.###}";
}

/// <summary>A 4x4 matrix of row-major values, indexed as [row, column].</summary>
public struct Matrix : IEquatable<Matrix>
{
	public float M11, M12, M13, M14;
	public float M21, M22, M23, M24;
	public float M31, M32, M33, M34;
	public float M41, M42, M43, M44;

	public Matrix(float[] values)
	{
		if (values == null || values.Length != 16) throw new ArgumentException("a matrix takes 16 values", nameof(values));
		M11 = values[0]; M12 = values[1]; M13 = values[2]; M14 = values[3];
		M21 = values[4]; M22 = values[5]; M23 = values[6]; M24 = values[7];
		M31 = values[8]; M32 = values[9]; M33 = values[10]; M34 = values[11];
		M41 = values[12]; M42 = values[13]; M43 = values[14]; M44 = values[15];
	}

	public static Matrix Zero => new Matrix();
	public static Matrix Identity => new Matrix { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };

	/// <summary>
	/// The index is row * 4 + column, so a column outside 0 to 3 whose sum still falls in 0 to 15
	/// reads or writes another field: [0, 5] gives M22. The library checks row and column each and
	/// throws for either.
	/// </summary>
	public float this[int row, int column]
	{
		get
		{
			switch (row * 4 + column)
			{
				case 0: return M11; case 1: return M12; case 2: return M13; case 3: return M14;
				case 4: return M21; case 5: return M22; case 6: return M23; case 7: return M24;
				case 8: return M31; case 9: return M32; case 10: return M33; case 11: return M34;
				case 12: return M41; case 13: return M42; case 14: return M43; case 15: return M44;
				default: throw new ArgumentOutOfRangeException(nameof(row));
			}
		}
		set
		{
			switch (row * 4 + column)
			{
				case 0: M11 = value; break; case 1: M12 = value; break; case 2: M13 = value; break; case 3: M14 = value; break;
				case 4: M21 = value; break; case 5: M22 = value; break; case 6: M23 = value; break; case 7: M24 = value; break;
				case 8: M31 = value; break; case 9: M32 = value; break; case 10: M33 = value; break; case 11: M34 = value; break;
				case 12: M41 = value; break; case 13: M42 = value; break; case 14: M43 = value; break; case 15: M44 = value; break;
				default: throw new ArgumentOutOfRangeException(nameof(row));
			}
		}
	}

	public float[] ToArray() => new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };

	public bool Equals(Matrix m) => ToArray().SequenceEqual(m.ToArray());
	public override bool Equals(object obj) => obj is Matrix m && Equals(m);
	public override int GetHashCode() => ToArray().Aggregate(17, (h, f) => h * 31 + f.GetHashCode());
	public static bool operator ==(Matrix a, Matrix b) => a.Equals(b);
	public static bool operator !=(Matrix a, Matrix b) => !a.Equals(b);
}
