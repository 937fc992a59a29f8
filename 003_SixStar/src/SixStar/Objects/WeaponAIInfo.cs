/*
 * Per-weapon AI settings: the vehicle weapon and its gunner, accuracy, rate, range, firing pattern
 * and targeting restrictions.
 */
namespace SixStar.Objects {
	using GTA;
	using SixStar.Enums;

	public struct WeaponAIInfo {
		public int WeaponIndex;
		public VehicleWeaponHash Weapon;
		public WeaponOwnership WeaponOwner;
		public int Accuracy;
		public float AirMultiplier;
		public int ShootRate;
		public float SeeingRange;
		public FiringPattern FiringPattern;
		public bool EnhancedFriendlyFireAvoidance;
		public bool DisallowShootOnFootTarget;
		public bool DisallowShootOnVehicleTarget;
		public int DisallowShootAtThisWantedLevelAndLower;
	}
}
