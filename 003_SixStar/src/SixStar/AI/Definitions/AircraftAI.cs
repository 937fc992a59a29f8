/*
 * Gives aircraft AI a countermeasure routine and helpers for fleeing flight.
 * ManageCountermeasures, called per update, watches for rockets aimed at the vehicle and spends
 * one countermeasure charge to queue a burst of flare sets. It then fires those sets one at a time
 * on a timer through FireFlareSet, which places four flare-gun shots using per-model start offsets
 * and fixed end offsets. The queued count and the time of the last fired set are the shared state
 * that gates new bursts and the occupants' own countermeasure use.
 */
using GTA;
using GTA.Math;
using GTA.Native;

using System;
using System.Linq;
using System.Windows.Forms;

using SixStar.Enums;

namespace SixStar.AI.Definitions
{
    /// <summary>
    /// Goal oriented actions planning AI for aircraft
    /// </summary>
    public abstract class AircraftAI : VehicleAI
    {
        #region Fields

        // Because countermeasures consist of an aggregate of 4-flare set, and simply adding FlareSetPerCountermeasure fails
        // Simply put, we can only control the total amount with aggregate of flare set, but not precise total amount of flares
        // The AI should be thus able to release countermeasure, or inversely the AI should be able to release 5, 10, 15 ... flares
        protected virtual int FlareSetPerCountermeasure => 5;     // In game 1 countermeasure = 4 flares (and flares are in set of 4)
        /// <summary>
        /// Flare sets still queued from the current charge; counted down by one only when
        /// FireFlareSet succeeds.
        /// </summary>
        private int FlareSetRemainingToFire;
        /// <summary>
        /// Game time in milliseconds of the last set that actually fired; it starts at 0, so once
        /// game time passes 3000 the first detection is not held back by the cooldown.
        /// </summary>
        private int LastFlareSetFiredTime;

        /// <summary>
        /// Minimum gap after the last fired set before a new charge can be spent, and before
        /// occupants may fire their own countermeasures again.
        /// </summary>
        private readonly int CountermeasureCooldownInterval = 3000;
        /// <summary>
        /// Minimum gap between sets within one burst; with 5 sets per charge, a burst spans more
        /// than 3200 ms (four gaps of over 800).
        /// </summary>
        private readonly int FireFlareSetInterval = 800;

        // Model / hashes
        protected readonly Model VehicleModel;

        // Assets
        private readonly static WeaponAsset FlareAsset = WeaponHash.FlareGun;
        private readonly static Model FlareRound = "w_pi_flaregun_shell";

        #endregion
        #region Properties

        /// <summary>
        /// Static and shared by every instance; because each subclass's Debug chains through
        /// base.Debug, setting this flag also enables logging for every aircraft subclass.
        /// </summary>
        public new static bool DebugAI { private get; set; }
        protected override bool Debug => base.Debug || DebugAI;
        protected override string Name => "Aircraft";

        /// <summary>
        /// The charge cap comes from the AI data, and RestockCountermeasures refills to exactly
        /// this number.
        /// </summary>
        private int MaxCountermeasures => ThisAiData.Countermeasures;
        private int Countermeasures
        {
            get => Vehicle.CountermeasureAmmoCount;
            // Writes go to the vehicle's own ammo count, clamped to 0..MaxCountermeasures; with a
            // cap of 3, setting 5 stores 3 and setting -1 stores 0.
            set => Vehicle.CountermeasureAmmoCount = Math.Max(Math.Min(value, MaxCountermeasures), 0);
        }

        #endregion
        #region Constructors

        protected AircraftAI(Ped pilot, Vehicle vehicle, Objects.VehicleAIInfo data, Objects.Spawned s = null)
            : base(pilot, vehicle, data, s)
        {
            // Base construction may already have flagged this AI for disposal; returning here
            // skips setting VehicleModel and the restock.
            if (Dispose)
                return;

            VehicleModel = vehicle.Model;

            // Load countermeasures only if the aggregate flare model is loaded
            if (SpawnedIn && FlareRound.IsInCdImage)
                RestockCountermeasures();
        }

        #endregion
        #region Methods

        protected override bool ShouldFleeFromResponseType(ResponseType flags)
        {
            // The base check runs first, so its refusal always wins; on top of it, any response
            // that includes air, helicopter or plane units never makes an aircraft flee.
            if (!base.ShouldFleeFromResponseType(flags)) return false;
            if (flags.HasFlag(ResponseType.Air) || flags.HasFlag(ResponseType.Helicopter) || flags.HasFlag(ResponseType.Plane))
                return false;

            return true;
        }

        #region Countermeasures

