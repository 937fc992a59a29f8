/*
 * Runs the shared lifecycle and weapon control for a law-enforcement vehicle crewed by a pilot and
 * an optional passenger gunner, leaving the concrete behaviour to subclasses through Update,
 * TaskSearch and the virtual hooks. The constructor checks the crew, configures vehicle and peds,
 * picks a loadout and limits seat weapons. On each update a subclass is expected to call CanUpdate
 * first, which re-checks vehicle, driver and gunner, and releases or adopts peds as they change.
 * ToggleWeapons then builds a snapshot of shooters and targets, decides per loadout slot whether
 * firing is allowed, and writes per-slot ammo restrictions and shooter parameters.
 * MarkAsNoLongerNeeded and the Mark* helpers hand everything back to ambient population.
 */
using System.Collections.Generic;
using GTA;
using GTA.Math;
using SixStar.Objects;

namespace SixStar.AI.Definitions
{
	public abstract class VehicleAI : IVehicleAI
{
    /// <summary>
    /// Only the setter is public, so other code switches debug output on for every instance; the
    /// Debug property exposes it to subclasses, which may override it per type.
    /// </summary>
    public static bool DebugAI { private get; set; }
    public static Log.Level DebugLevel { protected get; set; } = Log.Level.DEBUG;

    /// <summary>
    /// Driving-flag presets kept as raw numeric values for subclasses to pass to driving tasks.
    /// </summary>
    protected const VehicleDrivingFlags FastSearchDriveMode = (VehicleDrivingFlags)835636u;
    protected const VehicleDrivingFlags SlowSearchDriveMode = (VehicleDrivingFlags)835621u;
    protected const VehicleDrivingFlags FleeDriveMode = (VehicleDrivingFlags)35389493u;

    /// <summary>
    /// Peds already released through MarkOccupantAsNoLongerNeeded; the set stops a second release,
    /// and removing a ped from it lets CanUpdate detect that a released pilot came back and reapply
    /// its attributes.
    /// </summary>
    protected HashSet<Ped> MarkedAsNoLongerNeeded = new HashSet<Ped>(2);

    /// <summary>
    /// True while the pilot is locked onto Me.Ped by LockRadarTarget; it makes the lock and its
    /// release each run once rather than every update.
    /// </summary>
    protected bool LockedPlayer;
    protected enum VehicleTask
    {
		None,
		Unalerted,
		Attack,
		Search,
		Flee
	}
    protected VehicleTask Task;

    /// <summary>
    /// Set by the first MarkVehicleAsNoLongerNeeded call, so a non-forced call afterwards does
    /// nothing.
    /// </summary>
    protected bool MarkedVehicleAsNoLongerNeeded;

    /// <summary>
    /// Game time after which the next ShoutTargetLocation call may shout again.
    /// </summary>
    protected int TimeNextShoutForThreatLocation;

    /// <summary>
    /// Starts at 250, then the constructor replaces it with DefaultSearchRadius and, when the data
    /// gives a positive value, with that value.
    /// </summary>
    protected readonly int SearchRadius = 250;
	/// <summary>
	/// One flag per loadout slot, Primary through Senary in order, filled by ToggleWeapons with
	/// whether the slot passed its friendly-fire and target checks; line of sight does not count.
	/// </summary>
	protected bool[] CanSelectWeapon = new bool[6];
	/// <summary>
	/// Either the normal loadout or the modkit loadout, chosen once in the constructor.
	/// </summary>
	protected readonly VehicleLoadoutInfo Loadout;
	/// <summary>
	/// Weapon whose shooter parameters were last applied by SetShooterParameters; reset to null
	/// when firing is refused, so the parameters are applied again once firing is allowed.
	/// </summary>
	protected WeaponAIInfo? LastWeaponShot;
	protected WeaponAIInfo? LastWeaponShotGunner;
	/// <summary>
	/// Weapon last switched to by SetWeapon; UpdateWeapon lets only the slot matching it fire.
	/// </summary>
	protected WeaponAIInfo? LastWeaponSelected;
	protected WeaponAIInfo? LastWeaponSelectedGunner;

    /// <summary>
    /// Per-update snapshot of one shooter: the ped, and whether it counts as in combat for this
    /// pass.
    /// </summary>
    private struct ShooterInfo
    {
        public Ped Ped;
        public bool InCombat;
    }

    /// <summary>
    /// Per-update snapshot of one target, computed once in ToggleWeapons so each loadout slot
    /// checks the same values.
    /// </summary>
    private struct TargetInfo
    {
        public Ped Ped;
        public Vector3 Position;
        public bool IsPlayer;
        public bool IsInjured;
        public bool IsArrested;
        public bool IsInVehicle;
        public bool IsIgnored;
        public bool CanBeSeen;
        public float Distance;
    }

    /// <summary>
    /// Everything ToggleWeapons gathers once per call and passes by value to UpdateWeapon and
    /// CanShootWithWeapon.
    /// </summary>
    private struct SituationInfo
    {
        public ShooterInfo Pilot;
        public ShooterInfo Gunner;

        public Vector3 CurrentPosition;

        public TargetInfo PrimaryTarget;
        public TargetInfo SecondaryTarget;

        public int WantedLevel;

        public Ped[] PedsAroundTarget;
        /// <summary>
        /// True when friendly-fire-sensitive weapons must hold fire outright; when false,
        /// PedsAroundTarget may hold the peds that UpdateWeapon checks one by one.
        /// </summary>
        public bool AvoidFriendlyFire;
    }

    //---

    public bool Dispose { get; protected set; }

