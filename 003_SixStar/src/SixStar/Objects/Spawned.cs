/*
 * Tracks one dispatched vehicle and its crew through spawning, fading in, respawning and deletion,
 * together with the AI controller, incident and spawn config it came from. Passengers is the key
 * view of PassengersInfo, so adding a ped there with its PedSpawnInfo puts it in the crew. That
 * crew is what the removal, release, alpha and fade methods act on. Equality, hashing and ToString
 * all go through Guid, so two instances built with the same GUID compare equal.
 */
using GTA;
using GTA.Native;
using SixStar.AI.Definitions;
using SixStar.Helpers;
using System.Collections.Generic;
using System.Linq;

namespace SixStar.Objects
{
    public class Spawned
    {
        /// <summary>
        /// Static, so changing either limit affects every spawn at once.
        /// </summary>
        public static int MaxRespawns = 3;
        public static int MaxRetries = 5;

        public readonly GUID Guid;
        public int CreateAt = 0;
        public bool Delete = false;
        public bool DeleteNow = false;
        public int Respawns = 0;
        public int RetryCount = 0;
        public bool HasSpawned = false;
        public bool OverrideCap = false;
        public bool CanDelete = true;
        public bool CanFastDelete = true;
        public bool CanRespawn = true;
        public bool Spawning = true;

        public bool DoFadeIn = true;

        #region AI
        public IVehicleAI AIManager = null;
        public bool AIVehicle { get => AIManager != null; }
        #endregion
        #region Incident
        public Incident Incident = null;
        public Incident.SpawnType IncidentSpawnType = Incident.SpawnType.None;
        public bool DispatchedForPlayer { get => Incident == null; }
        #endregion
        #region Entities
        public Vehicle Vehicle;
        public ICollection<Ped> Passengers { get => PassengersInfo.Keys; }
        public Dictionary<Ped, PedSpawnInfo> PassengersInfo = new Dictionary<Ped, PedSpawnInfo>();
        public string VehicleName;
        #endregion
        #region Spawning Info
        public VehicleInfo Vinfo { get; set; }
        public VehicleGroups VSpawn { get; set; }
        public VehicleSpawnLimits VSpawnLimits { get; set; }
        public LocationVehicleGroup Lvg { get; set; }
        #endregion
        public Spawned()
        {
            Guid = GUID.Create();
        }

        public Spawned(GUID guid)
        {
            Guid = guid;
        }

        public void RemoveVehicle()
        {
            // Only peds that are still usable and sitting in this vehicle are removed; crew who
            // have got out stay. RemoveEntities below removes every passenger regardless.
            foreach (var ped in Passengers.Where(p => p.IsUsable() && p.IsInVehicle(Vehicle)))
                ped.RemoveEntity();
            Vehicle.RemoveEntity();
        }

        public void RemoveEntities()
        {
            foreach (var ped in Passengers)
                ped.RemoveEntity();
            Vehicle.RemoveEntity();
        }

        /// <summary>
        /// Deletes the vehicle and crew at once and marks this item deleted. Only an item the
        /// monitor holds goes through DeleteQueue.MoveToDeleteQueue, which takes the monitor's
        /// entry for the Guid off its lists: for any other item that entry may be a live spawn
        /// with the same Guid.
        /// </summary>
        public void DeleteImmediately()
        {
            // Both the Guid lookup and the reference check must pass; an equal-but-different
            // instance falls through to direct removal.
            if (EntityMonitor.SpawnedVehicles.TryGetValue(Guid, out Spawned registered) && ReferenceEquals(registered, this))
            {
                DeleteQueue.MoveToDeleteQueue(this, true);
                return;
            }

            RemoveEntities();
            Delete = true;
            DeleteNow = true;
        }

        public void ReleaseEntities()
        {
            // Hands the crew and the vehicle back to the game as random ambient population instead
            // of deleting them.
            foreach (var ped in Passengers)
                ped.SetPopulationType(EntityPopulationType.RandomAmbient, false, true);
            Vehicle.SetPopulationType(EntityPopulationType.RandomAmbient, false, true);
        }

        public void SetAlpha(int alpha)
        {
            foreach (var ped in Passengers)
                ped.Opacity = alpha;
            Vehicle.Opacity = alpha;
        }

        public void ResetAlpha()
        {
            foreach (var ped in Passengers)
                ped.ResetOpacity();
            // Only the vehicle is null-checked here. Clearing DoFadeIn makes later FadeIn calls
            // return at once.
            Vehicle?.ResetOpacity();
            DoFadeIn = false;
        }

        public void FadeIn()
        {
            if (!DoFadeIn)
                return;
            // DoFadeIn stays true while the vehicle or any ped's FadeIn returns true, so repeated
            // calls keep fading until all report false. Each ped's FadeIn runs before the OR, so
            // no ped is skipped by short-circuiting. For example, vehicle false and one ped true
            // keeps it going.
            DoFadeIn = Vehicle.FadeIn();
            foreach (var ped in Passengers)
            {
                var psign = ped.FadeIn();
                DoFadeIn = DoFadeIn || psign;
            }
        }

        public override bool Equals(object obj)
        {
            return obj is Spawned second && second.Guid == Guid;
        }

        public override int GetHashCode()
        {
            return Guid.GetHashCode();
        }

        public override string ToString()
        {
            var entity = "Spawn-" + Guid.ToString();
            // Appends one "R" per respawn, so Respawns = 2 gives "Spawn-" + guid + "RR".
            for (var i = 0; i < Respawns; i++)
                entity += "R";
            return entity;
        }
    }
}
