/*
 * Flies a police helicopter to a drop zone, brings it below 40 units above ground, rappels the two
 * rear passengers, spawns one more rappeller per rear seat, then sends it away. Update is a
 * per-tick state machine driven by CurrentTask. The constructor or the None case starts the
 * flight. GoToStagingArea descends and launches the first rappel, RappelPassengers spawns
 * replacements once each seat clears, and WaitForPassengers holds until no one has been on a rope
 * for two seconds before switching to Flee. The static FindLocationForDeployment and
 * IsDeploymentPointValid pick a drop zone before construction; both yield the script while shape
 * tests resolve, so they must run on a script thread.
 */
namespace SixStar.AI.Definitions {
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using GTA;
	using GTA.Math;
	using GTA.Native;

	using Objects;

	public class SwatHelicopterAI : DispatchHelicopterAI {
		/// <summary>
		/// Phases advance in declaration order from GoToStagingArea. Update has no Flee case, so no
		/// state leaves Flee once it is set.
		/// </summary>
		private enum Task {
			None,
			GoToStagingArea,
			RappelPassengers,
			WaitForPassengers,
			Flee
		}

		/// <summary>
		/// Heights are above ground and passed to the heli mission as its flight height.
		/// MaxFlightHeight is also the ceiling under which rappelling may start, and the height
		/// above the drop zone used by the constructor's line-of-sight probe.
		/// </summary>
		private const int FlightHeight = 30;
		private const int MaxFlightHeight = 40;
		private const int MinFlightHeight = 10;
		private const float CruiseSpeed = 20f;
		/// <summary>
		/// Horizontal distance from the drop zone at which the descent and rappel logic begins.
		/// </summary>
		private const float TargetReachedDist = 7f;

		/// <summary>
		/// Rear-left and rear-right entry clips, played by spawned replacements before they rappel.
		/// They are loaded on demand and released once the replacement is spawned or abandoned.
		/// </summary>
		private static readonly CrClipDictionary EntryLeftSeatDictionary = new CrClipDictionary("veh@helicopter@rds@enter_exit");
		private static readonly CrClipDictionary EntryRightSeatDictionary = new CrClipDictionary("veh@helicopter@rps@enter_exit");
		private static readonly CrClipAsset EntryLeftSeatAnimation = new CrClipAsset(EntryLeftSeatDictionary, "get_in_extra");
		private static readonly CrClipAsset EntryRightSeatAnimation = new CrClipAsset(EntryRightSeatDictionary, "get_in_extra");

		/// <summary>
		/// Stays None only until the constructor or the first Update calls StartTask.
		/// </summary>
		private Task CurrentTask = Task.None;
		private Vector3 DeploymentArea = Vector3.Zero;

		/// <summary>
		/// The plain fields hold the original rear-seat peds, captured when the rappel starts; the
		/// fields ending in 2 hold the replacements spawned into the freed seats.
		/// </summary>
		private Ped LeftPassenger;
		private Ped LeftPassenger2;
		private Ped RightPassenger;
		private Ped RightPassenger2;

		/// <summary>
		/// Milliseconds, added to Game.GameTime to form deadlines.
		/// </summary>
		private readonly int WaitIntervalForSpawnSet = 2000;
		private readonly int PilotLeaveInterval = 2000;

		private PedSpawnInfo? LeftPassengerInfo;
		private PedSpawnInfo? RightPassengerInfo;

		/// <summary>
		/// Set once in the constructor. It is true when map geometry blocks the straight line from
		/// the heli to 40 units above the drop zone, which adds height-map avoidance to the first
		/// flight.
		/// </summary>
		private readonly bool ShouldForceHeightMapAvoidance;

		/// <summary>
		/// Latches true after the descent order, so the rappel check keeps running even if the heli
		/// drifts beyond TargetReachedDist while descending.
		/// </summary>
		private bool LoweringHeight;
		/// <summary>
		/// Each flag first means the original passenger can rappel. After the rappel is issued it
		/// means a replacement will be spawned for that seat, and false ends that side's work.
		/// </summary>
		private bool LeftPassengerCanRappel = true;
		private bool RightPassengerCanRappel = true;
		/// <summary>
		/// Game-time deadlines: the rear wait times gate replacement spawning, and
		/// PilotCanLeaveTime gates the final flee.
		/// </summary>
		private int LeftRearWaitTime;
		private int RightRearWaitTime;
		private int PilotCanLeaveTime;

