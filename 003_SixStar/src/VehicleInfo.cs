/*
 * Describes a spawnable vehicle: model, ground/air/water type, gunner seat, passenger limit,
 * extras, colours, blip settings, plate override and despawn distance. It also keeps a weighted
 * list of ped names for each integer key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using System.IO;
using VehicleCapacity = VehicleSpawnInfo;
using VehicleHash = GTA.Native.VehicleHash;
using WeaponHash = GTA.Native.WeaponHash;

public class VehicleInfo
{
    public enum VehicleType
    {
        Ground,
        Air,
        Water
    }

    public float DespawnDistance = 1000.0f;
    public int ForceLicensePlateIndex = -1;
    /// <summary>
    /// A fresh id from ID.Create() is taken for every instance.
    /// </summary>
    public int Guid = ID.Create();
    public int GunnerSeat = -2;
    public List<KeyValuePair<int, bool>> Extras = new List<KeyValuePair<int, bool>>();
    public bool HideIfEmpty = true;
    public int MaxPassengers = 1;
    /// <summary>
    /// Transparent is the default when no primary colour is set.
    /// </summary>
    public Color PrimaryColor = Color.Transparent;
    public RGBColor SecondaryBlipColor = new RGBColor();
    public BlipInfo BlipInf;
    public bool ModifyPopCycle;
    public Dictionary<int, WeightedList<String>> Peds;
    public int InitialSpeed;
    public string Tag { get; set; }
    public Model Vehicle { get; set; }
    public String VehicleString { get; set; }
    public VehicleType Type { get; set; }


    public class RGBColor
    {
        /// <summary>
        /// Each channel defaults to 255, so an unset secondary blip colour is white.
        /// </summary>
        public float R = 255;
        public float G = 255;
        public float B = 255;
    }
}
