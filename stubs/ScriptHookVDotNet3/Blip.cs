// Stand-in for the script host's map blips: a handle into the plain world's blip list.
using GTA.Math;
using GTA.Native;

namespace GTA;

public sealed class Blip : PoolObject
{
	public Blip(int handle) : base(handle) { }

	BlipThing Data => Sim.Blips.TryGetValue(Handle, out var b) ? b : new BlipThing();

	public override bool Exists() => Sim.Blips.ContainsKey(Handle);
	public override void Delete() => Sim.RemoveBlip(Handle);

	public Vector3 Position { get => Data.Entity != 0 && Sim.Get(Data.Entity) != null ? Sim.Get(Data.Entity).Position : Data.Position; set => Data.Position = value; }
	public string Name { get => Data.Name; set => Data.Name = value; }
	public float Scale { get => Data.Scale; set => Data.Scale = value; }
	public int Alpha { get => Data.Alpha; set => Data.Alpha = value; }
	public bool IsFlashing { get => Data.Flashing; set => Data.Flashing = value; }
	public bool ShowHeadingIndicator { get => Data.ShowHeading; set => Data.ShowHeading = value; }
	public int Priority { get => Data.Priority; set => Data.Priority = value; }
	public Entity Entity => Entity.FromHandle(Data.Entity);
}
