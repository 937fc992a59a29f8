/*
 * Drives a ground vehicle's pilot through a state machine that runs once per update. Update first
 * gives up if CanUpdate fails, or releases the vehicle when the pilot is out of it on land. It
 * then resolves a target, falling back to Me.Ped, and picks one state in priority order: flee,
 * attack, search, then wander. The Task field holds the current state so that orders go out only
 * on a change of state. Radar lock and weapon handling run after every update that gets past the
 * early exits.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using SixStar.Helpers;
using SixStar.Objects;
using System.Linq;

#pragma warning disable 1591 // Comments are cool
namespace SixStar.AI.Definitions
{
    public class GroundAI : VehicleAI
    {
        /// <summary>
        /// These are raw native values cast to enum types; only the code's use of them is described
        /// here.
        /// </summary>
        private const CombatAttributes PilotCombatAttribute = (CombatAttributes)52;
        private const CombatAttributes FleeWhilstInVehicle = (CombatAttributes)6;
        private const PedConfigFlagToggles UnalertFlag = (PedConfigFlagToggles)194;

        private const VehicleDrivingFlags FleeDrivingFlags = (VehicleDrivingFlags)35389493;
        private const VehicleDrivingFlags LkpSearchDrivingFlags = (VehicleDrivingFlags)835636;
        private const VehicleDrivingFlags AreaSearchDrivingFlags = (VehicleDrivingFlags)835621;
        private const VehicleDrivingFlags DirectionalSearchFlag = (VehicleDrivingFlags)512;
        private const VehicleDrivingFlags CruiseDrivingFlags = (VehicleDrivingFlags)786603;

        public static bool DebugAI { private get; set; } = false;
        protected override bool Debug => base.Debug || DebugAI;

        protected override string Name => "Ground";

        // Constructor wants precisely these arguments
        public GroundAI(Ped pilot, Vehicle vehicle, VehicleAIInfo data, Spawned s = null) : base(pilot, vehicle, data, s)
        {
        }

        // Customise your pilot attributes
        protected override void SetPilotAttributes()
        {
            // UnsetPilotAttributes clears this same attribute, so the two overrides must stay
            // paired.
            Pilot.SetCombatAttribute(PilotCombatAttribute, true);
        }

        // Override and set attributes that need to be reset anytime
        //  a AI ped is removed from combat with the prescribed method
        protected override void UnsetPilotAttributes()
        {
            Pilot.SetCombatAttribute(PilotCombatAttribute, false);
        }

        protected override void ManageWeapons()
        {
            base.ManageWeapons();
            // The base handling runs first and this switch then overrides it: phases 0 to 2 use
            // the primary setup and phase 3 uses the secondary one. Any other phase keeps whatever
            // the base chose.
            switch (Phase)
            {
                case 0:
                case 1:
                case 2:
                    SetWeapon(Loadout.PrimaryWeaponSetup, CanSelectWeapon[0]);
                    break;
                case 3:
                    SetWeapon(Loadout.SecondaryWeaponSetup, CanSelectWeapon[1]);
                    break;
            }
        }

        protected override void TaskFlee(bool bForce = true)
        {
            base.TaskFlee(true);
            Pilot.SetCombatAttribute(FleeWhilstInVehicle, true);

            Vehicle.IsSirenActive = false;
            Pilot.BlockPermanentEvents = false;
            // The flee mission runs from Me.Ped at speed 30 with no target-reached distance, after
            // the siren is turned off and event blocking is lifted.
            Pilot.Task.StartVehicleMission(Vehicle,
                                           Me.Ped,
                                           VehicleMissionType.Flee,
                                           30.0f,
                                           FleeDrivingFlags,
                                           0.0f,
                                           -1.0f,
                                           false);
        }

        protected override void TaskSearch()
        {
            // Check if Tasking is Needed
            if (Task != VehicleTask.Search || Pilot.TaskSequenceProgress != 0)
            {
                // Search the Last Known Position first, the wider area afterwards
                bool LKP = !(Task == VehicleTask.Search);

                // The first call, while Task is not yet Search, gives LKP true: speed 25, radius
                // 15 and the LKP flags. A later call, reached because sequence progress is no
                // longer 0, gives speed 20, radius 20 and the area flags.
                float speed = LKP ? 25f : 20f; // speed
                float radius = LKP ? 15f : 20f; // radius

                VehicleDrivingFlags aggro = LKP ? LkpSearchDrivingFlags : AreaSearchDrivingFlags;
                // The LKP flag is passed through, and the out flag reports whether the directional
                // bit should be added.
                Vector3 searchPoint = Dispatch.FindSearchPointForAutomobile(Me.Position,
                                                                            SearchRadius,
                                                                            out bool useDirectional,
                                                                            LKP); // Keep us in a reasonable area
                if (useDirectional)
                {
                    aggro |= DirectionalSearchFlag; // 512
                }

                // Drive to the search point, then cruise around
                TaskSequence sixStarSequence = new TaskSequence();
                sixStarSequence.AddTask.StartVehicleMission(Vehicle,
                                                            searchPoint,
                                                            VehicleMissionType.GoTo,
                                                            speed,
                                                            aggro,
                                                            radius,
                                                            -1.0f,
                                                            false);
                sixStarSequence.AddTask.CruiseWithVehicle(Vehicle, 0.0f,
                                                         CruiseDrivingFlags);
                // The sequence must be closed before the pilot can perform it. It is disposed once
                // it has been handed over.
                sixStarSequence.Close();

                Vehicle.IsSirenActive = true;
                Pilot.BlockPermanentEvents = false;
                Pilot.Task.PerformSequence(sixStarSequence);
                Pilot.SetCombatAttribute(FleeWhilstInVehicle, false);
                sixStarSequence.Dispose();

                string goal = LKP ? "LKP" : "Area"; // Toggles status message
                Log.Write(Debug, DebugLevel,
                          $"{Name} AI [{Vehicle.Handle}]: ",
                          "Search " + goal);
                // Setting Task here means the next search re-tasks only when the sequence progress
                // moves off 0.
                Task = VehicleTask.Search;
            }
        }

        // Main update logic
        public override void Update()
        {
            if (!CanUpdate())
            {
                return;
            }
            // A pilot who is out of the vehicle while it is in water does not trigger the release,
            // so the update carries on.
            if (!Pilot.IsInVehicle(Vehicle) && !Vehicle.IsInWater)
            {
                MarkVehicleAsNoLongerNeeded(false);
                Log.Write(Debug, DebugLevel,
                          $"{Name} AI [{Vehicle.Handle}]: ",
                          "Vehicle is beached!");
                return;
            }

            Ped entity = Pilot.CombatTarget;
            bool hasEntity = entity.IsUsable();
            entity = hasEntity ? entity : Me.Ped;
            // With no usable combat target, entity becomes Me.Ped, hasEntity is false and the
            // target position is Me.Position.
            Vector3 targetPosition = hasEntity && entity != Me.Ped ? entity.Position : Me.Position;

            // Forcing Unalerted here stops the final branch from resetting the default task. It
            // also makes the attack branch treat the next engagement as a new transition.
            if (!SpawnedIn && Pilot.GetConfigFlag(UnalertFlag))
            {
                Task = VehicleTask.Unalerted;
            }

            // See if we have to flee instead before anything
            if (ShouldFleeFromCombat(entity, targetPosition))
            {
                // TaskFlee runs only on entry into Flee, while the state is written on every
                // update.
                if (Task != VehicleTask.Flee)
                {
                    TaskFlee();
                    Log.Write(Debug, DebugLevel,
                             $"{Name} AI [{Vehicle.Handle}]: ",
                             "Flee");
                }
                Task = VehicleTask.Flee;
            }
            // Ped Target
            else if (hasEntity && (entity != Me.Ped || Me.IsWanted))
            {
                // If we didn't already, engage hostile pedestrian
                if (Task != VehicleTask.Attack)
                {
                    // The attack transition gives no driving order; it only sets the siren, event
                    // blocking and the flee attribute.
                    Vehicle.IsSirenActive = true;
                    Pilot.BlockPermanentEvents = false;

                    Pilot.SetCombatAttribute(FleeWhilstInVehicle, false);
                    Log.Write(Debug, DebugLevel,
                              $"{Name} AI [{Vehicle.Handle}]: ",
                              "Attack");
                }
                Task = VehicleTask.Attack;
            }
            // Player is wanted but not targeted, so search
            else if (Me.IsWanted)
            {
                // TaskSearch decides on its own whether a new sequence is needed, so calling it on
                // every update is expected.
                TaskSearch();
            }
            // No one to fight and not wanted
            else if (Task != VehicleTask.Unalerted)
            {
                // Restart the Default Task if necessary
                ResetDefaultTaskIfNecessary();

                // Dim the Sirens as we return to normal
                Vehicle.IsSirenActive = false;
                Pilot.SetCombatAttribute(FleeWhilstInVehicle, false);
                Task = VehicleTask.Unalerted;
                Log.Write(Debug, DebugLevel,
                          $"{Name} AI [{Vehicle.Handle}]: ",
                          "Wander");
            }

            // These run after any branch, but not after the early returns above.
            LockRadarTarget();
            ManageWeapons();
            ToggleWeapons(null, false);
        }
    }
}
