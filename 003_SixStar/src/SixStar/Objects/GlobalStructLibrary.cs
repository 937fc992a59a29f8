using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using SixStar.Enums;

namespace SixStar.Objects
{
    /// <summary>
    /// Struct representing the information about a weapon (or weapon component), that an NPC can possess.
    /// </summary>
    public struct WeaponInfo
    {
        public int Ammo;

        public WeaponHash Hash;

        /// <summary>
        /// A list representing the attachable components, and their odds of spawning with the gun
        /// </summary>
        public Dictionary<int, double> Components;



        /// <summary>
        /// Initializes the Struct, it takes two values. A weaponHash and an int.
        /// </summary>
        /// <param name="hash">A pointer to the weapon hash that will be used to spawn the weapon.</param>
        /// <param name="a">The amount of ammo the weapon will have.</param>
        public WeaponInfo(int hash, int a = 9000)
        {
            // The int is cast straight to WeaponHash, so any value is accepted here, including one
            // that matches no weapon.
            Hash = (WeaponHash)hash;

            Ammo = a;

            // The capacity of 7 is only a starting size; the dictionary still grows past seven
            // components.
            Components = new Dictionary<int, double>(7);
        }

        /// <summary>
        /// Adds a component to the list of attachments to one weapon in our struct.
        /// </summary>
        /// <param name="component">The attachment hash</param>
        public void AddComponent(string component, double odds = 1)
        {
            // Components is null in a default(WeaponInfo), so call this only on an instance built
            // with the constructor. Dictionary.Add throws if the same component hash is added
            // twice.
            Components.Add(Extensions.ToHash(component), odds);
        }

        public void AddComponent(string component, string oddsString)
        {
            // If TryParse fails, odds is left at 0, so an unreadable odds string still adds the
            // component, with zero odds, instead of failing. Parsing uses the current culture.
            double.TryParse(oddsString, out double odds);
            Components.Add(Extensions.ToHash(component), odds);
        }
    }

    /// <summary>
    /// Spawn settings for vehicles, identified by a tag.
    /// </summary>
    public struct ResponseSpawnInfo
    {
        /// <summary>
        /// Our UID for the struct
        /// </summary>
        public string Tag { get; private set; }

        public VehicleSpawnInfo VehSpawnInfo;

        public ResponseSpawnInfo(string t, int minQ, int maxQ, int minSpawn, int maxSpawn, int minResp, int maxResp, int minDist, int maxDist)
        {
            Tag = t;

            VehSpawnInfo = new VehicleSpawnInfo()
            {
                MinQueue = minQ,
                MaxQueue = maxQ,
                MinSpawn = minSpawn,
                MaxSpawn = maxSpawn,
                MinRespawn = minResp,
                MaxRespawn = maxResp,
                MinDistance = minDist,
                MaxDistance = maxDist
            };
        }

        /// <summary>
        /// Equality and hashing use Tag alone, so two entries with the same tag count as equal even
        /// when their spawn numbers differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ResponseSpawnInfo)
            {
                return ((ResponseSpawnInfo)obj).Tag == Tag;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Tag is null in a default(ResponseSpawnInfo), so hashing a value that was not built
            // with the constructor throws.
            return Tag.GetHashCode();
        }
    }

    public class LocationVehicleGroup
    {
        public VehicleSpawnInfo SpawnInfo;

        public int ActualMax;

        public string Tag { get; private set; }

        public LocationVehicleGroup(string t, int minQ, int maxQ, int minSpawn, int maxSpawn, int minResp, int maxResp, int minDist, int maxDist)
        {
            // Tags are lowercased, so tags that differ only in case count as the same group. A
            // null tag throws here.
            Tag = t.ToLowerInvariant();
            SpawnInfo = new VehicleSpawnInfo()
            {
                MinQueue = minQ,
                MaxQueue = maxQ,
                MinSpawn = minSpawn,
                MaxSpawn = maxSpawn,
                MinRespawn = minResp,
                MaxRespawn = maxResp,
                MinDistance = minDist,
                MaxDistance = maxDist
            };
        }

        public LocationVehicleGroup(string t, VehicleSpawnInfo vsi)
        {
            Tag = t.ToLowerInvariant();
            SpawnInfo = vsi;
        }

        public void NewMax()
        {
            // ActualMax stays 0 until this runs. It is drawn from the queue bounds, not from
            // MinSpawn/MaxSpawn.
            ActualMax = RandomNumber.Get(SpawnInfo.MinQueue, SpawnInfo.MaxQueue);
            Log.Write(false, Log.Level.DEBUG, nameof(NewMax),
                $"New Max for {Tag} changed to: {ActualMax}. Min: {SpawnInfo.MinQueue} Max: {SpawnInfo.MaxQueue}");
        }

        public override bool Equals(object obj)
        {
            return obj is LocationVehicleGroup group && group.Tag == Tag;
        }

        public override int GetHashCode()
        {
            return Tag.GetHashCode();
        }
        
    }

