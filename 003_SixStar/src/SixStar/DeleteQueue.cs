/*
 * Keeps track of spawned vehicle groups that are being retired, and drops them from the mod's
 * tracking lists once they are gone or no longer matter. MoveToDeleteQueue is the entry point. It
 * deletes or releases the entities, then either removes the item at once or parks it in the static
 * set and wakes the script. Every 3 seconds the tick rechecks the parked items and pauses itself
 * when the set is empty. Aborting the script forces deletion of everything still parked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GTA;
using GTA.UI;
using SixStar.Objects;

namespace SixStar
{
    public class DeleteQueue : Script
    {
        /// <summary>
        /// Holds the newest script instance. The constructor aborts any earlier one, so only one
        /// instance ticks, while the static Queue is shared between instances.
        /// </summary>
        private static DeleteQueue Instance;
        private static readonly HashSet<Spawned> Queue = new HashSet<Spawned>();
        private readonly Stopwatch _sw = new Stopwatch();

        public DeleteQueue()
        {
            Tick += OnTick;
            Aborted += OnAbort;
            Interval = 3000;
            Instance?.Abort();
            Instance = this;
            Log.Write(false, Log.Level.INFO, "DeleteQueue", $"DeleteQueue Thread: Initialized. Interval: {Interval}ms");
        }

        private void OnAbort(object sender, EventArgs e)
        {
            Log.Write(false, Log.Level.ERROR, "DeleteQueue Aborted = ", "true");
            // Forcing deletes the entities of every queued item, because no later tick will
            // revisit them after an abort.
            CleanUpDeleteQueue(true);
        }

        private void OnTick(object sender, EventArgs eventArgs)
        {
            if (MySettings.DebugStopwatch)
                _sw.Start();

            // Pausing only stops later ticks, and MoveToDeleteQueue resumes the script when it
            // adds an item.
            if (Queue.Count == 0)
                Pause();

            CleanUpDeleteQueue();

            if (MySettings.DebugStopwatch)
            {
                _sw.Stop();
                Log.Write(false, Log.Level.INFO, "SW-DeleteQueue", $"{_sw.ElapsedMilliseconds}; ms to run this thread");
                _sw.Reset();
            }
        }

        public static bool AlreadyInQueue(Spawned s) => Queue.Contains(s);

        public static void CleanUpDeleteQueue(bool force = false)
        {
            if (Queue.Count == 0) return;
            // Iterates over a copy, because RemoveItemFromLists removes entries from Queue during
            // the loop.
            foreach (var item in Queue.ToList())
            {
                // When forced, the entities are deleted first and the removability check is
                // skipped.
                if (force) { Log.Write(true, Log.Level.DEBUG, item, "Delete of a queue item forced!"); item.RemoveEntities(); }
                if (force || CanRemoveItemFromLists(item))
                    if (RemoveItemFromLists(item))
                        Log.Write(true, Log.Level.VERBOSE, item, "Removing this item from lists...");
            }
        }

        private static bool CanRemoveItemFromLists(Spawned s)
        {
            // Any one of these conditions allows removal. A stopped or missing instance could
            // never recheck the item later. An empty passenger list counts as all injured.
            if (Instance?.IsRunning != true) return true;
            if (s == null) return true;
            if (!s.Vehicle.IsUsable()) return true;
            if (s.Passengers.All(p => p.IsInjured)) return true;
            return false;
        }

        private static bool RemoveItemFromLists(Spawned s)
        {
            // DeleteNow marks an item as already processed, so a repeat call returns false and
            // never decrements the group count twice.
            if (s == null || s.DeleteNow) return false;
            s.DeleteNow = true;
            // The item leaves the queue before any lookup, so it is not retried even if the steps
            // below fail or throw.
            Queue.Remove(s);
            try
            {
                foreach (var spawnedPassenger in s.Passengers)
                    EntityMonitor.SpawnedPassengers.TryRemove(spawnedPassenger, out _);
                // The group count drops and the method returns true only if the vehicle was still
                // tracked under its Guid.
                if (EntityMonitor.SpawnedVehicles.TryRemove(s.Guid, out _))
                {
                    if (Storage.VGroupDictionary.ContainsKey(s.VSpawn.Tag))
                        Storage.VGroupDictionary[s.VSpawn.Tag].CurrentlySpawned--;
                    else
                        Log.Write(true, Log.Level.DEBUG, s, "This spawned vehicle was not found in the Vgroups, cannot decrease spawn count!");
                    if (s.VSpawnLimits.Limit != 0)
                        SpawnQueue.SingleGroupLimitList.Add(s);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Write(true, Log.Level.ERROR, "DeleteQueue", ex.ToString());
            }
            return false;
        }

        public static void MoveToDeleteQueue(Spawned s, bool deleteNow = false)
        {
            if (s == null) return;
            // Helicopter dispatch suppressed for this spawn is re-enabled only when no incident is
            // active.
            if (s.HasSpawned && !IncidentManager.ActiveIncident)
            {
                switch (s.IncidentSpawnType)
                {
                    case Incident.SpawnType.PoliceHelicopter:
                        Memory.SetDispatchTypeSuppressed(DispatchType.DT_PoliceHelicopter, false);
                        break;
                    case Incident.SpawnType.SwatHelicopter:
                        Memory.SetDispatchTypeSuppressed(DispatchType.DT_SwatHelicopter, false);
                        break;
                }
            }
            if (deleteNow)
            {
                if (s.HasSpawned) Log.Write(true, Log.Level.VERBOSE, s, "Delete immediately this vehicle: " + s.VehicleName);
                s.RemoveEntities();
            }
            else
            {
                if (s.HasSpawned) Log.Write(true, Log.Level.VERBOSE, s, "Added this vehicle to the delete queue: " + s.VehicleName);
                s.ReleaseEntities();
            }
            s.Delete = true;
            // Items that can already be removed skip the queue. The rest are parked, and the
            // script is woken so the tick rechecks them.
            if (deleteNow || CanRemoveItemFromLists(s))
            {
                if (RemoveItemFromLists(s))
                    Log.Write(true, Log.Level.VERBOSE, s, "Removing this item from lists immediately...");
                return;
            }
            Queue.Add(s);
            Instance.Resume();
        }
    }
}
