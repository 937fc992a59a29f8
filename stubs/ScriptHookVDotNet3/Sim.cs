// Stand-in for the game behind the script host: a plain in-memory world that the API stand-in reads and
// writes. Entities live here by handle; the wrappers in Entities.cs only carry the handle.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GTA.Math;

namespace GTA;

public enum ThingKind { Ped, Vehicle, Prop, Pickup }

/// <summary>One entity of the world, kept by handle.</summary>
public sealed class Thing
{
	public int Handle;
	public ThingKind Kind;
	public int ModelHash;
	public Vector3 Position;
	public float Heading;
	public Vector3 Velocity;
	public int Health = 200;
	public int MaxHealth = 200;
	public int Armor;
	public bool IsPersistent;
	public int Alpha = 255;
	public bool IsVisible = true;
	public bool IsMissionEntity;
	public int PopulationType;

	// vehicles
	public int Livery = -1;
	public int LockStatus;
	public int PlateIndex;
	public string PlateText = "";
	public int PrimaryColor, SecondaryColor;
	public bool SirenActive, EngineRunning, SearchLightOn, InteriorLightOn;
	public readonly SortedDictionary<int, int> Seats = new SortedDictionary<int, int>();

	// peds
	public int VehicleHandle;
	public int Seat = -2;
	public int LastVehicleHandle;
	public readonly int[,] Components = new int[12, 3];
	public readonly int[,] Props = new int[14, 2];
	public int RelationshipGroup;
	public readonly Dictionary<uint, int> Weapons = new Dictionary<uint, int>();
	public uint CurrentWeapon = 0xA2719263;
	public string Task = "";
	public int TaskTarget;
	public Vector3 TaskPosition;
	public uint TaskHash;
	public int TaskMission;
	public int SequenceProgress = -1;
	public readonly HashSet<int> ConfigFlags = new HashSet<int>();
	public readonly HashSet<int> ResetFlags = new HashSet<int>();
	public readonly Dictionary<int, bool> CombatAttributes = new Dictionary<int, bool>();
	public int PedGroup;
	public int Killer; // the entity that killed the ped; 0 when nobody is known

	// all entities
	public int Blip;
	public int AttachedTo;
	public Vector3 Rotation;
	/// <summary>Plain settings a part sets and reads back (flags, ranges, proofs ...), by property name.</summary>
	public readonly Dictionary<string, object> Settings = new Dictionary<string, object>();
	/// <summary>The entity's blank memory block (GameMemory.cs), made on first use.</summary>
	public IntPtr MemoryBlock;
	public readonly HashSet<int> OpenDoors = new HashSet<int>();

	public bool IsDead => Health <= 0;
	public ModelInfo Model => Sim.GetModel(ModelHash);

	public Thing()
	{
		for (var i = 0; i < 14; i++) Props[i, 0] = -1;
	}
}

/// <summary>What the world knows of a model: its kind, and for vehicles their class, seats and liveries.</summary>
public sealed class ModelInfo
{
	public string Name;
	public int Hash;
	public ThingKind Kind;
	public VehicleClass Class;
	public int Seats = 4;
	public int Liveries;
	public float Height = 1.5f;

	public bool IsVehicle => Kind == ThingKind.Vehicle;
	public bool IsPed => Kind == ThingKind.Ped;
	public bool IsHelicopter => VehicleType == VehicleType.Helicopter;
	public bool IsPlane => VehicleType == VehicleType.Plane;
	public bool IsBoat => VehicleType == VehicleType.Boat;
	public bool IsSubmarine => VehicleType == VehicleType.Submarine;
	public bool IsBike => IsVehicle && (Class == VehicleClass.Motorcycles || Class == VehicleClass.Cycles);
	public bool IsTank;
	public bool IsAnimal;
	public VehicleType? TypeOverride;

