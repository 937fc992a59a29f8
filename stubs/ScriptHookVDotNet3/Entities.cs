// Stand-in for the script host's entity API: thin wrappers over a handle, reading and writing the plain
// world in Sim.cs. Settings the world has no use for beyond reading them back (proofs, ranges, flags)
// are kept per entity by name; MemoryAddress points at the entity's blank block (GameMemory.cs).
using System;
using System.Linq;
using GTA.Math;
using GTA.Native;

namespace GTA;

public enum VehicleClass
{
	Compacts, Sedans, SUVs, Coupes, Muscle, SportsClassics, Sports, Super, Motorcycles, OffRoad, Industrial, Utility,
	Vans, Cycles, Boats, Helicopters, Planes, Service, Emergency, Military, Commercial, Trains, OpenWheel
}

public enum VehicleSeat { None = -3, Any = -2, Driver = -1, Passenger = 0, LeftFront = -1, RightFront = 0, LeftRear = 1, RightRear = 2, ExtraSeat1 = 3, ExtraSeat2 = 4, ExtraSeat3 = 5, ExtraSeat4 = 6, ExtraSeat5 = 7, ExtraSeat6 = 8, ExtraSeat7 = 9, ExtraSeat8 = 10 }

public enum VehicleLockStatus { None, Unlocked, Locked, LockedForPlayer, StickPlayerInside, CanBeBrokenInto = 7, CanBeBrokenIntoPersist, CannotBeTriedToEnter = 10 }

public interface ISpatial
{
	Vector3 Position { get; set; }
	Vector3 Rotation { get; set; }
}

public abstract class PoolObject : INativeValue
{
	protected PoolObject(int handle) { Handle = handle; }

	public int Handle { get; protected set; }
	public ulong NativeValue { get => (ulong)Handle; set => Handle = unchecked((int)value); }

	public abstract bool Exists();
	public abstract void Delete();
}

public abstract class Entity : PoolObject, IEquatable<Entity>, ISpatial
{
	protected Entity(int handle) : base(handle) { }

	/// <summary>The entity in the world; for one that no longer exists, a blank dead one that keeps nothing,
	/// as the game's natives answer zeros for a handle that is gone.</summary>
	internal Thing Data => Sim.Get(Handle) ?? new Thing { Handle = Handle, Health = 0, MaxHealth = 0, IsVisible = false, Alpha = 0 };

	internal T Setting<T>(string name, T fallback) => Exists() && Data.Settings.TryGetValue(name, out var v) ? (T)v : fallback;
	internal void Set(string name, object value) { if (Exists()) Data.Settings[name] = value; }

	public static Entity FromHandle(int handle)
	{
		var t = Sim.Get(handle);
		if (t == null) return null;
		switch (t.Kind)
		{
			case ThingKind.Ped: return new Ped(handle);
			case ThingKind.Vehicle: return new Vehicle(handle);
			default: return new Prop(handle);
		}
	}

	public static bool IsNullOrNotExisting(Entity entity) => entity is null || !entity.Exists();

	public override bool Exists() => Sim.Get(Handle) != null;
	public override void Delete() => Sim.Delete(Handle);
	public void MarkAsNoLongerNeeded()
	{
		if (!Exists()) return;
		Data.IsPersistent = false;
		Data.IsMissionEntity = false;
		Data.PopulationType = (int)EntityPopulationType.RandomAmbient;
	}
	/// <summary>
	/// The grabFromOtherScript argument is ignored in this stub: no game scripts run, so there is
	/// no other owner to take the entity from.
	/// </summary>
	public void MarkAsMissionEntity(bool grabFromOtherScript = false)
	{
		if (!Exists()) return;
		Data.IsMissionEntity = true;
		Data.IsPersistent = true;
		Data.PopulationType = (int)EntityPopulationType.Mission;
	}

