// Stand-in for the script host's vehicle API: seats and occupants, liveries and mods, doors, siren,
// engine and lights of a vehicle of the plain world (Sim.cs). A vehicle moves by its velocity each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA;

public enum ScriptedVehicleLightSetting
{
	NoVehicleLightOverride,
	ForceVehicleLightsOff,
	ForceVehicleLightsOn,
	SetVehicleLightsOn,
	SetVehicleLightsOff,
	/// <summary>Not in the public list.</summary>
	TurnOffEverything = 1000,
}

public sealed class Vehicle : Entity
{
	public Vehicle(int handle) : base(handle) { }

	public static Vehicle Create(Model model, Vector3 position, float heading = 0f) => World.CreateVehicle(model, position, heading);
	public static string GetModelDisplayName(Model vehicleModel) => vehicleModel.Info?.Name.ToUpperInvariant() ?? "CARNOTFOUND";
	public static VehicleClass GetModelClass(Model vehicleModel) => vehicleModel.Info?.Class ?? VehicleClass.Compacts;
	public static VehicleType GetModelType(Model vehicleModel) => vehicleModel.Info?.VehicleType ?? VehicleType.None;

	public string DisplayName => GetModelDisplayName(Model);
	public VehicleType Type => Data.Model?.VehicleType ?? VehicleType.None;
	public VehicleClass ClassType => Data.Model?.Class ?? VehicleClass.Compacts;
	public bool IsHelicopter => Model.IsHelicopter;
	public bool IsPlane => Model.IsPlane;
	public bool IsBoat => Model.IsBoat;
	public bool IsSubmarine => Model.IsSubmarine;
	public bool IsAircraft => IsHelicopter || IsPlane;
	public bool IsBike => Model.IsBike;

	public int LiveryCount => Data.Model?.Liveries ?? 0;
	public int Livery
	{
		get => Data.Livery;
		set { if (value >= 0 && value < LiveryCount) Data.Livery = value; }
	}
	public VehicleModCollection Mods => new VehicleModCollection(this);
	public VehicleLockStatus LockStatus { get => (VehicleLockStatus)Data.LockStatus; set => Data.LockStatus = (int)value; }

	public bool IsSeatFree(VehicleSeat seat) => !Data.Seats.ContainsKey((int)seat);
	public Ped GetPedOnSeat(VehicleSeat seat) => Data.Seats.TryGetValue((int)seat, out var h) ? new Ped(h) : null;
	public Ped CreatePedOnSeat(VehicleSeat seat, Model model)
	{
		var ped = World.CreatePed(model, Position, Heading);
		ped?.SetIntoVehicle(this, seat);
		return ped;
	}
	public Ped Driver => GetPedOnSeat(VehicleSeat.Driver);
	public Ped[] Occupants => Data.Seats.Values.Select(h => new Ped(h)).ToArray();
	public Ped[] Passengers => Data.Seats.Where(s => s.Key >= 0).Select(s => new Ped(s.Value)).ToArray();
	public int PassengerCount => Passengers.Length;
	public int PassengerCapacity => (Data.Model?.Seats ?? 4) - 1;
	/// <summary>Helicopters with rear seats let their passengers rappel.</summary>
	public bool AllowRappel => IsHelicopter && (Data.Model?.Seats ?? 0) >= 4;

