using GTA;
using GTA.Chrono;
using GTA.Math;
using SixStar.AI.Definitions;
using SixStar.Objects;
using System.Linq;
using Math = System.Math;

namespace SixStar.AI
{
    public abstract class DispatchHelicopterAI : IVehicleAI
    {
        #region Properties
        protected readonly Ped Pilot;
        protected readonly Vehicle Helicopter;
        protected readonly Spawned Spawned;
        protected readonly DispatchType Type;
        /// <summary>
        /// Defines if the helicopter has a searchlight.
        /// </summary>
        private readonly bool HasSearchLight;
        /// <summary>
        /// Defines if the searchlight is currently on.
        /// </summary>
        private bool SearchLightActive;
        /// <summary>
        /// Searchlight combat target tracker.
        /// </summary>
        private Ped SearchLightTarget;
        public bool Dispose { get; private set; }
        public int TimeRef { get; set; }
        public int Phase { get; set; }
        public int PhaseInterval { get; }
        public int PhaseTime { get; set; }
        /// <summary>
        /// Defines if the AI has any passengers left alive, either police or not.
        /// Passengers might be null or ambient.
        /// </summary>
        protected bool HasAnyAlivePassengers => Helicopter.GetPedOnSeat(VehicleSeat.LeftRear).IsHealthy()
            || Helicopter.GetPedOnSeat(VehicleSeat.RightRear).IsHealthy();
        #endregion
        #region Ctor
        protected DispatchHelicopterAI(Vehicle vehicle, Spawned spawned)
        {
            Pilot = vehicle?.Driver;
            Helicopter = vehicle;
            Spawned = spawned;
            SearchLightActive = false;
            HasSearchLight = vehicle?.HasSearchLight() ?? false;
            // Any spawn type other than SwatHelicopter is treated as a police helicopter.
            Type = Spawned.IncidentSpawnType == Incident.SpawnType.SwatHelicopter
                ? DispatchType.DT_SwatHelicopter
                : DispatchType.DT_PoliceHelicopter;
            // This dispatch type is suppressed for as long as this AI exists, and nothing shown
            // here lifts the suppression again.
            Memory.SetDispatchTypeSuppressed(Type, true);
        }
        #endregion
        #region Methods
        public abstract void Update();
        /// <summary>
        /// We don't want the cops to leave in case external force deleguates their onscene tasks.
        /// </summary>
        public void MarkAsNoLongerNeeded()
        {
            // The flee task is given only when the original pilot is still alive and at the
            // controls; in every other case the AI just marks itself disposed.
            if (Helicopter.IsUsable() && Helicopter.Driver == Pilot && Pilot.IsHealthy())
            {
                TaskFlee();
            }
            else
            {
                OnDispose();
            }
        }
        protected void OnDispose()
        {
            Dispose = true;
            // The light is switched off only if this AI turned it on.
            if (SearchLightActive && Helicopter.IsUsable())
            {
                Helicopter.IsSearchLightOn = false;
            }
        }
        /// <summary>
        /// Defines if the police helicopter should use its searchlight.
        /// Conditions must be valid along multiple calls over time.
        /// </summary>
        /// <returns>A flag indicating the readiness of the searchlight.</returns>
        private bool ShouldUseSearchlight()
        {
            if (!HasSearchLight)
            {
                return false;
            }
            // This check depends on the pilot's reset flag, which is re-evaluated on every call.
            if (!Pilot.GetResetFlag(PedResetFlagToggles.DisableNightVision))
            {
                // Equips the pilot with NV
                return false;
            }
            if (Extensions.IsDayTime(GameClock.Now))
            {
                return false;
            }
            Ped target = Pilot.CombatTarget;
            // The pilot needs a combat target to point the light at.
            if (target == null)
            {
                return false;
            }
            if (!Pilot.CanSeeTargetInCombat(target))
            {
                // Target must be visible really close
                return false;
            }
            // The target must not be above the helicopter's altitude.
            if (Helicopter.Position.Z < target.Position.Z)
            {
                // Target must not be (MUCH) higher than the helicopter
                return false;
            }
            if (!Pilot.IsMountedWeaponTaskRunning())
            {
                // Pilot needs to be deploying weapons
                return false;
            }
            if (!Pilot.IsTaskActive(TaskType.CTaskHeliCombat))
            {
                // Pilot needs to be deploying weapons
                return false;
            }
            return true;
        }
        protected void ProcessSearchlight()
        {
            bool bShouldUseSearchlight = ShouldUseSearchlight();
            // The light is switched only when the wanted state changes, so it is not forced on
            // again every tick.
            if (SearchLightActive != bShouldUseSearchlight)
            {
                if (bShouldUseSearchlight)
                {
                    Helicopter.ForceSearchLightOn();
                }
                else
                {
                    Helicopter.IsSearchLightOn = false;
                }
                SearchLightActive = bShouldUseSearchlight;
            }
            if (SearchLightActive)
            {
                TaskType heliCombatTask = TaskType.CTaskHelicopterStrafe;
                if (Pilot.IsTaskActive(TaskType.CTaskHeliChase))
                {
                    heliCombatTask = TaskType.CTaskHeliChase;
                }
                Ped target = Pilot.CombatTarget;
                // The mounted-weapon target is set again only when the target or the active combat
                // task changes, not every tick.
                if (SearchLightTarget != target
                    || HeliCombatTask != heliCombatTask) // Align the searchlight to the helicopter combat task
                {
                    Pilot.SetMountedWeaponTarget(target, 2); // Update its targeting system
                    SearchLightTarget = target;
                    HeliCombatTask = heliCombatTask;
                }
            }
            else
            {
                SearchLightTarget = null;
                HeliCombatTask = TaskType.MaxNumTasks;
            }
        }
        /// <summary>
        /// MaxNumTasks serves as "no task", so the first active tick always sets the weapon target.
        /// </summary>
        TaskType HeliCombatTask = TaskType.MaxNumTasks;
        protected void TaskFlee()
        {
            Vector3 HelicopterPosition = Helicopter.Position;
            // The flight height is at least 50. For example, at Z 120 over a top Z of 100 the
            // result is max(20, 50) = 50.
            int FleeHeight = Math.Max((int)(HelicopterPosition.Z - HelicopterPosition.ApproxTopZ()), 50);
            // The speed is 90% of the helicopter's maximum flat speed, with a floor of 40. For
            // example, a maximum of 60 gives 54.
            float FleeSpeed = Math.Max(Helicopter.MaxFlatVelocity() * 0.9f, 40.0f);
            // Task the police air unit to flee the scene away from the player
            Pilot.BlockPermanentEvents = true;
            Pilot.Task.ClearAll();
            Pilot.Task.StartHeliMission(Helicopter,
                // Flee from the player
                Me.Ped,
                // Fly away from the player
                VehicleMissionType.Flee,
                // Speed parameters
                FleeSpeed,
                -1.0f,
                // Helicopter AGL
                -1,
                // Min height above terrain
                FleeHeight,
                -1.0f, -1.0f, HeliMissionFlags.None);
            // The spawn is queued for deletion without waiting, and Update returns early from now
            // on because OnDispose sets Dispose.
            DeleteQueue.MoveToDeleteQueue(Spawned, false);
            OnDispose();
        }
        #endregion
    }
}
