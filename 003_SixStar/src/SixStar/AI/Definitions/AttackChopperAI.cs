/*
 * Chopper AI for armed helicopters fighting with vehicle weapons. Construction sets a fixed
 * decision maker and a 40-unit arrive distance for pursuit attacks. Each update runs the chopper
 * logic, then picks a weapon by phase, then calls ToggleWeapons.
 */
using GTA;
using GTA.Math;
using GTA.Native;

using System.Windows.Forms;

using SixStar.Enums;

namespace SixStar.AI.Definitions
{
    public class AttackChopperAI : ChopperAI
    {
        #region CONSTANTS

        // Used for forcing arrive distance in pursuit tasks for vehicle AI
        private const float fTargetArrivedDist = 40f;           // PURSUIT TASK

        #endregion
        #region Properties

        public new static bool DebugAI { private get; set; }
        protected override bool Debug => base.Debug || DebugAI;
        protected override string Name => "AttackChopper";

        #endregion
        #region Constructors

        public AttackChopperAI(Ped pilot, Vehicle vehicle, Objects.VehicleAIInfo data, Objects.Spawned s = null)
            : base(pilot, vehicle, data, s)
        {
            if (Dispose)
                return;

            // Runs only when disposal is not flagged, and replaces the decision maker the
            // ChopperAI constructor assigned just before.
            Pilot.DecisionMaker = unchecked((DecisionMakerTypeHash)(-1533126372));

            ExtraExtensions.SetArriveDistanceOverrideForVehiclePersuitAttack(Vehicle, fTargetArrivedDist);
        }

        #endregion

        #region Methods
        
        protected override void SetPilotAttributes()
        {
            // UnsetPilotAttributes clears exactly these two attributes.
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

            // Phases 0 and 1 select primary, 4 and 5 secondary; other phases keep the base choice.
            switch (Phase)
            {
                case 0:     // Primary (default)
                case 1: SetWeapon(Loadout.PrimaryWeaponSetup, CanSelectWeapon[0]); break;

                case 4:     // Secondary (default)
                case 5: SetWeapon(Loadout.SecondaryWeaponSetup, CanSelectWeapon[1]); break;
            }
        }

        public override void Update()
        {
            // The base Update can return early, but weapon selection and ToggleWeapons still run
            // on every call.
            base.Update();
            ManageWeapons();
            ToggleWeapons(null, false);
        }

        #endregion
    }
}