	/// <summary>The kind of vehicle, from its class unless the catalogue names it.</summary>
	public VehicleType VehicleType
	{
		get
		{
			if (!IsVehicle) return VehicleType.None;
			if (TypeOverride.HasValue) return TypeOverride.Value;
			switch (Class)
			{
				case VehicleClass.Helicopters: return VehicleType.Helicopter;
				case VehicleClass.Planes: return VehicleType.Plane;
				case VehicleClass.Boats: return VehicleType.Boat;
				case VehicleClass.Motorcycles: return VehicleType.Motorcycle;
				case VehicleClass.Cycles: return VehicleType.Bicycle;
				case VehicleClass.Trains: return VehicleType.Train;
				default: return VehicleType.Automobile;
			}
		}
	}
}

/// <summary>A named zone of the map: a box with the zone code and its broad map area.</summary>
public sealed class Zone
{
	public string Name;
	public string Area;
	public float MinX, MinY, MaxX, MaxY;
	public bool Contains(Vector3 p) => p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;
}

public sealed class BlipThing
{
	public int Handle;
	public int Entity;
	public Vector3 Position;
	public float Radius;
	public int Sprite = 1;
	public int Color;
	public float Scale = 1f;
	public string Name = "";
	public int Alpha = 255;
	public bool Flashing;
	public bool ShowHeading;
	public int Display = 2;
	public int Priority;
	public float Rotation;
	public int Category = 1;
	public bool HiddenOnLegend;
	public bool ShortRange;
}

/// <summary>The world: entities, the player, zones, water, the clock, and everything the game shows.</summary>
public static class Sim
{
	public static Random Random = new Random(1);
	public static readonly Dictionary<int, Thing> Things = new Dictionary<int, Thing>();
	public static readonly Dictionary<int, BlipThing> Blips = new Dictionary<int, BlipThing>();
	public static readonly Dictionary<int, ModelInfo> Models = new Dictionary<int, ModelInfo>();
	public static readonly List<Zone> Zones = new List<Zone>();
	public static readonly List<string> Notifications = new List<string>();
	public static readonly List<string> Subtitles = new List<string>();
	public static string DefaultZone = "DOWNT";
	public static string DefaultArea = "City";
	/// <summary>Water covers everything west of this X (the sea), at height 0.</summary>
	public static float WaterWestOfX = -3000f;
	public static float GroundHeight = 30f;
	public static int GameTime;
	public static int FrameTime = 100;
	public static int PlayerPed;
	public static int WantedLevel;
	public static int MaxWantedLevel = 5;
	public static Vector3 WantedCentre;
	/// <summary>A wanted level set but not yet applied (Wanted.SetWantedLevel, then ApplyWantedLevelChangeNow).</summary>
	public static int PendingWantedLevel;
	public static int FakeWantedLevel;
	/// <summary>Grayed-out stars: the police have lost sight of the player and search.</summary>
	public static bool WantedGrayedOut;
	public static Vector3 LastSpottedByPolice;
	public static int TimeLastSpotted;
	public static bool DispatchesCops = true;
	public static Weather Weather = Weather.ExtraSunny;
	/// <summary>The player's blank memory block (GameMemory.cs), made on first use.</summary>
	public static IntPtr PlayerMemoryBlock;
	/// <summary>Relationship group names by hash, and the relationships between groups.</summary>
	public static readonly Dictionary<int, string> RelationshipGroups = new Dictionary<int, string>();
	public static readonly Dictionary<(int, int), int> Relationships = new Dictionary<(int, int), int>();
	/// <summary>The leader of each ped group by the group's handle.</summary>
	public static readonly Dictionary<int, int> GroupLeaders = new Dictionary<int, int>();
	public static int NextHandle = 1;
	public static int NextBlip = 1;

	/// <summary>Everything the game shows or changes that the host prints.</summary>
	public static event Action<string> Printed;

	public static void Print(string line) => Printed?.Invoke(line);

	static Sim() => Reset();

