/*
 * Adds extension methods to the scripting library's game types so other code can query and change
 * peds, vehicles, props, weapons and transform matrices with one call. Most members pass the
 * entity's Handle and any arguments to Native.Call with a fixed function hash, and return its
 * result unchanged. The type holds no state. A few members do their work in managed code instead:
 * population-type classification, the law-enforcement and lethal-damage tests, blip lookup, and
 * matrix reads and writes that treat columns 0 to 3 as the side, forward, up and position axes.
 */
using System;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using SixStar;
using SixStar.Helpers;

public static class ExtraExtensions
{
    #region GTA.Entity
    /// <summary>
    /// A null entity counts as not alive instead of throwing, so callers need no separate null
    /// check.
    /// </summary>
    public static bool IsAlive(this Entity e)
        => e != null && e.IsAlive;
    #endregion

    #region GTA.Ped
    /// <summary>
    /// Healthy here means non-null and not injured, so a null ped gives false.
    /// </summary>
    public static bool IsHealthy(this Ped p)
        => p != null && !p.IsInjured;

    public static bool IsWaitingForWorldCollision(this Entity entity)
        => Native.Call<bool>(unchecked((Hash)(-3432869863766178161L)), entity.Handle);

    public static bool HasCollisionLoadedAroundEntity(this Entity entity)
        => Native.Call<bool>(unchecked((Hash)(-1628210274713783519L)), entity.Handle);

    /// <summary>
    /// RandomPatrol and Unknown count as persistent. RandomPatrol also satisfies IsRandom, so the
    /// two tests can both be true for one type.
    /// </summary>
    public static bool IsPersistent(this EntityPopulationType type)
        => type == EntityPopulationType.Mission 
            || type == EntityPopulationType.Permanent 
            || type == EntityPopulationType.RandomPermanent
            || type == EntityPopulationType.RandomPatrol
            || type == EntityPopulationType.Replay
            || type == EntityPopulationType.Cache
            || type == EntityPopulationType.Tool
            || type == EntityPopulationType.Unknown;

    /// <summary>
    /// With bNonPermanent left false, RandomPermanent counts as random. Passing true drops only
    /// that type, so RandomPatrol still returns true. Because &amp;&amp; binds tighter than ||, the
    /// flag affects only the last term.
    /// </summary>
    public static bool IsRandom(this EntityPopulationType type, bool bNonPermanent = false)
        => type == EntityPopulationType.RandomAmbient 
            || type == EntityPopulationType.RandomParked
            || type == EntityPopulationType.RandomPatrol
            || type == EntityPopulationType.RandomScenario
            || !bNonPermanent && type == EntityPopulationType.RandomPermanent;

    /// <summary>
    /// Checks if this population type is valid for the entity type.
    /// </summary>
    /// <returns><see langword="true"/> is valid, <see langword="false"/> if otherwise.</returns>
    public static bool IsValidForEntityType(this EntityPopulationType type, EntityType entitytype) => type switch
    {
        EntityPopulationType.RandomPermanent => true,
        EntityPopulationType.RandomScenario => true,
        EntityPopulationType.RandomAmbient => true,
        EntityPopulationType.Mission => true,
        EntityPopulationType.RandomParked => entitytype == EntityType.Vehicle,
        _ => false,
    };

    /// <summary>
    /// Only the Cop, Swat and Army ped types count; any other type returns false.
    /// </summary>
    public static bool IsLawEnforcement(this Ped ped)
    {
        var type = ped.PedType;
        return type == PedType.Cop || type == PedType.Swat || type == PedType.Army;
    }

    /// <summary>
    /// The TaskType is cast to int before the call, so the native receives the raw numeric task id.
    /// </summary>
    public static bool IsTaskActive(this Ped ped, TaskType taskId)
        => Native.Call<bool>(unchecked((Hash)(-5731389963444272811L)), ped.Handle, (int)taskId);

    public static void ResetDefaultTask(this Ped ped)
        => Native.Call((Hash)6989784323272688942L, ped.Handle);

    public static void ForceToOpenParachute(this Ped ped)
        => Native.Call((Hash)1649494491004346913L, ped.Handle);

    public static void ResetLastVehicle(this Ped ped)
        => Native.Call(unchecked((Hash)(-4932030039357269829L)), ped.Handle);

    public static void RegisterThreat(this Ped ped, Ped target)
        => Native.Call((Hash)3397360839466220450L, ped.Handle, target.Handle);

