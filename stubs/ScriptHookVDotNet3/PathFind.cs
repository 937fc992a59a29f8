// Stand-in for the script host's road graph (PathFind, PathNode, PathNodeLink). The plain world's roads
// are a grid: a vehicle node every 50 m along both axes on land, each linked to its four neighbours by a
// two-way road of one lane each way. The memory block of a node or link (see GameMemory.cs) carries the
// fields the parts read from it, in the game's layout: for a node the region and node ids and the number
// of links; for a link its lanes each way and its length.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GTA.Math;
using GTA.Native;

namespace GTA;

public static class PathFind
{
	public static PathNode GetClosestVehicleNode(Vector3 position, float radius, Func<VehiclePathNodePropertyFlags, bool> predicate = null) =>
		RoadGrid.Near(position, radius, 16).FirstOrDefault(n => predicate == null || predicate(n.GetVehicleNodePropertyFlags()));

	public static PathNode[] GetNearbyVehicleNodes(Vector3 position, float radius, Func<VehiclePathNodePropertyFlags, bool> predicate = null) =>
		RoadGrid.Near(position, radius, 1024).Where(n => predicate == null || predicate(n.GetVehicleNodePropertyFlags())).ToArray();

	public static bool GetClosestVehicleNodePosition(Vector3 position, out Vector3 closestNodePosition, GetClosestVehicleNodeFlags flags = GetClosestVehicleNodeFlags.None, float zMeasureMult = 3f, float zTolerance = 0f)
	{
		var node = GetClosestVehicleNode(position, RoadGrid.SearchLimit);
		closestNodePosition = node?.Position ?? Vector3.Zero;
		return node != null;
	}
}

/// <summary>The plain road grid: nodes by grid coordinates, each with its memory block.</summary>
static class RoadGrid
{
	public const float Spacing = 50f;
	public const float SearchLimit = 10000f;
	static readonly Dictionary<int, PathNode> Nodes = new Dictionary<int, PathNode>();

	public static int Key(int ix, int iy) => ((ix + 0x8000) << 16) | ((iy + 0x8000) & 0xFFFF);
	public static Vector3 PositionOf(int ix, int iy)
	{
		var p = new Vector3(ix * Spacing, iy * Spacing, 0);
		p.Z = Sim.GroundZ(p);
		return p;
	}
	public static bool IsOnLand(int ix, int iy) => !Sim.IsWater(new Vector3(ix * Spacing, iy * Spacing, 0));

	public static PathNode Node(int ix, int iy)
	{
		if (!IsOnLand(ix, iy)) return null;
		var key = Key(ix, iy);
		if (!Nodes.TryGetValue(key, out var node)) Nodes[key] = node = new PathNode(ix, iy);
		return node;
	}

	public static PathNode FromHandle(int handle) => Node((handle >> 16) - 0x8000, (handle & 0xFFFF) - 0x8000);

	/// <summary>The land nodes within the radius, nearest first: rings of the grid around the point are searched
	/// until they hold at least `enough` nodes (a search reaches at most SearchLimit).</summary>
	public static IEnumerable<PathNode> Near(Vector3 position, float radius, int enough)
	{
		radius = System.Math.Min(radius, SearchLimit);
		var cx = (int)System.Math.Round(position.X / Spacing);
		var cy = (int)System.Math.Round(position.Y / Spacing);
		var landFrom = (int)System.Math.Ceiling(Sim.WaterWestOfX / Spacing);
		if (cx < landFrom) cx = landFrom;
		var found = new List<PathNode>();
		var reach = (int)System.Math.Ceiling(radius / Spacing) + 1;
		for (var ring = 0; ring <= reach && found.Count < enough; ring++)
			for (var ix = cx - ring; ix <= cx + ring; ix++)
				for (var iy = cy - ring; iy <= cy + ring; iy++)
				{
					if (System.Math.Max(System.Math.Abs(ix - cx), System.Math.Abs(iy - cy)) != ring) continue;
					var node = Node(ix, iy);
					if (node != null && node.Position.DistanceTo2D(position) <= radius) found.Add(node);
				}
		return found.OrderBy(n => n.Position.DistanceTo(position));
	}
}

public sealed class PathNode : INativeValue
{
	readonly int ix, iy;
	IntPtr block;

