/*
 * Builds cached snapshots of world vehicles and peds that other code reads through the two static
 * lists. Each tick flips _alternate, so vehicles and peds are rescanned on alternate ticks. The
 * interval is 1000 ms while wanted and 3000 ms otherwise, so each list is refreshed every 2 or 6
 * seconds. An entity is kept only if it is usable and visible, its model is a key in the matching
 * Storage dictionary, and it is not part of the item SixStar_SpawnQueue is spawning right now.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GTA;

internal class EntityGetter : Script {
    private bool _alternate;
    private readonly Stopwatch _sw = new Stopwatch();

    public static List<Ped> WorldPeds { get; private set; } = new List<Ped>();

    public static List<Vehicle> WorldVehicles { get; private set; } = new List<Vehicle>();

    public EntityGetter() {
        Tick += EntityGetter_Tick;
    }

    private void EntityGetter_Tick(object sender, EventArgs e) {
        if (SixStarResponse.Disabled) return;

        if (MySettings.DebugStopwatch) _sw.Start();

        Interval = Me.IsWanted ? 1000 : 3000;
        _alternate = !_alternate;

        try {
            if (_alternate) {
                var allVehicles = World.GetAllVehicles();
                // A new list is assigned rather than the old one cleared, so code still holding
                // the previous list keeps a complete snapshot.
                WorldVehicles = new List<Vehicle>(allVehicles.Length);
                foreach (var v in allVehicles)
                    if (v.IsUsable() && v.IsVisible &&
                        Storage.VehicleAmbientMonitor.ContainsKey(v.Model))
                        if (SixStar_SpawnQueue.CurrentlySpawningItem == null ||
                            SixStar_SpawnQueue.CurrentlySpawningItem.Vehicle != v)
                            WorldVehicles.Add(v);

                WorldVehicles.TrimExcess();
            } else {
                var allPeds = World.GetAllPeds();
                WorldPeds = new List<Ped>(allPeds.Length);
                foreach (var p in allPeds)
                    if (p.IsUsable() && p.IsVisible && Storage.PedSpawnInfoModelDictionary.ContainsKey(p.Model))
                        if (SixStar_SpawnQueue.CurrentlySpawningItem == null ||
                            !SixStar_SpawnQueue.CurrentlySpawningItem.Passengers.Contains(p))
                            WorldPeds.Add(p);

                WorldPeds.TrimExcess();
            }
        } catch (Exception ex) {
            Log.Write(false, ex);
        }

        if (MySettings.DebugStopwatch) {
            _sw.Stop();
            Log.Write(false, "SW-EntityGetter", "{0}; ms to run this thread", _sw.ElapsedMilliseconds);
            _sw.Reset();
        }
    }
}
