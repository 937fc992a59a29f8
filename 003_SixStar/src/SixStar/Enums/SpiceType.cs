/*
 * Category field of SpiceBlock; None is the zero default, and NewsCrew pairs with
 * SpiceBlock.NewsCrew.
 */
namespace SixStar.Enums {
	public enum SpiceType {
		None,
		Prop,
		Ped,
		Vehicle,
		NewsCrew
	}
}