	/// <summary>The entity's blank block of memory (see GameMemory.cs); zero when it does not exist.</summary>
	public IntPtr MemoryAddress
	{
		get
		{
			var t = Sim.Get(Handle);
			if (t == null) return IntPtr.Zero;
			if (t.MemoryBlock == IntPtr.Zero) t.MemoryBlock = GameMemory.NewBlock();
			return t.MemoryBlock;
		}
	}

	public Model Model => new Model(Data.ModelHash);
	public EntityType EntityType => !Exists() ? EntityType.Invalid : Data.Kind == ThingKind.Ped ? EntityType.Ped : Data.Kind == ThingKind.Vehicle ? EntityType.Vehicle : EntityType.Prop;
	public EntityPopulationType PopulationType
	{
		get => Exists() ? (EntityPopulationType)Data.PopulationType : EntityPopulationType.Unknown;
		set
		{
			if (!Exists()) return;
			Data.PopulationType = (int)value;
			Data.IsPersistent = value == EntityPopulationType.Mission || value == EntityPopulationType.Permanent || value == EntityPopulationType.RandomPermanent;
		}
	}
	/// <summary>The game script that owns the entity; the plain world runs no game scripts.</summary>
	public string OwnerScriptName => Setting<string>(nameof(OwnerScriptName), null);