    public static void SetAllowVehiclesOverride(this Ped ped, bool bAllowVehicleUse)
        => Native.Call((Hash)4324172950841413337L, ped.Handle, bAllowVehicleUse);

    public static void SetDefaultRelationshipGroup(this Ped ped, RelationshipGroup group)
        => Native.Call(unchecked((Hash)(-5930130175365244440L)), ped.Handle, group.Hash);

    public static void ShouldPlayNormalScenarioExit(this Ped ped)
        => Native.Call(unchecked((Hash)(-6653741223143351400L)), ped.Handle);

    public static void SetToInformRespectedFriends(this Ped ped, float fMaxInformDistance, int iMaxFriendsToInform)
        => Native.Call((Hash)1236592994736994059L, ped.Handle, fMaxInformDistance, iMaxFriendsToInform);

    public static void SetWillOnlyAttackWantedPlayer(this Ped ped, bool bToggle)
        => Native.Call((Hash)4509925950448681516L, ped.Handle, bToggle);

    public static void SetChanceOfFiringBlanks(this Ped ped, float fMin, float fMax)
        => Native.Call(unchecked((Hash)(-8973314015739164291L)), ped.Handle, fMin, fMax);

    public static void SetParachuteTintIndex(this Ped ped, int index)
        => Native.Call((Hash)3692891062518116742L, ped.Handle, index);

    public static void SetDriverRacingModifier(this Ped ped, float modifier)
        => Native.Call(unchecked((Hash)(-2389811225922588009L)), ped.Handle, modifier);

    /// <summary>
    /// Both flags default to false, so a plain call requests neither the pre-camera update nor a
    /// zero timestep.
    /// </summary>
    public static void ForceAIAndAnimationUpdate(this Ped ped, bool bForceAIPreCameraUpdate = false, bool bForceZeroTimestep = false)
        => Native.Call((Hash)2452284214444829210L, ped.Handle, bForceAIPreCameraUpdate, bForceZeroTimestep);

    public static void AddVehicleCombatSubtask(this Ped ped, Ped target)
        => Native.Call(unchecked((Hash)(-8794295617645075329L)), ped.Handle, target.Handle);

    public static bool IsFacingPed(this Ped source, Ped target, float angle)
        => Native.Call<bool>(unchecked((Hash)(-2948087700947445085L)), source.Handle, target.Handle, angle);

    /// <summary>
    /// Each -1 default is passed to the native unchanged rather than replaced in managed code.
    /// </summary>
    public static bool IsTargetInPerceptionArea(this Ped source, Ped target, float angle = -1f, float range = -1f, float peripheralAngle = -1f, float peripheralRange = -1f)
        => Native.Call<bool>((Hash)434726530479457705L, source.Handle, target.Handle, angle, range, peripheralAngle, peripheralRange);

    public static bool CanSeeOtherPed(this Ped source, Ped target, IntersectFlags LOSFlags = IntersectFlags.Map | IntersectFlags.Objects)
    {
        // Order matters here. The line-of-sight check runs only when the target is inside the
        // perception area, which is computed with the -1 defaults. LOSFlags applies only to that
        // second check.
        return source.IsTargetInPerceptionArea(target) && source.HasClearLineOfSightToAdjustForCover(target, LOSFlags);
    }

    /// <summary>
    /// Gets whether a Ped has an AI blip
    /// </summary>
    public static bool HasAIBlip(this Ped ped)
        => Native.Call<bool>((Hash)1565261421563766765L, ped.Handle);

    /// <summary>
    /// Sets whether a Ped has an AI blip
    /// </summary>
    public static void SetAIBlip(this Ped ped, bool toggle)
        => Native.Call(unchecked((Hash)(-3239125110987335499L)), ped.Handle, toggle);

    /// <summary>
    /// Returns the associated AI blip if one exists
    /// </summary>
    public static Blip GetAIBlip(this Ped ped)
    {
        // Without an AI blip the method returns null before any handle lookup, so callers must
        // null-check the result.
        if (!HasAIBlip(ped))
            return null;

        // Peds in a vehicle and peds on foot use different natives to fetch the blip handle. The
        // int result is wrapped directly in a Blip.
        if (ped.IsInVehicle())
            return new Blip(Native.Call<int>((Hash)6203541990188666856L, ped.Handle));

        return new Blip(Native.Call<int>((Hash)8996278909784906796L, ped.Handle));
    }
    #endregion

