using GTA.Native;
using System.Collections.Generic;
using static SixStar.Extensions;

namespace SixStar.Objects
{
    /// <summary>
    /// Holds one weighted pool of weapons with two flags, PassengerOnly and DoNotSpawnAmbiently.
    /// Weapons is never created here, so it must be assigned before any Add call.
    /// </summary>
    public struct WeaponSet
    {
        public bool PassengerOnly;
        public bool DoNotSpawnAmbiently;
        public WeightedList<WeaponInfo> Weapons;

        public void AddComponent(int idx, string component, string oddsString)
        {
            Weapons.List[idx].AddComponent(component, oddsString);
        }

        public void AddWeapon(WeaponInfo weapon, int weight)
        {
            Weapons.Add(weapon, weight);
        }

        public void AddWeapon(int weapon, int ammo, int weight)
        {
            Weapons.Add(new WeaponInfo(weapon, ammo), weight);
        }

        /// <summary>
        /// The name is turned into a hash with ToHash before the WeaponInfo is built.
        /// </summary>
        public void AddWeapon(string weapon, int ammo, int weight)
        {
            Weapons.Add(new WeaponInfo(weapon.ToHash(), ammo), weight);
        }

    }
}