        // Refill countermeasures to the maximum of the vehicle's AI data
        public void RestockCountermeasures() => Countermeasures = MaxCountermeasures;

        /// <summary>
        /// Does three steps per call: it may start a burst, fires at most one set, then rewrites
        /// the occupant flags. Example: a rocket locks on at t=10000 with nothing fired before; a
        /// charge is spent, 5 sets queue, and the first fires in the same call because 10000 &gt; 0
        /// + 800, the rest following at gaps of over 800 ms.
        /// </summary>
        protected void ManageCountermeasures()
        {
            int iGameTime = Game.GameTime;

            // If we don't have flares to fire, look for incoming missiles and fire countermeasures
            if (FlareSetRemainingToFire <= 0 && Countermeasures > 0 && iGameTime > LastFlareSetFiredTime + CountermeasureCooldownInterval && ScanForIncomingMissiles())
            {
                // Reached only when no burst is pending, a charge remains, 3000 ms have passed
                // since the last set and a rocket targets this vehicle; the missile scan is
                // evaluated last, after the cheaper checks pass.
                Countermeasures--;
                FlareSetRemainingToFire = FlareSetPerCountermeasure;
                Log.Write(Debug, DebugLevel, $"{Name} AI [{Vehicle.Handle}]: ", "Missile incoming!");
            }

            // If FireFlareSet fails because the flare model is not loaded yet, the queue and
            // timestamp stay unchanged and the same set is retried on the next call.
            if (FlareSetRemainingToFire > 0 && iGameTime > LastFlareSetFiredTime + FireFlareSetInterval && FireFlareSet())
            {
                FlareSetRemainingToFire--;
                LastFlareSetFiredTime = iGameTime;
            }

            // Occupants are blocked from firing flares and starburst themselves while within 3000
            // ms of the AI's last set, and released afterwards; both flags are rewritten on every
            // call.
            bool bCanFireCountermeasures = iGameTime > LastFlareSetFiredTime + CountermeasureCooldownInterval;
            foreach (Ped oPed in Vehicle.Occupants())
            {
                oPed.SetConfigFlag(PedConfigFlagToggles.PreventFiringCountermeasures, !bCanFireCountermeasures);
                oPed.SetConfigFlag(PedConfigFlagToggles.DisableStarburstAndFlares, !bCanFireCountermeasures);
            }
        }

        /// <summary>
        /// Virtual so subclasses can change how one set is fired; returns true only after the four
        /// shots and the sound were issued.
        /// </summary>
        protected virtual bool FireFlareSet()
        {
            if (!StreamingController.Load(FlareRound))
                return false;

            // One set is four shots, indices 0 to 3, each from a model-specific start point to a
            // fixed end point, both given in vehicle-local space and converted to world
            // coordinates.
            for (uint i = 0; i < 4; i++)
            {
                Vector3 vFlareStartPosition = Vehicle.GetOffsetPosition(CalculateFlareStartOffset(VehicleModel, i));
                Vector3 vFlareEndPosition = Vehicle.GetOffsetPosition(CalculateFlareEndOffset(i));
                World.ShootSingleBulletIgnoreEntityNew(vFlareStartPosition, vFlareEndPosition, 0, FlareAsset, Pilot, true, true, true, -1f, null, false, false, null, true, false, false);
            }

            Audio.PlaySoundFromEntityAndForget(Vehicle, "flares_released", "DLC_SM_Countermeasures_Sounds");

            return true;
        }

        #region Detection

        /// <summary>
        /// A missile counts as incoming when it is a rocket within 200 m of the vehicle whose
        /// target is this vehicle; rockets aimed elsewhere are ignored.
        /// </summary>
        private bool ScanForIncomingMissiles() => World.GetNearbyRocketProjectiles(Vehicle.Position, 200f).Any(rocket => rocket.Target == Vehicle);

        #endregion
        #region Offsets

