/*
 * Holds what is needed to spawn a ped: model, health, armour and component-based armour, clothing
 * components and props, blip, seat and stripping flags. It also holds weighted weapon sets.
 * WeaponSet wraps a WeightedList of SSRWeapon and can add a weapon from an object, a numeric hash,
 * or a name converted with GTAHash.
 */
using System.Collections.Generic;
using GTA;
using GTA.Native;
using Random = System.Random;
using WeaponHash = GTA.Native.WeaponHash;

public class PedSpawnInfo
{
    public int Armor;
    public List<int[]> ArmorIfComponent;
    public BlipInfo BlipInf;
    public bool IgnoreBWStunGun;
    public int InSeat = -1;
    public bool Juggernaut;
    public Dictionary<int, int[]> PedComponents;
    /// <summary>
    /// Starts at 100 unless the spawn data sets another value.
    /// </summary>
    public int Health = 100;
    public Dictionary<int, PedSpawnProp> PedProps;
    public bool RandomProp;
    public bool RemoveAllWeapons;
    public string Tag { get; set; }
    public Model Model { get; set; }
    public string ModelName { get; set; }

    public List<WeaponSet> WeaponSets = new List<WeaponSet>();
}

public class PedSpawnProp
{
    public int drawable;
    public int texture;
    /// <summary>
    /// Keyed by int, each entry holding a set of ints that govern when this prop is dropped.
    /// </summary>
    public Dictionary<int, HashSet<int>> removeIf;
}

public class WeaponSet
{
    public bool DoNotSpawnAmbiently;
    public bool PassengerOnly;
    public WeightedList<SSRWeapon> Weapons = new WeightedList<SSRWeapon>();

    public void AddComponent(int idx, string component, string oddsString)
    {
        // idx must point at a weapon already present in the list returned by GetList.
        Weapons.GetList()[idx].AddComponent(component, oddsString);
    }

    public void AddWeapon(SSRWeapon weapon, int weight)
    {
        Weapons.Add(weapon, weight);
    }

    public void AddWeapon(int weapon, int ammo, int weight)
    {
        Weapons.Add(new SSRWeapon(weapon, ammo), weight);
    }

    public void AddWeapon(string weapon, int ammo, int weight)
    {
        Weapons.Add(new SSRWeapon(weapon.GTAHash(), ammo), weight);
    }
}
