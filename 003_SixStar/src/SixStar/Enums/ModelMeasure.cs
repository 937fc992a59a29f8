/*
 * Picks width or length as the measured dimension; SpiceBlock uses it for vehicles and peds.
 */
namespace SixStar.Enums {
	public enum ModelMeasure {
		Width,
		Length
	}
}
