/*
 * Tracks vehicles and peds that the mod spawns, alongside ambient ones of known models, and
 * decides when spawned vehicles go to the delete queue. OnTick switches between a vehicle pass and
 * a ped pass on each tick. The static dictionaries and sets are shared with SpawnQueue,
 * DeleteQueue and the AI controllers. In the vehicle pass, spawned vehicles run through
 * ShouldDelete and may be queued for respawn or replacement, while ambient vehicles can get extra
 * passengers, blips and vehicle AI. The nested DispatchMonitor drains the game's roadblock and
 * dispatch queues from Memory on its own ticks and applies spawn info and ped types to each
 * entity.
 */
namespace SixStar
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;
    using System.Collections.Concurrent;
    using System.Windows.Forms.VisualStyles;

    using GTA;
    using GTA.Native;
    using GTA.Math;
    using GTA.UI;
    using SixStar.Enums;
    using SixStar.Objects;
    using SixStar.Helpers;
    using IEntity = GTA.Entity;
    using SixStar.AI;

    /// <summary>
    /// Script whose OnTick switches between MonitorVehicles and MonitorPeds, so each pass runs on
    /// every second tick.
    /// </summary>
    public class EntityMonitor : Script
    {
        /// <summary>
        /// Spawned vehicle records keyed by GUID; ShouldMonitorVehicle scans the values because
        /// this key is not the Vehicle.
        /// </summary>
        public static ConcurrentDictionary<GUID, Spawned> SpawnedVehicles = new ConcurrentDictionary<GUID, Spawned>();
        /// <summary>
        /// Passengers spawned by the mod; MonitorPeds skips them in the ambient scan and drops them
        /// once they are no longer healthy.
        /// </summary>
        public static ConcurrentDictionary<Ped, PedSpawnInfo> SpawnedPassengers = new ConcurrentDictionary<Ped, PedSpawnInfo>();
        /// <summary>
        /// Vehicles marked as dispatch-spawned; TryApplyVehicleAI skips them, and MonitorVehicles
        /// rebuilds the map each pass keeping only usable keys.
        /// </summary>
        public static Dictionary<Vehicle, string> SpawnedDispatchVehicles = new Dictionary<Vehicle, string>();

        /// <summary>
        /// Vehicles already processed or excluded for pop-cycle passengers; HashSet.Add returning
        /// false is what keeps TryApplyPopCycle from running twice on one vehicle.
        /// </summary>
        private static readonly HashSet<Vehicle> AlreadyCheckedPopCycle = new HashSet<Vehicle>();

        /// <summary>
        /// Each killed-ped set is created with room for its threshold plus one entry.
        /// </summary>
        public static HashSet<Ped> SixStarKilledPeds = SharedMethods.GetHashSetWithCapacity<Ped>(SixStarResponse.SixStarPedsKilledThreshold + 1);
        public static HashSet<Ped> SevenStarKilledPeds = SharedMethods.GetHashSetWithCapacity<Ped>(SixStarResponse.SevenStarPedsKilledThreshold + 1);
        public static HashSet<Ped> EightStarKilledPeds = SharedMethods.GetHashSetWithCapacity<Ped>(SixStarResponse.EightStarPedsKilledThreshold + 1);
        public static HashSet<Ped> NineStarKilledPeds = SharedMethods.GetHashSetWithCapacity<Ped>(SixStarResponse.NineStarPedsKilledThreshold + 1);
        public static HashSet<Ped> TenStarKilledPeds = SharedMethods.GetHashSetWithCapacity<Ped>(SixStarResponse.TenStarPedsKilledThreshold + 1);

        /// <summary>
        /// Bounds for the fast-delete check in ShouldDelete: despawn distance is divided by a value
        /// between 1.5 and 4, the direction threshold lies between -0.75 and -0.5, and speed
        /// difference is mapped from the 10 to 50 range.
        /// </summary>
        public static float MinDividerDespawnDistForFastDelete = 1.5f;
        public static float MaxDividerDespawnDistForFastDelete = 4.0f;
        public static float MinDirectionForFastDelete = -0.75f;
        public static float MaxDirectionForFastDelete = -0.5f;
        public static float MinSpeedDiffForFastDelete = 10f;
        public static float MaxSpeedDiffForFastDelete = 50f;
        //Minimum speed to be considered as escaping in a vehicle, otherwise the option ShouldRespawn will be disabled to give
        // you some extra time to exit the vehicle and fight on foot instead.
        public static float SpeedToBeConsideredEscapingInVehicle = 10f;

        /// <summary>
        /// Milliseconds since s.CreateAt: below 5000 a spawned vehicle is never deleted, and below
        /// 20000 only the fast-delete path can delete it.
        /// </summary>
        public static int TimeRequiredForDelete = 20000;
        public static int TimeRequiredForFastDelete = 5000;

        /// <summary>
        /// Filled lazily from Storage keys by the ??= assignments; once non-null the array is kept
        /// for the life of the script.
        /// </summary>
        private static Model[] PedModels = null;
        private static Model[] VehicleModels = null;

        /// <summary>
        /// Flipped at the start of each tick; true runs the vehicle pass and false runs the ped
        /// pass.
        /// </summary>
        private bool _alternate;

        /// <summary>
        /// Times a single tick only when MySettings.DebugStopwatch is set, and is reset after each
        /// log.
        /// </summary>
        private readonly Stopwatch _sw = new Stopwatch();

        public EntityMonitor()
        {
            // The interval of 1000 ms holds only until the first tick, because OnTick sets
            // Interval on every tick.
            base.Tick += OnTick;
            Aborted += OnAbort;
            Interval = 1000;
            Log.Write(false, Log.Level.INFO, "EntityMonitor", $"EntityMonitor Thread: Initialized. Interval: {Interval}ms", false);
        }

        /// <summary>
        /// On abort, releases every spawned vehicle's entities and sets each tracked passenger back
        /// to RandomAmbient population type, then empties both dictionaries.
        /// </summary>
        private void OnAbort(object sender, EventArgs e)
        {
            Log.Write(false, Log.Level.ERROR, "EntityMonitor Aborted = ", "true");

            // Cleanup
            foreach (var item in SpawnedVehicles.Values)
            {
                item.ReleaseEntities();
            }

            SpawnedVehicles.Clear();

            foreach (var passenger in SpawnedPassengers.Keys)
            {
                passenger.SetPopulationType(EntityPopulationType.RandomAmbient);
            }

            SpawnedPassengers.Clear();
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (SixStarResponse.Disabled)
                return;

            if (MySettings.DebugStopwatch) _sw.Start();

            // 500 ms while wanted and 1500 ms otherwise; with the alternation each pass runs every
            // 1000 or 3000 ms. Monitor may overwrite this for the current wait.
            Interval = Me.IsWanted ? 500 : 1500;

            // The first tick flips false to true, so the vehicle pass runs first.
            _alternate = !_alternate;

            Monitor(_alternate);

            if (MySettings.DebugStopwatch)
            {
                _sw.Stop();
                Log.Write(false, Log.Level.INFO, "SW-EntityMonitor", $"{_sw.ElapsedMilliseconds}; ms to run this thread; {(_alternate ? "Vehicle" : "Ped")} tasks");
                _sw.Reset();
            }
        }

        private void Monitor(bool vehicles)
        {
            if (vehicles)
            {
                MonitorVehicles();
                return;
            }

            MonitorPeds();
        }

        /// <summary>
        /// Excludes Me.Ped, tracked passengers, passengers of the item SpawnQueue is spawning, and
        /// peds that fail IsHealthy.
        /// </summary>
        private static bool ShouldMonitorPed(Ped ped)
        {
            // Should monitor
            if (ped == Me.Ped) /* is player */ return false;
            if (SpawnedPassengers.ContainsKey(ped)) /* is spawned passenger */ return false;
            // With no item spawning, the null-conditional gives null, which is not equal to true,
            // so the check passes.
            if (SpawnQueue.CurrentlySpawningItem?.Passengers.Contains(ped) == true) /* passenger currently spawning */ return false;
            if (!ped.IsHealthy()) /* skip invalid/dead peds */ return false;
            return true;
        }

        /// <summary>
        /// False for the vehicle SpawnQueue is spawning now and for any vehicle already held in a
        /// SpawnedVehicles record.
        /// </summary>
        private static bool ShouldMonitorVehicle(Vehicle vehicle)
        {
            // Should monitor
            if (SpawnQueue.CurrentlySpawningItem?.Vehicle == vehicle) /* vehicle spawning */ return false;
            foreach (var s in SpawnedVehicles.Values)
            {
                if (s.Vehicle == vehicle) /* is spawned vehicle */ return false;
            }
            return true;
        }

        /// <summary>
        /// True only for an on-foot Swat ped of RandomAmbient population type that can be assigned
        /// to a group, is in one, is at least 200 units from Me.Position and runs neither
        /// order-response task. With SuppressNeverLeavesGroup set it must also be 500 or more away
        /// and not in CTaskSwatWantedResponse; otherwise it must be wandering. Example: a flagged
        /// ped at 300 units stays in its group.
        /// </summary>
        private static bool ShouldPedLeaveGroup(Ped ped)
        {
            // Peds are in groups for the SWAT behavior on SixStar
            // if they are not in that task we want them to leave the group by any reason
            if (!ped.GetConfigFlag(PedConfigFlagToggles.CanBeAssignedToGroup)) return false;
            if (!ped.IsInGroup) return false;
            if (ped.PedType != PedType.Swat) return false;
            if (ped.IsInVehicle()) return false;

            if (ped.PopulationType != EntityPopulationType.RandomAmbient)
            {
                return false;
            }

            float distanceToPlayer = ped.Position.DistanceTo(Me.Position);
            if (distanceToPlayer < 200) return false;
            if (ped.IsTaskActive(TaskType.CTaskSwatOrderResponse)) return false;
            if (ped.IsTaskActive(TaskType.CTaskHeliOrderResponse)) return false;

            if (ped.GetResetFlag(PedResetFlagToggles.SuppressNeverLeavesGroup))
            {
                if (distanceToPlayer < 500) return false;
                if (ped.IsTaskActive(TaskType.CTaskSwatWantedResponse)) return false;
                return true;
            }

            if (!ped.IsTaskActive(TaskType.CTaskWander)) return false;
            return true;
        }

        /// <summary>
        /// Drops spawned passengers that are no longer healthy, then scans world peds of known
        /// models, pulling stray Swat peds out of groups and re-registering K9 dogs and blips.
        /// </summary>
        private void MonitorPeds()
        {
            // Model list comes from the keys of Storage.PedSpawnInfoModelDictionary, so only peds
            // of configured models are scanned.
            PedModels ??= Storage.PedSpawnInfoModelDictionary?.Keys.ToArray();

            if (PedModels == null)
            {
                Log.Write(true, Log.Level.ERROR, "EntityMonitor", "PedSpawnInfo Database is empty! Please make sure that ResponsePeds.xml is properly installed inside the following directory: " +
                    "./Grand Theft Auto V/Scripts/SixStarResponse/ . If you don't have this file, please reinstall RDE on a clean game folder without any other mods.");

                // OnTick resets Interval before each Monitor call, so this five-minute wait is
                // applied again on every tick while the data is missing.
                Interval = 300000; // Sleep
                return;
            }

            Log.Write(Log.Level.VERBOSE, "EntityMonitor", "Monitoring peds...");

            // Taken before pruning, so the log below counts passengers removed in this pass.
            var spawnedCount = SpawnedPassengers.Count;

            // Loop through all known spawned peds and remove them if they are not alive
            foreach (var p in SpawnedPassengers.Keys.ToList())
            {
                if (p.IsHealthy()) continue; // ped is alive, skip

                // Population type is reset only when this call did the removal; the log line runs
                // either way.
                if (SpawnedPassengers.TryRemove(p, out _))
                {
                    p.SetPopulationType(EntityPopulationType.RandomAmbient);
                }

                Log.Write(Log.Level.VERBOSE, nameof(MonitorPeds), $"Ped [{p.Handle}] was marked for deletion!");
            }

            var count = 0;

            // Loop through all game peds matching our definition
            foreach (var ped in World.GetAllPeds(PedModels))
            {
                if (ShouldMonitorPed(ped)) /* is not a player controlled ped and not a known ped to us */
                {
                    if (ShouldPedLeaveGroup(ped)) // is not in the correct SWAT task, removing from group
                    {
                        ped.LeaveGroup();
                        Log.Write(Log.Level.DEBUG, "FixSwatDespawn", $"Ped [{ped.Handle}] is not running any order response task, leaving group...");
                    }

                    // Counted before the model lookup, so a ped with no dictionary entry is still
                    // included in the log.
                    count++;

                    if (!Storage.PedSpawnInfoModelDictionary.TryGetValue(ped.Model, out var psinfo)) continue;

                    // Reregister K9 if not tracked
                    if (psinfo.K9 && !K9_AI_Controller.IsDogTracked(ped))
                    {
                        // Re-registers a K9 ped that the controller no longer tracks, so a dog
                        // lost from tracking is picked up on the next ped pass.
                        K9_AI_Controller.RegisterAmbientDog(ped);
                    }

                    if (psinfo.BlipInfo != null)
                    {
                        // K9 peds pass allowBlipNonLawPeds so they get a blip even though they are
                        // not law peds.
                        BlipManager.TrackPedBlip(ped, psinfo.BlipInfo, allowBlipNonLawPeds: psinfo.K9);
                    }
                }
            }

            if (spawnedCount > 0)
            {
                Log.Write(Log.Level.DEBUG, "EntityMonitor", $"{spawnedCount} Spawned Peds were found and monitored");
            }
            Log.Write(Log.Level.DEBUG, "EntityMonitor", $"{count} Ambient Peds were found and monitored");
        }

        /// <summary>
        /// Runs UniversalVehicleMonitor on every spawned record first, then on ambient vehicles of
        /// configured models that are not spawned or spawning, then prunes unusable vehicles from
        /// the pop-cycle set and the dispatch map.
        /// </summary>
        private void MonitorVehicles()
        {
            // Same lazy caching and long-sleep handling as the ped pass, using
            // Storage.VehicleAmbientMonitor keys.
            VehicleModels ??= Storage.VehicleAmbientMonitor?.Keys.ToArray();

            if (VehicleModels == null)
            {
                Log.Write(true, Log.Level.ERROR, "EntityMonitor", "VehicleSpawnInfo Database is empty! Please make sure that ResponseVehicles.xml is properly installed inside the following directory: " +
                    "./Grand Theft Auto V/Scripts/SixStarResponse/ . If you don't have this file, please reinstall RDE on a clean game folder without any other mods.");

                Interval = 300000; // Sleep
                return;
            }

            Log.Write(Log.Level.VERBOSE, "EntityMonitor", "Monitoring vehicles...");

            var spawnedCount = SpawnedVehicles.Count;

            foreach (var s in SpawnedVehicles.Values)
            {
                UniversalVehicleMonitor(s.Vehicle, s, s.Vinfo);
            }

            var count = 0;

            foreach (var veh in World.GetAllVehicles(VehicleModels))
            {
                // Counted only when the vehicle passes ShouldMonitorVehicle and its model has an
                // entry in VehicleAmbientMonitor.
                if (ShouldMonitorVehicle(veh) && Storage.VehicleAmbientMonitor.TryGetValue(veh.Model, out var vinfo))
                {
                    count++;
                    UniversalVehicleMonitor(veh: veh, vinfo: vinfo);
                }
            }

            // Cleanup
            AlreadyCheckedPopCycle.RemoveWhere(x => !x.IsUsable());
            SpawnedDispatchVehicles = SpawnedDispatchVehicles.Where(x => x.Key.IsUsable()).ToDictionary(x => x.Key, x => x.Value);

            if (spawnedCount > 0)
            {
                Log.Write(Log.Level.DEBUG, "EntityMonitor", $"{spawnedCount} Spawned Vehicles were found and monitored");
            }
            Log.Write(Log.Level.DEBUG, "EntityMonitor", $"{count} Ambient Vehicles were found and monitored");
        }

        /// <summary>
        /// Handles two cases. With s null it treats veh as ambient and may add pop-cycle
        /// passengers, blips and vehicle AI. With s set it decides whether the spawned vehicle is
        /// deleted, instantly or not, and whether a respawn or replacement is queued.
        /// </summary>
        private void UniversalVehicleMonitor(Vehicle veh, Spawned s = null, VehicleInfo? vinfo = null)
        {
            if (s is null)
            {
                // Avoid monitoring the player's vehicle
                Ped driver = null;
                // driver is assigned only when the first two checks pass, because of short-circuit
                // evaluation; it is read after the if only when all three pass.
                if (!veh.IsAlive() || Me.Ped.IsInVehicle(veh) /* the vehicle is player vehicle */ || !(driver = veh.Driver).IsHealthy())
                {
                    // A dead, player-occupied or driverless vehicle is put in
                    // AlreadyCheckedPopCycle, so it never gets pop-cycle passengers on later
                    // passes.
                    if (vinfo?.ModifyPopCycle ?? false) ExcludeFromPopCycle(veh);
                    return; /* skipping dead vehicle, player vehicle or vehicle without driver */
                }

                // Only add entities to population cycle if their driver is healthy, since it will cause vehicle to spawn with invalid driver
                if (vinfo?.ModifyPopCycle ?? false)
                {
                    // Add succeeds only the first time, so passengers are attempted once per
                    // vehicle unless TryApplyPopCycle removes it for a retry.
                    if (AlreadyCheckedPopCycle.Add(veh))
                    {
                        TryApplyPopCycle(veh, vinfo.Value);
                    }
                }

                if (vinfo?.BlipInfo != null || vinfo?.GunnerBlipInfo != null)
                {
                    BlipManager.TrackVehicleBlip(veh, vinfo);
                }

                TryApplyVehicleAI(veh, driver);
                return;
            }

            // MonitorVehicles passes s.Vinfo as vinfo, so both sources give the same info there.
            var vinforemote = vinfo ?? s.Vinfo; // Use from param if not null
            if (DeleteQueue.AlreadyInQueue(s)) return; // Already in the delete queue (we must check this before getting VehicleName).

            var name = vinforemote.VehicleName;
            Log.Write(Log.Level.DEBUG, "VehicleMonitor", $"{s} {name} [{veh?.Handle}] found in spawn queue");

            // Defaults mean a dead or arrested Me, or no incident and not wanted, sends the
            // vehicle to the normal delete queue with no respawn.
            var should = true;
            var instant = false;
            var respawn = false;
            var replace = false;

            if (!Me.IsPlaying) // player is dead or arrested
            {
                Log.Write(true, Log.Level.VERBOSE, $"{nameof(EntityMonitor)}/{nameof(UniversalVehicleMonitor)}", "Player is dead or arrested. Deleting vehicle...");
            }
            else if (!IncidentManager.ActiveIncident && !Me.IsWanted) // no wanted incidents in progress
            {
                Log.Write(true, Log.Level.VERBOSE, $"{nameof(EntityMonitor)}/{nameof(UniversalVehicleMonitor)}", "No Wanted incidents in progress. Deleting vehicle...");
            }
            else
            {
                should = ShouldDelete(veh, vinforemote, out instant, s);

                if (instant)
                {
                    // Respawn or replacement is only considered for an instant delete while Me is
                    // in a vehicle faster than SpeedToBeConsideredEscapingInVehicle; respawn is
                    // tried before replace.
                    if (Me.Ped.IsInVehicle() && Me.Speed > SpeedToBeConsideredEscapingInVehicle)
                    {
                        // We want to spawn a replacement of the vehicle if they are escaping inside a far vehicle but still alive,
                        // try to register the vehicle with any spawn queue item to make it respawn within a different location.
                        if (respawn = ShouldRespawn(s))
                        {
                            Log.Write(Log.Level.VERBOSE, $"{nameof(EntityMonitor)}/{nameof(UniversalVehicleMonitor)}", $"{name} is too far but alive and you're still in its vspawn area, set to respawn if respawned less than {Spawned.MaxRespawns} times. Respawn count: {s.Respawns}.");
                        }
                        // Let our SpawnQueue spawn a replacement vehicle meanwhile if VSpawn tag is no longer valid temporarily (e.g. location change)
                        else if (replace = ShouldReplace(s))
                        {
                            Log.Write(Log.Level.VERBOSE, $"{nameof(EntityMonitor)}/{nameof(UniversalVehicleMonitor)}", $"{name} is too far, is alive but you're not in its vspawn area, spawning from latest queue instead.");
                        }
                    }

                    // Log so user knows whats going on
                    if (respawn)
                    {
                        Log.Write(true, Log.Level.VERBOSE, s, $"{name} [{veh.Handle}] is going to be respawned");
                    }
                    else if (replace)
                    {
                        Log.Write(true, Log.Level.VERBOSE, s, $"{name} [{veh.Handle}] is going to be deleted and replaced");
                    }
                    else
                    {
                        Log.Write(true, Log.Level.VERBOSE, s, $"{name} [{veh.Handle}] is going to be deleted");
                    }
                }
            }

            // should is false only when ShouldDelete returned false.
            if (!should) return; // skip if not should delete

            if (instant)
            {
                Log.Write(Log.Level.DEBUG, name, $"Moving Vehicle {name} to Delete Immediately Queue.");
            }
            else
            {
                Log.Write(Log.Level.DEBUG, name, $"Moving Vehicle {name} to Delete Queue.");
            }

            // Queued before the respawn or replacement item is created.
            DeleteQueue.MoveToDeleteQueue(s, instant);

            if (respawn)
            {
                // Respawn passes the same Spawned record back to SpawnQueue; replace passes null,
                // so a new item is created.
                SpawnQueue.CreateSpawnQueueItem(s, true);
            }
            else if (replace)
            {
                SpawnQueue.CreateSpawnQueueItem(null, true);
            }
        }

        /// <summary>
        /// Marks a vehicle so that the Add at the pop-cycle check fails and it never gets pop-cycle
        /// passengers; adding twice has no effect.
        /// </summary>
        internal static void ExcludeFromPopCycle(Vehicle vehicle)
        {
            // HashSet can only hold one instance of a reference
            AlreadyCheckedPopCycle.Add(vehicle);
        }

        /// <summary>
        /// Fills an ambient vehicle's empty seats with configured peds. The vehicle and its driver
        /// must be alive and of random population type, not created by dispatch, with no passengers
        /// yet. If fewer peds spawn than needed, all of them are removed and a retry is set up.
        /// </summary>
        private void TryApplyPopCycle(Vehicle vehicle, VehicleInfo vinfo)
        {
            // Cannot proceed with passengers if attempting to add one driver
            if (vinfo.MaxPassengers <= 1) return;

            if (!SixStarResponse.AllowPopcycleWhenWanted && Me.IsWanted)
                return; // preventing added passengers from being hostile towards the player if player is wanted

            if (!vehicle.IsAlive() || !vehicle.CanPretendOccupants || !vehicle.PopulationType.IsRandom(false) || vehicle.GetConfigFlag(VehicleConfigFlags.WasCreatedByDispatch) || vehicle.PassengerCount > 0) return;

            var driver = vehicle.Driver;
            if (!driver.IsHealthy() || !driver.PopulationType.IsRandom(false)) return;

            Log.Write(Log.Level.DEBUG, nameof(EntityMonitor), $"PopCycle Monitor found {vinfo.VehicleName} [{vehicle?.Handle}] from vinfo {vinfo.Tag}");

            // Skips when the vehicle is within 10 units of Me.Position and on screen; it stays in
            // AlreadyCheckedPopCycle, so it is not tried again.
            if (Me.Position.DistanceTo(vehicle.Position) < 10f && vehicle.IsOnScreen) return;

            var allspawned = SixStarResponse.SpawnPedsInsideVehicle(vehicle, vinfo);

            // Needs MaxPassengers minus one peds beyond the driver. Example: MaxPassengers 4 needs
            // 3; if only 2 spawn, both are removed and the models are preloaded for a later try.
            if (allspawned.Count < vinfo.MaxPassengers - 1)
            {
                foreach (var p in allspawned.Keys)
                {
                    p.RemoveEntity();
                }

                foreach (var model in vinfo.PedModels)
                {
                    // Load streaming resource to avoid missing entities
                    StreamingController.Load(model, 5000);
                }

                // Sets the wait after this tick to 500 ms; OnTick sets Interval again when the
                // next tick starts.
                Interval = 500;
                // The next OnTick flips this to true, so the next tick runs the vehicle pass
                // again.
                _alternate = false; // set to run ped loop after 500ms (ongoing task doesn't count as tick)
                // Removing the vehicle lets AlreadyCheckedPopCycle.Add succeed again, so
                // TryApplyPopCycle runs again on a later vehicle pass.
                AlreadyCheckedPopCycle.Remove(vehicle);

                Log.Write(true, Log.Level.DEBUG, "CheckPopcycle", $"One or more peds didn't spawn for this vehicle {vinfo.VehicleName} [{vehicle?.Handle}], retrying next tick...");
                return;
            }

            foreach (var p in allspawned)
            {
                var ped = p.Key;
                var psinfo = p.Value;

                ped.SetPopulationType(EntityPopulationType.RandomAmbient);

                if (!ped.IsUsable())
                {
                    Log.Write(Log.Level.WARN, "CheckPopcycle", $"Ped [{ped?.Handle}] failed to spawn!");
                    continue;
                }

                if (!ped.IsInVehicle(vehicle))
                {
                    // A ped that spawned outside this vehicle is removed instead of being left in
                    // the world.
                    ped.RemoveEntity();
                    Log.Write(Log.Level.WARN, "CheckPopcycle", $"Ped [{ped?.Handle}] didn't spawn in the correct vehicle!");
                    continue;
                }

                if (psinfo.K9)
                {
                    // Registers a K9 ped with the vehicle's driver, its seat and the vehicle's K9
                    // animation.
                    K9_AI_Controller.RegisterDog(ped, driver, vehicle, ped.SeatIndex, vinfo.K9Animation);
                }

                Log.Write(true, Log.Level.DEBUG, nameof(EntityMonitor), $"PopCycle Monitor is adding ped [{ped?.Handle}] to this vehicle: {vinfo.VehicleName} [{vehicle?.Handle}]");
            }

            // Make sure no other plugin/script will request spawn more passengers
            vehicle.CanPretendOccupants = false;
        }

        /// <summary>
        /// Hands an ambient vehicle to VehicleAI_Controller once. It is skipped if it is already
        /// tracked, was marked as dispatch, has no AI entry or has Paratrooper AI. The driver must
        /// have SuppressNeverLeavesGroup set and must not be of Mission population type.
        /// </summary>
        private static void TryApplyVehicleAI(Vehicle veh, Ped driver)
        {
            // Already added vehicle
            if (VehicleAI_Controller.AIVehicles.ContainsKey(veh))
                return;

            // Excluded from checking dispatch vehicles/drivers
            if (SpawnedDispatchVehicles.ContainsKey(veh))
                return;

            if (!Storage.AIDictionary.TryGetValue(veh.Model, out var ai))
                return;

            if (ai.Type == VehicleAIType.Paratrooper)
                return;

            if (!driver.GetResetFlag(PedResetFlagToggles.SuppressNeverLeavesGroup))
                return;

            if (driver.PopulationType == EntityPopulationType.Mission)
                return;

            VehicleAI_Controller.Add(veh, ai);
        }

        /// <summary>
        /// Returns whether the vehicle should be deleted and sets deleteImmediately. An unusable
        /// vehicle is deleted, instantly only if no passenger exists. A spawned one must be
        /// deletable, not spawning, and at least 5000 ms old. It goes when all passengers are
        /// injured, when it is far enough and at least 20000 ms old, or when the fast-delete test
        /// passes. A far deletion is instant unless a passenger outside the vehicle is still in
        /// view.
        /// </summary>
        private static bool ShouldDelete(Vehicle veh, VehicleInfo vinfo, out bool deleteImmediately, Spawned s = null)
        {
            deleteImmediately = false;

            var genuine = s is not null;

            if (!veh.IsUsable())
            {
                // All on an empty passenger list is true, so a record with no passengers is
                // deleted instantly.
                deleteImmediately = s.Passengers.All(p => !p.Exists());
                Log.Write(true, Log.Level.DEBUG, $"{nameof(EntityMonitor)}/{nameof(ShouldDelete)}", $"Vehicle [{veh?.Handle}] is NOT usable");
                return true;
            }

            // With no Spawned record the time gates below always pass, because int.MaxValue is
            // never below them.
            var timeOnScreen = int.MaxValue;
            var vname = vinfo.VehicleName;

            if (genuine)
            {
                if (!s.CanDelete) return false;
                if (s.Spawning) return false;

                // Returns true while deleteImmediately stays false.
                if (DeleteQueue.AlreadyInQueue(s)) return true;

                // All is also true for an empty passenger list, so such a vehicle counts as having
                // all its peds dead.
                if (s.Passengers.All(p => p.IsInjured))
                {
                    Log.Write(Log.Level.DEBUG, $"{nameof(EntityMonitor)}/{nameof(ShouldDelete)}", $"All spawned peds are dead for this vehicle {vname} [{veh.Handle}]");
                    return true;
                }

                timeOnScreen = Time.Current - s.CreateAt;

                if (timeOnScreen < TimeRequiredForFastDelete) /* not enough time since creation */ return false;
            }

            var myPosition = Me.Position;
            var vehPosition = veh.Position;

            var distanceToPlayer = vehPosition.DistanceTo(myPosition);

            // Time is required, but still delete if we are too far.
            if (distanceToPlayer < vinfo.DespawnDistance || timeOnScreen < TimeRequiredForDelete)
            {
                if (!genuine) return false; // non-genuine vehicles doesn't count close check

                if (!s.CanFastDelete) return false;

                if (!s.DispatchedForPlayer) return false;

                // A negative threshold turns the fast-delete path off.
                if (SpeedToBeConsideredEscapingInVehicle < 0.0f) return false;

                var myVeh = Me.Vehicle;

                if (myVeh == null) return false;
                if (myVeh == veh) return false;

                var mySpeed = Me.Speed;

                if (mySpeed <= SpeedToBeConsideredEscapingInVehicle) return false;

                var speedDiff = mySpeed - veh.Speed;

                Log.Write(Log.Level.VERBOSE, "ShouldDelete", $"{vname} [{veh.Handle}] Speed difference: {speedDiff}");

                // A vehicle moving faster than Me is not lagging behind, so it is kept.
                if (speedDiff < 0.0f) return false;

                // The required distance shrinks as speed difference grows. Example with
                // DespawnDistance 300: range is 75 to 200; speedDiff 30 gives 125 × 20 / 40 =
                // 62.5, so divider = 200 − 62.5 = 137.5. At 10 or less it stays 200, and at 50 or
                // more it is 75.
                var minDividerDist = vinfo.DespawnDistance / MaxDividerDespawnDistForFastDelete;
                var maxDividerDist = vinfo.DespawnDistance / MinDividerDespawnDistForFastDelete;

                var divider = (maxDividerDist - minDividerDist) * Math.Max(speedDiff - MinSpeedDiffForFastDelete, 0) / (MaxSpeedDiffForFastDelete - MinSpeedDiffForFastDelete);
                divider = maxDividerDist - Math.Min(divider, maxDividerDist - minDividerDist);
                divider = Math.Max(divider, minDividerDist);

                Log.Write(Log.Level.VERBOSE, "ShouldDelete", $"{vname} [{veh.Handle}] Current distance: {distanceToPlayer} - Despawn distance: {vinfo.DespawnDistance}");
                Log.Write(Log.Level.VERBOSE, "ShouldDelete", $"{vname} [{veh.Handle}] Adjusted distance: {divider} (Range: {minDividerDist} => {maxDividerDist})");

                if (distanceToPlayer < divider) return false;

                // Unit vector from Me.Position toward the vehicle.
                var toPlayer = (vehPosition - myPosition).Normalized;

                // Threshold moves from -0.75 toward -0.5 as speed difference grows. Example:
                // speedDiff 30 gives 0.25 × 20 / 40 = 0.125, so dirValue = -0.625.
                var dirValue = (MaxDirectionForFastDelete - MinDirectionForFastDelete) * Math.Max(speedDiff - MinSpeedDiffForFastDelete, 0) / (MaxSpeedDiffForFastDelete - MinSpeedDiffForFastDelete);
                dirValue = MinDirectionForFastDelete + Math.Min(dirValue, MaxDirectionForFastDelete - MinDirectionForFastDelete);
                dirValue = Math.Max(dirValue, MinDirectionForFastDelete);

                var dot = Vector3.Dot(toPlayer, Me.Ped.ForwardVector);
                Log.Write(Log.Level.VERBOSE, "ShouldDelete", $"{vname} [{veh.Handle}] Face direction: {dot} - Threshold: {dirValue}");
                // The vehicle must lie behind both Me.Ped's facing and its direction of motion,
                // with both dot products at or below dirValue.
                if (dot > dirValue) return false;

                dot = Vector3.Dot(toPlayer, Me.Ped.Velocity.Normalized);
                Log.Write(Log.Level.VERBOSE, "ShouldDelete", $"{vname} [{veh.Handle}] Move direction: {dot} - Threshold: {dirValue}");
                if (dot > dirValue) return false;

                if (veh.IsOnScreen) return false;

                Log.Write(Log.Level.DEBUG, nameof(ShouldDelete), $"{vname} [{veh.Handle}] is lagging behind - New despawn distance: {divider}");
            }

            // Reached when the vehicle is both beyond DespawnDistance and at least 20000 ms old,
            // or when every fast-delete check passed.
            Log.Write(Log.Level.DEBUG, nameof(ShouldDelete), $"{vname} [{veh.Handle}] is too far away");

            // Continue only if is genuine
            if (!genuine) // not spawned
            {
                Log.Write(Log.Level.DEBUG, $"{nameof(EntityMonitor)}/{nameof(ShouldDelete)}", $"{vname} [{veh.Handle}] was not spawned in");
                return true;
            }

            // A passenger that exists outside the vehicle and is in view within the given ranges
            // keeps the whole record alive for now.
            if (s.Passengers.Any(p => p.Exists() && !p.IsInVehicle(veh) && p.IsInViewOfPlayer(100f, 200f, 99999.9f)))
            {
                return false; // There are passengers existing, one of them is not in vehicle and close to player
            }

            Log.Write(Log.Level.DEBUG, nameof(ShouldDelete), $"{vname} all passengers are too far away or out of view");

            // Passengers no longer exist or are too far away.
            deleteImmediately = true;
            return true;
        }

        /// <summary>
        /// True when a record dispatched for the player may respawn. It must not be marked Delete
        /// or DeleteNow, must be under Spawned.MaxRespawns, must have a VSpawn tag in the current
        /// location's vehicle groups and must pass SpawnQueue.CanSpawnQueuedItem.
        /// </summary>
        private static bool ShouldRespawn(Spawned s)
        {
            if (s == null) return false;
            if (!s.DispatchedForPlayer) return false;
            if (!s.CanRespawn) return false;
            if (s.Delete || s.DeleteNow) return false;
            if (s.Respawns >= Spawned.MaxRespawns) return false;
            if (!Storage.CurrentLocationVGroupList.Any(lvg => s.VSpawn.Tag == lvg.Tag)) return false;
            if (!SpawnQueue.CanSpawnQueuedItem(s, true)) return false; // respect general decision of whether we can spawn a vehicle

            // A stopped passenger left outside the vehicle blocks respawn.
            if (s.Passengers.Any(p => p.Exists() && p.GetConfigFlag(PedConfigFlagToggles.IsStopped) && !p.IsInVehicle(s.Vehicle)))
            {
                return false; // There are passengers existing without tasks and not in vehicle
            }

            return true;
        }

        /// <summary>
        /// Same gate as ShouldRespawn without the respawn count, location and spawn-queue checks,
        /// so it can still pass after ShouldRespawn fails on those.
        /// </summary>
        private static bool ShouldReplace(Spawned s)
        {
            if (s == null) return false;
            if (!s.DispatchedForPlayer) return false;
            if (!s.CanRespawn) return false;
            if (s.Delete || s.DeleteNow) return false;

            if (s.Passengers.Any(p => p.Exists() && p.GetConfigFlag(PedConfigFlagToggles.IsStopped) && !p.IsInVehicle(s.Vehicle)))
            {
                return false; // There are passengers existing without tasks and not in vehicle
            }

            return true;
        }

        /// <summary>
        /// Separate Script, with the default interval, that runs MonitorDispatchEntities on every
        /// tick.
        /// </summary>
        public class DispatchMonitor : Script
        {
            public DispatchMonitor()
            {
                this.Tick += this.OnTick;
            }

            private void OnTick(object sender, EventArgs e)
            {
                MonitorDispatchEntities();
            }

            /// <summary>
            /// Looks up the dispatch group for tag. For helicopter dispatch types a ped that is
            /// driving gets the group's Pilot info when one exists. Otherwise it gets a random
            /// PedInfo whose model matches its own. Null ped, empty tag, unknown tag or no match
            /// leaves the ped unchanged.
            /// </summary>
            private static void ApplySpawnInfoForPed(Ped ped, string tag, DispatchType dispatchType)
            {
                if (ped == null)
                    return;

                if (string.IsNullOrEmpty(tag))
                    return;

                if (!Storage.DispatchGroupDictionary.TryGetValue(tag, out var dg))
                    return;

                // Use special pilot ped group if driver
                var driving = false;
                if (dispatchType == DispatchType.DT_PoliceHelicopter || dispatchType == DispatchType.DT_SwatHelicopter)
                {
                    driving = ped.IsDriving();
                }

                if (driving && dg.Pilot != null)
                {
                    ped.ApplySpawnInfo(dg.Pilot.Value);
                    Log.Write(Log.Level.VERBOSE, nameof(MonitorDispatchEntities), $"Ped [{ped.Handle}] SpawnInfo Tag: {dg.Pilot?.Tag}");
                    return;
                }

                // Check if the dispatch group has ped groups first
                if (dg.PedInfos.Count == 0)
                    return;

                var model = ped.Model;
                // Deferred query; it is enumerated by Any and then again by RandomElement.
                var validPGroups = dg.PedInfos.Where(i => i.Model == model);

                if (!validPGroups.Any())
                    return;

                var pg = validPGroups.RandomElement();
                ped.ApplySpawnInfo(pg);

                Log.Write(Log.Level.VERBOSE, nameof(MonitorDispatchEntities), $"Ped [{ped.Handle}] SpawnInfo Tag: {pg.Tag}");
            }

            /// <summary>
            /// Gives the vehicle a random VehicleInfo from the tag's dispatch group whose model
            /// matches; it returns without change on null, empty or unknown tag, or no match.
            /// </summary>
            private static void ApplySpawnInfoForVehicle(Vehicle vehicle, string tag)
            {
                if (vehicle == null)
                    return;

                if (string.IsNullOrEmpty(tag))
                    return;

                if (!Storage.DispatchGroupDictionary.TryGetValue(tag, out var dg))
                    return;

                // Check if the dispatch group has vehicle groups first
                if (dg.VehicleInfos.Count == 0)
                    return;

                var model = vehicle.Model;
                var validVGroups = dg.VehicleInfos.Where(i => i.Vehicle == model);

                if (!validVGroups.Any())
                    return;

                var vg = validVGroups.RandomElement();
                vehicle.ApplySpawnInfo(vg);

                Log.Write(Log.Level.VERBOSE, nameof(MonitorDispatchEntities), $"Vehicle [{vehicle.Handle}] SpawnInfo Tag: {vg.Tag}");
            }

            /// <summary>
            /// Each while loop drains its Memory queue until Get returns false, so every roadblock
            /// and dispatch entity found since the last tick is handled in one tick.
            /// </summary>
            private void MonitorDispatchEntities()
            {
                // Get any new roadblocks
                while (Memory.GetNextRoadblock(out var value))
                {
                    // Validates VehicleSetName
                    if (value.VehicleSetName == null)
                    {
                        // Skip unknown roadblock
                        Log.Write(true, Log.Level.WARN, nameof(MonitorDispatchEntities), $"Found Roadblock with VehicleSetName invalid for {SixStarResponse.CurrentLocation.Name}");
                        continue;
                    }

                    Log.Write(true, Log.Level.DEBUG, nameof(MonitorDispatchEntities), $"Found Roadblock with VehicleSetName: {value.VehicleSetName}");
                    // Only roadblocks with a VehicleSetName reach Roadblocks.AddSpawnRequest.
                    Roadblocks.AddSpawnRequest(value);
                }

                // Get any new spawned dispatch entities
                while (Memory.GetNextDispatchSpawnedEntity(out var type, out var entity, out var tag))
                {
                    var entityType = entity.EntityType;

                    Log.Write(true, Log.Level.VERBOSE, nameof(MonitorDispatchEntities), $"Found {entityType} [{entity.Handle}] from {type} with DispatchGroup tag: {tag}");

                    // Spawn info is applied before the PedType changes below.
                    switch (entityType)
                    {
                        case EntityType.Ped:

                            var ped = entity as Ped;

                            // Apply SpawnInfo
                            ApplySpawnInfoForPed(ped, tag, type);

                            // Apply PedType
                            switch (type)
                            {
                                case DispatchType.DT_AmbulanceDepartment:

                                    // continue here moves on to the next dispatched entity in the
                                    // while loop, not just out of the switch.
                                    if (ped == null || ped.PedType == PedType.Medic) continue; // Already correct, don't set
                                    Memory.SetPedAs(ped, PedType.Medic);
                                    // Reset is necessary since we're changing the PedType *after* dispatch native call
                                    ped.ResetDefaultTask();
                                    Log.Write(Log.Level.VERBOSE, "PedTypeCheck", $"Set ped as medic: {ped.Handle}");

                                    continue;

                                case DispatchType.DT_FireDepartment:

                                    if (ped != null && ped.PedType != PedType.Fireman) // already correct, don't set
                                    {
                                        Memory.SetPedAs(ped, PedType.Fireman);
                                        // Reset is necessary since we're changing the PedType *after* dispatch native call
                                        ped.ResetDefaultTask();
                                        Log.Write(Log.Level.VERBOSE, "PedTypeCheck", $"Set ped as firefighter: {ped.Handle}");
                                    }

                                    // The fire extinguisher is given even when the ped was already
                                    // a fireman.
                                    ped?.GiveWeapon(WeaponHash.FireExtinguisher, 5000);
                                    continue;

                                case DispatchType.DT_PoliceVehicleRequest:
                                    {
                                        // Cops and null peds stay unchanged; Swat and Army peds
                                        // call SetAsCop with false, and all other types with true.
                                        switch (ped?.PedType)
                                        {
                                            case PedType.Cop:
                                            case null:
                                                continue; /* Already a cop or no ped */

                                            case PedType.Swat:
                                            case PedType.Army:
                                                {
                                                    ped.SetAsCop(false);
                                                    ped.ResetDefaultTask();
                                                    Log.Write(Log.Level.VERBOSE, "PedTypeCheck", $"Set ped as cop: {ped?.Handle}");
                                                    continue;
                                                }

                                            default:
                                                {
                                                    // All other types can be set as cop
                                                    ped.SetAsCop(true);
                                                    ped.ResetDefaultTask();
                                                    Log.Write(Log.Level.VERBOSE, "PedTypeCheck", $"Set ped as cop: {ped?.Handle}");
                                                    continue;
                                                }
                                        }
                                    }

                                case DispatchType.DT_PoliceHelicopter:
                                case DispatchType.DT_SwatHelicopter:

                                    // Cop and Army peds pass false as the third argument to
                                    // SetPedAs, while other non-Swat types use the default call.
                                    switch (ped?.PedType)
                                    {
                                        case null:
                                            continue;

                                        case PedType.Swat: // Already swat
                                            continue;

                                        case PedType.Cop:
                                        case PedType.Army:
                                            Memory.SetPedAs(ped, PedType.Swat, false);
                                            // Reset is necessary since we're changing the PedType *after* dispatch native call
                                            ped.ResetDefaultTask();
                                            Log.Write(Log.Level.VERBOSE, "PedTypeCheck", $"Set ped as swat: {ped?.Handle}");
                                            continue;

                                        default: // Force set swat status for other ped types
                                            Memory.SetPedAs(ped, PedType.Swat);
                                            // Reset is necessary since we're changing the PedType *after* dispatch native call
                                            ped.ResetDefaultTask();
                                            Log.Write(Log.Level.VERBOSE, "PedTypeCheck", $"Set ped as swat: {ped?.Handle}");
                                            continue;
                                    }
                            }
                            // Reached only for ped dispatch types that none of the cases above
                            // handle.
                            break;
                        case EntityType.Vehicle:
                            ApplySpawnInfoForVehicle(entity as Vehicle, tag);
                            break;
                    }
                }
            }
        }
    }
}
