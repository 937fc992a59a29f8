// Stand-in for the script host's game-level API: models, the player and the wanted system, the world
// queries and spawning, and the game's clock. Everything reads or changes the plain world (Sim.cs): its
// ground is flat at Sim.GroundHeight, the sea lies west of Sim.WaterWestOfX at height 0, roads form the
// grid of PathFind.cs, and a safe or street position near a point is the nearest land point at ground
// height (on a road, for street positions).
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;
using GTA.Native;

namespace GTA;

public struct Model : IEquatable<Model>, INativeValue, IScriptStreamingResource
{
	public Model(int hash) { Hash = hash; }
	public Model(uint hash) { Hash = unchecked((int)hash); }
	public Model(string name) { Hash = Sim.Joaat(name); }
	public Model(VehicleHash hash) : this((uint)hash) { }
	public Model(WeaponHash hash) : this((uint)hash) { }

	public int Hash { get; private set; }
	public ulong NativeValue { get => unchecked((uint)Hash); set => Hash = unchecked((int)value); }

	internal ModelInfo Info => Sim.GetModel(Hash);
	public bool IsValid => Info != null;
	public bool IsInCdImage => Info != null;
	/// <summary>The plain world streams instantly: a model it knows is loaded at once. A request and a release
	/// are kept and printed with the other streamed resources (Streaming.cs).</summary>
	public bool IsLoaded => Info != null;
	public bool IsCollisionLoaded => Info != null;
	public bool IsVehicle => Info?.IsVehicle ?? false;
	public bool IsPed => Info?.IsPed ?? false;
	public bool IsProp => Info?.Kind == ThingKind.Prop;
	public bool IsHelicopter => Info?.IsHelicopter ?? false;
	public bool IsPlane => Info?.IsPlane ?? false;
	public bool IsBoat => Info?.IsBoat ?? false;
	public bool IsSubmarine => Info?.IsSubmarine ?? false;
	public bool IsBike => Info?.IsBike ?? false;
	public bool IsBicycle => IsVehicle && Info.Class == VehicleClass.Cycles;
	public bool IsMotorcycle => IsVehicle && Info.Class == VehicleClass.Motorcycles;
	public bool IsTank => Info?.IsTank ?? false;
	public bool IsBlimp => IsVehicle && Info.VehicleType == VehicleType.Blimp;
	public bool IsCar => IsVehicle && Info.VehicleType == VehicleType.Automobile;
	public bool IsTrain => IsVehicle && Info.VehicleType == VehicleType.Train;
	public bool IsEmergencyVehicle => IsVehicle && Info.Class == VehicleClass.Emergency;
	public bool IsLawEnforcementVehicle => IsEmergencyVehicle;
	public bool IsAnimalPed => IsPed && Info.IsAnimal;
	public bool IsHumanPed => IsPed && !Info.IsAnimal;

	/// <summary>The model's box around its origin: peds and props are small, vehicles sized by kind.</summary>
	public (Vector3 rearBottomLeft, Vector3 frontTopRight) Dimensions
	{
		get
		{
			var info = Info;
			if (info == null) return (Vector3.Zero, Vector3.Zero);
			if (!info.IsVehicle) return (new Vector3(-0.5f, -0.5f, -1f), new Vector3(0.5f, 0.5f, info.Height - 1f));
			var half = info.IsHelicopter || info.IsPlane || info.IsBoat || info.IsSubmarine ? new Vector3(3f, 7f, 1.5f) : info.IsBike ? new Vector3(0.5f, 1.1f, 0.6f) : new Vector3(1f, 2.5f, 0.8f);
			return (-half, half);
		}
	}
	public void GetDimensions(out Vector3 min, out Vector3 max) => (min, max) = Dimensions;

	public bool Request(int timeout)
	{
		Request();
		return IsInCdImage;
	}
	public void Request() { if (IsInCdImage) Streamed.Load("model", Info.Name); }
	public void RequestCollision() { }
	public void MarkAsNoLongerNeeded() { if (IsInCdImage) Streamed.Release("model", Info.Name); }

