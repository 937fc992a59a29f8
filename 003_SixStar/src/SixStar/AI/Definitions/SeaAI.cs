/*
 * Runs boat pilots. Update does nothing while the boat is out of water; otherwise it picks flee,
 * attack, search or unalerted from the combat target and Me's wanted state. A search hands the
 * pilot a task sequence: go to a point, then cruise. ArmedBoatAI adds the mounted-gun combat
 * attributes and selects weapons by phase after the base update has run.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using SixStar.Enums;
using SixStar.Helpers;
using SixStar.Objects;
using static SixStar.Extensions;

namespace SixStar.AI.Definitions
{
	public class BoatAI : VehicleAI
	{
		protected override bool Debug => base.Debug || DebugAI;
		protected override string Name => "Boat";
		protected override bool AllowLeavingVehicle => true;

		public static bool DebugAI { private get; set; }

		/// <summary>
		/// These are boat mission flag sets passed to StartBoatMission: the two search modes in
		/// TaskSearch and the flee mode in TaskFlee.
		/// </summary>
		protected const BoatMissionFlags FastSearchBoatMode = (BoatMissionFlags)1103;
		protected const BoatMissionFlags SlowSearchBoatMode = (BoatMissionFlags)1031;
		protected const BoatMissionFlags FleeBoatMode = (BoatMissionFlags)1567;

		/// <summary>
		/// This AI handles any Boat.
		/// </summary>
		/// <param name="pilot"></param>
		/// <param name="vehicle"></param>
		/// <param name="data"></param>
		public BoatAI(Ped pilot, Vehicle vehicle, VehicleAIInfo data, Spawned s = null) : base(pilot, vehicle, data, s)
		{
			if (Dispose) return;

			Pilot.SetCombatAttribute(CombatAttributes.CanCruiseAndBlockInVehicle, false);

			// Every occupant, not just the pilot, gets drive-by attributes and can aim at either
			// side, so passengers can shoot from the boat.
			foreach (var ocupante in Vehicle.Occupants())
			{
				ocupante.SetCombatAttribute(CombatAttributes.CanDoDrivebys, true);
				ocupante.SetCombatAttribute(CombatAttributes.RestrictInVehicleAimingToCurrentSide, false);
			}
		}

		protected override bool ShouldFleeFromResponseType(ResponseType flags)
		{
			// Returning false means the response type never makes a boat flee.
			return false;
		}

		protected override void TaskFlee(bool bForce = true)
		{
			base.TaskFlee();

			Pilot.SetCombatAttribute(CombatAttributes.FleeWhilstInVehicle, true);
			Vehicle.IsSirenActive = false;
			Pilot.BlockPermanentEvents = false;
			// Unlike the jet, this starts the boat flee mission on every call. Update therefore
			// calls it only when the mode first changes to Flee.
			Pilot.Task.StartBoatMission(Vehicle, Me.Ped, VehicleMissionType.Flee, 40f, (VehicleDrivingFlags)35389493, 0f, FleeBoatMode);
		}

		protected override void TaskSearch()
		{
			// The method runs again either on first entering Search or when TaskSequenceProgress
			// is not 0. That means the pilot is no longer on the go-to step, so a new point is
			// picked.
			if (Task != VehicleTask.Search || Pilot.TaskSequenceProgress != 0)
			{
				// On first entry the search goes to the last known position: approach speed 40
				// instead of 30, the fast boat flags, and the log tag "LKP" instead of "Area".
				var bLastKnownPosition = Task != VehicleTask.Search;
				var fPointSpeed = bLastKnownPosition ? 40f : 30f;
				var fReachSpeed = bLastKnownPosition ? 15f : 20f;
				var iDrivingFlags1 = bLastKnownPosition ? (VehicleDrivingFlags)835636 : (VehicleDrivingFlags)835621;
				var iDrivingFlags2 = (VehicleDrivingFlags)786603;
				var iBoatFlags1 = bLastKnownPosition ? FastSearchBoatMode : SlowSearchBoatMode;
				var vSearchPoint = Helpers.Dispatch.FindSearchPointForBoat(Me.Position, SearchRadius, bLastKnownPosition, 5);

				// Vector3.Zero means the finder returned no point. The boat then cruises at speed
				// 0 and Task is set to Search, so a later tick tries again.
				if (vSearchPoint == Vector3.Zero)
				{
					// The cruise is restarted only on first entry or when the pilot is not already
					// wandering, so the wait is not reset on every tick.
					if (bLastKnownPosition || !Pilot.IsTaskActive(TaskType.CTaskCarDriveWander))
					{
						Vehicle.IsSirenActive = true;
						Pilot.BlockPermanentEvents = false;
						Pilot.Task.CruiseWithVehicle(Vehicle, 0f, iDrivingFlags2);
						Pilot.SetCombatAttribute(CombatAttributes.FleeWhilstInVehicle, false);
					}

					Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Wait for search position");
					Task = VehicleTask.Search;
					return;
				}

				// This is a two-step sequence: travel to the point, then cruise. The sequence is
				// disposed of once it has been handed to the pilot.
				TaskSequence tSearchSeq = new TaskSequence();
				tSearchSeq.AddTask.StartBoatMission(Vehicle, vSearchPoint, VehicleMissionType.GoTo, fPointSpeed, iDrivingFlags1, fReachSpeed, iBoatFlags1);
				tSearchSeq.AddTask.CruiseWithVehicle(Vehicle, 0f, iDrivingFlags2);
				tSearchSeq.Close();

				Vehicle.IsSirenActive = true;
				Pilot.BlockPermanentEvents = false;
				Pilot.Task.PerformSequence(tSearchSeq);
				Pilot.SetCombatAttribute(CombatAttributes.FleeWhilstInVehicle, false);
				tSearchSeq.Dispose();
				var sSearchType = bLastKnownPosition ? "LKP" : "Area";
				Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", $"Search {sSearchType}");

				Task = VehicleTask.Search;
			}
		}

		public override void Update()
		{
			if (!CanUpdate())
				return;

			if (!Vehicle.IsInWater) return;

			var pTarget = Pilot.CombatTarget;
			var bTargetUsable = pTarget.IsUsable();
			pTarget = !bTargetUsable ? Me.Ped : pTarget;
			var vTargetPosition = (!bTargetUsable || pTarget == Me.Ped) ? Me.Position : pTarget.Position;

			// This only sets Unalerted. The flee check below still runs and can override it.
			if (!SpawnedIn && Pilot.GetConfigFlag(PedConfigFlagToggles.PreventAllMeleeTakedowns))
				Task = VehicleTask.Unalerted;

			if (ShouldFleeFromCombat(pTarget, vTargetPosition))
			{
				if (Task != VehicleTask.Flee)
				{
					TaskFlee();
					Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Flee");
				}
				Task = VehicleTask.Flee;
			}
			else
			{
				switch (true)
				{
					case true when (bTargetUsable && (pTarget != Me.Ped || Me.IsWanted)):
						if (Task != VehicleTask.Attack)
						{
							Vehicle.IsSirenActive = true;
							Pilot.BlockPermanentEvents = false;
							Pilot.SetCombatAttribute(CombatAttributes.FleeWhilstInVehicle, false);
							Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Attack");
						}
						Task = VehicleTask.Attack;
						break;
					case true when Me.IsWanted:
						TaskSearch();
						break;
					case true when Task != VehicleTask.Unalerted:
						// Returning to Unalerted restores the default task and clears the
						// flee-in-vehicle attribute that TaskFlee set.
						ResetDefaultTaskIfNecessary();
						Vehicle.IsSirenActive = false;
						Pilot.SetCombatAttribute(CombatAttributes.FleeWhilstInVehicle, false);
						Task = VehicleTask.Unalerted;
						Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Wander");
						break;
				}
			}

			LockRadarTarget();
		}
	}

	public class ArmedBoatAI : BoatAI
	{
		protected override bool Debug => base.Debug || DebugAI;
		protected override string Name => "ArmedBoat";

		public static bool DebugAI { private get; set; }

		/// <summary>
		/// This value is passed in the constructor as the arrive-distance override for vehicle
		/// pursuit attacks.
		/// </summary>
		private const float fTargetArrivedDist = 25f;

		/// <summary>
		/// This AI handles any Armed Boat.
		/// </summary>
		/// <param name="pilot"></param>
		/// <param name="vehicle"></param>
		/// <param name="data"></param>
		public ArmedBoatAI(Ped pilot, Vehicle vehicle, VehicleAIInfo data, Spawned s = null) : base(pilot, vehicle, data, s)
		{
			if (Dispose) return;

			Vehicle.SetArriveDistanceOverrideForVehiclePersuitAttack(fTargetArrivedDist);
		}

		/// <summary>
		/// These two attributes are the mounted-gun pair. UnsetPilotAttributes clears the same two.
		/// </summary>
		protected override void SetPilotAttributes()
		{
			Pilot.SetCombatAttribute(CombatAttributes.UseVehicleAttack, true);
			Pilot.SetCombatAttribute(CombatAttributes.ForceCheckAttackAngleForMountedGuns, true);
		}

		protected override void UnsetPilotAttributes()
		{
			Pilot.SetCombatAttribute(CombatAttributes.UseVehicleAttack, false);
			Pilot.SetCombatAttribute(CombatAttributes.ForceCheckAttackAngleForMountedGuns, false);
		}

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
				default:
					return;
			}
		}

		public override void Update()
		{
			// Weapons are handled after the base update. They still run on ticks where the base
			// returned early, for example when the boat is out of water.
			base.Update();

			ManageWeapons();
			ToggleWeapons();
		}
	}
}
