/*
 * Attack chopper variant whose only change is a longer pursuit arrive distance of 70 instead of
 * 40.
 */
using GTA;
using GTA.Math;
using GTA.Native;

using System.Windows.Forms;

using SixStar.Enums;

namespace SixStar.AI.Definitions
{
    public class HunterAI : AttackChopperAI
    {
        #region CONSTANTS

        // Used for forcing arrive distance in pursuit tasks for vehicle AI
        private const float fTargetArrivedDist = 70f;           // PURSUIT TASK

        #endregion
        #region Properties

        public new static bool DebugAI { private get; set; }
        protected override bool Debug => base.Debug || DebugAI;
        protected override string Name => "Hunter";

        #endregion
        #region Constructors

        public HunterAI(Ped pilot, Vehicle vehicle, Objects.VehicleAIInfo data, Objects.Spawned s = null)
            : base(pilot, vehicle, data, s)
        {
            if (Dispose)
                return;

            // The base constructor has already applied 40; this call runs afterwards, so 70 is the
            // value left in effect unless disposal was flagged.
            ExtraExtensions.SetArriveDistanceOverrideForVehiclePersuitAttack(Vehicle, fTargetArrivedDist);
        }

        #endregion
    }
}
