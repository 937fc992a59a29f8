// Stand-in for the script host's smaller types: relationship groups and decision makers, bones, damage
// records, weapons, ped groups, synchronized scenes, shape tests, string hashes, sounds and the camera.
// All act on the plain world (Sim.cs); the plain world has no skeletons, sounds or camera, so bones sit
// at their entity, sounds do nothing and the camera is at the player.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;
using GTA.Native;

namespace GTA;

public struct RelationshipGroup : INativeValue, IEquatable<RelationshipGroup>
{
	public RelationshipGroup(int hash) { Hash = hash; }
	public RelationshipGroup(uint hash) { Hash = unchecked((int)hash); }
	public RelationshipGroup(RelationshipGroupHash hash) : this((uint)hash) { }

	public int Hash { get; private set; }
	public ulong NativeValue { get => unchecked((uint)Hash); set => Hash = unchecked((int)value); }

	public Relationship GetRelationshipBetweenGroups(RelationshipGroup targetGroup) => Sim.GetRelationship(Hash, targetGroup.Hash);
	public void SetRelationshipBetweenGroups(RelationshipGroup targetGroup, Relationship relationship, bool bidirectionally = false)
	{
		Sim.SetRelationship(Hash, targetGroup.Hash, relationship);
		if (bidirectionally) Sim.SetRelationship(targetGroup.Hash, Hash, relationship);
	}
	public void ClearRelationshipBetweenGroups(RelationshipGroup targetGroup, Relationship relationship, bool bidirectionally = false)
	{
		Sim.Relationships.Remove((Hash, targetGroup.Hash));
		if (bidirectionally) Sim.Relationships.Remove((targetGroup.Hash, Hash));
	}
	public void Remove() => Sim.RelationshipGroups.Remove(Hash);

	public static implicit operator RelationshipGroup(RelationshipGroupHash source) => new RelationshipGroup(source);
	public static implicit operator RelationshipGroup(int source) => new RelationshipGroup(source);
	public static implicit operator RelationshipGroup(uint source) => new RelationshipGroup(source);
	public static implicit operator RelationshipGroup(string source) => new RelationshipGroup(Sim.Joaat(source));
	public static implicit operator InputArgument(RelationshipGroup value) => new InputArgument(unchecked((uint)value.Hash));

	public bool Equals(RelationshipGroup group) => Hash == group.Hash;
	public override bool Equals(object obj) => obj is RelationshipGroup g && Equals(g);
	public override int GetHashCode() => Hash;
	public static bool operator ==(RelationshipGroup left, RelationshipGroup right) => left.Hash == right.Hash;
	public static bool operator !=(RelationshipGroup left, RelationshipGroup right) => left.Hash != right.Hash;
	public override string ToString() => Sim.GroupName(Hash);
}

public enum DecisionMakerTypeHash : uint
{
	Player = 1862763509,
	Cop = 2761840924,
	Fireman = 4230784871,
	Medic = 2957130400,
	Swat = 2558032230,
	Default = 3839837909,
}

public struct DecisionMaker : INativeValue, IEquatable<DecisionMaker>
{
	public DecisionMaker(DecisionMakerTypeHash hash) { Hash = hash; }
	public DecisionMaker(int hash) { Hash = (DecisionMakerTypeHash)unchecked((uint)hash); }
	public DecisionMaker(uint hash) { Hash = (DecisionMakerTypeHash)hash; }

	public DecisionMakerTypeHash Hash { get; private set; }
	public ulong NativeValue { get => (uint)Hash; set => Hash = (DecisionMakerTypeHash)(uint)value; }

	public static implicit operator DecisionMaker(DecisionMakerTypeHash source) => new DecisionMaker(source);
	public static implicit operator DecisionMaker(int source) => new DecisionMaker(source);
	public static implicit operator DecisionMaker(uint source) => new DecisionMaker(source);
	public static implicit operator DecisionMaker(string source) => new DecisionMaker(Sim.Joaat(source));

	public bool Equals(DecisionMaker other) => Hash == other.Hash;
	public override bool Equals(object obj) => obj is DecisionMaker d && Equals(d);
	public override int GetHashCode() => (int)Hash;
}