		/// <summary>
		/// Polls the LOS probe each frame with Script.Yield, so construction blocks the calling
		/// script until the test finishes. With an unhealthy pilot no task is started, and the
		/// first Update disposes.
		/// </summary>
		public SwatHelicopterAI(Vehicle vHelicopter, Spawned s, Vector3 vDropzone) : base(vHelicopter, s) {
			DeploymentArea = vDropzone;
			Vector3 vTop = new Vector3(vDropzone.X, vDropzone.Y, vDropzone.Z + MaxFlightHeight);
			var sTestResult = ShapeTest.StartTestLOSProbe(vHelicopter.Position, vTop, IntersectFlags.Map, null, ShapeTestOptions.IgnoreGlass | ShapeTestOptions.IgnoreSeeThrough | ShapeTestOptions.IgnoreNoCollision);

			ShapeTestResult result;
			while (sTestResult.GetResult(out result) == ShapeTestStatus.NotReady) {
				Script.Yield();
			}
			ShouldForceHeightMapAvoidance = result.DidHit;

			if (Pilot.IsHealthy()) {
				StartTask();
			}
		}

		public static bool Debug { get; set; }

		/// <summary>
		/// Determines if a deployment point is within proper areas.
		/// </summary>
		/// <param name="vPosition">The point to check.</param>
		/// <param name="vTargetPosition">The actual deployment point to examine.</param>
		public static bool IsDeploymentPointValid(Vector3 vPosition, Vector3 vTargetPosition) {
			// Zero is the not-found value the finders below can pass in.
			if (vPosition == Vector3.Zero) {
				return false;
			}

			// Example: with a target at Z 50, candidates from Z 40 to Z 70 are accepted, and a
			// rooftop at Z 75 (difference 25) is rejected.
			float fHeightDiff = (vPosition.Z - vTargetPosition.Z);
			if (fHeightDiff < -10f || fHeightDiff > 20f) {
				return false; // Too high above the vDroppoint to be valid drop. 
			}

			if (vPosition.DistanceTo(Me.Position) > 100f) {
				return false;
			}

			// The capsule, radius 9.25, runs down from 30.75 to 9.65 units above the point, and
			// any map, vehicle or object hit rejects the point. A request that fails to start
			// counts as a pass.
			Vector3 vEndCoords = new Vector3(vPosition.X, vPosition.Y, vPosition.Z + 30.75f); // Top of the heli.
			Vector3 vFromCoords = new Vector3(vPosition.X, vPosition.Y, vPosition.Z + 9.65f); // Heli blade level height.
			var sTestResult = ShapeTest.StartTestCapsule(vEndCoords, vFromCoords, 9.25f, IntersectFlags.Map | IntersectFlags.Vehicles | IntersectFlags.Objects, null, ShapeTestOptions.IgnoreNoCollision);
			if (sTestResult.IsRequestFailed) {
				return true;
			}

			ShapeTestResult result;
			while (sTestResult.GetResult(out result) == ShapeTestStatus.NotReady) {
				Script.Yield();
			}

			return !result.DidHit; // Prevent it from spawning inside anything.
		}

