/*
 * Runs several script controllers that each update one group of AI agents, with static entry
 * points that register new agents and then create or resume the matching controller. The boat
 * controllers divide vehicle AIs by type, so armed boats and ordinary boats are updated by
 * different controllers. The backup controller handles police helicopters and picks a SWAT rappel
 * AI when it finds a suspect on foot and a place to deploy. The K-9 controller keeps its own table
 * of dogs, updates each one every tick, drops dogs whose update returns false and pauses once the
 * table is empty.
 */
namespace SixStar.AI
{
    using SixStar.AI.Definitions;
    using GTA;
    using GTA.Math;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    [ScriptAttributes(NoDefaultInstance = true)]
    public class BoatAI_Controller : VehicleAI_Controller
    {
        public static BoatAI_Controller Instance;

        protected override string Model => "Boat";

        /// <summary>
        /// The armed check comes first, so an ArmedBoatAI is never claimed here even if it also
        /// passes the BoatAI test; without it, both controllers would update the same boat.
        /// </summary>
        protected override bool ShouldUpdateAI(IVehicleAI ai) => ai is ArmedBoatAI ? false : ai is BoatAI;
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class ArmedBoatAI_Controller : VehicleAI_Controller
    {
        public static ArmedBoatAI_Controller Instance;

        protected override string Model => "Armed Boat";

        protected override bool ShouldUpdateAI(IVehicleAI ai) => ai is ArmedBoatAI;
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class AmbientBackupAI_Controller : VehicleAI_Controller
    {
        public static AmbientBackupAI_Controller Instance;

        protected override string Model => "Ambient Backup";

        protected override bool ShouldUpdateAI(IVehicleAI ai) => ai is DispatchHelicopterAI;

        public static void AddDispatchHeli(Objects.Spawned s)
        {
            if (s.IncidentSpawnType == Incident.SpawnType.SwatHelicopter && s.Vehicle.AllowRappel)
            {
                // Only enemies on foot are considered, and the one closest to the player is the
                // rappel target.
                Ped suspect = World.GetClosest(Me.Position, s.Incident.EnemiesAlive.Where(p => !p.IsInVehicle()).ToArray());
                if (suspect.IsHealthy() && SwatHelicopterAI.FindLocationForDeployment(suspect.Position, out Vector3 deploymentPos))
                {
                    AIVehicles.Add(s.Vehicle, new SwatHelicopterAI(s.Vehicle, s, deploymentPos));
                    // The controller is created on first use and resumed on every registration, so
                    // a paused controller starts working again when new work arrives.
                    Instance = Instance ?? Script.InstantiateScript<AmbientBackupAI_Controller>();
                    Instance?.Resume();
                    return;
                }
            }
            // This is the fallback whenever the spawn is not a rappel-capable SWAT helicopter or
            // no healthy suspect or deployment spot was found.
            AIVehicles.Add(s.Vehicle, new PoliceHelicopterAI(s.Vehicle, s));
            Instance = Instance ?? Script.InstantiateScript<AmbientBackupAI_Controller>();
            Instance?.Resume();
        }
    }

    [ScriptAttributes(NoDefaultInstance = true)]
    public class K9_AI_Controller : AI_Controller
    {
        public static K9_AI_Controller Instance;
        /// <summary>
        /// Shared by all instances and keyed by ped; registering the same ped again replaces its
        /// AI.
        /// </summary>
        private static readonly Dictionary<Ped, K9_AI> AIDogs = new Dictionary<Ped, K9_AI>();

        protected override string Model => "K-9";

        protected override void Update()
        {
            base.Update();
            if (AIDogs.Count == 0)
            {
                Pause();
                return;
            }
            // Iterates over a copy, so finished dogs can be removed from the dictionary inside the
            // loop.
            foreach (var dog in AIDogs.ToList())
            {
                if (!dog.Value.Update())
                    AIDogs.Remove(dog.Key);
            }
        }

        /// <summary>
        /// Aborts every tracked dog and then empties the table, so a later registration starts from
        /// a clean state.
        /// </summary>
        protected override void OnAbort(object sender, EventArgs e)
        {
            foreach (K9_AI dog in AIDogs.Values)
            {
                dog.Abort();
            }
            AIDogs.Clear();
        }

        public static bool IsDogTracked(Ped ped) => AIDogs.ContainsKey(ped);

        public static void RegisterAmbientDog(Ped dog)
        {
            // Only randomly populated peds are taken over.
            if (!dog.PopulationType.IsRandom(false))
                return;
            // A dog on foot needs config flag 325; a dog in a vehicle skips this test.
            if (!dog.IsInVehicle() && !dog.GetConfigFlag((PedConfigFlagToggles)325))
                return;
            Ped owner = null;
            if (dog.IsInVehicle())
            {
                Vehicle vehicle = dog.CurrentVehicle;
                // The driver becomes the owner only when the vehicle is usable; otherwise the
                // owner stays null.
                if (vehicle.IsUsable())
                    owner = vehicle.GetPedOnSeat(VehicleSeat.Driver);
                // Takes the K-9 clip set of the first vehicle info entry whose model matches and
                // whose animation exists, or null when none does.
                CrClipDictionary? vehicleDict = (from item in Objects.Storage.VehicleInfoDictionary
                                                 where (item.Value.Vehicle == vehicle.Model) && item.Value.K9Animation != null && item.Value.K9Animation.Value.Exists
                                                 select item.Value.K9Animation).FirstOrDefault();
                VehicleSeat vehicleSeat = dog.SeatIndex;
                K9_AI.SetDogAttributes(dog);
                K9_AI.SetDogInsideVehicle(dog, vehicle, vehicleSeat, vehicleDict);
                AIDogs[dog] = new K9_AI(dog, owner, vehicle, vehicleDict);
            }
            else
            {
                K9_AI.SetDogAttributes(dog);
                var pos = dog.Position;
                // The owner is the closest uninjured law-enforcement ped with the same flag; if
                // there is none, the dog is tracked without an owner.
                var owners = World.GetAllPeds().Where(p => !p.IsInjured && p.IsLawEnforcement() && p.GetConfigFlag((PedConfigFlagToggles)325));
                if (owners.Any())
                    owner = World.GetClosest(pos, owners.ToArray());
                dog.BlockPermanentEvents = false;
                dog.SetAllowVehiclesOverride(false);
                dog.ShouldPlayNormalScenarioExit();
                dog.SetCombatAttribute((CombatAttributes)1, false);
                AIDogs[dog] = new K9_AI(dog, owner);
            }
            Log.Write(true, Log.Level.INFO, "K-9 AI", $"Registered ambient dog [{dog.Handle}]" + (owner != null ? $" with owner [{owner.Handle}]" : ""));
            Instance = Instance ?? Script.InstantiateScript<K9_AI_Controller>();
            Instance?.Resume();
        }

        /// <summary>
        /// Unlike the ambient path, this does not call SetDogAttributes, and owner must be non-null
        /// because its handle is logged.
        /// </summary>
        public static void RegisterDog(Ped dog, Ped owner, Vehicle vehicle, VehicleSeat seat, CrClipDictionary? vehicleDict = null)
        {
            K9_AI.SetDogInsideVehicle(dog, vehicle, seat, vehicleDict);
            AIDogs[dog] = new K9_AI(dog, owner, vehicle, vehicleDict);
            Log.Write(true, Log.Level.INFO, "K-9 AI", $"Registered dog [{dog.Handle}] with owner [{owner.Handle}]");
            Instance = Instance ?? Script.InstantiateScript<K9_AI_Controller>();
            Instance?.Resume();
        }
    }
}