	public static void Reset()
	{
		Things.Clear();
		Blips.Clear();
		Models.Clear();
		Zones.Clear();
		Notifications.Clear();
		Subtitles.Clear();
		GameTime = 0;
		WantedLevel = 0;
		PendingWantedLevel = 0;
		FakeWantedLevel = 0;
		WantedGrayedOut = false;
		LastSpottedByPolice = Vector3.Zero;
		TimeLastSpotted = 0;
		DispatchesCops = true;
		Weather = Weather.ExtraSunny;
		PlayerMemoryBlock = IntPtr.Zero;
		RelationshipGroups.Clear();
		Relationships.Clear();
		GroupLeaders.Clear();
		Streamed.Reset();
		NextHandle = 1;
		NextBlip = 1;
		foreach (var line in ModelCatalogue.Split('\n'))
		{
			var f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (f.Length >= 2) DefineModel(f[0], f[1], f.Skip(2).ToArray());
		}
		PlayerPed = Create(ThingKind.Ped, Joaat("player_zero"), new Vector3(0, 0, GroundHeight), 0).Handle;
		Things[PlayerPed].IsPersistent = true;
	}

	/// <summary>Models the plain world knows. A line is: name kind [class] [seats=N] [liveries=N] [height=N]
	/// [type=VehicleType] [tank] [animal].</summary>
	const string ModelCatalogue = @"
player_zero ped
s_m_y_cop_01 ped
s_f_y_cop_01 ped
s_m_y_sheriff_01 ped
s_f_y_sheriff_01 ped
s_m_y_hwaycop_01 ped
s_m_y_swat_01 ped
s_m_y_ranger_01 ped
s_m_y_marine_01 ped
s_m_y_marine_03 ped
s_m_y_blackops_01 ped
s_m_y_pilot_01 ped
s_m_m_pilot_02 ped
s_m_y_uscg_01 ped
s_m_m_paramedic_01 ped
s_m_y_fireman_01 ped
s_m_y_grip_01 ped
csb_reporter ped
a_c_shepherd ped animal
a_c_rottweiler ped animal
a_m_y_business_01 ped
g_m_y_ballasout_01 ped
police vehicle Emergency seats=4 liveries=0
police2 vehicle Emergency seats=4 liveries=0
police3 vehicle Emergency seats=4 liveries=0
police4 vehicle Emergency seats=4 liveries=0
policeold1 vehicle Emergency seats=4 liveries=0
policeold2 vehicle Emergency seats=4 liveries=0
policet vehicle Emergency seats=8 liveries=0
policeb vehicle Motorcycles seats=1 liveries=0
sheriff vehicle Emergency seats=4 liveries=0
sheriff2 vehicle Emergency seats=4 liveries=0
fbi vehicle Emergency seats=4 liveries=0
fbi2 vehicle Emergency seats=4 liveries=0
riot vehicle Emergency seats=8 liveries=0
riot2 vehicle Emergency seats=8 liveries=0
pranger vehicle Emergency seats=4 liveries=0
rumpo vehicle Vans seats=4 liveries=0
polmav vehicle Helicopters seats=4 liveries=2
annihilator vehicle Helicopters seats=8 liveries=0
buzzard vehicle Helicopters seats=4 liveries=0
buzzard2 vehicle Helicopters seats=4 liveries=0
valkyrie vehicle Helicopters seats=4 liveries=0
frogger vehicle Helicopters seats=4 liveries=0
maverick vehicle Helicopters seats=4 liveries=0
savage vehicle Helicopters seats=4 liveries=0
hunter vehicle Helicopters seats=2 liveries=0
akula vehicle Helicopters seats=4 liveries=0
lazer vehicle Planes seats=1 liveries=0
hydra vehicle Planes seats=1 liveries=0
titan vehicle Planes seats=12 liveries=0
cuban800 vehicle Planes seats=2 liveries=0
rhino vehicle Military seats=1 liveries=0 tank
khanjali vehicle Military seats=4 liveries=0 tank
apc vehicle Military seats=4 liveries=0
barracks vehicle Military seats=10 liveries=0
crusader vehicle Military seats=4 liveries=0
insurgent vehicle OffRoad seats=6 liveries=0
predator vehicle Boats seats=4 liveries=0
dinghy vehicle Boats seats=4 liveries=0
submersible vehicle Boats seats=1 liveries=0 type=Submarine
submersible2 vehicle Boats seats=1 liveries=0 type=Submarine
kosatka vehicle Boats seats=4 liveries=0 type=Submarine
adder vehicle Super seats=2 liveries=0
blista vehicle Compacts seats=4 liveries=0
asea vehicle Sedans seats=4 liveries=0
prop_roadcone01a prop
prop_roadcone02a prop
prop_barrier_work05 prop
prop_barrier_work06a prop
p_ld_stinger_s prop
prop_v_cam_01 prop
p_ing_microphonel_01 prop
w_pi_flaregun_shell prop
";

