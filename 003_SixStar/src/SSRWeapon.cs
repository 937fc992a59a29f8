/*
 * Holds a weapon hash, its ammo count and a map from component hash to the odds of fitting that
 * component.
 */
using System.Collections.Generic;
using GTA;

public class SSRWeapon {
    public int Ammo;
    public Dictionary<int, double> Components;
    public int WeaponHash;

    public SSRWeapon(int hash, int a = 9000) {
        WeaponHash = hash;
        Ammo = a;
        Components = new Dictionary<int, double>(7);
    }

    public SSRWeapon(int hash, Dictionary<int, double> comps) {
        WeaponHash = hash;
        Components = comps;
    }


    public void AddComponent(string component, double odds = 1.0) {
        Components.Add(component.GTAHash(), odds);
    }

    public void AddComponent(string component, string oddsString) {
        // If the text does not parse, TryParse sets odds to 0, and the component is still added
        // with those odds.
        double.TryParse(oddsString, out var odds);
        Components.Add(component.GTAHash(), odds);
    }
}
