/*
 * Location maps location names to their vehicle group lists, ignoring case, with the dictionary
 * pre-sized to the length of ReadXML.Elementarray. LocationVehicleGroup pairs a tag with queue,
 * spawn, respawn and distance ranges. NewMax rolls a random queue cap from those ranges and logs
 * it.
 */
using System;
using System.Collections.Generic;
using GTA;
using VehicleCapacity = VehicleSpawnInfo;

public class Location
{
    public Dictionary<string, List<LocationVehicleGroup>> LvgDictionary =
        new Dictionary<string, List<LocationVehicleGroup>>(ReadXML.Elementarray.Length, StringComparer.InvariantCultureIgnoreCase);

    public string Tag = "Untagged";
}

public class LocationVehicleGroup
{
    /// <summary>
    /// Zero until NewMax is called.
    /// </summary>
    public int ActualMax;
    public string Tag;
    public VehicleCapacity VehSpawnInfo;

    public LocationVehicleGroup(string t, int minQ, int maxQ, int minSpawn, int maxSpawn, int minResp,
        int maxResp, int minDist, int maxDist)
    {
        Tag = t;
        VehSpawnInfo = new VehicleCapacity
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

    public void NewMax()
    {
        // Rerolls the cap from the MinQueue to MaxQueue range, with 1 added to the upper bound
        // passed to RandomNumber.Get.
        ActualMax = RandomNumber.Get(VehSpawnInfo.MinQueue, VehSpawnInfo.MaxQueue + 1);
        Log.Write(false, "NewMax", "New Max for {3} changed to: {0}. Min: {1} Max: {2}", ActualMax,
            VehSpawnInfo.MinQueue, VehSpawnInfo.MaxQueue, Tag);
    }
}