	public static ModelInfo DefineModel(string name, string kind, params string[] options)
	{
		var info = new ModelInfo { Name = name, Hash = Joaat(name), Kind = (ThingKind)Enum.Parse(typeof(ThingKind), kind, true) };
		foreach (var o in options)
		{
			var kv = o.Split('=');
			if (o == "tank") info.IsTank = true;
			else if (o == "animal") info.IsAnimal = true;
			else if (kv.Length == 1) info.Class = (VehicleClass)Enum.Parse(typeof(VehicleClass), o, true);
			else if (kv[0] == "type") info.TypeOverride = (VehicleType)Enum.Parse(typeof(VehicleType), kv[1], true);
			else if (kv[0] == "seats") info.Seats = int.Parse(kv[1]);
			else if (kv[0] == "liveries") info.Liveries = int.Parse(kv[1]);
			else if (kv[0] == "height") info.Height = float.Parse(kv[1], System.Globalization.CultureInfo.InvariantCulture);
		}
		Models[info.Hash] = info;
		return info;
	}

	/// <summary>
	/// Only models in ModelCatalogue or added by DefineModel are known; any other hash gives null,
	/// unlike the game, which knows every model it ships, so such an entity has no kind, class or
	/// seat count here and FreeSeat falls back to 4 seats.
	/// </summary>
	public static ModelInfo GetModel(int hash) => Models.TryGetValue(hash, out var m) ? m : null;

	/// <summary>The game's one-at-a-time hash of a lower-cased name (no name hashes to 0).</summary>
	public static int Joaat(string text)
	{
		uint hash = 0;
		foreach (var c in (text ?? "").ToLowerInvariant())
		{
			hash += c;
			hash += hash << 10;
			hash ^= hash >> 6;
		}
		hash += hash << 3;
		hash ^= hash >> 11;
		hash += hash << 15;
		return unchecked((int)hash);
	}

	public static Thing Get(int handle) => Things.TryGetValue(handle, out var t) ? t : null;

	public static Thing Create(ThingKind kind, int modelHash, Vector3 position, float heading)
	{
		var t = new Thing { Handle = NextHandle++, Kind = kind, ModelHash = modelHash, Position = position, Heading = heading };
		if (kind == ThingKind.Vehicle)
		{
			t.Health = t.MaxHealth = 1000;
			t.Livery = (t.Model?.Liveries ?? 0) > 0 ? 0 : -1;
		}
		Things[t.Handle] = t;
		if (PlayerPed != 0) Print($"created {Describe(t)}");
		return t;
	}

	public static void Delete(int handle)
	{
		var t = Get(handle);
		if (t == null || handle == PlayerPed) return;
		if (t.Kind == ThingKind.Vehicle)
			foreach (var p in t.Seats.Values.ToList()) LeaveVehicle(p);
		if (t.VehicleHandle != 0) LeaveVehicle(handle);
		foreach (var b in Blips.Values.Where(b => b.Entity == handle).ToList()) RemoveBlip(b.Handle);
		Things.Remove(handle);
		Print($"deleted {Describe(t)}");
	}