	public static implicit operator Model(string name) => new Model(name);
	public static implicit operator Model(int hash) => new Model(hash);
	public static implicit operator Model(uint hash) => new Model(hash);
	public static implicit operator Model(VehicleHash hash) => new Model(hash);
	public static implicit operator Model(WeaponHash hash) => new Model(hash);
	public static implicit operator int(Model model) => model.Hash;
	public static implicit operator VehicleHash(Model model) => (VehicleHash)unchecked((uint)model.Hash);

	public bool Equals(Model other) => Hash == other.Hash;
	public override bool Equals(object obj) => obj is Model m && Equals(m);
	public override int GetHashCode() => Hash;
	public static bool operator ==(Model a, Model b) => a.Hash == b.Hash;
	public static bool operator !=(Model a, Model b) => a.Hash != b.Hash;
	public override string ToString() => Info?.Name ?? $"0x{Hash:X8}";
}

public sealed class Player : INativeValue
{
	public int Handle => 0;
	public ulong NativeValue { get => 0; set { } }
	public Ped Character => new Ped(Sim.PlayerPed);
	public Wanted Wanted { get; } = new Wanted();
	public int WantedLevel { get => Sim.WantedLevel; set => Sim.SetWanted(value); }
	public Vector3 WantedCenterPosition { get => Sim.WantedCentre; set => Sim.WantedCentre = value; }
	public bool IsPlaying => !Character.IsDead;
	public bool IsAlive => !Character.IsDead;
	public bool IsDead => Character.IsDead;
	public Vehicle LastVehicle => Character.LastVehicle;
	public bool IgnoredByPolice { get; set; }
	public bool IgnoredByEveryone { get; set; }

	/// <summary>The player's blank block of memory (see GameMemory.cs).</summary>
	public IntPtr MemoryAddress
	{
		get
		{
			if (Sim.PlayerMemoryBlock == IntPtr.Zero) Sim.PlayerMemoryBlock = GameMemory.NewBlock();
			return Sim.PlayerMemoryBlock;
		}
	}
}

/// <summary>The player's wanted state in the plain world: the level, a level set but not yet applied, the
/// grayed-out stars of a search, and where and when the police last saw the player.</summary>
public sealed class Wanted
{
	public int WantedLevel => Sim.WantedLevel;
	public bool HasGrayedOutStars => Sim.WantedLevel > 0 && Sim.WantedGrayedOut;
	public Vector3 LastPositionSpottedByPolice => Sim.LastSpottedByPolice;
	public int TimeLastSpotted { get => Sim.TimeLastSpotted; set => Sim.TimeLastSpotted = value; }
	public bool DispatchesCopsForPlayer { get => Sim.DispatchesCops; set => Sim.DispatchesCops = value; }
	public bool EverybodyBackOff => false;
	public bool PoliceBackOff => false;

	public void SetWantedLevel(int newLevel, bool delayLawResponse) => Sim.PendingWantedLevel = System.Math.Max(0, System.Math.Min(newLevel, Sim.MaxWantedLevel));
	public void SetWantedLevelNoDrop(int newLevel, bool delayLawResponse)
	{
		if (newLevel > Sim.PendingWantedLevel) SetWantedLevel(newLevel, delayLawResponse);
	}
	public void ApplyWantedLevelChangeNow(bool delayLawResponse) => Sim.SetWanted(Sim.PendingWantedLevel);
	/// <summary>The police see the player where the player is now; the search is over.</summary>
	public void ReportPoliceSpottingPlayer()
	{
		Sim.LastSpottedByPolice = Game.PlayerPed.Position;
		Sim.TimeLastSpotted = Sim.GameTime;
		Sim.WantedGrayedOut = false;
	}
	public void ForceStartHiddenEvasion()
	{
		if (Sim.WantedLevel > 0 && !Sim.WantedGrayedOut) Sim.Print("wanted stars grayed out");
		Sim.WantedGrayedOut = true;
	}
	public void SetRadiusCenter(Vector3 pos) => Sim.WantedCentre = pos;
	public void SetPoliceIgnorePlayer(bool value) => Game.Player.IgnoredByPolice = value;
	public void SetEveryoneIgnorePlayer(bool value) => Game.Player.IgnoredByEveryone = value;
}