/// <summary>A named bone of an entity; the plain world's entities have no skeleton, so a bone sits at the
/// entity itself.</summary>
public class EntityBone
{
	internal EntityBone(Entity owner, int index, string name)
	{
		Owner = owner;
		Index = index;
		Name = name;
	}

	public Entity Owner { get; }
	public int Index { get; }
	public string Name { get; }
	public bool IsValid => Owner != null && Owner.Exists() && Index >= 0;
	public Vector3 Position => Owner?.Position ?? Vector3.Zero;
	public Vector3 ForwardVector => Owner?.ForwardVector ?? Vector3.Zero;
	public Vector3 GetOffsetPosition(Vector3 offset) => Owner?.GetOffsetPosition(offset) ?? offset;

	public static implicit operator int(EntityBone bone) => bone?.Index ?? -1;
	public static implicit operator InputArgument(EntityBone bone) => new InputArgument(bone?.Index ?? -1);
}

public class EntityBoneCollection : IEnumerable<EntityBone>
{
	protected readonly Entity _owner;

	internal EntityBoneCollection(Entity owner) { _owner = owner; }

	/// <summary>Vehicles have their seat bones; any other named bone is not there.</summary>
	public EntityBone this[string boneName]
	{
		get
		{
			var index = Contains(boneName) ? Sim.Joaat(boneName) & 0x7FFF : -1;
			return new EntityBone(_owner, index, boneName);
		}
	}
	public EntityBone this[int boneIndex] => new EntityBone(_owner, boneIndex, "");
	public EntityBone Core => new EntityBone(_owner, 0, "root");
	/// <summary>
	/// Always 1 here, for the root bone that enumeration yields, where the real collection counts
	/// the bones of the entity's skeleton.
	/// </summary>
	public int Count => 1;

	public bool Contains(string boneName) =>
		_owner != null && _owner.Exists() && boneName != null && (_owner.Data.Kind == ThingKind.Vehicle && boneName.StartsWith("seat_") || boneName == "root");

	public IEnumerator<EntityBone> GetEnumerator() { yield return Core; }
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public struct EntityDamageRecord
{
	public Entity Victim { get; internal set; }
	public Entity Attacker { get; internal set; }
	public WeaponHash WeaponHash { get; internal set; }
	public int GameTime { get; internal set; }
}

/// <summary>The damage an entity took. The plain world does no damage of its own: an entity that was killed by
/// another has the one record of that kill, none otherwise.</summary>
public sealed class EntityDamageRecordCollection : IEnumerable<EntityDamageRecord>
{
	readonly Entity owner;

	internal EntityDamageRecordCollection(Entity owner) { this.owner = owner; }

	/// <summary>
	/// The one record leaves WeaponHash and GameTime at their defaults, while the game's damage
	/// records carry the weapon used and the time of the hit.
	/// </summary>
	public EntityDamageRecord[] GetAllDamageRecords() =>
		Sim.Get(owner.Handle) is var t && t != null && t.IsDead && t.Killer != 0 && Sim.Get(t.Killer) != null
			? new[] { new EntityDamageRecord { Victim = owner, Attacker = Entity.FromHandle(t.Killer) } }
			: new EntityDamageRecord[0];
	public IEnumerator<EntityDamageRecord> GetEnumerator() => ((IEnumerable<EntityDamageRecord>)GetAllDamageRecords()).GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Weapon
{
	readonly Ped owner;

	internal Weapon(Ped owner, WeaponHash hash)
	{
		this.owner = owner;
		Hash = hash;
	}

	public WeaponHash Hash { get; }
	public bool IsPresent => owner != null && owner.Exists() && (Hash == WeaponHash.Unarmed || owner.Data.Weapons.ContainsKey((uint)Hash));
	public int Ammo
	{
		get => IsPresent && owner.Data.Weapons.TryGetValue((uint)Hash, out var ammo) ? ammo : 0;
		set { if (IsPresent && Hash != WeaponHash.Unarmed) owner.Data.Weapons[(uint)Hash] = value; }
	}
	public Model Model => new Model(Hash);

	public static implicit operator WeaponHash(Weapon weapon) => weapon?.Hash ?? WeaponHash.Unarmed;
}

/// <summary>A ped's weapons: by hash with their ammo, and the one in hand.</summary>
public sealed class WeaponCollection : IEnumerable<Weapon>
{
	readonly Ped owner;

