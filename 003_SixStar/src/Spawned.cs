/*
 * Tracks one dispatched unit: its vehicle and passengers, the vehicle info and groups it came
 * from, and its creation time. It also keeps retry and respawn counters and the incident type.
 * IncidentManager drops units flagged Delete from an incident's responding units, and adds the
 * remaining units' passengers to its cops.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using FastLinqLibrary = System.Linq.FastLinqExtensions;
using static EntityGetter;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;
using Blip = GTA.Blip;
using BlipColor = GTA.BlipColor;
using BlipSprite = GTA.BlipSprite;
using Font = GTA.Font;
using VehicleSeat = GTA.VehicleSeat;
using WeaponGroup = GTA.WeaponGroup;

public class Spawned
{
    public bool AIVehicle;
    public bool Delete;
    public int DeleteTime;
    public GTA.Ped IncidentPed;
    public bool OverrideCap;
    public int RetryCount;
    public Vehicle Vehicle;
    public string VehicleName;
    public List<GTA.Ped> Passengers = new List<GTA.Ped>();
    public int CreateAt;
    public int Respawns;
    /// <summary>
    /// Starts true for a newly created unit.
    /// </summary>
    public bool Spawning = true;
    /// <summary>
    /// Each instance gets its own id string, made by prefixing Spawn- to ID.Create().
    /// </summary>
    public string Guid = $"Spawn-{ID.Create().ToString()}";
    public IncidentManager.IncidentType IncidentType = IncidentManager.IncidentType.RegularIncident;
    public VehicleInfo Vinfo { get; set; }
    public VehicleGroups VSpawn { get; set; }
    public LocationVehicleGroup Lvg { get; set; }
    
}    