	public virtual Vector3 Position { get => Data.Position; set => Data.Position = value; }
	public Vector3 Rotation { get => Exists() ? new Vector3(Data.Rotation.X, Data.Rotation.Y, Data.Heading) : Vector3.Zero; set { Data.Rotation = value; Data.Heading = value.Z; } }
	public float Heading { get => Data.Heading; set => Data.Heading = value; }
	public Matrix Matrix
	{
		get
		{
			var f = ForwardVector;
			var r = RightVector;
			var u = UpVector;
			var p = Position;
			return new Matrix(new[] { r.X, r.Y, r.Z, 0f, f.X, f.Y, f.Z, 0f, u.X, u.Y, u.Z, 0f, p.X, p.Y, p.Z, 1f });
		}
	}
	public Vector3 Velocity { get => Data.Velocity; set => Data.Velocity = value; }
	public float Speed { get => Data.Velocity.Length(); set => Data.Velocity = ForwardVector * value; }
	public Vector3 ForwardVector
	{
		get
		{
			var r = Data.Heading * System.Math.PI / 180.0;
			return new Vector3((float)-System.Math.Sin(r), (float)System.Math.Cos(r), 0);
		}
	}
	/// <summary>
	/// Here the right vector lies flat and the up vector is always world up, so pitch and roll are
	/// ignored, unlike the script host, which takes all three from the entity's matrix.
	/// </summary>
	public Vector3 RightVector { get { var f = ForwardVector; return new Vector3(f.Y, -f.X, 0); } }
	public Vector3 UpVector => Vector3.WorldUp;
	public Vector3 GetOffsetPosition(Vector3 offset) => Position + RightVector * offset.X + ForwardVector * offset.Y + UpVector * offset.Z;
	public Vector3 GetPositionOffset(Vector3 worldCoords)
	{
		var d = worldCoords - Position;
		return new Vector3(Vector3.Dot(d, RightVector), Vector3.Dot(d, ForwardVector), d.Z);
	}
	public int Health { get => Data.Health; set => Data.Health = value; }
	/// <summary>
	/// The fraction is dropped when stored, so 99.7 reads back as 99, unlike the game, which keeps
	/// health as a float.
	/// </summary>
	public float HealthFloat { get => Data.Health; set => Data.Health = (int)value; }
	public virtual int MaxHealth { get => Data.MaxHealth; set => Data.MaxHealth = value; }
	public bool IsDead => !Exists() || Data.IsDead;
	public bool IsAlive => Exists() && !Data.IsDead;
	public bool IsPersistent { get => Data.IsPersistent; set => Data.IsPersistent = value; }
	public int Alpha { get => Data.Alpha; set => Data.Alpha = value; }
	public int Opacity { get => Data.Alpha; set => Data.Alpha = value; }
	public void ResetAlpha() => Data.Alpha = 255;
	public void ResetOpacity() => Data.Alpha = 255;
	public bool IsVisible { get => Data.IsVisible; set => Data.IsVisible = value; }
	/// <summary>The plain world has no camera: what is near the player is on screen.</summary>
	public bool IsOnScreen => Exists() && Data.IsVisible && Data.Alpha > 0 && Position.DistanceTo(Sim.Get(Sim.PlayerPed).Position) < 150f;
	public bool IsInWater => Exists() && Sim.IsWater(Position) && Position.Z < 1f;
	/// <summary>How much of the entity is under the water (height 0), from 0 to 1.</summary>
	public float SubmersionLevel
	{
		get
		{
			if (!Exists() || !Sim.IsWater(Position)) return 0f;
			var height = Data.Model?.Height ?? 1.5f;
			return System.Math.Max(0f, System.Math.Min(1f, -Position.Z / height + 0.5f));
		}
	}
	public float HeightAboveGround => Position.Z - Sim.GroundZ(Position);
	/// <summary>Above the ground by more than the entity's own height.</summary>
	public bool IsInAir => Exists() && HeightAboveGround > (Data.Model?.Height ?? 1.5f);
	/// <summary>
	/// Always false and fully upright in this stub, unlike the script host, which reads the
	/// entity's real orientation.
	/// </summary>
	public bool IsUpsideDown => false;
	public float UprightValue => 1f;
	public int LodDistance { get => Setting(nameof(LodDistance), 100); set => Set(nameof(LodDistance), value); }
	public bool IsInvincible { get => Setting(nameof(IsInvincible), false); set => Set(nameof(IsInvincible), value); }
	public bool IsFireProof { get => Setting(nameof(IsFireProof), false); set => Set(nameof(IsFireProof), value); }
	public bool IsMeleeProof { get => Setting(nameof(IsMeleeProof), false); set => Set(nameof(IsMeleeProof), value); }
	public bool IsBulletProof { get => Setting(nameof(IsBulletProof), false); set => Set(nameof(IsBulletProof), value); }
	public bool IsExplosionProof { get => Setting(nameof(IsExplosionProof), false); set => Set(nameof(IsExplosionProof), value); }
	public bool IsCollisionEnabled { get => Setting(nameof(IsCollisionEnabled), true); set => Set(nameof(IsCollisionEnabled), value); }
	public bool IsPositionFrozen { get => Setting(nameof(IsPositionFrozen), false); set => Set(nameof(IsPositionFrozen), value); }
	public Blip AttachedBlip => Exists() && Data.Blip != 0 ? new Blip(Data.Blip) : null;
	public Blip[] AttachedBlips => Exists() ? Sim.Blips.Values.Where(b => b.Entity == Handle).Select(b => new Blip(b.Handle)).ToArray() : new Blip[0];
	public Blip AddBlip() => new Blip(Sim.AddBlip(Handle, Position));
	public EntityBoneCollection Bones => new EntityBoneCollection(this);
	public EntityDamageRecordCollection DamageRecords => new EntityDamageRecordCollection(this);

	public Entity AttachedEntity => Exists() ? FromHandle(Data.AttachedTo) : null;
	public bool IsAttached() => Exists() && Sim.Get(Data.AttachedTo) != null;
	public bool IsAttachedTo(Entity entity) => IsAttached() && Data.AttachedTo == entity?.Handle;
	public bool IsAttachedToAnyVehicle() => IsAttached() && Sim.Get(Data.AttachedTo).Kind == ThingKind.Vehicle;
	/// <summary>
	/// The rotation is ignored, and the position is set once from the parent's offset and does not
	/// follow it when the parent moves, unlike the game's attachment.
	/// </summary>
	public void AttachTo(Entity entity, Vector3 position = default, Vector3 rotation = default)
	{
		if (!Exists() || entity == null || !entity.Exists()) return;
		Data.AttachedTo = entity.Handle;
		Data.Position = entity.GetOffsetPosition(position);
	}
	public void AttachTo(EntityBone entityBone, Vector3 position = default, Vector3 rotation = default) => AttachTo(entityBone?.Owner, position, rotation);
	public void Detach() { if (Exists()) Data.AttachedTo = 0; }