	internal WeaponCollection(Ped owner) { this.owner = owner; }

	public Weapon this[WeaponHash hash] => owner.Exists() && owner.Data.Weapons.ContainsKey((uint)hash) ? new Weapon(owner, hash) : null;
	public Weapon Current => owner.Exists() ? new Weapon(owner, (WeaponHash)owner.Data.CurrentWeapon) : null;
	public int Count => owner.Exists() ? owner.Data.Weapons.Count : 0;
	/// <summary>
	/// Takes the last key of the ped's Weapons dictionary rather than the weapon the game would
	/// rank as best.
	/// </summary>
	public Weapon BestWeapon => owner.Exists() && owner.Data.Weapons.Count > 0 ? new Weapon(owner, (WeaponHash)owner.Data.Weapons.Keys.Last()) : Current;

	public bool HasWeapon(WeaponHash weaponHash) => owner.Exists() && (weaponHash == WeaponHash.Unarmed || owner.Data.Weapons.ContainsKey((uint)weaponHash));

	public Weapon Give(WeaponHash weaponHash, int ammoCount, bool equipNow, bool isAmmoLoaded)
	{
		if (!owner.Exists()) return null;
		Sim.GiveWeapon(owner.Handle, (uint)weaponHash, ammoCount, equipNow);
		return new Weapon(owner, weaponHash);
	}

	public bool Select(WeaponHash weaponHash) => Select(weaponHash, true);
	/// <summary>
	/// The equipNow argument is ignored and the weapon becomes current at once, whereas the real
	/// method passes it on to the game.
	/// </summary>
	public bool Select(WeaponHash weaponHash, bool equipNow)
	{
		if (!HasWeapon(weaponHash)) return false;
		owner.Data.CurrentWeapon = (uint)weaponHash;
		return true;
	}
	public bool Select(Weapon weapon) => weapon != null && Select(weapon.Hash);

	public void Remove(WeaponHash weaponHash)
	{
		if (!owner.Exists()) return;
		owner.Data.Weapons.Remove((uint)weaponHash);
		if (owner.Data.CurrentWeapon == (uint)weaponHash) owner.Data.CurrentWeapon = (uint)WeaponHash.Unarmed;
	}
	public void Remove(Weapon weapon) { if (weapon != null) Remove(weapon.Hash); }
	public void RemoveAll()
	{
		if (!owner.Exists()) return;
		owner.Data.Weapons.Clear();
		owner.Data.CurrentWeapon = (uint)WeaponHash.Unarmed;
	}
	/// <summary>
	/// Nothing is dropped into the world: the current weapon is only taken from the ped, where the
	/// game makes the ped let go of it.
	/// </summary>
	public void Drop() => Remove(Current);

	public IEnumerator<Weapon> GetEnumerator() => (owner.Exists() ? owner.Data.Weapons.Keys.ToList() : new List<uint>()).Select(h => new Weapon(owner, (WeaponHash)h)).GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A group of peds: its members carry the group's handle.</summary>
public sealed class PedGroup : PoolObject, IEnumerable<Ped>, IDisposable
{
	static int nextGroup = 1;

	/// <summary>
	/// Hands out the next number of a counter instead of asking the game to create a group, so
	/// Exists holds for any nonzero handle.
	/// </summary>
	public PedGroup() : base(nextGroup++) { }
	public PedGroup(int handle) : base(handle) { }

	public override bool Exists() => Handle != 0;
	public override void Delete()
	{
		foreach (var t in Sim.Things.Values.Where(t => t.PedGroup == Handle)) t.PedGroup = 0;
	}
	public void Dispose() => Delete();

	public int MemberCount => Sim.Things.Values.Count(t => t.PedGroup == Handle && t.Handle != LeaderHandle);
	int LeaderHandle { get => Sim.GroupLeaders.TryGetValue(Handle, out var h) ? h : 0; set => Sim.GroupLeaders[Handle] = value; }
	public Ped Leader => Sim.Get(LeaderHandle) != null ? new Ped(LeaderHandle) : null;
	public bool HasLeader => Leader != null;