        /// <summary>
        /// Builds the local start offset from three independent switches on the model: X spread by
        /// index, then Y, then Z; a model missing from a switch keeps 0 on that axis. Example:
        /// Avenger index 0 gives (-4, 3, 2), Hunter index 3 gives (1, 4, 0), and an unlisted model
        /// index 1 gives (-1.5, 0, 0).
        /// </summary>
        private static Vector3 CalculateFlareStartOffset(Model model, uint index)
        {
            #region Step 1: Spread

            Vector3 vOffset = Vector3.Zero;

            switch ((VehicleHash)model.Hash)
            {
                // Models not listed in this switch share the spread -3, -1.5, 1.5, 3; an index
                // above 3 leaves X at 0.
                default:
                    switch (index)
                    {
                        case 0: vOffset.X = -3f; break;
                        case 1: vOffset.X = -1.5f; break;
                        case 2: vOffset.X = 1.5f; break;
                        case 3: vOffset.X = 3f; break;
                    }
                    break;

                case VehicleHash.Avenger:
                case VehicleHash.Volatol: switch (index) { case 0: vOffset.X = -4f; break; case 1: vOffset.X = -3f; break; case 2: vOffset.X = 3f; break; case 3: vOffset.X = 4f; break; } break;

                // Here index 0 starts on the positive side, the reverse of the default order.
                case VehicleHash.Thruster: switch (index) { case 0: vOffset.X = 1f; break; case 1: vOffset.X = 0.5f; break; case 2: vOffset.X = -0.5f; break; case 3: vOffset.X = -1f; break; } break;

                case VehicleHash.Havok: switch (index) { case 0: vOffset.X = 1.5f; break; case 1: vOffset.X = 0.5f; break; case 2: vOffset.X = -0.5f; break; case 3: vOffset.X = -1.5f; break; } break;

                case VehicleHash.Akula:
                case VehicleHash.Hunter: switch (index) { case 0: vOffset.X = -1f; break; case 1: vOffset.X = -0.5f; break; case 2: vOffset.X = 0.5f; break; case 3: vOffset.X = 1f; break; } break;
            }

            #endregion
            #region Step 2: Backward/inward

            switch ((VehicleHash)model.Hash)
            {
                case VehicleHash.AlphaZ1:
                case VehicleHash.Avenger:
                case VehicleHash.Bombushka:
                case VehicleHash.Cuban800:
                case VehicleHash.Howard:
                case VehicleHash.Mogul:
                case VehicleHash.Tula:
                case VehicleHash.Volatol: vOffset.Y = 3f; break;

                case VehicleHash.Nokota:
                case VehicleHash.Pyro: vOffset.Y = -0.8f; break;

                case (VehicleHash)239897677:
                case VehicleHash.Alkonost:
                case VehicleHash.Havok:
                case VehicleHash.Lazer:
                case VehicleHash.Microlight:
                case VehicleHash.Seabreeze:
                case VehicleHash.Thruster: vOffset.Y = 1f; break;

                case VehicleHash.Akula:
                case VehicleHash.Hunter: vOffset.Y = 4f; break;
            }

            #endregion
            #region Step 3: Down

            switch ((VehicleHash)model.Hash)
            {
                case VehicleHash.AlphaZ1:
                case VehicleHash.Cuban800:
                case VehicleHash.Howard:
                case VehicleHash.Mogul:
                case VehicleHash.Molotok:
                case VehicleHash.Nokota:
                case VehicleHash.Pyro:
                case VehicleHash.Rogue:
                case VehicleHash.Seabreeze:
                case VehicleHash.Starling: vOffset.Z = -0.3f; break;

                case VehicleHash.Avenger:
                case VehicleHash.Bombushka:
                case VehicleHash.Tula: vOffset.Z = 2f; break;

                case VehicleHash.Microlight: vOffset.Z = 3f; break;
            }

            #endregion

            return vOffset;
        }

        /// <summary>
        /// End offsets ignore the model: 4 units toward negative Y and 0.2 down, spread at -6, -3,
        /// 3 and 6 on X.
        /// </summary>
        private static Vector3 CalculateFlareEndOffset(uint index)
        {
            // Wraps the index into 0..3, so 5 becomes 1.
            index %= 4;
            switch (index)
            {
                case 0: return new Vector3(-6f, -4f, -0.2f);
                case 1: return new Vector3(-3f, -4f, -0.2f);
                case 2: return new Vector3(3f, -4f, -0.2f);
                case 3: return new Vector3(6f, -4f, -0.2f);
                default: return Vector3.Zero;
            }
        }

        #endregion
        #endregion

        #region Fleeing

        /// <summary>
        /// Height is the position's Z minus its ApproxTopZ, truncated to an int and never below
        /// iMinHeight; Z 120 with 30 gives 90, while Z 60 with 30 gives 30, raised to 50.
        /// </summary>
        protected static int ComputeFleeingFlightHeight(Vector3 vPosition, int iMinHeight = 50)
            => Math.Max((int)(vPosition.Z - vPosition.ApproxTopZ()), iMinHeight);

        /// <summary>
        /// Cruise speed is 90 % of the vehicle's MaxFlatVelocity, floored at fMinSpeed; 60 gives
        /// 54, while 30 gives 27, raised to 40.
        /// </summary>
        protected static float ComputeFleeingCruiseSpeed(Vehicle vehicle, float fMinSpeed = 40f)
            => Math.Max(vehicle.MaxFlatVelocity() * 0.9f, fMinSpeed);

        #endregion

        #endregion
    }
}
