/*
 * Runs a fighter-jet pilot once per tick. Update first deals with a pilot who has bailed out, then
 * chooses between the unalerted, flee, attack and search modes, and ends by locking the radar
 * target and managing weapons. The Task field records the current mode, so missions are started
 * only when the mode changes. LazerAI and HydraAI change only the logged name and their own debug
 * switch.
 */
using System.Diagnostics.CodeAnalysis;
using GTA;
using GTA.Math;
using GTA.Native;
using SixStar.Enums;
using SixStar.Helpers;
using SixStar.Objects;
using static SixStar.Extensions;
using static SixStar.AI.Definitions.VehicleAI;

namespace SixStar.AI.Definitions
{
	public class JetAI : AircraftAI
	{
		protected override bool Debug => base.Debug || DebugAI;
		protected override string Name => "Jet";

		public static bool DebugAI { private get; set; }

		/// <summary>
		/// Set when the pilot ejects. While it is true, Update skips all normal AI until the
		/// parachute is open or the pilot is on the ground.
		/// </summary>
		protected bool HasJumpedOff = false;

		/// <summary>
		/// A jet AI that extends from vehicle AI
		/// </summary>
		/// <param name="pilot"></param>
		/// <param name="vehicle"></param>
		/// <param name="data"></param>
		public JetAI(Ped pilot, Vehicle vehicle, VehicleAIInfo data, Spawned s = null) : base(pilot, vehicle, data, s)
		{
			// Dispose is checked first so that no pilot attributes are set when the base
			// constructor rejected this vehicle.
			if (Dispose) return;

			Pilot.SetCombatAttribute(CombatAttributes.AllowDogFighting, true);
			Pilot.SetCombatAttribute(CombatAttributes.CanCruiseAndBlockInVehicle, false);
		}