    #region GTA.Vehicle
    public static void ClearPrimaryTask(this Vehicle vehicle)
        => Native.Call(unchecked((Hash)(-2613079387900067545L)), vehicle.Handle);

    /// <summary>
    /// The native takes its arguments in a different order from this method's parameters: the
    /// disable flag first, then the weapon, the vehicle handle and the driver handle.
    /// </summary>
    public static void DisableVehicleWeapon(this Vehicle vehicle, Ped driver, VehicleWeaponHash weapon, bool disable)
        => Native.Call(unchecked((Hash)(-793642407607871402L)), disable, weapon, vehicle.Handle, driver.Handle);

    public static int GetLayout(this Vehicle vehicle)
        => Native.Call<int>((Hash)2941832761766075480L, vehicle.Handle);

    /// <summary>
    /// The seat value is shifted up by one before the call; for example, a seat value of -1 is
    /// passed as 0.
    /// </summary>
    public static Vector3 GetEntryPointPosition(this Vehicle vehicle, VehicleSeat seat)
        => Native.Call<Vector3>(unchecked((Hash)(-4587152440445633117L)), vehicle.Handle, (int)seat + 1);

    /// <summary>
    /// The checks run in order and stop early. Null gives false. Then, only when upsideDown is
    /// true, an upside-down vehicle gives false without calling the native. Otherwise the native
    /// decides, with onFire passed through. Example: upsideDown=true on a flipped car returns
    /// false.
    /// </summary>
    public static bool IsDriveable(this Vehicle vehicle, bool upsideDown = false, bool onFire = true)
        => vehicle != null 
            && (!upsideDown || !vehicle.IsUpsideDown) 
            && Native.Call<bool>((Hash)5486543479196481881L, vehicle.Handle, onFire);

    /// <summary>
    /// Unlike GetEntryPointPosition, this method passes the seat value unshifted, and the ped
    /// handle comes before the vehicle handle.
    /// </summary>
    public static bool IsEntryPointForSeatClear(this Vehicle vehicle, Ped ped, VehicleSeat seat, bool checkSide = false, bool leftSide = false)
        => Native.Call<bool>((Hash)7175414981322189399L, ped.Handle, vehicle.Handle, (int)seat, checkSide, leftSide);

    public static bool IsAnyPedRappelingFromHeli(this Vehicle vehicle)
        => Native.Call<bool>((Hash)2962866341200953063L, vehicle.Handle);

    public static void SetHasBeenDrivenFlag(this Vehicle vehicle, bool flag)
        => Native.Call((Hash)160312516739012764L, vehicle.Handle, flag);

    public static void SetWeaponRestrictedAmmo(this Vehicle vehicle, int weaponIndex, int ammoConstraint)
        => Native.Call((Hash)4957653164232974502L, vehicle.Handle, weaponIndex, ammoConstraint);

    public static void SetAllowHomingMissileLockon(this Vehicle vehicle, bool toggle)
        => Native.Call((Hash)9038612572300981920L, vehicle.Handle, toggle);

    public static void SetArriveDistanceOverrideForVehiclePersuitAttack(this Vehicle vehicle, float distance)
        => Native.Call((Hash)145792176621802219L, vehicle.Handle, distance);

    public static void SetBrokenPartsDontAffectAIHandling(this Vehicle vehicle, bool toggle)
        => Native.Call(unchecked((Hash)(-4368023229191276632L)), vehicle.Handle, toggle);

    #endregion

    #region GTA.Prop
    public static bool PlaceOnGround(this Prop prop)
        => Native.Call<bool>((Hash)6388445041372756643L, prop.Handle);

    public static void ForceVehiclesToAvoid(this Prop prop, bool toggle)
        => Native.Call((Hash)8643321571544708010L, prop.Handle, toggle);

    public static void ActivatePhysicsOnUnfrozen(this Prop prop, bool toggle)
        => Native.Call((Hash)4639050633478990581L, prop.Handle, toggle);

    #endregion

    #region GTA.WeaponHash

    /// <returns><see langword="true"/> if weapon is bullet, explosive, fire, electric or smoke, otherwise false</returns>
    public static bool IsLetalWeapon(this WeaponHash weapon)
        => weapon.GetDamageType().IsLetalDamageType();

    /// <returns><see langword="true"/> if weapon is bullet, explosive, fire, electric or smoke, otherwise false</returns>
    public static bool IsLetalWeapon(this Weapon weapon)
        => weapon.Hash.IsLetalWeapon();

