/*
 * Holds AI settings for one vehicle hash: flee thresholds by wanted level, zones that cancel
 * fleeing, search radius, countermeasures, refuel and cooldown timing, gunner roles, and weapon
 * loadouts for the stock and modded vehicle.
 */
using GTA;
using SixStar.Enums;
using System.Collections.Generic;

namespace SixStar.Objects
{
    public struct VehicleAIInfo
    {
        public int VehicleHash;
        public VehicleAIType Type;
        public int FleesAtThisWantedLevelAndLower;
        public int DontFleeAtThisWantedLevelAndHigher;
        public List<string> DontFleeInResponseZones;
        public int SearchRadius;
        public int Countermeasures;
        public int RefuelTimer;
        public int CooldownRate; // ms
        public bool PilotGunner;
        public bool SecondaryGunner;
        public VehicleLoadoutInfo Loadout;
        public int Mod;
        public VehicleModType ModType;
        public VehicleLoadoutInfo ModkitLoadout;

        /// <summary>
        /// Only the hash and type are taken as arguments; every other field gets a fixed default.
        /// Mod, SearchRadius and ModType start at -1, with ModType cast from -1 whether or not the
        /// enum names it. Both loadouts start as new empty VehicleLoadoutInfo values.
        /// </summary>
        public VehicleAIInfo(int hash = 0, VehicleAIType type = VehicleAIType.None)
        {
            VehicleHash = hash;
            Type = type;
            FleesAtThisWantedLevelAndLower = 0;
            DontFleeAtThisWantedLevelAndHigher = 1;
            DontFleeInResponseZones = new List<string>();
            SearchRadius = -1;
            Countermeasures = 0;
            RefuelTimer = 120;
            CooldownRate = 1000;
            PilotGunner = true;
            SecondaryGunner = false;
            Loadout = new VehicleLoadoutInfo();
            Mod = -1;
            ModType = (VehicleModType)(-1);
            ModkitLoadout = new VehicleLoadoutInfo();
        }
    }
}
