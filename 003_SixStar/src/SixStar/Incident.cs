/*
 * Tracks one wanted-level incident, holding its location, wanted level, the cops and enemies
 * involved and the units dispatched for it, and decides which unit to queue next.
 * CreateSpawnQueueItem is the entry point: it yields nothing unless vehicle groups are set, the
 * wanted level is positive, enemies exist and AboutToLoseWanted is false. It then tries a police
 * helicopter, then a SWAT helicopter, then a standard ground unit under the location cap. Each
 * item it creates joins its dispatched list, whose size limits later calls. Helicopter items reuse
 * static vehicle groups shared by every incident.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using SixStar.Helpers;
using SixStar.Objects;
using System.Collections.Generic;
using System.Linq;

namespace SixStar
{
    public class Incident
    {
        private const string PoliceHeliTag = "police_heli_npc";
        private const string SwatHeliTag = "swat_heli_npc";

        /// <summary>
        /// Static settings shared by every incident; both distances are fixed at 250 and both queue
        /// bounds at 1.
        /// </summary>
        public static readonly LocationVehicleGroup PoliceHeliLVG = new LocationVehicleGroup(PoliceHeliTag, new VehicleSpawnInfo()
        {
            MinDistance = 250,
            MaxDistance = 250,
            MinQueue = 1,
            MaxQueue = 1,
            MinSpawn = 45,
            MaxSpawn = 60,
            MaxRespawn = 45,
            MinRespawn = 60,
        });

        public static readonly LocationVehicleGroup SwatHeliLVG = new LocationVehicleGroup(SwatHeliTag, new VehicleSpawnInfo()
        {
            MinDistance = 250,
            MaxDistance = 250,
            MinQueue = 1,
            MaxQueue = 1,
            MinSpawn = 60,
            MaxSpawn = 75,
            MaxRespawn = 60,
            MinRespawn = 75,
        });

        /// <summary>
        /// Shared by every incident; CreateHelicopterSpawnItem empties and refills these on each
        /// call, so each holds only the latest chosen helicopter.
        /// </summary>
        private static readonly VehicleGroups PoliceHeliVG = new VehicleGroups(PoliceHeliTag);
        private static readonly VehicleGroups SwatHeliVG = new VehicleGroups(SwatHeliTag);

        /// <summary>
        /// Compared with the raw size of the dispatched lists, so entries flagged Delete still
        /// count towards these caps.
        /// </summary>
        public static int MaxPoliceHeliToSpawn = 1;
        public static int MaxSwatHeliToSpawn = 1;

        public static int PoliceHeliWantedLevel = 3;
        public static int SwatHeliWantedLevel = 4;

        /// <summary>
        /// A negative threshold turns drive-bys off; the helicopter threshold of 0 passes at any
        /// wanted level of 0 or more. Example: threshold 4 with WantedLevel 3 gives false.
        /// </summary>
        public static int DriveByWantedLevel = 4;
        public static int DriveByWantedLevelHeli = 0;

        public enum SpawnType
        {
            None,
            Standard,
            PoliceHelicopter,
            SwatHelicopter,
            AuxSwatHelicopter
        }

        /// <summary>
        /// While null, CreateSpawnQueueItem returns nothing; null helicopter lists only block that
        /// helicopter type.
        /// </summary>
        public List<LocationVehicleGroup> LVGList = null;
        public readonly List<Spawned> UnitsDispatched = new List<Spawned>();
        public readonly List<Spawned> PoliceHeliDispatched = new List<Spawned>();
        public readonly List<Spawned> SwatHeliDispatched = new List<Spawned>();
        public List<DispatchGroup> PoliceHeliList = null;
        public List<DispatchGroup> SwatHeliList = null;

        #region Increment Variables
        public int CopsKilled;
        public int WantedLevel;
        public int LastWantedLevel;
        public bool CopsInCombat;
        public bool CopsAreSearching;
        public bool AboutToLoseWanted;
        #endregion Increment Variables

        public readonly HashSet<Ped> Cops = new HashSet<Ped>();
        public IEnumerable<Ped> CopsAlive => Cops.Where(p => !p.IsInjured);

        public readonly HashSet<Ped> Enemies = new HashSet<Ped>();
        /// <summary>
        /// Also leaves out Me.Ped even if it was added to Enemies.
        /// </summary>
        public IEnumerable<Ped> EnemiesAlive => Enemies.Where(p => !p.IsInjured && p != Me.Ped);

        /// <summary>
        /// Counts only live entries, those not flagged Delete and holding a Vehicle.
        /// </summary>
        public int UnitsSpawnedCount => UnitsDispatched.Where(s => !s.Delete && s.Vehicle != null).Count();
        public int PoliceHeliSpawnedCount => PoliceHeliDispatched.Where(s => !s.Delete && s.Vehicle != null).Count();
        public int SwatHeliSpawnedCount => SwatHeliDispatched.Where(s => !s.Delete && s.Vehicle != null).Count();

        public bool DriveBysAuthorized => DriveByWantedLevel >= 0 && WantedLevel >= DriveByWantedLevel;
        public bool DriveBysAuthorizedHeli => DriveByWantedLevelHeli >= 0 && WantedLevel >= DriveByWantedLevelHeli;

        public int LastSeenTime;
        public Vector3 Location = Vector3.Zero;
        public string LocationName = string.Empty;
        public string LastLocationName = string.Empty;
        public Vector3 LastSeenPosition = Vector3.Zero;

        public Blip WantedRadiusBlip;
        public int WantedRadiusBlipFlashTime;
        public bool WantedRadiusBlipColorRed = false;

        public Incident(Vector3 location, int wantedLvl = 1)
        {
            Location = location;

            WantedLevel = wantedLvl;
            // The kill count starts at the threshold for the starting level rather than zero.
            CopsKilled = IncidentManager.GetWantedLevelKillThreshold(wantedLvl);

            LastSeenTime = GTA.Time.Current;
            LastSeenPosition = location;
        }

        public Spawned CreateSpawnQueueItem()
        {
            if (LVGList == null) return null;
            if (WantedLevel <= 0) return null;
            if (Enemies.Count == 0) return null;
            if (AboutToLoseWanted) return null;

            Spawned newUnitDispatch = null;

            // Police helicopters come first: the level must reach the threshold and the dispatched
            // list must be under its cap.
            if (WantedLevel >= PoliceHeliWantedLevel && PoliceHeliDispatched.Count < MaxPoliceHeliToSpawn)
            {
                // Also requires that Me.IsWanted is false or that the game's own dispatch assigns
                // no police helicopters at the current level.
                if (!Me.IsWanted || NativeFunc.GetNumberOfResourcesAssignedToWantedLvl(DispatchType.DT_PoliceHelicopter) == 0)
                {
                    newUnitDispatch = CreateHelicopterSpawnItem(SpawnType.PoliceHelicopter);
                    if (newUnitDispatch != null)
                    {
                        PoliceHeliDispatched.Add(newUnitDispatch);
                        // Returning here means one call queues at most one item, and helicopters
                        // take precedence over ground units.
                        return newUnitDispatch;
                    }
                }
            }

            if (WantedLevel >= SwatHeliWantedLevel && SwatHeliDispatched.Count < MaxSwatHeliToSpawn)
            {
                if (!Me.IsWanted || NativeFunc.GetNumberOfResourcesAssignedToWantedLvl(DispatchType.DT_SwatHelicopter) == 0)
                {
                    newUnitDispatch = CreateHelicopterSpawnItem(SpawnType.SwatHelicopter);
                    if (newUnitDispatch != null)
                    {
                        SwatHeliDispatched.Add(newUnitDispatch);
                        return newUnitDispatch;
                    }
                }
            }

            // Below level 3, half the known cops minus (level - 1) is taken off the cap, floored
            // at 0. Example: 10 cops at level 1 gives 5, at level 2 gives 4; level 3 or higher
            // gives 0.
            int copsLostCount = WantedLevel < 3 ? System.Math.Max((Cops.Count / 2) - (WantedLevel - 1), 0) : 0;

            // The larger of this incident's dispatch count and the global spawned count without
            // live helicopters must stay below the location cap less copsLostCount. Example: cap 6
            // with copsLostCount 4 allows only 2.
            if (System.Math.Max(UnitsDispatched.Count, SixStarResponse.CurrentlySpawned - PoliceHeliSpawnedCount - SwatHeliSpawnedCount) < SpawnQueue.GetMaxCapForLocation(LVGList) - copsLostCount)
            {
                newUnitDispatch = CreateStandardSpawnItem();
                if (newUnitDispatch != null) UnitsDispatched.Add(newUnitDispatch);
            }

            return newUnitDispatch;
        }

        private Spawned CreateStandardSpawnItem()
        {
            try
            {
                if (LVGList == null) return null;

                // The out parameter returns the location group whose SpawnInfo sets the spawn time
                // below.
                VehicleGroups vgroup = SixStarResponse.GetRandomVehicleGroups(LVGList, out LocationVehicleGroup group);
                if (vgroup == null) return null;

                int vindex = vgroup.Vehicles.GetRandomIndex();
                int spawnTime = SixStarResponse.CalculateSpawnTime(group.SpawnInfo, false);

                Spawned newSpawn = new Spawned()
                {
                    Vinfo = vgroup.Vehicles.List[vindex].Item1,
                    VSpawn = vgroup,
                    VSpawnLimits = vgroup.Vehicles.List[vindex].Item2,
                    Lvg = group,
                    CreateAt = spawnTime,
                    Incident = this,
                };

                if (string.IsNullOrEmpty(newSpawn.VehicleName))
                    newSpawn.VehicleName = newSpawn.Vinfo.VehicleString;

                // Entries whose vehicle is "None" produce no spawn, letting the caller return null
                // for this call.
                if (newSpawn.Vinfo.Vehicle == "None") return null;
                if (!SpawnQueue.CanSpawnQueuedItem(newSpawn, false)) return null;
                return newSpawn;
            }
            catch (System.Exception e)
            {
                // Any failure while building the item is logged and treated as no spawn, so the
                // caller's loop continues.
                Log.Write(true, Log.Level.ERROR, nameof(IncidentManager), e.ToString());
                return null;
            }
        }

        private Spawned CreateHelicopterSpawnItem(SpawnType type)
        {
            VehicleGroups heliVG;
            LocationVehicleGroup heliLVG;
            DispatchGroup dispatchGroup;

            switch (type)
            {
                case SpawnType.PoliceHelicopter:
                    if (PoliceHeliList == null) return null;
                    heliVG = PoliceHeliVG;
                    heliLVG = PoliceHeliLVG;
                    // The dispatch group and then its vehicle are each picked at random from the
                    // configured lists.
                    dispatchGroup = PoliceHeliList.RandomElement();
                    break;

                case SpawnType.SwatHelicopter:
                    if (SwatHeliList == null) return null;
                    heliVG = SwatHeliVG;
                    heliLVG = SwatHeliLVG;
                    dispatchGroup = SwatHeliList.RandomElement();
                    break;

                default: return null;
            }

            // A fresh default limit object is created for each helicopter item rather than taken
            // from configuration.
            var limit = new VehicleSpawnLimits();
            var vinfo = dispatchGroup.VehicleInfos.RandomElement();

            // After this the shared group holds exactly the chosen helicopter, so the spawned item
            // can only use that vehicle.
            heliVG.Vehicles.Clear();
            heliVG.Vehicles.Add(new System.Tuple<VehicleInfo, VehicleSpawnLimits>(vinfo, limit), 1);
            // Registers the group under its tag, replacing whatever an earlier call or incident
            // stored there.
            Storage.VGroupDictionary[heliVG.Tag] = heliVG;

            int spawnTime = SixStarResponse.CalculateSpawnTime(heliLVG.SpawnInfo, false);

            // Only helicopter items set IncidentSpawnType; standard items keep the default value.
            Spawned newSpawn = new Spawned()
            {
                Vinfo = vinfo,
                VSpawn = heliVG,
                VSpawnLimits = limit,
                Lvg = heliLVG,
                CreateAt = spawnTime,
                Incident = this,
                IncidentSpawnType = type,
            };

            if (string.IsNullOrEmpty(newSpawn.VehicleName))
                newSpawn.VehicleName = newSpawn.Vinfo.VehicleString;

            // A refusal returns null, letting CreateSpawnQueueItem fall through to the SWAT
            // helicopter or the standard unit.
            if (!SpawnQueue.CanSpawnQueuedItem(newSpawn, false)) return null;
            return newSpawn;
        }
    }
}
