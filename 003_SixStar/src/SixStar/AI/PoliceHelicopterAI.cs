using GTA;
using System.Linq;

namespace SixStar.AI
{
    public class PoliceHelicopterAI : DispatchHelicopterAI
    {
        /// <summary>
        /// A negative value turns the refuel timeout off, so the helicopter never leaves because of
        /// time.
        /// </summary>
        public static int MaxTimeForRefuel = 180000; // [ms] Provides a limit on the time needed for refuel (3 min by default)

        private readonly int TimeForRefuel;
        private bool CanGunnersShoot;
        #region Ctor
        public PoliceHelicopterAI(Vehicle vHelicopter, Objects.Spawned s) : base(vHelicopter, s)
        {
            // This is stored as an absolute game time. For example, spawning at 50000 gives a
            // deadline of 230000.
            TimeForRefuel = MaxTimeForRefuel < 0
                ? -1
                : Game.GameTime + MaxTimeForRefuel;
            // The current authorization is recorded at spawn so that Update grants drive-bys only
            // when this flag changes from false to true.
            CanGunnersShoot = s.Incident.DriveBysAuthorizedHeli;

            Pilot?.SetCombatFloatAttribute(CombatFloatAttributes.TimeToInvalidateInjuredTarget, 30.0f);
        }
        #endregion
        /// <summary>
        /// Update this instance.
        /// </summary>
        public override void Update()
        {
            if (Dispose)
            {
                return;
            }
            // A dead helicopter, an unhealthy pilot or a pilot who is no longer driving ends the
            // AI without a flee task.
            if (!Helicopter.IsAlive() || !Pilot.IsHealthy() || Helicopter.Driver != Pilot)
            {
                // Restore the pilot to its original type in case it might have become a mission entity
                Pilot.SetPopulationType(EntityPopulationType.RandomAmbient, false, true);
                OnDispose();
                return;
            }

            // Process NVs and searchlight
            ProcessSearchlight();

            // Ambulant decision making
            if (TimeForRefuel >= 0 && Game.GameTime > TimeForRefuel
                || !HasAnyAlivePassengers) // At least one passenger is expected alive
            {
                TaskFlee();
                return;
            }

            // Authorize drive bys if requested
            if (!CanGunnersShoot && Spawned.Incident.DriveBysAuthorizedHeli)
            {
                // Only living law-enforcement passengers are allowed to shoot, and this is done
                // only once, so passengers added afterwards do not get the attribute.
                foreach (Ped ped in Helicopter.Passengers().Where(
                    p => p.IsHealthy() && p.IsLawEnforcement()))
                {
                    ped.SetCombatAttribute(CombatAttributes.CanDoDrivebys, true);
                }
                CanGunnersShoot = true;
            }
        }
    }
}
