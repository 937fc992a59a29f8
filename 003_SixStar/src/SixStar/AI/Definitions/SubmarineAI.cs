/*
 * Runs submarine pilots. Each tick it picks a target: a random living incident enemy, or Me.Ped.
 * It tracks when and where the player was last seen from the front and chooses flee, attack,
 * search or unalerted. Attack alternates between a Chase subtask and a Reposition subtask, and
 * TaskTarget restarts the subtask whenever the target changes. A sub that stays beached for 5
 * seconds is made undriveable and abandoned, after which Update stops. ArmedSubAI fires at
 * CurrentTarget after the base update, using the line-of-sight result it stored.
 */
using System;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using SixStar.Enums;
using SixStar.Helpers;
using SixStar.Objects;
using static SixStar.Extensions;
using static System.Math;

namespace SixStar.AI.Definitions
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
	public class SubmarineAI : VehicleAI
	{
		protected override bool Debug => base.Debug || DebugAI;
		protected override string Name => "Sub";

		public static bool DebugAI { private get; set; }

		/// <summary>
		/// Upper limit on the chase cruise speed in TaskAttack.
		/// </summary>
		protected readonly float MaxCruiseSpeed = 50f;
		/// <summary>
		/// ExitOnLowWater holds the game-time deadline for abandoning a beached sub, with 0 meaning
		/// no timer is running. PlayerLastSeenTime is the game time of the last frontal sighting.
		/// </summary>
		protected int ExitOnLowWater = 0, PlayerLastSeenTime = 0;
		/// <summary>
		/// IsExitingOnLowWater latches true once the pilot has been told to leave, stopping all
		/// later updates. LineOfSightToTarget keeps this tick's sight result for ArmedSubAI.
		/// </summary>
		protected bool IsExitingOnLowWater = false, LineOfSightToTarget = false;
		protected Vector3 PlayerLastSeenPosition = Vector3.Zero;
		/// <summary>
		/// CurrentTarget is who the sub is engaging. TaskTarget is the ped the running subtask was
		/// started for, and a mismatch restarts the subtask.
		/// </summary>
		protected Ped CurrentTarget, TaskTarget;
		protected VehicleSubtask Subtask = VehicleSubtask.None;
		protected enum VehicleSubtask { None, Chase, Reposition }
		/// <summary>
		/// This AI handles the Submarine.
		/// </summary>
		/// <param name="pilot"></param>
		/// <param name="vehicle"></param>
		/// <param name="data"></param>
		public SubmarineAI(Ped pilot, Vehicle vehicle, VehicleAIInfo data, Spawned s = null) : base(pilot, vehicle, data, s)
		{
			if (Dispose) return;

			Vehicle.IsSirenActive = false;
			Vehicle.ForceInteriorLightOn();
			Vehicle.SetScriptedLightSetting(ScriptedVehicleLightSetting.TurnOffEverything);
			Pilot.SetCombatAttribute(GTA.CombatAttributes.CanSeeUnderwaterPeds, true);
			Pilot.SetCombatAttribute(GTA.CombatAttributes.CanCruiseAndBlockInVehicle, false);
		}

		protected override void SetPilotAttributes()
		{
			Pilot.SetCombatAttribute(GTA.CombatAttributes.UseVehicleAttack, true);
			Pilot.SetCombatAttribute(GTA.CombatAttributes.ForceCheckAttackAngleForMountedGuns, true);
		}

		protected override void UnsetPilotAttributes()
		{
			Pilot.SetCombatAttribute(GTA.CombatAttributes.UseVehicleAttack, false);
			Pilot.SetCombatAttribute(GTA.CombatAttributes.ForceCheckAttackAngleForMountedGuns, false);
		}

		protected override bool ShouldFleeFromResponseType(ResponseType flags)
		{
			// The sub flees only if the base method would flee and the flags do not contain Sub.
			if (!base.ShouldFleeFromResponseType(flags)) return false;
			if (flags.HasFlag(ResponseType.Sub)) return false;

			return true;
		}

		private bool IsSubmarineBeached()
		{
			// A sub counts as beached only when it is stopped and its submersion level is 0 or
			// below.
			if (!Vehicle.IsStopped) return false;
			if (Vehicle.SubmersionLevel > 0f) return false;

			return true;
		}

		protected override void TaskFlee(bool bForce = true)
		{
			base.TaskFlee();

			// The sub heads 16000 units horizontally away from Me. If it sits directly above or
			// below Me, it uses its own forward vector instead. For example, a sub at (100,0,-20)
			// with Me at (0,0,-5) aims at (16100,0,-20) before clamping.
			var vPos = Vehicle.Position;
			var vDir = vPos - Me.Position;
			vDir.Z = 0f;
			vDir.Normalize();
			vDir = (vDir.Length() > Single.Epsilon) ? vDir : Vehicle.ForwardVector;
			vDir = vPos + (vDir * 16000f);
			// The target depth is kept no higher than 0, and the point is clamped to the world
			// limits.
			vDir.Z = Min(vPos.Z, 0f);
			vDir = Vector3.Clamp(vDir, WorldLimits.BottomLeft, WorldLimits.TopRight);

			Vehicle.IsSearchLightOn = false;
			Pilot.Task.ClearAll();
			Pilot.BlockPermanentEvents = bForce;
			Pilot.Task.StartVehicleMission(Vehicle, vDir, VehicleMissionType.GoTo, 30f, (VehicleDrivingFlags)786469, 0f, 0f, true);
		}

		protected override void TaskSearch()
		{
			if (Task != VehicleTask.Search || Pilot.TaskSequenceProgress != 0)
			{
				var bLastKnownPosition = Task != VehicleTask.Search;
				var fPointSpeed = bLastKnownPosition ? 25f : 20f;
				var fReachSpeed = bLastKnownPosition ? 15f : 20f;
				var vSearchPointLoc = Helpers.Dispatch.FindSearchPointForSubmarine(Me.Position, SearchRadius, bLastKnownPosition);
				// Vector3.Zero means no search point was found. On first entry, or while a
				// sequence is still running, the pilot is switched to a GoTo at speed 0 and waits
				// for a later tick to retry.
				if (vSearchPointLoc == Vector3.Zero)
				{
					if (bLastKnownPosition || Pilot.TaskSequenceProgress >= 0)
					{
						Vehicle.ForceSearchLightOn();
						Pilot.BlockPermanentEvents = false;
						Pilot.Task.ClearAll();
						Pilot.Task.StartVehicleMission(Vehicle, vSearchPointLoc, VehicleMissionType.GoTo, 0f, (VehicleDrivingFlags)786603, 0f, 0f, true);
					}
					Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Wait for search position");
					Task = VehicleTask.Search;
					return;
				}

				TaskSequence tSearchSeq = new TaskSequence();
				// In this sequence the pilot first travels to the point and then holds there with
				// a GoTo at speed 0. Reaching the second step makes the progress non-zero, so the
				// next call picks a new point.
				tSearchSeq.AddTask.StartVehicleMission(Vehicle, vSearchPointLoc, VehicleMissionType.GoTo, fPointSpeed, (VehicleDrivingFlags)786469, fReachSpeed, 0f, true);
				tSearchSeq.AddTask.StartVehicleMission(Vehicle, vSearchPointLoc, VehicleMissionType.GoTo, 0f, (VehicleDrivingFlags)786603, 0f, 0f, true);
				tSearchSeq.Close();
				Vehicle.ForceSearchLightOn();
				Pilot.Task.ClearAll();
				Pilot.BlockPermanentEvents = false;
				Pilot.Task.PerformSequence(tSearchSeq);
				tSearchSeq.Dispose();
				var sSearchType = bLastKnownPosition ? "LKP" : "Area";
				Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", $"Search {sSearchType}");

				Task = VehicleTask.Search;
			}
		}

		protected virtual void TaskAttack(Ped pTarget, Vector3 vTargetPosition, bool bHasLos)
		{
			var vPilotPosition = Pilot.Position;
			var fPlayerDistBefore = vPilotPosition.DistanceTo(vTargetPosition);
			var fTargetSpeed = pTarget.Speed;
			// The radius counts as "close" at 30 while repositioning but only 20 otherwise. For
			// example, a target 25 away keeps an ongoing reposition going but does not start one
			// from a chase.
			var fTargetSpeedIntolerance = Subtask == VehicleSubtask.Reposition ? fPlayerDistBefore < 30f : fPlayerDistBefore < 20f;
			if (fTargetSpeedIntolerance && (fTargetSpeed <= 5f))
			{
				// The reposition is restarted only when it is not already running, the target has
				// changed, or the previous task has finished.
				if (Subtask != VehicleSubtask.Reposition || TaskTarget != pTarget || Pilot.CurrentScriptTaskStatus == ScriptTaskStatus.Finished)
				{
					// The new heading is the target-to-sub direction plus a random turn of 0 to
					// 120 degrees. The destination lies 16000 units out along it at the target's
					// height, then clamped to the world limits.
					var fReposHeading = Geometry.ToRad((vPilotPosition - vTargetPosition).Normalized.ToHeading()) + RandomNumber.GetFloat(0d, Math.PI * 2 / 3);
					var vReposPosition = new Vector3
					{
						X = vTargetPosition.X - 16000f * Geometry.Sin(fReposHeading),
						Y = vTargetPosition.Y + 16000f * Geometry.Cos(fReposHeading),
						Z = vTargetPosition.Z
					};
					vReposPosition = Vector3.Clamp(vReposPosition, WorldLimits.BottomLeft, WorldLimits.TopRight);

					Vehicle.IsSearchLightOn = false;
					Pilot.BlockPermanentEvents = true;
					Pilot.Task.ClearAll();
					Pilot.Task.StartVehicleMission(Vehicle, vReposPosition, VehicleMissionType.GoTo, 15f, (VehicleDrivingFlags)786469, 0f, -1f, true);
					Subtask = VehicleSubtask.Reposition;
					TaskTarget = pTarget;
				}
				return;
			}

			var fCruiseSpeed = MaxCruiseSpeed;

			// For a fast target (speed above 5), the sub matches its speed inside 40 units and
			// uses 80% of it inside 10, capped at 50. A target at 30 that is 8 away gives 24. For
			// a slow target the speed is 15, then 7 inside 60, then 1 inside 40 with line of
			// sight. Slow targets closer than the reposition radius have already returned above,
			// so the speed of 1 applies only beyond that radius.
			switch (fTargetSpeed > 5f)
			{
				case true:
					if (fPlayerDistBefore < 40f)
						fCruiseSpeed = fTargetSpeed;
					if (fPlayerDistBefore < 10f)
						fCruiseSpeed = (fTargetSpeed * 4) / 5;
					fCruiseSpeed = Min(MaxCruiseSpeed, fCruiseSpeed);
					break;
				default:
					fCruiseSpeed = 15f;
					if (fPlayerDistBefore < 60f)
						fCruiseSpeed = 7f;
					if ((fPlayerDistBefore < 40f) && bHasLos)
						fCruiseSpeed = 1f;
					break;
			}

			// A new chase mission and combat subtask start only when something changes. Otherwise
			// only the driving speed is updated, so the speed can change from tick to tick without
			// restarting the mission.
			if (Subtask != VehicleSubtask.Chase || TaskTarget != pTarget || Pilot.CurrentScriptTaskStatus == ScriptTaskStatus.Finished)
			{
				Vehicle.ForceSearchLightOn();
				Pilot.BlockPermanentEvents = true;
				Pilot.Task.ClearAll();
				Pilot.Task.StartVehicleMission(Vehicle, pTarget, VehicleMissionType.GoTo, fCruiseSpeed, (VehicleDrivingFlags)786469, 0f, -1f, true);
				Pilot.AddVehicleCombatSubtask(pTarget);
				Subtask = VehicleSubtask.Chase;
				TaskTarget = pTarget;
			}
			else
			{
				Pilot.DrivingSpeed = fCruiseSpeed;
			}
		}

		public override void Update()
		{
			/// These must remain at the top or else they will not run.
			if (!CanUpdate())
				return;

			// Once the pilot has been told to leave, this AI never updates again.
			if (IsExitingOnLowWater)
				return;

			if (IsSubmarineBeached())
			{
				// The first beached tick sets a deadline 5 seconds ahead. Later beached ticks keep
				// that deadline, and any tick afloat clears it.
				ExitOnLowWater = ExitOnLowWater == 0 ? Time.FutureFromSeconds(5) : ExitOnLowWater;
				if (Time.Current > ExitOnLowWater)
				{
					Vehicle.IsUndriveable = true;
					Vehicle.IsSearchLightOn = false;
					MarkOccupantAsNoLongerNeeded(Pilot);
					Pilot.Task.ClearAll();
					Pilot.Task.LeaveVehicle(LeaveVehicleFlags.LeaveDoorOpen | LeaveVehicleFlags.DontWaitForVehicleToStop);
					IsExitingOnLowWater = true;
					return;
				}
			}
			else
			{
				ExitOnLowWater = 0;
			}

			// A new target is picked only when the current one is not healthy. When this spawn was
			// not dispatched for the player, a random living enemy of the incident is tried, and
			// Me.Ped is the fallback.
			if (!CurrentTarget.IsHealthy())
			{
				Ped target = null;
				if (!Spawned.DispatchedForPlayer)
				{
					if (Spawned.Incident.EnemiesAlive.Any())
						target = Spawned.Incident.EnemiesAlive.RandomElement();
				}

				CurrentTarget = target.IsHealthy() ? target : Me.Ped;
			}

			var vTargetPosition = CurrentTarget.Position;
			// Line of sight needs all of the following: the sub is not fleeing; for Me.Ped, either
			// it is already attacking or the player can be seen from the pilot's position; the
			// target is inside the pilot's perception area; and the view is clear.
			var bHasLos =
				(Task != VehicleTask.Flee) &&
				(
					CurrentTarget != Me.Ped ||
					Task == VehicleTask.Attack ||
					CanPlayerBeSeenFromPosition(Pilot.Position)
				) &&
				Pilot.IsTargetInPerceptionArea(CurrentTarget) &&
				Pilot.HasClearLineOfSightTo(CurrentTarget);
			// Frontal sightings count only for Me.Ped. While searching, a pilot marked as front in
			// combat against the target also counts as seeing it.
			var bIsSeeingPlayerFrontal = (bHasLos || (Task == VehicleTask.Search && Pilot.GetResetFlag(PedResetFlagToggles.InCombatMarkedAsFront) && Pilot.IsInCombatAgainst(CurrentTarget))) && CurrentTarget == Me.Ped;
			PlayerLastSeenTime = bIsSeeingPlayerFrontal ? Game.GameTime : PlayerLastSeenTime;
			PlayerLastSeenPosition = bIsSeeingPlayerFrontal ? vTargetPosition : PlayerLastSeenPosition;

			// During Attack, the player stays "visible" for 5000 ms after the last sighting. The
			// player also stays visible while within 10 units of the last seen spot, or 35 units
			// while repositioning.
			var bIsVisibleToPlayer = bIsSeeingPlayerFrontal || ((Task == VehicleTask.Attack) && ((Game.GameTime <= PlayerLastSeenTime + 5000) || (Me.Position.DistanceTo(PlayerLastSeenPosition) <= (Subtask == VehicleSubtask.Reposition ? 35f : 10f))));

			switch (true)
			{
				case true when !SpawnedIn && Pilot.GetConfigFlag(PedConfigFlagToggles.PreventAllMeleeTakedowns):
					Task = VehicleTask.Unalerted;
					break;
				case true when ShouldFleeFromCombat(CurrentTarget, vTargetPosition):
					if (Task != VehicleTask.Flee)
					{
						TaskFlee();
						Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Flee");
					}
					Task = VehicleTask.Flee;
					break;
				default:
					switch (true)
					{
						// Another target needs only to be usable. Me.Ped is attacked only when
						// wanted and either visible or spotted by police.
						case true when CurrentTarget.IsUsable() && (CurrentTarget != Me.Ped || (Me.IsWanted && (bIsVisibleToPlayer || Me.IsSpottedByPolice))):
							if (bIsSeeingPlayerFrontal)
								ShoutTargetLocation(Me.Ped);
							if (bIsVisibleToPlayer)
								WantedDisplay.ReportPoliceSpottedPlayer(ThisAiData.CooldownRate);

							if (Task != VehicleTask.Attack)
							{
								Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Attack");
							}
							TaskAttack(CurrentTarget, vTargetPosition, bHasLos);
							Task = VehicleTask.Attack;
							break;
						case true when Me.IsWanted:
							TaskSearch();
							break;
						case true when Task != VehicleTask.Unalerted:
							// This branch uses the flee movement to sail off but sets Unalerted,
							// so it runs only once until the sub is alerted again.
							TaskFlee(false);
							Task = VehicleTask.Unalerted;
							Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Wander");
							break;
					}
					break;
			}

			// Clearing the subtask outside Attack means the next attack always starts a fresh
			// chase or reposition.
			if (Task != VehicleTask.Attack)
				Subtask = VehicleSubtask.None;

			this.LineOfSightToTarget = bHasLos;
			ManageWeapons();
			ToggleWeapons(CurrentTarget, LineOfSightToTarget);
		}
	}

	public class ArmedSubAI : SubmarineAI
	{
		protected override bool Debug => base.Debug || DebugAI;
		protected override string Name => "ArmedSub";

		public static bool DebugAI { private get; set; }

		/// <summary>
		/// This AI handles any armed submarine.
		/// </summary>
		/// <param name="pilot"></param>
		/// <param name="vehicle"></param>
		/// <param name="data"></param>
		public ArmedSubAI(Ped pilot, Vehicle vehicle, VehicleAIInfo data, Spawned s = null) : base(pilot, vehicle, data, s) { }

		private void ShootWeapon()
		{
			// The sub fires only in phases 0 and 1, and only with line of sight, a selectable
			// primary weapon and a usable target.
			switch (Phase)
			{
				case 0:
				case 1:
					if (!(LineOfSightToTarget && CanSelectWeapon[0] && CurrentTarget.IsUsable())) return;

					Pilot.FireVehicleWeaponAt(CurrentTarget);
					break;
				default:
					break;
			}
		}

		protected override void ManageWeapons()
		{
			base.ManageWeapons();

			// Phases 0 and 1 select the primary setup. Other phases keep the base method's choice.
			switch (Phase) {
				case 0:
				case 1:
					SetWeapon(Loadout.PrimaryWeaponSetup, CanSelectWeapon[0]);
					break;
				default:
					break;
			}
		}

		public override void Update()
		{
			// Shooting comes after the base update so that it sees the target and line of sight
			// from that update.
			base.Update();
			ShootWeapon();
		}
	}
}
