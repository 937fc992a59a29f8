/*
 * Wraps a native speed zone by its handle: the constructor creates the zone at once and stores the
 * returned handle in Node, and Remove releases it. Equality and hashing compare only that handle.
 * Copies share it, so Remove on any copy ends the same zone.
 */
using GTA.Math;
using SixStar.Helpers;

namespace GTA;

public struct SpeedZone
{
	public readonly int Node;

	public Vector3 Position;

	public float Radius;

	public float Speed;

	public SpeedZone(Vector3 position, float radius, float speed)
	{
		Position = position;
		Radius = radius;
		Speed = speed;
		Node = NativeFunc.AddSpeedZone(position, radius, speed, false);
	}

	public void Remove()
	{
		NativeFunc.RemoveSpeedZone(Node);
	}

	public static bool operator ==(SpeedZone left, SpeedZone right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(SpeedZone left, SpeedZone right)
	{
		return !left.Equals(right);
	}

	public override bool Equals(object obj)
	{
		if (obj is SpeedZone)
		{
			SpeedZone speedZone = (SpeedZone)obj;
			return Node == speedZone.Node;
		}
		return false;
	}

	public override int GetHashCode()
	{
		return Node.GetHashCode();
	}
}
