/*
 * Holds police units waiting to spawn in a set ordered by spawn time, and spawns at most one due
 * unit on each 50 ms tick. CreateSpawnQueueItem builds units for the player's wanted level and
 * CreateIncidentSpawnItem builds them for incidents. Both pass them to AddToSpawnQueue, which
 * preloads models and raises the group's in-queue count. Each tick, SpawnQueueMonitor first frees
 * limit slots held by units whose passengers are all injured. It then looks only at the earliest
 * item, dropping it if flagged for deletion, or once its time has come removing it and handing it
 * to SpawnQueuedItemNow. That method checks caps, creates the vehicle and peds, re-queues failed
 * attempts and registers successes with EntityMonitor and the AI controllers. The static
 * CurrentlySpawningItem stops a second item from starting while one is in progress.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GTA;
using GTA.Math;
using SixStar.AI;
using SixStar.Enums;
using SixStar.Objects;
using static SixStar.SixStarResponse;

namespace SixStar
{
    public class SpawnQueue : GTA.Script
    {
        /// <summary>
        /// Seconds; AddToSpawnQueue multiplies it by 1000 to get the retry delay in milliseconds.
        /// </summary>
        public const int TimeBetweenSpawnAttempts = 2;
        /// <summary>
        /// True only between SpawnQueuedItemNow setting CurrentlySpawningItem and the point where
        /// it is cleared; SpawnQueueMonitor starts no due item while this holds.
        /// </summary>
        public static bool CurrentlySpawning => CurrentlySpawningItem != null;

        public static int CurrentlyInSpawnQueue => Queue.Count;

        /// <summary>
        /// Breaks ties between equal CreateAt values by GUID ID, so two different items due at the
        /// same moment (both at 5000, say) are both kept. Without this tie-break the SortedSet
        /// would see them as equal, and the second Add would return false.
        /// </summary>
        private class SpawnedTimeComparer : IComparer<Spawned>
        {
            public int Compare(Spawned x, Spawned y)
            {
                int compareTime = x.CreateAt.CompareTo(y.CreateAt);
                if (compareTime != 0) return compareTime;
                return x.Guid.ID.CompareTo(y.Guid.ID);
            }
        }

        /// <summary>
        /// First() is always the item with the earliest CreateAt. SortedSet does not re-sort an
        /// element whose key changes, so CreateAt is only changed while an item is outside the set.
        /// </summary>
        private static readonly SortedSet<Spawned> Queue = new SortedSet<Spawned>(new SpawnedTimeComparer());

        /// <summary>
        /// Replaced and filled by ClearSpawnQueue when it is asked to keep the spawn times of the
        /// items it removes, in queue (time) order.
        /// </summary>
        public static Queue<int> SpawnTimes = new Queue<int>();

        /// <summary>
        /// Units whose per-group and global limit counters are held until all of their passengers
        /// are injured; SpawnQueueMonitor releases the counters and removes the entry.
        /// </summary>
        public static readonly HashSet<Spawned> SingleGroupLimitList = new HashSet<Spawned>();

        /// <summary>
        /// Compared by reference in AddToSpawnQueue, which refuses to queue the item that is being
        /// spawned right now.
        /// </summary>
        public static Spawned CurrentlySpawningItem = null;

        /// <summary>
        /// Used only when MySettings.DebugStopwatch is on, to log how long each tick took.
        /// </summary>
        private readonly Stopwatch sw = new Stopwatch();

        public SpawnQueue()
        {
            Tick += OnTick;
            Aborted += OnAbort;
            // Milliseconds between ticks; at most one queued item is spawned per tick.
            Interval = 50;
            Log.Write(false, Log.Level.DEBUG, nameof(SpawnQueue), $"SpawnQueue Thread: Initialized. Interval: {Interval}ms");
        }

        /// <summary>
        /// Deletes every queued item when the script is aborted, so none are left half-queued.
        /// </summary>
        private void OnAbort(object sender, System.EventArgs e)
        {
            Log.Write(false, Log.Level.ERROR, "SpawnQueue Aborted = ", "true");
            ClearSpawnQueue();
        }

        private void OnTick(object sender, System.EventArgs e)
        {
            // While Disabled is set the queue is frozen: nothing is spawned, deleted or released.
            if (Disabled) return;

            if (MySettings.DebugStopwatch) sw.Start();

            SpawnQueueMonitor();

            if (MySettings.DebugStopwatch)
            {
                sw.Stop();
                Log.Write(Log.Level.INFO,"SW-SpawnQueue", $"{sw.ElapsedMilliseconds}; ms to run this thread");
                sw.Reset();
            }
        }

        private static void SpawnQueueMonitor()
        {
            //Check to make sure there's no injured peds on player group units
            if (SingleGroupLimitList.Count > 0)
            {
                // Iterates over a copy because entries are removed inside the loop, and changing a
                // HashSet while enumerating it throws.
                foreach (Spawned limited in SingleGroupLimitList.ToList())
                {
                    // All() is true for an empty passenger list, so a unit with no passengers is
                    // released on the first check.
                    if (limited.Passengers.All(x => x.IsInjured))
                    {
                        // Gives back the slot counted in SpawnQueuedItemNow, so CanSpawnQueuedItem
                        // sees room again for this vehicle entry and its global group.
                        limited.VSpawnLimits.CurrentlySpawned--;
                        if (limited.VSpawnLimits.GlobalGroupLimitType != "None")
                        {
                            Storage.GlobalLimiter[limited.VSpawnLimits.GlobalGroupLimitType].CurrentlySpawned--;
                            Log.Write(true, Log.Level.VERBOSE,nameof(SpawnQueue), $"Selected Vgroup {limited.VSpawn.Tag}, GlobalGroupLimit string {limited.VSpawnLimits.GlobalGroupLimitType} is reduced to from {Storage.GlobalLimiter[limited.VSpawnLimits.GlobalGroupLimitType].CurrentlySpawned} to {Storage.GlobalLimiter[limited.VSpawnLimits.GlobalGroupLimitType].CurrentlySpawned}");
                        }
                        SingleGroupLimitList.Remove(limited);
                    }
                }
            }
            Log.Write(level: Log.Level.VERBOSE, logObject: nameof(SpawnQueueMonitor), $"Queue count: {Queue.Count}, currently spawning: {CurrentlySpawning} current time = {Time.Current}");

            // Nothing is queued; the limit release above still ran.
            if (Queue.Count == 0) return;

            // Only the head of the queue is examined. A later item can be due, but it waits until
            // everything before it has been spawned or dropped.
            var s = Queue.First();

            Log.Write(level: Log.Level.VERBOSE, logObject: nameof(SpawnQueueMonitor), $"{s}: {s.VSpawn.Tag}, Delete? {s.Delete}, CreateAt {s.CreateAt}");

            // Deleted items are discarded even while another item is spawning, which clears
            // flagged items off the head of the queue.
            if (s.Delete)
            {
                Queue.Remove(s);
                return;
            }
            
            // Another spawn is still in progress, so the due head item waits for a later tick.
            if (CurrentlySpawning) return;

            //if it's time to spawn, spawn it
            if (s.CreateAt <= Time.Current)
            {
                // The item is taken out before spawning because a retry re-adds it with a new
                // CreateAt. Remove returning false means it was no longer in the set, and nothing
                // is spawned.
                if(Queue.Remove(s))
                {
                    // Balances the increment made in AddToSpawnQueue; a retry increments it again
                    // when the item is re-added.
                    s.VSpawn.CurrentlyInSpawnQueue--;
                    // A false result means the attempt failed for good and the item is deleted. A
                    // successful re-queue returns true, so the re-queued item is kept.
                    if (!SpawnQueuedItemNow(s))
                    {
                        s.DeleteImmediately();
                    }
                }
                // Cleared after every attempt, successful or not, so a failure cannot leave the
                // queue blocked.
                s.Spawning = false;
                CurrentlySpawningItem = null;
            }
        }

        private static bool SpawnQueuedItemNow(Spawned s)
        {
            // Returns true when the unit spawned or was re-queued for a retry, and false when the
            // caller should delete it. Checks run cheapest first: player state, dispatch settings,
            // wanted-level caps or incident enemies, pool and group limits, then GUID duplicates.
            try
            {
                if (!Me.IsPlaying)
                    return false;

                if (!Memory.IsDispatchTypeEnabled(DispatchType.DT_PoliceAutomobile))
                    return false;

                // Units for the player obey the wanted-level caps unless OverrideCap is set;
                // incident units only need at least one enemy in their incident.
                if (s.DispatchedForPlayer)
                {
                    if (!Me.Wanted.DispatchesCopsForPlayer) 
                        return false;

                    if (!s.OverrideCap && !CanSpawnNewItem())
                        return false;
                }
                else if (s.Incident.Enemies.Count == 0)
                {
                    return false;
                }

                // Checks pool headroom and the group, per-vehicle and global limits.
                if (!CanSpawnQueuedItem(s))
                    return false;

                // Refuses a GUID that is already registered as a live vehicle, such as a respawn
                // whose predecessor is still tracked.
                if (EntityMonitor.SpawnedVehicles.ContainsKey(s.Guid))
                {
                    Log.Write(true, Log.Level.WARN, s, "An item with the same GUID was already spawned!");
                    return false;
                }

                Log.Write(true, level: Log.Level.VERBOSE, logObject: s, $"Spawning a {s.Vinfo.VehicleString} now, " +
                    $"Time:{s.CreateAt} Current:{Time.Current} | QueueSize: {Queue.Count}");

                
                // Marked before any entity is created, so the monitor and AddToSpawnQueue treat
                // this item as in progress.
                s.Spawning = true;
                CurrentlySpawningItem = s;

                s.Vehicle = SpawnVehicle(s);

                // The vehicle could not be created. A model missing from the CD image can never
                // spawn, so it is skipped without a retry.
                if (!s.Vehicle.IsUsable())
                {
                    if (!s.Vinfo.Vehicle.IsInCdImage)
                    {
                        Log.Write(true, Log.Level.ERROR, s, $"Vehicle selected doesn't exist, skipping item: {s.Vinfo.VehicleString}");
                        return false;
                    }

                    // Each re-queue raises RetryCount by one in AddToSpawnQueue, so the item gives
                    // up on the first failure after MaxRetries re-queues.
                    if (s.RetryCount >= Spawned.MaxRetries)
                    {
                        Log.Write(Log.Level.ERROR, s, $"Unable to spawn this vehicle {s.Vinfo.VehicleString}, " +
                            $"after {s.RetryCount} attempts, skipping this queued item...");

                        return false;
                    }

                    //re-queue the vehicle
                    CurrentlySpawningItem = null;
                    Log.Write(Log.Level.ERROR, s, $"Unable to spawn this vehicle {s.Vinfo.VehicleString}, attempts tried {s.RetryCount}, " +
                        $"retrying in {TimeBetweenSpawnAttempts} seconds...");
                    // CurrentlySpawningItem was cleared just above because AddToSpawnQueue rejects
                    // and deletes the item that equals it. The true result tells SpawnQueueMonitor
                    // not to delete the re-queued item.
                    return AddToSpawnQueue(s, true);
                }

                // PassengersInfo maps each created ped to its spawn info; Passengers is compared
                // against the vehicle entry's MaxPassengers.
                s.PassengersInfo = SpawnPedsInsideVehicle(s.Vehicle, s.Vinfo);

                // Any missing ped counts as a failed attempt. RemoveEntities deletes the vehicle
                // and any peds that were made, so the retry starts from nothing.
                if (s.Passengers.Count != s.Vinfo.MaxPassengers)
                {
                    if (s.RetryCount >= Spawned.MaxRetries)
                    {
                        Log.Write(true, Log.Level.ERROR, s, $"Unable to spawn one or more peds for this vehicle {s.Vinfo.VehicleString}, " +
                            $"after {s.RetryCount} attempts. Skipping this queued item...");

                        return false;
                    }

                    //re-queue the vehicle
                    s.RemoveEntities();
                    CurrentlySpawningItem = null;
                    Log.Write(s.RetryCount == 0, Log.Level.ERROR, s, $"Unable to spawn one or more peds for this vehicle {s.Vinfo.VehicleString}, attempts tried {s.RetryCount}. " +
                        $"Retrying in {TimeBetweenSpawnAttempts} seconds...");
                    return AddToSpawnQueue(s, true);
                }

                // The vehicle becomes a mission entity, while each ped is set to RandomAmbient
                // below.
                s.Vehicle.SetPopulationType(EntityPopulationType.Mission);

                Log.Write(level: Log.Level.VERBOSE, logObject: s, $"Passenger Count: {s.Passengers.Count}");
                // Set for any ped that is unusable or sits in the wrong vehicle. The loop still
                // checks every ped, and the whole item then fails once.
                bool keepDeleting = false;
                var policeList = new List<Ped>(s.Passengers.Count);
                var threatResListList = new List<Ped>(s.Passengers.Count);
                
                //Adding passengers to array and checking for invalid peds
                foreach (KeyValuePair<Ped, PedSpawnInfo> passenger in s.PassengersInfo)
                {
                    Ped p = passenger.Key;
                    var pInfo = passenger.Value;
                    // A missing ped gets none of the setup below and is not added to either list.
                    if (!p.IsUsable())
                    {
                        Log.Write(Log.Level.WARN, s, $"Ped [{p?.Handle}] doesn't exist!");
                        keepDeleting = true;
                        continue;
                    }

                    // K-9 dogs are left out of the orders given to wanted-level responders.
                    bool addToThreatResponseList = true;
                    VehicleSeat vSeat = p.SeatIndex;
                    int pHandle = p.Handle;
                    Log.Write(level: Log.Level.VERBOSE, logObject: s, $"Checking ped [{pHandle}] in seat {vSeat}");
                    p.SetPopulationType(EntityPopulationType.RandomAmbient);
                    p.SetCombatAttribute(CombatAttributes.ProtectVehicleMembersFromFlamesOrExplosions, true);
                    p.SetConfigFlag(PedConfigFlagToggles.UseTargetPerceptionForCreatingAimedAtEvents, true);

                    // Logged and marked for failure, but the ped still goes through the rest of
                    // the setup in this pass.
                    if (!p.IsInVehicle(s.Vehicle))
                    {
                        Log.Write(level: Log.Level.WARN, logObject: nameof(SpawnQueuedItemNow), $"Ped [{pHandle}] spawned but not in the correct vehicle!");
                        keepDeleting = true;
                    }

                    if (pInfo.Juggernaut)
                    {
                        Log.Write(level: Log.Level.VERBOSE, logObject: nameof(SpawnQueuedItemNow), $"Ped [{pHandle}] is a Juggernaut");
                    }
  
                    if (pInfo.K9)
                    {
                        addToThreatResponseList = false;
                        Log.Write(level: Log.Level.VERBOSE, logObject: nameof(SpawnQueuedItemNow), $"Ped [{pHandle}] is a K-9");
                        // Each dog is tied to the vehicle's current driver, the vehicle and its
                        // own seat, using the vehicle entry's K9 animation.
                        K9_AI_Controller.RegisterDog(p, s.Vehicle.Driver, s.Vehicle, vSeat, s.Vinfo.K9Animation);
                    }

                    // Only Swat-type peds are grouped into squads.
                    if (p.PedType == PedType.Swat) policeList.Add(p);
                    if (addToThreatResponseList) threatResListList.Add(p);
                }

                // Unlike the vehicle and ped-count failures above, this one is not retried: the
                // false result makes the caller delete the item.
                if (keepDeleting)
                {
                    CurrentlySpawningItem = null;
                    Log.Write(true, Log.Level.WARN, s, "One or more passenger didn't spawn correctly, removing and skipping item!");
                    return false;
                }

                if (policeList.Count > 0)
                {
                    bool groupCreated = true;
                    // Squad size decides the grouping: up to 8 peds make one group; 9 to 16 are
                    // split in two, 15 giving groups of 7 and 8; 17 or more get no group.
                    if (policeList.Count < 9)   //there is a max of 8 members per squad
                    {
                        groupCreated = policeList.CreatePedGroup();
                    }
                    else if (policeList.Count < 17) // required for 8ptrooper, each team of 8 will fail so split in 2 groups
                    {
                        int offset = policeList.Count / 2;
                        List<Ped> subList = policeList.GetRange(0, offset);
                        // The && skips the second group once the first has failed. Either way, a
                        // failed group only logs a warning and the spawn goes on.
                        groupCreated = groupCreated && subList.CreatePedGroup();
                        subList = policeList.GetRange(offset, policeList.Count - offset);
                        groupCreated = groupCreated && subList.CreatePedGroup();
                    }
                    else
                    {
                        groupCreated = false;
                    }

                    if (!groupCreated)
                    {
                        Log.Write(level: Log.Level.WARN, logObject: nameof(SpawnQueuedItemNow), $"Ped group creation failed. You might have too many vehicles spawning.");
                    }
                }
                
                if (s.DispatchedForPlayer)
                {
                    // Only non-automobile vehicle types can get an active siren here, and only
                    // while the player is wanted.
                    s.Vehicle.IsSirenActive = s.Vehicle.Type != VehicleType.Automobile && Me.IsWanted;
                }
                else
                {
                    Log.Write(level: Log.Level.VERBOSE, logObject: s, "Responding to an incident!");
                    var enemies = s.Incident.EnemiesAlive;
                    s.Vehicle.IsSirenActive = s.Vehicle.Type != VehicleType.Automobile && (enemies.Any() || Me.IsWanted);
                    // Helicopter spawn types use the incident's helicopter drive-by setting; all
                    // other types use the general one.
                    bool driveByAuth = s.IncidentSpawnType is Incident.SpawnType.SwatHelicopter or Incident.SpawnType.AuxSwatHelicopter ? s.Incident.DriveBysAuthorizedHeli : s.Incident.DriveBysAuthorized;
                    
                    // Every passenger joins the incident's cops and is made aware of each living
                    // enemy. Non-dog passengers also get the drive-by setting and attack a random
                    // living enemy, if there is one.
                    foreach (KeyValuePair<Ped, PedSpawnInfo> passenger in s.PassengersInfo)
                    {
                        Ped p = passenger.Key;
                        PedSpawnInfo pInfo = passenger.Value;
                        s.Incident.Cops.Add(p);
                        foreach (Ped e in enemies)
                        {
                            p.RegisterThreat(e);
                        }
                        if (!pInfo.K9)
                        {
                            p.SetCombatAttribute(CombatAttributes.CanDoDrivebys, driveByAuth);
                            p.SetCombatAttribute(CombatAttributes.UseMaxSenseRangeWhenEngaging, false);

                            if(enemies.Any())
                            {
                                p.Task.Combat(enemies.RandomElement());
                            }
                        }
                    }
                }

                // The GUID is checked again as the item is registered. By this point the entities
                // exist, and on failure the caller deletes them with the item.
                if (!EntityMonitor.SpawnedVehicles.TryAdd(s.Guid, s))
                {
                    CurrentlySpawningItem = null;
                    Log.Write(true, Log.Level.WARN, s, "An item with the same GUID was already spawned!");
                    return false;
                }

                foreach (KeyValuePair<Ped, PedSpawnInfo> passenger in s.PassengersInfo)
                {
                    // A ped that is already tracked is only logged; the spawn still counts as a
                    // success.
                    if (!EntityMonitor.SpawnedPassengers.TryAdd(passenger.Key, passenger.Value))
                    {
                        Log.Write(true, Log.Level.WARN, s, $"This ped [{passenger.Key.Handle}] is already present inside the spawned passengers list!");
                    }
                }

                Log.Write(level: Log.Level.VERBOSE, logObject: s, $"Spawned successfully!");

                // These increments mirror the decrements in SpawnQueueMonitor. Limit counters move
                // only when Limit is non-zero, matching CanSpawnQueuedItem, which checks them only
                // in that case.
                s.VSpawn.CurrentlySpawned++;
                
                //SpawnLimit tracking
                if (s.VSpawnLimits.Limit != 0)
                {
                    s.VSpawnLimits.CurrentlySpawned++;
                    if (s.VSpawnLimits.GlobalGroupLimitType != "None")
                    {
                        Storage.GlobalLimiter[s.VSpawnLimits.GlobalGroupLimitType].CurrentlySpawned++;
                    }
                }

                s.Spawning = false;
                s.HasSpawned = true;
                // Now records when the unit actually spawned. This is safe because the item is no
                // longer in the sorted set.
                s.CreateAt = Time.Current;
                CurrentlySpawningItem = null;

                // Helicopter units go to the ambient backup controller. Other vehicles get AI from
                // the model-keyed AIDictionary or the controller's default, if either exists.
                if (s.IncidentSpawnType is Incident.SpawnType.SwatHelicopter or Incident.SpawnType.AuxSwatHelicopter)
                {
                    AmbientBackupAI_Controller.AddDispatchHeli(s);
                }
                // check for special AI, add to AI list if found
                else if (Storage.AIDictionary.TryGetValue(s.Vehicle.Model.Hash, out var vAi) || VehicleAI_Controller.TryGetDefaultAI(s.Vehicle, out vAi))
                {
                    VehicleAI_Controller.Add(s.Vehicle, vAi, s);
                }

                // While the player is wanted, every non-dog passenger is given orders.
                if (Me.IsWanted && s.IncidentSpawnType != Incident.SpawnType.SwatHelicopter)
                {
                    foreach (Ped p in threatResListList)
                    {
                        p.CreateOrderForPed();
                    }
                }
              
                // The unit is made invisible, then faded in frame by frame, with Script.Yield
                // returning control to the game between steps. If DoFadeIn is still set after
                // about 300 ms of TickCount, the alpha is reset and the loop ends.
                if (s.DoFadeIn)
                {
                    //Timeout to protect against infinite loops
                    s.SetAlpha(0);
                    Script.Yield();
                    int timeout = System.Environment.TickCount + 300;

                    while (s.DoFadeIn)
                    {
                        if (System.Environment.TickCount > timeout)
                        {
                            s.ResetAlpha();
                            break;
                        }

                        s.FadeIn();
                        Script.Yield();
                    }
                }

                return true;
            }
            catch (System.Exception ex)
            {
                Log.Write(true,Log.Level.ERROR, s, $"{ex}");
                return false;
            }
        }

        public static bool IsQueueEmpty => Queue.Count == 0;

        /// <summary>
        /// Moves a proposed time later until no queued CreateAt is closer to it than interval.
        /// Example: queue times 1000 and 1500, time 1200, interval 500: both are within 500, so the
        /// result becomes 1500+500 = 2000, which is 500 from 1500 and 1000 from 1000, so 2000 is
        /// returned. The time never moves earlier, and with interval at or below zero it is
        /// returned unchanged.
        /// </summary>
        public static int AdjustSpawnTime(int time, int interval)
        {
            int newtime = time;
            var times = Queue.Select(s => s.CreateAt);
            IEnumerable<int> toChange = times.Where(t => System.Math.Abs(newtime - t) < interval);
            // times is a lazy query, so each pass re-reads the live queue. Each pass moves newtime
            // past the largest conflicting time, so with a finite queue and a positive interval
            // the loop ends.
            while (toChange.Any())
            {
                int max = toChange.Max(); // get the max from the times
                newtime = max + interval;
                Log.Write(Log.Level.VERBOSE, nameof(AdjustSpawnTime), $"Latest Spawn Time from Queue: {max}");
                toChange = times.Where(t => System.Math.Abs(newtime - t) < interval);
            }

            return newtime;
        }

        /// <summary>
        /// Add a squad to the queue
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static bool AddToSpawnQueue(Spawned s, bool retry = false)
        {
            // A null item is refused without side effects. CreateIncidentSpawnItem relies on this
            // when no incident item is available.
            if (s == null)
                return false;

            // An item whose GUID is already a live vehicle is deleted rather than queued.
            if (EntityMonitor.SpawnedVehicles.ContainsKey(s.Guid))
            {
                Log.Write(true, Log.Level.WARN, nameof(AddToSpawnQueue), $"{s} cannot be added because an item with the same GUID already exists...");
                s.DeleteImmediately();
                return false;
            }

            if (CurrentlySpawningItem == s)
            {
                Log.Write(true, Log.Level.WARN, nameof(AddToSpawnQueue), $"{s} cannot be added because an item with the same GUID is currently spawning...");
                s.DeleteImmediately();
                return false;
            }
            
            // The retry time is computed before Add, so the item is placed in the set by its new
            // CreateAt.
            if (retry)
            {
                s.RetryCount++;
                //If re-trying, spawn ASAP
                s.CreateAt = CalculateSpawnTime(TimeBetweenSpawnAttempts * 1000, true);
            }

            // Add fails only when the comparer finds an element with the same CreateAt and GUID
            // ID; the rejected item is then deleted.
            if (Queue.Add(s))
            {
                //load the resources
                //give a buffer for when our script tries to spawn this unit (ms)
                int spawnInterval = s.CreateAt - Time.Current + 2000;

                Model vehicle = s.Vinfo.Vehicle;
                StreamingController.Load(vehicle, spawnInterval);
                if (s.Vinfo.K9Animation?.Exists == true)
                    StreamingController.Load(s.Vinfo.K9Animation.Value, spawnInterval);

                foreach (Model police in s.Vinfo.PedModels)
                    StreamingController.Load(police, 5000);

                // Paired with the decrement in SpawnQueueMonitor when the item is taken out to
                // spawn.
                s.VSpawn.CurrentlyInSpawnQueue++;
                
                return true;
            }
            else
            {
                Log.Write(true, Log.Level.WARN, nameof(AddToSpawnQueue), $"{s} cannot be added to the SpawnQueue...");
                s.DeleteImmediately();
                return false;
            }
        }

        public static void ClearSpawnQueue(bool onlyPlayerItems = false, bool enqueueSpawnTimes = false)
        {
            // The old SpawnTimes queue is replaced, not appended to, and is refilled in spawn-time
            // order because the set is sorted.
            if (enqueueSpawnTimes) SpawnTimes = new Queue<int>(Queue.Count);
            foreach (Spawned s in Queue.ToList())
            {
                // With onlyPlayerItems set, incident items stay queued. The group's in-queue count
                // is zeroed rather than decremented for each removed item.
                if (!onlyPlayerItems || s.DispatchedForPlayer)
                {
                    if (enqueueSpawnTimes) SpawnTimes.Enqueue(s.CreateAt);
                    s.DeleteImmediately();
                    s.VSpawn.CurrentlyInSpawnQueue = 0;
                    Queue.Remove(s);
                }
            }
        }

        public static Spawned CreateSpawnQueueItem(Spawned s = null, bool respawn = false)
        {
            try
            {
                // Returns the newly queued item, or null when any check, lookup or queue insertion
                // fails. With no source item, a new unit is chosen from the current location's
                // groups; with one, it is re-queued as a respawn.
                if (!Me.IsPlaying)
                    return null;

                if (!Memory.IsDispatchTypeEnabled(DispatchType.DT_PoliceAutomobile))
                    return null;

                if (!Me.Wanted.DispatchesCopsForPlayer)
                    return null;


                // During the initial spawn the vehicle caps are skipped, so the first unit for a
                // new wanted episode is always considered.
                if (!InitialSpawn && !CanSpawnNewItem())
                    return null;

                Spawned ns;

                if (s == null)
                {
                    //Checks to see if initial spawn to pick from a new pool based on nodes nearby player per tick
                    if (InitialSpawn)
                    {
                        // On the initial spawn the location, response flags and group list are
                        // resolved from the player's position. The group list is only replaced
                        // when the wanted level is above zero, so at zero the previous list is
                        // kept.
                        int wantedLevel = Me.WantedLevel;
                        string geography = GetResponseGeography(Me.Position, Me.Ped);

                        CurrentLocation = Storage.LocationConfigDictionary[geography];
                        CurrentResponseFlags = GetResponseFlags(Me.Position, Me.Ped);

                        if (wantedLevel > 0)
                        {
                            Log.Write(Log.Level.VERBOSE, nameof(CreateSpawnQueueItem), $"Using player wanted level: {wantedLevel}");

                            (var responseWeight, var responseHeight, var responseSpeed) = GetResponseType(CurrentResponseFlags, CurrentLocation.SpawnDict.Keys);

                            //Gets a list of all avaliable responses in that location
                            Storage.CurrentLocationVGroupList = CurrentLocation.SpawnDict[(responseWeight, responseHeight, responseSpeed)][wantedLevel];
                        }

                        if (Storage.CurrentLocationVGroupList == null)
                        {
                            Log.Write(level: Log.Level.VERBOSE, logObject: nameof(CreateSpawnQueueItem), $"CurrentLocationVGroupList == Null");
                            return null;
                        }

                        if (Storage.CurrentLocationVGroupList.Count == 0)
                        {
                            Log.Write(level: Log.Level.VERBOSE, logObject: nameof(CreateSpawnQueueItem), $"CurrentLocationVGroupList.Count == 0");
                            return null;
                        }

                        //Generates max for each spawngroup 
                        foreach (LocationVehicleGroup lg in Storage.CurrentLocationVGroupList)
                        {
                            // Each group draws its max for this round, which later sets
                            // lvg.ActualMax for the limit checks.
                            lg.NewMax();
                        }
                    }

                    //Gets the correct spawngroup
                    VSpawner = GetRandomVehicleGroups(Storage.CurrentLocationVGroupList, out var lvg);
                    // When no group is available, the initial phase ends anyway and no item is
                    // made.
                    if (VSpawner == null)
                    {
                        InitialSpawn = false;
                        if (s == null) return null;
                    }

                    if (InitialSpawn)
                    {
                        Log.Write(Log.Level.VERBOSE, "SpawnQueue", $"New Max Vehicles: {MaxVehicleCap}");
                        InitialSpawn = false;
                    }

                    int spawnNumber = VSpawner == null ? 0
                        : VSpawner.Vehicles.GetRandomIndex();

                    if (VSpawner == null)
                    {
                        Log.Write(level: Log.Level.VERBOSE, logObject: nameof(CreateSpawnQueueItem), $"Vspawner is null, return");
                        return null;
                    }
                    if (VSpawner.Vehicles?.Count == 0)
                    {
                        Log.Write(level: Log.Level.VERBOSE, logObject: nameof(CreateSpawnQueueItem), $"Vspawner count shows 0, return");
                        return null;
                    }

                    //Calculate the spawn time for the police unit
                    int time = CalculateSpawnTime(lvg.SpawnInfo, respawn);

                    // The vehicle info and its spawn limits come from the same randomly chosen
                    // list entry.
                    ns = new Spawned()
                    {
                        Lvg = lvg,
                        CreateAt = time,
                        Vinfo = VSpawner.Vehicles.List[spawnNumber].Item1,
                        VSpawn = VSpawner,
                        VSpawnLimits = VSpawner.Vehicles.List[spawnNumber].Item2
                    };
                }
                else
                {
                    int time = CalculateSpawnTime(s.Lvg.SpawnInfo, respawn);
                    // A respawn keeps the original GUID, so AddToSpawnQueue refuses it while the
                    // previous vehicle with that GUID is still registered in EntityMonitor.
                    ns = new Spawned(s.Guid)
                    {
                        Lvg = s.Lvg,
                        CreateAt = time,
                        Vinfo = s.Vinfo,
                        VSpawn = s.VSpawn,
                        VSpawnLimits = s.VSpawnLimits,
                        VehicleName = s.VehicleName,
                        Respawns = s.Respawns + 1
                    };
                }

                // The display name falls back to the vehicle string when it is empty or missing.
                if (string.IsNullOrEmpty(ns.VehicleName)) ns.VehicleName = ns.Vinfo.VehicleString;

                // A vehicle entry set to "None" stands for no unit, so nothing is queued.
                if (ns.Vinfo.Vehicle == "None")
                    return null;

                if (AddToSpawnQueue(ns))
                {
                    Log.Write(true,Log.Level.DEBUG, ns, $"Added a {ns.VehicleName} from VGroup {ns.VSpawn.Tag} to spawn at {ns.CreateAt}");
                    return ns;
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(true, Log.Level.ERROR, "SpawnQueue", ex.ToString());
            }

            return null;
        }

        public static Spawned CreateIncidentSpawnItem()
        {
            try
            {
                // Incident units skip the wanted-level and cap checks that player units go
                // through; a null item from the incident manager makes AddToSpawnQueue fail, and
                // null is returned.
                if (!Me.IsPlaying)
                    return null;

                if (!Memory.IsDispatchTypeEnabled(DispatchType.DT_PoliceAutomobile))
                    return null;

                Spawned ns = IncidentManager.GetSpawnItemFromIncident();

                if (AddToSpawnQueue(ns))
                {
                    Log.Write(true, Log.Level.DEBUG, ns, $"Added a {ns.VehicleName} from VGroup {ns.VSpawn.Tag} to spawn at {ns.CreateAt}");
                    return ns;
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(true, Log.Level.ERROR, "SpawnQueue", ex.ToString());
            }

            return null;
        }

        public static bool CanSpawnNewItem()
        {
            // Example: at wanted level 3 with GlobalMaxVehicles[3] = 6, MaxVehicleCap = 4 and 4
            // vehicles spawned, the global check passes but the location cap refuses.
            int wantedLevel = Me.WantedLevel;

            //In the situation that a unit is hanging, don't check until in a wanted level
            if (wantedLevel == 0)
            {
                // With no wanted level there is no cap, so a unit still waiting in the queue is
                // not blocked.
                return true;
            }

            if (CurrentlySpawned >= Storage.GlobalMaxVehicles[wantedLevel])
            {
                Log.Write(Log.Level.VERBOSE, "CanSpawnNewUnit", $"Global max for this wanted level has been reached. Current:{CurrentlySpawned} GlobalMax:{Storage.GlobalMaxVehicles[wantedLevel]}");
                return false;
            }

            int maxVehicles = MaxVehicleCap;

            if (CurrentlySpawned >= maxVehicles)
            {
                Log.Write(Log.Level.VERBOSE, "CanSpawnNewUnit", $"Max vehicles reached. Max: {maxVehicles} CurrentlySpawned: {CurrentlySpawned}");
                return false;
            }

            return true;
        }

        public static bool CanSpawnQueuedItem(Spawned s, bool respawn = false)
        {
            int maxVehGap = 10;
            int maxPedGap = 10;
            // Leaves a margin of 10 in each entity pool. Example: with a vehicle capacity of 300
            // and 289 vehicles, 290 >= 290 refuses. Peds need room for the whole crew.
            if (World.VehicleCount + 1 >= World.VehicleCapacity - maxVehGap)
            {
                Log.Write(Log.Level.WARN, nameof(CanSpawnQueuedItem), $"Vehicle Pool is dangerously low on space! Unable to spawn anymore vehicles... [{World.VehicleCount} / {World.VehicleCapacity}]");
                return false;
            }
            if (World.PedCount + s.Vinfo.MaxPassengers >= World.PedCapacity - maxPedGap)
            {
                Log.Write(Log.Level.WARN, nameof(CanSpawnQueuedItem), $"Ped Pool is dangerously low on space! Unable to spawn anymore peds... [{World.PedCount} / {World.PedCapacity}]");
                return false;
            }
            // For a respawn, one is taken off each count so the unit being replaced is not counted
            // against itself.
            int respInt = respawn ? 1 : 0;
            var vSpawn = s.VSpawn;
            var lvg = s.Lvg;
            var groupTag = vSpawn.Tag;
            // The group total counts both live and still-queued units against the group's max for
            // this round.
            if (vSpawn.CurrentlySpawned + vSpawn.CurrentlyInSpawnQueue - respInt >= lvg.ActualMax)
            {
                Log.Write(Log.Level.VERBOSE, nameof(CanSpawnQueuedItem), $"Selected Vgroup {groupTag}, Currently Spawned {vSpawn.CurrentlySpawned} | in Queue {vSpawn.CurrentlyInSpawnQueue} | Max Spawns {lvg.ActualMax}");
                Log.Write(Log.Level.VERBOSE, nameof(CanSpawnQueuedItem), "Vehicle group type is maxed out, let's try to get another spawn queue vehicle group:'" + lvg.Tag + "'");
                return false;
            }
            //If SpawnLimit is greater than 0
            if (s.VSpawnLimits.Limit != 0)
            {
                if (s.VSpawnLimits.CurrentlySpawned - respInt >= s.VSpawnLimits.Limit)
                {
                    Log.Write(Log.Level.VERBOSE, nameof(CanSpawnQueuedItem), $"Selected Vgroup {groupTag}, SpawnLimit: Currently Spawned {s.VSpawnLimits.CurrentlySpawned} | SpawnLimit {s.VSpawnLimits.Limit}");
                    Log.Write(Log.Level.VERBOSE, nameof(CanSpawnQueuedItem), "SpawnLimit has been reached, let's try to get another spawn queue vehicle group:'" + lvg.Tag + "'");
                    return false;
                }
                if (s.VSpawnLimits.GlobalGroupLimitType != "None" && Storage.GlobalLimiter.ContainsKey(s.VSpawnLimits.GlobalGroupLimitType))
                {
                    GlobalVehicleSpawnLimits gbl = Storage.GlobalLimiter[s.VSpawnLimits.GlobalGroupLimitType];
                    Log.Write(Log.Level.VERBOSE, nameof(CanSpawnQueuedItem), $"Selected Vgroup {groupTag}, GlobalGroupLimit is {gbl.CurrentlySpawned}");
                    // The global group count is compared against this entry's own Limit.
                    if (gbl.CurrentlySpawned - respInt >= s.VSpawnLimits.Limit)
                    {
                        Log.Write(Log.Level.VERBOSE, nameof(CanSpawnQueuedItem), $"Selected Vgroup {groupTag}, GlobalGroupLimit: Currently Spawned {gbl.CurrentlySpawned} | GlobalGroupLimitType {s.VSpawnLimits.GlobalGroupLimitType}");
                        Log.Write(Log.Level.VERBOSE, nameof(CanSpawnQueuedItem), "GlobalGroupLimit has been reached, let's try to get another spawn queue vehicle group:'" + lvg.Tag + "'");
                        return false;
                    }
                }
            }
            return true;
        }

        public static int GetMaxCapForLocation(IEnumerable<LocationVehicleGroup> lvgList)
        {
            // The location cap is the sum of every group's max for this round; if that sum is
            // zero, a fallback of 5 is returned.
            int cap = lvgList.Sum(locationGroup => locationGroup.ActualMax);
            if (cap == 0)
            {
                return 5;
            }
            return cap;
        }
    }
}