	public bool IsSirenActive
	{
		get => Data.SirenActive;
		set
		{
			if (Data.SirenActive == value) return;
			Data.SirenActive = value;
			Sim.Print($"vehicle #{Handle} siren {(value ? "on" : "off")}");
		}
	}
	public bool IsSirenSilent { get => Setting(nameof(IsSirenSilent), false); set => Set(nameof(IsSirenSilent), value); }
	public bool HasSiren => ClassType == VehicleClass.Emergency;
	public bool IsEngineRunning { get => Data.EngineRunning; set => Data.EngineRunning = value; }
	public bool IsSearchLightOn { get => Data.SearchLightOn; set => Data.SearchLightOn = value; }
	public bool IsInteriorLightOn { get => Data.InteriorLightOn; set => Data.InteriorLightOn = value; }
	public void SetScriptedLightSetting(ScriptedVehicleLightSetting lightSetting) => Set(nameof(SetScriptedLightSetting), lightSetting);
	public float EngineHealth { get => Setting(nameof(EngineHealth), 1000f); set => Set(nameof(EngineHealth), value); }
	public float BodyHealth { get => Setting(nameof(BodyHealth), 1000f); set => Set(nameof(BodyHealth), value); }
	public float PetrolTankHealth { get => Setting(nameof(PetrolTankHealth), 1000f); set => Set(nameof(PetrolTankHealth), value); }
	public bool IsDriveable { get => Exists() && !IsDead && Setting(nameof(IsDriveable), true); set => Set(nameof(IsDriveable), value); }
	public bool IsUndriveable { set => Set(nameof(IsDriveable), !value); }
	public bool CanEngineDegrade { set => Set(nameof(CanEngineDegrade), value); }
	public bool CanTiresBurst { get => Setting(nameof(CanTiresBurst), true); set => Set(nameof(CanTiresBurst), value); }
	public bool CanBeVisiblyDamaged { set => Set(nameof(CanBeVisiblyDamaged), value); }
	public bool CanPretendOccupants { get => Setting(nameof(CanPretendOccupants), true); set => Set(nameof(CanPretendOccupants), value); }
	public bool IsWanted { get => Setting(nameof(IsWanted), false); set => Set(nameof(IsWanted), value); }
	public bool PreviouslyOwnedByPlayer { get => Setting(nameof(PreviouslyOwnedByPlayer), false); set => Set(nameof(PreviouslyOwnedByPlayer), value); }
	public bool NeedsToBeHotwired { get => Setting(nameof(NeedsToBeHotwired), false); set => Set(nameof(NeedsToBeHotwired), value); }
	public int CountermeasureAmmoCount { get => Setting(nameof(CountermeasureAmmoCount), 0); set => Set(nameof(CountermeasureAmmoCount), value); }
	public float HeliBladesSpeed { get => Setting(nameof(HeliBladesSpeed), IsHelicopter && IsEngineRunning ? 1f : 0f); set => Set(nameof(HeliBladesSpeed), value); }
	public VehicleLandingGearState LandingGearState { get => Setting(nameof(LandingGearState), VehicleLandingGearState.Deployed); set => Set(nameof(LandingGearState), value); }
	public HandlingData HandlingData => new HandlingData(this);
	public VehicleDoorCollection Doors => new VehicleDoorCollection(this);

	public float ForwardSpeed { set => Data.Velocity = ForwardVector * value; }
	public bool IsStopped => Data.Velocity.Length() < 0.1f;
	/// <summary>
	/// Stops the vehicle at once and ignores the distance and time, where the game slows it down
	/// over them; StopBringingToHalt therefore has nothing to undo.
	/// </summary>
	public void BringToHalt(float stoppingDistance, int timeToStopFor, bool controlVerticalVelocity = false) => Data.Velocity = Vector3.Zero;
	public void StopBringingToHalt() { }
	/// <summary>
	/// Only Data.Health is restored; the stored EngineHealth, BodyHealth and PetrolTankHealth stay
	/// as they were, while the game's repair restores those as well.
	/// </summary>
	public void Repair() { if (Exists()) Data.Health = Data.MaxHealth; }
	public void Explode()
	{
		if (!Exists() || IsDead) return;
		Data.Health = 0;
		Sim.Print($"vehicle #{Handle} exploded");
	}
	public bool PlaceOnGround()
	{
		if (!Exists()) return false;
		Data.Position = new Vector3(Data.Position.X, Data.Position.Y, Sim.GroundZ(Data.Position));
		return true;
	}
	public void PlaceOnNextStreet() => Position = World.GetNextPositionOnStreet(Position);

	/// <summary>The mission the driver's vehicle task runs, if any.</summary>
	public VehicleMissionType GetActiveMissionType()
	{
		var driver = Driver;
		return driver != null && driver.Exists() ? (VehicleMissionType)driver.Data.TaskMission : VehicleMissionType.None;
	}
}

public sealed class VehicleDoor
{
	readonly Vehicle vehicle;

