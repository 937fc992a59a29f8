/*
 * Ground AI for a tank that, after the base weapon logic, picks among primary, secondary and
 * tertiary setups by phase.
 */
namespace SixStar.AI.Definitions
{
    public class TankAI : GroundAI
    {
        #region Properties

        public new static bool DebugAI { private get; set; }
        protected override bool Debug => base.Debug || DebugAI;
        protected override string Name => "Tank";

        #endregion
        #region Constructors

        public TankAI(GTA.Ped pilot, GTA.Vehicle vehicle, SixStar.Objects.VehicleAIInfo data, SixStar.Objects.Spawned s = null)
            : base(pilot, vehicle, data, s)
        {
        }

        #endregion
        #region Methods

        protected override void ManageWeapons()
        {
            base.ManageWeapons();

            // Phases 0 and 3 select primary and phases 12 and 15 secondary, each gated by its
            // CanSelectWeapon entry; other phases keep the base choice.
            switch (Phase)
            {
                // Secondary (continued reloading) -> primary (continued range)
                case 0: SetWeapon(Loadout.PrimaryWeaponSetup, CanSelectWeapon[0]); break;

                // Primary (continued reloading) -> primary (continued range)
                case 3: SetWeapon(Loadout.PrimaryWeaponSetup, CanSelectWeapon[0]); break;

                // Tertiary || Primary || Secondary
                case 6:
                    // Takes the first setup in the order tertiary, primary, secondary whose
                    // CanSelectWeapon entry is true; with only index 1 selectable, secondary is
                    // set, and with none selectable no setup is changed.
                    if (CanSelectWeapon[2]) SetWeapon(Loadout.TertiaryWeaponSetup, CanSelectWeapon[2]);
                    else if (CanSelectWeapon[0]) SetWeapon(Loadout.PrimaryWeaponSetup, CanSelectWeapon[0]);
                    else if (CanSelectWeapon[1]) SetWeapon(Loadout.SecondaryWeaponSetup, CanSelectWeapon[1]);
                    break;

                // Tertiary (continued reloading) || Primary || Secondary
                case 9:
                    // Same preference order as phase 6.
                    if (CanSelectWeapon[2]) SetWeapon(Loadout.TertiaryWeaponSetup, CanSelectWeapon[2]);
                    else if (CanSelectWeapon[0]) SetWeapon(Loadout.PrimaryWeaponSetup, CanSelectWeapon[0]);
                    else if (CanSelectWeapon[1]) SetWeapon(Loadout.SecondaryWeaponSetup, CanSelectWeapon[1]);
                    break;

                // Tertiary -> secondary (continued reloading)
                case 12: SetWeapon(Loadout.SecondaryWeaponSetup, CanSelectWeapon[1]); break;

                // Secondary (continued reloading)
                case 15: SetWeapon(Loadout.SecondaryWeaponSetup, CanSelectWeapon[1]); break;
            }
        }

        #endregion
    }
}