    /// <returns><see langword="true"/> if weapon is bullet, explosive, fire, electric or smoke, otherwise false</returns>
    public static bool IsLetalWeapon(this VehicleWeaponHash weapon)
        => weapon.GetDamageType().IsLetalDamageType();

    /// <summary>
    /// Both GetDamageType overloads call the same native and cast its int result to
    /// WeaponDamageType. A value with no named member is kept as a raw number.
    /// </summary>
    public static WeaponDamageType GetDamageType(this WeaponHash weapon)
        => (WeaponDamageType)Native.Call<int>((Hash)4314654132534227717L, weapon);

    public static WeaponDamageType GetDamageType(this VehicleWeaponHash weapon)
        => (WeaponDamageType)Native.Call<int>((Hash)4314654132534227717L, weapon);

    /// <returns><see langword="true"/> if weapon is bullet, explosive, fire, electric or smoke, otherwise false</returns>
    public static bool IsLetalDamageType(this WeaponDamageType damageType)
    {
        // Any damage type not listed, including unnamed values, falls to the default branch and
        // counts as non-lethal.
        switch (damageType)
        {
            case WeaponDamageType.Bullet:
            case WeaponDamageType.Explosive:
            case WeaponDamageType.Fire:
            case WeaponDamageType.Electric:
            case WeaponDamageType.Smoke:
                return true;
            default:
                return false;
        }
    }
    #endregion

    #region GTA.Math.Matrix

    /// <summary>
    /// The matrix is read column by column: column 0 is the side axis, 1 forward, 2 up and 3 the
    /// position. Each getter copies rows 0 to 2 of its column.
    /// </summary>
    public static Vector3 GetSide(this Matrix matrix)
        => new Vector3 { X = matrix[0, 0], Y = matrix[1, 0], Z = matrix[2, 0] };

    public static Vector3 GetForward(this Matrix matrix)
        => new Vector3 { X = matrix[0, 1], Y = matrix[1, 1], Z = matrix[2, 1] };

    public static Vector3 GetUp(this Matrix matrix)
        => new Vector3 { X = matrix[0, 2], Y = matrix[1, 2], Z = matrix[2, 2] };

    public static Vector3 GetPosition(this Matrix matrix)
        => new Vector3 { X = matrix[0, 3], Y = matrix[1, 3], Z = matrix[2, 3] };

    public static Vector3 GetEulerRotation(this Matrix matrix)
    {
        // X comes from the arcsine of the forward axis's Z component. Y and Z come from atan2 of
        // other axis components, and each value is passed through Geometry.ToDeg. Example: for the
        // identity matrix all three inputs give 0, so the result is (0, 0, 0).
        return new Vector3
        {
            X = Geometry.ToDeg(Geometry.ASin(matrix[2, 1])),
            Y = Geometry.ToDeg(Geometry.ATan2(-matrix[2, 0], matrix[2, 2])),
            Z = Geometry.ToDeg(Geometry.ATan2(-matrix[0, 1], matrix[1, 1]))
        };
    }

    /// <summary>
    /// The ref receiver lets the setter change the caller's Matrix in place; without ref the struct
    /// would be copied and the write lost. Only rows 0 to 2 of the column are written, and row 3 is
    /// left untouched.
    /// </summary>
    public static void SetSide(this ref Matrix matrix, Vector3 vector)
    {
        matrix[0, 0] = vector.X;
        matrix[1, 0] = vector.Y;
        matrix[2, 0] = vector.Z;
    }

    /// <summary>
    /// Writes column 1, the same cells GetForward reads.
    /// </summary>
    public static void SetForward(this ref Matrix matrix, Vector3 vector)
    {
        matrix[0, 1] = vector.X;
        matrix[1, 1] = vector.Y;
        matrix[2, 1] = vector.Z;
    }

    /// <summary>
    /// Writes column 2, matching GetUp.
    /// </summary>
    public static void SetUp(this ref Matrix matrix, Vector3 vector)
    {
        matrix[0, 2] = vector.X;
        matrix[1, 2] = vector.Y;
        matrix[2, 2] = vector.Z;
    }

    /// <summary>
    /// Writes column 3, matching GetPosition. The axis columns keep their values.
    /// </summary>
    public static void SetPosition(this ref Matrix matrix, Vector3 vector)
    {
        matrix[0, 3] = vector.X;
        matrix[1, 3] = vector.Y;
        matrix[2, 3] = vector.Z;
    }

    #endregion
}