	public static void PutInVehicle(int ped, int vehicle, int seat)
	{
		var p = Get(ped);
		var v = Get(vehicle);
		if (p == null || v == null) return;
		if (p.VehicleHandle != 0) LeaveVehicle(ped);
		if (seat == -2) seat = FreeSeat(v);
		if (seat < -1 || v.Seats.ContainsKey(seat)) return;
		v.Seats[seat] = ped;
		p.VehicleHandle = vehicle;
		p.LastVehicleHandle = vehicle;
		p.Seat = seat;
		p.Position = v.Position;
	}

	public static int FreeSeat(Thing v)
	{
		var seats = v.Model?.Seats ?? 4;
		for (var s = -1; s < seats - 1; s++)
			if (!v.Seats.ContainsKey(s)) return s;
		return -3;
	}

	public static void LeaveVehicle(int ped)
	{
		var p = Get(ped);
		if (p == null || p.VehicleHandle == 0) return;
		var v = Get(p.VehicleHandle);
		if (v != null) v.Seats.Remove(p.Seat);
		p.VehicleHandle = 0;
		p.Seat = -2;
	}

	public static int AddBlip(int entity, Vector3 position, float radius = 0)
	{
		var b = new BlipThing { Handle = NextBlip++, Entity = entity, Position = position, Radius = radius };
		Blips[b.Handle] = b;
		var t = Get(entity);
		if (t != null) t.Blip = b.Handle;
		Print($"blip {b.Handle} added " + (t != null ? $"on {Describe(t)}" : $"at {position}"));
		return b.Handle;
	}

	public static void RemoveBlip(int handle)
	{
		if (!Blips.TryGetValue(handle, out var b)) return;
		Blips.Remove(handle);
		var t = Get(b.Entity);
		if (t != null && t.Blip == handle) t.Blip = 0;
		Print($"blip {handle} removed");
	}

	/// <summary>Records a ped's task and prints it when it changes; an empty task clears it.</summary>
	public static void SetTask(int handle, string task, int target, Vector3 position, ScriptTaskNameHash hash, VehicleMissionType mission = VehicleMissionType.None)
	{
		var t = Get(handle);
		if (t == null) return;
		var changed = t.Task != task || t.TaskTarget != target;
		t.Task = task;
		t.TaskTarget = target;
		t.TaskPosition = position;
		t.TaskHash = (uint)hash;
		t.TaskMission = (int)mission;
		if (changed) Print(task == "" ? $"ped #{handle} task cleared" : $"ped #{handle} task {task}" + (target != 0 ? $" #{target}" : $" at ({position.X:0.#}, {position.Y:0.#}, {position.Z:0.#})"));
	}

	/// <summary>What a ped is by its model.</summary>
	public static PedType PedTypeOf(ModelInfo model)
	{
		// The game takes a ped's type from the model's data; here it is matched from the name in
		// this order, so swat wins over cop and marine over cop, and a name that fits no pattern
		// is CivMale unless it starts with s_f_ or a_f_.
		var name = model?.Name ?? "";
		if (name == "player_zero") return PedType.Player0;
		if (model != null && model.IsAnimal) return PedType.Animal;
		if (name.Contains("swat")) return PedType.Swat;
		if (name.Contains("marine") || name.Contains("blackops")) return PedType.Army;
		if (name.Contains("cop") || name.Contains("sheriff") || name.Contains("ranger") || name.Contains("uscg")) return PedType.Cop;
		if (name.Contains("paramedic")) return PedType.Medic;
		if (name.Contains("fireman")) return PedType.Fire;
		return name.StartsWith("s_f_") || name.StartsWith("a_f_") ? PedType.CivFemale : PedType.CivMale;
	}

	/// <summary>The relationship a group has towards another; members of one group like each other.</summary>
	public static Relationship GetRelationship(int group, int target)
	{
		if (Relationships.TryGetValue((group, target), out var r)) return (Relationship)r;
		return group == target ? Relationship.Like : Relationship.Neutral;
	}

