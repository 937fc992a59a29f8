/*
 * Defines the enumerations for AI unit kinds, combat settings, heavy vehicle kinds, road node
 * kinds, relative sides and vehicle domains, nested in one class so they are referenced as
 * Enums.AIType and so on.
 */
namespace SixStarResponse
{
    public class Enums
    {
        /// <summary>
        /// Values are implicit, counting from 0 in declaration order, so None is 11 rather than 0,
        /// and an unassigned AIType field defaults to Hydra; reordering members changes every
        /// integer cast from them.
        /// </summary>
        public enum AIType
        {
            Hydra,
            Lazer, 
            Buzzard, 
            Valkyrie, 
            Tank, 
            Lewd, 
            Lewdad, 
            Sub, 
            Jet, 
            Chopper, 
            Ground, 
            None, 
            Guncar
        }
        /// <summary>
        /// Values are explicit and have gaps (4 is skipped, then 5, 20, 46, 52), so each member's
        /// number, not its position, identifies it, and editing one changes the integer callers
        /// cast from it.
        /// </summary>
        public enum CombatAttributes
        {
            BF_CanUseCover = 0,
            BF_CanUseVehicles = 1,
            BF_CanDoDrivebys = 2,
            BF_CanLeaveVehicle = 3,
            BF_CanFightArmedPedsWhenNotArmed = 5,
            BF_CanTauntInVehicle = 20,
            BF_AlwaysFight = 46,
            BF_IgnoreTrafficWhenDriving = 52,
        }
        public enum CombatMovement
        {
            CM_Stationary,
            CM_Defensive,
            CM_WillAdvance,
            CM_SuicideAdvance
        }
        public enum CombatRange
        {
            Near,
            Medium,
            Far
        }
        /// <summary>
        /// Any is 0, so an unset HeavyType defaults to Any.
        /// </summary>
        public enum HeavyType
        {
            Any,
            Plane,
            Chopper,
            Ground,
            Tank,
            Submarine,
            Boat,
            Amphibious,
            TankAmphibious,
            FlyingAutomobile
        }
        public enum Nodetype
        {
            AnyRoad,
            Road,
            Offroad,
            Water
        }
        public enum Side
        {
            Front,
            Right,
            Left,
            Behind,
            Above,
            Below
        }
        public enum VehicleType
        {
            Land,
            Air,
            Sea
        }
    }
}