	public void Add(Ped ped, bool leader)
	{
		if (ped == null || !ped.Exists()) return;
		ped.Data.PedGroup = Handle;
		if (leader) LeaderHandle = ped.Handle;
	}
	public void Remove(Ped ped) { if (ped != null && ped.Exists() && ped.Data.PedGroup == Handle) ped.Data.PedGroup = 0; }
	public bool Contains(Ped ped) => ped != null && ped.Exists() && ped.Data.PedGroup == Handle;
	public List<Ped> ToList(bool includingLeader = true) =>
		Sim.Things.Values.Where(t => t.PedGroup == Handle && (includingLeader || t.Handle != LeaderHandle)).Select(t => new Ped(t.Handle)).ToList();
	public Ped[] ToArray(bool includingLeader = true) => ToList(includingLeader).ToArray();

	public IEnumerator<Ped> GetEnumerator() => ToList().GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	public override bool Equals(object obj) => obj is PedGroup g && g.Handle == Handle;
	public override int GetHashCode() => Handle;
	public static bool operator ==(PedGroup left, PedGroup right) => left is null ? right is null : left.Equals(right);
	public static bool operator !=(PedGroup left, PedGroup right) => !(left == right);
}

/// <summary>A synchronized scene: kept by the plain world until its phase runs out; peds and entities
/// that play in it record it as their task.</summary>
public sealed class FwSyncedScene : INativeValue, IEquatable<FwSyncedScene>
{
	static int nextHandle = 1;

	FwSyncedScene(Vector3 position, Vector3 orientation)
	{
		Handle = nextHandle++;
		Position = position;
		Orientation = orientation;
	}

	public int Handle { get; }
	public ulong NativeValue { get => (ulong)Handle; set { } }
	public Vector3 Position { get; private set; }
	public Vector3 Orientation { get; private set; }
	public bool HoldsLastFrame { get; set; }
	public bool IsLooped { get; set; }
	public float Phase { get; set; }
	public float Rate { get; set; } = 1f;
	public Entity AttachedTo { get; private set; }

	/// <summary>
	/// The rotation order is ignored and the orientation is stored as given, while the game uses it
	/// to read the Euler angles.
	/// </summary>
	public static FwSyncedScene Create(Vector3 position, Vector3 orientation, EulerRotationOrder rotOrder = EulerRotationOrder.YXZ) => new FwSyncedScene(position, orientation);

	public bool Exists() => IsLooped || HoldsLastFrame || Phase < 1f;
	public void AttachTo(Entity entity) => AttachedTo = entity;
	public void AttachTo(EntityBone bone) => AttachedTo = bone?.Owner;
	public void Detach() => AttachedTo = null;
	public void SetOrigin(Vector3 position, Vector3 orientation, EulerRotationOrder rotOrder = EulerRotationOrder.YXZ)
	{
		Position = position;
		Orientation = orientation;
	}

	public static implicit operator InputArgument(FwSyncedScene value) => new InputArgument(value?.Handle ?? 0);
	public bool Equals(FwSyncedScene scene) => scene != null && scene.Handle == Handle;
	public override bool Equals(object obj) => obj is FwSyncedScene s && Equals(s);
	public override int GetHashCode() => Handle;
}

public struct ShapeTestResult
{
	public bool DidHit { get; internal set; }
	public Vector3 HitPosition { get; internal set; }
	public Vector3 SurfaceNormal { get; internal set; }
	internal int HitEntity;

	public bool TryGetHitEntity(out Entity hitEntity)
	{
		hitEntity = Entity.FromHandle(HitEntity);
		return hitEntity != null;
	}
}

public struct ShapeTestHandle : IEquatable<ShapeTestHandle>, INativeValue
{
	readonly ShapeTestResult result;

	internal ShapeTestHandle(int handle, ShapeTestResult result)
	{
		Handle = handle;
		this.result = result;
	}

	public int Handle { get; }
	public ulong NativeValue { get => (ulong)Handle; set { } }
	public bool IsRequestFailed => Handle == 0;

	/// <summary>The plain world answers every test at once.</summary>
	public ShapeTestStatus GetResult(out ShapeTestResult result)
	{
		result = this.result;
		return Handle == 0 ? ShapeTestStatus.NonExistent : ShapeTestStatus.Ready;
	}
	public (ShapeTestStatus, ShapeTestResult) GetResult() => (GetResult(out var r), r);

