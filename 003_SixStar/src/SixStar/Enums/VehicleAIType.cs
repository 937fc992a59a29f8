/*
 * Vehicle AI categories across ground, helicopter, jet, boat and submarine kinds; None is the zero
 * default.
 */
namespace SixStar.Enums {
	public enum VehicleAIType {
		None,
		Ground,
		Bike,
		Quadbike,
		Guncar,
		APC,
		Tank,
		Chopper,
		AttackChopper,
		Buzzard,
		Hunter,
		Valkyrie,
		Paratrooper,
		Jet,
		Hydra,
		Lazer,
		Boat,
		BoatArmed,
		Sub,
		SubArmed
	}
}
