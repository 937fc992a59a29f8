// Stand-in for the script host's game-level API: models, the player, the world queries and the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA;

public struct Model : IEquatable<Model>, Native.INativeValue
{
	public Model(int hash) { Hash = hash; }
	public Model(uint hash) { Hash = unchecked((int)hash); }
	public Model(string name) { Hash = Sim.Joaat(name); }

	public int Hash { get; private set; }
	public ulong NativeValue { get => unchecked((uint)Hash); set => Hash = unchecked((int)value); }

	internal ModelInfo Info => Sim.GetModel(Hash);
	public bool IsValid => Info != null;
	public bool IsInCdImage => Info != null;
	public bool IsLoaded => Info != null;
	public bool IsVehicle => Info?.IsVehicle ?? false;
	public bool IsPed => Info?.IsPed ?? false;
	public bool IsProp => Info?.Kind == ThingKind.Prop;
	public bool IsHelicopter => Info?.IsHelicopter ?? false;
	public bool IsPlane => Info?.IsPlane ?? false;
	public bool IsBoat => Info?.IsBoat ?? false;
	public bool IsBike => Info?.IsBike ?? false;
	public bool IsCar => IsVehicle && !IsHelicopter && !IsPlane && !IsBoat && !IsBike;

	/// <summary>The plain world streams instantly: a model it knows is loaded at once.</summary>
	public bool Request(int timeout) => IsInCdImage;
	public void Request() { }
	public void MarkAsNoLongerNeeded() { }

	public static implicit operator Model(string name) => new Model(name);
	public static implicit operator Model(int hash) => new Model(hash);
	public static implicit operator Model(uint hash) => new Model(hash);
	public static implicit operator int(Model model) => model.Hash;

	public bool Equals(Model other) => Hash == other.Hash;
	public override bool Equals(object obj) => obj is Model m && Equals(m);
	public override int GetHashCode() => Hash;
	public static bool operator ==(Model a, Model b) => a.Hash == b.Hash;
	public static bool operator !=(Model a, Model b) => a.Hash != b.Hash;
	public override string ToString() => Info?.Name ?? $"0x{Hash:X8}";
}

public sealed class Player : Native.INativeValue
{
	public int Handle => 0;
	public ulong NativeValue { get => 0; set { } }
	public Ped Character => new Ped(Sim.PlayerPed);
	public int WantedLevel { get => Sim.WantedLevel; set => Sim.WantedLevel = value; }
	public bool IsPlaying => !Character.IsDead;
	public bool IsAlive => !Character.IsDead;
	public bool IsDead => Character.IsDead;
}

public static class Game
{
	public static Player Player { get; } = new Player();
	public static Ped PlayerPed => Player.Character;
	public static int GameTime => Sim.GameTime;
	public static float LastFrameTime => Sim.FrameTime / 1000f;
}

public static class World
{
	static IEnumerable<Thing> Near(ThingKind kind, Vector3 position, float radius, Model[] models) =>
		Sim.Things.Values.Where(t => t.Kind == kind && t.Position.DistanceTo(position) <= radius
			&& (models == null || models.Length == 0 || models.Any(m => m.Hash == t.ModelHash)))
			.OrderBy(t => t.Position.DistanceTo(position));

	public static Ped[] GetNearbyPeds(Vector3 position, float radius, params Model[] models) =>
		Near(ThingKind.Ped, position, radius, models).Select(t => new Ped(t.Handle)).ToArray();

	public static Vehicle[] GetNearbyVehicles(Vector3 position, float radius, params Model[] models) =>
		Near(ThingKind.Vehicle, position, radius, models).Select(t => new Vehicle(t.Handle)).ToArray();

	public static Vehicle GetClosestVehicle(Vector3 position, float radius, params Model[] models) =>
		GetNearbyVehicles(position, radius, models).FirstOrDefault();

	public static Ped GetClosestPed(Vector3 position, float radius, params Model[] models) =>
		GetNearbyPeds(position, radius, models).FirstOrDefault();

	public static Ped[] GetAllPeds(params Model[] models) =>
		Sim.Things.Values.Where(t => t.Kind == ThingKind.Ped && (models.Length == 0 || models.Any(m => m.Hash == t.ModelHash))).Select(t => new Ped(t.Handle)).ToArray();

	public static Vehicle[] GetAllVehicles(params Model[] models) =>
		Sim.Things.Values.Where(t => t.Kind == ThingKind.Vehicle && (models.Length == 0 || models.Any(m => m.Hash == t.ModelHash))).Select(t => new Vehicle(t.Handle)).ToArray();

	public static Vehicle CreateVehicle(Model model, Vector3 position, float heading = 0f) =>
		model.IsVehicle ? new Vehicle(Sim.Create(ThingKind.Vehicle, model.Hash, position, heading).Handle) : null;

	public static Ped CreatePed(Model model, Vector3 position, float heading = 0f) =>
		model.IsPed ? new Ped(Sim.Create(ThingKind.Ped, model.Hash, position, heading).Handle) : null;

	public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround) =>
		model.IsProp ? new Prop(Sim.Create(ThingKind.Prop, model.Hash, placeOnGround ? new Vector3(position.X, position.Y, Sim.GroundZ(position)) : position, 0).Handle) : null;

	public static Blip CreateBlip(Vector3 position) => new Blip(Sim.AddBlip(0, position));
	public static Blip CreateBlip(Vector3 position, float radius) => new Blip(Sim.AddBlip(0, position, radius));
}
