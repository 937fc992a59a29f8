/*
 * Combinable flags, each a distinct bit, so Heavy | Air is 5 and None is 0.
 */
namespace SixStar.Enums {
	using System;

	[Flags]
	public enum ResponseType {
		None = 0,
		Heavy = 1,
		SuperHeavy = 2,
		Air = 4,
		High = 8,
		Fast = 16,
		VeryFast = 32,
		Helicopter = 64,
		Plane = 128,
		Sub = 256,
		Deep = 512
	}
}