public static class Game
{
	public static Player Player { get; } = new Player();
	public static Ped PlayerPed => Player.Character;
	public static int GameTime => Sim.GameTime;
	public static float LastFrameTime => Sim.FrameTime / 1000f;
	public static int MaxWantedLevel { get => Sim.MaxWantedLevel; set => Sim.MaxWantedLevel = value; }
	/// <summary>The version of the game the plain world stands in for.</summary>
	public static Version FileVersion { get; } = new Version(1, 0, 3407, 0);
	public static bool IsCutsceneActive => false;
	public static bool IsPaused => false;
	public static bool IsMissionActive { get; set; }
	public static bool ShowsPoliceBlipsOnRadar { get; set; } = true;

	/// <summary>The plain world has no game code to search: every pattern is found in one blank block
	/// (see GameMemory.cs).</summary>
	public static IntPtr FindPattern(string pattern, IntPtr startAddress = default) => GameMemory.PatternAddress;
	public static IntPtr FindPattern(string pattern, string mask, IntPtr startAddress = default) => GameMemory.PatternAddress;
	public static int GenerateHash(string input) => Sim.Joaat(input ?? "");
}

public static class DispatchData
{
	/// <summary>The wanted score at which each level starts, as in the game's dispatch data.</summary>
	static readonly int[] Thresholds = { 0, 50, 180, 550, 1200, 3800 };
	static readonly float[] Radii = { 0f, 145f, 227.5f, 340f, 510f, 850f };

	public static int GetWantedLevelThreshold(int wantedLevel) => wantedLevel >= 0 && wantedLevel < Thresholds.Length ? Thresholds[wantedLevel] : 0;
	public static float GetWantedLevelRadius(int wantedLevel) => wantedLevel >= 0 && wantedLevel < Radii.Length ? Radii[wantedLevel] : 0f;
}

public static class Water
{
	/// <summary>The sea has no waves: its height is 0 wherever there is water.</summary>
	public static bool GetWaterLevel(Vector3 position, out float height) => GetWaterLevelNoWaves(position, out height);
	public static bool GetWaterLevelNoWaves(Vector3 position, out float height)
	{
		height = 0f;
		return Sim.IsWater(position);
	}
}

public static class World
{
	static IEnumerable<Thing> Near(ThingKind kind, Vector3 position, float radius, Model[] models) =>
		Sim.Things.Values.Where(t => t.Kind == kind && t.Position.DistanceTo(position) <= radius
			&& (models == null || models.Length == 0 || models.Any(m => m.Hash == t.ModelHash)))
			.OrderBy(t => t.Position.DistanceTo(position));

	public static Ped[] GetNearbyPeds(Vector3 position, float radius, params Model[] models) =>
		Near(ThingKind.Ped, position, radius, models).Select(t => new Ped(t.Handle)).ToArray();

	/// <summary>The peds near a ped, not counting the ped.</summary>
	public static Ped[] GetNearbyPeds(Ped ped, float radius, params Model[] models) =>
		ped == null || !ped.Exists() ? new Ped[0] : GetNearbyPeds(ped.Position, radius, models).Where(p => p != ped).ToArray();

	public static Vehicle[] GetNearbyVehicles(Vector3 position, float radius, params Model[] models) =>
		Near(ThingKind.Vehicle, position, radius, models).Select(t => new Vehicle(t.Handle)).ToArray();

	public static Prop[] GetNearbyProps(Vector3 position, float radius, params Model[] models) =>
		Near(ThingKind.Prop, position, radius, models).Select(t => new Prop(t.Handle)).ToArray();

	/// <summary>The plain world fires no rockets.</summary>
	public static ProjectileRocket[] GetNearbyRocketProjectiles(Vector3 position, float radius) => new ProjectileRocket[0];

