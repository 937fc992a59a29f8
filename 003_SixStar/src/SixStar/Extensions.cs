using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GTA;
using GTA.Chrono;
using GTA.Math;
using GTA.Native;
using SixStar.Enums;
using SixStar.Helpers;
using SixStar.NativeOverrides;
using SixStar.Objects;

namespace SixStar
{
    /// <summary>
    /// Helpers over the script host's types that the mod calls as extension methods, and a few
    /// plain helpers called as Extensions.X.
    /// </summary>
    public static class Extensions
    {
        #region string

        /// <summary>
        /// The game's joaat hash of a name (case-insensitive), as a signed int. A null or empty
        /// name gives 0.
        /// </summary>
        public static int ToHash(this string text)
            => string.IsNullOrEmpty(text) ? 0 : unchecked((int)StringHash.AtStringHash(text));

        #endregion

        #region Collections

        /// <summary>
        /// A uniformly chosen element, or the type's default when there is none.
        /// </summary>
        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            if (source == null)
                return default;

            IList<T> list = source as IList<T> ?? source.ToList();
            if (list.Count == 0)
                return default;

            return list[RandomNumber.Get(0, list.Count)];
        }

        /// <summary>
        /// Adds the pair only when the key is not there yet; false when it was.
        /// </summary>
        public static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key))
                return false;

            dictionary.Add(key, value);
            return true;
        }

        /// <summary>
        /// A copy sized to the pairs it holds, keeping the comparer; the caller keeps the copy.
        /// </summary>
        public static Dictionary<TKey, TValue> TrimExcess<TKey, TValue>(this Dictionary<TKey, TValue> dictionary)
            => new Dictionary<TKey, TValue>(dictionary, dictionary.Comparer);

        /// <summary>
        /// Sizes an empty set for the given number of items up front; a set that already holds
        /// items is left as it is.
        /// </summary>
        public static void SetCapacity<T>(this HashSet<T> set, int capacity)
        {
            if (set.Count != 0 || capacity <= 0)
                return;

            MethodInfo initialize = typeof(HashSet<T>).GetMethod("Initialize", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);
            initialize?.Invoke(set, new object[] { capacity });
        }

        public static bool IsAny<T>(this T? value, params T[] values) where T : struct
            => value.HasValue && values.Contains(value.Value);

        #endregion

        #region Time

        /// <summary>
        /// Day runs from 6:00 until 20:00 on the game clock.
        /// </summary>
        public static bool IsDayTime(GameClockDateTime time)
            => time.Hour >= 6 && time.Hour < 20;

        #endregion

        #region Vector3

        public static Vector2 ToVector2(this Vector3 position)
            => new Vector2(position.X, position.Y);

        /// <summary>
        /// The highest Z of the game's height map at this point (roofs, bridges, terrain).
        /// </summary>
        public static float ApproxTopZ(this Vector3 position)
            => Native.Call<float>(Hash.GET_APPROX_HEIGHT_FOR_POINT, position.X, position.Y);

        /// <summary>
        /// The lowest Z of the game's height map at this point (ground, sea bed).
        /// </summary>
        public static float ApproxBottomZ(this Vector3 position)
            => Native.Call<float>(Hash.GET_APPROX_FLOOR_FOR_POINT, position.X, position.Y);

        /// <summary>
        /// Height over the top of the height map at this point, or over the water surface when
        /// that is higher, unless ignoreWater is set.
        /// </summary>
        public static float ApproxHeight(Vector3 position, bool ignoreWater = false)
        {
            float groundZ = position.ApproxTopZ();
            if (!ignoreWater && Water.GetWaterLevelNoWaves(new Vector3(position.X, position.Y, position.ApproxBottomZ()), out float waterZ))
                groundZ = Math.Max(groundZ, waterZ);

            return position.Z - groundZ;
        }

        /// <summary>
        /// Open water: the game has a water surface here and nothing of the map rises more than
        /// WaterZTolerance above it.
        /// </summary>
        public static bool IsAroundWater(this Vector3 position)
        {
            if (!Water.GetWaterLevelNoWaves(new Vector3(position.X, position.Y, position.ApproxBottomZ()), out float waterZ))
                return false;

            return position.ApproxTopZ() <= waterZ + SixStarResponse.WaterZTolerance;
        }

        /// <summary>
        /// How far from a position, in metres, the node of the road it stands on is looked for, as
        /// Dispatch looks for the road its target is on.
        /// </summary>
        private const float RoadNodeSearchRadius = 20f;

        /// <summary>
        /// True when the nearest vehicle node within RoadNodeSearchRadius carries the highway flag.
        /// </summary>
        public static bool IsOnHwy(this Vector3 position)
        {
            PathNode node = PathFind.GetClosestVehicleNode(position, RoadNodeSearchRadius);
            return node != null && node.GetVehicleNodePropertyFlags().HasFlag(VehiclePathNodePropertyFlags.Highway);
        }

        #endregion

        #region Entity

        public static bool IsUsable(this Entity entity)
            => entity != null && entity.Exists();

        public static bool IsUsable(this Blip blip)
            => blip != null && blip.Exists();

        /// <summary>
        /// The entity, or the vehicle it sits in, is in the water, or it is over open water.
        /// </summary>
        public static bool IsInOrAroundWater(this Entity entity)
        {
            if (!entity.IsUsable())
                return false;

            Entity carrier = entity is Ped ped && ped.IsInVehicle() ? ped.CurrentVehicle : entity;
            return carrier.IsInWater || entity.Position.IsAroundWater();
        }

        /// <summary>
        /// Gives the entity a population type the game allows for its kind (IsValidForEntityType).
        /// With setPersistence the entity is first made persistent or released as the type asks
        /// (IsPersistent). With track, a persistent entity is listed in
        /// SixStarResponse.PersistentEntitySet, the debug list of what the mod keeps alive; a
        /// released one leaves it.
        /// </summary>
        public static void SetPopulationType(this Entity entity, EntityPopulationType type, bool track = false, bool setPersistence = true)
        {
            if (!entity.IsUsable())
                return;

            if (!type.IsValidForEntityType(entity.EntityType))
            {
                Log.Write(Log.Level.WARN, nameof(SetPopulationType), $"{type} is not a valid population type for {entity.EntityType} [{entity.Handle}]");
                return;
            }

            bool persistent = type.IsPersistent();
            if (setPersistence)
                entity.IsPersistent = persistent;

            entity.PopulationType = type;

            var persistentSet = SixStarResponse.PersistentEntitySet;
            if (persistentSet == null)
                return;

            if (!persistent && setPersistence)
                persistentSet.TryRemove(entity, out _);
            else if (persistent && track)
                persistentSet[entity] = true;
        }

        /// <summary>
        /// Deletes the entity from the world, if it still exists.
        /// </summary>
        public static void RemoveEntity(this Entity entity)
        {
            if (entity == null)
                return;

            SixStarResponse.PersistentEntitySet?.TryRemove(entity, out _);

            if (entity.Exists())
                entity.Delete();
        }

        /// <summary>
        /// One step of a fade-in from the current opacity. True while the entity is still
        /// see-through after the step; once it is opaque the opacity is reset and false returned.
        /// </summary>
        public static bool FadeIn(this Entity entity)
        {
            if (!entity.IsUsable())
                return false;

            int opacity = Math.Min(entity.Opacity + 51, 255);
            if (opacity >= 255)
            {
                entity.ResetOpacity();
                return false;
            }

            entity.Opacity = opacity;
            return true;
        }

        /// <summary>
        /// The entity counts as seen by the player when it is within nearRange, on screen within
        /// onScreenRange, or on screen and in the player's line of sight within sightRange.
        /// </summary>
        public static bool IsInViewOfPlayer(this Entity entity, float nearRange, float onScreenRange, float sightRange)
        {
            if (!entity.IsUsable())
                return false;

            float distance = entity.Position.DistanceTo(Me.Position);
            if (distance <= nearRange)
                return true;

            if (!entity.IsOnScreen)
                return false;

            if (distance <= onScreenRange)
                return true;

            return distance <= sightRange && Me.Ped.HasClearLineOfSightTo(entity);
        }

        #endregion

        #region Blip

        public static void RemoveBlip(this Blip blip)
        {
            if (blip.IsUsable())
                blip.Delete();
        }

        /// <summary>
        /// Shows or hides the blip's vision cone, drawn in the given HUD colour.
        /// </summary>
        public static void ShowVisionCone(this Blip blip, bool show, int hudColor)
            => Native.Call(Hash.SET_BLIP_SHOW_CONE, blip, show, hudColor);

        #endregion

        #region Model

        public static bool IsAirVehicle(this Model model)
            => model.IsHelicopter || model.IsPlane || model.IsBlimp;

        public static bool IsSubmarine(this Model model)
            => model.IsSubmarine;

        public static bool IsBoat(this Model model)
            => model.IsBoat;

        /// <summary>
        /// A vehicle that drives on land: not an aircraft, boat, submarine or train. Amphibious
        /// cars count as ground vehicles.
        /// </summary>
        public static bool IsGroundVehicle(this Model model)
            => model.IsVehicle && !model.IsAirVehicle() && !model.IsSubmarine() && !model.IsBoat() && !model.IsTrain;

        /// <summary>
        /// Whether the model is listed under that class in VehicleClass.xml.
        /// </summary>
        public static bool IsVehicleType(this Model model, VehicleClassType type)
            => Storage.HeavyClassDictionary != null
                && Storage.HeavyClassDictionary.TryGetValue(type.ToString(), out HashSet<int> models)
                && models.Contains(model.Hash);

        /// <summary>
        /// Releases the asset at once, through the streaming controller that tracks it.
        /// </summary>
        public static void RemoveResourceFromMemory(this IScriptStreamingResource resource)
            => StreamingController.Remove(resource);

        #endregion

        #region Vehicle

        /// <summary>
        /// Seats including the driver's.
        /// </summary>
        public static int PedCapacity(this Vehicle vehicle)
            => vehicle.PassengerCapacity + 1;

        /// <summary>
        /// Living and dead peds on the seats; the driver is counted only with includeDriver.
        /// </summary>
        public static int PedCount(this Vehicle vehicle, bool includeDriver = false)
            => includeDriver ? vehicle.Occupants().Count : vehicle.Passengers().Count;

        /// <summary>
        /// The peds on every seat, driver first.
        /// </summary>
        public static List<Ped> Occupants(this Vehicle vehicle)
        {
            var occupants = new List<Ped>();
            if (!vehicle.IsUsable())
                return occupants;

            Ped driver = vehicle.Driver;
            if (driver.IsUsable())
                occupants.Add(driver);

            occupants.AddRange(vehicle.Passengers());
            return occupants;
        }

        /// <summary>
        /// The peds on the seats other than the driver's.
        /// </summary>
        public static List<Ped> Passengers(this Vehicle vehicle)
        {
            var passengers = new List<Ped>();
            if (!vehicle.IsUsable())
                return passengers;

            int capacity = vehicle.PassengerCapacity;
            for (int seat = 0; seat < capacity; seat++)
            {
                Ped ped = vehicle.GetPedOnSeat((VehicleSeat)seat);
                if (ped.IsUsable())
                    passengers.Add(ped);
            }

            return passengers;
        }

        /// <summary>
        /// The game's estimate of the vehicle's top speed on the flat, in m/s.
        /// </summary>
        public static float MaxFlatVelocity(this Vehicle vehicle)
            => Native.Call<float>(Hash.GET_VEHICLE_ESTIMATED_MAX_SPEED, vehicle);

        public static bool HasSearchLight(this Vehicle vehicle)
            => Native.Call<bool>(Hash.DOES_VEHICLE_HAVE_SEARCHLIGHT, vehicle);

        /// <summary>
        /// Switches the searchlight on and lets the crew aim it.
        /// </summary>
        public static void ForceSearchLightOn(this Vehicle vehicle)
            => Native.Call(Hash.SET_VEHICLE_SEARCHLIGHT, vehicle, true, true);

        public static void ForceInteriorLightOn(this Vehicle vehicle)
            => Native.Call(Hash.SET_VEHICLE_INTERIORLIGHT, vehicle, true);

        /// <summary>
        /// Points a turret at the position; -1 points every turret.
        /// </summary>
        public static void SetTurretTarget(this Vehicle vehicle, Vector3 target, int turretIndex = -1)
            => Native.Call(Hash.SET_VEHICLE_TURRET_TARGET, vehicle, turretIndex, target.X, target.Y, target.Z, false);

        /// <summary>
        /// Colours, liveries, mods, extras, plate, tyres and siren from the vehicle's spawn info.
        /// The colour variation is picked first, so liveries tied to a variation follow it.
        /// </summary>
        public static void ApplySpawnInfo(this Vehicle vehicle, VehicleInfo info)
        {
            if (!vehicle.IsUsable())
                return;

            int colorVariation = -1;
            if (info.ColorVariations.Count > 0)
            {
                colorVariation = info.ColorVariations.RandomElement();
            }
            else if (info.RandomColorVariation)
            {
                int colorCount = Native.Call<int>(Hash.GET_NUMBER_OF_VEHICLE_COLOURS, vehicle);
                if (colorCount > 0)
                    colorVariation = RandomNumber.Get(0, colorCount);
            }
            if (colorVariation >= 0)
                Native.Call(Hash.SET_VEHICLE_COLOUR_COMBINATION, vehicle, colorVariation);

            if (info.VehicleColorSets.Count > 0)
            {
                VehicleInfo.ColorSet colors = info.VehicleColorSets.RandomElement();
                Native.Call(Hash.SET_VEHICLE_COLOURS, vehicle, colors.PrimaryColor, colors.SecondaryColor);
                Native.Call(Hash.SET_VEHICLE_EXTRA_COLOURS, vehicle, colors.PearlescentColor, colors.RimColor);
                Native.Call(Hash.SET_VEHICLE_EXTRA_COLOUR_5, vehicle, colors.TrimColor);
            }

            if (info.CustomColorSets.Count > 0)
            {
                VehicleInfo.CustomColorSet colors = info.CustomColorSets.RandomElement();
                Native.Call(Hash.SET_VEHICLE_CUSTOM_PRIMARY_COLOUR, vehicle, (int)colors.PrimaryColor.R, (int)colors.PrimaryColor.G, (int)colors.PrimaryColor.B);
                Native.Call(Hash.SET_VEHICLE_CUSTOM_SECONDARY_COLOUR, vehicle, (int)colors.SecondaryColor.R, (int)colors.SecondaryColor.G, (int)colors.SecondaryColor.B);
            }

            if (info.Modkits.Count > 0)
            {
                Native.Call(Hash.SET_VEHICLE_MOD_KIT, vehicle, 0);
                foreach (KeyValuePair<int, int> mod in info.Modkits)
                    Native.Call(Hash.SET_VEHICLE_MOD, vehicle, mod.Key, mod.Value, false);
            }

            if (info.ModkitColorSets.Count > 0)
            {
                VehicleInfo.ModkitColorSet colors = info.ModkitColorSets.RandomElement();
                Native.Call(Hash.SET_VEHICLE_MOD_COLOR_1, vehicle, colors.PrimaryPaintType, colors.PrimaryColor, colors.PrimaryPearlescentColor);
                Native.Call(Hash.SET_VEHICLE_MOD_COLOR_2, vehicle, colors.SecondaryPaintType, colors.SecondaryColor);
            }

            // Listed liveries win; a livery listed with a variation is used only with that colour
            // variation. Without a listed livery the mode decides whether a random one is given.
            var liveries = info.Liveries.Where(l => l.Value < 0 || l.Value == colorVariation).ToList();
            if (liveries.Count > 0)
            {
                Native.Call(Hash.SET_VEHICLE_LIVERY, vehicle, liveries.RandomElement().Key);
            }
            else if (info.RandomLivery == VehicleInfo.LiveryMode.AlwaysRandomize
                || info.RandomLivery == VehicleInfo.LiveryMode.RandomizeIfNoModkit && info.Modkits.Count == 0)
            {
                int liveryCount = Native.Call<int>(Hash.GET_VEHICLE_LIVERY_COUNT, vehicle);
                if (liveryCount > 0)
                    Native.Call(Hash.SET_VEHICLE_LIVERY, vehicle, RandomNumber.Get(0, liveryCount));
            }

            foreach (KeyValuePair<int, bool> extra in info.Extras)
            {
                if (Native.Call<bool>(Hash.DOES_EXTRA_EXIST, vehicle, extra.Key))
                    Native.Call(Hash.SET_VEHICLE_EXTRA, vehicle, extra.Key, !extra.Value);
            }

            Native.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT_INDEX, vehicle, info.LicensePlateIndex);
            Native.Call(Hash.SET_VEHICLE_TYRES_CAN_BURST, vehicle, !info.BulletProofTires);

            if (!string.IsNullOrEmpty(info.ForceSirenHash))
                Memory.ApplySiren(vehicle, unchecked((uint)info.ForceSirenHash.ToHash()));
        }

        #endregion

        #region Ped

        public static void SetAsCop(this Ped ped, bool toggle = true)
            => Native.Call(Hash.SET_PED_AS_COP, ped, toggle);

        /// <summary>
        /// True when the ped sits in a vehicle's driver seat.
        /// </summary>
        public static bool IsDriving(this Ped ped)
            => ped.IsUsable() && ped.IsInVehicle() && ped.CurrentVehicle.Driver == ped;

        public static void GiveWeapon(this Ped ped, WeaponHash weapon, int ammo)
            => ped.Weapons.Give(weapon, ammo, false, true);

        public static void CreateOrderForPed(this Ped ped)
            => Memory.CreateOrderForPed(ped);

        /// <summary>
        /// What the ped's targetting says about its line of sight to the target, when it tracks
        /// the target; otherwise the perception and line-of-sight test.
        /// </summary>
        public static bool CanSeeTargetInCombat(this Ped ped, Ped target)
        {
            if (!ped.IsUsable() || !target.IsUsable())
                return false;

            SingleTargetInfo targetInfo = ped.GetTargetting()?.FindTarget(target);
            if (targetInfo != null)
                return targetInfo.LosStatus == LosStatus.Clear || targetInfo.LosStatus == LosStatus.BlockedByFriendly;

            return ped.CanSeeOtherPed(target);
        }

        /// <summary>
        /// The other ped is a threat to this one: it hates this ped, fights it, or this ped's
        /// targetting tracks it.
        /// </summary>
        public static bool IsThreatenedBy(this Ped ped, Ped other)
        {
            if (!ped.IsUsable() || !other.IsUsable())
                return false;

            if (other.GetRelationshipWithPed(ped) == Relationship.Hate || other.IsInCombatAgainst(ped))
                return true;

            return ped.GetTargetting()?.FindTarget(other) != null;
        }

        /// <summary>
        /// Tells the peds of a relationship group (the ped's own by default) within range of the
        /// ped where the target is.
        /// </summary>
        public static void ShoutTargetLocation(this Ped ped, Ped target, float range, RelationshipGroup? group = null)
        {
            if (!ped.IsUsable() || !target.IsUsable())
                return;

            NativeFunc.AlertGroupPedsInAreaOfTarget(group ?? ped.RelationshipGroup, target, ped.Position, range);
        }

        public static bool IsMountedWeaponTaskRunning(this Ped ped)
            => ped.IsTaskActive(TaskType.CTaskVehicleMountedWeapon);

        /// <summary>
        /// Points the ped's mounted weapon at a position; mode is the game's vehicle task mode
        /// (2 aims, 3 fires).
        /// </summary>
        public static void SetMountedWeaponTarget(this Ped ped, Vector3 target, int mode = 2)
            => Native.Call(Hash.SET_MOUNTED_WEAPON_TARGET, ped, 0, 0, target.X, target.Y, target.Z, mode, false);

        /// <summary>
        /// Points the ped's mounted weapon at a ped; mode is the game's vehicle task mode (2 aims,
        /// 3 fires).
        /// </summary>
        public static void SetMountedWeaponTarget(this Ped ped, Ped target, int mode = 2)
            => Native.Call(Hash.SET_MOUNTED_WEAPON_TARGET, ped, target, 0, 0f, 0f, 0f, mode, false);

        /// <summary>
        /// Health, armour, outfit, loadout and juggernaut traits from the ped's spawn info.
        /// </summary>
        public static void ApplySpawnInfo(this Ped ped, PedSpawnInfo info)
        {
            if (!ped.IsUsable())
                return;

            ped.MaxHealth = info.Health;
            ped.Health = info.Health;
            ped.Armor = info.Armor;

            NativeOverrideControl.NativeReplacer.ApplyPedSpawnInfo(ped, info);

            // Outfit parts tied to a weather are worn only in that weather.
            Weather weather = World.Weather;
            foreach (PedSpawnInfo.WeatherPedComponent c in info.WeatherPedComponents)
            {
                if (c.WeatherComponent.Value.Weather == weather)
                    NativeOverrideControl.NativeReplacer.ApplyPedComponentInfo(ped, c.WeatherComponent.Key, c.WeatherComponent.Value);
            }
            foreach (PedSpawnInfo.WeatherPedProp p in info.WeatherPedProps)
            {
                if (p.WeatherProp.Value.Weather == weather)
                    NativeOverrideControl.NativeReplacer.ApplyPedPropInfo(ped, p.WeatherProp.Key, p.WeatherProp.Value);
            }

            // Armour that comes with an outfit part applies once the outfit is on.
            if (info.ArmorIfComponent != null)
            {
                foreach (PedSpawnInfo.ArmorPedComponent armor in info.ArmorIfComponent)
                {
                    if (Native.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, ped, (int)armor.Component) == armor.Drawable)
                        ped.Armor = armor.Armor;
                }
            }

            ApplyLoadout(ped, info.Loadout);

            if (info.Juggernaut)
                SixStarResponse.MakeJuggernaut(ped, info.JuggernautType);
        }

        /// <summary>
        /// One weapon from each weapon set, with each of its components by its odds. Sets meant
        /// for passengers are skipped for a driver.
        /// </summary>
        private static void ApplyLoadout(Ped ped, LoadoutInfo loadout)
        {
            if (loadout.RemoveAllWeapons)
                ped.Weapons.RemoveAll();

            if (loadout.WeaponSets == null)
                return;

            bool driving = ped.IsDriving();
            foreach (WeaponSet set in loadout.WeaponSets)
            {
                if (set.Weapons == null || set.Weapons.Count == 0 || set.PassengerOnly && driving)
                    continue;

                WeaponInfo weapon = set.Weapons.GetRandomElement();
                ped.Weapons.Give(weapon.Hash, weapon.Ammo, false, true);

                if (weapon.Components == null)
                    continue;

                foreach (KeyValuePair<int, double> component in weapon.Components)
                {
                    if (RandomNumber.GetDouble() < component.Value)
                        Native.Call(Hash.GIVE_WEAPON_COMPONENT_TO_PED, ped, weapon.Hash, component.Key);
                }
            }
        }

        #endregion

        #region Wanted

        /// <summary>
        /// The game's wanted level, and above five stars the highest extra level whose threshold
        /// the wanted score has reached, up to MaxWantedLevelCanBeSet.
        /// </summary>
        public static int ActualWantedLevel(this Wanted wanted)
        {
            int level = wanted.WantedLevel;
            if (level < 5)
                return level;

            int score = Memory.GetPlayerWantedScore();
            int max = SixStarResponse.MaxWantedLevelCanBeSet;
            while (level < max && score >= WantedLevelThreshold(level + 1))
                level++;

            return level;
        }

        /// <summary>
        /// The game gets the level, up to five; the wanted score is set to the level's threshold,
        /// so extra stars above five follow it and none are left over below.
        /// </summary>
        public static void SetActualWantedLevel(this Wanted wanted, int level)
        {
            level = Math.Max(Math.Min(level, SixStarResponse.MaxWantedLevelCanBeSet), 0);

            wanted.SetWantedLevel(Math.Min(level, 5), false);
            wanted.ApplyWantedLevelChangeNow(false);

            Memory.SetPlayerWantedScore(WantedLevelThreshold(level));
        }

        private static int WantedLevelThreshold(int level)
        {
            switch (level)
            {
                case 0: return 0;
                case 1: return SixStarResponse.OneStarThreshold;
                case 2: return SixStarResponse.TwoStarThreshold;
                case 3: return SixStarResponse.ThreeStarThreshold;
                case 4: return SixStarResponse.FourStarThreshold;
                case 5: return SixStarResponse.FiveStarThreshold;
                case 6: return SixStarResponse.SixStarThreshold;
                case 7: return SixStarResponse.SevenStarThreshold;
                case 8: return SixStarResponse.EightStarThreshold;
                case 9: return SixStarResponse.NineStarThreshold;
                default: return SixStarResponse.TenStarThreshold;
            }
        }

        #endregion

        #region Police focus

        private static readonly HashSet<Vehicle> PoliceFocusVehicles = new HashSet<Vehicle>();

        /// <summary>
        /// Makes the police track the vehicle (the air radar), or stops it.
        /// </summary>
        public static void PoliceFocusTrack(Vehicle vehicle, bool track)
        {
            if (!vehicle.IsUsable())
                return;

            bool tracked = PoliceFocusVehicles.Contains(vehicle);
            if (track == tracked)
                return;

            Native.Call(Hash.SET_POLICE_FOCUS_WILL_TRACK_VEHICLE, vehicle, track);
            if (track)
                PoliceFocusVehicles.Add(vehicle);
            else
                PoliceFocusVehicles.Remove(vehicle);
        }

        public static void PoliceFocusUntrackAll()
        {
            foreach (Vehicle vehicle in PoliceFocusVehicles)
            {
                if (vehicle.IsUsable())
                    Native.Call(Hash.SET_POLICE_FOCUS_WILL_TRACK_VEHICLE, vehicle, false);
            }

            PoliceFocusVehicles.Clear();
        }

        #endregion
    }
}