	/// <summary>The plain world has nothing that blocks the view.</summary>
	public bool HasClearLineOfSightTo(Entity target, IntersectFlags losFlags = IntersectFlags.LosToEntity) => Exists() && target != null && target.Exists();
	public bool HasClearLineOfSightToAdjustForCover(Entity target, IntersectFlags losFlags = IntersectFlags.LosToEntity) => HasClearLineOfSightTo(target, losFlags);
	public bool IsInRange(Vector3 position, float range) => Exists() && Position.DistanceTo(position) < range;
	/// <summary>
	/// Does nothing in this stub, unlike the script host, which turns off collision between the two
	/// entities.
	/// </summary>
	public void SetNoCollision(Entity entity, bool toggle) { }

	/// <summary>Animations are recorded as the entity's task; the plain world plays none.</summary>
	public bool PlayAnimation(CrClipAsset crClipAsset, AnimationBlendDelta blendDelta, bool loop, bool holdLastFrame, bool driveToPose = false, float startPhase = 0f, AnimationFlags animFlags = AnimationFlags.None)
	{
		Sim.SetTask(Handle, "PlayAnim " + crClipAsset, 0, Vector3.Zero, ScriptTaskNameHash.PlayAnim);
		return Exists();
	}
	public bool PlaySynchronizedAnim(FwSyncedScene scene, CrClipAsset anim, AnimationBlendDelta blendIn, AnimationBlendDelta? blendOut = null, SyncedSceneFlags flags = SyncedSceneFlags.None, AnimationBlendDelta? moverBlendIn = null)
	{
		Sim.SetTask(Handle, "SynchronizedScene " + anim, 0, Vector3.Zero, ScriptTaskNameHash.SynchronizedScene);
		return Exists();
	}
	public bool IsPlayingAnimation(CrClipAsset crClipAsset, EntityAnimationType type = EntityAnimationType.Default) => Exists() && Data.Task == "PlayAnim " + crClipAsset;
	public bool StopAnimation(CrClipAsset crClipAsset, AnimationBlendDelta blendDelta)
	{
		if (!IsPlayingAnimation(crClipAsset)) return false;
		Sim.SetTask(Handle, "", 0, Vector3.Zero, 0);
		return true;
	}

	public bool Equals(Entity other) => !(other is null) && Handle == other.Handle;
	public override bool Equals(object obj) => obj is Entity e && Equals(e);
	public override int GetHashCode() => Handle;
	public static bool operator ==(Entity a, Entity b) => a is null ? b is null : a.Equals(b);
	public static bool operator !=(Entity a, Entity b) => !(a == b);
	public override string ToString() => Exists() ? Sim.Describe(Data) : $"#{Handle} (gone)";
}

public class Prop : Entity
{
	public Prop(int handle) : base(handle) { }

	public static Prop Create(Model model, Vector3 position, bool dynamic, bool placeOnGround) => World.CreateProp(model, position, dynamic, placeOnGround);
	public static Prop Create(Model model, Vector3 position, Vector3 rotation, bool dynamic, bool placeOnGround) => World.CreateProp(model, position, rotation, dynamic, placeOnGround);
}

/// <summary>A rocket in flight; the plain world fires none.</summary>
public sealed class ProjectileRocket : Prop
{
	public ProjectileRocket(int handle) : base(handle) { }

	public Entity Target => null;
}