    /// <summary>
    /// Global vehicle limit. Used to limit the amount of vehicles for different agencies.
    /// </summary>
    public class GlobalVehicleSpawnLimits
    {
        private int _currentlySpawned = 0;

        /// <summary>
        /// Number of vehicles currently spawned; never below zero.
        /// </summary>
        public int CurrentlySpawned
        {
            get { return _currentlySpawned; }
            // Negative values are stored as 0, so decrementing past zero is absorbed: 0 - 1 stores
            // 0.
            set { _currentlySpawned = (value <= 0) ? 0 : value; }
        }
    }

    public class VehicleSpawnLimits
    {
        /// <summary>
        /// The actual number of vehicles who can spawn in this group.
        /// </summary>
        public int Limit;
        
        private int _currentlySpawned = 0;

        /// <summary>
        /// Number of vehicles currently spawned; never below zero.
        /// </summary>
        public int CurrentlySpawned
        {
            get { return _currentlySpawned; }
            // Same clamp as the global counter. Limit is not checked here, so the count can go
            // above it.
            set { _currentlySpawned = (value <= 0) ? 0 : value; }
        }

        /// <summary>
        /// "None" is the value used when no global limit group is assigned.
        /// </summary>
        public string GlobalGroupLimitType = "None";
    }

    /// <summary>
    /// Group for an entire weighted list of vehicles.
    /// </summary>
    public class VehicleGroups
    {
        public string Tag { get; private set; }

        /// <summary>
        /// Each vehicle carries its own VehicleSpawnLimits, so per-vehicle counts are kept apart
        /// from the group totals below.
        /// </summary>
        public WeightedList<System.Tuple<VehicleInfo, VehicleSpawnLimits>> Vehicles = new WeightedList<System.Tuple<VehicleInfo, VehicleSpawnLimits>>();

        private int _currentlySpawned = 0;
        private int _currentlyInSpawnQueue = 0;

        public VehicleGroups(string tag)
        {
            Tag = tag;
        }

        public int CurrentlySpawned
        {
            get => _currentlySpawned;
            // Both group counters clamp at zero in the same way as the spawn limit classes.
            set => _currentlySpawned = (value <= 0) ? 0 : value;
        }

        public int CurrentlyInSpawnQueue
        {
            get => _currentlyInSpawnQueue;
            set => _currentlyInSpawnQueue = (value <= 0) ? 0 : value;
        }

        public override bool Equals(object obj)
        {
            return obj is VehicleGroups groups && groups.Tag == Tag;
        }

        public override int GetHashCode()
        {
            return Tag.GetHashCode();
        }
    }

    public struct ResponseProps
    {
        private string s;

        /// <summary>
        /// Pointer to this struct.
        /// </summary>
        public string Tag { get => s; private set => s = value; }

        public Model Model;

        public ModelMeasure Measure;

        public ModelHeading Heading;

        public float Separation;

        public bool IsSpike;

        public bool IsDynamic;

        /// <summary>
        /// A default(ResponseProps) instead has a null Tag and IsDynamic false; only this
        /// constructor sets the defaults below.
        /// </summary>
        public ResponseProps(string tag)
        {
            Tag = tag;
            // The model defaults to the spike model while IsSpike stays false, so IsSpike has to
            // be set separately for a prop to be treated as a spike.
            Model = Roadblocks.SpikeModel;
            Measure = ModelMeasure.Length;
            Heading = ModelHeading.YSide;
            Separation = 0.0f;
            IsSpike = false;
            IsDynamic = true;
        }

        public override bool Equals(object obj)
        {
            if (obj is ResponseProps)
            {
                return ((ResponseProps)obj).Tag == Tag;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return Tag.GetHashCode();
        }
    }

    public struct ResponseBarrierTypeSets
    {
        /// <summary>
        /// UID for this struct.
        /// </summary>
        private string t;

        /// <summary>
        /// The Pointer we'll match up from our XML node
        /// </summary>
        public string Tag
        {
            get => t; private set => t = value;
        }

        /// <summary>
        /// A list of barrier types that might show up at these roadblocks.
        /// </summary>
        public WeightedList<ResponseProps> Models;

        public ResponseBarrierTypeSets(string tag)
        {
            Tag = tag;

            Models = new WeightedList<ResponseProps>();
        }

        public override bool Equals(object obj)
        {
            if (obj is ResponseBarrierTypeSets)
            {
                return ((ResponseBarrierTypeSets)obj).Tag == Tag;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return Tag.GetHashCode();
        }
    }

    /// <summary>
    /// Model with spiceblocks
    /// </summary>
    public struct ResponseRoadblocks
    {
        /// <summary>
        /// A pointer to this struct.
        /// </summary>
        private string s;

        /// <summary>
        /// The Pointer we'll match up from our XML node
        /// </summary>
        public string Tag { get => s; private set => s = value; }
        public double Chance;

        public SpiceBlock FrontBlock;

        public SpiceBlock FrontBlock2;

        public SpiceBlock BackBlock;