	public static void SetRelationship(int group, int target, Relationship relationship)
	{
		if (Relationships.TryGetValue((group, target), out var old) && old == (int)relationship) return;
		Relationships[(group, target)] = (int)relationship;
		Print($"relationship {GroupName(group)} -> {GroupName(target)}: {relationship}");
	}

	public static string GroupName(int hash) =>
		RelationshipGroups.TryGetValue(hash, out var name) ? name : Enum.IsDefined(typeof(RelationshipGroupHash), unchecked((uint)hash)) ? ((RelationshipGroupHash)unchecked((uint)hash)).ToString() : $"0x{hash:X8}";

	/// <summary>Gives a ped a weapon with ammo, or adds the ammo to one it has; equips it if asked.</summary>
	public static void GiveWeapon(int ped, uint weapon, int ammo, bool equip)
	{
		var t = Get(ped);
		if (t == null) return;
		var had = t.Weapons.TryGetValue(weapon, out var old);
		t.Weapons[weapon] = old + System.Math.Max(ammo, 0);
		if (equip) t.CurrentWeapon = weapon;
		if (!had) Print($"ped #{ped} given weapon {WeaponName(weapon)}");
	}

	public static string WeaponName(uint weapon) => Enum.IsDefined(typeof(WeaponHash), weapon) ? ((WeaponHash)weapon).ToString() : $"0x{weapon:X8}";

	/// <summary>Applies a wanted level and prints the change.</summary>
	public static void SetWanted(int level)
	{
		if (level < 0) level = 0;
		PendingWantedLevel = level;
		if (WantedLevel == level) return;
		if (WantedLevel == 0)
		{
			// A player who becomes wanted is seen where they are.
			LastSpottedByPolice = Get(PlayerPed)?.Position ?? Vector3.Zero;
			TimeLastSpotted = GameTime;
		}
		WantedLevel = level;
		if (level == 0) WantedGrayedOut = false;
		SetWantedScore(DispatchData.GetWantedLevelThreshold(System.Math.Min(level, 5)));
		Print($"wanted level {level}");
	}

	[DllImport("libdl.so.2")] static extern IntPtr dlopen(string file, int mode);
	[DllImport("libdl.so.2")] static extern IntPtr dlsym(IntPtr handle, string name);
	[DllImport("libdl.so.2")] static extern int dlclose(IntPtr handle);
	delegate void SetPlayerWantedScore(int score);

	/// <summary>The game keeps the player's wanted score with the level: a level applied brings its threshold, a
	/// cleared level none. The auxiliary plugin reads that score for the mod, so its stand-in keeps it: the score
	/// goes there when the mod has loaded the plugin from the game folder's scripts/.</summary>
	static void SetWantedScore(int score)
	{
		const int RTLD_NOW = 2, RTLD_NOLOAD = 4;
		var plugin = dlopen(System.IO.Path.GetFullPath("scripts/libRDE_Auxiliary.asi.so"), RTLD_NOW | RTLD_NOLOAD);
		if (plugin == IntPtr.Zero) return;
		Marshal.GetDelegateForFunctionPointer<SetPlayerWantedScore>(dlsym(plugin, "SetPlayerWantedScore"))(score);
		dlclose(plugin);
	}

	/// <summary>Moves the world on by one frame: vehicles and peds on foot go by their velocity; a combat task
	/// whose target is dead or gone ends.</summary>
	public static void Step(int frameMs)
	{
		var seconds = frameMs / 1000f;
		foreach (var t in Things.Values.Where(t => t.Task.StartsWith("Combat") && t.TaskTarget != 0 && (Get(t.TaskTarget)?.IsDead ?? true)).ToList())
			SetTask(t.Handle, "", 0, t.Position, 0);
		foreach (var t in Things.Values)
		{
			if (t.VehicleHandle != 0 || t.Velocity == Vector3.Zero || t.IsDead) continue;
			// Moves straight along the velocity, height included: nothing here holds a vehicle or
			// ped on the ground or pulls it down as the game's physics would, and nothing stops it
			// at another entity.
			t.Position += t.Velocity * seconds;
			// Occupants ride along.
			foreach (var occupant in t.Seats.Values)
				if (Things.TryGetValue(occupant, out var o)) o.Position = t.Position;
		}
	}