    public Vehicle Vehicle { get; private set; }

    public Ped Pilot { get; private set; }
    public Ped Gunner { get; private set; }

    public VehicleAIInfo ThisAiData { get; private set; }

    public Spawned Spawned { get; private set; }

    /// <summary>
    /// Defaults to the static DebugAI switch; subclasses can override it to change debug output per
    /// type.
    /// </summary>
    protected virtual bool Debug => DebugAI;
    
    public int TimeRef { get; set; }

    //---

    public bool SpawnedIn => this.Spawned != null;

    /// <summary>
    /// Value CanUpdate returns when the pilot is healthy but no longer driving; the base value
    /// false makes that case stop updates.
    /// </summary>
    protected virtual bool AllowLeavingVehicle => false;

    protected virtual int DefaultSearchRadius => 250;

    protected virtual int IntervalBetweenShoutsForThreatLocation => 3000;

    //---

    private readonly int MaxPhase;
	private int _phase;
	/// <summary>
	/// Cycles from 0 up to MaxPhase: with MaxPhase 5, assigning 6 stores 0 while assigning 5 keeps
	/// 5.
	/// </summary>
	public int Phase
	{
		get => _phase;
		set { _phase = value > this.MaxPhase ? 0 : value; }
	}

	/// <summary>
	/// Phase cooldown comes straight from the vehicle's data.
	/// </summary>
	public int PhaseInterval => this.ThisAiData.CooldownRate;

	public int PhaseTime { get; set; }

    //---

    protected abstract string Name { get; }

	/// <summary>
	/// Sets up the vehicle and its crew; when the vehicle is not alive or the pilot is not healthy,
	/// it releases everything at once and leaves the rest of the setup undone.
	/// </summary>
	protected VehicleAI(Ped pilot, Vehicle vehicle, VehicleAIInfo data, Spawned s = null)
    {
        this.Pilot = pilot;
        this.Vehicle = vehicle;
        this.ThisAiData = data;
        this.Spawned = s;

        if (!this.Vehicle.IsAlive() || !this.Pilot.IsHealthy())
        {
            this.MarkAsNoLongerNeeded();
            return;
        }

        this.PhaseTime = Time.Current;
        // Phase count is looked up by the data type's name in Storage.AIPhases and falls back to 5
        // when that name is absent.
        if (!Storage.AIPhases.TryGetValue(this.ThisAiData.Type.ToString(), out this.MaxPhase))
        {
            this.MaxPhase = 5;
        }

        // Subclass default first, then any positive radius from the data wins; zero or negative
        // data keeps the default.
        this.SearchRadius = this.DefaultSearchRadius;
        if (this.ThisAiData.SearchRadius > 0)
        {
            this.SearchRadius = this.ThisAiData.SearchRadius;
        }

        this.Loadout = this.ThisAiData.Loadout;
        // The modkit loadout is used only when a mod type and index are configured (neither -1)
        // and the vehicle has exactly that mod index fitted.
        if (this.ThisAiData.ModType != (VehicleModType)(-1) && this.ThisAiData.Mod > -1 && this.Vehicle.Mods[this.ThisAiData.ModType].Index == this.ThisAiData.Mod)
        {
            this.Loadout = this.ThisAiData.ModkitLoadout;
        }

        this.Vehicle.IsSearchLightOn = true;
        this.Vehicle.IsEngineRunning = true;
        this.Vehicle.CanPretendOccupants = false;

        this.Pilot.TargetLossResponse = TargetLossResponse.ExitCombat;
        this.Pilot.SetCombatAttribute(CombatAttributes.AggressiveInVehicle, true);
        this.Pilot.SetConfigFlag(PedConfigFlagToggles.ForceActiveVisionWhilstInVehicle, true);
        this.Pilot.SetConfigFlag(PedConfigFlagToggles.ForceCombatRoleToSeekCover, true);
        this.SetPilotAttributes();

        // A passenger is kept as gunner only if healthy, law enforcement, not the pilot and not
        // Me.Ped; otherwise Gunner stays null and the gunner paths are skipped.
        if (this.ThisAiData.SecondaryGunner)
        {
            this.Gunner = this.Vehicle.GetPedOnSeat(VehicleSeat.Passenger);
            if (this.Gunner.IsHealthy() &&
                this.Gunner.IsLawEnforcement() &&
                this.Gunner != this.Pilot &&
                this.Gunner != Me.Ped)
            {
                this.Gunner.TargetLossResponse = TargetLossResponse.ExitCombat;
                this.Gunner.SetCombatAttribute(CombatAttributes.AggressiveInVehicle, true);
                this.Gunner.SetConfigFlag(PedConfigFlagToggles.ForceActiveVisionWhilstInVehicle, true);
                this.Gunner.SetConfigFlag(PedConfigFlagToggles.ForceCombatRoleToSeekCover, true);
            }
            else
            {
                this.Gunner = null;
            }
        }
        
        // With a weapon loadout, seat-bound vehicle weapons start with ammo restricted to 0 so
        // that only ToggleWeapons enables them: driver seats always, passenger seats only when a
        // gunner was accepted, other seats untouched.
        if (this.Loadout.PrimaryWeaponSetup.HasValue)
        {
            var weaponHandlingData = this.Vehicle.HandlingData.VehicleWeaponHandlingData;
            if (weaponHandlingData != null)
            {
                for (int weaponSlot = 0; weaponSlot < weaponHandlingData.WeaponSeats.Length; weaponSlot++)
                {
                    var weaponSeat = weaponHandlingData.WeaponSeats[weaponSlot];
                    if (weaponSeat == VehicleSeat.Driver)
                    {
                        this.Vehicle.SetWeaponRestrictedAmmo(weaponSlot, 0);
                        continue;
                    }
                    else if (weaponSeat != VehicleSeat.Passenger)
                    {
                        continue;
                    }

                    if (this.Gunner != null)
                    {
                        this.Vehicle.SetWeaponRestrictedAmmo(weaponSlot, 0);
                    }
                    
                }
            }
        }
    }