        public SpiceBlock BackBlock2;

        public ResponseRoadblocks(string tag)
        {
            Tag = tag;

            // The float literal is widened to double, giving a chance of 1.0.
            Chance = 1.0f;
            FrontBlock = new SpiceBlock();
            FrontBlock2 = new SpiceBlock();
            BackBlock = new SpiceBlock();
            BackBlock2 = new SpiceBlock();
        }

        public override bool Equals(object obj)
        {
            if (obj is ResponseRoadblocks)
            {
                return ((ResponseRoadblocks)obj).Tag == Tag;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return Tag.GetHashCode();
        }
    }

    public struct DispatchGroup
    {
        private string t;

        public string Tag
        {
            get => t; private set => t = value;
        }

        /// <summary>
        /// Null means the group has no pilot configured.
        /// </summary>
        public PedSpawnInfo? Pilot;

        /// <summary>
        /// This group (CHP/LAPD/Military) might show up in any one of these classes.
        /// </summary>
        public List<VehicleInfo> VehicleInfos;

        /// <summary>
        /// This group possesses these peds
        /// </summary>
        public List<PedSpawnInfo> PedInfos;

        /// <summary>
        /// Object models used by this group.
        /// </summary>
        public List<Model> ObjectModels;

        /// <summary>
        /// What Agency is this?
        /// </summary>
        public string Agency;

        /// <summary>
        /// Any roadblock models they use.
        /// </summary>
        public List<ResponseRoadblocks> RoadblockSets;

        public List<ResponseBarrierTypeSets> BarrierTypeSets;

        /// <summary>
        /// Every list starts empty rather than null, so readers can enumerate them without a null
        /// check. This holds only for instances built with this constructor.
        /// </summary>
        public DispatchGroup(string tag)
        {
            Tag = tag;
            Pilot = null;
            VehicleInfos = new List<VehicleInfo>();
            PedInfos = new List<PedSpawnInfo>();
            ObjectModels = new List<Model>();
            Agency = "None";

            RoadblockSets = new List<ResponseRoadblocks>();
            BarrierTypeSets = new List<ResponseBarrierTypeSets>();
        }

        public override bool Equals(object obj)
        {
            if (obj is DispatchGroup)
            {
                return ((DispatchGroup)obj).Tag == Tag;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return Tag.GetHashCode();
        }
    }

    public struct ScriptReplacementSet
    {
        private string t;

        /// <summary>
        /// Pointer to this struct.
        /// </summary>
        public string ScriptName { get => t; private set => t = value; }

        /// <summary>
        /// Opcodes for replacing params of NATIVE_CREATE_PED
        /// </summary>
        public Dictionary<string, WeightedList<string>> CreatePed;

        /// <summary>
        /// Opcodes for replacing params of NATIVE_CREATE_VEHICLE
        /// </summary>
        public Dictionary<string, WeightedList<string>> CreateVehicle;

        /// <summary>
        /// Opcodes for Weapon Replacements
        /// </summary>
        public Dictionary<string, WeightedList<string>> GiveWeaponToPed;

        /// <summary>
        /// Opcodes for modifying the stream of requested models.
        /// </summary>
        public Dictionary<string, WeightedList<string>> ModelManagement;

        /// <summary>
        /// Opcodes for replaceing params of NATIVE_SET_CURRENT_PED_WEAPON
        /// </summary>
        public Dictionary<string, WeightedList<string>> SetCurrentPedWeapon;

        public Dictionary<string, WeightedList<string>> RegisterEntityForCutscene;

        public Dictionary<(string, string), WeightedList<string>> CreatePedInVehicle;

        public Dictionary<(string, string), WeightedList<string>> SetPedComponentVar;

        public Dictionary<string, WeightedList<string>> IsVehicleModel;

        public Dictionary<string, string> GetEntityModel;

        public ScriptReplacementSet(string tag)
        {
            ScriptName = tag;

            // Strips one ".ysc" suffix, with a case-sensitive match, so "abc.ysc" and "abc" give
            // the same ScriptName. The 4 is the length of ".ysc".
            if (ScriptName.EndsWith(".ysc"))
            {
                ScriptName = ScriptName.Substring(0, ScriptName.Length - 4);
            }

            // Every replacement table starts null, meaning that kind of call has no replacements;
            // readers must null-check each one before use.
            CreatePed = null;

            CreateVehicle = null;

            GiveWeaponToPed = null;

            ModelManagement = null;

            SetCurrentPedWeapon = null;

            RegisterEntityForCutscene = null;

            CreatePedInVehicle = null;

            SetPedComponentVar = null;

            IsVehicleModel = null;

            GetEntityModel = null;
        }

        /// <summary>
        /// Equality uses the trimmed ScriptName, so sets that differ only by the ".ysc" suffix
        /// count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ScriptReplacementSet)
            {
                return ((ScriptReplacementSet)obj).ScriptName == ScriptName;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return ScriptName.GetHashCode();
        }
    }
}