	public static void Notify(string text)
	{
		Notifications.Add(text);
		Print($"notification: {text}");
	}

	public static void Subtitle(string text)
	{
		Subtitles.Add(text);
		Print($"subtitle: {text}");
	}

	public static Zone ZoneAt(Vector3 p) => Zones.LastOrDefault(z => z.Contains(p));
	public static string ZoneName(Vector3 p) => ZoneAt(p)?.Name ?? DefaultZone;
	public static string MapArea(Vector3 p) => ZoneAt(p)?.Area ?? DefaultArea;
	public static bool IsWater(Vector3 p) => p.X < WaterWestOfX;
	/// <summary>
	/// The land is flat at GroundHeight everywhere east of WaterWestOfX and the sea floor a fixed
	/// 20 below sea level, where the game reads heights from its terrain.
	/// </summary>
	public static float GroundZ(Vector3 p) => IsWater(p) ? -20f : GroundHeight;

	public static string ModelName(int hash) => GetModel(hash)?.Name ?? $"0x{hash:X8}";

	public static string Describe(Thing t)
	{
		var text = $"{t.Kind.ToString().ToLowerInvariant()} #{t.Handle} {ModelName(t.ModelHash)} at ({t.Position.X:0.#}, {t.Position.Y:0.#}, {t.Position.Z:0.#}) heading {t.Heading:0.#}";
		if (t.Kind == ThingKind.Vehicle)
		{
			text += $" livery {t.Livery} lock {t.LockStatus} plate {t.PlateIndex}";
			if (t.Seats.Count > 0) text += " crew " + string.Join(",", t.Seats.Select(s => $"{s.Key}:#{s.Value}"));
		}
		if (t.Kind == ThingKind.Ped)
		{
			var comps = Enumerable.Range(0, 12).Where(i => t.Components[i, 0] != 0 || t.Components[i, 1] != 0).Select(i => $"c{i}={t.Components[i, 0]}/{t.Components[i, 1]}");
			var props = Enumerable.Range(0, 14).Where(i => t.Props[i, 0] >= 0).Select(i => $"p{i}={t.Props[i, 0]}/{t.Props[i, 1]}");
			var parts = comps.Concat(props).ToList();
			if (parts.Count > 0) text += " " + string.Join(" ", parts);
			if (t.VehicleHandle != 0) text += $" in #{t.VehicleHandle} seat {t.Seat}";
			if (t.Weapons.Count > 0) text += " weapons " + string.Join(",", t.Weapons.Keys.Select(WeaponName));
			if (t.Task != "") text += $" task {t.Task}" + (t.TaskTarget != 0 ? $" #{t.TaskTarget}" : "");
		}
		if (t.IsPersistent) text += " persistent";
		if (t.IsDead) text += " dead";
		return text;
	}

	/// <summary>One line per entity and blip, and the player's state.</summary>
	public static IEnumerable<string> DescribeWorld()
	{
		var player = Get(PlayerPed);
		yield return $"time {GameTime} player #{PlayerPed} at ({player.Position.X:0.#}, {player.Position.Y:0.#}, {player.Position.Z:0.#}) wanted {WantedLevel} zone {ZoneName(player.Position)} area {MapArea(player.Position)}";
		foreach (var t in Things.Values) yield return Describe(t);
		foreach (var b in Blips.Values)
			yield return $"blip {b.Handle} sprite {(BlipSprite)b.Sprite} color {(BlipColor)b.Color} scale {b.Scale} name '{b.Name}'" + (b.Flashing ? " flashing" : "")
				+ (b.Entity != 0 ? $" on #{b.Entity}" : $" at {b.Position}");
	}
}
