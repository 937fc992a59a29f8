/*
 * Four axis choices pairing X or Y with forward or side; SpiceBlock uses it for vehicle and ped
 * heading.
 */
namespace SixStar.Enums {
	public enum ModelHeading {
		XForward,
		YForward,
		XSide,
		YSide
	}
}