    //---

    protected virtual void SetPilotAttributes() { }
    protected virtual void UnsetPilotAttributes() { }

    /// <summary>
    /// Decides whether to flee instead of fight; any target other than null or Me.Ped, or a zero
    /// wanted level, returns false.
    /// </summary>
    protected bool ShouldFleeFromCombat(Ped aiTarget, Vector3 location)
    {
        if (aiTarget != null && aiTarget != Me.Ped) { return false; }

        int wantedLevel = Me.WantedLevel;
        if (wantedLevel == 0) { return false; }

        // Example: flee at 2 and lower, never flee at 4 and higher; wanted 1 flees, 5 stays, and 3
        // falls through to the zone and response checks below.
        if (wantedLevel <= this.ThisAiData.FleesAtThisWantedLevelAndLower) { return true; }

        if (wantedLevel >= this.ThisAiData.DontFleeAtThisWantedLevelAndHigher) { return false; }

        // An empty zone list skips this check; otherwise being inside a listed response geography
        // blocks fleeing.
        if (this.ThisAiData.DontFleeInResponseZones.Count > 0 && this.ThisAiData.DontFleeInResponseZones.Contains(SixStarResponse.GetResponseGeography(location, null)))
        {
            return false;
        }

        // Final decision is left to ShouldFleeFromResponseType, which subclasses may override.
        return this.ShouldFleeFromResponseType(SixStarResponse.GetResponseFlags(location, aiTarget));
    }

