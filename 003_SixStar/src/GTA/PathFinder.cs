/*
 * Reads the game's native path-node and link records in place and builds route searches on them.
 * GetProperties on a node or a link unpacks the flag bytes of the private CPathNode and
 * CPathNodeLink layouts into plain structs. The lane helpers turn a link's lane counts and width
 * into sideways offsets. FindNodeClosestToNodeFavorDirection picks one neighbour whose bearing
 * best matches a direction, and FindNodeInDirection calls it step by step to walk the graph until
 * a far enough node is reached. FindSpawnPointInDirection sets up that walk, then turns its last
 * two nodes into a positioned and oriented matrix.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using GTA.Math;
using SixStar.Helpers;

namespace GTA;

public static class PathFinder
{
	public const float LaneWidth = 5.4f;

	public const float LaneWidthNarrow = 4f;

	/// <summary>
	/// Largest value the four-bit Width field can hold (0–15). A link whose Width equals 15 gets a
	/// zero centre offset from InitialLaneCenterOffset and equal left and right boundaries from
	/// FindRoadBoundaries; those helpers test the literal 15 and use the literal lane widths rather
	/// than these constants.
	/// </summary>
	public const int AllLanesThroughCenterWidth = 15;

	/// <summary>
	/// Explicit 40-byte layout laid over a native node record so a pointer cast can read it; the
	/// Flags fields hold packed bits that GetProperties(PathNode) decodes.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 40)]
	private struct CPathNode
	{
		[FieldOffset(0)]
		public unsafe CPathNode* Next;

		[FieldOffset(8)]
		public unsafe CPathNode* Previous;

		[FieldOffset(16)]
		public ushort RegionId;

		[FieldOffset(18)]
		public ushort NodeId;

		[FieldOffset(20)]
		public uint StreetNameHash;

		[FieldOffset(26)]
		public ushort StartIndexOfLinks;

		[FieldOffset(28)]
		public short PositionX;

		[FieldOffset(30)]
		public short PositionY;

		[FieldOffset(32)]
		public ushort Flags1;

		[FieldOffset(34)]
		public short Flags2;

		[FieldOffset(36)]
		public byte Flags3;

		[FieldOffset(37)]
		public byte Flags4;

		[FieldOffset(38)]
		public byte Flags5;

		[FieldOffset(39)]
		public byte Flags6;
	}

	/// <summary>
	/// Explicit 8-byte native link record; GetProperties(PathNodeLink) unpacks Flags1–Flags3 bit by
	/// bit and uses Flags4 whole as the link distance.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 8)]
	private struct CPathNodeLink
	{
		[FieldOffset(0)]
		public ushort RegionId;

		[FieldOffset(2)]
		public ushort NodeId;

		[FieldOffset(4)]
		public byte Flags1;

		[FieldOffset(5)]
		public byte Flags2;

		[FieldOffset(6)]
		public byte Flags3;

		[FieldOffset(7)]
		public byte Flags4;
	}

	/// <summary>
	/// Result of FindSpawnPointInDirection: Node is where the spawn sits, PreviousNode is the node
	/// reached just before it, and Matrix carries the position and heading after the sideways lane
	/// offset.
	/// </summary>
	public struct SpawnPoint
	{
		public PathNode Node;

		public PathNode PreviousNode;

		public Matrix Matrix;

		public float Score;
	}

	/// <summary>
	/// A value copy of a node's decoded flags taken when GetProperties runs; later changes in
	/// native memory are not reflected.
	/// </summary>
	public struct NodeProperties
	{
		public byte FloodFillGroup;

		public bool OffroadNode;

		public bool OnPlayersRoad;

		public bool NoBigVehicles;

		public bool ForbidsRightTurns;

		public bool ForbidsLeftTurns;

		public bool SlipLane;

		public bool IndicateKeepLeft;

		public bool IndicateKeepRight;

		public byte SpecialFunctions;

		public short ZCoordinate;

		public bool NoGps;

		public bool CloseToCamera;

		public bool SlipJunction;

		public bool AlreadyFound;

		public bool SwitchedOffOriginal;

		public bool WaterNode;

		public bool HighwayOrLowBridge;

		public bool SwitchedOff;

		public bool QualifiesAsJunction;

		public byte Speed;

		public byte NumLinks;

		public bool InTunnel;

		public byte DistanceHash;

		public byte Density;

		public byte DeadEndness;

		public bool LeftOnly;
	}

	public struct NodeLinkProperties
	{
		public bool GpsCanGoBothWays;

		public bool BlockIfNoLanes;

		public ushort Tilt;

		public ushort TiltFalloff;

		public bool NarrowRoad;

		public bool LeadsToDeadEnd;

		public bool LeadsFromDeadEnd;

		public ushort Width;

		public bool DontUseForNavigation;

		public bool ShortCut;

		public ushort LanesFromOtherNode;

		public ushort LanesToOtherNode;

		public ushort Distance;
	}

	public struct FindNodeClosestToNodeFavorDirectionInput
	{
		public PathNode Node;

		public PathNode Exception;

		public Vector2 Direction;

		public float RandomVariance;

		public bool IncludeDeadEndNodes;

		public bool IncludeSwitchedOffNodes;

		public bool UseOriginalSwitchedOffValue;

		public bool CanFollowIncomingLinks;

		public bool CanFollowOutgoingLinks;

		/// <summary>
		/// Defaults: follow outgoing links only, skip dead-end and switched-off nodes, add no
		/// random noise and exclude no node.
		/// </summary>
		public FindNodeClosestToNodeFavorDirectionInput(PathNode pNode, Vector2 vDirection)
		{
			Node = pNode;
			Exception = null;
			Direction = vDirection;
			RandomVariance = 0f;
			IncludeDeadEndNodes = false;
			IncludeSwitchedOffNodes = false;
			UseOriginalSwitchedOffValue = false;
			CanFollowIncomingLinks = false;
			CanFollowOutgoingLinks = true;
		}
	}

	public struct FindNodeClosestToNodeFavorDirectionOutput
	{
		public PathNode Node;

		public float Distance;
	}

	public struct FindNodeInDirectionInput
	{
		public PathNode Node;

		public PathNode NodeToFind;

		public Vector3 InitialPosition;

		public Vector3 InitialDirection;

		public float MinDistance;

		public float MaxDistanceToTravel;

		public float MaxRandomVariance;

		public int MaxLinks;

		public bool FollowRoad;

		public bool IncludeDeadEndNodes;

		public bool DoNotIncludeDeadEndNodesAfterNonDeadEndEncountered;

		public bool IncludeSwitchedOffNodes;

		public bool DoNotIncludeSwitchedOffNodesAfterSwitchedOnEncountered;

		public bool UseOriginalSwitchedOffValue;

		public bool CanFollowIncomingLinks;

		public bool CanFollowOutgoingLinks;

		public bool CanFollowOutgoingLinksFromDeadEndNodes;

		/// <summary>
		/// Starts the walk at a given node with a travel budget of 400; MaxLinks 0 means the found
		/// node's link count is not limited, and only outgoing links are followed.
		/// </summary>
		public FindNodeInDirectionInput(PathNode pNode, Vector3 vInitialDirection, float fMinDistance)
		{
			Node = pNode;
			NodeToFind = null;
			InitialPosition = Vector3.Zero;
			InitialDirection = vInitialDirection;
			MinDistance = fMinDistance;
			MaxDistanceToTravel = 400f;
			MaxRandomVariance = 0f;
			MaxLinks = 0;
			FollowRoad = false;
			IncludeDeadEndNodes = false;
			DoNotIncludeDeadEndNodesAfterNonDeadEndEncountered = false;
			IncludeSwitchedOffNodes = false;
			DoNotIncludeSwitchedOffNodesAfterSwitchedOnEncountered = false;
			UseOriginalSwitchedOffValue = false;
			CanFollowIncomingLinks = false;
			CanFollowOutgoingLinks = true;
			CanFollowOutgoingLinksFromDeadEndNodes = false;
		}

		/// <summary>
		/// Starts from a world position instead, which FindNodeInDirection snaps to the nearest
		/// vehicle node; assigning default first zeroes every field, including
		/// UseOriginalSwitchedOffValue, which is not set below.
		/// </summary>
		public FindNodeInDirectionInput(Vector3 vInitialPosition, Vector3 vInitialDirection, float fMinDistance)
		{
			this = default(FindNodeInDirectionInput);
			Node = null;
			NodeToFind = null;
			InitialPosition = vInitialPosition;
			InitialDirection = vInitialDirection;
			MinDistance = fMinDistance;
			MaxDistanceToTravel = 400f;
			MaxRandomVariance = 0f;
			MaxLinks = 0;
			FollowRoad = false;
			IncludeDeadEndNodes = false;
			DoNotIncludeDeadEndNodesAfterNonDeadEndEncountered = false;
			IncludeSwitchedOffNodes = false;
			DoNotIncludeSwitchedOffNodesAfterSwitchedOnEncountered = false;
			CanFollowIncomingLinks = false;
			CanFollowOutgoingLinks = true;
			CanFollowOutgoingLinksFromDeadEndNodes = false;
		}
	}

	public struct FindNodeInDirectionOutput
	{
		public PathNode Node;

		public PathNode PreviousNode;
	}

	/// <summary>
	/// Flags1 bits 0–1 are two booleans and bits 2–6 the tilt; Flags2 bits 1–3 are booleans and
	/// bits 4–7 the width (0–15); Flags3 bits 0–1 are booleans, bits 2–4 the lanes from and bits
	/// 5–7 the lanes to the other node (0–7 each); Flags4 is the distance. Example: Flags3 = 0x4C
	/// gives LanesFromOtherNode 3 and LanesToOtherNode 2.
	/// </summary>
	public static unsafe NodeLinkProperties GetProperties(this PathNodeLink link)
	{
		PathNodeLink pathNodeLink = link;
		// MemoryAddress must point at a live native link record, which is read in place.
		CPathNodeLink* ptr = (CPathNodeLink*)(void*)pathNodeLink.MemoryAddress;
		NodeLinkProperties result = new NodeLinkProperties
		{
			GpsCanGoBothWays = (((uint)ptr->Flags1 & 1u) != 0),
			BlockIfNoLanes = (((uint)ptr->Flags1 & 2u) != 0),
			Tilt = (ushort)((uint)(ptr->Flags1 >> 2) & 0x1Fu),
			TiltFalloff = (ushort)((uint)((ptr->Flags1 & 0x80) | (ptr->Flags2 & 1)) & 0xFFu),
			NarrowRoad = (((uint)ptr->Flags2 & 2u) != 0),
			LeadsToDeadEnd = (((uint)ptr->Flags2 & 4u) != 0),
			LeadsFromDeadEnd = (((uint)ptr->Flags2 & 8u) != 0),
			Width = (ushort)((uint)(ptr->Flags2 >> 4) & 0xFu),
			DontUseForNavigation = (((uint)ptr->Flags3 & 1u) != 0),
			ShortCut = (((uint)ptr->Flags3 & 2u) != 0),
			LanesFromOtherNode = (ushort)((uint)(ptr->Flags3 >> 2) & 7u),
			LanesToOtherNode = (ushort)((uint)(ptr->Flags3 >> 5) & 7u),
			Distance = ptr->Flags4
		};
		return result;
	}

	public static float GetDistance(this PathNodeLink link)
	{
		// The distance is a packed byte, so the result is a whole number from 0 to 255.
		return link.GetProperties().Distance;
	}

	/// <summary>
	/// Offset of the first lane centre from the link line, with 4 per lane on narrow roads and 5.4
	/// otherwise. One-way links centre on the line: 3 lanes one way and none back give 5.4 × (0.5 −
	/// 1.5) = −5.4. Two-way links use half a lane plus half the width: width 2 gives 2.7 + 1 = 3.7.
	/// </summary>
	public static float InitialLaneCenterOffset(this PathNodeLink link)
	{
		NodeLinkProperties properties = link.GetProperties();
		if (properties.Width == 15)
		{
			return 0f;
		}
		float num = (properties.NarrowRoad ? 4f : 5.4f);
		if (properties.LanesToOtherNode == 0)
		{
			return num * (0.5f - (float)properties.LanesFromOtherNode * 0.5f);
		}
		if (properties.LanesFromOtherNode == 0)
		{
			return num * (0.5f - (float)properties.LanesToOtherNode * 0.5f);
		}
		return num * 0.5f + (float)properties.Width * 0.5f;
	}

	/// <summary>
	/// Width 15 gives both sides half of the wider direction's lane total, so 2 and 3 lanes of 5.4
	/// give 8.1 each. A one-way link gives both sides half of its lane total. A two-way link adds
	/// half the width to each direction's total: 2 lanes from, 1 to and width 2 give a left of 11.8
	/// and a right of 6.4.
	/// </summary>
	public static void FindRoadBoundaries(this PathNodeLink pLink, out float fRoadWidthOnLeft, out float fRoadWidthOnRight)
	{
		NodeLinkProperties properties = pLink.GetProperties();
		float num = (properties.NarrowRoad ? 4f : 5.4f);
		if (properties.Width == 15)
		{
			fRoadWidthOnRight = (fRoadWidthOnLeft = (float)System.Math.Max((int)properties.LanesFromOtherNode * num, (int)properties.LanesToOtherNode * num) * 0.5f);
			return;
		}
		if (properties.LanesToOtherNode == 0)
		{
			fRoadWidthOnRight = (fRoadWidthOnLeft = (float)(int)properties.LanesFromOtherNode * num * 0.5f);
			return;
		}
		if (properties.LanesFromOtherNode == 0)
		{
			fRoadWidthOnRight = (fRoadWidthOnLeft = (float)(int)properties.LanesToOtherNode * num * 0.5f);
			return;
		}
		fRoadWidthOnLeft = (float)(int)properties.LanesFromOtherNode * num + (float)properties.Width * 0.5f;
		fRoadWidthOnRight = (float)(int)properties.LanesToOtherNode * num + (float)properties.Width * 0.5f;
	}

	/// <summary>
	/// Flags1 bits 0–2 are the flood-fill group, bits 3–10 booleans and bits 11–15 the special
	/// functions; Flags2 is the Z coordinate whole; Flags3 holds eight booleans; Flags4 bit 0 marks
	/// a junction, bits 1–2 the speed and bits 3–7 the link count (0–31); Flags5 bit 0 marks a
	/// tunnel and bits 1–7 the distance hash; Flags6 bits 0–3 are the density, bits 4–6 the
	/// dead-endness and bit 7 left-only.
	/// </summary>
	public static unsafe NodeProperties GetProperties(this PathNode node)
	{
		PathNode pathNode = node;
		CPathNode* ptr = (CPathNode*)(void*)pathNode.MemoryAddress;
		NodeProperties result = new NodeProperties
		{
			FloodFillGroup = (byte)((uint)ptr->Flags1 & 7u),
			OffroadNode = (((uint)ptr->Flags1 & 8u) != 0),
			OnPlayersRoad = (((uint)ptr->Flags1 & 0x10u) != 0),
			NoBigVehicles = (((uint)ptr->Flags1 & 0x20u) != 0),
			ForbidsRightTurns = (((uint)ptr->Flags1 & 0x40u) != 0),
			ForbidsLeftTurns = (((uint)ptr->Flags1 & 0x80u) != 0),
			SlipLane = (((uint)ptr->Flags1 & 0x100u) != 0),
			IndicateKeepLeft = (((uint)ptr->Flags1 & 0x200u) != 0),
			IndicateKeepRight = (((uint)ptr->Flags1 & 0x400u) != 0),
			SpecialFunctions = (byte)((uint)(ptr->Flags1 >> 11) & 0x1Fu),
			ZCoordinate = ptr->Flags2,
			NoGps = (((uint)ptr->Flags3 & 1u) != 0),
			CloseToCamera = (((uint)ptr->Flags3 & 2u) != 0),
			SlipJunction = (((uint)ptr->Flags3 & 4u) != 0),
			AlreadyFound = (((uint)ptr->Flags3 & 8u) != 0),
			SwitchedOffOriginal = (((uint)ptr->Flags3 & 0x10u) != 0),
			WaterNode = (((uint)ptr->Flags3 & 0x20u) != 0),
			HighwayOrLowBridge = (((uint)ptr->Flags3 & 0x40u) != 0),
			SwitchedOff = (((uint)ptr->Flags3 & 0x80u) != 0),
			QualifiesAsJunction = (((uint)ptr->Flags4 & 1u) != 0),
			Speed = (byte)((uint)(ptr->Flags4 >> 1) & 3u),
			NumLinks = (byte)((uint)(ptr->Flags4 >> 3) & 0x1Fu),
			InTunnel = (((uint)ptr->Flags5 & 1u) != 0),
			DistanceHash = (byte)((uint)(ptr->Flags5 >> 1) & 0x7Fu),
			Density = (byte)((uint)ptr->Flags6 & 0xFu),
			DeadEndness = (byte)((uint)(ptr->Flags6 >> 4) & 7u),
			LeftOnly = (((uint)ptr->Flags6 & 0x80u) != 0)
		};
		return result;
	}

	/// <summary>
	/// Tests the LeadsToDeadEnd property flag rather than the DeadEndness bits that the search
	/// methods below check.
	/// </summary>
	public static bool IsDeadEnd(this PathNode node)
	{
		return node.GetVehicleNodePropertyFlags().HasFlag(VehiclePathNodePropertyFlags.LeadsToDeadEnd);
	}

	public static int GetNumLinks(this PathNode node)
	{
		// Read from a five-bit field; FindNodeInDirection compares it with MaxLinks.
		return node.GetProperties().NumLinks;
	}

	/// <summary>
	/// Scores each usable neighbour by how well the flat direction to it matches input.Direction
	/// and returns the best one with the distance of the link that reaches it. Returns false for a
	/// null or unloaded start or when no neighbour passes the filters.
	/// </summary>
	public static bool FindNodeClosestToNodeFavorDirection(FindNodeClosestToNodeFavorDirectionInput input, out FindNodeClosestToNodeFavorDirectionOutput output)
	{
		output = default(FindNodeClosestToNodeFavorDirectionOutput);
		PathNode node = input.Node;
		if (node == null)
		{
			return false;
		}
		if (!node.IsLoaded)
		{
			return false;
		}
		float num = 0f;
		float num2 = 0f;
		PathNode pathNode = null;
		Vector2 vector = (Vector2)node.Position;
		foreach (PathNodeLink allPathNodeLink in node.GetAllPathNodeLinks())
		{
			bool flag = false;
			// A link qualifies if outgoing links are allowed and it has backward lanes, or if
			// incoming links are allowed and it has forward lanes; either one is enough.
			if (input.CanFollowOutgoingLinks && allPathNodeLink.BackwardLaneCount > 0)
			{
				flag = true;
			}
			if (input.CanFollowIncomingLinks && allPathNodeLink.ForwardLaneCount > 0)
			{
				flag = true;
			}
			if (!flag)
			{
				continue;
			}
			PathNode targetPathNode = allPathNodeLink.TargetPathNode;
			// Exception is the node FindNodeInDirection has just left, so excluding it keeps the
			// walk from turning straight back.
			if (targetPathNode == null || node == targetPathNode || input.Exception == targetPathNode)
			{
				continue;
			}
			NodeProperties properties = targetPathNode.GetProperties();
			if (!input.IncludeSwitchedOffNodes)
			{
				bool flag2 = (input.UseOriginalSwitchedOffValue ? properties.SwitchedOffOriginal : properties.SwitchedOff);
				if (flag2)
				{
					continue;
				}
			}
			// Any nonzero dead-endness counts as a dead end here.
			if (!input.IncludeDeadEndNodes && properties.DeadEndness != 0)
			{
				continue;
			}
			Vector2 normalized = ((Vector2)targetPathNode.Position - vector).Normalized;
			// Dot product in XY with the unit vector to the neighbour: with Direction (1,0), a
			// neighbour due east scores 1, due north 0 and due west −1.
			float num3 = Vector2.Dot(input.Direction, normalized);
			float num4 = input.RandomVariance;
			if (num4 > 0f)
			{
				// Noise drawn from [−v, v] lets a weaker bearing win: with variance 1.1, north at
				// 0 + 1.0 beats east at 1 − 0.2.
				num3 += RandomNumber.GetFloat(0f - num4, num4);
			}
			// The first candidate is always taken, even with a negative score; a later one
			// replaces it only with a strictly higher score, so ties keep the earlier link.
			if (!(pathNode != null) || !(num3 <= num2))
			{
				pathNode = targetPathNode;
				num2 = num3;
				num = allPathNodeLink.GetDistance();
			}
		}
		if (pathNode == null)
		{
			return false;
		}
		output.Node = pathNode;
		output.Distance = num;
		return true;
	}

	/// <summary>
	/// Each step moves to the neighbour best aligned with the current heading, stopping at the
	/// first node that is at least MinDistance in a straight line from the start and meets MaxLinks
	/// and NodeToFind. The summed link distances cap the walk at MaxDistanceToTravel. On false,
	/// output still holds the last node reached.
	/// </summary>
	public static bool FindNodeInDirection(FindNodeInDirectionInput input, out FindNodeInDirectionOutput output)
	{
		output = default(FindNodeInDirectionOutput);
		PathNode node = input.Node;
		Vector2 vector = (Vector2)input.InitialDirection;
		Vector2 vector2;
		if (node == null || !node.IsLoaded)
		{
			vector2 = (Vector2)input.InitialPosition;
			// With no loaded start node, snaps to the nearest vehicle node within 10000 of the
			// position, skipping switched-off nodes unless they are included.
			node = PathFind.GetClosestVehicleNode((Vector3)vector2, 10000f, (VehiclePathNodePropertyFlags x) => input.IncludeSwitchedOffNodes || !x.HasFlag(VehiclePathNodePropertyFlags.SwitchedOff));
			if (node == null)
			{
				return false;
			}
		}
		else
		{
			vector2 = (Vector2)node.Position;
		}
		output.Node = node;
		// Aim point MinDistance along the initial direction from the start; it steers the walk
		// when FollowRoad is off.
		Vector2 v = vector2 + vector * input.MinDistance;
		Vector2 vector3 = vector;
		// Compared as a square: MinDistance 50 gives 2500, so a node 40 away (1600) fails and one
		// 60 away (3600) passes.
		float num = input.MinDistance * input.MinDistance;
		bool flag = false;
		bool flag2 = false;
		float num2 = 0f;
		while (num2 < input.MaxDistanceToTravel)
		{
			Vector2 position = (Vector2)node.Position;
			NodeProperties properties = node.GetProperties();
			// Latches true once any visited node is switched on; with the matching DoNot option,
			// switched-off neighbours are refused from then on.
			if (!flag)
			{
				flag = !(input.UseOriginalSwitchedOffValue ? properties.SwitchedOffOriginal : properties.SwitchedOff);
			}
			bool includeSwitchedOffNodes = input.IncludeSwitchedOffNodes;
			if (includeSwitchedOffNodes && input.DoNotIncludeSwitchedOffNodesAfterSwitchedOnEncountered)
			{
				includeSwitchedOffNodes = !flag;
			}
			// Same latch for dead ends: after a node with zero dead-endness is visited, dead-end
			// neighbours are refused if the matching DoNot option is set.
			if (!flag2)
			{
				flag2 = properties.DeadEndness == 0;
			}
			bool includeDeadEndNodes = input.IncludeDeadEndNodes;
			if (includeDeadEndNodes && input.DoNotIncludeDeadEndNodesAfterNonDeadEndEncountered)
			{
				includeDeadEndNodes = !flag2;
			}
			bool canFollowOutgoingLinks = input.CanFollowOutgoingLinks;
			// Lets a walk that may not use outgoing links use them while it stands on a dead-end
			// node.
			if (!canFollowOutgoingLinks && input.CanFollowOutgoingLinksFromDeadEndNodes)
			{
				canFollowOutgoingLinks = properties.DeadEndness != 0;
			}
			FindNodeClosestToNodeFavorDirectionInput input2 = new FindNodeClosestToNodeFavorDirectionInput(node, vector3)
			{
				Exception = output.PreviousNode,
				RandomVariance = input.MaxRandomVariance,
				IncludeDeadEndNodes = includeDeadEndNodes,
				IncludeSwitchedOffNodes = includeSwitchedOffNodes,
				UseOriginalSwitchedOffValue = input.UseOriginalSwitchedOffValue,
				CanFollowOutgoingLinks = canFollowOutgoingLinks,
				CanFollowIncomingLinks = input.CanFollowIncomingLinks
			};
			if (!FindNodeClosestToNodeFavorDirection(input2, out var output2))
			{
				break;
			}
			node = output2.Node;
			if (node == null || !node.IsLoaded)
			{
				break;
			}
			num2 += output2.Distance;
			// Keeps the node just left, so the next step excludes it and the caller gets the last
			// link's two ends.
			output.PreviousNode = output.Node;
			output.Node = node;
			Vector2 position2 = (Vector2)node.Position;
			if (position2.DistanceToSquared(vector2) >= num && (input.MaxLinks == 0 || node.GetNumLinks() <= input.MaxLinks) && (input.NodeToFind == null || input.NodeToFind == node))
			{
				return true;
			}
			// FollowRoad steers by the step just taken; otherwise the heading points at the aim
			// point, pulling the walk back toward the initial line.
			if (input.FollowRoad)
			{
				vector3 = position2 - position;
			}
			else
			{
				vector3 = v - position2;
			}
			vector3.Normalize();
		}
		return false;
	}

	/// <summary>
	/// bForceInFront walks forward along outgoing links and follows the road. Otherwise it walks
	/// incoming links with random variance and a budget of three times the ideal distance.
	/// bPulledOver accepts only nodes with at most two links and moves the spawn to the road's
	/// right edge.
	/// </summary>
	public static bool FindSpawnPointInDirection(PathNode pNode, Vector2 vDirection, float fIdealDistance, out SpawnPoint sSpawnPoint, bool bForceInFront = false, bool bPulledOver = false)
	{
		sSpawnPoint = default(SpawnPoint);
		if (pNode == null)
		{
			return false;
		}
		if (!pNode.IsLoaded)
		{
			return false;
		}
		FindNodeInDirectionInput input;
		if (bForceInFront)
		{
			input = new FindNodeInDirectionInput(pNode, (Vector3)vDirection, fIdealDistance)
			{
				FollowRoad = true
			};
		}
		else
		{
			input = new FindNodeInDirectionInput(pNode, (Vector3)vDirection, fIdealDistance)
			{
				MaxRandomVariance = 1.1f,
				MaxDistanceToTravel = fIdealDistance * 3f
			};
			NodeProperties properties = pNode.GetProperties();
			// A switched-off start may leave through switched-off nodes, but only until a
			// switched-on node is met, judged by the original switched-off flag.
			if (properties.SwitchedOff)
			{
				input.IncludeSwitchedOffNodes = true;
				input.DoNotIncludeSwitchedOffNodesAfterSwitchedOnEncountered = true;
				input.UseOriginalSwitchedOffValue = true;
			}
			// A dead-end start may pass through dead ends, and take outgoing links from them,
			// until it reaches a node that is not a dead end.
			if (properties.DeadEndness != 0)
			{
				input.IncludeDeadEndNodes = true;
				input.DoNotIncludeDeadEndNodesAfterNonDeadEndEncountered = true;
				input.CanFollowOutgoingLinksFromDeadEndNodes = true;
			}
			input.CanFollowIncomingLinks = true;
			input.CanFollowOutgoingLinks = false;
		}
		if (bPulledOver)
		{
			input.MaxLinks = 2;
		}
		if (!FindNodeInDirection(input, out var output))
		{
			return false;
		}
		if (output.Node == null)
		{
			return false;
		}
		if (output.PreviousNode == null)
		{
			return false;
		}
		// The link from the found node back to the previous one supplies the lane data for the
		// sideways offset; without it no spawn is produced.
		PathNodeLink pathNodeLink = output.Node.GetAllPathNodeLinks().FirstOrDefault((PathNodeLink l) => l.TargetPathNode == output.PreviousNode);
		if (pathNodeLink == null)
		{
			return false;
		}
		Vector3 position = output.Node.Position;
		// In front mode the spawn faces the way the walk travelled; otherwise it faces the
		// previous node, back along the walk.
		Vector3 normalized = (bForceInFront ? (position - output.PreviousNode.Position).Normalized : (output.PreviousNode.Position - position).Normalized);
		sSpawnPoint.Node = output.Node;
		sSpawnPoint.PreviousNode = output.PreviousNode;
		sSpawnPoint.Matrix = Geometry.MatrixFromDirection(position, normalized);
		float num = InitialLaneCenterOffset(pathNodeLink);
		if (bPulledOver)
		{
			FindRoadBoundaries(pathNodeLink, out var _, out var num2);
			num = num2;
		}
		Vector3 position2 = sSpawnPoint.Matrix.GetPosition();
		// Moves the point along (dir.Y, −dir.X), perpendicular to the heading: facing north (0,1)
		// with offset 2.7 moves it 2.7 along +X. Z is kept.
		sSpawnPoint.Matrix.SetPosition(new Vector3(position2.X + normalized.Y * num, position2.Y - normalized.X * num, position2.Z));
		return true;
	}
}