	public static Vehicle GetClosestVehicle(Vector3 position, float radius, params Model[] models) =>
		GetNearbyVehicles(position, radius, models).FirstOrDefault();

	public static Ped GetClosestPed(Vector3 position, float radius, params Model[] models) =>
		GetNearbyPeds(position, radius, models).FirstOrDefault();

	public static T GetClosest<T>(Vector3 position, params T[] spatials) where T : ISpatial =>
		spatials == null ? default : spatials.Where(s => s != null).OrderBy(s => s.Position.DistanceTo(position)).FirstOrDefault();

	public static Ped[] GetAllPeds(params Model[] models) =>
		Sim.Things.Values.Where(t => t.Kind == ThingKind.Ped && (models.Length == 0 || models.Any(m => m.Hash == t.ModelHash))).Select(t => new Ped(t.Handle)).ToArray();

	public static Vehicle[] GetAllVehicles(params Model[] models) =>
		Sim.Things.Values.Where(t => t.Kind == ThingKind.Vehicle && (models.Length == 0 || models.Any(m => m.Hash == t.ModelHash))).Select(t => new Vehicle(t.Handle)).ToArray();

	public static Prop[] GetAllProps(params Model[] models) =>
		Sim.Things.Values.Where(t => t.Kind == ThingKind.Prop && (models.Length == 0 || models.Any(m => m.Hash == t.ModelHash))).Select(t => new Prop(t.Handle)).ToArray();

	/// <summary>The sizes of the game's entity pools; the counts are the plain world's entities.</summary>
	public static int PedCapacity => 256;
	public static int VehicleCapacity => 300;
	public static int PropCapacity => 2300;
	public static int PedCount => Sim.Things.Values.Count(t => t.Kind == ThingKind.Ped);
	public static int VehicleCount => Sim.Things.Values.Count(t => t.Kind == ThingKind.Vehicle);
	public static int PropCount => Sim.Things.Values.Count(t => t.Kind == ThingKind.Prop);

	public static Vehicle CreateVehicle(Model model, Vector3 position, float heading = 0f) =>
		model.IsVehicle ? new Vehicle(Sim.Create(ThingKind.Vehicle, model.Hash, position, heading).Handle) : null;

	public static Ped CreatePed(Model model, Vector3 position, float heading = 0f) =>
		model.IsPed ? new Ped(Sim.Create(ThingKind.Ped, model.Hash, position, heading).Handle) : null;

