/*
 * Holds one location's dispatch setup: spawn, roadblock and helicopter groups keyed by response
 * weight, height and speed, plus emergency group lists. Default builds a fresh set of empty
 * collections on every access. The named constructor copies that default and then sets the name.
 */
using System.Collections.Generic;

namespace SixStar.Objects
{
    public struct LocationConfig
    {
        private string cd;

        public Dictionary<(Enums.ResponseWeight, Enums.ResponseHeight, Enums.ResponseSpeed), List<List<LocationVehicleGroup>>> SpawnDict;
        public Dictionary<(Enums.ResponseWeight, Enums.ResponseHeight, Enums.ResponseSpeed), List<List<DispatchGroup>>> RoadblockDict;
        public Dictionary<(Enums.ResponseWeight, Enums.ResponseHeight, Enums.ResponseSpeed), List<List<DispatchGroup>>> SwatHeliDict;
        public Dictionary<(Enums.ResponseWeight, Enums.ResponseHeight, Enums.ResponseSpeed), List<List<DispatchGroup>>> CopHeliDict;

        public List<DispatchGroup> PoliceEmergency;
        public List<DispatchGroup> FireEmergency;
        public List<DispatchGroup> EmsEmergency;
        public string Name
        {
            get
            {
                return cd;
            }
            set
            {
                cd = value;
            }
        }

        public LocationConfig(string name)
        {
            // Assigning this from Default gives every field its empty collection first, so no
            // dictionary or list is left null before Name is overwritten.
            this = Default;
            Name = name;
        }

        /// <summary>
        /// A new instance is built on each access, so separate configs don't share collections.
        /// Copying a LocationConfig value does share them, since the fields hold references.
        /// </summary>
        public static LocationConfig Default { get
            {
                return new LocationConfig
                {
                    Name = "none",

                    SpawnDict = new Dictionary<(Enums.ResponseWeight, Enums.ResponseHeight, Enums.ResponseSpeed), List<List<LocationVehicleGroup>>>(),
                    RoadblockDict = new Dictionary<(Enums.ResponseWeight, Enums.ResponseHeight, Enums.ResponseSpeed), List<List<DispatchGroup>>>(),
                    SwatHeliDict = new Dictionary<(Enums.ResponseWeight, Enums.ResponseHeight, Enums.ResponseSpeed), List<List<DispatchGroup>>>(),
                    CopHeliDict = new Dictionary<(Enums.ResponseWeight, Enums.ResponseHeight, Enums.ResponseSpeed), List<List<DispatchGroup>>>(),

                PoliceEmergency = new List<DispatchGroup>(),
                    FireEmergency = new List<DispatchGroup>(),
                    EmsEmergency = new List<DispatchGroup>()
                };
            }
        }
    }
}
