/*
 * Single-choice speed category whose non-Regular names match ResponseType flags; Regular is the
 * zero default.
 */
namespace SixStar.Enums {
	public enum ResponseSpeed {
		Regular,
		Fast,
		VeryFast,
		Helicopter,
		Plane
	}
}