	internal PathNode(int ix, int iy)
	{
		this.ix = ix;
		this.iy = iy;
	}

	public int Handle => RoadGrid.Key(ix, iy);
	public int AreaId => (Handle >> 16) & 0xFFFF;
	public int NodeId => Handle & 0xFFFF;
	public ulong NativeValue { get => (ulong)(uint)Handle; set { } }
	public bool IsLoaded => true;
	public bool IsGpsAllowed => true;
	public bool IsSwitchedOff { get; set; }
	public int VehicleDensity => 0;
	public Vector3 Position => RoadGrid.PositionOf(ix, iy);

	public IntPtr MemoryAddress
	{
		get
		{
			if (block == IntPtr.Zero)
			{
				block = GameMemory.NewBlock();
				Marshal.WriteInt16(block, 16, unchecked((short)AreaId));
				Marshal.WriteInt16(block, 18, unchecked((short)NodeId));
				// Flags4: the number of links in bits 3-7.
				Marshal.WriteByte(block, 37, (byte)(GetAllPathNodeLinks().Length << 3));
			}
			return block;
		}
	}

	public VehiclePathNodePropertyFlags GetVehicleNodePropertyFlags() =>
		IsSwitchedOff ? VehiclePathNodePropertyFlags.SwitchedOff : VehiclePathNodePropertyFlags.None;

	PathNodeLink[] links;
	public PathNodeLink[] GetAllPathNodeLinks()
	{
		if (links == null)
		{
			var list = new List<PathNodeLink>();
			foreach (var (dx, dy) in new[] { (1, 0), (0, 1), (-1, 0), (0, -1) })
				if (RoadGrid.IsOnLand(ix + dx, iy + dy)) list.Add(new PathNodeLink(this, list.Count, ix + dx, iy + dy));
			links = list.ToArray();
		}
		return links;
	}

	public override bool Equals(object obj) => obj is PathNode n && n.Handle == Handle;
	public override int GetHashCode() => Handle;
	public static bool operator ==(PathNode a, PathNode b) => a is null ? b is null : a.Equals(b);
	public static bool operator !=(PathNode a, PathNode b) => !(a == b);
	public static implicit operator InputArgument(PathNode value) => new InputArgument(value?.Handle ?? 0);
	public override string ToString() => $"node {AreaId}:{NodeId} at {Position}";
}

public sealed class PathNodeLink
{
	readonly PathNode from;
	readonly int tx, ty;
	IntPtr block;

	internal PathNodeLink(PathNode from, int index, int tx, int ty)
	{
		this.from = from;
		Index = index;
		this.tx = tx;
		this.ty = ty;
	}

	public int Index { get; }
	public int AreaId => from.AreaId;
	public int TargetAreaId => (RoadGrid.Key(tx, ty) >> 16) & 0xFFFF;
	public int TargetNodeId => RoadGrid.Key(tx, ty) & 0xFFFF;
	public PathNode TargetPathNode => RoadGrid.Node(tx, ty);
	public bool IsLoaded => true;
	public int ForwardLaneCount => 1;
	public int BackwardLaneCount => 1;
	public (int, int) GetForwardAndBackwardLaneCounts() => (ForwardLaneCount, BackwardLaneCount);

	public IntPtr MemoryAddress
	{
		get
		{
			if (block == IntPtr.Zero)
			{
				block = GameMemory.NewBlock();
				Marshal.WriteInt16(block, 0, unchecked((short)TargetAreaId));
				Marshal.WriteInt16(block, 2, unchecked((short)TargetNodeId));
				// Flags3: lanes from the other node in bits 2-4, lanes to it in bits 5-7; Flags4: length.
				Marshal.WriteByte(block, 6, (byte)((BackwardLaneCount << 2) | (ForwardLaneCount << 5)));
				Marshal.WriteByte(block, 7, (byte)RoadGrid.Spacing);
			}
			return block;
		}
	}

	public override bool Equals(object obj) => obj is PathNodeLink l && l.from == from && l.Index == Index;
	public override int GetHashCode() => from.Handle * 7 + Index;
	public static bool operator ==(PathNodeLink a, PathNodeLink b) => a is null ? b is null : a.Equals(b);
	public static bool operator !=(PathNodeLink a, PathNodeLink b) => !(a == b);
}
