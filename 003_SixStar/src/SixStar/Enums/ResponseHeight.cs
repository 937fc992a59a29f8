/*
 * Single-choice height category whose non-Regular names match ResponseType flags; Regular is the
 * zero default.
 */
namespace SixStar.Enums {
	public enum ResponseHeight {
		Regular,
		Air,
		High,
		Sub,
		Deep
	}
}
