/*
 * Holds a location configuration as read, with spawn, roadblock and helicopter tables and
 * emergency lists still written as string tags. Compile turns it into a LocationConfig whose
 * entries are looked up in Storage. First, ImportParent merges in the parent chain: it recurses so
 * the parent pulls in its own ancestors, then copies only the keys the child lacks, so the nearest
 * definition wins. Tags starting with '$' are then replaced from Variables. Unknown tags or
 * variables are logged and skipped rather than failing the whole location.
 */
using SixStar.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SixStar.Objects
{
    public struct RawLocationConfig
    {
        public string Name;
        public string Parent;
        public Dictionary<string, string> Variables;
        public Dictionary<(ResponseWeight weight, ResponseHeight height, ResponseSpeed speed), List<List<(string SpawnInfo, string VehicleInfo)>>> SpawnDict;
        public Dictionary<(ResponseWeight weight, ResponseHeight height, ResponseSpeed speed), List<List<(string SpawnInfo, string DispatchGroup)>>> RoadblockDict;
        public Dictionary<(ResponseWeight weight, ResponseHeight height, ResponseSpeed speed), List<List<(string SpawnInfo, string DispatchGroup)>>> SwatHeliDict;
        public Dictionary<(ResponseWeight weight, ResponseHeight height, ResponseSpeed speed), List<List<(string SpawnInfo, string DispatchGroup)>>> CopHeliDict;

        public List<string> PoliceEmergency;
        public List<string> FireEmergency;
        public List<string> EmsEmergency;

        /// <summary>
        /// Circular marks a config while it is importing its parent; ImportedParent marks one whose
        /// import has finished or been abandoned.
        /// </summary>
        private bool Circular;
        private bool ImportedParent;

        private void ImportParent(Dictionary<string, RawLocationConfig> rawConfigs)
        {
            if (ImportedParent)
                return;
            // The name walk checks the whole chain before any recursion. On a loop, the config
            // keeps only its own entries, and the flags are set so it is not tried again.
            if (Circular || HasCircularParent(rawConfigs))
            {
                Log.Write(false, Log.Level.ERROR, "RawLocationConfig", $"Location {Name} has circular dependencies");
                ImportedParent = true;
                Circular = false;
                return;
            }
            Circular = true;
            if (Parent == null)
            {
                ImportedParent = true;
                Circular = false;
                return;
            }
            // parent is a struct copy, so flags set during its import stay on the copy. Its
            // dictionaries and lists are shared references, though, so entries it gains from its
            // own ancestors also land in the stored config.
            if (!rawConfigs.TryGetValue(Parent, out RawLocationConfig parent))
            {
                Log.Write(false, Log.Level.ERROR, "RawLocationConfig", $"Location {Name} has nonexistent parent {Parent}");
                ImportedParent = true;
                Circular = false;
                return;
            }
            // The parent imports first, so whatever it inherits is passed on down. For example,
            // with C→B→A, B gets A's keys before C copies from B.
            parent.ImportParent(rawConfigs);
            foreach (var spawnInfo in parent.SpawnDict)
                SpawnDict.TryAdd(spawnInfo.Key, spawnInfo.Value);
            foreach (var dispatchInfo in parent.RoadblockDict)
                RoadblockDict.TryAdd(dispatchInfo.Key, dispatchInfo.Value);
            foreach (var dispatchInfo in parent.SwatHeliDict)
                SwatHeliDict.TryAdd(dispatchInfo.Key, dispatchInfo.Value);
            foreach (var dispatchInfo in parent.CopHeliDict)
                CopHeliDict.TryAdd(dispatchInfo.Key, dispatchInfo.Value);
            foreach (var variable in parent.Variables)
                Variables.TryAdd(variable.Key, variable.Value);
            // An empty emergency list takes over the parent's list object itself, not a copy.
            if (PoliceEmergency.Count == 0)
                PoliceEmergency = parent.PoliceEmergency;
            if (EmsEmergency.Count == 0)
                EmsEmergency = parent.EmsEmergency;
            if (FireEmergency.Count == 0)
                FireEmergency = parent.FireEmergency;
            Circular = false;
            ImportedParent = true;
        }

        /// <summary>
        /// Walks the parent chain by name and reports whether it revisits any location.
        /// </summary>
        private bool HasCircularParent(Dictionary<string, RawLocationConfig> rawConfigs)
        {
            // Seeding the set with Name catches a chain that leads back here. For A→B→A, seen
            // starts as {A}, B is added, then A fails to add, so the result is true. A parent name
            // that is missing from rawConfigs ends the walk with false; ImportParent logs that
            // case.
            var seen = new HashSet<string> { Name };
            var current = Parent;
            while (current != null && rawConfigs.TryGetValue(current, out RawLocationConfig next))
            {
                if (!seen.Add(current))
                    return true;
                current = next.Parent;
            }
            return false;
        }

        public LocationConfig Compile(Dictionary<string, RawLocationConfig> rawConfigs)
        {
            // The import must come first. Inherited keys are then resolved with this location's
            // Variables, which by then also hold any parent variables the child didn't define.
            ImportParent(rawConfigs);
            var location = new LocationConfig(Name);
            ResolveSpawnSet(SpawnDict, location.SpawnDict);
            ResolveDispatchSet(CopHeliDict, location.CopHeliDict);
            ResolveDispatchSet(RoadblockDict, location.RoadblockDict);
            ResolveDispatchSet(SwatHeliDict, location.SwatHeliDict);
            ResolveEmergencySet(PoliceEmergency, location.PoliceEmergency);
            ResolveEmergencySet(FireEmergency, location.FireEmergency);
            ResolveEmergencySet(EmsEmergency, location.EmsEmergency);
            return location;
        }

        /// <summary>
        /// Null, empty and tags not starting with '$' pass through unchanged. The lookup uses the
        /// lower-cased tag, '$' included, so Variables keys must be lower case: "$Heli" looks up
        /// "$heli". An undefined variable is logged and gives null, which callers skip.
        /// </summary>
        private string ResolveVar(string tag)
        {
            if (String.IsNullOrEmpty(tag) || tag[0] != '$')
                return tag;
            if (!Variables.TryGetValue(tag.ToLowerInvariant(), out string value))
            {
                Log.Write(true, Log.Level.ERROR, "LocationConfig", $"Variable {tag} is not defined in configuration {Name}");
                return null;
            }
            return value;
        }

        /// <summary>
        /// Each key maps to a list of groups. Each inner group of (SpawnInfo, VehicleInfo) tags
        /// becomes one list of LocationVehicleGroup. A list is added for every input group even if
        /// all its entries are dropped, so positions match the input. Only the vehicle tag goes
        /// through ResolveVar; SpawnInfo is looked up in Storage as written.
        /// </summary>
        private void ResolveSpawnSet(Dictionary<(ResponseWeight weight, ResponseHeight height, ResponseSpeed speed), List<List<(string SpawnInfo, string VehicleInfo)>>> input, Dictionary<(ResponseWeight weight, ResponseHeight height, ResponseSpeed speed), List<List<LocationVehicleGroup>>> output)
        {
            if (input == null)
                return;
            foreach (var inputKV in input)
            {
                var final = new List<List<LocationVehicleGroup>>();
                for (var i = 0; i < inputKV.Value.Count; i++)
                {
                    var lvgs = new Dictionary<string, LocationVehicleGroup>(inputKV.Value[i].Count);
                    foreach (var set in inputKV.Value[i]) // Sets of (spawn info, vehicle info)
                    {
                        var spawnInfoTag = set.SpawnInfo;
                        var vehicleInfoTag = set.VehicleInfo;
                        if (String.IsNullOrEmpty(spawnInfoTag))
                        {
                            Log.Write(true, Log.Level.ERROR, "LocationConfig", $"Tag {vehicleInfoTag} is missing a SpawnInfo in config {Name}");
                            continue;
                        }
                        if (!Storage.ResponseSpawnInfoDictionary.TryGetValue(spawnInfoTag, out ResponseSpawnInfo responseSpawnInfo))
                        {
                            Log.Write(true, Log.Level.ERROR, "LocationConfig", $"SpawnInfo {spawnInfoTag} does not exist!");
                            continue;
                        }
                        var spawnInfo = responseSpawnInfo.VehSpawnInfo;
                        vehicleInfoTag = ResolveVar(vehicleInfoTag);
                        // Skips silently an entry whose variable was undefined (already logged) or
                        // whose vehicle tag is empty.
                        if (String.IsNullOrEmpty(vehicleInfoTag))
                            continue;
                        // A vehicle tag repeated within one group merges into the first entry.
                        // Queue sizes add up, while the spawn, respawn and distance ranges widen
                        // to the lowest minimum and highest maximum. For example, queues 1–2 and
                        // 2–3 give 3–5, and distances 100–200 and 150–300 give 100–300.
                        if (lvgs.ContainsKey(vehicleInfoTag))
                        {
                            lvgs[vehicleInfoTag].SpawnInfo.MinQueue += spawnInfo.MinQueue;
                            lvgs[vehicleInfoTag].SpawnInfo.MaxQueue += spawnInfo.MaxQueue;
                            lvgs[vehicleInfoTag].SpawnInfo.MinSpawn = Math.Min(lvgs[vehicleInfoTag].SpawnInfo.MinSpawn, spawnInfo.MinSpawn);
                            lvgs[vehicleInfoTag].SpawnInfo.MaxSpawn = Math.Max(lvgs[vehicleInfoTag].SpawnInfo.MaxSpawn, spawnInfo.MaxSpawn);
                            lvgs[vehicleInfoTag].SpawnInfo.MinRespawn = Math.Min(lvgs[vehicleInfoTag].SpawnInfo.MinRespawn, spawnInfo.MinRespawn);
                            lvgs[vehicleInfoTag].SpawnInfo.MaxRespawn = Math.Max(lvgs[vehicleInfoTag].SpawnInfo.MaxRespawn, spawnInfo.MaxRespawn);
                            lvgs[vehicleInfoTag].SpawnInfo.MinDistance = Math.Min(lvgs[vehicleInfoTag].SpawnInfo.MinDistance, spawnInfo.MinDistance);
                            lvgs[vehicleInfoTag].SpawnInfo.MaxDistance = Math.Max(lvgs[vehicleInfoTag].SpawnInfo.MaxDistance, spawnInfo.MaxDistance);
                        }
                        else
                            lvgs.Add(vehicleInfoTag, new LocationVehicleGroup(vehicleInfoTag, spawnInfo));
                    }
                    final.Add(lvgs.Values.ToList());
                }
                output.Add(inputKV.Key, final);
            }
        }

        /// <summary>
        /// Works like ResolveSpawnSet but keeps only the dispatch group; the SpawnInfo half of each
        /// pair is not read here. Each inner list is added before it is filled, so positions line
        /// up with the input even when every entry is dropped.
        /// </summary>
        private void ResolveDispatchSet(Dictionary<(ResponseWeight weight, ResponseHeight height, ResponseSpeed speed), List<List<(string SpawnInfo, string DispatchGroup)>>> input, Dictionary<(ResponseWeight weight, ResponseHeight height, ResponseSpeed speed), List<List<DispatchGroup>>> output)
        {
            if (input == null)
                return;
            foreach (var inputKV in input)
            {
                var final = new List<List<DispatchGroup>>();
                for (var i = 0; i < inputKV.Value.Count; i++)
                {
                    final.Add(new List<DispatchGroup>());
                    foreach (var set in inputKV.Value[i]) // Sets of (spawn info, dispatch group)
                    {
                        var dispatchGroupTag = ResolveVar(set.DispatchGroup);
                        // An undefined variable gives null and is skipped without a second log. An
                        // empty tag goes on to the lookup and is logged as missing.
                        if (dispatchGroupTag == null)
                            continue;
                        if (!Storage.DispatchGroupDictionary.TryGetValue(dispatchGroupTag, out DispatchGroup dispatchGroup))
                        {
                            Log.Write(true, Log.Level.ERROR, "LocationConfig", $"DispatchGroup {dispatchGroupTag} does not exist!");
                            continue;
                        }
                        // A repeated tag adds the same group again; nothing is merged here, unlike
                        // in ResolveSpawnSet.
                        final[i].Add(dispatchGroup);
                    }
                }
                output.Add(inputKV.Key, final);
            }
        }

        /// <summary>
        /// The flat version for the emergency lists. Each tag is resolved, looked up in
        /// Storage.DispatchGroupDictionary and appended in input order. Unknown tags are logged and
        /// skipped, and duplicates are kept.
        /// </summary>
        private void ResolveEmergencySet(List<string> input, List<DispatchGroup> output)
        {
            if (input == null)
                return;
            foreach (var dispatchGroupTag in input)
            {
                var tag = ResolveVar(dispatchGroupTag);
                if (tag == null)
                    continue;
                if (!Storage.DispatchGroupDictionary.TryGetValue(tag, out DispatchGroup dispatchGroup))
                {
                    Log.Write(true, Log.Level.ERROR, "LocationConfig", $"DispatchGroup {tag} does not exist!");
                    continue;
                }
                output.Add(dispatchGroup);
            }
        }
    }
}
