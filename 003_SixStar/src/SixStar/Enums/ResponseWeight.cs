/*
 * Single-choice weight category matching the Heavy and SuperHeavy flags; Regular is the zero
 * default.
 */
namespace SixStar.Enums {
	public enum ResponseWeight {
		Regular,
		Heavy,
		SuperHeavy
	}
}
