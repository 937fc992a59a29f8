/*
 * Two helicopter AI types that change nothing in behaviour beyond a display name and a per-class
 * debug switch. Buzzard builds on the attack-chopper base and Valkyrie on the plain chopper base,
 * and both constructors pass every argument straight through.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using SixStar.Objects;

#pragma warning disable 1591 // Comments are cool
namespace SixStar.AI.Definitions
{
    /// <summary>
    /// Buzzard Attack Helicopter
    /// </summary>
    public class BuzzardAI : AttackChopperAI
    {
        public static bool DebugAI { private get; set; } = false;
        /// <summary>
        /// Debug logging is on when either the base setting or this class's static switch is set;
        /// the switch is shared by every Buzzard instance and can only be read from inside.
        /// </summary>
        protected override bool Debug => base.Debug || DebugAI;

        protected override string Name => "Buzzard";

        public BuzzardAI(Ped pilot, Vehicle vehicle, VehicleAIInfo data, Spawned s = null) : base(pilot, vehicle, data, s)
        {
        }
    }
    /// <summary>
    /// Valkyrie Gunship
    /// </summary>
    public class ValkyrieAI : ChopperAI
    {
        public static bool DebugAI { private get; set; } = false;
        protected override bool Debug => base.Debug || DebugAI;

        protected override string Name => "Valkyrie";

        public ValkyrieAI(Ped pilot, Vehicle vehicle, VehicleAIInfo data, Spawned s = null) : base(pilot, vehicle, data, s)
        {
        }
    }
}
