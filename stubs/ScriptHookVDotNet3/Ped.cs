// Stand-in for the script host's ped API: seats, weapons, relationship groups, config and reset flags,
// combat attributes and tasks of a ped of the plain world (Sim.cs). Tasks are recorded on the ped
// (Tasks.cs); settings the world only keeps are read back as set.
using System;
using System.Linq;
using GTA.Math;

namespace GTA;

public sealed class Ped : Entity
{
	public Ped(int handle) : base(handle) { }

	public static Ped Create(Model model, Vector3 position, float heading = 0f) => World.CreatePed(model, position, heading);

	public bool IsPlayer => Handle == Sim.PlayerPed;
	public bool IsHuman => Exists() && !(Data.Model?.IsAnimal ?? false);
	public bool IsInVehicle() => Exists() && Data.VehicleHandle != 0;
	public bool IsInVehicle(Vehicle vehicle) => IsInVehicle() && Data.VehicleHandle == vehicle?.Handle;
	public bool IsSittingInVehicle() => IsInVehicle();
	public bool IsSittingInVehicle(Vehicle vehicle) => IsInVehicle(vehicle);
	public bool IsOnFoot => Exists() && !IsInVehicle();
	public bool IsInHeli => IsInVehicle() && CurrentVehicle.Model.IsHelicopter;
	public bool IsInPlane => IsInVehicle() && CurrentVehicle.Model.IsPlane;
	public bool IsInBoat => IsInVehicle() && CurrentVehicle.Model.IsBoat;
	public bool IsInFlyingVehicle => IsInHeli || IsInPlane;
	public bool IsInSub => IsInVehicle() && CurrentVehicle.Model.IsSubmarine;
	/// <summary>
	/// Always false here, unlike the script host, which asks the game whether the ped is getting
	/// out; Sim.LeaveVehicle takes a ped out at once, so there is never an exit in progress to see.
	/// </summary>
	public bool IsExitingVehicle => false;
	/// <summary>
	/// Always null here, where the script host asks the game which vehicle the ped is entering;
	/// Sim.PutInVehicle seats a ped at once, with no approach to the door.
	/// </summary>
	public Vehicle VehicleTryingToEnter => null;
	public Vehicle CurrentVehicle => IsInVehicle() ? new Vehicle(Data.VehicleHandle) : null;
	public Vehicle LastVehicle => Exists() && Sim.Get(Data.LastVehicleHandle) != null ? new Vehicle(Data.LastVehicleHandle) : null;
	public VehicleSeat SeatIndex => IsInVehicle() ? (VehicleSeat)Data.Seat : VehicleSeat.None;
	public void SetIntoVehicle(Vehicle vehicle, VehicleSeat seat) => Sim.PutInVehicle(Handle, vehicle.Handle, (int)seat);
	public int Armor { get => Data.Armor; set => Data.Armor = value; }
	public float ArmorFloat { get => Data.Armor; set => Data.Armor = (int)value; }
	/// <summary>A ped's health counts from 100 up; at or below 100 it is injured.</summary>
	public bool IsInjured => !Exists() || Data.Health < 101;
	public void Kill() { if (Exists()) Data.Health = 0; }
	public void Resurrect() { if (Exists()) Data.Health = Data.MaxHealth; }
	public void ApplyDamage(int damageAmount) { if (Exists()) Data.Health = System.Math.Max(0, Data.Health - damageAmount); }
	/// <summary>
	/// The script host asks the game whether the ped is male; here only a model whose name starts
	/// with s_f_ is female, so an a_f_ model, which Sim.PedTypeOf counts as CivFemale, comes out
	/// Male.
	/// </summary>
	public Gender Gender => Exists() && Data.Model != null && Data.Model.Name.StartsWith("s_f_") ? Gender.Female : Gender.Male;

	public override Vector3 Position
	{
		get => IsInVehicle() ? Sim.Get(Data.VehicleHandle).Position : Data.Position;
		set { Sim.LeaveVehicle(Handle); Data.Position = value; }
	}

	/// <summary>What the ped is by its model: cops, swat, army, medics, firemen, animals, civilians.</summary>
	public PedType PedType => Setting(nameof(PedType), Sim.PedTypeOf(Data.Model));
	public RelationshipGroup RelationshipGroup
	{
		get => new RelationshipGroup(Exists() ? Data.RelationshipGroup : 0);
		set { if (Exists()) Data.RelationshipGroup = value.Hash; }
	}
	public Relationship GetRelationshipWithPed(Ped ped) => Sim.GetRelationship(Data.RelationshipGroup, ped?.Exists() == true ? ped.Data.RelationshipGroup : 0);
	public void SetAsCop(bool setRelationshipGroup = true)
	{
		Set(nameof(PedType), PedType.Cop);
		if (setRelationshipGroup) RelationshipGroup = RelationshipGroupHash.Cop;
	}
	public DecisionMaker DecisionMaker { get => Setting(nameof(DecisionMaker), default(DecisionMaker)); set => Set(nameof(DecisionMaker), value); }

