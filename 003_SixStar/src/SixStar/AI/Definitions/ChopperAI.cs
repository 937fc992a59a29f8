using GTA;
using GTA.Math;
using GTA.Native;

using System.Windows.Forms;

using SixStar.Enums;

namespace SixStar.AI.Definitions
{
    /// <summary>
    /// Helicopter AI choosing between patrol, search, attack, flee and refuel from the player's
    /// wanted state each tick.
    /// </summary>
    public class ChopperAI : AircraftAI
    {
        #region Fields

        protected bool Refueling;
        protected bool HasJumpedOff;
        /// <summary>
        /// Fewer sets per countermeasure than the aircraft default of 5.
        /// </summary>
        protected override int FlareSetPerCountermeasure => 3;

        #endregion
        #region Properties

        public new static bool DebugAI { private get; set; }
        protected override bool Debug => base.Debug || DebugAI;
        protected override string Name => "Chopper";
        protected override int DefaultSearchRadius => 400;

        #endregion
        #region Constructors

        public ChopperAI(Ped pilot, Vehicle vehicle, Objects.VehicleAIInfo data, Objects.Spawned s = null)
            : base(pilot, vehicle, data, s)
        {
            if (Dispose)
                return;

            // Anxious about defensive area in flee (which gave wait task of -1, and blocked post tasks)
            Pilot.DecisionMaker = unchecked((DecisionMakerTypeHash)(-1736935066));

            // Anxious about pilot never disengaging (evade and flee)
            Pilot.SetCombatAttribute(CombatAttributes.CanCruiseAndBlockInVehicle, false);
        }

        #endregion

        #region Methods

        // Despite having flee mission
        protected override void TaskFlee(bool bForce = true)
        {
            // Base is always forced, whatever bForce is passed; bForce only controls
            // BlockPermanentEvents below.
            base.TaskFlee(true);

            var height = ComputeFleeingFlightHeight(Vehicle.Position, 50);
            var cruiseSpeed = ComputeFleeingCruiseSpeed(Vehicle, 40f);

            Vehicle.IsSirenActive = false;

            Pilot.BlockPermanentEvents = bForce;

            // The flee mission is restarted only if not already active, so repeated calls do not
            // reset the flight path.
            if (Vehicle.GetActiveMissionType() != VehicleMissionType.Flee)
            {
                Pilot.Task.ClearAll();
                Pilot.Task.StartHeliMission(Vehicle, Me.Ped, VehicleMissionType.Flee, cruiseSpeed, 0f, -1, height, -1f, -1f, 0U);
            }
        }

        protected override void TaskSearch()
        {
            // An active search sequence still on its first step is left running instead of being
            // reissued.
            if (Task == VehicleTask.Search && Pilot.TaskSequenceProgress == 0) return;

            // Switching into search targets the last known position; a repeated search picks a new
            // point in the area.
            bool Last = Task != VehicleTask.Search;
            var vSearch = Helpers.Dispatch.FindSearchPointForHelicopter(Me.Position, SearchRadius, Last);

            TaskSequence Sequence = new TaskSequence();
			// First step flies to the point at 25; second holds there at speed 0, both at height
			// 40.
			Sequence.AddTask.StartHeliMission(Vehicle, vSearch, VehicleMissionType.GoTo, 25f, -1f, -1, 40, -1f, -1f, 0U);
			Sequence.AddTask.StartHeliMission(Vehicle, vSearch, VehicleMissionType.GoTo, 0f, 0f, -1, 40, -1f, -1f, 0U);
			Sequence.Close();

            Vehicle.IsSirenActive = true;
            Pilot.BlockPermanentEvents = false;
            Pilot.Task.PerformSequence(Sequence);

            // The sequence is disposed once handed to the pilot.
            Sequence.Dispose();

            string sArea = Last ? "LKP" : "Area";
            Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Search " + sArea);
            Task = VehicleTask.Search;
        }

        public override void Update()
        {
            if (!CanUpdate()) return;
            ManageCountermeasures();

            Ped target = Pilot.CombatTarget;
            bool bTargetAvailable = target.IsUsable();
            // Without a usable combat target the player ped stands in, so later checks still see a
            // target.
            target = bTargetAvailable ? target : Me.Ped;

            var vTarget = bTargetAvailable && target != Me.Ped ? target.Position : Me.Position;

            // If the AI has never spotted the player yet, do not approach (only patrol)
            if (!SpawnedIn && Pilot.GetConfigFlag(PedConfigFlagToggles.DisableShockingEvents))
                Task = VehicleTask.Unalerted;

            // If AI is refueling, keep fleeing
            else if (Refueling)
                Task = VehicleTask.Flee;

            else if (ShouldFleeFromCombat(target, vTarget))
            {
                if (Task != VehicleTask.Flee)
                {
                    TaskFlee(true);
                    Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Flee");
                }
                Task = VehicleTask.Flee;
            }

            // Only attack if the target is not self (LKP search) OR target is self when the Pilot is wanterd
            else if (bTargetAvailable && (target != Me.Ped || Me.IsWanted))
            {
                if (Task != VehicleTask.Attack)
                {
                    Vehicle.IsSirenActive = true;
                    Pilot.BlockPermanentEvents = false;

                    Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Attack");
                }
                Task = VehicleTask.Attack;
            }

            else if (Me.IsWanted)
            {
                // The native wanted response ending the attack is treated as out of fuel;
                // Refueling then keeps it fleeing on every later tick.
                if (Task == VehicleTask.Attack && Pilot.IsTaskActive(TaskType.CTaskSwatWantedResponse))
                {
                    // Must set siren off manually, will continue to attack forever otherwise
                    Vehicle.IsSirenActive = false;
                    Refueling = true;
                    Task = VehicleTask.Flee;
                    Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Refuel");
                }
                else
                {
                    // Anxious about EnableBlips timer expiring and causing the AI to go back to patrolling
                    TaskSearch();
                }
            }

            // Anxious about shooting player in patrol without being spotted
            else if (Task != VehicleTask.Unalerted)
            {
                // Go back to default task when the Pilot is not wanted, and Task was once not default
                ResetDefaultTaskIfNecessary();

                Vehicle.IsSirenActive = false;
                Task = VehicleTask.Unalerted;
                Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Wander");
            }

            // Lock target on radar for all Task types
            LockRadarTarget();
        }
        #endregion
    }
}
