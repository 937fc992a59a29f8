/*
 * Vehicle class filter with Any as the zero default, including mixed classes such as Amphibious
 * and SubCar.
 */
namespace SixStar.Enums {
	public enum VehicleClassType {
		Any,
		Plane,
		Chopper,
		Ground,
		Tank,
		Submarine,
		Boat,
		Amphibious,
		TankAmphibious,
		FlyingAutomobile,
		SubCar,
		ArmedSub,
		ArmedBoat,
		Heavy
	}
}
