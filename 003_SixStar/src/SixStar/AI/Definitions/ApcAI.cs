/*
 * Ground AI for an APC that, after the base weapon logic runs, switches weapon by phase: phase 0
 * selects the primary setup and phase 6 the secondary, each gated by its CanSelectWeapon entry.
 */
namespace SixStar.AI.Definitions
{
    public class ApcAI : GroundAI
    {
        #region Properties

        public new static bool DebugAI { private get; set; }
        protected override bool Debug => base.Debug || DebugAI;
        protected override string Name => "APC";

        #endregion
        #region Constructors

        public ApcAI(GTA.Ped pilot, GTA.Vehicle vehicle, SixStar.Objects.VehicleAIInfo data, SixStar.Objects.Spawned s = null)
            : base(pilot, vehicle, data, s)
        {
        }

        #endregion
        #region Methods

        protected override void ManageWeapons()
        {
            // The base runs first so these phase choices override it; other phases keep whatever
            // the base set.
            base.ManageWeapons();

            switch (Phase)
            {
                // Secondary (continued reloading) -> primary (continued range)
                case 0: SetWeapon(Loadout.PrimaryWeaponSetup, CanSelectWeapon[0]); break;

                // Primary -> secondary
                case 6: SetWeapon(Loadout.SecondaryWeaponSetup, CanSelectWeapon[1]); break;
            }
        }

        #endregion
    }
}
