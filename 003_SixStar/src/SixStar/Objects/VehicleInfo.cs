/*
 * Describes one spawnable vehicle type: its model, the weighted ped pools per seat and for
 * paratroopers, blips and gunner settings, paint and livery choices, extras, modkits and despawn
 * distance. The constructor sets defaults and creates empty collections for every collection
 * except Peds, which starts null. As with the ped and loadout infos, equality and hashing go by
 * tag alone.
 */
using GTA;
using SixStar.Enums;
using System.Collections.Generic;
using System.Drawing;

namespace SixStar.Objects
{
    public struct VehicleInfo
    {
        /// <summary>
        /// The constructor picks RandomizeIfNoModkit as the default.
        /// </summary>
        public enum LiveryMode
        {
            NeverRandomize,
            RandomizeIfNoModkit,
            AlwaysRandomize
        }
        /// <summary>
        /// Paint comes in three forms: ColorSet holds indexed colors for five slots, ModkitColorSet
        /// holds colors with paint types, and CustomColorSet holds RGB values as
        /// System.Drawing.Color.
        /// </summary>
        public struct ColorSet
        {
            public int PrimaryColor;
            public int SecondaryColor;
            public int PearlescentColor;
            public int RimColor;
            public int TrimColor;
        }

        public struct ModkitColorSet
        {
            public int PrimaryColor;
            public int PrimaryPaintType;
            public int PrimaryPearlescentColor;
            public int SecondaryColor;
            public int SecondaryPaintType;
        }

        public struct CustomColorSet
        {
            public Color PrimaryColor;
            public Color SecondaryColor;
        }

        private string tag;
        public string Tag { get => tag; private set => tag = value; }

        private Model vehicle;
        public Model Vehicle { get => vehicle; set => vehicle = value; }
        private string vstr;
        public string VehicleString { get => vstr; set => vstr = value; }
        /// <summary>
        /// Computed on every read from the current model through GTA.Vehicle.GetModelDisplayName;
        /// nothing is stored.
        /// </summary>
        public string VehicleName { get => GTA.Vehicle.GetModelDisplayName(Vehicle); }

        public int MaxPassengers;
        /// <summary>
        /// Each seat gets its own weighted pool, so different seats can draw from different ped
        /// infos.
        /// </summary>
        public Dictionary<VehicleSeat, WeightedList<PedSpawnInfo>> Peds;
        /// <summary>
        /// A HashSet, so each ped model is listed once however many seats or infos use it.
        /// </summary>
        public HashSet<Model> PedModels;

        public BlipInfo? BlipInfo;
        public BlipInfo? GunnerBlipInfo;
        public int GunnerAccuracy;
        public int GunnerShootRate;
        public List<VehicleSeat> GunnerSeats;
        public FiringPattern GunnerFiringPattern;

        public int ParatrooperAmount;
        public int ParachuteTintIndex;
        public WeightedList<PedSpawnInfo> ParatrooperPeds;

        public bool RandomColorVariation;
        public LiveryMode RandomLivery;
        public List<int> ColorVariations;
        public List<ColorSet> VehicleColorSets;
        public List<CustomColorSet> CustomColorSets;
        public List<ModkitColorSet> ModkitColorSets;
        /// <summary>
        /// Extras pair an index with a bool, while Modkits and Liveries are int pairs. All three
        /// are lists, so a key may repeat.
        /// </summary>
        public List<KeyValuePair<int, bool>> Extras;
        public List<KeyValuePair<int, int>> Modkits;
        public List<KeyValuePair<int, int>> Liveries;
        public string ForceSirenHash;
        public int LicensePlateIndex;
        public bool BulletProofTires;
        public CrClipDictionary? K9Animation;

        public bool VMS; // Vehicle Modification System
        public bool ModifyPopCycle;
        public float DespawnDistance;

        public VehicleInfo(string tag)
        {
            Tag = tag;
            Vehicle = new Model();
            VehicleString = string.Empty;
            MaxPassengers = 0;
            // Peds alone starts null rather than empty.
            Peds = null;
            PedModels = new HashSet<Model>();
            BlipInfo = null;
            GunnerBlipInfo = null;
            GunnerAccuracy = 12;
            GunnerShootRate = 50;
            GunnerSeats = new List<VehicleSeat>();
            GunnerFiringPattern = FiringPattern.BurstFire;
            ParatrooperAmount = 6;
            ParachuteTintIndex = 6;
            ParatrooperPeds = new WeightedList<PedSpawnInfo>();
            RandomColorVariation = true;
            RandomLivery = LiveryMode.RandomizeIfNoModkit;
            ColorVariations = new List<int>();
            VehicleColorSets = new List<ColorSet>();
            CustomColorSets = new List<CustomColorSet>();
            ModkitColorSets = new List<ModkitColorSet>();
            Extras = new List<KeyValuePair<int, bool>>();
            Modkits = new List<KeyValuePair<int, int>>();
            Liveries = new List<KeyValuePair<int, int>>();
            ForceSirenHash = string.Empty;
            LicensePlateIndex = 0;
            BulletProofTires = false;
            K9Animation = null;
            VMS = false;
            ModifyPopCycle = false;
            DespawnDistance = 300;
        }

        public override bool Equals(object obj)
        {
            if (obj is VehicleInfo info)
                return info.Tag == Tag;
            return false;
        }

        public override int GetHashCode()
        {
            return Tag.GetHashCode();
        }
    }

}
