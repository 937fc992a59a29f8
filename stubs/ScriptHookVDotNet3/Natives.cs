// Stand-in for the game's natives: each handler acts on the plain world in Sim.cs. Natives with no handler
// here return their type's default.
using GTA.Math;

namespace GTA.Native;

static class Natives
{
	static void On(Hash hash, System.Func<InputArgument[], object> handler) => Function.Handlers[hash] = handler;

	static Thing Thing(InputArgument a) => Sim.Get(a.Int);
	static Vector3 At(InputArgument[] a, int i) => new Vector3(a[i].Float, a[i + 1].Float, a[i + 2].Float);

	internal static void Register()
	{
		On(Hash.GET_ENTITY_HEADING, a => Thing(a[0])?.Heading ?? 0f);
		On(Hash.GET_NAME_OF_ZONE, a => Sim.ZoneName(At(a, 0)));
		On(Hash.GET_MAP_ZONE_AT_COORDS, a => Sim.MapArea(At(a, 0)) is var area && area != "None" ? (object)unchecked((uint)Sim.Joaat(area)) : 0u);

		On(Hash.GET_PED_DRAWABLE_VARIATION, a => Thing(a[0]) is var p && p != null && a[1].Int >= 0 && a[1].Int < 12 ? p.Components[a[1].Int, 0] : -1);
		On(Hash.GET_PED_TEXTURE_VARIATION, a => Thing(a[0]) is var p && p != null && a[1].Int >= 0 && a[1].Int < 12 ? p.Components[a[1].Int, 1] : -1);
		On(Hash.SET_PED_COMPONENT_VARIATION, a =>
		{
			var p = Thing(a[0]);
			int c = a[1].Int;
			if (p == null || c < 0 || c >= 12) return null;
			p.Components[c, 0] = a[2].Int;
			p.Components[c, 1] = a[3].Int;
			p.Components[c, 2] = a[4].Int;
			Sim.Print($"ped #{p.Handle} component {c} = {a[2].Int}/{a[3].Int}");
			return null;
		});
		On(Hash.GET_PED_PROP_INDEX, a => Thing(a[0]) is var p && p != null && a[1].Int >= 0 && a[1].Int < 14 ? p.Props[a[1].Int, 0] : -1);
		On(Hash.GET_PED_PROP_TEXTURE_INDEX, a => Thing(a[0]) is var p && p != null && a[1].Int >= 0 && a[1].Int < 14 ? p.Props[a[1].Int, 1] : -1);
		On(Hash.SET_PED_PROP_INDEX, a =>
		{
			var p = Thing(a[0]);
			int anchor = a[1].Int;
			if (p == null || anchor < 0 || anchor >= 14) return null;
			p.Props[anchor, 0] = a[2].Int;
			p.Props[anchor, 1] = a[3].Int;
			Sim.Print($"ped #{p.Handle} prop {anchor} = {a[2].Int}/{a[3].Int}");
			return null;
		});
		On(Hash.CLEAR_PED_PROP, a =>
		{
			var p = Thing(a[0]);
			if (p != null && a.Length > 1 && a[1].Int >= 0 && a[1].Int < 14) p.Props[a[1].Int, 0] = -1;
			return null;
		});
		On(Hash.CLEAR_ALL_PED_PROPS, a =>
		{
			var p = Thing(a[0]);
			if (p != null) for (var i = 0; i < 14; i++) p.Props[i, 0] = -1;
			return null;
		});
		On(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT_INDEX, a =>
		{
			var v = Thing(a[0]);
			if (v != null) v.PlateIndex = a[1].Int;
			return null;
		});
	}
}
