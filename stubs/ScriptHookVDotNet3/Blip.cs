// Stand-in for the script host's map blips: a handle into the plain world's blip list. The host prints
// a blip's sprite, colour, scale, name, alpha, flashing, heading indicator, priority, display, category
// and rotation as they change.
using System.Drawing;
using GTA.Math;
using GTA.Native;

namespace GTA;

public sealed class Blip : PoolObject
{
	public Blip(int handle) : base(handle) { }

	BlipThing Data => Sim.Blips.TryGetValue(Handle, out var b) ? b : new BlipThing();

	public static Blip Create(Vector3 position) => World.CreateBlip(position);
	public static Blip Create(Vector3 position, float radius) => World.CreateBlip(position, radius);

	public override bool Exists() => Sim.Blips.ContainsKey(Handle);
	public override void Delete() => Sim.RemoveBlip(Handle);

	/// <summary>Sets a property of the blip and prints it when it changes.</summary>
	void Change<T>(string what, T old, T value, System.Action<BlipThing> set)
	{
		if (!Exists()) return;
		set(Data);
		if (!Equals(old, value)) Sim.Print($"blip {Handle} {what} {value}");
	}

	public Vector3 Position { get => Data.Entity != 0 && Sim.Get(Data.Entity) != null ? Sim.Get(Data.Entity).Position : Data.Position; set => Data.Position = value; }
	public Entity Entity => Entity.FromHandle(Data.Entity);
	public string Name { get => Data.Name; set => Change("name", Data.Name, value ?? "", b => b.Name = value ?? ""); }
	public BlipSprite Sprite { get => (BlipSprite)Data.Sprite; set => Change("sprite", (BlipSprite)Data.Sprite, value, b => b.Sprite = (int)value); }
	public BlipColor Color { get => (BlipColor)Data.Color; set => Change("color", (BlipColor)Data.Color, value, b => b.Color = (int)value); }
	public float Scale { get => Data.Scale; set => Change("scale", Data.Scale, value, b => b.Scale = value); }
	public int Alpha { get => Data.Alpha; set => Change("alpha", Data.Alpha, value, b => b.Alpha = value); }
	public bool IsFlashing { get => Data.Flashing; set => Change("flashing", Data.Flashing, value, b => b.Flashing = value); }
	public bool ShowHeadingIndicator { get => Data.ShowHeading; set => ShowsHeadingIndicator = value; }
	public bool ShowsHeadingIndicator { get => Data.ShowHeading; set => Change("heading indicator", Data.ShowHeading, value, b => b.ShowHeading = value); }
	public int Priority { get => Data.Priority; set => Change("priority", Data.Priority, value, b => b.Priority = value); }
	public BlipDisplayType DisplayType { get => (BlipDisplayType)Data.Display; set => Change("display", (BlipDisplayType)Data.Display, value, b => b.Display = (int)value); }
	public BlipCategoryType CategoryType { get => (BlipCategoryType)Data.Category; set => Change("category", (BlipCategoryType)Data.Category, value, b => b.Category = (int)value); }
	public float RotationFloat { get => Data.Rotation; set => Change("rotation", Data.Rotation, value, b => b.Rotation = value); }
	public int Rotation { get => (int)Data.Rotation; set => RotationFloat = value; }
	public bool IsHiddenOnLegend { get => Data.HiddenOnLegend; set => Data.HiddenOnLegend = value; }
	public bool IsShortRange { get => Data.ShortRange; set => Data.ShortRange = value; }
	/// <summary>
	/// Setting IsFriendly does nothing in this stub and nothing can read it back, unlike the script
	/// host, which marks the blip as friendly in the game.
	/// </summary>
	public bool IsFriendly { set { } }
	/// <summary>
	/// In this stub the secondary colour lives only in this wrapper object, so another Blip for the
	/// same handle reads the default colour, unlike the script host, which sets it on the game's
	/// blip.
	/// </summary>
	public Color SecondaryColor { get; set; }

	public override bool Equals(object obj) => obj is Blip b && b.Handle == Handle;
	public override int GetHashCode() => Handle;
	public static bool operator ==(Blip left, Blip right) => left is null ? right is null : left.Equals(right);
	public static bool operator !=(Blip left, Blip right) => !(left == right);
}