	internal VehicleDoor(Vehicle vehicle, VehicleDoorIndex index)
	{
		this.vehicle = vehicle;
		Index = index;
	}

	public VehicleDoorIndex Index { get; }
	public Vehicle Vehicle => vehicle;
	public bool IsOpen => vehicle.Exists() && vehicle.Data.OpenDoors.Contains((int)Index);
	public bool IsFullyOpen => IsOpen;
	/// <summary>
	/// Doors never break here and Break does nothing, while in the game a door can be broken off.
	/// </summary>
	public bool IsBroken => false;
	/// <summary>
	/// Reads only 0 or 1, and any positive value opens the door fully, where the game keeps the
	/// partial angle.
	/// </summary>
	public float AngleRatio
	{
		get => IsOpen ? 1f : 0f;
		set { if (value > 0f) Open(); else Close(); }
	}
	public void Open(bool loose = false, bool instantly = false) { if (vehicle.Exists()) vehicle.Data.OpenDoors.Add((int)Index); }
	public void Close(bool instantly = false) { if (vehicle.Exists()) vehicle.Data.OpenDoors.Remove((int)Index); }
	public void Break(bool stayInTheWorld = true) { }
}

public sealed class VehicleDoorCollection
{
	readonly Vehicle vehicle;

	internal VehicleDoorCollection(Vehicle vehicle) { this.vehicle = vehicle; }

	public VehicleDoor this[VehicleDoorIndex index] => new VehicleDoor(vehicle, index);
	/// <summary>Cars have four doors, bikes none, other vehicles two.</summary>
	public bool Contains(VehicleDoorIndex door)
	{
		if (!vehicle.Exists() || vehicle.Model.IsBike) return false;
		var seats = vehicle.Data.Model?.Seats ?? 4;
		return door == VehicleDoorIndex.FrontLeftDoor || door == VehicleDoorIndex.FrontRightDoor || seats > 2 && (door == VehicleDoorIndex.BackLeftDoor || door == VehicleDoorIndex.BackRightDoor);
	}
	public VehicleDoor[] ToArray() => Enum.GetValues(typeof(VehicleDoorIndex)).Cast<VehicleDoorIndex>().Where(Contains).Select(i => this[i]).ToArray();
}

public sealed class VehicleMod
{
	readonly Vehicle vehicle;

	internal VehicleMod(Vehicle vehicle, VehicleModType type)
	{
		this.vehicle = vehicle;
		Type = type;
	}

	public VehicleModType Type { get; }
	public Vehicle Vehicle => vehicle;
	/// <summary>The plain world's vehicles carry no mod kits.</summary>
	public int Count => 0;
	public int Index
	{
		get => vehicle.Setting("Mod" + (int)Type, -1);
		set => vehicle.Set("Mod" + (int)Type, value);
	}
	public void Remove() => Index = -1;
}

public sealed class VehicleModCollection
{
	readonly Vehicle vehicle;

	internal VehicleModCollection(Vehicle vehicle) { this.vehicle = vehicle; }

	public VehicleMod this[VehicleModType modType] => new VehicleMod(vehicle, modType);
	public int Livery { get => vehicle.Livery; set => vehicle.Livery = value; }
	public int LiveryCount => vehicle.LiveryCount;
	public string LicensePlate { get => vehicle.Data.PlateText; set => vehicle.Data.PlateText = value ?? ""; }
	/// <summary>
	/// No mod kit is installed and Contains is always false, so a mod's Index is only a stored
	/// setting.
	/// </summary>
	public void InstallModKit() { }
	public bool Contains(VehicleModType type) => false;
}

/// <summary>The handling of a vehicle model; the plain world's vehicles carry no weapons.</summary>
public sealed class HandlingData
{
	internal HandlingData(Vehicle vehicle) { }

	public bool IsValid => true;
	public VehicleWeaponHandlingData VehicleWeaponHandlingData => new VehicleWeaponHandlingData();
}

public sealed class VehicleWeaponHandlingData
{
	public VehicleWeaponHash[] WeaponHash => new VehicleWeaponHash[0];
	public VehicleSeat[] WeaponSeats => new VehicleSeat[0];
}
