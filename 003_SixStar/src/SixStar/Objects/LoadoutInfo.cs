/*
 * Names a ped weapon loadout by tag and holds its weapon sets and two removal flags. Equality and
 * hashing use only the tag.
 */
using System.Collections.Generic;

namespace SixStar.Objects
{
    public struct LoadoutInfo
    {
        private string tag;
        public string Tag { get => tag; private set => tag = value; }

        public bool IgnoreBWStunGun;
        public bool RemoveAllWeapons;
        public List<WeaponSet> WeaponSets;

        public LoadoutInfo(string tag)
        {
            Tag = tag;
            IgnoreBWStunGun = false;
            RemoveAllWeapons = false;
            WeaponSets = new List<WeaponSet>();
        }

        /// <summary>
        /// Each read builds a new loadout tagged "none" with RemoveAllWeapons set. Since equality
        /// goes by tag, any loadout tagged "none" is equal to it.
        /// </summary>
        public static LoadoutInfo Unarmed
        {
            get
            {
                var info = new LoadoutInfo("none");
                info.RemoveAllWeapons = true;
                return info;
            }
        }

        public override bool Equals(object obj)
        {
            if (obj is LoadoutInfo info)
                return info.Tag == Tag;
            return false;
        }

        public override int GetHashCode()
        {
            return Tag.GetHashCode();
        }
    }
}
