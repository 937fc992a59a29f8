using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using SixStar.Objects;

namespace SixStar
{
    /// <summary>
    /// The roadblocks the game's dispatch has set up, as the auxiliary plugin reports them.
    /// </summary>
    public static class Roadblocks
    {
        /// <summary>
        /// The game's spike strip.
        /// </summary>
        public static readonly Model SpikeModel = new Model("p_ld_stinger_s");

        private static readonly List<DispatchRoadblock> ActiveRoadblocks = new List<DispatchRoadblock>();

        /// <summary>
        /// Takes a roadblock the game has dispatched into the list of standing roadblocks.
        /// </summary>
        public static void AddSpawnRequest(DispatchRoadblock roadblock)
        {
            lock (ActiveRoadblocks)
            {
                ActiveRoadblocks.Add(roadblock);
            }

            Log.Write(Log.Level.DEBUG, nameof(Roadblocks), $"Roadblock of {roadblock.VehicleSetName} at {roadblock.Position}: {roadblock.Vehicles?.Length ?? 0} vehicles, {roadblock.Peds?.Length ?? 0} peds, {roadblock.Props?.Length ?? 0} props{(roadblock.IsSpikeStrip ? ", spike strip" : "")}");
        }

        /// <summary>
        /// Where the standing roadblocks are. A roadblock stands while any of its vehicles or
        /// props still exists; the others are dropped here.
        /// </summary>
        public static IEnumerable<Vector3> RoadblockLocations
        {
            get
            {
                lock (ActiveRoadblocks)
                {
                    ActiveRoadblocks.RemoveAll(r => !IsStanding(r));
                    return ActiveRoadblocks.Select(r => r.Position).ToList();
                }
            }
        }

        private static bool IsStanding(DispatchRoadblock roadblock)
            => (roadblock.Vehicles?.Any(v => v.IsUsable()) ?? false)
                || (roadblock.Props?.Any(p => p.IsUsable()) ?? false);
    }
}
