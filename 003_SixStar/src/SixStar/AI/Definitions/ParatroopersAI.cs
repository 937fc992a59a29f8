/*
 * Drives a helicopter that carries paratroopers to a target, hovers in place to drop them, then
 * leaves the area. Each Update picks a target and works out reachability, countdown timers and
 * whether the player is spotted. It then flees, chases with an attack mission, hovers for
 * deployment, climbs, searches or wanders. While it hovers, CheckParatrooperSeat spawns peds into
 * the two rear seats and registers each seated ped in the static Paratroopers dictionary, with a
 * landing point from FindLocationForDeployment. The static MonitorParatroopers then moves every
 * registered ped through the exit scene, freefall and parachute stages, and unregisters it once it
 * is injured or its parachute state returns to None.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

using SixStar.Objects;
using SixStar.Helpers;

namespace SixStar.AI.Definitions
{
    public class ParatroopersAI : AircraftAI
    {
        /// <summary>
        /// Passed as the flight height to every heli mission this class starts except the flee
        /// mission, which computes its own altitude.
        /// </summary>
        private const int FlightHeight = 75;
        /// <summary>
        /// Swat-type paratroopers spawned by this helicopter; CreateSwatGroup groups them and then
        /// empties the list.
        /// </summary>
        private readonly List<Ped> SwatGroup;
        /// <summary>
        /// Re-chosen only before the first paratrooper spawns, and only when it is no longer
        /// healthy; the fallback is the player's ped.
        /// </summary>
        private Ped pCurrentTarget;
        /// <summary>
        /// Target of the last Attack mission, so the chase is reissued when pCurrentTarget changes.
        /// </summary>
        private Ped pTaskTarget;
        private Vector3 vTargetPosition = Vector3.Zero;
        /// <summary>
        /// A zero position means there is no remembered sighting; Update clears it once the player
        /// has moved away and stayed unseen for 5000 ms.
        /// </summary>
        private Vector3 PlayerLastSeenPosition = Vector3.Zero;
        private int PlayerLastSeenTime;
        /// <summary>
        /// Game time at which the 4000 ms delay for a reachable target ends; zero while the target
        /// is not reachable or the task is not Attack.
        /// </summary>
        private int Timer;
        /// <summary>
        /// Game time at which the 3000 ms post-deployment wait ends; zero while drops, seated peds
        /// or exit scenes remain.
        /// </summary>
        private int SecondaryTimer;
        /// <summary>
        /// Number of paratroopers this helicopter has spawned. Any value above zero commits Update
        /// to deployment, and reaching ParatrooperAmount stops further spawns.
        /// </summary>
        private int Counter;
        /// <summary>
        /// Armed once, on the first update that gets past the early returns, and not reset anywhere
        /// in this class.
        /// </summary>
        private int RefuelTimerCountdown;
        /// <summary>
        /// Game time at which the 10000 ms submerged-target limit ends; zero while the target is
        /// not submerged.
        /// </summary>
        private int ImproperZoneCoundown;
        /// <summary>
        /// Sticky: set once any roof-detection capsule hits, and never cleared in this class.
        /// </summary>
        private bool RaycastHitBuilding;

        /// <summary>
        /// Step within the Attack task. Update resets it to None whenever Task is not Attack.
        /// </summary>
        private VehicleSubtask Subtask;
        private enum VehicleSubtask
        {
            None,
            Chase,
            ChaseHigh,
            AdjustHeight,
            Deploy
        }

        /// <summary>
        /// Clip dictionaries are static, so every instance shares them; StreamingController loads
        /// them before their clips are played.
        /// </summary>
        private static CrClipDictionary DictionaryLeftSeat  = new CrClipDictionary("veh@helicopter@rds@enter_exit");
        private static CrClipDictionary DictionaryRightSeat = new CrClipDictionary("veh@helicopter@rps@enter_exit");
        private static CrClipDictionary DictionarySkydive   = new CrClipDictionary("veh@helicopter@exit_skydive");

        private static CrClipAsset AnimGetInLeft            = new CrClipAsset(DictionaryLeftSeat, "get_in_extra");
        private static CrClipAsset AnimGetInRight           = new CrClipAsset(DictionaryRightSeat, "get_in_extra");
        private static CrClipAsset AnimExitSkydiveLeft      = new CrClipAsset(DictionarySkydive, "rds_exit_to_skydive");
        private static CrClipAsset AnimExitSkydiveRight     = new CrClipAsset(DictionarySkydive, "rps_exit_to_skydive");

        /// <summary>
        /// Per-ped state for one registered paratrooper, read and updated by MonitorPed on each
        /// pass.
        /// </summary>
        private class ParatrooperInfo
        {
            public Ped Ped;
            public Spawned Source;
            public VehicleSeat Seat;
            public Vector3 DeployLocation;
            /// <summary>
            /// Exit scene that takes the ped off its seat; while the scene exists, MonitorPed
            /// treats the ped as still exiting.
            /// </summary>
            public FwSyncedScene SynchScene;
            /// <summary>
            /// Set when the ped left by warping out rather than through the scene, so it is turned
            /// sideways from the vehicle after leaving.
            /// </summary>
            public bool HasWarpedOut;
            /// <summary>
            /// Set once the ped is out of the vehicle with no scene running; from then on
            /// MonitorPed only uses its parachute branch.
            /// </summary>
            public bool IsParachuting;
        }
        /// <summary>
        /// Static, so it holds paratroopers from every helicopter at once. Keying by ped keeps a
        /// seated ped from being registered twice.
        /// </summary>
        private static Dictionary<Ped, ParatrooperInfo> Paratroopers = new Dictionary<Ped, ParatrooperInfo>();

        public static bool DebugAI { private get; set; } = false;
        /// <summary>
        /// Debug output is on when either the base setting or the static DebugAI toggle is set.
        /// </summary>
        protected override bool Debug => base.Debug || DebugAI;
        protected override string Name => "Paratroopers";
        protected override int FlareSetPerCountermeasure => 3; // Heli
        protected override int DefaultSearchRadius => 400;

        public ParatroopersAI(Ped pilot, Vehicle vehicle, VehicleAIInfo data, Spawned s) : base(pilot, vehicle, data, s)
        {
            // The base constructor may already have marked this AI for disposal; the setup below
            // is then skipped and SwatGroup stays null.
            if (Dispose)
                return;

            // Capacity matches the number of paratroopers this vehicle drops.
            SwatGroup = new List<Ped>(Spawned.Vinfo.ParatrooperAmount);
            // Lowers the pilot's minimum visual elevation to at most -75 degrees so it can
            // perceive targets far below; an already lower value is kept.
            Pilot.VisualFieldMinElevationAngle = Math.Min(Pilot.VisualFieldMinElevationAngle, -75f);
        }

        /// <summary>
        /// The non-short-circuit &amp; requests both seat dictionaries on every call, even when the
        /// first is not loaded yet. The result is true only when both report loaded.
        /// </summary>
        private static bool RequestSeatDictionaries() => 
            StreamingController.Load(DictionaryLeftSeat) &
            StreamingController.Load(DictionaryRightSeat);

        /// <summary>
        /// Forms ped groups from the living peds in the list. Up to 8 peds form one group and 9 to
        /// 16 are split into two halves, so 11 peds give groups of 5 and 6; 17 or more fail. The
        /// list is emptied whatever the outcome, so Update calls this again only if more Swat peds
        /// are added later.
        /// </summary>
        private static bool CreateSwatGroup(List<Ped> peds)
        {
            // Injured peds are removed first, so the size limits below count survivors only.
            peds.RemoveAll(p => p.IsInjured);

            if (peds.Count == 0)
                return false;

            bool success = true;

            if (peds.Count < 9)
            {
                success = Memory.CreatePedGroup(peds);
            }
            else if (peds.Count < 17)
            {
                int half = peds.Count / 2;
                List<Ped> temp = peds.GetRange(0, half);
                success = success && Memory.CreatePedGroup(temp);

                temp = peds.GetRange(half, peds.Count - half);
                success = success && Memory.CreatePedGroup(temp);
            } 
            else {
                success = false;
            }

            // Default tasks are reset only when every group call succeeded; a failure only logs a
            // warning.
            if (success)
            {
                foreach (var p in peds)
                {
                    p.ResetDefaultTask();
                }
            } 
            else
            {
                Log.Write(Log.Level.WARN, "Paratroopers AI", "Ped group creation failed. You might have too many vehicles spawning.");
            }

            peds.Clear();
            return success;
        }
        /// <summary>
        /// Picks a ground point near the target for a paratrooper to land on. Up to 40 random
        /// candidates must pass the engine's safe-position query, stay within 25 units of the
        /// target's ground height and have no map or object hit in a capsule above them; the first
        /// that passes is returned. If none passes, the fallbacks are a safe position found from
        /// the approximate surface, then the next street position, then the target itself.
        /// </summary>
        public static Vector3 FindLocationForDeployment(Vector3 vDefaultTargetPosition, Incident incident = null)
        {
            bool foundValidLocation = false;
            Vector3 outPosition = Vector3.Zero;

            Vector3 location = Vector3.Zero;
            Vector3 TargetPosition = vDefaultTargetPosition;

            // Living incident enemies take priority. The player's position is used only while the
            // player is wanted; otherwise the caller's default position stands.
            if (incident != null && incident.EnemiesAlive.Any())
            {
                TargetPosition = incident.EnemiesAlive.RandomElement().Position;
            }
            else if (Me.IsWanted)
            {
                TargetPosition = Me.Position;
            }

            // Set target Z to the ground height instead of vehicle Z axis
            if (World.GetGroundHeight(new Vector3(TargetPosition.X, TargetPosition.Y, TargetPosition.ApproxTopZ()), out float ground_height, GetGroundHeightMode.ConsiderFoliageAsGround))
            {
                // The ground probe starts from the approximate top Z, so the target Z lands on the
                // ground or on foliage rather than at the caller's height.
                TargetPosition.Z = ground_height;
            }

            // attempts-- > -20 runs the body 40 times, with attempts going from 19 down to -20.
            // The first 20 tries use a radius of 7.5–12.5, the last 20 a radius of 10–20, each on
            // top of up to 2.5 of jitter.
            int attempts = 20;
            while (attempts-- > -20)
            {
                // Start by trying a point closer to the Target, then widen the search radius.
                float findDist = (attempts < 0) ? RandomNumber.GetFloat(10.0, 20.0) : RandomNumber.GetFloat(7.5, 12.5);
                location = TargetPosition.Around(RandomNumber.GetFloat(0.0, 2.5)).Around(findDist);

                // The query height is offset by attempts, so early tries start up to 19 units
                // above the candidate and late tries up to 20 units below it.
                if (foundValidLocation = World.GetSafePositionForPed(new Vector3(location.X, location.Y, location.Z + attempts), out outPosition, GetSafePositionFlags.NotIsolated | GetSafePositionFlags.NotInterior | GetSafePositionFlags.NotWater))
                {
                    // Reject if elevation difference might create pathfinding issue
                    if (Math.Abs(outPosition.Z - TargetPosition.Z) > 25f)
                    {
                        // Example: with target ground at 10, a safe point at 40 (a gap of 30) is
                        // rejected and the loop continues.
                        foundValidLocation = false;
                    }
                    // Reject if position might spawn inside a low ceiling
                    else
                    {
                        // The capsule runs from 3.5 to 50 units above the point with radius 4,
                        // testing map and objects over the descent path.
                        Vector3 boundsBottom = new Vector3(outPosition.X, outPosition.Y, outPosition.Z + 3.5f),
                                boundsTop    = new Vector3(outPosition.X, outPosition.Y, outPosition.Z + 50f);

                        var collisionCheck = ShapeTest.StartTestCapsule(boundsBottom, boundsTop, 4f, IntersectFlags.Map | IntersectFlags.Objects, null, ShapeTestOptions.IgnoreNoCollision);
                        // The script yields while it waits for the shape test, but for no more
                        // than 1000 ms of game time.
                        int time = Game.GameTime + 1000;

                        ShapeTestResult collisionCheckResult = default;
                        ShapeTestStatus status = ShapeTestStatus.Nonexistent;

                        if (!collisionCheck.IsRequestFailed)
                        {
                            while ((status = collisionCheck.GetResult(out collisionCheckResult)) == ShapeTestStatus.NotReady && Game.GameTime <= time)
                                Script.Yield();
                        }

                        // A test that failed to start, timed out or found no hit all end the loop
                        // with foundValidLocation still true, so the point is accepted.
                        if (status != ShapeTestStatus.Ready || !collisionCheckResult.DidHit)
                        {
                            break;
                        }
                        // A hit discards this candidate and the loop tries the next one.
                        foundValidLocation = false;
                    }
                }
            }

            // location still holds the last candidate tried, so the fallback searches around that
            // point rather than the target.
            if (!foundValidLocation)
            {
                Vector3 approxSurface = new Vector3(location.X, location.Y, location.ApproxTopZ());
                // Try once more from the approximate surface before falling back to the street.
                if (!World.GetSafePositionForPed(approxSurface, out outPosition, GetSafePositionFlags.NotInterior | GetSafePositionFlags.NotWater | GetSafePositionFlags.OnlyNetworkSpawn))
                {
                    outPosition = World.GetNextPositionOnStreet(approxSurface, false);
                    // Use the target position if no street position is available
                    if (outPosition == Vector3.Zero)
                    {
                        outPosition = TargetPosition;
                    }
                }
            }

            // Lower deploy Z slightly.
            outPosition.Z -= 0.5f;

            return outPosition;
        }
        /// <summary>
        /// Advances every registered paratrooper by one step. Returns false only when nothing is
        /// registered at the start, and true even if every ped was removed during this pass.
        /// </summary>
        public static bool MonitorParatroopers()
        {
            if (Paratroopers.Count == 0)
                return false;

            // Iterates a copy so entries can be removed inside the loop.
            foreach (var p in Paratroopers.ToList())
            {
                if (!MonitorPed(p.Value))
                {
                    Paratroopers.Remove(p.Key);
                }
            }

            return true;
        }
        /// <summary>
        /// Moves one paratrooper forward a step and returns false when it should be unregistered.
        /// While seated, it waits until the ped has no task sequence running, then starts the exit
        /// scene or a warp out. Once the ped is outside, it waits for the scene to end, then gives
        /// a combat sequence and steers the fall. Under a parachute, it keeps steering toward
        /// DeployLocation until the parachute state reads None.
        /// </summary>
        private static bool MonitorPed(ParatrooperInfo pInfo)
        {
            Ped p = pInfo.Ped;

            // Injured peds are unregistered at once, whatever stage they are in.
            if (p.IsInjured)
            {
                return false;
            }

            // Under a parachute nothing else can run, so update the target and leave.
            if (pInfo.IsParachuting)
            {
                // Only freefall re-aims at DeployLocation in this branch; every state except None
                // keeps the ped registered.
                switch (p.ParachuteState)
                {
                    case ParachuteState.Deploying:
                    case ParachuteState.Gliding:
                        p.SetResetFlag(PedResetFlagToggles.SetNoRagdollFromPlayerImpact, true);
                        return true;

                    case ParachuteState.FreeFalling:
                        TaskInvoker.UpdateParachuteTarget(p, pInfo.DeployLocation);
                        p.SetResetFlag(PedResetFlagToggles.SetNoRagdollFromPlayerImpact, true);
                        return true;

                    default:
                        p.SetResetFlag(PedResetFlagToggles.SetNoRagdollFromPlayerImpact, true);
                        return true;

                    // A state of None after parachuting ends tracking; the last-vehicle reference
                    // is cleared before the ped is removed.
                    case ParachuteState.None:
                        p.ResetLastVehicle();
                        return false;
                }
            }

            if (!p.IsInVehicle())
            {
                // Still playing the exit scene
                if (pInfo.SynchScene?.Exists() ?? false)
                {
                    // These reset flags are set again on every pass while the scene plays, rather
                    // than once.
                    p.SetResetFlag(PedResetFlagToggles.SetNoRagdollFromPlayerImpact, true);
                    p.SetResetFlag(PedResetFlagToggles.RemoveLastVehicle, true);
                    p.SetResetFlag(PedResetFlagToggles.UseLowestLoadedMeshLOD, true);
                    p.SetResetFlag(PedResetFlagToggles.NeverAllowJackingAnyone, true);
                    p.SetResetFlag(PedResetFlagToggles.DisableReactToBuddyShot, true);
                    p.SetResetFlag(PedResetFlagToggles.DisableSeekCoverOnWeaponThreatAppearance, true);
                    return true;
                }
                else
                {
                    // The scene is gone and the ped is outside, so from the next pass the
                    // parachute branch above handles it. Permanent events are allowed again.
                    pInfo.IsParachuting = true;
                    p.BlockPermanentEvents = false;
                }

                switch (p.ParachuteState)
                {
                    // Still None right after the exit: the ped is turned and given a fresh combat
                    // sequence.
                    case ParachuteState.None:
                        // Face the vehicle's side for flavor
                        if (pInfo.HasWarpedOut)
                        {
                            Vehicle v = p.LastVehicle;
                            if (v.IsUsable())
                            {
                                // An even seat index turns the ped to the vehicle heading minus
                                // 90, an odd one to plus 90; with heading 180 and an even seat,
                                // the result is 90.
                                p.Heading = v.Heading + (((int)pInfo.Seat % 2 == 0) ? -90f : 90f);
                            }
                        }

                        IEnumerable<Ped> enemies = pInfo.Source?.Incident?.EnemiesAlive;
                        TaskSequence ts = new TaskSequence();
                        Native.Call((Hash)0x90D215619751F069, 0, 1);
                        Native.Call((Hash)0x601736CFE536B0A0, 0, true);
                        Native.Call((Hash)0x90D215619751F069, 0, 0);

                        // The game currently has no way to care about the target in 'TaskHeliPassengerFreeFall'
                        // neither as task flag, neither as mid-air target. Grant a combat task as a replacement.
                        if (enemies != null && enemies.Any())
                        {
                            // With no incident or no living enemies, the sequence is closed empty.
                            ts.AddTask.Combat(enemies.RandomElement(), TaskCombatFlags.None, TaskThreatResponseFlags.PreferFight);
                        }
                        ts.Close();

                        // Existing tasks are cleared before the sequence starts, and the sequence
                        // object is disposed right after it is handed to the ped.
                        p.Task.ClearAll();
                        p.Task.PerformSequence(ts);
                        ts.Dispose();

                        p.SetResetFlag(PedResetFlagToggles.DisableExplosionReactions, true);
                        p.SetResetFlag(PedResetFlagToggles.GiveWeaponOnGetup, true);
                        p.SetResetFlag(PedResetFlagToggles.ResetSecondaryCombatTask, true);
                        p.SetResetFlag(PedResetFlagToggles.SetNoRagdollFromPlayerImpact, true);
                        return true;

                    case ParachuteState.FreeFalling:
                    case ParachuteState.Deploying:
                    case ParachuteState.Gliding:
                        // Freefall, deploying and gliding all keep steering toward the stored
                        // landing point.
                        TaskInvoker.UpdateParachuteTarget(p, pInfo.DeployLocation);

                        p.SetResetFlag(PedResetFlagToggles.SetNoRagdollFromPlayerImpact, true);
                        return true;

                    case ParachuteState.LandingOrFallingToDoom:
                        TaskInvoker.UpdateParachuteTarget(p, pInfo.DeployLocation);

                        p.SetResetFlag(PedResetFlagToggles.SetNoRagdollFromPlayerImpact, true);
                        return true;

                    // Any other parachute state unregisters the ped.
                    default: return false;
                }
            }
            else if (p.TaskSequenceProgress < 0 && p.IsInVehicle())
            {
                // Sometimes the AI will abort the task and try to leave the vehicle.
                // This block intercept the switch and routes back into an exit skydive animation.

                p.Task.ClearAll();
                // Reached once no sequence is running, which is when the get-in clip and pause
                // from CreateNewParatrooper have finished. Blocking events keeps the ped on the
                // exit path.
                p.BlockPermanentEvents = true;

                if (Me.IsWanted)
                {
                    // While the player is wanted, the ped is also set up to take orders.
                    Memory.CreateOrderForPed(p);
                    p.SetConfigFlag(PedConfigFlagToggles.CanBeGivenOrders, true);
                }

                // Only the two rear seats have an exit scene; any other seat warps out.
                VehicleSeat seat = p.SeatIndex;
                if (seat != VehicleSeat.LeftRear && seat != VehicleSeat.RightRear)
                {
                    pInfo.HasWarpedOut = true;
                    p.Task.LeaveVehicle(LeaveVehicleFlags.WarpOut);
                    return true;
                }

                // The right rear seat uses the right skydive clip and the passenger-side rear
                // bone; the left rear seat uses the left clip and the driver-side bone.
                bool flipIK = (seat == VehicleSeat.RightRear);
                CrClipAsset animSkydive = flipIK ? AnimExitSkydiveRight : AnimExitSkydiveLeft;

                // Each failed precondition from here on falls back to a warp out, so the ped still
                // leaves the vehicle on this pass.
                if (!animSkydive.ClipDictionary.IsLoaded)
                {
                    pInfo.HasWarpedOut = true;
                    p.Task.LeaveVehicle(LeaveVehicleFlags.WarpOut);
                    return true;
                }

                const string SeatDriveBoneName = "seat_dside_r";
                const string SeatPassBoneName = "seat_pside_r";
                EntityBone DriveModifier = p.CurrentVehicle.Bones[flipIK ? SeatPassBoneName : SeatDriveBoneName];

                if (!DriveModifier.IsValid)
                {
                    pInfo.HasWarpedOut = true;
                    p.Task.LeaveVehicle(LeaveVehicleFlags.WarpOut);
                    return true;
                }

                // The scene is created at the origin and then attached to the seat bone, so it
                // plays relative to the seat.
                FwSyncedScene SynchScene = FwSyncedScene.Create(Vector3.Zero, Vector3.Zero);
                if (SynchScene == null || !SynchScene.Exists())
                {
                    pInfo.HasWarpedOut = true;
                    p.Task.LeaveVehicle(LeaveVehicleFlags.WarpOut);
                    return true;
                }

                SynchScene.AttachTo(DriveModifier);
                SynchScene.HoldsLastFrame = false;
                SynchScene.IsLooped = false; 
                // SetPedOutOfVehicleAtStart takes the ped off its seat as the scene begins, so
                // IsInVehicle turns false while the scene still exists. OnAbortStopScene and
                // AbortOnDeath end the scene early.
                p.Task.PlaySynchronizedScene(
                    SynchScene,
                    animSkydive,
                    AnimationBlendDelta.InstantBlendIn,
                    AnimationBlendDelta.NormalBlendOut,
                    SyncedSceneFlags.DontInterrupt
                    | SyncedSceneFlags.OnAbortStopScene
                    | SyncedSceneFlags.AbortOnDeath
                    | SyncedSceneFlags.SetPedOutOfVehicleAtStart,
                    RagdollBlockingFlags.BulletImpact
                    | RagdollBlockingFlags.Fire
                    | RagdollBlockingFlags.Electrocution
                    | RagdollBlockingFlags.Explosion
                    | RagdollBlockingFlags.Melee
                    , null, // speed modify
                    AnimationIKControlFlags.None
                );

                // Stored so that later passes, and Update's exit-in-progress checks, can see the
                // scene.
                pInfo.SynchScene = SynchScene;
            }

            return true;
        }
        /// <summary>
        /// Requests each distinct model among the configured paratrooper peds, so a later spawn
        /// attempt can find them loaded.
        /// </summary>
        private void RequestAllParatrooperModels()
        {
            var models = Spawned.Vinfo.ParatrooperPeds.List.Select(x => x.Model).Distinct();
            foreach(var m in models)
            {
                StreamingController.Load(m);
            }
        }
        private Ped CreateNewParatrooper(PedSpawnInfo pInfo, VehicleSeat seat)
        {
            // Returns null when the spawned ped is not usable.
            Ped p = SixStarResponse.SpawnPedOnSeat(Vehicle, seat, pInfo);

            if (!p.IsUsable())
            {
                return null;
            }

            // Swat peds run from fires and explosions, cops and army are left as they are, and any
            // other type is made a cop and has its default task reset.
            switch (p.PedType)
            {
                case PedType.Swat:
                    p.SetConfigFlag(PedConfigFlagToggles.RunFromFiresAndExplosions, true);
                    break;

                case PedType.Cop:
                case PedType.Army:
                    break;

                default:
                    p.SetAsCop();
                    p.ResetDefaultTask();
                    Log.Write(Log.Level.VERBOSE, "PedTypeCheck", $"Set ped as cop: {p.Handle}");
                    break;
            }

            p.SetPopulationType(EntityPopulationType.RandomAmbient);

            p.TargetLossResponse = TargetLossResponse.SearchForTarget;
            // Permanent events stay blocked until MonitorPed releases them after the exit.
            p.BlockPermanentEvents = true;
            p.SetConfigFlag(PedConfigFlagToggles.CanAttachToFriendlyPlayerParachute, true);

            p.SetCombatAttribute(CombatAttributes.AlwaysFlee, false);
            p.SetCombatAttribute(CombatAttributes.AlwaysFight, true);
            p.SetCombatAttribute(CombatAttributes.CanFightArmedPedsWhenNotArmed, true);
            p.SetCombatAttribute(CombatAttributes.DisableFleeFromCombat, true);

            // The parachute is what lets the ped skydive after leaving the helicopter.
            p.Weapons.Give(WeaponHash.Parachute, 1, true, true);
            p.SetParachuteTintIndex(Spawned.Vinfo.ParachuteTintIndex);

            // The ped is added to the incident's cops only when an incident exists.
            Spawned.Incident?.Cops.Add(p);
            CrClipAsset AnimGetIn = (seat == VehicleSeat.RightRear) ? AnimGetInRight : AnimGetInLeft;

            // Shouldn't happen, but just in case.
            if (!AnimGetIn.ClipDictionary.IsLoaded)
            {
                // Without the get-in clip, no sequence is given, so MonitorPed can start the exit
                // on its next pass.
                return p;
            }

            // Small delay to get different animations. The right rear seat goes faster than the left one.
            int pause = seat == VehicleSeat.RightRear ? RandomNumber.Get(25, 1500) : RandomNumber.Get(500, 2000);
            TaskSequence getInTask = new TaskSequence();
            getInTask.AddTask.PlayAnimation(AnimGetIn, AnimationBlendDelta.InstantBlendIn, AnimationBlendDelta.NormalBlendOut, -1, AnimationFlags.None, 0f);
            getInTask.AddTask.Pause(pause);
            getInTask.Close();

            p.Task.ClearAll();
            p.Task.PerformSequence(getInTask);
            getInTask.Dispose();
            
            return p;
        }
        /// <summary>
        /// Handles one rear seat per call while the helicopter hovers. An empty seat gets a freshly
        /// spawned paratrooper until Counter reaches ParatrooperAmount. An occupied seat gets its
        /// ped registered in Paratroopers with a landing point once the skydive dictionary is
        /// loaded; the exit itself is left to MonitorPed. Each call does only one of these, so
        /// filling a seat and registering its ped happen on separate updates.
        /// </summary>
        private void CheckParatrooperSeat(VehicleSeat seat)
        {
            if (!Vehicle.IsAlive() || !Pilot.IsHealthy())
                return;

            if (Vehicle.IsSeatFree(seat))
            {
                if (Counter >= Spawned.Vinfo.ParatrooperAmount)
                {
                    return;
                }
                if (!RequestSeatDictionaries())
                {
                    RequestAllParatrooperModels();
                    return;
                }
                if (Spawned.Vinfo.ParatrooperPeds.Count == 0)
                {
                    // Setting Counter to the full amount also turns ShouldDrop off in Update and
                    // makes StartParachute true.
                    Counter = Spawned.Vinfo.ParatrooperAmount; // Skip this ped type at the next iteration.
                    Log.Write(true, Log.Level.ERROR, $"{Name} AI [{Vehicle.Handle}]: ", "There are no valid peds to be spawned as paratroopers!");
                    return;
                }

                var paraPedData = Spawned.Vinfo.ParatrooperPeds.GetRandomElement();

                var ped = CreateNewParatrooper(paraPedData, seat);
                if (ped.IsUsable())
                {
                    if (ped.PedType == PedType.Swat)
                    {
                        SwatGroup.Add(ped);
                    }

                    // Counter counts only successful spawns; a failed spawn requests models and is
                    // retried on a later update.
                    Counter++;
                }
                else
                {
                    RequestAllParatrooperModels();
                }
            }
            else
            {
                Ped p = Vehicle.GetPedOnSeat(seat);
                if (!p.IsHealthy())
                {
                    return;
                }
                // Already registered peds are skipped, so each ped is added only once even though
                // this runs on every hover update.
                if (Paratroopers.ContainsKey(p))
                {
                    return;
                }
                // This is the same seat bone that MonitorPed attaches the exit scene to.
                if (!Vehicle.Bones.Contains(seat == VehicleSeat.RightRear ? "seat_pside_r" : "seat_dside_r"))
                {
                    return;
                }

                // Try to catch the dictionary in between paratrooper spawns, if not, recheck on next iteration.
                if (StreamingController.Load(DictionarySkydive))
                {
                    // Incident enemies shape the landing area only when this helicopter targets
                    // someone other than the player.
                    Vector3 deployLocation = FindLocationForDeployment(vTargetPosition, pCurrentTarget != Me.Ped ? Spawned.Incident : null);
                    // A zero result leaves the ped unregistered, and the next call tries again.
                    if (deployLocation != Vector3.Zero)
                    {
                        Paratroopers.Add(p, new ParatrooperInfo()
                        {
                            Ped = p,
                            Source = Spawned,
                            Seat = seat,
                            DeployLocation = deployLocation
                        });

                        // After registering, the controller is asked to start monitoring, if a
                        // controller instance exists.
                        ParatroopersAI_Controller.Instance?.StartEntityMonitor();
                    }
                }
            }
        }
        /// <summary>
        /// Phases 0 and 1 select the primary weapon setup and phases 4 and 5 the secondary; other
        /// phases keep only what the base method did.
        /// </summary>
        protected override void ManageWeapons()
        {
            base.ManageWeapons();

            switch (Phase)
            {
                case 0:
                case 1:
                    SetWeapon(Loadout.PrimaryWeaponSetup, CanSelectWeapon[0]);
                    break;

                case 4:
                case 5:
                    SetWeapon(Loadout.SecondaryWeaponSetup, CanSelectWeapon[1]);
                    break;
            }
        }
        /// <summary>
        /// The base call always receives true; bForce only decides whether the pilot blocks
        /// permanent events. The flee mission starts only when the active mission is not Flee
        /// already, so repeated calls keep the running one.
        /// </summary>
        protected override void TaskFlee(bool bForce = true)
        {
            base.TaskFlee(true);

            int FleeingAltitude = ComputeFleeingFlightHeight(Vehicle.Position);
            float FleeingCruiseSpeed = ComputeFleeingCruiseSpeed(Vehicle);

            Vehicle.IsSirenActive = false;

            Pilot.BlockPermanentEvents = bForce;

            if (Vehicle.GetActiveMissionType() != VehicleMissionType.Flee)
            {
                Pilot.Task.ClearAll();
                Pilot.Task.StartHeliMission(
                    Vehicle, Me.Ped,
                    // Mission type
                    VehicleMissionType.Flee,
                    // Cruise speed
                    FleeingCruiseSpeed,
                    // Radius (no clue what sort of measure) 
                    0f,
                    // Orientation (degrees)
                    -1,
                    // Flight height
                    FleeingAltitude
                );
            }
        }
        /// <summary>
        /// Reissues the search sequence when entering Search, or whenever the pilot is no longer on
        /// the first leg. The first leg flies to the point at cruise speed 20 and the second holds
        /// there at speed 0. Reaching the point moves progress off 0, which picks a new point. LKP
        /// is true only on entry from another task.
        /// </summary>
        protected override void TaskSearch()
        {
            if (Task != VehicleTask.Search || Pilot.TaskSequenceProgress != 0)
            {
                bool LKP = Task != VehicleTask.Search;
                var targetPos = Dispatch.FindSearchPointForHelicopter(Me.Position, SearchRadius, LKP);

                TaskSequence ts = new TaskSequence();
                ts.AddTask.StartHeliMission(Vehicle, targetPos, VehicleMissionType.GoTo, 20f, -1f, -1, FlightHeight);
                ts.AddTask.StartHeliMission(Vehicle, targetPos, VehicleMissionType.GoTo, 0f, 0f, -1, FlightHeight);
                ts.Close();

                Vehicle.IsSirenActive = true;

                Pilot.BlockPermanentEvents = false;
                Pilot.Task.PerformSequence(ts);
                ts.Dispose();

                string Verb = LKP ? "LKP" : "Area";
                Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", $"Search {Verb}");
                Task = VehicleTask.Search;
            }
        }
        /// <summary>
        /// Runs one decision step. Once the first paratrooper spawns (StartParachute), target
        /// re-selection, the flee checks tied to the target, and the height and obstruction checks
        /// are all skipped, so the helicopter stays committed until SecondaryTimeout sends it away.
        /// </summary>
        public override void Update()
        {
            if (!CanUpdate())
                return;

            ManageCountermeasures();

            // Once fleeing, only countermeasures keep updating.
            if (Task == VehicleTask.Flee)
                return;

            bool StartParachute         = Counter > 0;
            int GameTime                = Game.GameTime;

            Vector3 vehPosition         = Vehicle.Position;

            // Determine target
            if (!StartParachute)
            {
                // The target is re-picked when it is unhealthy or missing: a random living
                // incident enemy when not dispatched for the player, otherwise the player's ped.
                if (!pCurrentTarget.IsHealthy())
                {
                    Ped newTarget = null;
                    if (!Spawned.DispatchedForPlayer && Spawned.Incident.EnemiesAlive.Any())
                    {
                        newTarget = Spawned.Incident.EnemiesAlive.RandomElement();
                    }

                    pCurrentTarget = newTarget.IsHealthy() ? newTarget : Me.Ped;
                }
                vTargetPosition = (pCurrentTarget != Me.Ped) ? pCurrentTarget.Position : Me.Position;
            }

            // Paratrooper codepath

            bool ShouldDrop = Counter < Spawned.Vinfo.ParatrooperAmount;

            // Wanted level
            bool CanPlayerBeSpotted = false;
            // The player can be spotted only while they are the target and wanted.
            if (pCurrentTarget == Me.Ped && Me.IsWanted)
            {
                CanPlayerBeSpotted = 
                    (Task == VehicleTask.Attack || CanPlayerBeSeenFromPosition(vehPosition)) &&
                    Pilot.IsTargetInPerceptionArea(Me.Ped) && Pilot.HasClearLineOfSightTo(Me.Ped)
                    || (Task == VehicleTask.Search && Pilot.GetResetFlag(PedResetFlagToggles.AlwaysRespondToCrimes) && Pilot.IsInCombatAgainst(Me.Ped));
            }

            PlayerLastSeenTime = CanPlayerBeSpotted ? GameTime : PlayerLastSeenTime;
            PlayerLastSeenPosition = CanPlayerBeSpotted ? Me.Position : PlayerLastSeenPosition;

            // Decrease wanted progress over time when not seen
            bool CanDecreaseWantedLevel = GameTime > PlayerLastSeenTime + 5000;
            // Staying within 10 units of the last sighting counts as still being seen.
            bool CanKeepWantedLevel = (CanPlayerBeSpotted || (PlayerLastSeenPosition != Vector3.Zero && ((Me.Position.DistanceTo(PlayerLastSeenPosition) <= 10f))));
            // Example: the player was last seen at 10000 ms. At 14000, CanDecreaseWantedLevel is
            // false, so the level is kept. At 16000, with the player 30 units away from the
            // sighting, the remembered position is cleared and CanKeepWantedLevel ends up false.
            PlayerLastSeenPosition = (!CanKeepWantedLevel && CanDecreaseWantedLevel) ? Vector3.Zero : PlayerLastSeenPosition;
            CanKeepWantedLevel = CanPlayerBeSpotted || !CanDecreaseWantedLevel || CanKeepWantedLevel;

            // Wait until a target is within the aggro range before switching to "Attack" task (different mission + siren).
            // Start parachute phase (climb mode) otherwise.

            bool ShouldChasePlayer  = (pCurrentTarget != Me.Ped) || CanKeepWantedLevel || Me.IsSpottedByPolice;
            // Once committed, or while in Deploy or AdjustHeight, the close range on the
            // horizontal plane widens from 100 to 150, so a target drifting from 120 to 140 still
            // counts as close.
            bool IsLowEnough        = StartParachute || Subtask == VehicleSubtask.Deploy || Subtask == VehicleSubtask.AdjustHeight;
            bool IsCloseEnough      = IsLowEnough ? vTargetPosition.DistanceTo2D(vehPosition) < 150f : vTargetPosition.DistanceTo2D(vehPosition) < 100f;

            bool IsTargetHealthy    = pCurrentTarget.IsHealthy();
            bool IsTargetSubmerged  = IsTargetHealthy && pCurrentTarget.SubmersionLevel > 0.3f;
            // On-foot targets count as reachable when the helicopter is low enough; otherwise the
            // target must not be submerged, airborne or moving at 8 or faster.
            bool IsTargetReachable  = StartParachute || (IsTargetHealthy && IsCloseEnough && (
                (IsLowEnough && !pCurrentTarget.IsInVehicle())
                || (!IsTargetSubmerged && pCurrentTarget.Speed < 8f && !pCurrentTarget.IsInAir)
                )
            );

            // No point while there's paratroopers being spawned overall
            bool ShouldScaleDown = ShouldDrop ||
                !Vehicle.IsSeatFree(VehicleSeat.LeftRear) || 
                !Vehicle.IsSeatFree(VehicleSeat.RightRear) || 
                Paratroopers.Values.Any(p => p.SynchScene != null && p.SynchScene.Exists());

            // Countdown timers
            Timer               = IsTargetReachable && Task == VehicleTask.Attack ? (Timer == 0 ? GameTime + 4000 : Timer) : 0;
            // Armed only when no drops remain, both rear seats are empty and no exit scene runs;
            // 3000 ms later the helicopter leaves. Any new activity resets it to zero.
            SecondaryTimer      = !ShouldScaleDown ? (SecondaryTimer == 0 ? GameTime + 3000 : SecondaryTimer) : 0;
            // A target that stays submerged for 10000 ms makes the helicopter leave, but only
            // before the first spawn.
            ImproperZoneCoundown = IsTargetSubmerged ? (ImproperZoneCoundown == 0 ? GameTime + 10000 : ImproperZoneCoundown) : 0;

            // Armed RefuelTimer seconds ahead on the first pass and kept afterward, so it measures
            // time since this AI started updating.
            RefuelTimerCountdown = (RefuelTimerCountdown == 0) ? GameTime + (ThisAiData.RefuelTimer * 1000) : RefuelTimerCountdown;

            // Each timeout is true only when its timer is armed and the current game time has
            // reached it; a Timer of 9000 has timed out at 9000 ms.
            bool Timeout            = Timer != 0 && !(Timer > GameTime);
            bool SecondaryTimeout   = SecondaryTimer != 0 && !(SecondaryTimer > GameTime);
            bool RefuelTimeout      = RefuelTimerCountdown != 0 && !(RefuelTimerCountdown > GameTime);
            bool WasteTimeout       = ImproperZoneCoundown != 0 && !(ImproperZoneCoundown > GameTime);

            // Clear the squad if there's no paratrooper remaining. This allows us to regroup them whenever they look for cover outside of the vehicle.
            if (!ShouldDrop && SwatGroup.Count > 0)
            {
                // CreateSwatGroup empties the list, so grouping happens once after the last spawn.
                CreateSwatGroup(SwatGroup);
            }

            // SecondaryTimeout ends the mission even after deployment started; an unhealthy
            // target, refuel or waste timeout apply only before the first spawn.
            if (SecondaryTimeout || (!StartParachute && (!IsTargetHealthy || RefuelTimeout || WasteTimeout)))
            {
                Spawned.CanRespawn = false; // Prevent the result of a choice to be respawned instead of leaving the area.
                Spawned.CanFastDelete = true; // Eligible to remediation.

                if (Task != VehicleTask.Flee)
                {
                    TaskFlee();

                    if (SecondaryTimeout)
                        Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", $"Deployment complete");
                    else if (RefuelTimeout)
                        Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", $"Refuel");
                    else
                        Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", $"Flee");
                }
                Task = VehicleTask.Flee;
            }
            else if (!StartParachute && ShouldFleeFromCombat(pCurrentTarget, vTargetPosition))
            {
                if (Task != VehicleTask.Flee)
                {
                    TaskFlee();
                    Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", $"Flee");
                }
                Task = VehicleTask.Flee;
            }
            else if (StartParachute || (IsTargetHealthy && (ShouldChasePlayer || (IsTargetReachable && Timeout && IsLowEnough))))
            {
                // Attack branch: entered when committed, when the target should be chased, or when
                // a reachable target's 4000 ms timer has run out while the helicopter is low
                // enough.
                if (CanPlayerBeSpotted)
                {
                    ShoutTargetLocation(Me.Ped);
                }
                if (CanKeepWantedLevel)
                {
                    WantedDisplay.ReportPoliceSpottedPlayer(ThisAiData.CooldownRate);
                }
                if (StartParachute || (IsTargetReachable && Timeout)) // Target available for insertion
                {
                    bool isPositionObstructed = false;
                    if (!StartParachute) // No need to waste CPU cycle before deployment, height is ok.
                    {
                        // Obstructed when less than 60 above the target's height or less than 60
                        // above the ground; a target at Z 20 and a helicopter at Z 70 means it
                        // must climb.
                        isPositionObstructed = vehPosition.Z < (vTargetPosition.Z + 60f);
                        if (!isPositionObstructed)
                        {
                            isPositionObstructed = Vehicle.HeightAboveGround < 60f;
                        }
                        if (!isPositionObstructed)
                        {
                            // Check the space between our vehicle and the target to prevent unrealistic altitude.
                            ShapeTestHandle roofDetection = ShapeTest.StartTestCapsule(vehPosition, Vector3.Lerp(vehPosition, vTargetPosition, Math.Min(30f / vehPosition.DistanceTo(vTargetPosition), 1f)), 30f, IntersectFlags.Map, null, ShapeTestOptions.IgnoreNoCollision);

                            // The radius-30 capsule runs 30 units from the helicopter toward the
                            // target using the Lerp fraction min(30 / distance, 1); at 120 units
                            // away, the fraction is 0.25. When the target is nearer than 30, the
                            // capsule ends at the target.
                            ShapeTestResult roofDetectionResult;
                            ShapeTestStatus status;
                            // Yields until the result is ready, with no time limit in this loop.
                            while ((status = roofDetection.GetResult(out roofDetectionResult)) == ShapeTestStatus.NotReady)
                            {
                                Script.Yield();
                            }

                            // Game time is read again because yielding let time pass.
                            GameTime = Game.GameTime;

                            // Vehicle got crashed while waiting for a result. Skip updates.
                            if (!Pilot.IsHealthy() || !Vehicle.IsAlive())
                            {
                                return;
                            }

                            if (status == ShapeTestStatus.Ready)
                            {
                                // Only a ready result updates the obstruction; any other status
                                // leaves it false.
                                isPositionObstructed = roofDetectionResult.DidHit;
                                RaycastHitBuilding = RaycastHitBuilding || roofDetectionResult.DidHit;
                            }
                        }
                    }

                    if (!isPositionObstructed)
                    {
                        if (Vehicle.IsDriveable(true))
                        {
                            // The hover mission starts when entering Deploy, and before the first
                            // spawn also whenever the heading is more than 45 degrees off the
                            // target.
                            if (Subtask != VehicleSubtask.Deploy ||
                                (!StartParachute && !Geometry.IsAnglePointLookingAtPoint(vehPosition, vTargetPosition, Vehicle.Heading, 45f)))
                            {
                                Pilot.Task.ClearAll();
                                Pilot.BlockPermanentEvents = true;
                                // A GoTo to the current position with a heading toward the target
                                // keeps the helicopter hovering in place facing it.
                                Pilot.Task.StartHeliMission(
                                    Vehicle, vehPosition,
                                    // Mission type
                                    VehicleMissionType.GoTo,
                                    // Cruise speed
                                    30f,
                                    // Radius (no clue what sort of measurement unit used)
                                    0f,
                                    // Orientation (degrees)
                                    -1,
                                    // Flight height
                                    FlightHeight,
                                    // Facing the target
                                    Geometry.GetAngleBetweenTwoPoints(vehPosition.ToVector2(), vTargetPosition.ToVector2()),
                                    // No zone for velocity reduction
                                    -1f,
                                    HeliMissionFlags.DontDoAvoidance
                                );

                                Subtask = VehicleSubtask.Deploy;

                                Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Positioning");
                            }
                            else if (Vehicle.GetActiveMissionType() != VehicleMissionType.GoTo || Vehicle.UprightValue < 0.85f || Vehicle.Speed > 2f)
                            {
                                // Don't restart the mission while paratroopers are already exiting.
                                if (!StartParachute || !Paratroopers.Values.Any(p => p.SynchScene != null && p.SynchScene.Exists()))
                                {
                                    // Restarted because the mission is not GoTo, the tilt is below
                                    // 0.85 upright or the speed is above 2; the restart is skipped
                                    // while committed and an exit scene runs.
                                    Pilot.Task.ClearAll();
                                    Pilot.BlockPermanentEvents = true;
                                    Pilot.Task.StartHeliMission(
                                        Vehicle, vehPosition,
                                        VehicleMissionType.GoTo, 30f, 0f, -1,
                                        FlightHeight, Geometry.GetAngleBetweenTwoPoints(vehPosition.ToVector2(), vTargetPosition.ToVector2()),
                                        -1f, HeliMissionFlags.DontDoAvoidance
                                    );

                                    Subtask = VehicleSubtask.Deploy;
                                }

                                Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Heli is in bad position!");
                            }
                            else
                            {
                                if (!StartParachute)
                                {
                                    Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Deployment started");
                                }

                                // Engage the target while it's being chased
                                if (ShouldChasePlayer && !Pilot.IsTaskActive(TaskType.CTaskVehicleCombat))
                                {
                                    // The combat subtask is added only while the target should be
                                    // chased and no vehicle combat task is active.
                                    Pilot.AddVehicleCombatSubtask(pCurrentTarget);
                                }

                                // Spawning and registration happen only in this stable hover, and
                                // fast deletion is withheld while it lasts.
                                Spawned.CanFastDelete = false;

                                // Both rear seats
                                CheckParatrooperSeat(VehicleSeat.LeftRear);
                                CheckParatrooperSeat(VehicleSeat.RightRear);
                            }
                        }
                        else
                        {
                            Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Vehicle is not driveable!");
                        }
                    }
                    // Go up first if there's a risk of crashing paratroopers.
                    else if (Subtask != VehicleSubtask.AdjustHeight)
                    {
                        // Climbs toward a point 2000 units above the current position.
                        // AdjustHeight stops this from being reissued on every update, and it
                        // keeps IsLowEnough true, which widens the close range while climbing.
                        Pilot.Task.ClearAll();
                        Pilot.BlockPermanentEvents = true;
                        Pilot.Task.StartHeliMission(
                            Vehicle,
                            new Vector3(vehPosition.X, vehPosition.Y, 2000f),
                            // Mission type
                            VehicleMissionType.GoTo,
                            // Cruise speed
                            30f,
                            // Radius (no clue what sort of measurement unit used)
                            0f,
                            // Orientation (degrees)
                            -1,
                            // Flight height
                            FlightHeight,
                            // Facing the target
                            Geometry.GetAngleBetweenTwoPoints(vehPosition.ToVector2(), vTargetPosition.ToVector2()),
                            // No zone for velocity reduction
                            -1f,
                            HeliMissionFlags.DontDoAvoidance
                        );
                        Pilot.AddVehicleCombatSubtask(pCurrentTarget);

                        Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Needs to fly higher!");
                        Subtask = VehicleSubtask.AdjustHeight;
                    }
                }
                // Chase when target is too far
                else if (Subtask != VehicleSubtask.Chase || pTaskTarget != pCurrentTarget)
                {
                    // The attack mission follows the target at 75 units; it is reissued when
                    // entering Chase or when the target changes.
                    Pilot.Task.ClearAll();
                    Pilot.BlockPermanentEvents = true;
                    Pilot.Task.StartHeliMission(
                        Vehicle,
                        pCurrentTarget,
                        // Mission type
                        VehicleMissionType.Attack,
                        // Cruise speed
                        30f,
                        75f, // Follow distance
                        // Orientation (degrees)
                        -1,
                        // Flight height
                        FlightHeight,
                        -1f,
                        // No zone for velocity reduction
                        -1f,
                        HeliMissionFlags.None
                    );

                    Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Chase");
                    pTaskTarget = pCurrentTarget;
                    Subtask = VehicleSubtask.Chase;
                }
                if (Task != VehicleTask.Attack)
                {
                    // The siren is switched on only on entry into Attack.
                    Vehicle.IsSirenActive = true;
                }

                Task = VehicleTask.Attack;
                
            } else if (Me.IsWanted)
            {
                // No target to chase but the player is wanted: TaskSearch decides whether to issue
                // a new search point.
                TaskSearch();
            } else
            {
                if (Task != VehicleTask.Unalerted)
                {
                    // Neither attacking nor searching: the flee mission runs without blocking
                    // permanent events, and the task becomes Unalerted.
                    TaskFlee(false);

                    Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", $"Wander");
                    Task = VehicleTask.Unalerted;
                }
            }
            // Leaving Attack clears the subtask, so the next attack starts positioning afresh.
            Subtask = Task != VehicleTask.Attack ? VehicleSubtask.None : Subtask;

            ManageWeapons();
            // Weapons are aimed at the target only while it should be chased; otherwise null is
            // passed.
            ToggleWeapons(ShouldChasePlayer ? pCurrentTarget : null);
        }
    }
}
