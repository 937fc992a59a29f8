/*
 * Like PedComponentInfo, plus a RemoveIf pair of component type and integer that is null when
 * unset.
 */
namespace SixStar.Objects {
	using GTA;

	public struct PedPropInfo {
		public int Drawable;
		public int Texture;
		public Weather Weather;
		public (PedComponentType, int)? RemoveIf;
	}
}
