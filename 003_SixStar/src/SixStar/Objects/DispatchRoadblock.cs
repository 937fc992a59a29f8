/*
 * Mutable record of one roadblock: its target, peds, props, vehicles, position, spawn points and
 * road node geometry.
 */
namespace SixStar.Objects {
	using GTA;
	using GTA.Math;

	/// <summary>
	/// As a struct it is copied on assignment, but the arrays are references, so copies share the
	/// same elements.
	/// </summary>
	public struct DispatchRoadblock {
		public Ped Target;
		public Ped[] Peds;
		public Prop[] Props;
		public Vehicle[] Vehicles;
		public Vector3 Position;
		public Vector3[] SpawnPoints;
		public bool IsSpikeStrip;
		public string VehicleSetName;
		public float DistanceToTarget;
		public Vector3 BackNode;
		public Vector3 FrontNode;
		public Vector3 BackInclination;
		public Vector3 FrontInclination;
	}
}
