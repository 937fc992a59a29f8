/*
 * Runs per-vehicle AI for law-enforcement vehicles and tracks peds on mounted guns. The static Add
 * picks an IVehicleAI for the vehicle's AI type and stores it in the shared AIVehicles dictionary.
 * It then creates or resumes the controller script for that type. Each controller takes from that
 * dictionary the entries its ShouldUpdateAI accepts, advances their phase counters and calls their
 * Update on a throttled interval, and pauses itself once it has nothing to run.
 * GunnerAI_Controller works separately on the Storage gunner collections and is started the same
 * lazy way by its own Add.
 */
using GTA;
using SixStar.AI.Definitions;
using SixStar.Objects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SixStar.AI
{
    /// <summary>
    /// Base script for every controller here: it hooks Tick and Aborted once in the constructor,
    /// and the per-tick Update hook is skipped entirely while SixStarResponse.Disabled is true.
    /// </summary>
    public abstract class AI_Controller : Script
    {
        /// <summary>
        /// Used for the log label and, in VehicleAI_Controller, as the lookup key into
        /// Storage.AIScriptIntervals, so overrides must return a value that can be read during
        /// construction.
        /// </summary>
        protected abstract string Model { get; }
        protected string LogName { get => $"{Model} AI Queue"; }

        public AI_Controller()
        {
            Tick += OnTick;
            Aborted += OnAbort;
        }

        protected virtual void Update()
        {

        }

        void OnTick(object sender, EventArgs e)
        {
            if (SixStarResponse.Disabled)
                return;

            Update();
        }

        /// <summary>
        /// Overrides are expected to call this base so the abort is still logged under the
        /// controller's LogName.
        /// </summary>
        protected virtual void OnAbort(object sender, EventArgs e)
        {
            Log.Write(Log.Level.WARN, LogName, "Aborted = true");
        }
    }

    /// <summary>
    /// Shared base for the per-type vehicle controllers; subclasses only supply Model and the
    /// ShouldUpdateAI filter, and the static Add is the entry point that fills AIVehicles.
    /// </summary>
    public abstract class VehicleAI_Controller : AI_Controller
    {
        /// <summary>
        /// Static, so one dictionary is shared by every controller subclass; each vehicle appears
        /// at most once because Add returns early when the key already exists.
        /// </summary>
        public static readonly Dictionary<Vehicle, IVehicleAI> AIVehicles = new Dictionary<Vehicle, IVehicleAI>();
        /// <summary>
        /// Builds a new filtered copy on every access, so callers can remove from AIVehicles while
        /// looping over the result without breaking the enumeration.
        /// </summary>
        protected Dictionary<Vehicle, IVehicleAI> Vehicles => AIVehicles.Where(x => ShouldUpdateAI(x.Value)).ToDictionary(x => x.Key, x => x.Value);
        /// <summary>
        /// Milliseconds between AI updates, compared against Environment.TickCount; the constructor
        /// may replace the 1000 default.
        /// </summary>
        protected readonly int UpdateInterval = 1000;

        protected abstract bool ShouldUpdateAI(IVehicleAI ai);

        /// <summary>
        /// The null-conditional lookup compared with == true keeps the default when either the
        /// interval table is null or it has no entry for this Model.
        /// </summary>
        public VehicleAI_Controller()
        {
            if (Storage.AIScriptIntervals?.TryGetValue(Model, out int interval) == true)
                UpdateInterval = interval;
        }

        protected override void Update()
        {
            // Read once, since each access of Vehicles rebuilds the dictionary.
            var vehicles = Vehicles;
            // Pausing stops ticks while this controller claims no vehicles; Add calls Resume on
            // the controller when it queues a matching vehicle.
            if (vehicles.Count == 0)
            {
                Pause();
                return;
            }

            foreach (var v in vehicles)
            {
                IVehicleAI ai = v.Value;

                // Phase timing uses game time while update throttling below uses
                // Environment.TickCount. Example: PhaseTime 5000 and PhaseInterval 2000 advance
                // Phase at Time.Current 7000 and reset PhaseTime to 7000; the phase moves by at
                // most one step per tick even if several intervals have passed.
                int now = Time.Current;
                if (now >= ai.PhaseTime + ai.PhaseInterval)
                {
                    ai.Phase++;
                    ai.PhaseTime = now;
                }

                now = Environment.TickCount;
                // Example: TimeRef 10000 with UpdateInterval 1000 runs Update at the first tick
                // where TickCount reaches 11000, and TimeRef is stamped before Update runs.
                if (now >= ai.TimeRef + UpdateInterval)
                {
                    ai.TimeRef = now;
                    ai.Update();

                    // The AI flags itself for removal from inside Update; removing from the shared
                    // dictionary here is fine because the loop runs over the snapshot.
                    if (ai.Dispose)
                        AIVehicles.Remove(v.Key);
                }
            }
        }

        /// <summary>
        /// Releases only the vehicles this controller claims through ShouldUpdateAI; entries owned
        /// by other controllers stay in AIVehicles.
        /// </summary>
        protected override void OnAbort(object sender, EventArgs e)
        {
            base.OnAbort(sender, e);

            foreach (var v in Vehicles)
            {
                v.Value.MarkAsNoLongerNeeded();
                AIVehicles.Remove(v.Key);
            }
        }

        /// <summary>
        /// Shared AI descriptors returned by TryGetDefaultAI; callers receive these same instances
        /// rather than new ones.
        /// </summary>
        protected static readonly VehicleAIInfo DefaultGround = new VehicleAIInfo(0, Enums.VehicleAIType.Ground);
        protected static readonly VehicleAIInfo DefaultChopper = new VehicleAIInfo(0, Enums.VehicleAIType.Chopper);
        protected static readonly VehicleAIInfo DefaultAtkChopper = new VehicleAIInfo(0, Enums.VehicleAIType.AttackChopper);
        protected static readonly VehicleAIInfo DefaultJet = new VehicleAIInfo(0, Enums.VehicleAIType.Jet);
        protected static readonly VehicleAIInfo DefaultSub = new VehicleAIInfo(0, Enums.VehicleAIType.Sub);
        protected static readonly VehicleAIInfo DefaultBoat = new VehicleAIInfo(0, Enums.VehicleAIType.Boat);
        protected static readonly VehicleAIInfo DefaultAtkBoat = new VehicleAIInfo(0, Enums.VehicleAIType.BoatArmed);

        /// <summary>
        /// Queues a vehicle for AI. It exits early while XML AI data is loading, when the vehicle
        /// is not alive, or when the driver is unhealthy, is the player or is not law enforcement.
        /// It also exits when a spawned object already holds a live AI, or when the vehicle is
        /// already queued. A null s marks an ambient vehicle.
        /// </summary>
        public static void Add(Vehicle vehicle, VehicleAIInfo thisAiData, Spawned s = null)
        {
            if (ReadXML.AiDataLoading)
                return;

            if (!ExtraExtensions.IsAlive(vehicle))
                return;

            Ped driver = vehicle.Driver;
            if (!driver.IsHealthy() || driver == Me.Ped || !driver.IsLawEnforcement())
                return;

            // The script label only affects log category and text, giving "AmbientAIScript" or
            // "AIScript".
            string script = s == null ? "AmbientAI" : "AI";
            bool isAmbientPed = s == null;

            if (!isAmbientPed)
            {
                // A spawned object that already has an AI manager is skipped unless that manager
                // has flagged itself for disposal, which lets a vehicle be re-queued after its
                // earlier AI finished.
                if (s.AIVehicle && !s.AIManager.Dispose)
                    return;
            }

            if (AIVehicles.ContainsKey(vehicle))
                return;

            Log.Write(true, Log.Level.INFO, $"{script}Script", $"Adding {vehicle.DisplayName} to {script} queue.");
            try
            {
                IVehicleAI ai;
                // Each case builds the AI object and then ensures its controller exists and is
                // running. Some types share a controller: Ground and Guncar both go to
                // GroundAI_Controller, AttackChopper to ChopperAI_Controller, and Tank to
                // RhinoAI_Controller.
                switch (thisAiData.Type)
                {
                    case Enums.VehicleAIType.Hunter:
                        ai = new HunterAI(driver, vehicle, thisAiData, s);
                        // ?? creates the script only on first use; Resume undoes any Pause done
                        // when the controller last ran out of vehicles.
                        HunterAI_Controller.Instance = HunterAI_Controller.Instance ?? InstantiateScript<HunterAI_Controller>();
                        HunterAI_Controller.Instance?.Resume();
                        break;
                    case Enums.VehicleAIType.Buzzard:
                        ai = new BuzzardAI(driver, vehicle, thisAiData, s);
                        BuzzardAI_Controller.Instance = BuzzardAI_Controller.Instance ?? InstantiateScript<BuzzardAI_Controller>();
                        BuzzardAI_Controller.Instance?.Resume();
                        break;
                    case Enums.VehicleAIType.Valkyrie:
                        ai = new ValkyrieAI(driver, vehicle, thisAiData, s);
                        ValkyrieAI_Controller.Instance = ValkyrieAI_Controller.Instance ?? InstantiateScript<ValkyrieAI_Controller>();
                        ValkyrieAI_Controller.Instance?.Resume();
                        break;
                    case Enums.VehicleAIType.APC:
                        ai = new ApcAI(driver, vehicle, thisAiData, s);
                        ApcAI_Controller.Instance = ApcAI_Controller.Instance ?? InstantiateScript<ApcAI_Controller>();
                        ApcAI_Controller.Instance?.Resume();
                        break;
                    case Enums.VehicleAIType.Hydra:
                        ai = new HydraAI(driver, vehicle, thisAiData, s);
                        HydraAI_Controller.Instance = HydraAI_Controller.Instance ?? InstantiateScript<HydraAI_Controller>();
                        HydraAI_Controller.Instance?.Resume();
                        break;
                    case Enums.VehicleAIType.Lazer:
                        ai = new LazerAI(driver, vehicle, thisAiData, s);
                        LazerAI_Controller.Instance = LazerAI_Controller.Instance ?? InstantiateScript<LazerAI_Controller>();
                        LazerAI_Controller.Instance?.Resume();
                        break;
                    case Enums.VehicleAIType.Tank:
                        ai = new TankAI(driver, vehicle, thisAiData, s);
                        RhinoAI_Controller.Instance = RhinoAI_Controller.Instance ?? InstantiateScript<RhinoAI_Controller>();
                        RhinoAI_Controller.Instance?.Resume();
                        break;
                    case Enums.VehicleAIType.Ground:
                    case Enums.VehicleAIType.Guncar:
                        ai = new GroundAI(driver, vehicle, thisAiData, s);
                        GroundAI_Controller.Instance = GroundAI_Controller.Instance ?? InstantiateScript<GroundAI_Controller>();
                        GroundAI_Controller.Instance?.Resume();
                        break;
                    case Enums.VehicleAIType.Jet:
                        ai = new JetAI(driver, vehicle, thisAiData, s);
                        JetAI_Controller.Instance = JetAI_Controller.Instance ?? InstantiateScript<JetAI_Controller>();
                        JetAI_Controller.Instance?.Resume();
                        break;
                    case Enums.VehicleAIType.Chopper:
                        ai = new ChopperAI(driver, vehicle, thisAiData, s);
                        ChopperAI_Controller.Instance = ChopperAI_Controller.Instance ?? InstantiateScript<ChopperAI_Controller>();
                        ChopperAI_Controller.Instance?.Resume();
                        break;
                    case Enums.VehicleAIType.AttackChopper:
                        ai = new AttackChopperAI(driver, vehicle, thisAiData, s);
                        ChopperAI_Controller.Instance = ChopperAI_Controller.Instance ?? InstantiateScript<ChopperAI_Controller>();
                        ChopperAI_Controller.Instance?.Resume();
                        break;
                    case Enums.VehicleAIType.Sub:
                        ai = new SubmarineAI(driver, vehicle, thisAiData, s);
                        SubmarineAI_Controller.Instance = SubmarineAI_Controller.Instance ?? InstantiateScript<SubmarineAI_Controller>();
                        SubmarineAI_Controller.Instance?.Resume();
                        break;
                    case Enums.VehicleAIType.SubArmed:
                        ai = new ArmedSubAI(driver, vehicle, thisAiData, s);
                        ArmedSubAI_Controller.Instance = ArmedSubAI_Controller.Instance ?? InstantiateScript<ArmedSubAI_Controller>();
                        ArmedSubAI_Controller.Instance?.Resume();
                        break;
                    case Enums.VehicleAIType.Boat:
                        ai = new BoatAI(driver, vehicle, thisAiData, s);
                        BoatAI_Controller.Instance = BoatAI_Controller.Instance ?? InstantiateScript<BoatAI_Controller>();
                        BoatAI_Controller.Instance?.Resume();
                        break;
                    case Enums.VehicleAIType.BoatArmed:
                        ai = new ArmedBoatAI(driver, vehicle, thisAiData, s);
                        ArmedBoatAI_Controller.Instance = ArmedBoatAI_Controller.Instance ?? InstantiateScript<ArmedBoatAI_Controller>();
                        ArmedBoatAI_Controller.Instance?.Resume();
                        break;
                    case Enums.VehicleAIType.Paratrooper:
                        ai = new ParatroopersAI(driver, vehicle, thisAiData, s);
                        ParatroopersAI_Controller.Instance = ParatroopersAI_Controller.Instance ?? InstantiateScript<ParatroopersAI_Controller>();
                        ParatroopersAI_Controller.Instance?.Resume();
                        break;
                    default:
                        // Any AI type without a case is logged and the vehicle is left unqueued.
                        Log.Write(true, Log.Level.ERROR, $"{script}Script", $"{vehicle.DisplayName} was not added to {script} Queue because it doesn't match an AI Type!");
                        return;
                }

                // Storing the AI on the spawned object is what the AIManager.Dispose check near
                // the top of Add relies on for later calls.
                if (!isAmbientPed)
                    s.AIManager = ai;

                AIVehicles.Add(vehicle, ai);
                Log.Write(true, Log.Level.INFO, $"{script}Script", $"New {vehicle.DisplayName} added to {script} Queue sucessfully");
            }
            catch (Exception e)
            {
                // Any exception from constructing the AI or its controller is logged, and the
                // vehicle is not added to AIVehicles.
                Log.Write(true, Log.Level.ERROR, $"{script}Script", $"{script} Failed to add queue item {vehicle.DisplayName}:~n~ {e.ToString()}");
            }
        }

        /// <summary>
        /// Maps the vehicle's body type to a default descriptor. Cars and amphibious cars always
        /// receive DefaultGround, but the method returns true only for tank models. Boats and
        /// rotorcraft get the attack variant when ShouldUseAttackTask holds, planes get DefaultJet
        /// and submarines DefaultSub.
        /// </summary>
        public static bool TryGetDefaultAI(Vehicle v, out VehicleAIInfo thisAiData)
        {
            VehicleType vehicleType = v.Type;

            switch (vehicleType)
            {
                case VehicleType.Automobile:
                case VehicleType.AmphibiousAutomobile:
                    thisAiData = DefaultGround;
                    return v.Model.IsTank;
                case VehicleType.Boat:
                    if (ShouldUseAttackTask(v))
                    {
                        thisAiData = DefaultAtkBoat;
                        return true;
                    }
                    thisAiData = DefaultBoat;
                    return true;
                case VehicleType.Helicopter:
                case VehicleType.Blimp:
                case VehicleType.Autogyro:
                    if (ShouldUseAttackTask(v))
                    {
                        thisAiData = DefaultAtkChopper;
                        return true;
                    }
                    thisAiData = DefaultChopper;
                    return true;
                case VehicleType.Plane:
                    thisAiData = DefaultJet;
                    return true;
                case VehicleType.Submarine:
                    thisAiData = DefaultSub;
                    return true;
            }
            // Any other vehicle type yields the default value and false.
            thisAiData = default;
            return false;
        }

        /// <summary>
        /// True only when the driver is healthy and the weapon handling lists at least one lethal
        /// weapon assigned to the driver seat. Gunner-seat weapons alone do not count.
        /// </summary>
        public static bool ShouldUseAttackTask(Vehicle pVehicle)
        {
            if (!pVehicle.Driver.IsHealthy())
                return false;

            // Vehicles without weapon handling data are treated as unarmed.
            var handlingData = pVehicle.HandlingData.VehicleWeaponHandlingData;
            if (handlingData == null)
                return false;

            bool hasRealWeapon = false;
            var vehicleWeaponHashes = handlingData.WeaponHash;
            var weaponSeats = handlingData.WeaponSeats;

            // WeaponSeats is indexed with the same i as WeaponHash, pairing each weapon with its
            // seat.
            for (int i = 0; i < vehicleWeaponHashes.Length; i++)
                if (vehicleWeaponHashes[i].IsLetalWeapon() && weaponSeats[i] == VehicleSeat.Driver)
                {
                    hasRealWeapon = true;
                    break;
                }

            if (!hasRealWeapon)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Not started automatically; the three-argument Add creates it on demand. It ticks every 2000
    /// ms over the static Storage.MountedGunners and Storage.MountedGunnerVehicles collections.
    /// </summary>
    [ScriptAttributes(NoDefaultInstance = true)]
    public class GunnerAI_Controller : Script
    {
        public static GunnerAI_Controller Instance;
        /// <summary>
        /// Gunners already handled once while their vehicle is in a roadblock, so the roadblock
        /// aiming step runs only once per ped.
        /// </summary>
        static readonly List<Ped> RoadblockGunners = new List<Ped>();

        public GunnerAI_Controller()
        {
            Interval = 2000;
            Tick += OnTick;
            Aborted += OnAbort;

            // A newly constructed instance aborts the previous one and takes its place, keeping
            // one running gunner script.
            Instance?.Abort();
            Instance = this;
        }
        void OnTick(object sender, EventArgs e)
        {
            if (SixStarResponse.Disabled)
                return;

            // Pauses when there is nothing to watch; the three-argument Add resumes it.
            if (Storage.MountedGunners.Count == 0 && Storage.MountedGunnerVehicles.Count == 0)
            {
                Pause();
                return;
            }

            if (Storage.MountedGunners.Count > 0)
            {
                // Iterates a copy because entries are removed from MountedGunners inside the loop.
                foreach (var p in Storage.MountedGunners.ToList())
                {
                    // Injured peds are handed back to ambient population and dropped from both
                    // lists.
                    if (p.IsInjured)
                    {
                        p.SetPopulationType(EntityPopulationType.RandomAmbient, false);
                        Storage.MountedGunners.Remove(p);
                        RoadblockGunners.Remove(p);
                        Log.Write(true, Log.Level.VERBOSE, $"Gunner AI [{p.Handle}]: ", $"Ped is dead or no longer exists, removing!");
                    }
                    else if (!p.IsInVehicle() || p.IsExitingVehicle || !Storage.MountedGunnerVehicles.ContainsKey(p.CurrentVehicle))
                    {
                        // Also covers gunners whose vehicle was removed from
                        // MountedGunnerVehicles, for example after it died in the vehicle pass
                        // below, so they are released on a later tick.
                        p.FiringPattern = FiringPattern.Default;
                        p.SetPopulationType(EntityPopulationType.RandomAmbient, false);
                        Storage.MountedGunners.Remove(p);
                        RoadblockGunners.Remove(p);
                        Log.Write(true, Log.Level.VERBOSE, $"Gunner AI [{p.Handle}]: ", $"Ped is no longer in vehicle, removing!");
                    }
                    else if (p.PopulationType == EntityPopulationType.Mission)
                    {
                        // Once the vehicle leaves the roadblock, a wanted player gets the ped an
                        // order if it has none, and the ped becomes ambient. After that it no
                        // longer enters this mission-population branch.
                        if (!p.CurrentVehicle.GetConfigFlag(VehicleConfigFlags.IsInRoadBlock))
                        {
                            if (Me.IsWanted)
                            {
                                if (p.GetIntelligence()?.HasOrder() != true)
                                    Memory.CreateOrderForPed(p);
                            }

                            p.SetPopulationType(EntityPopulationType.RandomAmbient, false);
                            Log.Write(true, Log.Level.VERBOSE, $"Gunner AI [{p.Handle}]: ", $"Vehicle is no longer part of the roadblock, marking myself as ambient ped!");
                        }
                        else if (!RoadblockGunners.Contains(p) && p.IsMountedWeaponTaskRunning())
                        {
                            // The first time a roadblock gunner has its mounted-weapon task
                            // running, it is aimed at the player's current position unless the
                            // reset flag is set. The ped is recorded in RoadblockGunners either
                            // way, so this happens once.
                            if (!p.GetResetFlag(PedResetFlagToggles.DisablePotentialFleeForPlayer))
                            {
                                var plyPos = Me.Position;
                                p.SetMountedWeaponTarget(plyPos);
                                p.CurrentVehicle.SetTurretTarget(plyPos, -1);
                                Log.Write(true, Log.Level.VERBOSE, $"Gunner AI [{p.Handle}]: ", $"Aim at player's last position");
                            }

                            RoadblockGunners.Add(p);
                        }
                    }
                }

                Log.Write(Log.Level.VERBOSE, "Gunner AI", $"{Storage.MountedGunners.Count} Gunners being monitored...");
            }
            if (Storage.MountedGunnerVehicles.Count > 0)
            {
                // Copied for the same reason as the gunner loop: dead vehicles are removed while
                // iterating.
                foreach (var kv in Storage.MountedGunnerVehicles.ToList())
                {
                    Vehicle v = kv.Key;

                    if (!v.IsAlive)
                    {
                        Storage.MountedGunnerVehicles.Remove(v);
                        Log.Write(true, Log.Level.VERBOSE, $"Gunner AI [{v.Handle}]: ", $"Vehicle is dead or no longer exists, removing!");
                        continue;
                    }

                    // Picks up healthy ambient law-enforcement peds newly seated in a gunner seat.
                    // The Contains check prevents duplicate entries, since the two-argument Add
                    // does not check for them.
                    foreach (var seat in kv.Value.GunnerSeats)
                    {
                        Ped p = v.GetPedOnSeat(seat);
                        if (p.IsHealthy() && !Storage.MountedGunners.Contains(p) && !p.IsExitingVehicle && p.PopulationType == EntityPopulationType.RandomAmbient && p.IsLawEnforcement())
                        {
                            Add(p, kv.Value);
                            Log.Write(true, Log.Level.DEBUG, $"Gunner AI [{v.Handle}]: ", $"Found new ped [{p.Handle}] in gunner seat, adding new entry...");
                        }
                    }
                }

                Log.Write(Log.Level.VERBOSE, "Gunner AI", $"{Storage.MountedGunnerVehicles.Count} GunnerVehicles being monitored...");
            }
        }

        /// <summary>
        /// Resets every tracked gunner to ambient with the default firing pattern and empties all
        /// three collections, including the static ones shared with Add.
        /// </summary>
        private void OnAbort(object sender, EventArgs e)
        {
            Log.Write(false, Log.Level.ERROR, $"SixStar_AI_MountedGunners Aborted = ", "true");

            foreach (var item in Storage.MountedGunners)
            {
                item.SetPopulationType(EntityPopulationType.RandomAmbient, false);
                item.FiringPattern = FiringPattern.Default;
            }
            Storage.MountedGunners.Clear();
            Storage.MountedGunnerVehicles.Clear();
            RoadblockGunners.Clear();
        }

        /// <summary>
        /// Applies the vehicle's gunner accuracy, shoot rate and firing pattern and stops the ped
        /// leaving the vehicle. It neither registers the vehicle nor starts the script.
        /// </summary>
        public static void Add(Ped p, VehicleInfo vinfo)
        {
            p.Accuracy = vinfo.GunnerAccuracy;
            p.ShootRate = vinfo.GunnerShootRate;
            p.FiringPattern = vinfo.GunnerFiringPattern;
            p.SetCombatAttribute(CombatAttributes.CanLeaveVehicle, false);

            Storage.MountedGunners.Add(p);
        }

        /// <summary>
        /// Registers the vehicle once, then creates or resumes the gunner script so the new entry
        /// is watched.
        /// </summary>
        public static void Add(Ped p, Vehicle v, VehicleInfo vinfo)
        {
            Add(p, vinfo);
            if (!Storage.MountedGunnerVehicles.ContainsKey(v))
                Storage.MountedGunnerVehicles.Add(v, vinfo);

            Instance = Instance ?? InstantiateScript<GunnerAI_Controller>();
            Instance?.Resume();
        }
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class ParatroopersAI_Controller : VehicleAI_Controller
    {
        public static ParatroopersAI_Controller Instance;

        protected override string Model => "Paratroopers";
        protected override bool ShouldUpdateAI(IVehicleAI ai) { return ai is ParatroopersAI; }

        /// <summary>
        /// Lazily creates the nested monitor script or resumes it after it has paused.
        /// </summary>
        public void StartEntityMonitor()
        {
            EntityMonitor.Instance = EntityMonitor.Instance ?? InstantiateScript<EntityMonitor>();
            EntityMonitor.Instance?.Resume();
        }

        [ScriptAttributes(NoDefaultInstance = true)]
        class EntityMonitor : Script
        {
            public static EntityMonitor Instance;

            public EntityMonitor()
            {
                Tick += OnTick;
            }

            /// <summary>
            /// Keeps ticking while ParatroopersAI.MonitorParatroopers returns true and pauses on
            /// the first false; StartEntityMonitor restarts it.
            /// </summary>
            void OnTick(object sender, EventArgs e)
            {
                if (ParatroopersAI.MonitorParatroopers())
                    return;

                Pause();
            }
        }
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class ApcAI_Controller : VehicleAI_Controller
    {
        public static ApcAI_Controller Instance;
        protected override string Model => "APC";
        protected override bool ShouldUpdateAI(IVehicleAI ai) { return ai is ApcAI; }
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class RhinoAI_Controller : VehicleAI_Controller
    {
        public static RhinoAI_Controller Instance;
        protected override string Model => "Rhino";
        protected override bool ShouldUpdateAI(IVehicleAI ai) { return ai is TankAI; }
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class ValkyrieAI_Controller : VehicleAI_Controller
    {
        public static ValkyrieAI_Controller Instance;
        protected override string Model => "Valkyrie";
        protected override bool ShouldUpdateAI(IVehicleAI ai) { return ai is ValkyrieAI; }
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class HunterAI_Controller : VehicleAI_Controller
    {
        public static HunterAI_Controller Instance;
        protected override string Model => "Hunter";
        protected override bool ShouldUpdateAI(IVehicleAI ai) { return ai is HunterAI; }
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class BuzzardAI_Controller : VehicleAI_Controller
    {
        public static BuzzardAI_Controller Instance;
        protected override string Model => "Buzzard";
        protected override bool ShouldUpdateAI(IVehicleAI ai) { return ai is BuzzardAI; }
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class HydraAI_Controller : VehicleAI_Controller
    {
        public static HydraAI_Controller Instance;
        protected override string Model => "Hydra";
        protected override bool ShouldUpdateAI(IVehicleAI ai) { return ai is HydraAI; }
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class LazerAI_Controller : VehicleAI_Controller
    {
        public static LazerAI_Controller Instance;
        protected override string Model => "Lazer";
        protected override bool ShouldUpdateAI(IVehicleAI ai) { return ai is LazerAI; }
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class GroundAI_Controller : VehicleAI_Controller
    {
        public static GroundAI_Controller Instance;
        protected override string Model => "Ground";
        /// <summary>
        /// Excludes ApcAI and TankAI, which Add sends to the APC and Rhino controllers, so those
        /// entries are not updated here as well.
        /// </summary>
        protected override bool ShouldUpdateAI(IVehicleAI ai)
        {
            if (ai is ApcAI)
                return false;
            if (ai is TankAI)
                return false;

            return ai is GroundAI;
        }
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class JetAI_Controller : VehicleAI_Controller
    {
        public static JetAI_Controller Instance;
        protected override string Model => "Jet";
        /// <summary>
        /// Hydra and Lazer AIs are left to their own controllers.
        /// </summary>
        protected override bool ShouldUpdateAI(IVehicleAI ai)
        {
            if (ai is HydraAI)
                return false;
            if (ai is LazerAI)
                return false;

            return ai is JetAI;
        }
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class ChopperAI_Controller : VehicleAI_Controller
    {
        public static ChopperAI_Controller Instance;
        protected override string Model => "Chopper";
        /// <summary>
        /// Claims both ChopperAI and AttackChopperAI, matching Add's use of this controller for the
        /// AttackChopper type. Hunter, Buzzard and Valkyrie AIs are left to their own controllers.
        /// </summary>
        protected override bool ShouldUpdateAI(IVehicleAI ai)
        {
            if (ai is HunterAI)
                return false;
            if (ai is BuzzardAI)
                return false;
            if (ai is ValkyrieAI)
                return false;

            return ai is ChopperAI || ai is AttackChopperAI;
        }
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class SubmarineAI_Controller : VehicleAI_Controller
    {
        public static SubmarineAI_Controller Instance;
        protected override string Model => "Submarine";
        /// <summary>
        /// ArmedSubAI is left to ArmedSubAI_Controller.
        /// </summary>
        protected override bool ShouldUpdateAI(IVehicleAI ai)
        {
            if (ai is ArmedSubAI)
                return false;

            return ai is SubmarineAI;
        }
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class ArmedSubAI_Controller : VehicleAI_Controller
    {
        public static ArmedSubAI_Controller Instance;
        protected override string Model => "Armed Sub";
        protected override bool ShouldUpdateAI(IVehicleAI ai) { return ai is ArmedSubAI; }
    }
}
