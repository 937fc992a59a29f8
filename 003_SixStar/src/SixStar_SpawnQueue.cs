/*
 * Runs a time-ordered spawn queue for response vehicles. The creation methods build Spawned items
 * and add them to the static Queue. A script that ticks once a second removes the earliest item
 * whose CreateAt has passed and spawns its vehicle and crew. Only one item spawns at a time,
 * guarded by CurrentlySpawning, and a failed spawn goes back into the queue five seconds later
 * until its retries run out. Every entry and exit keeps shared counters in step: the group's
 * CurrentlyInSpawnQueue, the queued juggernaut count and the spawned totals, and a successful
 * spawn is recorded in SpawnedVehicles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

#pragma warning disable 1591
public class SixStar_SpawnQueue : Script
{
    /// <inheritdoc />
    public SixStar_SpawnQueue()
    {
        ScriptName = Name;
        Tick += SpawnQueue_Tick;
        // With a 1000 ms interval, a due item can wait up to about a second past its CreateAt, and
        // at most one item leaves the queue per tick.
        Interval = 1000;

        write($"SpawnQueue Thread: Initialized. Interval: {Interval}ms");
    }

    /// <summary>
    /// Preset creation times in game milliseconds. The general CreateSpawnQueueItem takes one per
    /// call before it falls back to SetSleepTime, and ignores them when a spawnOverride is given.
    /// </summary>
    public static Queue<int> SpawnTimes = new Queue<int>();
    /// <summary>
    /// Set while SpawnQueuedItemNow works on an item; the CurrentlySpawning setter nulls it when
    /// the flag goes false.
    /// </summary>
    public static Spawned CurrentlySpawningItem;
    private static string ScriptName = string.Empty;
    private static bool _firstTick = true;
    private static bool _currentlySpawning = false;
    /// <summary>
    /// Stops SpawnQueueMonitor from starting a second spawn while one is running.
    /// SpawnQueuedItemNow clears it on every exit through its finally block.
    /// </summary>
    public static bool CurrentlySpawning
    {
        get
        {
            return _currentlySpawning;
        }
        set
        {
            _currentlySpawning = value;
            if (!value)
                CurrentlySpawningItem = null;
        }
    }

    /// <summary>
    /// First() is the item due soonest. Items with equal CreateAt and Guids that differ only by
    /// case count as equal, so Add returns false and the second item is not stored. Callers raise
    /// CurrentlyInSpawnQueue only when Add succeeds.
    /// </summary>
    public static SortedSet<Spawned> Queue = new SortedSet<Spawned>(new SpawnedTimeComparer());

    private class SpawnedTimeComparer : IComparer<Spawned>
    {

        public int Compare(Spawned x, Spawned y)
        {
            var result = x.CreateAt.CompareTo(y.CreateAt);
            // Ties on CreateAt fall back to Guid so distinct items with the same time both fit in
            // the set. For example, two items at 90000 with Guids "a" and "b" are ordered a, then
            // b.
            return result != 0 ? result : string.Compare(x.Guid, y.Guid, StringComparison.InvariantCultureIgnoreCase);
        }
    }

    /// <summary>
    /// One stopwatch is reused and reset after each timed tick.
    /// </summary>
    private readonly Stopwatch sw = new Stopwatch();
    private void SpawnQueue_Tick(object sender, EventArgs e)
    {
        if (SixStarResponse.Disabled) return;

        if (_firstTick)
        {
            _firstTick = false;
            Wait(100);
        }
        
        if (MySettings.DebugStopwatch)
            sw.Start();

        SpawnQueueMonitor();

        if (MySettings.DebugStopwatch)
        {
            sw.Stop();
            Log.Write(false, "SW-" + ScriptName, "{0}; ms to run this thread", sw.ElapsedMilliseconds);
            sw.Reset();
        }
    }

    private static void SpawnQueueMonitor()
    { 
        Log.Write(false, "SpawnQueueMonitor", "Queue count: {0}, currently spawning: {1}, current time = {2} ", Queue.Count, CurrentlySpawning ? "yes" : "no", Time.Current);
        if (Queue.Count == 0) return;

        // Only the head of the queue is examined. A head flagged Delete is left in place and the
        // monitor returns, so later items wait behind it.
        var next = Queue.First();
        if (next.Delete) 
            return;
        
        if (SixStar_EntityMonitor.SpawnedVehicles == null)
            SixStar_EntityMonitor.SpawnedVehicles = new ConcurrentDictionary<string, Spawned>();

        Log.Write(false, "SpawnQueueMonitor", "Spawn: {0}, Delete? {1}, CreateAt {2} ", next.VSpawn.Tag, next.Delete ? "true" : "false", next.CreateAt);
        // Not due yet: with CreateAt 50000 and a current time of 49000 this returns, and the item
        // spawns on the first tick after the clock passes 50000.
        if (next.CreateAt >= Time.Current) return;

        if (CurrentlySpawning) return;

        // The item is removed before spawning so a failed attempt can re-add it under a new
        // CreateAt. The in-queue counter drops here and rises again only if the item is re-added.
        if (Queue.Remove(next))
        {
            next.VSpawn.CurrentlyInSpawnQueue--;
            SpawnQueuedItemNow(next);
        }
    }
    
    /// <summary>
    /// Spawns one item's vehicle and crew, then sets up their behaviour and registers the result.
    /// Unless OverrideCap is set, a reached vehicle cap drops the item and releases its queued
    /// juggernaut count. A missing vehicle or an incomplete crew sends the item back into the
    /// queue. A vehicle that ends up too close to the player is deleted and replaced by a new queue
    /// item.
    /// </summary>
    public static void SpawnQueuedItemNow(Spawned s)
    {
        try
        {
            if(!s.OverrideCap)
                if (CheckCaps())
                {
                    // The item is discarded rather than re-queued, so its juggernauts no longer
                    // count as queued.
                    SixStar_EntityMonitor.JuggernautsInSpawnQueue -= JuggCount(s);
                    return;
                }

            Log.Write(true,s.Guid,  "Spawning a {0}({1}) now, Time:{2} Current:{3} | QueueSize: {4}", s.VehicleName, s.Vinfo.VehicleString, s.CreateAt, Time.Current, Queue.Count);
            CurrentlySpawning = true;
            s.Spawning = true;
            CurrentlySpawningItem = s;

            // The vehicle is placed between the location group's minimum and maximum distances,
            // with the item's Guid and incident ped passed along.
            s.Vehicle = SixStarResponse.GenerateVehicle(s.Vinfo, s.Lvg.VehSpawnInfo.MinDistance, s.Lvg.VehSpawnInfo.MaxDistance, s.Guid, s.IncidentPed);

            // If the vehicle cannot be created, the item goes back into the queue. Add re-sorts it
            // by its new CreateAt, and the in-queue counter goes up again.
            if (!s.Vehicle.IsUsable()) 
            {
                Log.Write(true,s.Guid, "Unable to spawn this vehicle, retrying in 5 seconds...");

                // RetryCount counts re-queues. Starting from 0, this allows three re-queues, and
                // the fourth failure drops the item and releases its juggernaut reservation.
                if (s.RetryCount > 2)
                {
                    Log.Write(true, s.Guid, "tried 2 times and it couldn't spawn, skipping..");
                    SixStar_EntityMonitor.JuggernautsInSpawnQueue -= JuggCount(s);
                    CurrentlySpawning = false;
                    return;
                }
                s.RetryCount += 1;
                s.CreateAt = Time.FutureFromSeconds(5);
                s.Delete = false;
                if (Queue.Add(s))
                    s.VSpawn.CurrentlyInSpawnQueue++;

                CurrentlySpawning = false;
                return;
            }

            // The crew size must equal Vinfo.MaxPassengers, or the whole spawn is undone.
            s.Passengers = SixStarResponse.CreatePedsInVehicle(s.Vehicle, s.Vinfo, true);
            
            // A partial crew is undone: the vehicle is deleted, and each usable ped is taken out
            // of SpawnedJuggernauts and removed. The item then follows the same retry rule as a
            // failed vehicle.
            if (s.Passengers.Count != s.Vinfo.MaxPassengers)
            {
                Log.Write(true,s.Guid, "Unable to spawn all peds for this retrying in 5 seconds...");

                s.Vehicle.Delete();

                foreach (var ped in s.Passengers)
                {
                    if (!ped.IsUsable()) continue;

                    bool removed;
                    SixStar_EntityMonitor.SpawnedJuggernauts.TryRemove(ped, out removed);

                    ped.RemoveEntity();
                }

                if (s.RetryCount > 2)
                {
                    Log.Write(true, s.Guid, "tried 2 times and it couldn't spawn, skipping..");
                    SixStar_EntityMonitor.JuggernautsInSpawnQueue -= JuggCount(s);
                    CurrentlySpawning = false;
                    return;
                }
                s.RetryCount += 1;
                s.CreateAt = Time.FutureFromSeconds(5);
                s.Delete = false;
                if (Queue.Add(s))
                    s.VSpawn.CurrentlyInSpawnQueue++;

                CurrentlySpawning = false;
                return;
            }
            
            // A successful vehicle and crew spawn resets the count, so only consecutive failures
            // lead to the item being skipped.
            s.RetryCount = 0;

            s.Vehicle.EngineRunning = true;
            Log.Write(true, s.Guid, $"Passenger Count: {s.Passengers.Count}");
            s.Vehicle.SetPersistence(true);

            // The ped handed to the AI is the gunner-seat occupant when GunnerSeat is 0 or more
            // and that seat holds a usable ped; otherwise it is the driver.
            var driver = s.Vehicle.Driver;
            if (s.Vinfo.GunnerSeat > -1)
                driver = s.Vehicle.GetPedOnSeat((VehicleSeat) s.Vinfo.GunnerSeat);

            if (!driver.IsUsable())
                driver = s.Vehicle.Driver;

            // Models listed in AIDictionary get their behaviour from SixStar_AI_Main. Helicopters
            // without an entry get a heli mission against the player instead, and other vehicles
            // get neither here.
            if (Storage.AIDictionary.ContainsKey(s.Vehicle.Model.Hash))
                SixStar_AI_Main.Add(s.Vehicle, driver, s);

            else if (s.Vehicle.Model.IsHelicopter)
            {
                s.Vehicle.Driver.SetDriverAbility(1);
                s.Vehicle.Driver.SetSeeingRange(100);
                s.Vehicle.HeliMission(Me.Ped, 9);   
            }

            Log.Write(false, s.Guid, "check distance");
            // The too-close threshold is 5% of MinDistance. With MinDistance 200, a vehicle less
            // than 10 units away in 2D is discarded.
            if (s.Vehicle.Position.DistanceTo2D(Me.Position) < s.Lvg.VehSpawnInfo.MinDistance * 0.05)// too close
            {
                Log.Write(true, "WayTooClose", $"This vehicle was created succesfully and was about to appear but now it's way too close to the player {s.Vehicle.Position.DistanceTo2D(Me.Position)}f. Deleting vehicle. And creating new spawn queue item");
                foreach (var ped in s.Passengers)
                {
                    if (!ped.IsUsable()) continue;

                    Log.Write(false, "DeletePed", "Deleting Ped in too close vehicle...");

                    bool removed;
                    SixStar_EntityMonitor.SpawnedJuggernauts.TryRemove(ped, out removed);

                    ped.RemoveEntity();
                }
                s.Vehicle.Delete();

                // Without an incident ped, the juggernaut reservation is released first because
                // the general CreateSpawnQueueItem reserves it again. spawnOverride 1 queues the
                // copy one second ahead and bypasses the caps. An incident item goes back through
                // the incident overload, which does no juggernaut bookkeeping.
                if (s.IncidentPed == null)
                {
                    SixStar_EntityMonitor.JuggernautsInSpawnQueue -= JuggCount(s);
                    CreateSpawnQueueItem(s, 1, false);
                }
                else
                    CreateSpawnQueueItem(s.IncidentPed, null, s, IncidentManager.IncidentType.RegularIncident);

                CurrentlySpawning = false;
                return;
            }


            Log.Write(false, s.Guid, "check IsUpright");
            if (!s.Vehicle.IsUpright)
            {
                Log.Write(false, s.Guid, "Vehicle isn't upright! fixing...");
                s.Vehicle.PlaceOnGround();
            }
                

            Log.Write(false, s.Guid, "make vehicle visible");
            s.Vehicle.IsVisible = true;

            //check for incident && make sure player isn't wanted or if we are in a quick spawn, responding directly as a cop car, dont set this.
            if (!Me.IsWanted && s.IncidentPed != null)
            {
                Log.Write(true, s.Guid, "Responding to an incident");
                // For a chase incident, every passenger is registered against the incident ped
                // before the driver is tasked to chase it.
                if (s.IncidentType == IncidentManager.IncidentType.ChaseIncident)
                    foreach (var ped in s.Passengers)
                        Native.Call(Hash.REGISTER_TARGET, ped, s.IncidentPed);

                s.Vehicle.Driver.Task.VehicleChase(s.IncidentPed);
                MagicBullet(s.Vehicle, s.IncidentPed);
                s.Vehicle.SirenActive = true;
            }

            Log.Write(false, s.Guid, "make peds visible & non persistent");
            // Air vehicles, submarines and crews that include a mounted gunner or a juggernaut
            // count as self-responding. Their peds are made fully persistent, and at wanted level
            // 4 or more the vehicle also gets a magic bullet. A passenger model missing from
            // PedSpawnInfoModelDictionary throws here.
            bool selfResponding = s.Vehicle.Model.IsAirVehicle() || s.Vehicle.Model.IsSubmarine() || s.Passengers.Exists(x => Storage.MountedGunners.Contains(x)) || s.Passengers.Exists(ped => Storage.PedSpawnInfoModelDictionary[ped.Model].Juggernaut);
            int i = -1;
            foreach (var occupant in s.Passengers)
            {
                Log.Write(false, s.Guid, $"Making ped number {i} visible");
                occupant.IsVisible = true;
                //making normal peds non persistent and then giving tasks helps despawn.
                if (SixStarResponse.DoStuckCheck)
                    occupant.SetCombatAbility(Enums.CombatAttributes.BF_CanLeaveVehicle, false);


                if (!occupant.IsInVehicle())
                {
                    Log.Write(true, s.Guid, "This Ped spawned but is not in a vehicle!!");
                    // A ped that spawned outside is put into any free seat of the vehicle.
                    occupant.SetIntoVehicle(s.Vehicle, VehicleSeat.Any);
                }

                if (selfResponding)
                {
                    Log.Write(false, s.Guid, $"Making ped number {i} peristent");
                    occupant.SetPersistence(true);
                }
                else
                {
                    occupant.IsPersistent = true;
                    occupant.IsPersistent = false;
                }

                // Each spawned juggernaut moves from the queued count into SpawnedJuggernauts, so
                // the sum that CreateSpawnQueueItem compares with MaxJuggs stays the same.
                if (Storage.PedSpawnInfoModelDictionary[occupant.Model].Juggernaut)
                {
                    SixStar_EntityMonitor.SpawnedJuggernauts.TryAdd(occupant, false);
                    SixStar_EntityMonitor.JuggernautsInSpawnQueue--;
                }
                i++;
            }

            // With no incident ped, MagicBullet falls back to the player's ped as the shooter.
            if (Me.WantedLevel > 3 & selfResponding)
            {
                MagicBullet(s.Vehicle, s.IncidentPed);
            }

            // Success is recorded in the group and global counters. SpawnedVehicles maps the Guid
            // to this item, replacing any earlier entry with the same Guid.
            s.VSpawn.CurrentlySpawned++;
            SixStarResponse.CurrentlySpawned++;
            SixStar_EntityMonitor.SpawnedVehicles.AddOrUpdate(s.Guid, s, (key, oldValue) => s);

            s.Spawning = false;
            Log.Write(false, s.Guid, "Spawned sucessfully!");
            CurrentlySpawning = false;
            s.Vehicle.RemoveBlip();


            if (SixStarResponse.DoStuckCheck)
            {
                Log.Write(false, s.Guid, "do stuck check");
                // StuckCheck blocks this script for up to 30 samples 200 ms apart, about 6
                // seconds, before it returns.
                StuckCheck(s, 30);
            }

            if (s.AIVehicle) return;

            foreach(var ped in s.Passengers)
                ped.SetCombatAbility(Enums.CombatAttributes.BF_CanLeaveVehicle, true);
        }
        catch (Exception e)
        {
            // On any exception the vehicle entity is removed. The finally block clears the spawn
            // guard on every exit, including the early returns above, so the monitor can start the
            // next item.
            Log.Write(s.Guid, e.ToString());
            s.Vehicle.RemoveEntity();
        }
        finally
        {
            CurrentlySpawning = false;
        }
    }

    /// <summary>
    /// Fires a stun gun bullet with 0 damage from the vehicle's position to that same position. The
    /// owner is the given ped, or the player's ped when none is given.
    /// </summary>
    public static void MagicBullet(Vehicle v, Ped source = null)
    {
        if (source == null)
            source = Me.Ped;

        World.ShootBullet(v.Position, v.Position, source, WeaponHash.StunGun, 0);
    }

    /// <summary>
    /// Decides whether a spawned vehicle is stuck and, if so, queues it for deletion. Boats and
    /// submarines are judged only by water depth: a depth of 2 or less sends them to the delete
    /// queue with the default 20 second delay. Land vehicles moving faster than 0.2, or without a
    /// driver, are left alone.
    /// </summary>
    private static void StuckCheck(Spawned s, int counter)
    {
        if (s.Delete || !s.Vehicle.IsUsable()) 
            return;

        if (s.Vehicle.Model.IsAirVehicle()) 
            return;

        if (s.Vehicle.Model.IsSubmarine())
        {
            if (s.Vehicle.Position.ForceWaterDepth() > 2)
                return;

            write("this submarine is not in the water, moving to delete queue");
            MoveToDeleteQueue(s);
            return;

        }

        if (s.Vehicle.Model.IsABoat())
        {
            if (s.Vehicle.Position.ForceWaterDepth() > 2)
                return; 

            write("this boat is not in the water, moving to delete queue");
            MoveToDeleteQueue(s);
            return;
        }

        if (s.Vehicle.Speed > 0.2f) 
            return; //Spawned might be in the process of stopping don't check until later.

        if (!s.Vehicle.HasDriver()) 
            return;

        var stuck = true;

        //if it's upside down right it.
        if (!s.Vehicle.IsUpright)
        {
            s.Vehicle.PlaceOnGround();
        }

        var lastPosition = s.Vehicle.Position;
        // Samples up to counter times, 200 ms apart. The vehicle is not stuck once its speed is
        // above 1, it has moved more than 1.5 since the last sample, or it is within 50 of the
        // player. With counter 30, a vehicle that stays put for about 6 seconds is judged stuck.
        for (var j = 0; j < counter; j++)
        {
            if (s.Vehicle.Speed > 1f || lastPosition.DistanceTo(s.Vehicle.Position) > 1.5 || s.Vehicle.Position.DistanceTo(Me.Position) < 50)
            {
                stuck = false;
                break;
            }
            lastPosition = s.Vehicle.Position;
            Wait(200);
        }

        if (!stuck)
        {
            // Not stuck: the crew may leave the vehicle again, except for AIVehicle items.
            if (s.AIVehicle) return;

            foreach (var ped in s.Passengers)
                ped.SetCombatAbility(Enums.CombatAttributes.BF_CanLeaveVehicle, true);
            return;
        }

        Log.Write("StuckCheck", "Even after trying multiple times, this vehicle is still stuck. Deleting vehicle");
        // A delay of 0 makes DeleteTime the current time.
        MoveToDeleteQueue(s, 0);
    }

    /// <summary>
    /// Schedules an item for deletion time seconds from now, and only once per item. The siren is
    /// turned off when the player is not wanted and the vehicle has a siren and a driver.
    /// </summary>
    public static void MoveToDeleteQueue(Spawned s, int time = 20)
    {
        if (s == null) return;
        if (SixStar_DeleteQueue.AlreadyInQueue(s)) return;

        Log.Write(true, s.Guid, "Adding this vehicle to the delete queue: {0}", s.VehicleName);

        s.DeleteTime = Time.FutureFromSeconds(time);

        if (s.Vehicle.IsUsable())
            if (!Me.IsWanted && s.Vehicle.HasSiren&& s.Vehicle.HasDriver())
                s.Vehicle.SirenActive = false;

        SixStar_DeleteQueue.MoveToDeleteQueue(s);
    }
    
    /// <summary>
    /// Builds and queues a new item. Without s it picks a random vehicle from a random group of the
    /// current location. With s it builds a fresh item that carries over the vehicle info, Guid,
    /// groups, name and respawn count of s. A spawnOverride of 0 or more sets the delay in seconds,
    /// and above 0 it also bypasses the caps. Errors are logged and swallowed.
    /// </summary>
    public static void CreateSpawnQueueItem(Spawned s = null, int spawnOverride = -1, bool respawn = false)
    {
        try
        {
            // While InitialSpawn is set, the location is resolved, its vehicle groups are loaded
            // and MaxJuggs is recounted. An empty group list returns with InitialSpawn still true,
            // so the next call tries again.
            if (SixStarResponse.InitialSpawn)
            {
                SixStarResponse.CurrentLocation = SixStarResponse.GetResponseLocation();
                SixStarResponse.CurrentLocationTag = SixStarResponse.CurrentLocation + Me.WantedLevel;
                write(SixStarResponse.CurrentLocation);
                
                Storage.CurrentLocationVGroupList = SixStarResponse.ChangeLocation(SixStarResponse.CurrentLocation, -1);

                if (Storage.CurrentLocationVGroupList.Count == 0)
                {
                    SixStarResponse.CurrentLocationTag = "None";
                    SixStarResponse.CurrentLocation = "None";
                    return;
                }

                //Calculate Max juggs for this location
                SixStarResponse.MaxJuggs = 0;

                // Counts every juggernaut ped entry of every vehicle in every group. A group with
                // two vehicles that each list one juggernaut adds 2.
                foreach (var lvg in Storage.CurrentLocationVGroupList)
                    foreach (var vinfo in Storage.VGroupDictionary[lvg.Tag].Vehicles.GetList())
                        foreach (var peds in vinfo.Peds.Values)
                            foreach (var p in peds.GetList())
                                if (Storage.PedSpawnInfoDictionary[p].Juggernaut)
                                    SixStarResponse.MaxJuggs++;

                Log.Write(false, "CreateSpawnQueueItem", "Max juggs for this location: {0}",SixStarResponse.MaxJuggs);
            }

            if(SixStar_EntityMonitor.SpawnedVehicles == null)
                SixStar_EntityMonitor.SpawnedVehicles = new ConcurrentDictionary<string, Spawned>();

            bool overrideCap = false;
            if (s != null)
            {
                s.OverrideCap = spawnOverride > 0;
                overrideCap = s.OverrideCap;
            }

            // Caps are skipped for override items and on the initial spawn.
            if (!overrideCap)
                if(!SixStarResponse.InitialSpawn)
                    if (CheckCaps())
                        return;


            int idx;

            LocationVehicleGroup locationGroup;
            SixStarResponse.VSpawner = SixStarResponse.GetRandomVehicleGroups(Storage.CurrentLocationVGroupList, out locationGroup);

            // With no group available, initial-spawn mode still ends. Without s there is nothing
            // to copy, so nothing is queued; with s the copy goes ahead and idx falls back to 0.
            if (SixStarResponse.VSpawner == null)
            {
                SixStarResponse.InitialSpawn = false;

                if (s == null)
                    return;
            }

            if (SixStarResponse.InitialSpawn)
            {
                write($"New Max Vehicles: {SixStarResponse.MaxVehicleCap}");
                SixStarResponse.InitialSpawn = false;
            }

            idx = SixStarResponse.VSpawner == null ? 0 : SixStarResponse.VSpawner.Vehicles.GetRandomIndex();

            // Creation time priority: first spawnOverride seconds from now (1 gives now plus 1000
            // ms), then the next preset in SpawnTimes, then a time from SetSleepTime for the
            // chosen group.
            var sleep = spawnOverride >= 0 ? Time.FutureFromSeconds(spawnOverride) :
                SpawnTimes.Count > 0 ? SpawnTimes.Dequeue() : SixStarResponse.SetSleepTime(locationGroup.VehSpawnInfo);


            Spawned v;
            if (s == null)
                v = new Spawned
                {
                    Vinfo = SixStarResponse.VSpawner.Vehicles.GetList()[idx],
                    VSpawn = SixStarResponse.VSpawner,
                    Lvg = locationGroup,
                }; 
            else
                v = new Spawned
                {
                    Vinfo = s.Vinfo,
                    Guid = s.Guid,
                    Lvg = s.Lvg,
                    VSpawn = s.VSpawn,
                    VehicleName = s.VehicleName,
                    Respawns = s.Respawns,
                };

            int juggs = JuggCount(v);
            Log.Write(true, v.Guid, "Spawn has {0} juggs", juggs);

            // The check leaves out the new item's own juggernauts. With MaxJuggs 4, 1 queued and 2
            // spawned, a two-juggernaut item is accepted because 3 < 4, raising the queued count
            // to 3. With 2 queued and 2 spawned, any item with juggernauts is refused.
            if (juggs > 0) //which vehicle(s) has juggernauts in it.
                if (SixStar_EntityMonitor.JuggernautsInSpawnQueue + SixStar_EntityMonitor.SpawnedJuggernauts.Count >= SixStarResponse.MaxJuggs)
                    return;
                else
                    SixStar_EntityMonitor.JuggernautsInSpawnQueue += juggs;

            v.CreateAt = sleep;


            if (string.IsNullOrEmpty(v.VehicleName))
                v.VehicleName = v.Vinfo.VehicleString;

            // A respawned copy gets "(R)" appended to its Guid and name, and its respawn count
            // goes up by one.
            if (respawn)
            {
                v.Guid += "(R)";
                v.VehicleName += "(R)";
                v.Respawns += 1;
            }
               


            // Entries whose Vehicle is "None" are not queued.
            if (v.Vinfo.Vehicle == "None") return;
            Log.Write(true, v.Guid, "Added a {0} from VGroup {1} to spawn at {2}",
                v.VehicleName, v.VSpawn.Tag, v.CreateAt);

            if (Queue.Add(v))
                v.VSpawn.CurrentlyInSpawnQueue++;
        }
        catch (Exception e)
        {
            write(e.ToString());
        }
    }

    /// <summary>
    /// Queues a vehicle to respond to an incident ped, but only while the player is not wanted. The
    /// vehicle comes from a random group in lvglist, or from the group and data of s when lvglist
    /// is null. No cap or juggernaut checks are made. Returns the new item, or null when nothing
    /// was built or an error occurred.
    /// </summary>
    public static Spawned CreateSpawnQueueItem(Ped incidentPed, List<LocationVehicleGroup> lvglist = null, Spawned s = null, IncidentManager.IncidentType type = IncidentManager.IncidentType.RegularIncident)
    {
        try
        {
            if (Me.IsWanted)
                return null;

            if (lvglist == null & s == null)
                return null;

            LocationVehicleGroup lvg = null;
            VehicleGroups result = null;

            if (lvglist != null)
                result = SixStarResponse.GetRandomVehicleGroups(lvglist, out lvg);
            else
                result = s.VSpawn;
            
            // When only s is passed, lvglist is null and the vehicle group of s is reused.
            if (result == null)
                return null;
            
            var idx = result.Vehicles.GetRandomIndex();

            int sleep;
            try
            {
                // The delay is a random number of seconds between MinSpawn and MaxSpawn of the
                // group in use. If that throws, for example when s has no Lvg, 15 seconds is used.
                sleep = lvg == null
                    ? Time.FutureFromSeconds(RandomNumber.Get(s.Lvg.VehSpawnInfo.MinSpawn, s.Lvg.VehSpawnInfo.MaxSpawn))
                    : Time.FutureFromSeconds(RandomNumber.Get(lvg.VehSpawnInfo.MinSpawn, lvg.VehSpawnInfo.MaxSpawn));
            }
            catch
            {
                sleep = Time.FutureFromSeconds(15);
            }

            Spawned v;
            if (s == null)
                v = new Spawned
                {
                    Vinfo = result.Vehicles.GetList()[idx],
                    VSpawn = result,
                    Lvg = lvg,
                    IncidentPed = incidentPed,
                    IncidentType = type
                };
            else
            {
                v = new Spawned
                {
                    Vinfo = s.Vinfo,
                    Guid = s.Guid,
                    Lvg = s.Lvg,
                    VSpawn = s.VSpawn,
                    VehicleName = s.VehicleName,
                    IncidentPed = incidentPed,
                    IncidentType = type
                };

            }
            v.CreateAt = sleep;
            
            if (string.IsNullOrEmpty(v.VehicleName))
                v.VehicleName = v.Vinfo.VehicleString;

            if (v.Vinfo.Vehicle == "None") return null;

            Log.Write(true, v.Guid, "Added a {0} from VGroup {1} to spawn at {2}",v.VehicleName, v.VSpawn.Tag, v.CreateAt);

            if (Queue.Add(v))
                v.VSpawn.CurrentlyInSpawnQueue++;

            return v;
        }
        catch(Exception e)
        {
            write(e.ToString());
            return null;
        }
    }

    /// <summary>
    /// Returns true when the vehicle caps are reached, and caps apply only while the player is
    /// wanted. The per-wanted-level global maximum is checked first, then MaxVehicleCap, both
    /// against the global CurrentlySpawned count. Queued items are not counted.
    /// </summary>
    private static bool CheckCaps()
    {
        if (!Me.IsWanted)
            return false;

        if (SixStarResponse.CurrentlySpawned >= Storage.GlobalMaxVehicles[Me.WantedLevel])
        {
            Log.Write(true, "CreateSpawnQueueItem", "Global max for this wanted level has been reached. Current:{0} GlobalMax:{1}", SixStarResponse.CurrentlySpawned, Storage.GlobalMaxVehicles[Me.WantedLevel]);
            return true;
        }

        var max = SixStarResponse.MaxVehicleCap;

        if (SixStarResponse.CurrentlySpawned >= max)
        {
            Log.Write(true, "CreateSpawnQueueItem", "Max vehicles reached. Max: {0} Count: {1} CurrentlySpawned: {2}", max, SixStar_EntityMonitor.SpawnedVehicles.Count, SixStarResponse.CurrentlySpawned);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Sums ActualMax over the groups; a total of 0, including from an empty list, gives 5. Groups
    /// with 2 and 3 give 5, and groups with 4 and 4 give 8.
    /// </summary>
    public static int GetMaxCapForLocation(IEnumerable<LocationVehicleGroup> lvgList)
    {
        var sum = lvgList.Sum(locationGroup => locationGroup.ActualMax);
        return sum == 0 ? 5 : sum;
    }

    /// <summary>
    /// Flattens every ped list of the vehicle info and counts the entries marked Juggernaut. A ped
    /// key missing from PedSpawnInfoDictionary throws KeyNotFoundException.
    /// </summary>
    private static int JuggCount(Spawned s)
    {
        return s.Vinfo.Peds.Values.SelectMany(kpv => kpv.GetList()).Count(item => Storage.PedSpawnInfoDictionary[item].Juggernaut);
    }

    private static void write(string message)
    {
        // Log entries are tagged with the script name set in the constructor.
        Log.Write(ScriptName, message);
    }
}
#pragma warning restore 1591