	public bool Equals(ShapeTestHandle other) => Handle == other.Handle;
	public override bool Equals(object obj) => obj is ShapeTestHandle h && Equals(h);
	public override int GetHashCode() => Handle;
}

/// <summary>Shape tests against the plain world: the only thing to hit is the ground (the map), below
/// which a test segment may reach; the sea bottom counts as ground too.</summary>
public static class ShapeTest
{
	static int nextHandle = 1;

	/// <summary>
	/// All three starters ignore the excluded entity and the options and look only at the map flag,
	/// where the game skips the excluded entity and tests every flagged kind of object.
	/// </summary>
	public static ShapeTestHandle StartTestLOSProbe(Vector3 startPosition, Vector3 endPosition, IntersectFlags intersectFlags = IntersectFlags.Map, Entity excludeEntity = null, ShapeTestOptions options = ShapeTestOptions.Default) =>
		Test(startPosition, endPosition, 0f, intersectFlags);

	public static ShapeTestHandle StartExpensiveSyncTestLOSProbe(Vector3 startPosition, Vector3 endPosition, IntersectFlags intersectFlags = IntersectFlags.Map, Entity excludeEntity = null, ShapeTestOptions options = ShapeTestOptions.Default) =>
		Test(startPosition, endPosition, 0f, intersectFlags);

	public static ShapeTestHandle StartTestCapsule(Vector3 startPosition, Vector3 endPosition, float radius, IntersectFlags intersectFlags = IntersectFlags.Map, Entity excludeEntity = null, ShapeTestOptions options = ShapeTestOptions.IgnoreNoCollision) =>
		Test(startPosition, endPosition, radius, intersectFlags);

	static ShapeTestHandle Test(Vector3 start, Vector3 end, float radius, IntersectFlags flags)
	{
		var result = new ShapeTestResult();
		if ((flags & IntersectFlags.Map) != 0)
		{
			// The first point along the segment whose bottom (less the radius) reaches the ground.
			const int steps = 32;
			for (var i = 0; i <= steps; i++)
			{
				var p = Vector3.Lerp(start, end, i / (float)steps);
				var ground = Sim.GroundZ(p);
				if (p.Z - radius <= ground)
				{
					result.DidHit = true;
					result.HitPosition = new Vector3(p.X, p.Y, ground);
					result.SurfaceNormal = Vector3.WorldUp;
					break;
				}
			}
		}
		return new ShapeTestHandle(nextHandle++, result);
	}
}

public static class StringHash
{
	/// <summary>
	/// The initValue argument is ignored here, whereas the real hash starts from it as its seed.
	/// </summary>
	public static uint AtStringHash(string input, uint initValue = 0) => unchecked((uint)Sim.Joaat(input ?? ""));
}

/// <summary>The plain world makes no sound.</summary>
public static class Audio
{
	public static void PlaySoundFromEntityAndForget(Entity entity, string soundName, string setName = null) { }
	public static void PlaySoundFrontendAndForget(string soundName, string setName, bool enableOnReplay = true) { }
}

/// <summary>The plain world has no camera; it is where the player is.</summary>
public static class GameplayCamera
{
	public static Vector3 Position => Game.PlayerPed.Position;
	public static Vector3 Rotation => new Vector3(0, 0, Game.PlayerPed.Heading);
	public static Vector3 Direction => Game.PlayerPed.ForwardVector;
}

public struct ParticleEffectAsset : IEquatable<ParticleEffectAsset>, IScriptStreamingResource
{
	public ParticleEffectAsset(string assetName) { AssetName = assetName; }

	public string AssetName { get; }
	public bool IsLoaded => Streamed.IsLoaded("ptfx", AssetName);
	public void Request() => Streamed.Load("ptfx", AssetName);
	/// <summary>
	/// Returns right after one load request, without the wait of up to timeout milliseconds that
	/// the real method does.
	/// </summary>
	public bool Request(int timeout) { Request(); return IsLoaded; }
	public void MarkAsNoLongerNeeded() => Streamed.Release("ptfx", AssetName);

	public bool Equals(ParticleEffectAsset other) => AssetName == other.AssetName;
	public override bool Equals(object obj) => obj is ParticleEffectAsset a && Equals(a);
	public override int GetHashCode() => AssetName?.GetHashCode() ?? 0;
	public override string ToString() => AssetName;
}