		/// <summary>
		/// Controls and fires the AI's weapon
		/// </summary>
		protected override void ManageWeapons()
		{
			base.ManageWeapons();

			// Phases 0 and 1 select the primary setup and phases 4 and 5 the secondary one, each
			// gated by its CanSelectWeapon slot. Any other phase keeps whatever the base method
			// chose.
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

		protected override void TaskFlee(bool bForce = true)
		{
			base.TaskFlee();

			var iFlightHeight = ComputeFleeingFlightHeight(Vehicle.Position, 100);
			var fCruiseSpeed = ComputeFleeingCruiseSpeed(Vehicle, 40f);

			Vehicle.IsSirenActive = false;
			Pilot.BlockPermanentEvents = bForce;
            // The plane mission is restarted only if the vehicle is not already fleeing. This
            // matters because the wander branch of Update calls this method on every tick.
            if (Vehicle.GetActiveMissionType() != VehicleMissionType.Flee)
            {
				Pilot.Task.ClearAll();
                Pilot.Task.StartPlaneMission(Vehicle, Me.Ped, VehicleMissionType.Flee, fCruiseSpeed, 0, -1, iFlightHeight, -1f, true);
            }

		}

		protected override void TaskSearch()
		{
			// The guard means one search point is chosen on entering Search. Later ticks keep
			// flying to that point and do not pick a new one.
			if (Task != VehicleTask.Search)
			{
				var vSearchPoint = Helpers.Dispatch.FindSearchPointForPlane(Me.Position, SearchRadius, 30f, Task == VehicleTask.Attack);

				Vehicle.IsSirenActive = true;
				Pilot.BlockPermanentEvents = false;
				Pilot.Task.StartPlaneMission(Vehicle, vSearchPoint, VehicleMissionType.GoTo, 60f, 0f, -1, 30, -1f, true);
				Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Search");

				Task = VehicleTask.Search;
			}
		}

		/// <summary>
		/// Updates the vehicle's tasks
		/// </summary>
		public override void Update()
		{

			// A pilot who is no longer healthy clears the flag, so a dead parachutist does not
			// hold up the AI forever.
			HasJumpedOff = HasJumpedOff && Pilot.IsHealthy();

			if (HasJumpedOff)
			{
				if (Pilot.IsInVehicle()) return;

				switch (Pilot.ParachuteState)
				{
					// With no parachute state, the pilot is either still airborne, so this tick
					// waits, or has landed, so the code falls through and the flag is cleared.
					case ParachuteState.None:
						if (Pilot.IsInAir) return;
						break;
					case ParachuteState.FreeFalling:
						// Opening the chute here means the next tick sees Deploying or Gliding and
						// resumes normal updates.
						Pilot.ForceToOpenParachute();
						Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Pilot Parachuting");
						return;
					case ParachuteState.Deploying:
					case ParachuteState.Gliding:
						break;
					default:
						return;
				}

				HasJumpedOff = false;
			}

			if (!CanUpdate()) return;

			// The crew bails out only from an airborne vehicle that can no longer be driven, and
			// only when SpawnedIn is true.
			if (SpawnedIn && Vehicle.IsInAir && !Vehicle.IsDriveable())
			{
				MarkVehicleAsNoLongerNeeded(true);
				MarkOccupantAsNoLongerNeeded(Pilot);

				// The parachute is given before leaving the vehicle so the free-fall branch above
				// has a chute to force open.
				Pilot.Weapons.Give(WeaponHash.Parachute, 1, true, true);
				Pilot.SetParachuteTintIndex(6);

				Pilot.Task.ClearAll();
				Pilot.Task.LeaveVehicle(LeaveVehicleFlags.BailOut);
				Pilot.SetConfigFlag(PedConfigFlagToggles.WillJackAnyPlayer, false);
				Pilot.SetConfigFlag(PedConfigFlagToggles.CanBeAgitated, false);
				Task = VehicleTask.Unalerted;
				Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Pilot Eject");
				HasJumpedOff = true;
				return;
			}

			ManageCountermeasures();

			var pTarget = Pilot.CombatTarget;
			var bTargetUsable = pTarget.IsUsable();
			// An unusable combat target falls back to Me.Ped, and its position then comes from
			// Me.Position.
			pTarget = bTargetUsable ? pTarget : Me.Ped;
			var vTargetPosition = (bTargetUsable && pTarget != Me.Ped) ? pTarget.Position : Me.Position;

			switch (true)
			{
				case true when !SpawnedIn && Pilot.GetConfigFlag(PedConfigFlagToggles.PreventAllMeleeTakedowns):
					Task = VehicleTask.Unalerted;
					break;
				case true when ShouldFleeFromCombat(pTarget, vTargetPosition):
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
						// Attack starts no plane mission of its own. It only turns on the siren
						// and stops blocking events the first time it is entered.
						case true when (bTargetUsable && (pTarget != Me.Ped || Me.IsWanted)):
							if (Task != VehicleTask.Attack)
							{
								Vehicle.IsSirenActive = true;
								Pilot.BlockPermanentEvents = false;

								Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Attack");
							}
							Task = VehicleTask.Attack;

							break;
						case true when Me.IsWanted:
							TaskSearch();
							break;
						// A jet that was alerted but now has nothing to do flies off through
						// TaskFlee(false), which leaves permanent events unblocked. Because Task
						// stays Flee, this branch repeats on each tick, and the mission-type check
						// in TaskFlee stops the mission from restarting.
						case true when Task != VehicleTask.Unalerted:
							TaskFlee(false);
							Task = VehicleTask.Flee;
							Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Wander");
							break;
					}
					break;
			}

			// These three calls run on every tick that gets past CanUpdate and the ejection check,
			// whichever branch was taken.
			LockRadarTarget();
			ManageWeapons();
			ToggleWeapons();
		}
	}

	public class LazerAI : JetAI
	{
		protected override bool Debug => base.Debug || DebugAI;
		protected override string Name => "Lazer";

		public static bool DebugAI { private get; set; }

		/// <summary>
		/// A jet AI that extends from vehicle AI
		/// </summary>
		/// <param name="pilot"></param>
		/// <param name="vehicle"></param>
		/// <param name="data"></param>
		public LazerAI(Ped pilot, Vehicle vehicle, VehicleAIInfo data, Spawned s = null) : base(pilot, vehicle, data, s)
		{
		}
	}

	public class HydraAI : JetAI
	{
		protected override bool Debug => base.Debug || DebugAI;
		protected override string Name => "Hydra";

		public static bool DebugAI { private get; set; }

		/// <summary>
		/// A jet AI that extends from vehicle AI
		/// </summary>
		/// <param name="pilot"></param>
		/// <param name="vehicle"></param>
		/// <param name="data"></param>
		public HydraAI(Ped pilot, Vehicle vehicle, VehicleAIInfo data, Spawned s = null) : base(pilot, vehicle, data, s)
		{
		}
	}
}