	public PedGroup PedGroup => Exists() && Data.PedGroup != 0 ? new PedGroup(Data.PedGroup) : null;
	public bool IsInGroup => Exists() && Data.PedGroup != 0;
	public void LeaveGroup() { if (Exists()) Data.PedGroup = 0; }
	public bool NeverLeavesGroup { get => Setting(nameof(NeverLeavesGroup), false); set => Set(nameof(NeverLeavesGroup), value); }

	public bool GetConfigFlag(PedConfigFlagToggles configFlagToggle) => Exists() && Data.ConfigFlags.Contains((int)configFlagToggle);
	public void SetConfigFlag(PedConfigFlagToggles configFlagToggle, bool value)
	{
		if (!Exists()) return;
		if (value) Data.ConfigFlags.Add((int)configFlagToggle);
		else Data.ConfigFlags.Remove((int)configFlagToggle);
	}
	const int IsInCombatResetFlag = 205;
	/// <summary>A reset flag set this frame; the game sets IsInCombat (205) on each frame the ped runs a combat task.</summary>
	public bool GetResetFlag(PedResetFlagToggles configFlag) =>
		Exists() && (Data.ResetFlags.Contains((int)configFlag) || (int)configFlag == IsInCombatResetFlag && IsInCombat);
	public void SetResetFlag(PedResetFlagToggles configFlag, bool value)
	{
		if (!Exists()) return;
		if (value) Data.ResetFlags.Add((int)configFlag);
		else Data.ResetFlags.Remove((int)configFlag);
	}
	public void SetCombatAttribute(CombatAttributes attribute, bool activeSkill) { if (Exists()) Data.CombatAttributes[(int)attribute] = activeSkill; }
	public float GetCombatFloatAttribute(CombatFloatAttributes attribute) => Setting("CombatFloat" + (int)attribute, 0f);
	public void SetCombatFloatAttribute(CombatFloatAttributes attribute, float newValue) => Set("CombatFloat" + (int)attribute, newValue);
	public void SetFleeAttributes(FleeAttributes attributes, bool activeSkill) => Set("Flee" + (int)attributes, activeSkill);
	public void SetRagdollBlockingFlags(RagdollBlockingFlags flags = RagdollBlockingFlags.BulletImpact) => Set(nameof(SetRagdollBlockingFlags), Setting(nameof(SetRagdollBlockingFlags), 0) | (int)flags);
	public void ClearRagdollBlockingFlags(RagdollBlockingFlags flags = RagdollBlockingFlags.BulletImpact) => Set(nameof(SetRagdollBlockingFlags), Setting(nameof(SetRagdollBlockingFlags), 0) & ~(int)flags);

