/*
 * Six optional weapon setups, first through sixth; a null entry means that slot holds no
 * WeaponAIInfo.
 */
namespace SixStar.Objects {
	public struct VehicleLoadoutInfo {
		public WeaponAIInfo? PrimaryWeaponSetup;
		public WeaponAIInfo? SecondaryWeaponSetup;
		public WeaponAIInfo? TertiaryWeaponSetup;
		public WeaponAIInfo? QuaternaryWeaponSetup;
		public WeaponAIInfo? QuinaryWeaponSetup;
		public WeaponAIInfo? SenaryWeaponSetup;
	}
}
