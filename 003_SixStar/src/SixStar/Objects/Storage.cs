using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;

namespace SixStar.Objects
{
    /// <summary>
    /// A collection of Dictionaries to account for our different parsing requirements.
    /// </summary>
    public static class Storage
    {
        /// <summary>
        /// Dictionary to hold the zone pointer and tags set up in the Response.xml
        /// </summary>
        public static Dictionary<string, HashSet<string>> ResponseZones;

        /// <summary>
        /// Dictionary to hold the Vehicle Groups, filled out from DispatchGroup.xml
        /// </summary>
        public static Dictionary<string, VehicleGroups> VGroupDictionary;

        /// <summary>
        /// Dictionary to hold the information about spikes, filled out from DispatchGroup.xml
        /// </summary>
        public static Dictionary<string, ResponseProps> ResponsePropsDictonary;

        /// <summary>
        /// Dictionaries declared without an initializer are null until assigned, so any lookup
        /// before loading throws. Those with initializers exist from the first use of the class.
        /// </summary>
        public static Dictionary<string, ResponseBarrierTypeSets> ResponseBarrierTypeSetsDictonary;

        /// <summary>
        /// Dictionary to hold the information about roadblock types.
        /// </summary>
        public static Dictionary<string, ResponseRoadblocks> ResponseRoadblocksDictonary;

        /// <summary>
        /// Dictionary to hold the information about different agencies, filled out from DispatchGroup.xml
        /// </summary>
        public static Dictionary<string, DispatchGroup> DispatchGroupDictionary;
        
        /// <summary>
        /// Dictionary to hold the location/dispatch set dependency pointers.
        /// </summary>
        public static Dictionary<string, LocationConfig> LocationConfigDictionary;
        /// <summary>
        /// This is kept apart from LocationConfigDictionary even though the value type is the same,
        /// so equal keys can map to different configs in the two tables.
        /// </summary>
        public static Dictionary<string, LocationConfig> DispatchLocationConfigDictionary;

        /// <summary>
        /// Our more detailed list of allowed vehicles.
        /// </summary>
        public static Dictionary<string, VehicleInfo> VehicleInfoDictionary;

        /// <summary>
        /// Our list of categorized model heavy classes being used.
        /// </summary>
        public static Dictionary<string, HashSet<int>> HeavyClassDictionary;

        /// <summary>
        /// Our dictionary of pointers to the related XML node data.
        /// </summary>
        public static Dictionary<string, ResponseSpawnInfo> ResponseSpawnInfoDictionary;

        public static Dictionary<string, LoadoutInfo> LoadoutDictionary;

        /// <summary>
        /// Our dictionary of more detailed PedSpawning info.
        /// </summary>
        public static Dictionary<string, PedSpawnInfo> PedSpawnInfoDictionary;

        /// <summary>
        /// The same ped info is also keyed by Model, for lookup from a spawned entity's model.
        /// </summary>
        public static Dictionary<Model, PedSpawnInfo> PedSpawnInfoModelDictionary;

        /// <summary>
        /// AIs are not meant for data outside of the AIPhase.cs script, and this dictionary will break.
        /// Using this as our Storage medium for all of the Vehicle AI information.
        /// </summary>
        public static Dictionary<Model, VehicleAIInfo> AIDictionary;

        /// <summary>
        /// Our intervals for VMS AIs.
        /// </summary>
        public static Dictionary<string, int> AIScriptIntervals;

        /// <summary>
        /// Tracks the current missionphase for VMS AIs.
        /// </summary>
        public static Dictionary<string, int> AIPhases;

        /// <summary>
        /// Null until assigned, like the other fields without an initializer.
        /// </summary>
        public static List<LocationVehicleGroup> CurrentLocationVGroupList;

        /// <summary>
        /// Track the maximum number of vehicles we set up.
        /// </summary>
        public static int[] GlobalMaxVehicles = new int[11];

        /// <summary>
        /// A List allows duplicates, so adding the same ped twice keeps two entries.
        /// </summary>
        public static List<Ped> MountedGunners = new List<Ped>();

        public static Dictionary<Vehicle, VehicleInfo> MountedGunnerVehicles = new Dictionary<Vehicle, VehicleInfo>();

        public static Dictionary<Model, VehicleInfo> VehicleAmbientMonitor;

        public static VMSInfo VMSInfoStorage;

        public static Dictionary<string, GlobalVehicleSpawnLimits> GlobalLimiter = new Dictionary<string, GlobalVehicleSpawnLimits>();

        public static List<ScriptReplacementSet> ScriptReplacementSets = new List<ScriptReplacementSet>();

        /// <summary>
        /// RectangleF is axis-aligned, so each special zone is an unrotated rectangle in X/Y only.
        /// </summary>
        public static List<(RectangleF, string)> SpecialSeaZones = new List<(RectangleF, string)>();

        public static List<(RectangleF, string)> SpecialLandZones = new List<(RectangleF, string)>();

        /// <summary>
        /// Sets a bind to different symbols.
        /// </summary>
        public static Dictionary<string, string> ZoneAssignments = new Dictionary<string, string>();

        /// <summary>
        /// This defines that standard distribution of AI in preset locations.
        /// Min and max spawn times in seconds.
        /// </summary>
        public static Dictionary<string, (int, int)> ZoneSpawnDelays = new Dictionary<string, (int, int)>();
    }
}