	public int Accuracy { get => Setting(nameof(Accuracy), 50); set => Set(nameof(Accuracy), value); }
	public bool BlockPermanentEvents { get => Setting(nameof(BlockPermanentEvents), false); set => Set(nameof(BlockPermanentEvents), value); }
	public bool CanBeDraggedOutOfVehicle { get => Setting(nameof(CanBeDraggedOutOfVehicle), true); set => Set(nameof(CanBeDraggedOutOfVehicle), value); }
	public bool CanFlyThroughWindscreen { get => Setting(nameof(CanFlyThroughWindscreen), true); set => Set(nameof(CanFlyThroughWindscreen), value); }
	public bool CanSufferCriticalHits { get => Setting(nameof(CanSufferCriticalHits), true); set => Set(nameof(CanSufferCriticalHits), value); }
	public bool CanSwitchWeapons { get => Setting(nameof(CanSwitchWeapons), true); set => Set(nameof(CanSwitchWeapons), value); }
	public bool CanRagdoll { get => Setting(nameof(CanRagdoll), true); set => Set(nameof(CanRagdoll), value); }
	public bool CanWrithe { get => Setting(nameof(CanWrithe), true); set => Set(nameof(CanWrithe), value); }
	public bool KeepTaskWhenMarkedAsNoLongerNeeded { get => Setting(nameof(KeepTaskWhenMarkedAsNoLongerNeeded), false); set => Set(nameof(KeepTaskWhenMarkedAsNoLongerNeeded), value); }
	public bool DropsEquippedWeaponOnDeath { get => Setting(nameof(DropsEquippedWeaponOnDeath), true); set => Set(nameof(DropsEquippedWeaponOnDeath), value); }
	public float SeeingRange { get => Setting(nameof(SeeingRange), 60f); set => Set(nameof(SeeingRange), value); }
	public float HearingRange { get => Setting(nameof(HearingRange), 60f); set => Set(nameof(HearingRange), value); }
	public float VisualFieldMinElevationAngle { get => Setting(nameof(VisualFieldMinElevationAngle), -75f); set => Set(nameof(VisualFieldMinElevationAngle), value); }
	public float VisualFieldMaxElevationAngle { get => Setting(nameof(VisualFieldMaxElevationAngle), 60f); set => Set(nameof(VisualFieldMaxElevationAngle), value); }
	public int ShootRate { set => Set(nameof(ShootRate), value); }
	public float DrivingSpeed { set => Set(nameof(DrivingSpeed), value); }
	public float MaxDrivingSpeed { set => Set(nameof(MaxDrivingSpeed), value); }
	public float DrivingAggressiveness { set => Set(nameof(DrivingAggressiveness), value); }
	public VehicleDrivingFlags VehicleDrivingFlags { set => Set(nameof(VehicleDrivingFlags), value); }
	public TargetLossResponse TargetLossResponse { set => Set(nameof(TargetLossResponse), value); }
	public CombatAbility CombatAbility { set => Set(nameof(CombatAbility), value); }
	public CombatMovement CombatMovement { get => Setting(nameof(CombatMovement), CombatMovement.Defensive); set => Set(nameof(CombatMovement), value); }
	public CombatRange CombatRange { get => Setting(nameof(CombatRange), CombatRange.Medium); set => Set(nameof(CombatRange), value); }
	public FiringPattern FiringPattern { get => Setting(nameof(FiringPattern), FiringPattern.Default); set => Set(nameof(FiringPattern), value); }
	public ParachuteState ParachuteState => Setting(nameof(ParachuteState), ParachuteState.None);
	/// <summary>
	/// Both do nothing here, where a ped carries no blood or visible damage, while the script host
	/// has the game clear them.
	/// </summary>
	public void ClearBloodDamage() { }
	public void ClearVisibleDamage() { }

	/// <summary>The ped its combat task is aimed at, if any.</summary>
	public Ped CombatTarget => Exists() && Data.Task.StartsWith("Combat") && Sim.Get(Data.TaskTarget)?.Kind == ThingKind.Ped ? new Ped(Data.TaskTarget) : null;
	public bool IsInCombat => CombatTarget != null;
	public Entity Killer => Entity.FromHandle(Data.Killer);
	public bool IsInCombatAgainst(Ped target) => CombatTarget == target && target != null;

	public TaskInvoker Task => new TaskInvoker(this);
	/// <summary>The plain world has no obstacles: a ped on a navigation task always has its route.</summary>
	public NavMeshRouteResult GetNavMeshRouteResult() =>
		Exists() && Data.Task == "FollowNavMeshTo" ? NavMeshRouteResult.RouteFound : NavMeshRouteResult.TaskNotFound;
	public int TaskSequenceProgress => Exists() ? Data.SequenceProgress : -1;
	public ScriptTaskStatus CurrentScriptTaskStatus => Exists() && Data.Task != "" ? ScriptTaskStatus.Performing : ScriptTaskStatus.Vacant;
	public ScriptTaskNameHash CurrentScriptTaskNameHash => Exists() ? (ScriptTaskNameHash)Data.TaskHash : ScriptTaskNameHash.Invalid;
	/// <summary>A task runs while it is the ped's task; once replaced or cleared, it has finished.</summary>
	public ScriptTaskStatus GetScriptTaskStatus(ScriptTaskNameHash taskNameHash) =>
		Exists() && Data.Task != "" && Data.TaskHash == (uint)taskNameHash ? ScriptTaskStatus.Performing : ScriptTaskStatus.Finished;

	public WeaponCollection Weapons => new WeaponCollection(this);
	public VehicleWeaponHash VehicleWeapon
	{
		get => Setting(nameof(VehicleWeapon), VehicleWeaponHash.Invalid);
		set => Set(nameof(VehicleWeapon), value);
	}
	/// <summary>
	/// Returns whether the ped is in a vehicle, not whether the game accepted the weapon as in the
	/// script host; the hash is stored and read back by VehicleWeapon either way.
	/// </summary>
	public bool TrySetVehicleWeapon(VehicleWeaponHash hash) { VehicleWeapon = hash; return IsInVehicle(); }
	/// <summary>
	/// Neither overload fires anything here, where the script host has the game make the ped shoot
	/// its vehicle weapon.
	/// </summary>
	public void FireVehicleWeaponAt(Entity target) { }
	public void FireVehicleWeaponAt(Vector3 target) { }
}