		/// <summary>
		/// Tries various spawning methods to find a valid deployment point.
		/// </summary>
		/// <param name="vTargetPosition">The original target position to spawn around.</param>
		/// <param name="vPositionFound">The (safe) position found for spawning.</param>
		public static bool FindLocationForDeployment(Vector3 vTargetPosition, out Vector3 vPositionFound) {
			// The loop tests the old value and then decrements, so it runs 40 times with iTries
			// from 19 down to -20 in the body. The first 20 samples land 7.5 to 15 units out and
			// the last 20 land 15 to 40 units out, each after a jitter of up to 2.5 units.
			int iTries = 20;
			bool Success = false;
			vPositionFound = Vector3.Zero;

			while (iTries-- > -20) {
				float fRandomRadius = iTries < 0 ? RandomNumber.GetFloat(15.0, 40.0) : RandomNumber.GetFloat(7.5, 15.0);
				Vector3 vRandomPosition = vTargetPosition.Around(RandomNumber.GetFloat(0.0, 2.5)).Around(fRandomRadius);

				// Success is assigned inside the condition. A safe position that fails validation
				// is reset to false, so the loop continues and Success ends true only for a
				// validated point.
				if (Success = World.GetSafePositionForPed(vRandomPosition, out vPositionFound, GetSafePositionFlags.NotIsolated | GetSafePositionFlags.NotInterior | GetSafePositionFlags.NotWater)) {
					if (IsDeploymentPointValid(vPositionFound, vTargetPosition)) {
						break;
					} else {
						Success = false;
					}
				}
			}

			// Fall back to the next street position in case all else fails.
			if (!Success) {
				// Reached only after all 40 tries fail, when iTries is -21, so the fallback always
				// samples the 15 to 40 unit ring. vPositionFound keeps the street position even
				// when validation returns false.
				float fRandomRadius = iTries < 0 ? RandomNumber.GetFloat(15.0, 40.0) : RandomNumber.GetFloat(7.5, 15.0);
				var vRandomAroundTarget = vTargetPosition.Around(RandomNumber.GetFloat(0.0, 2.5)).Around(fRandomRadius);

				vPositionFound = World.GetNextPositionOnStreet(vRandomAroundTarget, false);
				return IsDeploymentPointValid(vPositionFound, vTargetPosition);
			}

			return true;
		}

		private void StartTask() {
			// Flees when there is no drop zone, when no incident is active and Me is not wanted,
			// or when no passenger is alive. Otherwise the pilot flies to the drop zone at height
			// 30 and speed 20, with events blocked so the mission is kept.
			if (DeploymentArea == Vector3.Zero || (!IncidentManager.ActiveIncident && !Me.IsWanted) || !HasAnyAlivePassengers) {
				TaskFlee();
				CurrentTask = Task.Flee;
			} else {
				Pilot.BlockPermanentEvents = true;
				Pilot.Task.ClearAll();
				Pilot.Task.StartHeliMission(Helicopter, DeploymentArea, VehicleMissionType.GoTo, CruiseSpeed, 0f, -1, FlightHeight, -1, -1, ShouldForceHeightMapAvoidance ? HeliMissionFlags.DontDoAvoidance | HeliMissionFlags.ForceHeightMapAvoidance : HeliMissionFlags.DontDoAvoidance);
				CurrentTask = Task.GoToStagingArea;
			}
		}

		/// <summary>
		/// Returns null for an unusable spawn, so callers must check before tasking. Peds that are
		/// not cop, SWAT or army are made cops with their default task reset. Every returned ped is
		/// set to search for lost targets, stay in combat, keep a fixed seat and enter directly,
		/// and is added to the incident's cops when an incident exists.
		/// </summary>
		private Ped CreateExtraPassenger(PedSpawnInfo pInfo, VehicleSeat seat) {
			Ped newPed = SixStarResponse.SpawnPedOnSeat(Helicopter, seat, pInfo);
			if (!newPed.IsUsable()) {
				return null;
			}

			switch (newPed.PedType) {
				case PedType.Cop:
				case PedType.Swat:
				case PedType.Army:
					break; // Already law enforcement.

				default:
					newPed.SetAsCop(true);
					newPed.ResetDefaultTask();
					Log.Write(Log.Level.VERBOSE, "PedTypeCheck", $"Set ped as cop: {newPed.Handle}");
					break;
			}

			newPed.SetPopulationType(EntityPopulationType.RandomAmbient, false, true);
			newPed.TargetLossResponse = TargetLossResponse.SearchForTarget;
			newPed.SetCombatAttribute(CombatAttributes.DisableFleeFromCombat, true);
			newPed.SetCombatAttribute(CombatAttributes.CanFightArmedPedsWhenNotArmed, true);

			newPed.SetConfigFlag(PedConfigFlagToggles.ForcedToUseSpecificGroupSeatIndex, true);
			newPed.SetConfigFlag(PedConfigFlagToggles.ForceDirectEntry, true);

			Spawned.Incident?.Cops.Add(newPed);
			return newPed;
		}

