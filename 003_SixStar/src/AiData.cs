/*
 * Holds AI configuration as plain public fields with no methods: a vehicle hash, target range
 * bounds, a cooldown and two weapon setups.
 */
using System.Collections.Generic;
using GTA.Math;

public class AiData
{
    public bool FleesWhenPlayerNotInCorrectVehicle;
    public WeaponSetup PrimaryWeaponSetup;
    public WeaponSetup SecondaryWeaponSetup;
    public int VehicleHash;
    public int CooldownRate = 1000;
    public Vector3 MaxTargetRange = Vector3.Zero;
    public Vector3 MinTargetRange = Vector3.Zero;
    public bool PilotGunner = true;
    public Enums.AIType Type = Enums.AIType.None;

    public class WeaponSetup
    {
        public class CombatAttribute
        {
            public Enums.CombatAttributes Attribute;
            public bool Enable = true;
        }

        public int Accuracy;
        /// <summary>
        /// No initializer, so this stays null until assigned.
        /// </summary>
        public List<CombatAttribute> CombatAttributes;
        public int FiringPattern;
        public int Rate;
        public int SeeingRange;
        public int Weapon;
        /// <summary>
        /// Defaults to 1.0f, while the other numeric fields here start at zero.
        /// </summary>
        public float AirMultiplier = 1.0f;
    }
}