    /// <summary>
    /// Base rule: stay when the response at the location includes Heavy or SuperHeavy, flee for any
    /// other flags.
    /// </summary>
    protected virtual bool ShouldFleeFromResponseType(Enums.ResponseType flags)
    {
        if (flags.HasFlag(Enums.ResponseType.Heavy) || flags.HasFlag(Enums.ResponseType.SuperHeavy))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the pilot to its default behaviour and lets it react to events again; nothing is
    /// cleared while the current script task is Interrupted.
    /// </summary>
    protected void ResetDefaultTaskIfNecessary()
    {
        this.Pilot.BlockPermanentEvents = false;
        if (this.Pilot.CurrentScriptTaskStatus != ScriptTaskStatus.Interrupted)
        {
            this.Vehicle.ClearPrimaryTask();
            this.Pilot.Task.ClearAll();
            this.Pilot.SetPopulationType(EntityPopulationType.RandomAmbient, false, false);
            this.Pilot.ResetDefaultTask();
            Log.Write(Log.Level.VERBOSE, $"{this.Name} AI [{this.Vehicle.Handle}]: ", $"Restarting default task...");
        }
    }

    /// <summary>
    /// Locks the pilot onto Me.Ped while radar is active, the task is neither Flee nor Unalerted
    /// and EverybodyBackOff is off; once those conditions fail, the lock is released once.
    /// </summary>
    protected void LockRadarTarget()
    {
        if (this.Task != VehicleTask.Flee && this.Task != VehicleTask.Unalerted && SixStarResponse.RadarActive && !Me.Wanted.EverybodyBackOff)
        {
            if (!this.LockedPlayer)
            {
                this.Pilot.TargetLossResponse = TargetLossResponse.NeverLoseTarget;
                // When the pilot already fires this update, registering the threat is enough;
                // otherwise a combat task with siren is started.
                if (this.Pilot.GetResetFlag(PedResetFlagToggles.FiresAtPlayerThisUpdate))
                {
                    this.Pilot.RegisterThreat(Me.Ped);
                }
                else
                {
                    this.Vehicle.IsSirenActive = true;
                    this.Pilot.Task.Combat(Me.Ped, TaskCombatFlags.None, TaskThreatResponseFlags.ExtraReactionTime);
                    Log.Write(DebugAI, DebugLevel, $"{this.Name} AI [{this.Vehicle.Handle}]: ", "Attack");
                }
                
                // Task becomes Attack on either path, which ToggleWeapons later reads as being in
                // combat when a target override is given.
                this.Task = VehicleTask.Attack;
                this.LockedPlayer = true;
            }
        }
        else if (this.LockedPlayer)
        {
            // Release only restores target-loss behaviour; Task stays as it was.
            this.Pilot.TargetLossResponse = TargetLossResponse.ExitCombat;
            this.LockedPlayer = false;
        }
    }

    /// <summary>
    /// Within 20 m of the position counts as seen; past that, a vehicle Me is in decides through
    /// its IsWanted flag, and on foot the KillOnFootWhenInVeh reset flag decides, negated.
    /// </summary>
    protected bool CanPlayerBeSeenFromPosition(Vector3 position)
    {
        if (!Me.Player.IsPlaying) { return false; }
        if (Me.Wanted.EverybodyBackOff) { return false; }

        if (Me.Position.DistanceTo(position) <= 20f) { return true; }

        var playerVehicle = Me.Vehicle;
        if (playerVehicle != null)
        {
            return playerVehicle.IsWanted;
        }

        return !Me.Ped.GetResetFlag(PedResetFlagToggles.KillOnFootWhenInVeh);
    }

    /// <summary>
    /// Rate-limits shouting: with GameTime 10000 and an interval of 3000, the next shout needs a
    /// time above 13000, since a call at exactly 13000 is still skipped.
    /// </summary>
    protected void ShoutTargetLocation(Ped target)
    {
        int currentTime = Game.GameTime;

        if (currentTime <= this.TimeNextShoutForThreatLocation) { return; }

        this.Pilot.ShoutTargetLocation(target, 900f);

        this.TimeNextShoutForThreatLocation = currentTime + this.IntervalBetweenShoutsForThreatLocation;
    }

    /// <summary>
    /// Returns true when a ped near the target should be spared, which makes UpdateWeapon hold fire
    /// for that slot.
    /// </summary>
    private bool ShouldAvoidThisTarget(Ped ped, Ped source, Ped target, WeaponAIInfo weaponSetup)
    {
        // Injured peds never block firing.
        if (ped.IsInjured) { return false; }

        // Me.Ped sharing the target's vehicle does not block; otherwise the weapon's on-foot or
        // in-vehicle restriction may block, and failing that a wanted level at or below the
        // weapon's threshold blocks.
        if (ped == Me.Ped)
        {
            if (ped.IsSittingInVehicle())
            {
                if (ped.CurrentVehicle == target.CurrentVehicle) { return false; }
                
                if (weaponSetup.DisallowShootOnVehicleTarget) { return true; }
            }
            else if (weaponSetup.DisallowShootOnFootTarget)
            {
                return true;
            }

            return Me.WantedLevel <= weaponSetup.DisallowShootAtThisWantedLevelAndLower;
        }

        // Peds that threaten the shooter never block; for the rest, members of Me.Ped's group and
        // occupants of the target's own vehicle do not block, and others are protected only by the
        // matching on-foot or vehicle restriction.
        if (!source.IsThreatenedBy(ped))
        {
            if (target == Me.Ped && target.IsInGroup && ped.PedGroup == target.PedGroup) { return false; }

            if (!ped.IsSittingInVehicle()) { return weaponSetup.DisallowShootOnFootTarget; }
            if (ped.CurrentVehicle == target.CurrentVehicle) { return false; }

            return weaponSetup.DisallowShootOnVehicleTarget;
        }

        return false;
    }

    protected virtual void ManageWeapons() { }

    /// <summary>
    /// Base seeing range, scaled by AirMultiplier when the target (override, then the shooter's
    /// combat target, then Me.Ped), or the vehicle it sits in, is airborne.
    /// </summary>
    protected float GetWeaponRange(WeaponAIInfo weaponSetup, Ped pShooter, Ped pTargetOverride = null)
    {
        float wpSeeingRange = weaponSetup.SeeingRange;

        // Example: range 300 with multiplier 1.5 becomes 450 against an airborne target; a
        // multiplier of exactly 1 skips the target lookup.
        if (weaponSetup.AirMultiplier != 1f)
        {
            var trgt = pTargetOverride ?? pShooter.CombatTarget ?? Me.Ped;
            if (trgt.IsUsable())
            {
                if ((trgt.CurrentVehicle != null) ? trgt.CurrentVehicle.IsInAir : trgt.IsInAir)
                {
                    wpSeeingRange *= weaponSetup.AirMultiplier;
                }
            }
        }

        // Clamped at zero so a negative range or multiplier cannot give a negative seeing range.
        return System.Math.Max(wpSeeingRange, 0f);
    }

    /// <summary>
    /// Runs once per update: gathers the situation, then sets each configured slot's ammo
    /// restriction and selection flag; pTargetOverride replaces combat targets and LOSOverride
    /// marks targets as seen without combat.
    /// </summary>
    protected void ToggleWeapons(Ped pTargetOverride = null, bool LOSOverride = false)
    {
        if (!Loadout.PrimaryWeaponSetup.HasValue) { return; }
        
        // All slots start unselectable, so slots without a setup stay false.
        for (int idx = 0; idx < this.CanSelectWeapon.Length; idx++)
        {
            this.CanSelectWeapon[idx] = false;
        }
        
        var info = new SituationInfo
        {
            CurrentPosition = this.Vehicle.Position
        };

        info.Pilot.Ped = this.Pilot;
        info.Pilot.InCombat = this.Pilot.IsHealthy() && this.Pilot.GetResetFlag(PedResetFlagToggles.FiresAtPlayerThisUpdate);

        // With an override target, combat status comes from Task being Attack rather than from the
        // pilot firing this update.
        if (pTargetOverride.IsUsable())
        {
            info.PrimaryTarget.Ped = pTargetOverride;
            info.Pilot.InCombat = this.Task == VehicleTask.Attack;
        }
        else
        {
            info.PrimaryTarget.Ped = info.Pilot.InCombat ? this.Pilot.CombatTarget : null;
        }

        // Without a combat target the snapshot still describes Me.Ped, so every later field is
        // filled.
        info.PrimaryTarget.Ped = info.PrimaryTarget.Ped ?? Me.Ped;
        info.PrimaryTarget.Position = info.PrimaryTarget.Ped.Position;
        info.PrimaryTarget.Distance = info.CurrentPosition.DistanceTo(info.PrimaryTarget.Position);

        info.PrimaryTarget.IsPlayer = info.PrimaryTarget.Ped == Me.Ped;
        info.PrimaryTarget.IsInjured = info.PrimaryTarget.Ped.IsInjured;
        info.PrimaryTarget.IsArrested = info.PrimaryTarget.IsPlayer && info.PrimaryTarget.Ped.IsTaskActive(TaskType.CTaskBusted);
        info.PrimaryTarget.IsInVehicle = info.Pilot.InCombat && info.PrimaryTarget.Ped.IsSittingInVehicle();
        info.PrimaryTarget.IsIgnored = info.PrimaryTarget.IsPlayer && (Me.Wanted.EverybodyBackOff || Me.Wanted.PoliceBackOff);
        // Line of sight is taken from combat status; no ray check is made here.
        info.PrimaryTarget.CanBeSeen = info.Pilot.InCombat || LOSOverride;

        if (this.ThisAiData.SecondaryGunner)
        {
            info.Gunner.Ped = this.Gunner;
            if (this.Gunner.IsHealthy())
            {
                info.Gunner.InCombat = this.Gunner.GetResetFlag(PedResetFlagToggles.FiresAtPlayerThisUpdate);

                if (pTargetOverride.IsUsable())
                {
                    info.SecondaryTarget.Ped = pTargetOverride;
                    info.Gunner.InCombat = this.Task == VehicleTask.Attack;
                }
                else
                {
                    info.SecondaryTarget.Ped = info.Gunner.InCombat ? this.Gunner.CombatTarget : null;
                }

                info.SecondaryTarget.Ped = info.SecondaryTarget.Ped ?? Me.Ped;
                // When both shooters aim at the same ped the primary snapshot is copied, then
                // CanBeSeen is recomputed for the gunner's own combat status.
                if (info.PrimaryTarget.Ped == info.SecondaryTarget.Ped)
                {
                    info.SecondaryTarget = info.PrimaryTarget;
                }
                else
                {
                    info.SecondaryTarget.Position = info.SecondaryTarget.Ped.Position;
                    info.SecondaryTarget.Distance = info.CurrentPosition.DistanceTo(info.SecondaryTarget.Position);

                    info.SecondaryTarget.IsPlayer = info.SecondaryTarget.Ped == Me.Ped;
                    info.SecondaryTarget.IsInjured = info.SecondaryTarget.Ped.IsInjured;
                    info.SecondaryTarget.IsArrested = info.SecondaryTarget.IsPlayer && info.SecondaryTarget.Ped.IsTaskActive(TaskType.CTaskBusted);
                    info.SecondaryTarget.IsInVehicle = info.Gunner.InCombat && info.SecondaryTarget.Ped.IsSittingInVehicle();
                    info.SecondaryTarget.IsIgnored = info.SecondaryTarget.IsPlayer && (Me.Wanted.EverybodyBackOff || Me.Wanted.PoliceBackOff);
                }

                info.SecondaryTarget.CanBeSeen = info.Gunner.InCombat || LOSOverride;
            }
        }
        
        // Wanted level only matters for Me.Ped, so it is zero when neither target is Me.Ped.
        info.WantedLevel = (info.PrimaryTarget.IsPlayer || info.SecondaryTarget.IsPlayer)
            ? Me.WantedLevel
            : 0;

        // Only the primary and secondary setups' flags trigger this check; with the pilot out of
        // combat the distance counts as 0, so AvoidFriendlyFire is set.
        if (this.Loadout.PrimaryWeaponSetup.GetValueOrDefault().EnhancedFriendlyFireAvoidance ||
            this.Loadout.SecondaryWeaponSetup.GetValueOrDefault().EnhancedFriendlyFireAvoidance)
        {
            // Example: pilot in combat at 40 m gathers peds within 10 m of the target for a
            // per-ped check, while 12 m blocks friendly-fire-sensitive weapons outright.
            if ((info.Pilot.InCombat ? info.PrimaryTarget.Distance : 0f) < 15f)
            {
                info.AvoidFriendlyFire = true;
            }
            else
            {
                info.PedsAroundTarget = World.GetNearbyPeds(info.PrimaryTarget.Ped, 10f);
            }
        }

        // Only the first two slots get the per-ped friendly-fire scan; the other four rely on
        // CanShootWithWeapon alone.
        if (Loadout.PrimaryWeaponSetup.HasValue) { CanSelectWeapon[0] = UpdateWeapon(Loadout.PrimaryWeaponSetup.Value, info, true); }
        if (Loadout.SecondaryWeaponSetup.HasValue) { CanSelectWeapon[1] = UpdateWeapon(Loadout.SecondaryWeaponSetup.Value, info, true); }
        if (Loadout.TertiaryWeaponSetup.HasValue) { CanSelectWeapon[2] = UpdateWeapon(Loadout.TertiaryWeaponSetup.Value, info); }
        if (Loadout.QuaternaryWeaponSetup.HasValue) { CanSelectWeapon[3] = UpdateWeapon(Loadout.QuaternaryWeaponSetup.Value, info); }
        if (Loadout.QuinaryWeaponSetup.HasValue) { CanSelectWeapon[4] = UpdateWeapon(Loadout.QuinaryWeaponSetup.Value, info); }
        if (Loadout.SenaryWeaponSetup.HasValue) { CanSelectWeapon[5] = UpdateWeapon(Loadout.SenaryWeaponSetup.Value, info); }
    }

    /// <summary>
    /// Decides one slot's state: writes its ammo restriction, reapplies shooter parameters when it
    /// is the selected weapon, and returns whether its target checks passed, ignoring line of sight
    /// and selection.
    /// </summary>
    private bool UpdateWeapon(WeaponAIInfo weaponSetup, SituationInfo info, bool checkFriendlyFire = false)
    {
        var carWeapon = this.LastWeaponSelected;
        bool avoidFriendlyFire = !this.CanShootWithWeapon(weaponSetup, info, info.Pilot, info.PrimaryTarget);
        bool canShootWeapon = !avoidFriendlyFire && info.PrimaryTarget.CanBeSeen;
        bool secondaryGunner = false;

        // Gunner-owned weapons are judged against the gunner and its target only when the vehicle
        // has a secondary gunner; otherwise they use the pilot's values.
        if (this.ThisAiData.SecondaryGunner && weaponSetup.WeaponOwner == Enums.WeaponOwnership.SecondaryGunner)
        {
            carWeapon = this.LastWeaponSelectedGunner;
            avoidFriendlyFire = !this.CanShootWithWeapon(weaponSetup, info, info.Gunner, info.SecondaryTarget);
            canShootWeapon = !avoidFriendlyFire && info.SecondaryTarget.CanBeSeen;
            secondaryGunner = true;
        }
        else if (!avoidFriendlyFire && weaponSetup.EnhancedFriendlyFireAvoidance && checkFriendlyFire)
        {
            // Any single nearby ped that ShouldAvoidThisTarget protects blocks the slot.
            foreach (Ped ped in info.PedsAroundTarget)
            {
                if (this.ShouldAvoidThisTarget(ped, this.Pilot, info.PrimaryTarget.Ped, weaponSetup))
                {
                    avoidFriendlyFire = true;
                    break;
                }
            }
            
            canShootWeapon = !avoidFriendlyFire && info.PrimaryTarget.CanBeSeen;
        }
        
        // Only the weapon currently selected for that shooter may fire, so at most one pilot slot
        // and one gunner slot are enabled at once, with unselected slots set to 0.
        canShootWeapon &= carWeapon?.Weapon == weaponSetup.Weapon;

        // Allowed slots get -1, the value MarkVehicleAsNoLongerNeeded writes to every slot on
        // release; blocked slots get 0.
        this.Vehicle.SetWeaponRestrictedAmmo(weaponSetup.WeaponIndex, canShootWeapon ? -1 : 0);

        // Shooter parameters follow the selected weapon even when firing is refused, which clears
        // the last-shot record.
        if (carWeapon?.Weapon == weaponSetup.Weapon)
        {
            this.SetShooterParameters(weaponSetup, canShootWeapon, secondaryGunner);
        }
        
        return !avoidFriendlyFire;
    }

    /// <summary>
    /// Gate checks in order: shooter in combat, target not injured, arrested or ignored, on-foot
    /// and vehicle restrictions, outright friendly-fire block, wanted threshold, then range.
    /// </summary>
    private bool CanShootWithWeapon(WeaponAIInfo weapon, SituationInfo info, ShooterInfo shooter, TargetInfo target)
    {
        if (!shooter.InCombat) { return false; }
        if (target.IsInjured) { return false; }
        if (target.IsArrested) { return false; }
        if (target.IsIgnored) { return false; }

        if (weapon.DisallowShootOnFootTarget && !target.IsInVehicle) { return false; }
        if (weapon.DisallowShootOnVehicleTarget && target.IsInVehicle) { return false; }

        if (weapon.EnhancedFriendlyFireAvoidance && info.AvoidFriendlyFire) { return false; }
        // Example: threshold 2 blocks firing at Me.Ped at wanted levels 0 to 2 and allows it from
        // 3.
        if (target.IsPlayer && info.WantedLevel <= weapon.DisallowShootAtThisWantedLevelAndLower) { return false; }

        // Range uses the same airborne scaling as the shooter's seeing range.
        if (target.Distance > this.GetWeaponRange(weapon, shooter.Ped, target.Ped)) { return false; }

        return true;
    }

    /// <summary>
    /// Switches the owning ped to this weapon; gunner weapons are skipped when the gunner is
    /// unusable.
    /// </summary>
    protected void SetWeapon(WeaponAIInfo? weapon, bool bCanSelectWeapon)
    {
        if (!weapon.HasValue) { return; }

        bool bGunner = false;
        Ped ped = this.Pilot;

        var w = weapon.Value;
        if (w.WeaponOwner == Enums.WeaponOwnership.SecondaryGunner)
        {
            bGunner = true;
            ped = this.Gunner;
            if (!ped.IsUsable()) { return; }
        }

        // The first selection always switches; after that, it needs bCanSelectWeapon and either a
        // different weapon from the last one or a ped whose current vehicle weapon has drifted
        // from it.
        if (!bGunner ?
            this.LastWeaponSelected.HasValue ? bCanSelectWeapon && (LastWeaponSelected?.Weapon != w.Weapon || ped.VehicleWeapon != w.Weapon) : true :
            this.LastWeaponSelectedGunner.HasValue ? bCanSelectWeapon && (LastWeaponSelectedGunner?.Weapon != w.Weapon || ped.VehicleWeapon != w.Weapon) : true)
        {
            ped.CanSwitchWeapons = true;
            ped.VehicleWeapon = w.Weapon;
            ped.CanSwitchWeapons = false;
            // The selection is recorded only when the ped reports the vehicle-weapon firing
            // pattern flag; otherwise the failure is logged and the next call tries again.
            if (ped.GetResetFlag(PedResetFlagToggles.UsesVehicleWeaponFiringPattern))
            {
                ped.FiringPattern = w.FiringPattern;
                Log.Write(Log.Level.VERBOSE, $"{this.Name} AI [{this.Vehicle.Handle}]: ", $"Switched to this weapon: {w.Weapon}");
                
                if (bGunner)
                {
                    this.LastWeaponSelectedGunner = w;
                }
                else
                {
                    this.LastWeaponSelected = w;
                }
                    
                return;
            }
            
            Log.Write(Log.Level.VERBOSE, $"{this.Name} AI [{this.Vehicle.Handle}]: ", $"Failed to switch to this weapon: {w.Weapon}");
        }
    }

    /// <summary>
    /// Applies or withdraws firing parameters for one shooter; when firing is allowed it keeps cop
    /// variable updates blocked, and when refused it clears the last-shot record and unblocks them.
    /// </summary>
    protected void SetShooterParameters(WeaponAIInfo weaponSetup, bool bCanShootWeapon, bool bGunner = false)
    {
        var ped = bGunner ? this.Gunner : this.Pilot;
        if (!ped.IsUsable()) { return; }

        if (bCanShootWeapon)
        {
            ped.GetIntelligence()?.BlockCopVariablesUpdate();

            // Parameters are rewritten only when the weapon differs from the last one configured,
            // which avoids redoing the work every update.
            if (bGunner ?
                (this.LastWeaponShotGunner?.Weapon != weaponSetup.Weapon) :
                (this.LastWeaponShot?.Weapon != weaponSetup.Weapon))
            {
                Log.Write(Log.Level.VERBOSE, $"{this.Name} AI [{this.Vehicle.Handle}]: ", "Configuring Weapon Parameters...");
                if (ped.VehicleWeapon != weaponSetup.Weapon)
                {
                    ped.CanSwitchWeapons = true;
                    ped.VehicleWeapon = weaponSetup.Weapon;
                    ped.CanSwitchWeapons = false;
                    if (ped.GetResetFlag(PedResetFlagToggles.UsesVehicleWeaponFiringPattern))
                    {
                        ped.FiringPattern = weaponSetup.FiringPattern;
                        Log.Write(Log.Level.VERBOSE, $"{this.Name} AI [{this.Vehicle.Handle}]: ", "Weapon reselected");
                    }
                    else
                    {
                        Log.Write(Log.Level.VERBOSE, $"{this.Name} AI [{this.Vehicle.Handle}]: ", "Failed to reselect weapon!");
                    }
                }

                ped.SeeingRange = this.GetWeaponRange(weaponSetup, ped);
                // Clamped to the 0–1000 and 0–100 ranges: a ShootRate of 1500 becomes 1000 and an
                // Accuracy of -5 becomes 0.
                ped.ShootRate = System.Math.Max(System.Math.Min(weaponSetup.ShootRate, 1000), 0);
                ped.Accuracy = System.Math.Max(System.Math.Min(weaponSetup.Accuracy, 100), 0);

                if (bGunner)
                {
                    this.LastWeaponShotGunner = weaponSetup;
                }
                else
                {
                    this.LastWeaponShot = weaponSetup;
                }

                if (MySettings.Debug && MySettings.LogPrintLevel == Log.Level.VERBOSE)
                {
                    Log.Write(Log.Level.VERBOSE, $"{this.Name} AI [{this.Vehicle.Handle}]: ", $"Weapon Selected: {(int)ped.VehicleWeapon}");
                    Log.Write(Log.Level.VERBOSE, $"{this.Name} AI [{this.Vehicle.Handle}]: ", $"Seeing Range: {ped.SeeingRange}");
                    Log.Write(Log.Level.VERBOSE, $"{this.Name} AI [{this.Vehicle.Handle}]: ", $"Accuracy: {ped.Accuracy}");
                    Log.Write(Log.Level.VERBOSE, $"{this.Name} AI [{this.Vehicle.Handle}]: ", $"Firing Pattern: {ped.FiringPattern}");
                }
            }
        }
        else
        {
            if (bGunner)
            {
                this.LastWeaponShotGunner = null;
            }
            else
            {
                this.LastWeaponShot = null;
            }

            ped.GetIntelligence()?.UnblockCopVariablesUpdate();
        }
    }

    //---

    protected abstract void TaskSearch();

    public abstract void Update();

    /// <summary>
    /// A forced call always runs and also lifts every seat-weapon ammo restriction; a non-forced
    /// call runs only once and leaves restrictions as they are.
    /// </summary>
    protected virtual void MarkVehicleAsNoLongerNeeded(bool force = true)
    {
        if (this.Vehicle == null) { return; }
        if (!force && this.MarkedVehicleAsNoLongerNeeded) { return; }

        this.Vehicle.SetPopulationType(EntityPopulationType.RandomAmbient, false, true);
        this.MarkedVehicleAsNoLongerNeeded = true;

        if (force && this.Vehicle.IsUsable() && this.Vehicle.HandlingData.VehicleWeaponHandlingData != null)
        {
            for (int i = 0; i < this.Vehicle.HandlingData.VehicleWeaponHandlingData.WeaponHash.Length; i++)
            {
                this.Vehicle.SetWeaponRestrictedAmmo(i, -1);
            }
        }
    }

    /// <summary>
    /// Releases a ped once, using the set to drop repeats; the population change happens even for
    /// an unusable ped, but the rest needs a usable one.
    /// </summary>
    protected virtual void MarkOccupantAsNoLongerNeeded(Ped ped)
    {
        if (!this.MarkedAsNoLongerNeeded.Add(ped)) { return; }
        
        ped.SetPopulationType(EntityPopulationType.RandomAmbient, false, true);

        if (!ped.IsUsable()) { return; }

        ped.BlockPermanentEvents = false;
        ped.CanSwitchWeapons = true;
        ped.FiringPattern = unchecked((FiringPattern)0xD6FF6D61);

        ped.GetIntelligence()?.UnblockCopVariablesUpdate();

        // Releasing the pilot also forgets its weapon records, resets Task to None and undoes
        // subclass pilot attributes, so reacquiring it starts clean.
        if (this.Pilot == ped)
        {
            this.LastWeaponShot = null;
            this.LastWeaponSelected = null;
            this.Task = VehicleTask.None;
            this.UnsetPilotAttributes();
        }

        if (this.Gunner == ped)
        {
            this.LastWeaponShotGunner = null;
            this.LastWeaponSelectedGunner = null;
        }
    }

    /// <summary>
    /// Full teardown: vehicle, both occupants and the spawn link are released before Dispose is
    /// set, which makes CanUpdate return false from then on.
    /// </summary>
    public void MarkAsNoLongerNeeded()
    {
        this.MarkVehicleAsNoLongerNeeded();
        this.MarkOccupantAsNoLongerNeeded(this.Pilot);
        this.MarkOccupantAsNoLongerNeeded(this.Gunner);

        if (this.SpawnedIn)
        {
            this.Spawned.AIManager = null;
        }

        this.Dispose = true;
        // A pilot still healthy and driving is sent off through TaskFlee.
        if (this.Vehicle.IsUsable() && this.Vehicle.Driver == this.Pilot && this.Pilot.IsHealthy())
        {
            this.TaskFlee();
        }
    }

    /// <summary>
    /// Returns whether this update may run, releasing or swapping crew as needed; checks run in
    /// order because each one assumes the ones before it passed.
    /// </summary>
    protected bool CanUpdate()
    {
        if (this.Dispose)
        {
            return false;
        }

        // A dead or missing vehicle ends the AI permanently.
        if (!this.Vehicle.IsAlive())
		{
            this.MarkVehicleAsNoLongerNeeded();
            this.MarkOccupantAsNoLongerNeeded(this.Pilot);
            this.MarkOccupantAsNoLongerNeeded(this.Gunner);
            Log.Write(false, Log.Level.VERBOSE, $"{this.Name} AI [{this.Vehicle.Handle}]: ", $"Vehicle is dead or no longer exists, deleting");

            if (this.SpawnedIn)
            {
                this.Spawned.AIManager = null;
            }

			this.Dispose = true;
			return false;
		}

        var driver = this.Vehicle.Driver;
		// Another ped drives: both current crew are released, then a healthy law-enforcement
		// driver of random population type is adopted as pilot; any other driver ends the AI.
		if (driver != null && driver != this.Pilot)
		{
            this.MarkOccupantAsNoLongerNeeded(this.Pilot);
            this.MarkOccupantAsNoLongerNeeded(this.Gunner);
            if (driver.IsHealthy() && driver.IsLawEnforcement() && driver.PopulationType.IsRandom(false))
            {
                this.Pilot = driver;
                // The new pilot cannot also be the gunner.
                this.Gunner = this.Gunner == driver ? null : this.Gunner;
                this.SetPilotAttributes();
                Log.Write(false, Log.Level.VERBOSE, $"{this.Name} AI [{this.Vehicle.Handle}]: ", $"New driver has been appointed for this vehicle!");
            }
            else
            {
                this.MarkVehicleAsNoLongerNeeded();
                Log.Write(false, Log.Level.VERBOSE, $"{this.Name} AI [{this.Vehicle.Handle}]: ", $"Another ped is driving this vehicle, deleting");

                if (this.SpawnedIn)
                {
                    this.Spawned.AIManager = null;
                }

                this.Dispose = true;
                return false;
            }
        }

        // A gunner that is unhealthy or has left the passenger seat is released; one still in
        // place is taken out of the set so that a later loss releases it again.
        if (this.Gunner != null)
        {
            if (!this.Gunner.IsHealthy() || this.Vehicle.GetPedOnSeat(VehicleSeat.Passenger) != this.Gunner)
            {
                this.MarkOccupantAsNoLongerNeeded(this.Gunner);
            }
            else
            {
                this.MarkedAsNoLongerNeeded.Remove(this.Gunner);
            }
        }

        // An unhealthy pilot stops this update but does not dispose, so a later valid driver can
        // still be adopted by the branch above; the vehicle release here is non-forced and happens
        // only once.
        if (!this.Pilot.IsHealthy())
        {
            this.MarkVehicleAsNoLongerNeeded(false);
            this.MarkOccupantAsNoLongerNeeded(this.Pilot);
            Log.Write(false, Log.Level.VERBOSE, $"{this.Name} AI [{this.Vehicle.Handle}]: ", $"Pilot is dead or no longer exists");
            return false;
        }
        
        // Reached only when the pilot is healthy but not driving, including an empty driver seat;
        // the subclass decides through AllowLeavingVehicle whether to keep updating.
        if (this.Pilot != driver)
        {
            this.MarkOccupantAsNoLongerNeeded(this.Pilot);
            Log.Write(false, Log.Level.VERBOSE, $"{this.Name} AI [{this.Vehicle.Handle}]: ", $"Pilot is not driving this vehicle");
            return this.AllowLeavingVehicle;
        }

        // A pilot released earlier and now driving again gets its attributes back.
        if (this.MarkedAsNoLongerNeeded.Remove(this.Pilot))
        {
            this.SetPilotAttributes();
        }

        return true;
    }
    
    /// <summary>
    /// Base flee only releases the vehicle to ambient population and stops a spawned vehicle from
    /// respawning; subclasses add the movement.
    /// </summary>
    protected virtual void TaskFlee(bool bForce = true)
    {
        this.Vehicle.SetPopulationType(EntityPopulationType.RandomAmbient, false, true);
        if (this.SpawnedIn)
        {
            this.Spawned.CanRespawn = false;
        }
    }
}
}