		/// <summary>
		/// Guards run before the state machine. A disposed AI does nothing, and an unhealthy pilot
		/// disposes at once. A dead heli, a different driver, or a grounded heli that cannot be
		/// driven clears the pilot's tasks and unblocks events before disposing.
		/// </summary>
		public override void Update() {
			if (Dispose) {
				return;
			}

			if (!Pilot.IsHealthy()) {
				OnDispose();
				return;
			}

			if (!Helicopter.IsAlive() || Helicopter.Driver != Pilot || (!Helicopter.IsInAir && !Helicopter.IsDriveable(false, true))) {
				Pilot.Task.ClearAll();
				Pilot.BlockPermanentEvents = false;

				OnDispose();
				return;
			}

			int gt = Game.GameTime;

			// Re-arming the leave deadline on every tick outside WaitForPassengers guarantees at
			// least 2000 ms of waiting after that phase begins.
			if (CurrentTask != Task.WaitForPassengers) {
				PilotCanLeaveTime = gt + PilotLeaveInterval;
			}

			switch (CurrentTask) {
				case Task.None:
					StartTask();
					break;

				case Task.GoToStagingArea:
					Vector3 vCurrentPosition = Helicopter.Position;
					if ((!IncidentManager.ActiveIncident && !Me.IsWanted) || !HasAnyAlivePassengers) {
						TaskFlee();
						CurrentTask = Task.Flee;
					} else {
						// Once within 7 units horizontally, or already descending: at 40 units or
						// more above ground the pilot is re-tasked once to height 10, and below 40
						// the rappel starts.
						if (LoweringHeight || vCurrentPosition.DistanceTo2D(DeploymentArea) < TargetReachedDist) {
							float fHeightAboveGround = Helicopter.HeightAboveGround;
							bool CanShootPassengersOut = fHeightAboveGround < MaxFlightHeight;

							if (!LoweringHeight && !CanShootPassengersOut) {
								LoweringHeight = true;
								Pilot.BlockPermanentEvents = true;
								Pilot.Task.StartHeliMission(Helicopter, DeploymentArea, VehicleMissionType.GoTo, CruiseSpeed, 0f, -1, MinFlightHeight, -1f, -1f, HeliMissionFlags.DontDoAvoidance);
							}

							if (CanShootPassengersOut) {
								Vector3 vRappelPoint = vCurrentPosition;

								// Holds the current position at the current height clamped to 10
								// to 30: 25.7 gives 25, 36 gives 30 and 6 gives 10.
								int iFlightHeight = Math.Max(Math.Min((int)fHeightAboveGround, FlightHeight), MinFlightHeight);
								Pilot.BlockPermanentEvents = true;
								Pilot.Task.StartHeliMission(Helicopter, vRappelPoint, VehicleMissionType.GoTo, CruiseSpeed, -1f, -1, iFlightHeight, -1f, -1f, HeliMissionFlags.DontDoAvoidance);

								// Rear seats are read at this moment, and an empty seat or an
								// unhealthy ped skips that side.
								LeftPassengerCanRappel = (LeftPassenger = Helicopter.GetPedOnSeat(VehicleSeat.LeftRear)).IsHealthy();
								RightPassengerCanRappel = (RightPassenger = Helicopter.GetPedOnSeat(VehicleSeat.RightRear)).IsHealthy();
								IEnumerable<Ped> enumerable = Spawned.Incident.EnemiesAlive;

								if (LeftPassengerCanRappel) {
									TaskSequence sequence = new TaskSequence();
									// These natives pass ped 0 while the sequence is open, so they
									// are added to it in call order: block events, rappel,
									// unblock. A combat task against a random living enemy follows
									// when one exists.
									Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, 0, 1); // Disable cops wandering off to deal with other stuff.
									Function.Call(Hash.TASK_RAPPEL_FROM_HELI, 0, 10f); // Rappel down from the helicopter.
									Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, 0, 0); // Allow other events again.
									if (enumerable.Any()) {
										sequence.AddTask.Combat(enumerable.RandomElement(), TaskCombatFlags.None, TaskThreatResponseFlags.AlwaysFight);
									}

									sequence.Close();
									LeftPassenger.Task.ClearAll();
									LeftPassenger.Task.PerformSequence(sequence);
									sequence.Dispose();

									// After the rappel is issued the flag is reused. It becomes
									// true only if the vehicle's spawn info lists peds for this
									// seat and the chosen model exists, and then the model and
									// entry clips start loading with a 5000 ms timeout.
									LeftRearWaitTime = gt + WaitIntervalForSpawnSet;
									Spawned.PassengersInfo.Remove(LeftPassenger);

									LeftPassengerCanRappel = Spawned.Vinfo.Peds.ContainsKey(VehicleSeat.LeftRear);
									if (LeftPassengerCanRappel) {
										PedSpawnInfo pInfo = Spawned.Vinfo.Peds[VehicleSeat.LeftRear].GetRandomElement();
										LeftPassengerInfo = pInfo;
										if ((LeftPassengerCanRappel = LeftPassengerInfo?.Model.IsInCdImage == true)) {
											StreamingController.Load(LeftPassengerInfo?.Model, 5000);
											StreamingController.Load(EntryLeftSeatDictionary, 5000);
										}
									}
								}

								// Same steps as the left side, for the right rear seat.
								if (RightPassengerCanRappel) {
									TaskSequence sequence = new TaskSequence();
									Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, 0, 1); // Disable cops wandering off to deal with other stuff.
									Function.Call(Hash.TASK_RAPPEL_FROM_HELI, 0, 10f); // Rappel down from the helicopter.
									Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, 0, 0); // Allow other events again.
									if (enumerable.Any()) {
										sequence.AddTask.Combat(enumerable.RandomElement(), TaskCombatFlags.None, TaskThreatResponseFlags.AlwaysFight);
									}

									sequence.Close();
									RightPassenger.Task.ClearAll();
									RightPassenger.Task.PerformSequence(sequence);
									sequence.Dispose();

									RightRearWaitTime = gt + WaitIntervalForSpawnSet;
									Spawned.PassengersInfo.Remove(RightPassenger);

									RightPassengerCanRappel = Spawned.Vinfo.Peds.ContainsKey(VehicleSeat.RightRear);
									if (RightPassengerCanRappel) {
										PedSpawnInfo pInfo = Spawned.Vinfo.Peds[VehicleSeat.RightRear].GetRandomElement();
										RightPassengerInfo = pInfo;
										if ((RightPassengerCanRappel = RightPassengerInfo?.Model.IsInCdImage == true)) {
											StreamingController.Load(RightPassengerInfo?.Model, 5000);
											StreamingController.Load(EntryRightSeatDictionary, 5000);
										}
									}
								}

								// Set even when neither side has a replacement; RappelPassengers
								// then moves straight on to WaitForPassengers.
								CurrentTask = Task.RappelPassengers;
							}
						}
					}
					break;

				case Task.RappelPassengers:
					// If the original passenger dies, that side's replacement is cancelled and its
					// preloaded assets are freed.
					if (LeftPassengerCanRappel) {
						if (!LeftPassenger.IsHealthy()) {
							LeftPassengerCanRappel = false;
							EntryLeftSeatDictionary.RemoveResourceFromMemory();
							LeftPassengerInfo?.Model.RemoveResourceFromMemory();
						} else {
							bool loadStatus1 = StreamingController.Load(EntryLeftSeatDictionary, 5000);
							bool loadStatus2 = StreamingController.Load(LeftPassengerInfo?.Model, 5000);

							// While the passenger is still in the heli or attached to it, the 2000
							// ms deadline keeps moving forward, so it counts from the moment they
							// detach.
							if (LeftPassenger.IsInVehicle(Helicopter) || LeftPassenger.IsAttachedToAnyVehicle()) {
								LeftRearWaitTime = gt + WaitIntervalForSpawnSet;
							} else if (loadStatus1 && loadStatus2 && (gt > LeftRearWaitTime || !LeftPassenger.GetResetFlag(PedResetFlagToggles.IsNearTargetToTaskPlane))) { // They're near the target, good to go.
								if (Helicopter.IsSeatFree(VehicleSeat.LeftRear)) {
									LeftPassengerCanRappel = false;
									// The flag is cleared before spawning, so a failed spawn is
									// not retried. The assets are released either way.
									LeftPassenger2 = CreateExtraPassenger(LeftPassengerInfo.Value, VehicleSeat.LeftRear);

									if (LeftPassenger2 != null) {
										IEnumerable<Ped> enumerable = Spawned.Incident.EnemiesAlive;
										TaskSequence sequence = new TaskSequence();

										Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, 0, 1); // Disable cops wandering off to deal with other stuff.
										// The replacement's sequence starts with the seat's get-in
										// clip, blended in instantly, and then takes the same
										// rappel and combat steps as the originals.
										sequence.AddTask.PlayAnimation(EntryLeftSeatAnimation, AnimationBlendDelta.InstantBlendIn, AnimationBlendDelta.NormalBlendOut, -1, AnimationFlags.None, 0f); // Use the correct left seat entry animation.
										Function.Call(Hash.TASK_RAPPEL_FROM_HELI, 0, 10f); // Rappel down from the helicopter.
										Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, 0, 0); // Allow other events again.

										if (enumerable.Any()) {
											sequence.AddTask.Combat(enumerable.RandomElement(), TaskCombatFlags.None, TaskThreatResponseFlags.AlwaysFight);
										}

										sequence.Close();
										LeftPassenger2.Task.ClearAll();
										LeftPassenger2.Task.PerformSequence(sequence);
										sequence.Dispose();
									}

									EntryLeftSeatDictionary.RemoveResourceFromMemory();
									LeftPassengerInfo?.Model.RemoveResourceFromMemory();
								}
							}
						}
					}

					// Mirrors the left side with its own seat, clip and deadline.
					if (RightPassengerCanRappel) {
						if (!RightPassenger.IsHealthy()) {
							RightPassengerCanRappel = false;
							EntryRightSeatDictionary.RemoveResourceFromMemory();
							RightPassengerInfo?.Model.RemoveResourceFromMemory();
						} else {
							bool loadStatus1 = StreamingController.Load(EntryRightSeatDictionary, 5000);
							bool loadStatus2 = StreamingController.Load(RightPassengerInfo?.Model, 5000);

							if (RightPassenger.IsInVehicle(Helicopter) || RightPassenger.IsAttachedToAnyVehicle()) {
								RightRearWaitTime = gt + WaitIntervalForSpawnSet;
							} else if (loadStatus1 && loadStatus2 && (gt > RightRearWaitTime || !RightPassenger.GetResetFlag(PedResetFlagToggles.IsNearTargetToTaskPlane))) { // They're near the target, good to go.
								if (Helicopter.IsSeatFree(VehicleSeat.RightRear)) {
									RightPassengerCanRappel = false;
									RightPassenger2 = CreateExtraPassenger(RightPassengerInfo.Value, VehicleSeat.RightRear);

									if (RightPassenger2 != null) {
										IEnumerable<Ped> enumerable = Spawned.Incident.EnemiesAlive;
										TaskSequence sequence = new TaskSequence();

										Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, 0, 1); // Disable cops wandering off to deal with other stuff.
										sequence.AddTask.PlayAnimation(EntryRightSeatAnimation, AnimationBlendDelta.InstantBlendIn, AnimationBlendDelta.NormalBlendOut, -1, AnimationFlags.None, 0f); // Use the correct right seat entry animation.
										Function.Call(Hash.TASK_RAPPEL_FROM_HELI, 0, 10f); // Rappel down from the helicopter.
										Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, 0, 0); // Allow other events again.

										if (enumerable.Any()) {
											sequence.AddTask.Combat(enumerable.RandomElement(), TaskCombatFlags.None, TaskThreatResponseFlags.AlwaysFight);
										}

										sequence.Close();
										RightPassenger2.Task.ClearAll();
										RightPassenger2.Task.PerformSequence(sequence);
										sequence.Dispose();
									}

									EntryRightSeatDictionary.RemoveResourceFromMemory();
									RightPassengerInfo?.Model.RemoveResourceFromMemory();
								}
							}
						}
					}

					// Each side is finished by now: spawned, cancelled or never possible.
					if (!LeftPassengerCanRappel && !RightPassengerCanRappel) {
						CurrentTask = Task.WaitForPassengers;
					}

					break;

				case Task.WaitForPassengers:
					// Anyone still rappelling pushes the deadline forward, so the heli leaves 2000
					// ms after the last rappel ends.
					if (Helicopter.IsAnyPedRappelingFromHeli()) {
						PilotCanLeaveTime = gt + PilotLeaveInterval;
					}

					if (gt > PilotCanLeaveTime) { // They're near the target, good to go.
						TaskFlee();
						CurrentTask = Task.Flee;
					}

					break;
			}
		}
	}
}
