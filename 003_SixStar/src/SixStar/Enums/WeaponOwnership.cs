/*
 * Which of two gunners owns a weapon; WeaponAIInfo stores it as WeaponOwner.
 */
namespace SixStar.Enums {
	public enum WeaponOwnership {
		PrimaryGunner,
		SecondaryGunner
	}
}
