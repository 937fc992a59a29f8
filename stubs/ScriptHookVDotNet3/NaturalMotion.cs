// Stand-in for the script host's Euphoria ragdoll helpers (GTA.NaturalMotion). The parts import the
// namespace and call none of it; the plain world has no ragdolls.
namespace GTA.NaturalMotion;

public sealed class Euphoria
{
	internal Euphoria() { }
}