	public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround) =>
		model.IsProp ? new Prop(Sim.Create(ThingKind.Prop, model.Hash, placeOnGround ? new Vector3(position.X, position.Y, Sim.GroundZ(position)) : position, 0).Handle) : null;

	public static Prop CreateProp(Model model, Vector3 position, Vector3 rotation, bool dynamic, bool placeOnGround)
	{
		var prop = CreateProp(model, position, dynamic, placeOnGround);
		if (prop != null) prop.Rotation = rotation;
		return prop;
	}

	public static Blip CreateBlip(Vector3 position) => new Blip(Sim.AddBlip(0, position));
	public static Blip CreateBlip(Vector3 position, float radius) => new Blip(Sim.AddBlip(0, position, radius));

	public static Weather Weather
	{
		get => Sim.Weather;
		set
		{
			if (Sim.Weather != value) Sim.Print($"weather {value}");
			Sim.Weather = value;
		}
	}

	/// <summary>The plain world has no screen to draw on.</summary>
	public static void DrawMarker(MarkerType type, Vector3 pos, Vector3 dir, Vector3 rot, Vector3 scale, System.Drawing.Color color, bool bobUpAndDown = false, bool faceCamera = false, bool rotateY = false, string textueDict = null, string textureName = null, bool drawOnEntity = false) { }

	public static RelationshipGroup AddRelationshipGroup(string name)
	{
		var group = new RelationshipGroup(Sim.Joaat(name));
		if (!Sim.RelationshipGroups.ContainsKey(group.Hash))
		{
			Sim.RelationshipGroups[group.Hash] = name;
			Sim.Print($"relationship group {name} added");
		}
		return group;
	}

	public static string GetZoneDisplayName(Vector3 position) => Sim.ZoneName(position);
	public static string GetZoneDisplayName(Vector2 position) => Sim.ZoneName(position);
	public static string GetZoneLocalizedName(Vector3 position) => Sim.ZoneName(position);
	public static string GetStreetName(Vector3 position) => "";

	public static bool GetGroundHeight(Vector3 position, out float height, GetGroundHeightMode mode = GetGroundHeightMode.Normal)
	{
		height = Sim.GroundZ(position);
		if (mode != GetGroundHeightMode.Normal && mode != GetGroundHeightMode.ConsiderFoliageAsGround && Sim.IsWater(position)) height = 0f;
		return true;
	}
	public static float GetGroundHeight(Vector3 position) => Sim.GroundZ(position);
	public static float GetGroundHeight(Vector2 position) => Sim.GroundZ(position);
	/// <summary>The plain world has no buildings: the highest point is the ground, or the sea.</summary>
	public static float GetApproxHeightForPoint(Vector2 position) => System.Math.Max(0f, Sim.GroundZ(position));
	public static float GetApproxHeightForArea(Vector2 minPosition, Vector2 maxPosition) => System.Math.Max(GetApproxHeightForPoint(minPosition), GetApproxHeightForPoint(maxPosition));
	public static float GetApproxFloorForPoint(Vector2 position) => Sim.GroundZ(position);

	/// <summary>The nearest point on land at ground height.</summary>
	public static Vector3 OnLand(Vector3 position)
	{
		var x = Sim.IsWater(position) ? Sim.WaterWestOfX + 1f : position.X;
		var p = new Vector3(x, position.Y, 0);
		p.Z = Sim.GroundZ(p);
		return p;
	}

	public static bool GetSafePositionForPed(Vector3 position, out Vector3 safePosition, GetSafePositionFlags flags = GetSafePositionFlags.Default)
	{
		safePosition = OnLand(position);
		return true;
	}
	public static Vector3 GetSafeCoordForPed(Vector3 position, bool sidewalk = true, int flags = 0) => OnLand(position);

	/// <summary>The road node nearest the point.</summary>
	public static Vector3 GetNextPositionOnStreet(Vector3 position, bool unoccupied = false) =>
		PathFind.GetClosestVehicleNode(position, RoadGrid.SearchLimit)?.Position ?? OnLand(position);
	public static Vector3 GetNextPositionOnStreet(Vector2 position, bool unoccupied = false) => GetNextPositionOnStreet((Vector3)position, unoccupied);
	public static Vector3 GetNextPositionOnSidewalk(Vector3 position) => GetNextPositionOnStreet(position) + new Vector3(4f, 4f, 0f);

	/// <summary>The side of the road nearest the node: a lane's width off the node, to one side.</summary>
	public static bool GetPositionOnRoadside(Vector3 position, Direction direction, out Vector3 output)
	{
		var node = PathFind.GetClosestVehicleNode(position, RoadGrid.SearchLimit);
		if (node == null)
		{
			output = Vector3.Zero;
			return false;
		}
		var side = direction == Direction.Backwards || direction == Direction.RandomLeftOrRight && Sim.Random.Next(2) == 0 ? -1f : 1f;
		output = node.Position + new Vector3(side * 5.4f, 0f, 0f);
		return true;
	}

	/// <summary>The plain world fires no bullets; the call is accepted and does nothing.</summary>
	public static void ShootSingleBulletIgnoreEntityNew(Vector3 sourcePosition, Vector3 targetPosition, int damage, WeaponAsset weaponAsset, Ped owner, bool isAudible, bool isInvisible, bool perfectAccuracy, float speed, Entity ignoreEntity, bool b10, bool b11, Entity targetEntity, bool b13, bool b14, bool b15) { }
}
