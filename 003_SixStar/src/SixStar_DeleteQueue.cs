/*
 * Holds spawned response vehicles and their passengers after they leave active duty, and removes
 * them once they are far enough away or out of view. MoveToDeleteQueue takes a Spawned item out of
 * the live bookkeeping and appends it to the static Queue. That bookkeeping is the blip, the
 * global and group spawn counts, and the entity monitor's vehicle map. Every 3 seconds the tick
 * calls CleanUpDeleteQueue, which deletes or releases what it can and carries the rest, with a
 * later delete time, into a list that replaces Queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GTA;

public class SixStar_DeleteQueue : Script {
    private readonly Stopwatch _sw = new Stopwatch();
    private static List<Spawned> Queue = new List<Spawned>();
    /// <summary>
    /// The first tick waits 300 ms once before its first cleanup.
    /// </summary>
    private bool FirstTick = true;
    private static string ScriptName = String.Empty;

    public SixStar_DeleteQueue() {
        ScriptName = Name;
        Tick += DeleteQueue_Tick;
        Interval = 3000;
        Log.Write(false, ScriptName, "{0} Thread: Initialized. Interval: {1}ms", ScriptName, Interval);
    }

    private void DeleteQueue_Tick(object sender, EventArgs e) {
        if (SixStarResponse.Disabled) return;

        if (FirstTick) {
            FirstTick = false;
            Script.Wait(300);
        }

        if (MySettings.DebugStopwatch) _sw.Start();

        CleanUpDeleteQueue();

        if (MySettings.DebugStopwatch) {
            _sw.Stop();
            Log.Write(false, "SW-" + ScriptName, "{0}; ms to run this thread", _sw.ElapsedMilliseconds);
            _sw.Reset();
        }
    }

    /// <summary>
    /// Items match by Guid, not by reference; the Count check skips the scan on an empty queue.
    /// </summary>
    public static bool AlreadyInQueue(Spawned s) => Queue.Count != 0 && Queue.Any(x => x.Guid == s.Guid);

    /// <summary>
    /// With force, the vehicle and usable passengers are removed regardless of distance or view.
    /// </summary>
    public static void CleanUpDeleteQueue(bool force = false) {
        var tempList = new List<Spawned>(Queue.Count);

        foreach (var s in Queue) {
            // Force is set when the player is not wanted but has just died or been arrested. Once
            // true, it stays true for every later item in this pass.
            force = force || !Me.IsWanted && (Me.RecentlyDied || Me.RecentlyArrested);
            if (force)
                Log.Write(true, s.Guid, "Delete of a queue item forced!");

            // While the player is wanted and the delete time has not come, the item is kept
            // untouched.
            if (Me.IsWanted && s.DeleteTime > Time.Current && !force) {
                tempList.Add(s);
                continue;
            }

            Log.Write(true, s.Guid, "Delete Time has been reached for this vehicle {0}", s.VehicleName);

            s.Vehicle.RemoveBlip("DQ time");

            if (s.Vehicle != null) {
                // Occupied by the player: the vehicle is kept in the queue with a later delete time.
                if (!Me.Ped.IsOnFoot && Me.Ped.IsInVehicle(s.Vehicle)) {
                    Log.Write(true, s.Guid, "Player is in this vehicle... delaying delete date by 60 seconds");
                    s.Vehicle.SetPersistence(false);
                    s.DeleteTime = Time.FutureFromSeconds(60);
                    tempList.Add(s);
                    continue;
                }

                if (s.Vehicle.IsUsable()) {
                    if (force) {
                        Log.Write(true, s.Guid, "Deleting vehicle {0}", s.Vehicle.FriendlyName);
                        s.Vehicle.RemoveEntity();
                    } else if (!s.Vehicle.IsInViewOfPlayer()) {
                        // The distance threshold is 125 for a live vehicle and 75 for a wreck,
                        // plus 125 when PreventNearbyDeletion is set. A live vehicle with that
                        // flag therefore waits until the player is more than 250 away.
                        var vehDist = s.Vehicle.IsAlive ? 125f : 75f;
                        if (SixStarResponse.PreventNearbyDeletion)
                            vehDist += 125f;

                        // An occupied vehicle inside the threshold gets 20 more seconds.
                        if (s.Vehicle.Position.DistanceTo(Me.Ped.Position) < vehDist && !s.Vehicle.IsEmpty()) {
                            Log.Write(true, s.Guid, "Player is still wanted, vehicle is close, the vehicle is alive and passengers inside.. delaying delete date by 20 seconds");

                            s.DeleteTime = Time.FutureFromSeconds(20);
                            tempList.Add(s);
                            continue;
                        }


                        // Same threshold as above; an empty vehicle inside it is kept for another
                        // 20 seconds.
                        if (s.Vehicle.Position.DistanceTo(Me.Position) > (s.Vehicle.IsAlive ? 125f : 75f) +
                            (SixStarResponse.PreventNearbyDeletion ? 125f : 0)) {
                            Log.Write(true, s.Guid, "Deleting vehicle {0}", s.Vehicle.FriendlyName);
                            s.Vehicle.RemoveEntity();
                        } else {
                            s.DeleteTime = Time.FutureFromSeconds(20);
                            tempList.Add(s);
                            continue;
                        }
                    } else {
                        Log.Write(true, s.Guid, "Player is still wanted and the vehicle is in view. delaying delete date by 20 seconds");
                        // A wreck in view but more than 50 away is released to the game, yet the
                        // item still stays queued for 20 seconds.
                        if (!s.Vehicle.IsAlive && s.Vehicle.Position.DistanceTo(Me.Position) > 50f) {
                            s.Vehicle.SetPersistence(false);
                            s.Vehicle.MarkAsNoLongerNeeded();
                        }

                        s.DeleteTime = Time.FutureFromSeconds(20);
                        tempList.Add(s);
                        continue;
                    }
                } else {
                    // The vehicle is no longer usable, so its usable passengers are released to
                    // the game before the passenger pass below.
                    foreach (var t in s.Passengers.Where(t => t.IsUsable())) {
                        t.SetPersistence(false);
                        t.MarkAsNoLongerNeeded();
                    }
                }
            }

            // This counts passengers still in view or within 150 (alive) or 75 (dead). Any such
            // ped keeps the whole item queued for 10 more seconds, while the peds outside that
            // range are removed here.
            var inRangeCount = 0;
            foreach (var t in s.Passengers.Where(t => t.IsUsable())) {
                if (force) {
                    t.SetPersistence(false);
                    t.MarkAsNoLongerNeeded();
                    // Each removed ped is also taken out of
                    // SixStar_EntityMonitor.SpawnedJuggernauts before removal.
                    SixStar_EntityMonitor.SpawnedJuggernauts.TryRemove(t, out _);
                    t.RemoveEntity();
                } else {
                    if (t.IsInViewOfPlayer() || t.Position.DistanceTo(Me.Position) < (t.IsAlive ? 150f : 75f)) {
                        inRangeCount++;
                        continue;
                    }

                    SixStar_EntityMonitor.SpawnedJuggernauts.TryRemove(t, out _);
                    t.RemoveEntity();
                }
            }

            if (inRangeCount > 0) {
                Log.Write(true, s.Guid, "{0} Peds from this vehicle are  not off screen and/or are not far away enough to despawn... waiting to delete...", inRangeCount);
                s.DeleteTime = Time.FutureFromSeconds(10);
                tempList.Add(s);
                continue;
            }

            // With no passenger left in range, a usable vehicle more than 50 away is released to
            // the game. Reaching the end of the loop body then drops the item from the queue.
            if (!SixStarResponse.PreventNearbyDeletion && s.Vehicle.IsUsable()) {
                if (s.Vehicle.Position.DistanceTo(Me.Position) > 50f) {
                    s.Vehicle.SetPersistence(false);
                    s.Vehicle.MarkAsNoLongerNeeded();
                    foreach (var t in s.Passengers) {
                        t.SetPersistence(false);
                        t.MarkAsNoLongerNeeded();
                    }
                }
            }

            Log.Write(true, s.Guid, "Vehicle is now deleted, removing from spawnedVehicle list");
        }

        // Swapping in the new list drops every item that was not added to tempList.
        Queue = tempList;
    }

    public static void MoveToDeleteQueue(Spawned s) {
        if (s == null) return;
        if (s.Vehicle != null)
            s.Vehicle.RemoveBlip(s.Guid);

        // Without PreventNearbyDeletion, a wanted player's former response vehicle is handed back
        // to the game at once.
        if (!SixStarResponse.PreventNearbyDeletion && Me.IsWanted && s.Vehicle.IsUsable()) {
            s.Vehicle.SetPersistence(false);
            s.Vehicle.MarkAsNoLongerNeeded();
        }

        s.Delete = true;
        // Both counts drop on every call; this method does not check whether the item is already
        // queued, which AlreadyInQueue can test.
        SixStarResponse.CurrentlySpawned--;

        if (Storage.VGroupDictionary.ContainsKey(s.VSpawn.Tag))
            Storage.VGroupDictionary[s.VSpawn.Tag].CurrentlySpawned--;
        else
            Log.Write(true, s.Guid, "This spawned vehicle was not found in the Vgroups, cannot decrease spawn count!");

        try {
            SixStar_EntityMonitor.SpawnedVehicles.TryRemove(s.Guid, out _);
        } catch (Exception ex) {
            Log.Write(false, ScriptName, ex.ToString());
        }

        Log.Write(true, s.Guid, "added this vehicle to the delete queue: {0}", s.VehicleName);
        Queue.Add(s);
    }
}
