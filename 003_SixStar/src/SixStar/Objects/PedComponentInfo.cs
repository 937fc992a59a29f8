/*
 * Drawable and texture indices for a ped component, tagged with a Weather value.
 */
namespace SixStar.Objects {
	using GTA;

	public struct PedComponentInfo {
		public int Drawable;
		public int Texture;
		public Weather Weather;
	}
}
