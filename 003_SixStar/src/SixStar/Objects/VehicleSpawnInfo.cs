/*
 * Paired minimum and maximum bounds for distance, queue, respawn and spawn values.
 */
namespace SixStar.Objects {
	public struct VehicleSpawnInfo {
		public int MaxDistance;
		public int MaxQueue;
		public int MaxRespawn;
		public int MaxSpawn;
		public int MinDistance;
		public int MinQueue;
		public int MinRespawn;
		public int MinSpawn;
	}
}
