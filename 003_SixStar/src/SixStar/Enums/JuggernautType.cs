/*
 * Two juggernaut variants; Light is the zero default.
 */
namespace SixStar.Enums {
	public enum JuggernautType {
		Light,
		Heavy
	}
}
