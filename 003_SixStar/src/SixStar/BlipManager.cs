/*
 * Keeps map blips on tracked peds and vehicles in step with the player's wanted state. Other code
 * calls the static Track and Untrack methods, which add or mark entries in two shared
 * dictionaries. Each script tick then prunes dead or stale entries and adds derivative entries for
 * the vehicles of tracked peds and the occupants of tracked vehicles. It then recomputes the
 * wanted-state globals and creates or updates one blip per entry. A vehicle's blip hangs on its
 * chosen driver or gunner and merges the vehicle's blip info with that ped's. Colour flashing runs
 * from a native hook on the auxiliary module's per-UI-tick export, or from the tick itself when no
 * hook is in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GTA;
using EasyHook;
using SixStar.Objects;

using static SixStar.Extensions;
using static ExtraExtensions;
using static MemoryExtensions;
using static SixStar.Objects.Storage;

namespace SixStar
{
    public class BlipManager : Script
    {
        /// <summary>
        /// Per-entity tracking state, held as the value in one of the two tracking dictionaries and
        /// changed in place by the tick and flash code.
        /// </summary>
        public class BlippedEntity
        {
            public Entity Entity;
            /// <summary>
            /// For a ped entry this is the ped itself. For a vehicle entry the cast yields null,
            /// and ImplementVehBlip replaces it each tick with the live driver or gunner that the
            /// blip is attached to.
            /// </summary>
            public Ped PedHook;
            public IntPtr Address;

            /// <summary>
            /// Set to null for every vehicle at the start of each tick by UntrackEntities and
            /// filled before ImplementVehBlip reads it, either there for derivative vehicles or in
            /// RetrackEntities.
            /// </summary>
            public List<Ped> VehOccupants;

            public Blip CurrentBlip;

            public BlipInfo? BlipInfo;

            public VehicleInfo? VehInfo;

            /// <summary>
            /// Color1 and Color2 are the two colours FlashBlip alternates between. Color2 is only
            /// reassigned when a new blip is set up as flashing.
            /// </summary>
            public BlipColor Color1;
            public BlipColor Color2;

            public int FlashTime;

            public bool IsFlashing;

            /// <summary>
            /// Toggled every 500 ms of FlashTime whether or not the blip flashes, and passed to
            /// DoesBlipMatch so that a match check can account for the colour currently shown.
            /// </summary>
            public bool IsColor2;

            public bool FadeIn;

            /// <summary>
            /// True for entries added implicitly by RetrackEntities. A direct Track call later
            /// clears it, and such entries are dropped once what implied them goes away.
            /// </summary>
            public bool DerivativeTrack;
            public bool IgnoreLawCheck;
            public bool IgnoreFlagCheck;
            /// <summary>
            /// Set by the Untrack methods. The entry stays in its dictionary until UntrackEntities
            /// removes it on the next tick.
            /// </summary>
            public bool MarkedForDeletion;

            private BlippedEntity(Entity entity, bool derivative, bool ignoreLawCheck, bool ignoreFlagCheck)
            {
                Entity = entity;

                PedHook = entity as Ped;
                Address = entity.MemoryAddress;

                VehOccupants = null;

                CurrentBlip = null;

                BlipInfo = null;

                VehInfo = null;

                Color1 = BlipColor.Red;
                Color2 = BlipColor.Red;

                FlashTime = 0;

                IsFlashing = false;
                IsColor2 = false;

                FadeIn = true; // Starts at alpha of 64.

                DerivativeTrack = derivative;
                IgnoreLawCheck = ignoreLawCheck;
                IgnoreFlagCheck = ignoreFlagCheck;
                MarkedForDeletion = false;
            }

            public BlippedEntity(Ped ped, BlipInfo? binfo, bool derivative, bool ignoreLawCheck, bool ignoreFlagCheck)
                : this(ped, derivative, ignoreLawCheck, ignoreFlagCheck)
            {
                BlipInfo = binfo;
            }

            public BlippedEntity(Vehicle vehicle, VehicleInfo? vinfo, bool derivative, bool ignoreLawCheck, bool ignoreFlagCheck)
                : this(vehicle, derivative, ignoreLawCheck, ignoreFlagCheck)
            {
                VehInfo = vinfo;
            }

            /// <summary>
            /// Removing with fade (the default) sets FadeIn, so the next blip created starts dim
            /// and ramps up. Passing false leaves FadeIn as it was, so a blip rebuilt mid-fade
            /// keeps fading but a fully faded one reappears at full alpha.
            /// </summary>
            public void RemoveBlip(bool fade = true)
            {
                var thisBlip = CurrentBlip;
                thisBlip?.RemoveBlip();

                CurrentBlip = null;

                FadeIn |= fade;
            }
        }

        /// <summary>
        /// Static, so the public Track/Untrack/IsTracked methods can reach them without an
        /// instance. Only the tick and abort handlers remove keys, and UntrackEntities iterates
        /// over copies when doing so.
        /// </summary>
        private static readonly Dictionary<Vehicle, BlippedEntity> BlipTrackedVehicles = new Dictionary<Vehicle, BlippedEntity>();
        private static readonly Dictionary<Ped, BlippedEntity> BlipTrackedPeds = new Dictionary<Ped, BlippedEntity>();

        /// <summary>
        /// Takes a ped's memory address. Every address passed in one tick is collected until OnTick
        /// clears the list at the start of the next blip pass, so only entries that reached this
        /// step in the current tick stay suppressed.
        /// </summary>
        [DllImport("RDE_Auxiliary.asi")]
        private static extern bool SuppressBlipsForPointer(IntPtr ptr);

        [DllImport("RDE_Auxiliary.asi")]
        private static extern uint ClearBlipPointerSuppressionList();

        private const float BlipSizeForPeds = 0.7f;
        private const float BlipSizeForCars = 1.0f;
        private const float BlipSizeForCopPeds = 0.4f;
        private const float BlipSizeForCopCars = 0.4f;
        private const float BlipSizeForCopHelis = 0.8f;

        private const BlipSprite SubmarineSprite = (BlipSprite)760;

        /// <summary>
        /// Picks a default scale when the blip info gives none. Example: a vehicle with
        /// PoliceHelicopterAnimated returns 0.8 early, PoliceCarDot on a vehicle is a cop sprite
        /// and gives 0.4, Standard on a vehicle gives 1.0, and on a ped cop sprites give 0.4 and
        /// others 0.7.
        /// </summary>
        private static float GetBlipSizeForSprite(BlipSprite? sprite, bool vehicle)
        {
            var result = IsSpriteCop(sprite) ? BlipSizeForCopPeds : BlipSizeForPeds;
            if (vehicle)
            {
                if (sprite == BlipSprite.PoliceHelicopterAnimated)
                    return BlipSizeForCopHelis;
                result = IsSpriteCop(sprite) ? BlipSizeForCopCars : BlipSizeForCars;
            }
            return result;
        }

        /// <summary>
        /// Null counts as generic, as do Standard and the three non-helicopter cop sprites. A
        /// generic sprite lets ImplementVehBlip substitute a vehicle-type or occupant sprite.
        /// </summary>
        private static bool IsSpriteGeneric(BlipSprite? sprite) =>
            !sprite.HasValue || sprite.IsAny(BlipSprite.Standard, BlipSprite.PoliceOfficer, BlipSprite.PoliceOfficer2, BlipSprite.PoliceCarDot);
        private static bool IsSpriteCop(BlipSprite? sprite) =>
            sprite.IsAny(BlipSprite.PoliceOfficer, BlipSprite.PoliceHelicopterAnimated, BlipSprite.PoliceOfficer2, BlipSprite.PoliceCarDot);
        /// <summary>
        /// Same set as IsSpriteCop but for a non-null sprite. Blips with these sprites keep their
        /// own colour, so no colour is set and flashing is turned off.
        /// </summary>
        public static bool IsSpriteFixedColor(BlipSprite sprite) =>
            sprite == BlipSprite.PoliceOfficer || sprite == BlipSprite.PoliceHelicopterAnimated || sprite == BlipSprite.PoliceOfficer2 || sprite == BlipSprite.PoliceCarDot;

        private readonly bool UseHookForFlashes;
        private readonly LocalHook Hook;

        /// <summary>
        /// Subscribes the tick and abort handlers, then detours the exported OncePerUiTick of the
        /// auxiliary module to FlashBlips. The empty exclusive ACL makes the EasyHook hook active
        /// on every thread. UseHookForFlashes then stops OnTick from also running FlashBlips.
        /// </summary>
        public BlipManager()
        {
            Tick += OnTick;
            Aborted += OnAbort;

            if (Hook is null)
            {
                Hook = LocalHook.Create(LocalHook.GetProcAddress("RDE_Auxiliary.asi", "OncePerUiTick"), new Action(FlashBlips), null);
                Hook.ThreadACL.SetExclusiveACL(new int[] { });
                UseHookForFlashes = true;
            }
        }

        #region Generic Blips

        /// <summary>
        /// Fallback infos chosen by ped type when neither the entry nor its ped supplies a field.
        /// GenericBlip leaves FlashBlip unset, which later reads as not flashing.
        /// </summary>
        private static readonly BlipInfo GenericBlip = new BlipInfo
        {
            Color = BlipColor.Red,
            Color2 = BlipColor.Red,
            Sprite = BlipSprite.Standard,
            Size = BlipSizeForPeds
        };

        private static readonly BlipInfo GenericArmy = new BlipInfo
        {
            Color = BlipColor.BriefcaseGreen,
            Color2 = BlipColor.Green,
            Sprite = BlipSprite.Standard,
            Size = BlipSizeForPeds,
            FlashBlip = true
        };

        /// <summary>
        /// Its FlashBlip is true, but PoliceOfficer is a fixed-colour sprite, so ImplementBlip
        /// turns flashing off for blips that use this sprite.
        /// </summary>
        private static readonly BlipInfo GenericCop = new BlipInfo
        {
            Color = BlipColor.BlueDark,
            Color2 = BlipColor.BlueLight,
            Sprite = BlipSprite.PoliceOfficer,
            Size = BlipSizeForCopPeds,
            FlashBlip = true
        };

        private static BlipInfo GetGenericBlipInfo(Ped ped)
        {
            switch (ped.PedType)
            {
                case PedType.Cop:
                case PedType.Swat:
                    return GenericCop;
                case PedType.Army:
                    return GenericArmy;
                default:
                    return GenericBlip;
            }
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Applies one resolved BlipInfo to an entry's blip, attached to bData.PedHook. The checks
        /// run in order: an info that sets no sprite, colour or legend flag removes the blip; a
        /// blip that no longer matches is dropped without starting a fade; a dead ped, a ped
        /// failing the law check, or one with any of the three config flags removes the blip and
        /// stops. Otherwise the blip is created and configured once, or its fade-in is advanced,
        /// and then cone and rotation are applied every tick.
        /// </summary>
        private void ImplementBlip(BlippedEntity bData, BlipInfo bInfo)
        {
            if (!bInfo.Sprite.HasValue && !bInfo.Color.HasValue && !bInfo.ShowOnLegend.HasValue)
            {
                bData.RemoveBlip();
                return;
            }

            if (!bInfo.DoesBlipMatch(bData.CurrentBlip, bData.IsColor2))
                bData.RemoveBlip(false);

            if (!bData.PedHook.IsAlive())
            {
                bData.RemoveBlip();
                return;
            }

            if (!bData.IgnoreLawCheck)
            {
                if (!bData.PedHook.IsLawEnforcement())
                {
                    bData.RemoveBlip();
                    return;
                }
            }
            
            if (!bData.IgnoreFlagCheck)
            {
                if (bData.PedHook.GetConfigFlag(PedConfigFlagToggles.IsInTheAir) ||
                    bData.PedHook.GetConfigFlag(PedConfigFlagToggles.RagdollOnCollision) ||
                    bData.PedHook.GetConfigFlag(PedConfigFlagToggles.RagdollFromPlayerImpact))
                {
                    bData.RemoveBlip();
                    return;
                }                
            }

            #region setup
            // Suppression goes to the vehicle's driver even when the blip sits on a gunner. For a
            // ped entry the ped's own address is used.
            var vehicle = bData.Entity as Vehicle;
            if (vehicle is not null)
            {
                var driver = vehicle.Driver;
                if (driver is not null)
                    SuppressBlipsForPointer(driver.MemoryAddress);
            }
            else
                SuppressBlipsForPointer(bData.Entity.MemoryAddress);
            #endregion

            if (!bData.CurrentBlip.IsUsable())
            {
                #region create blip

                // A ped that already carries some other blip gets none from this code. The
                // creation is retried on later ticks.
                if (bData.PedHook.HasAnyBlipAttached())
                    return;

                bData.CurrentBlip = bData.PedHook.AddBlip();

                if (!bData.CurrentBlip.IsUsable())
                    return;


                #region setup blip
                var defaultInfo = GetGenericBlipInfo(bData.PedHook);

                // Sprite falls back in three steps. An explicit sprite wins. A colour with no
                // sprite means Standard. With neither, the ped-type generic sprite is used, and
                // Standard if that is also unset.
                bData.CurrentBlip.Sprite = bInfo.Sprite ?? (bInfo.Color.HasValue ? BlipSprite.Standard : (defaultInfo.Sprite ?? BlipSprite.Standard));
                bData.CurrentBlip.Scale = bInfo.Size ?? GetBlipSizeForSprite(bData.CurrentBlip.Sprite, bData.Entity is Vehicle);

                // With no text, the blip is given the NoBlip display type and hidden from the
                // legend. Otherwise it is named, put in the Personnel category and shown as a
                // marker only.
                if (string.IsNullOrEmpty(bInfo.Text))
                {
                    bData.CurrentBlip.DisplayType = BlipDisplayType.NoBlip;
                    bData.CurrentBlip.IsHiddenOnLegend = true;
                }
                else
                {
                    bData.CurrentBlip.Name = bInfo.Text;
                    bData.CurrentBlip.CategoryType = BlipCategoryType.Personnel;
                    bData.CurrentBlip.DisplayType = BlipDisplayType.OnlyMarker;
                    bData.CurrentBlip.IsHiddenOnLegend = false;
                }

                bData.CurrentBlip.ShowsHeadingIndicator = SixStarResponse.ShowBlipHeading;

                #region setup colors
                // Each field prefers the entry's info, then the ped-type generic info, then a hard
                // default.
                bData.IsFlashing = bInfo.FlashBlip ?? defaultInfo.FlashBlip ?? false;

                bData.Color1 = bInfo.Color ?? defaultInfo.Color ?? BlipColor.Red;
                if (bData.IsFlashing)
                    bData.Color2 = bInfo.Color2 ?? defaultInfo.Color2 ?? BlipColor.Red;

                bData.FlashTime = 0;
                bData.IsColor2 = false;
                // Flashing is cancelled when both colours are equal or the sprite keeps a fixed
                // colour. Example: GenericArmy's BriefcaseGreen/Green on Standard keeps flashing;
                // GenericCop with PoliceOfficer does not.
                bData.IsFlashing &= bData.Color1 != bData.Color2 && !IsSpriteFixedColor(bData.CurrentBlip.Sprite);

                if (!IsSpriteFixedColor(bData.CurrentBlip.Sprite))
                    bData.CurrentBlip.Color = bData.Color1;
                // A fading blip starts at no more than 64. If the requested alpha is lower, for
                // example 40, it starts there and the fade ends on the next tick.
                if (bInfo.Alpha.HasValue)
                    bData.CurrentBlip.Alpha = bData.FadeIn ? Math.Min(bInfo.Alpha.Value, 64) : bInfo.Alpha.Value;
                else if (bData.FadeIn)
                    bData.CurrentBlip.Alpha = 64;
                #endregion
                #endregion
                #endregion
            }
            else
            {
                #region update alpha
                // Raises alpha by 32 per tick until it reaches the info's alpha or 255, then
                // clears FadeIn on the tick after. Example: 64, 96, 128, 160, 192, 224, then
                // min(256, 255) = 255, then FadeIn becomes false. A start above the target drops
                // straight to the target.
                if (bData.FadeIn)
                {
                    var alpha = bData.CurrentBlip.Alpha;
                    var target = bInfo.Alpha ?? 255;
                    if (alpha != target)
                        bData.CurrentBlip.Alpha = Math.Min(alpha + 32, target);
                    else
                        bData.FadeIn = false;
                }
                #endregion
            }

            #region show vision cone
            bData.CurrentBlip.ShowVisionCone(ShowCones, 11);
            #endregion Vision cone

            #region rotation
            // Only an explicit true rotates. Planes and submarines get it by default from
            // ImplementVehBlip.
            if (bInfo.RotateBlip == true)
                bData.CurrentBlip.RotationFloat = bData.Entity.Heading;
            #endregion
        }

        /// <summary>
        /// A ped blip is shown only while the wanted HUD is active and the ped is on foot. Once the
        /// ped is in a vehicle, the vehicle entry attaches its own blip to that ped instead.
        /// </summary>
        private void ImplementPedBlip(Ped ped, BlippedEntity bData)
        {
            if (!bData.BlipInfo.HasValue || !WantedHUD || ped.IsInVehicle())
            {
                bData.RemoveBlip();
                return;
            }

            ImplementBlip(bData, bData.BlipInfo.Value);
        }

        /// <summary>
        /// Chooses which occupant carries the vehicle's blip and merges the vehicle's stored info
        /// with that ped's info into b2 before applying it. The live driver is preferred. Gunner
        /// seats are scanned when there is no live driver or when a gunner info exists. In that
        /// case the first live gunner supplies the info, but an alive driver still keeps the blip.
        /// </summary>
        private void ImplementVehBlip(Vehicle veh, BlippedEntity bData)
        {
            // Aliases the entry's field, so reads see the current VehicleInfo stored on the entry.
            ref var vehInfo = ref bData.VehInfo;

            var bInfo = vehInfo?.BlipInfo;

            #region get driver
            var driver = veh.Driver;
            var ped = driver.IsAlive() ? driver : null;
            #endregion

            #region get gunner if enabled
            var gunnerSeats = vehInfo?.GunnerSeats;
            if (gunnerSeats is not null && (ped is null || vehInfo?.GunnerBlipInfo is not null))
            {
                var gInfo = bData.VehInfo.Value;
                for (int i = 0; i < gInfo.GunnerSeats.Count; i++)
                {
                    var p = veh.GetPedOnSeat(gInfo.GunnerSeats[i]);
                    if (p.IsAlive())
                    {
                        ped ??= p;
                        bInfo = gInfo.GunnerBlipInfo ?? bInfo;
                        break;
                    }
                }
            }
            #endregion

            #region update bData
            // The vehicle-level info and the carrier ped are compared with last tick's values. A
            // changed info removes the blip with a fade. A change of carrier removes it without
            // one, so the blip moves to the new ped without restarting its fade.
            if (!bInfo.Equals(bData.BlipInfo) && bData.BlipInfo.HasValue)
                bData.RemoveBlip();

            if (ped != bData.PedHook && bData.PedHook != null)
                bData.RemoveBlip(false);

            // From here bData.BlipInfo holds the vehicle-level info, never a ped's info.
            bData.BlipInfo = bInfo;
            bData.PedHook = ped;
            #endregion

            // SkipVehicle is the player's own vehicle while the wanted HUD is up, so it is never
            // blipped.
            if (ped is null || !WantedHUD || SkipVehicle == veh)
            {
                bData.RemoveBlip();
                return;
            }

            #region get bInfo
            // Reuses bInfo for the carrier ped's tracked info, null if the ped is untracked or has
            // none. If that sprite is generic, the first tracked occupant with a specific sprite
            // supplies the info instead, so for example a police officer passenger can set the
            // sprite of a car driven by an untracked ped.
            bInfo = BlipTrackedPeds.TryGetValue(ped, out var pdata) ? pdata.BlipInfo : null;
            var sprite = bInfo?.Sprite;

            if (IsSpriteGeneric(sprite))
            {
                foreach (var occupant in bData.VehOccupants)
                {
                    if (BlipTrackedPeds.TryGetValue(occupant, out var data))
                    {
                        sprite = data.BlipInfo?.Sprite;
                        if (!IsSpriteGeneric(sprite))
                        {
                            bInfo = data.BlipInfo;
                            break;
                        }
                    }
                }
            }

            // With no ped info, a vehicle that has info of its own falls back to the ped-type
            // generic info. One without info is left unblipped.
            if (bInfo is null)
            {
                if (bData.BlipInfo == null)
                {
                    bData.RemoveBlip();
                    return;
                }
                else
                {
                    bInfo = GetGenericBlipInfo(ped);
                }
            }

            // b2 is a copy, so the sprite chosen here for the vehicle type is never written back
            // to the stored info. A vehicle without info of its own starts empty and takes every
            // field from the ped's info.
            var b2 = bData.BlipInfo.GetValueOrDefault();
            // A vehicle sprite is only chosen when the vehicle's own sprite is generic and is
            // either unset or outranked by a specific ped sprite. Example: helicopter with a
            // PoliceOfficer ped gives PoliceHelicopterAnimated. Plane gives Jet and submarine
            // gives the submarine sprite, both with rotation defaulting on. Other types take the
            // ped's sprite, or Standard when only a colour is known, or the full generic set.
            if (IsSpriteGeneric(b2.Sprite))
            {
                if (!b2.Sprite.HasValue || !IsSpriteGeneric(bInfo.Value.Sprite))
                {
                    switch (veh.Type)
                    {
                        case VehicleType.Heli:
                            b2.Sprite = IsSpriteCop(bInfo.Value.Sprite) ? BlipSprite.PoliceHelicopterAnimated : BlipSprite.HelicopterAnimated;
                            break;
                        case VehicleType.Plane:
                            b2.Sprite = BlipSprite.Jet;
                            b2.RotateBlip = b2.RotateBlip ?? true;
                            break;
                        case VehicleType.Submarine:
                            b2.Sprite = SubmarineSprite;
                            b2.RotateBlip = b2.RotateBlip ?? true;
                            break;
                        default:
                            if (bInfo.Value.Sprite.HasValue)
                                b2.Sprite = bInfo.Value.Sprite;
                            else if (!b2.Sprite.HasValue)
                            {
                                if ((b2.Color ?? bInfo?.Color).HasValue)
                                    b2.Sprite = BlipSprite.Standard;
                                else
                                {
                                    var generic = GetGenericBlipInfo(ped);
                                    b2.Sprite = generic.Sprite;
                                    b2.Color = generic.Color;
                                    b2.Color2 = b2.Color2 ?? generic.Color2;
                                    b2.FlashBlip = b2.FlashBlip ?? generic.FlashBlip;
                                }
                            }
                            break;
                    }
                }
            }

            // Fields still unset on the vehicle info are taken from the ped's info. Size and Alpha
            // are not copied, so a vehicle without a size of its own gets the vehicle default from
            // GetBlipSizeForSprite.
            b2.Color = b2.Color ?? bInfo?.Color;
            b2.Color2 = b2.Color2 ?? bInfo?.Color2;

            b2.FlashBlip = b2.FlashBlip ?? bInfo?.FlashBlip;
            b2.RotateBlip = b2.RotateBlip ?? bInfo?.RotateBlip;

            b2.Text = b2.Text ?? bInfo?.Text;

            b2.ShowOnLegend = b2.ShowOnLegend ?? bInfo?.ShowOnLegend;
            #endregion

            ImplementBlip(bData, b2);
        }

        #endregion

        /// <summary>
        /// Advances every entry's flash timer by the milliseconds since the previous call.
        /// LastCheck starts at 0, so the first delta is large, but the modulo in FlashBlip keeps
        /// the timer under 500.
        /// </summary>
        private void FlashBlips()
        {
            var ticks = System.Environment.TickCount;
            int ticksDif = ticks - LastCheck;
            LastCheck = ticks;

            foreach (var blipd in BlipTrackedVehicles.Values)
                FlashBlip(blipd, ticksDif);
            foreach (var blipd in BlipTrackedPeds.Values)
                FlashBlip(blipd, ticksDif);
        }

        /// <summary>
        /// Toggles the colour phase each time the accumulated time passes 500 ms and keeps the
        /// remainder. Example: FlashTime 480 plus dt 33 gives 513, which is reduced to 13 and flips
        /// IsColor2. The phase flips even for entries that do not flash or have no usable blip;
        /// only the colour write is skipped for them.
        /// </summary>
        private void FlashBlip(BlippedEntity blipData, int dt)
        {
            blipData.FlashTime += dt;

            if (blipData.FlashTime > 500)
            {
                blipData.FlashTime %= 500;

                blipData.IsColor2 = !blipData.IsColor2;

                var blip = blipData.CurrentBlip;

                #region set flashed blip color
                if (!blipData.IsFlashing || !blip.IsUsable())
                    return;

                if (blipData.IsColor2)
                    blip.Color = blipData.Color2;
                else
                    blip.Color = blipData.Color1;
                #endregion
            }
        }

        #region Tracking

        #region check if valid
        /// <summary>
        /// Iterates over ToList copies because entries are removed during the loop. For peds:
        /// marked entries, dead peds, and derivative peds that have left their vehicle are dropped.
        /// </summary>
        private void UntrackEntities()
        {
            if (BlipTrackedPeds.Count > 0)
            {
                foreach (var pair in BlipTrackedPeds.ToList())
                {
                    var ped = pair.Key;
                    var blipData = pair.Value;

                    if (blipData.MarkedForDeletion)
                    {
                        blipData.RemoveBlip();
                        BlipTrackedPeds.Remove(ped);
                    }
                    else if (!ped.IsAlive())
                    {
                        blipData.RemoveBlip();
                        BlipTrackedPeds.Remove(ped);
                        // A dead ped still valid in the game gets RagdollOnCollision set back on
                        // as its tracking ends.
                        if (ped.IsUsable())
                            ped.SetConfigFlag(PedConfigFlagToggles.RagdollOnCollision, true);
                    }
                    else if (blipData.DerivativeTrack && !ped.IsInVehicle())
                    {
                        blipData.RemoveBlip();
                        BlipTrackedPeds.Remove(ped);
                    }
                }
            }

            if (BlipTrackedVehicles.Count > 0)
            {
                foreach (var pair in BlipTrackedVehicles.ToList())
                {
                    var vehicle = pair.Key;
                    var blipData = pair.Value;

                    // Reset each tick so stale occupant lists are not used. For derivative
                    // vehicles it is refilled just below, and for the others RetrackEntities fills
                    // it.
                    blipData.VehOccupants = null;

                    if (blipData.MarkedForDeletion)
                    {
                        blipData.RemoveBlip();
                        BlipTrackedVehicles.Remove(vehicle);
                    }
                    else if (!vehicle.IsAlive() && vehicle.PedCount(true) == 0)
                    {
                        blipData.RemoveBlip();
                        BlipTrackedVehicles.Remove(vehicle);
                    }
                    else if (blipData.DerivativeTrack)
                    {
                        var untrackVehicle = true;
                        blipData.VehOccupants = vehicle.Occupants();
                        foreach (var ped in blipData.VehOccupants)
                        {
                            if (BlipTrackedPeds.TryGetValue(ped, out var pedinfo) && !pedinfo.DerivativeTrack)
                            {
                                untrackVehicle = false;
                                break;
                            }
                        }

                        if (untrackVehicle)
                        {
                            blipData.RemoveBlip();
                            BlipTrackedVehicles.Remove(vehicle);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds derivative entries in two passes. Directly tracked peds pull in the live vehicle
        /// they sit in, using the ambient monitor's info for its model. Every tracked vehicle pulls
        /// in its live untracked occupants, using the spawn info for their model. Peds run first,
        /// so a newly added vehicle has its occupants added in the same call. Derivative peds are
        /// skipped, so they never add vehicles.
        /// </summary>
        private void RetrackEntities()
        {
            if (BlipTrackedPeds.Count > 0)
            {
                foreach (var pair in BlipTrackedPeds)
                {
                    var ped = pair.Key;
                    var blipData = pair.Value;

                    if (blipData.DerivativeTrack)
                        continue;

                    var vehicle = ped.CurrentVehicle;
                    if (vehicle.IsAlive() && !BlipTrackedVehicles.ContainsKey(vehicle))
                    {
                        VehicleInfo? vehInfo = null;
                        if (VehicleAmbientMonitor.TryGetValue(vehicle.Model, out var vinfo))
                            vehInfo = vinfo;
                        TrackVehicleBlip(vehicle, vehInfo, true);
                    }
                }
            }

            if (BlipTrackedVehicles.Count > 0)
            {
                foreach (var vData in BlipTrackedVehicles)
                {
                    var vhicle = vData.Key;
                    var binfo = vData.Value;
                    binfo.VehOccupants = binfo.VehOccupants ?? vhicle.Occupants();
                    foreach (var p in binfo.VehOccupants)
                    {
                        if (!BlipTrackedPeds.ContainsKey(p) && p.IsAlive())
                        {
                            BlipInfo? pblip = null;
                            PedSpawnInfo? pspawn = null;
                            if (PedSpawnInfoModelDictionary.TryGetValue(p.Model, out var spawnInfo))
                            {
                                pspawn = spawnInfo;
                                pblip = spawnInfo.BlipInfo;
                            }
                            // Occupants inherit the vehicle's exemption from the law check, and K9
                            // spawn infos are also exempt.
                            TrackPedBlip(p, pblip, true, binfo.IgnoreLawCheck || (pspawn?.K9 ?? false));
                        }
                    }
                }
            }
        }

        private void FixupTracking()
        {
            UntrackEntities();
            RetrackEntities();
        }
        #endregion

        /// <summary>
        /// Blips are only wanted while something is tracked and the player has a real or fake
        /// wanted level. Vision cones also need a real wanted level, active evasion and a living
        /// player ped.
        /// </summary>
        private void UpdateGlobals()
        {
            var trackingPeds = BlipTrackedPeds.Count > 0;
            var trackingVehs = BlipTrackedVehicles.Count > 0;

            var tracking = trackingPeds || trackingVehs;
            var wantedTracking = tracking && Me.IsWanted;
            WantedHUD = wantedTracking || (tracking && Me.FakeWantedLevel > 0);
            ShowCones = wantedTracking && Me.IsEvadingPolice && Me.Ped.IsAlive();
            SkipVehicle = WantedHUD && trackingVehs ? Me.Vehicle : null;
        }

        /// <summary>
        /// Order matters. Tracking is fixed first so the globals see the final counts. The
        /// suppression list is cleared just before ImplementBlip rebuilds it. Peds are handled
        /// before vehicles, so a ped that just boarded loses its own blip before the vehicle entry
        /// checks HasAnyBlipAttached on that ped.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            if (Hook is not null)
                GC.KeepAlive(Hook);

            FixupTracking();

            UpdateGlobals();

            ClearBlipPointerSuppressionList();

            #region implement blips
            foreach (var pair in BlipTrackedPeds)
                ImplementPedBlip(pair.Key, pair.Value);
            foreach (var pair in BlipTrackedVehicles)
                ImplementVehBlip(pair.Key, pair.Value);
            #endregion

            if (!UseHookForFlashes)
                FlashBlips();
        }

        private int LastCheck;
        private bool ShowCones;
        private bool WantedHUD;

        private Vehicle SkipVehicle;

        /// <summary>
        /// Entry point for other scripts. A direct track needs either a vehicle blip info or a
        /// gunner info, but a derivative track does not. Vehicles owned by rural_bank_heist skip
        /// both the law and flag checks, and those owned by re_armybase skip only the law check.
        /// </summary>
        public static void TrackVehicleBlip(Vehicle vehicle, VehicleInfo? vehInfo, bool derivativeTrack = false, bool allowBlipNonLawPeds = false)
        {
            if (!MySettings.ShowBlips)
                return;

            if (!derivativeTrack)
            {
                if (vehInfo?.BlipInfo is null)
                    if (vehInfo?.GunnerBlipInfo is null)
                        return;
            }

            if (BlipTrackedVehicles.TryGetValue(vehicle, out var blipData))
            {
                // AND-ing means a direct call turns an existing derivative entry into a direct
                // one, while a derivative call never demotes a direct one.
                blipData.DerivativeTrack &= derivativeTrack;
                return;
            }

            bool ignoreFlagCheck = false;
            if (!allowBlipNonLawPeds)
            {
                if (vehicle.OwnerScriptName?.ToLowerInvariant() == "rural_bank_heist")
                    ignoreFlagCheck = allowBlipNonLawPeds = true;
                else if (vehicle.OwnerScriptName?.ToLowerInvariant() == "re_armybase")
                    allowBlipNonLawPeds = true;
            }
            BlipTrackedVehicles[vehicle] = new BlippedEntity(vehicle, vehInfo, derivativeTrack, allowBlipNonLawPeds, ignoreFlagCheck);
        }

        /// <summary>
        /// Same rules as TrackVehicleBlip, except that a direct track only needs a ped blip info.
        /// </summary>
        public static void TrackPedBlip(Ped ped, BlipInfo? bInfo, bool derivativeTrack = false, bool allowBlipNonLawPeds = false)
        {
            if (!MySettings.ShowBlips)
                return;

            if (!derivativeTrack && !bInfo.HasValue)
                return;

            if (BlipTrackedPeds.TryGetValue(ped, out var blipData))
            {
                blipData.DerivativeTrack &= derivativeTrack;
                return;
            }

            bool ignoreFlagCheck = false;
            if (!allowBlipNonLawPeds)
            {
                if (ped.OwnerScriptName?.ToLowerInvariant() == "rural_bank_heist")
                    ignoreFlagCheck = allowBlipNonLawPeds = true;
                else if (ped.OwnerScriptName?.ToLowerInvariant() == "re_armybase")
                    allowBlipNonLawPeds = true;
            }
            BlipTrackedPeds[ped] = new BlippedEntity(ped, bInfo, derivativeTrack, allowBlipNonLawPeds, ignoreFlagCheck);
        }

        /// <summary>
        /// The blip goes at once, but the dictionary entry stays until UntrackEntities removes it
        /// on the next tick.
        /// </summary>
        public static void UntrackVehicleBlip(Vehicle vehicle)
        {
            if (BlipTrackedVehicles.TryGetValue(vehicle, out var blipData))
            {
                blipData.RemoveBlip();
                blipData.MarkedForDeletion = true;
            }
        }

        public static void UntrackPedBlip(Ped ped)
        {
            if (BlipTrackedPeds.TryGetValue(ped, out var blipData))
            {
                blipData.RemoveBlip();
                blipData.MarkedForDeletion = true;
            }
        }

        /// <summary>
        /// Derivative entries are not reported as tracked.
        /// </summary>
        public static bool IsVehicleTracked(Vehicle veh) => BlipTrackedVehicles.TryGetValue(veh, out var vdata) && !vdata.DerivativeTrack;
        public static bool IsPedTracked(Ped ped) => BlipTrackedPeds.TryGetValue(ped, out var pdata) && !pdata.DerivativeTrack;
        #endregion

        /// <summary>
        /// Removes every blip and empties both shared dictionaries, then disposes the hook so
        /// FlashBlips is no longer called.
        /// </summary>
        private void OnAbort(object sender, EventArgs e)
        {
            foreach (var p in BlipTrackedPeds.Values)
                p.RemoveBlip();
            foreach (var v in BlipTrackedVehicles.Values)
                v.RemoveBlip();

            BlipTrackedPeds.Clear();
            BlipTrackedVehicles.Clear();

            Hook?.Dispose();
        }
    }
}
