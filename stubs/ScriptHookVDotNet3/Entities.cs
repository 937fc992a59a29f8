// Stand-in for the script host's entity API: thin wrappers over a handle, reading and writing the plain
// world in Sim.cs.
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

public enum VehicleSeat { None = -3, Any = -2, Driver = -1, Passenger = 0, LeftFront = -1, RightFront = 0, LeftRear = 1, RightRear = 2, ExtraSeat1 = 3, ExtraSeat2 = 4, ExtraSeat3 = 5, ExtraSeat4 = 6 }

public enum VehicleLockStatus { None, Unlocked, Locked, LockedForPlayer, StickPlayerInside, CanBeBrokenInto = 7, CanBeBrokenIntoPersist, CannotBeTriedToEnter = 10 }

public abstract class PoolObject : INativeValue
{
	protected PoolObject(int handle) { Handle = handle; }

	public int Handle { get; protected set; }
	public ulong NativeValue { get => (ulong)Handle; set => Handle = unchecked((int)value); }

	public abstract bool Exists();
	public abstract void Delete();
}

public abstract class Entity : PoolObject, IEquatable<Entity>
{
	protected Entity(int handle) : base(handle) { }

	internal Thing Data => Sim.Get(Handle) ?? throw new InvalidOperationException($"entity #{Handle} does not exist");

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

	public override bool Exists() => Sim.Get(Handle) != null;
	public override void Delete() => Sim.Delete(Handle);
	public void MarkAsNoLongerNeeded() { if (Exists()) Data.IsPersistent = false; }

	public Model Model => new Model(Data.ModelHash);
	public virtual Vector3 Position { get => Data.Position; set => Data.Position = value; }
	public float Heading { get => Data.Heading; set => Data.Heading = value; }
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
	public Vector3 RightVector { get { var f = ForwardVector; return new Vector3(f.Y, -f.X, 0); } }
	public Vector3 UpVector => Vector3.WorldUp;
	public Vector3 GetOffsetPosition(Vector3 offset) => Position + RightVector * offset.X + ForwardVector * offset.Y + UpVector * offset.Z;
	public int Health { get => Data.Health; set => Data.Health = value; }
	public int MaxHealth { get => Data.MaxHealth; set => Data.MaxHealth = value; }
	public bool IsDead => Data.IsDead;
	public bool IsAlive => !Data.IsDead;
	public bool IsPersistent { get => Data.IsPersistent; set => Data.IsPersistent = value; }
	public int Alpha { get => Data.Alpha; set => Data.Alpha = value; }
	public void ResetAlpha() => Data.Alpha = 255;
	public bool IsVisible { get => Data.IsVisible; set => Data.IsVisible = value; }
	/// <summary>The plain world has no camera: what is near the player is on screen.</summary>
	public bool IsOnScreen => Exists() && Data.IsVisible && Data.Alpha > 0 && Position.DistanceTo(Sim.Get(Sim.PlayerPed).Position) < 150f;
	public bool IsInWater => Sim.IsWater(Position) && Position.Z < 1f;
	public float HeightAboveGround => Position.Z - Sim.GroundZ(Position);
	public Blip AttachedBlip => Exists() && Data.Blip != 0 ? new Blip(Data.Blip) : null;
	public Blip AddBlip() => new Blip(Sim.AddBlip(Handle, Position));

	public bool Equals(Entity other) => !(other is null) && Handle == other.Handle;
	public override bool Equals(object obj) => obj is Entity e && Equals(e);
	public override int GetHashCode() => Handle;
	public static bool operator ==(Entity a, Entity b) => a is null ? b is null : a.Equals(b);
	public static bool operator !=(Entity a, Entity b) => !(a == b);
	public override string ToString() => Exists() ? Sim.Describe(Data) : $"#{Handle} (gone)";
}

public sealed class Prop : Entity
{
	public Prop(int handle) : base(handle) { }
}

public sealed class Ped : Entity
{
	public Ped(int handle) : base(handle) { }

	public bool IsPlayer => Handle == Sim.PlayerPed;
	public bool IsInVehicle() => Exists() && Data.VehicleHandle != 0;
	public bool IsInVehicle(Vehicle vehicle) => IsInVehicle() && Data.VehicleHandle == vehicle?.Handle;
	public Vehicle CurrentVehicle => IsInVehicle() ? new Vehicle(Data.VehicleHandle) : null;
	public Vehicle LastVehicle => Exists() && Sim.Get(Data.LastVehicleHandle) != null ? new Vehicle(Data.LastVehicleHandle) : null;
	public VehicleSeat SeatIndex => IsInVehicle() ? (VehicleSeat)Data.Seat : VehicleSeat.None;
	public void SetIntoVehicle(Vehicle vehicle, VehicleSeat seat) => Sim.PutInVehicle(Handle, vehicle.Handle, (int)seat);
	public int Armor { get => Data.Armor; set => Data.Armor = value; }

	public override Vector3 Position
	{
		get => IsInVehicle() ? Sim.Get(Data.VehicleHandle).Position : Data.Position;
		set { Sim.LeaveVehicle(Handle); Data.Position = value; }
	}
}

public sealed class Vehicle : Entity
{
	public Vehicle(int handle) : base(handle) { }

	public int LiveryCount => Data.Model?.Liveries ?? 0;
	public int Livery
	{
		get => Data.Livery;
		set { if (value >= 0 && value < LiveryCount) Data.Livery = value; }
	}
	public VehicleLockStatus LockStatus { get => (VehicleLockStatus)Data.LockStatus; set => Data.LockStatus = (int)value; }
	public bool IsSeatFree(VehicleSeat seat) => !Data.Seats.ContainsKey((int)seat);
	public Ped GetPedOnSeat(VehicleSeat seat) => Data.Seats.TryGetValue((int)seat, out var h) ? new Ped(h) : null;
	public Ped Driver => GetPedOnSeat(VehicleSeat.Driver);
	public Ped[] Occupants => Data.Seats.Values.Select(h => new Ped(h)).ToArray();
	public Ped[] Passengers => Data.Seats.Where(s => s.Key >= 0).Select(s => new Ped(s.Value)).ToArray();
	public int PassengerCount => Passengers.Length;
	public int PassengerCapacity => (Data.Model?.Seats ?? 4) - 1;
	public VehicleClass ClassType => Data.Model?.Class ?? VehicleClass.Compacts;
}
