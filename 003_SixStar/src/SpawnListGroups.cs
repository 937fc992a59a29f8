/*
 * VehicleSpawnInfo holds queue, spawn, respawn and distance ranges, with defaults for all but the
 * queue. VehicleGroups pairs a weighted vehicle list and ped spawn data with counters of units
 * spawned and waiting in the spawn queue.
 */
using System.Collections.Generic;

public class VehicleSpawnInfo
{
    public int MaxDistance = 200;
    public int MaxQueue;
    public int MaxRespawn = 40;
    public int MaxSpawn = 30;
    public int MinDistance = 150;
    public int MinQueue;
    public int MinRespawn = 20;
    public int MinSpawn = 15;
}

public class VehicleGroups
{
    private int _currentlyInSpawnQueue;
    private int _currentlySpawned;
    public int CurrentlySpawned
    {
        get { return _currentlySpawned; }
        // Both counters clamp at zero, so an extra decrement cannot make them negative; for
        // example, 0 minus 1 is stored as 0.
        set { _currentlySpawned = value <= 0 ? 0 : value; }
    }

    public int CurrentlyInSpawnQueue
    {
        get { return _currentlyInSpawnQueue; }
        set { _currentlyInSpawnQueue = value <= 0 ? 0 : value; }
    }

    public List<PedSpawnInfo> PedInfo = new List<PedSpawnInfo>();
    public string Tag = "Untagged";
    public WeightedList<VehicleInfo> Vehicles = new WeightedList<VehicleInfo>();
}
