/*
 * Turns law-enforcement fights against non-player peds into a tracked incident with its own wanted
 * level, separate from the player's wanted level. IncidentManager ticks every 5000 ms, or 2500 ms
 * while an incident exists, and does all its work in ManageIncidents. It scans random cops for
 * combat targets, then creates or grows the single static Incident. After that it updates the
 * incident's position, last-seen state, wanted level, dispatch suppression and vehicle-group
 * lists, and resets the incident when it ends. The nested EntityManager script runs on its own
 * tick, and IncidentManager resumes it while an incident exists; it animates the radius blip and
 * flags the incident's cops. The static WantedLevel setter can force an incident into existence.
 */
namespace SixStar
{
    using SixStar.AI;
    using SixStar.Enums;
    using SixStar.Objects;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using GTA;
    using GTA.Math;
    using GTA.Native;
    using GTA.UI;

    

    public class IncidentManager : Script
    {
        /// <summary>
        /// Records which dispatch types this class has suppressed, so that each
        /// SetDispatchTypeSuppressed call happens once per incident and Reset knows which ones to
        /// restore.
        /// </summary>
        private static readonly Dictionary<DispatchType, bool> DispatchTypesDisabled = new Dictionary<DispatchType, bool> {
            { DispatchType.DT_FireDepartment, false },
            { DispatchType.DT_AmbulanceDepartment, false },
            { DispatchType.DT_PoliceRoadBlock, false },
            { DispatchType.DT_PoliceHelicopter, false },
            { DispatchType.DT_SwatHelicopter, false }
        }.TrimExcess();

        /// <summary>
        /// Evasion delays indexed by the incident wanted level capped at 5, minus one. They are
        /// added to LastSeenTime in the same units as Time.Current. For example, level 2 uses 37500
        /// and levels 5 to 10 all use 82500.
        /// </summary>
        private static readonly int[] HiddenEvasionTimes = { 30000, 37500, 45000, 56250, 82500 };
        /// <summary>
        /// Kill thresholds for four and five stars, derived with integer division by 80 from the
        /// gap between the star thresholds; GetWantedLevelKillThreshold divides them again by
        /// CrimeScoreMultiplier.
        /// </summary>
        private static readonly int KillThresholdWanted5 = (SixStarResponse.FiveStarThreshold - SixStarResponse.ThreeStarThreshold) / 80;
        private static readonly int KillThresholdWanted4 = (SixStarResponse.FourStarThreshold - SixStarResponse.ThreeStarThreshold) / 80;

        private const int KillThresholdWanted3 = 1;

        /// <summary>
        /// Divisor for every kill threshold from four stars up, so raising it lowers the number of
        /// cop kills needed for higher incident levels.
        /// </summary>
        public static float CrimeScoreMultiplier = 2.5f;
        /// <summary>
        /// Distance in metres used three ways: the maximum player-to-threat distance for starting
        /// an incident, the distance at which the player counts as away from the incident, and the
        /// base of the still-wanted radius.
        /// </summary>
        public static float MaxIncidentDistance = 250.0f;

        /// <summary>
        /// The only incident; every method here reads or replaces this one static, and a null value
        /// means no incident.
        /// </summary>
        public static Incident Incident = null;

        /// <summary>
        /// Ticker shown by the debug monitor; it is deleted before each repost and on Reset so only
        /// one is ever visible.
        /// </summary>
        private FeedPost MonitorFeed = null;

        public static bool Enabled { get; set; }
        public static bool Monitor { get; set; }
        public static bool Blips { get; set; }

        public static bool ActiveIncident => Incident != null;

        /// <summary>
        /// Reads as 0 without an incident. Assigning a value goes through SetIncidentWantedLevel,
        /// which may create an incident.
        /// </summary>
        public static int WantedLevel { get => ActiveIncident ? Incident.WantedLevel : 0; set => SetIncidentWantedLevel(value); }


        public IncidentManager()
        {
            // The interval is in milliseconds and is switched between 5000 and 2500 at the end of
            // every tick.
            this.Interval = 5000;
            this.Tick += OnTick;
            this.Aborted += OnAbort;
        }


        /// <summary>
        /// On script abort, clears the incident and restores suppressed dispatch, then stops the
        /// nested EntityManager.
        /// </summary>
        private void OnAbort(object sender, EventArgs e)
        {
            this.Reset();
            EntityManager.Instance?.Abort();
        }
        private void OnTick(object sender, EventArgs e)
        {
            this.ManageIncidents();
            // The interval is chosen after ManageIncidents runs, so an incident created or reset
            // this tick sets the pace of the next one.
            this.Interval = ActiveIncident ? 2500 : 5000;
        }
        /// <summary>
        /// Does all per-tick incident logic in one pass. The order is: gate checks, cop scan, enemy
        /// pruning, location update, cop pruning and kill credit, last-seen bookkeeping, wanted
        /// level, end-of-incident test, dispatch suppression, group lists, and finally the debug
        /// output.
        /// </summary>
        private void ManageIncidents()
        {
            // Any disabling condition tears the incident down instead of freezing it, so
            // suppressed dispatch types are restored while the mod is off.
            if (!Enabled || SixStarResponse.Disabled || !Me.IsPlaying || Game.IsCutsceneActive)
            {
                Reset();
                return;
            }

            int wantedLvl = Me.WantedLevel;

            Vector3 playerPos = Me.Position;

            // Set true for every ped that passes ShouldCheckPed, before its target is tested. It
            // stays false only when no such ped exists this tick.
            bool copsInCombat = false;
            // Cops are scanned only when the player is not wanted or an incident is already
            // running. So a wanted player can keep an existing incident going but cannot start a
            // new one.
            if (wantedLvl == 0 || ActiveIncident)
            {
                foreach (Ped ped in World.GetAllPeds().Where(p => ShouldCheckPed(p)))
                {
                    copsInCombat = true;

                    Ped pThreat = ped.CombatTarget;
                    // Fights with the player or with an unhealthy target are ignored; incidents
                    // only cover cops fighting other peds.
                    if (!pThreat.IsHealthy() || pThreat == Me.Ped) continue;
                    
                    // Line of sight is required only to start an incident. Once Incident has been
                    // created earlier in this same loop, later cops skip this check and go
                    // straight to the join branch.
                    if (!ActiveIncident && !ped.CanSeeTargetInCombat(pThreat)) continue;
                        

                    if (ActiveIncident)
                    {
                        bool isInIncident = Incident.Enemies.Contains(pThreat);
                        // A target already listed as an enemy joins even if IsValidEnemyPed would
                        // now reject it. Cops and Enemies appear to be sets, since Add's result is
                        // used to log only new entries.
                        if (isInIncident || IsValidEnemyPed(pThreat))
                        {
                            if (Incident.Cops.Add(ped))
                            {
                                Log.Write(Log.Level.VERBOSE, nameof(IncidentManager), $"Cop ped {ped.Handle} added for incident at location: {Incident.Location}");
                            }

                            if (!isInIncident)
                            {
                                Incident.Enemies.Add(pThreat);
                                Log.Write(Log.Level.VERBOSE, nameof(IncidentManager), $"Enemy ped [{pThreat.Handle}] added for incident at location: {Incident.Location}");
                            }
                        }
                    }
                    else if (IsValidEnemyPed(pThreat))
                    {
                        Vector3 threatPos = pThreat.Position;
                        // The threat, not the cop, must be within MaxIncidentDistance of the
                        // player, and the incident is centred on the threat's position.
                        if (threatPos.DistanceTo(playerPos) <= IncidentManager.MaxIncidentDistance)
                        {
                            //create a new incident
                            Incident = new Incident(threatPos, IncidentManager.KillThresholdWanted3);
                            Incident.Cops.Add(ped);
                            Incident.Enemies.Add(pThreat);

                            Log.Write(Log.Level.DEBUG, nameof(IncidentManager), $"Incident added at location: {threatPos}");
                        }
                    }
                }//end foreach cop
            }


            //if there is an incident then manage it
            if (ActiveIncident)
            {
                // Wakes the nested EntityManager, which pauses itself on any tick where no
                // incident exists.
                EntityManager.Instance?.Resume();

                Ped pTarget = null;
                // Vector3.Zero doubles as the marker for no closest enemy found yet, both in the
                // comparison below and in the fallback to the stored location.
                Vector3 vTargetPos = Vector3.Zero;

                if (Incident.Enemies.Count() > 0)
                {
                    //find the closest enemy to the player
                    foreach (Ped enemy in Incident.Enemies.ToList())
                    {

                        // Pruning happens while iterating a ToList copy, because removing from
                        // Enemies during its own enumeration would throw.
                        if (enemy.IsInjured || enemy == Me.Ped)
                        {
                            //enemy is dead or already arrested or the player so remove it
                            Incident.Enemies.Remove(enemy);
                            continue;
                        }

                        //find the closest enemy to the player
                        Vector3 tempPos = enemy.Position;
                        // Keeps the enemy nearest the player. For example, enemies at 40 m and 15
                        // m leave the 15 m one as pTarget and its position as the incident
                        // position.
                        if (vTargetPos == Vector3.Zero || playerPos.DistanceTo(tempPos) < playerPos.DistanceTo(vTargetPos))
                        {
                            pTarget = enemy;
                            vTargetPos = tempPos;
                        }
                    }
                }

                //setup incident position
                vTargetPos = vTargetPos == Vector3.Zero ? Incident.Location : vTargetPos;

                //update incident name
                if (string.IsNullOrEmpty(Incident.LocationName) || vTargetPos != Incident.Location)
                {
                    // The location follows the nearest enemy every tick, and the geography name is
                    // recomputed only when it is empty or the position actually moved.
                    Incident.Location = vTargetPos;
                    Incident.LocationName = SixStarResponse.GetResponseGeography(Incident.Location);

                    Log.Write(Log.Level.VERBOSE, nameof(IncidentManager), $"Incident position: {Incident.Location}");
                }

                //setup nearest target ped and its associated peds 
                List<Ped> pThreats = new List<Ped>();
                if (pTarget != null)
                {
                    // For a target in a vehicle, every occupant who is also an incident enemy
                    // becomes a threat. So cops seeing any of them counts as seeing the target.
                    if (pTarget.IsInVehicle())
                    {
                        // Intersect keeps only occupants that are listed enemies; passengers not
                        // in Enemies are ignored.
                        pThreats = pTarget.CurrentVehicle.Occupants().Intersect(Incident.Enemies).ToList();
                    }
                    else
                    {
                        pThreats = new List<Ped>() { pTarget };
                    }
                }//end of if nearest enemy ped is not null


                int currTime = Time.Current;
                bool seekingTarget = false;

                //incident cops
                if (Incident.Cops.Count > 0)
                {
                    // Iterates a copy because injured cops are removed from Cops inside the loop.
                    foreach (Ped pCop in Incident.Cops.ToList())
                    {
                        if (pCop.IsInjured)
                        {
                            //cop is dead remove it from cops
                            Incident.Cops.Remove(pCop);

                            //credit the kill when the killer is an enemy
                            if (pCop.Exists())
                            {
                                // Only the first damage record whose attacker is a ped other than
                                // the cop is examined. Every branch below breaks, so later
                                // attackers never get credit for this cop.
                                foreach (EntityDamageRecord dmgRecord in pCop.DamageRecords)
                                {
                                    if (dmgRecord.Attacker is Ped pKiller && pKiller != null && pKiller != pCop)
                                    {
                                        // A kill by a known enemy always counts.
                                        if (Incident.Enemies.Contains(pKiller))
                                        {
                                            Incident.CopsKilled += 1;
                                            break;
                                        }
                                        else if (pKiller.Exists() && pKiller != Me.Ped && pCop.GetRelationshipWithPed(pKiller) > Relationship.Like && IsValidEnemyPed(pKiller))
                                        {


                                            // A ped not yet in the incident still gets credit if
                                            // it exists, is not the player, the cop's relationship
                                            // toward it is above Like, and it passes
                                            // IsValidEnemyPed. If it is still healthy, it is also
                                            // pulled into Enemies.
                                            Incident.CopsKilled += 1;

                                            if (pKiller.IsHealthy() && Incident.Enemies.Add(pKiller))
                                            {
                                                Log.Write(Log.Level.VERBOSE, nameof(IncidentManager), $"Enemy ped [{pKiller.Handle}] killed a cop and was added to incident: {Incident.Location}");
                                            }

                                            break;

                                        }

                                        break;
                                    }
                                }
                            }

                            continue;
                        }

                        //only if the cop CAN see the target do we reset the search
                        bool seeingTarget = pThreats.Any(threat => pCop.CanSeeTargetInCombat(threat));
                        // A tick counts as seeking only when some ped passed the cop scan and at
                        // least one live incident cop can see at least one threat.
                        seekingTarget |= copsInCombat && seeingTarget;
                    }
                }

                // CopsAreSearching still holds last tick's value here. On the first tick after
                // sight is lost the time and position are still refreshed, and only then do they
                // freeze.
                Incident.LastSeenTime = seekingTarget || !Incident.CopsAreSearching ? currTime : Incident.LastSeenTime;

                //if last time copy saw suspect was set then the cops are searching
                Incident.LastSeenPosition = seekingTarget || !Incident.CopsAreSearching ? vTargetPos : Incident.LastSeenPosition;

                //true when ped has cops targeting them
                Incident.CopsInCombat = copsInCombat;

                //the opposite of seeking target, can be helpful to know in some spots
                Incident.CopsAreSearching = !seekingTarget;


                //when player is wanted a incident wanted level will replace the player when it is higher
                if (Incident.WantedLevel > 0)
                {
                    // The incident level only ever rises here, and only once it is above 0.
                    // CalculateIncidentWantedLevel never returns less than 1.
                    Incident.WantedLevel = Math.Max(Incident.WantedLevel, CalculateIncidentWantedLevel(Incident));
                }


                //setup wanted level "radius" (its not a real radius because GTA V doesnt have radius coded)
                //wanted radius is actually the still wanted "radius" - this "radius" does get bigger with more stars
                //and should be larger then the distance to start an inident which is also 250m
                float stillWantedRadius = MaxIncidentDistance + (MaxIncidentDistance / 2f) * Incident.WantedLevel;

                // Compares the player with the incident location, which tracks the nearest enemy.
                bool playerOutOfIncidentDistance = Incident.Location.DistanceTo(playerPos) > MaxIncidentDistance;
                // Despite its name, this measures the distance from the last-seen position to the
                // current target position, not to the player. For example, at incident level 2 the
                // radius is 250 + 125 * 2 = 500 m.
                bool playerOutOfStillWantedRadius = Incident.LastSeenPosition.DistanceTo(vTargetPos) > stillWantedRadius;

                //chances players incident wanted will be dropped is high when the player is outside the still wanted "radius"
                //this prevents complete evasion of the police.
                Incident.AboutToLoseWanted = playerOutOfIncidentDistance || playerOutOfStillWantedRadius;

                //blips (Add OR Remove) -- if blips are disabled, then remove them (scrub them)
                if (Blips && wantedLvl == 0 && MySettings.Debug)//show radius blip?
                {
                    // The blip is rebuilt only when the wanted level capped at 5 changes or the
                    // blip is no longer usable. Levels 5 through 10 share one blip, while
                    // EntityManager keeps moving it to LastSeenPosition.
                    if (Math.Min(Incident.LastWantedLevel, 5) != Math.Min(Incident.WantedLevel, 5) || !Incident.WantedRadiusBlip.IsUsable())
                    {
                        //blip needs to be updated OR its missing
                        Extensions.RemoveBlip(Incident.WantedRadiusBlip);

                        // The blip is centred on the last-seen position with the still-wanted
                        // radius; this is only a map marker, and the game's own wanted radius is
                        // untouched.
                        Blip radiusBlip = World.CreateBlip(Incident.LastSeenPosition, stillWantedRadius);
                        radiusBlip.Color = BlipColor.Red;
                        radiusBlip.Alpha = 100;

                        Incident.WantedRadiusBlip = radiusBlip;
                    }

                }
                //else remove the radius blip
                else if (Incident.WantedRadiusBlip.IsUsable())
                {
                    // The field is nulled after removal so later usability checks and Reset do not
                    // act on a removed blip.
                    Extensions.RemoveBlip(Incident.WantedRadiusBlip);
                    Incident.WantedRadiusBlip = null;
                }

                //only if cops are not getting a response and the incident wanted level is not high
                bool hideablePlayerWanted = playerOutOfIncidentDistance ||
                    (playerOutOfStillWantedRadius && (SpawnQueue.IsQueueEmpty || currTime > Incident.LastSeenTime + HiddenEvasionTimes[Math.Max(Math.Min(Incident.WantedLevel, 5) - 1, 0)]));

                //if there is no incident wanted or the incident is only temporarily wanting higher wanted level or
                if (Incident.WantedLevel == 0 || wantedLvl >= Incident.WantedLevel || // incident ones
                    (!copsInCombat && hideablePlayerWanted) || // time has passed
                    (Incident.Enemies.Count == 0 && (!copsInCombat || wantedLvl > 0))) // no more enemies
                {
                    //remove previous incident
                    this.Reset();
                    // Reached in four cases: the incident level is 0; the player's own wanted
                    // level is at least the incident's; no cops were in combat and the target is
                    // hideable; or no enemies remain while cops are idle or the player is wanted.
                    // Hideable means the player is beyond MaxIncidentDistance, or the target is
                    // outside the still-wanted radius and either the spawn queue is empty or the
                    // evasion delay since LastSeenTime has passed. Returning right after Reset
                    // keeps the rest of the tick from using the now-null Incident.
                    return;
                }


                // From two incident stars up, fire, ambulance and roadblock dispatch are
                // suppressed, each only once per incident thanks to the DispatchTypesDisabled
                // flags.
                if (Incident.WantedLevel >= 2)
                {
                    //disable some dpatches as well
                    if (!DispatchTypesDisabled[DispatchType.DT_FireDepartment])
                    {
                        Memory.SetDispatchTypeSuppressed(DispatchType.DT_FireDepartment, true);
                        DispatchTypesDisabled[DispatchType.DT_FireDepartment] = true;
                    }

                    if (!DispatchTypesDisabled[DispatchType.DT_AmbulanceDepartment])
                    {
                        Memory.SetDispatchTypeSuppressed(DispatchType.DT_AmbulanceDepartment, true);
                        DispatchTypesDisabled[DispatchType.DT_AmbulanceDepartment] = true;
                    }

                    if (!DispatchTypesDisabled[DispatchType.DT_PoliceRoadBlock])
                    {
                        Memory.SetDispatchTypeSuppressed(DispatchType.DT_PoliceRoadBlock, true);
                        DispatchTypesDisabled[DispatchType.DT_PoliceRoadBlock] = true;
                    }
                }


                // The heli thresholds come from the incident, so each heli type can be suppressed
                // at its own level.
                if (Incident.WantedLevel >= Incident.PoliceHeliWantedLevel && !DispatchTypesDisabled[DispatchType.DT_PoliceHelicopter])
                {
                    Memory.SetDispatchTypeSuppressed(DispatchType.DT_PoliceHelicopter, true);
                    DispatchTypesDisabled[DispatchType.DT_PoliceHelicopter] = true;
                }

                if (Incident.WantedLevel >= Incident.SwatHeliWantedLevel && !DispatchTypesDisabled[DispatchType.DT_SwatHelicopter])
                {
                    Memory.SetDispatchTypeSuppressed(DispatchType.DT_SwatHelicopter, true);
                    DispatchTypesDisabled[DispatchType.DT_SwatHelicopter] = true;
                }


                //reset location vehicle group max and reset custom dispatch additions
                if (Incident.LVGList == null ||
                    Incident.LastWantedLevel != Incident.WantedLevel ||
                    Incident.LastLocationName != Incident.LocationName)
                {
                    // Runs on the first tick and whenever the level or location name changes since
                    // the last tick, using the Last* values saved at the end of each tick.
                    Log.Write(Log.Level.VERBOSE, nameof(IncidentManager), $"Incident new location name: {Incident.LocationName}");

                    // The response flags depend on both the location and the nearest enemy;
                    // GetResponseType then picks one of the keys the location config actually
                    // defines.
                    ResponseType responseFlags = SixStarResponse.GetResponseFlags(Incident.Location, pTarget);

                    //setup the default dispatch for this weapon class
                    if (Storage.LocationConfigDictionary.TryGetValue(Incident.LocationName.ToLowerInvariant(), out LocationConfig locationConfig))
                    {
                        if (locationConfig.SpawnDict.TryGetValue(SixStarResponse.GetResponseType(responseFlags, locationConfig.SpawnDict.Keys), out var lvgWantedLevelList))
                        {
                            // The per-location list is indexed by the incident wanted level, so it
                            // needs an entry for every level the incident can reach.
                            Incident.LVGList = lvgWantedLevelList[Incident.WantedLevel];
                        }

                        //reset the max from the start - this starts a whole new pool for all shared units in LVG
                        foreach (LocationVehicleGroup lvg in Incident.LVGList)
                        {
                            // NewMax runs on every group in the list whenever the list is
                            // refreshed.
                            lvg.NewMax();
                        }
                    }


                    //setup the dispatching for the helis
                    if (Storage.DispatchLocationConfigDictionary.TryGetValue(Incident.LocationName.ToLowerInvariant(), out LocationConfig dispatchObject))
                    {
                        // Heli groups come from a separate dispatch config keyed by the same
                        // lower-cased location name, and each matched group calls NewMax.
                        if (dispatchObject.CopHeliDict.TryGetValue(SixStarResponse.GetResponseType(responseFlags, dispatchObject.CopHeliDict.Keys), out var lvgWantedLVLListCopHeli))
                        {
                            Incident.PoliceHeliList = lvgWantedLVLListCopHeli[Incident.WantedLevel];
                            Incident.PoliceHeliLVG.NewMax();
                        }

                        if (dispatchObject.SwatHeliDict.TryGetValue(SixStarResponse.GetResponseType(responseFlags, dispatchObject.SwatHeliDict.Keys), out var lvgWantedLVLListSwatHeli))
                        {
                            Incident.SwatHeliList = lvgWantedLVLListSwatHeli[Incident.WantedLevel];
                            Incident.SwatHeliLVG.NewMax();
                        }
                    }
                }

                //remove great distance spawned
                Incident.UnitsDispatched.RemoveAll(s => s.DeleteNow);

                //remove great distance heli spawned
                Incident.PoliceHeliDispatched.RemoveAll(s => s.DeleteNow);
                // Spawned entries flagged DeleteNow are dropped from all three dispatched lists
                // every tick.
                Incident.SwatHeliDispatched.RemoveAll(s => s.DeleteNow);

                // These must be saved after the refresh check and the blip check above, since both
                // compare against the previous tick's values.
                Incident.LastWantedLevel = Incident.WantedLevel;
                Incident.LastLocationName = Incident.LocationName;


                if (MySettings.Debug)
                {
                    // Kills still needed for the next level, never below 0, with the next
                    // threshold raised to at least 1. For example, a next threshold of 6 with 4
                    // cops killed gives 2.
                    int killsRequired = Math.Max(Math.Max(GetWantedLevelKillThreshold(Incident.WantedLevel + 1), 1) - Incident.CopsKilled, 0);

                    Log.Write(Log.Level.DEBUG, nameof(IncidentManager), $"Incident at location [{Incident.LocationName}]: ");
                    Log.Write(Log.Level.DEBUG, nameof(IncidentManager), $"Wanted Level: {Incident.WantedLevel}");
                    Log.Write(Log.Level.DEBUG, nameof(IncidentManager), $"Enemies: {Incident.Enemies.Count}");
                    Log.Write(Log.Level.DEBUG, nameof(IncidentManager), $"Cops: {Incident.Cops.Count}");
                    Log.Write(Log.Level.DEBUG, nameof(IncidentManager), $"Kills Required: {killsRequired}");
                    Log.Write(Log.Level.DEBUG, nameof(IncidentManager), $"Units Dispatched: {Incident.UnitsSpawnedCount}");
                    Log.Write(Log.Level.DEBUG, nameof(IncidentManager), $"Police Helicopters: {Incident.PoliceHeliSpawnedCount}");
                    Log.Write(Log.Level.DEBUG, nameof(IncidentManager), $"Swat Helicopters: {Incident.SwatHeliSpawnedCount}");

                    if (Monitor)
                    {
                        // The old ticker is deleted before posting so repeated ticks replace the
                        // monitor instead of stacking it.
                        MonitorFeed?.Delete();

                        MonitorFeed = Notification.PostTicker("Incident at location [" + Incident.LocationName + "]:~n~" +
                                        $"Wanted Level: {Incident.WantedLevel}~n~" +
                                        $"Enemies: {Incident.Enemies.Count}~n~" +
                                        $"Cops: {Incident.Cops.Count}~n~" +
                                        $"Kills Required: {killsRequired}~n~" +
                                        $"Units Dispatched: {Incident.UnitsSpawnedCount}~n~" +
                                        $"Police Helicopters: {Incident.PoliceHeliSpawnedCount}~n~" +
                                        $"Swat Helicopters: {Incident.SwatHeliSpawnedCount}~n~", false, true);
                    }
                }

            }
            //end of if there is an incident

        }//end of function


        /// <summary>
        /// Walks down from wantedLvl until CopsKilled meets that level's threshold, recursing once
        /// per level. At 2 or below it stops and returns 2 or 1, so the result is never 0.
        /// </summary>
        public static int CalculateIncidentWantedLevel(Incident i, int wantedLvl = 10)
        {
            // Clamps the starting level to between 0 and SixStarResponse.MaxWantedLevelCanBeSet
            // before any threshold is read.
            wantedLvl = Math.Max(Math.Min(wantedLvl, SixStarResponse.MaxWantedLevelCanBeSet), 0);
            if (wantedLvl < 3)
            {
                // && binds tighter than ||. Two stars result when enemies outnumber cops and there
                // is more than one enemy, or when any enemy has config flag 200 set. For example,
                // 3 enemies against 2 cops gives 2, but 1 enemy against 0 cops gives 1.
                if (i.Cops.Count < i.Enemies.Count && i.Enemies.Count > 1 || i.Enemies.Any(p => p.GetConfigFlag((PedConfigFlagToggles)200)))
                {
                    return 2;
                }
                return 1;
            }
            else if (i.CopsKilled >= GetWantedLevelKillThreshold(wantedLvl)) return wantedLvl;

            // For example, with CopsKilled 0 and a start of 10, the walk reaches 3, where the
            // threshold of 1 fails, and then falls through to the two-or-one test.
            return CalculateIncidentWantedLevel(i, wantedLvl - 1);
        }


        /// <summary>
        /// Returns the cumulative cop kills needed for a level: 0 below three stars, 1 at three,
        /// scaled values at four and five, and from six to ten each level's scaled amount plus the
        /// threshold of the level below.
        /// </summary>
        public static int GetWantedLevelKillThreshold(int wantedLvl)
        {
            switch (wantedLvl)
            {
                case 10:
                    // Each of these cases adds the level's own scaled count to the full threshold
                    // below. For example, if level 5 needs 4 and the six-star term truncates to
                    // 10, level 6 needs 14.
                    return (int)(SixStarResponse.TenStarPedsKilledThreshold / CrimeScoreMultiplier) + GetWantedLevelKillThreshold(9);
                case 9:
                    return (int)(SixStarResponse.NineStarPedsKilledThreshold / CrimeScoreMultiplier) + GetWantedLevelKillThreshold(8);
                case 8:
                    return (int)(SixStarResponse.EightStarPedsKilledThreshold / CrimeScoreMultiplier) + GetWantedLevelKillThreshold(7);
                case 7:
                    return (int)(SixStarResponse.SevenStarPedsKilledThreshold / CrimeScoreMultiplier) + GetWantedLevelKillThreshold(6);
                case 6:
                    return (int)(SixStarResponse.SixStarPedsKilledThreshold / CrimeScoreMultiplier) + GetWantedLevelKillThreshold(5);
                case 5:
                    // Levels 4 and 5 are not cumulative; each is its own precomputed value divided
                    // by CrimeScoreMultiplier and truncated.
                    return (int)(KillThresholdWanted5 / CrimeScoreMultiplier);
                case 4:
                    return (int)(KillThresholdWanted4 / CrimeScoreMultiplier);
                case 3:
                    return KillThresholdWanted3;
                default:
                    return 0;
            }
        }


        /// <summary>
        /// Returns null without an incident; otherwise the incident builds the queue item.
        /// </summary>
        public static Spawned GetSpawnItemFromIncident()
        {
            if (!ActiveIncident) return null;
            return Incident.CreateSpawnQueueItem();
        }


        /// <summary>
        /// Only healthy, law-enforcement, random-population peds with reset flag 205 set are
        /// scanned. A cop already listed as an incident enemy is skipped so it is not treated as a
        /// responder.
        /// </summary>
        private static bool ShouldCheckPed(Ped ped)
        {
            if (ped.IsInjured) return false;
            if (!ped.IsLawEnforcement()) return false;
            if (Incident?.Enemies.Contains(ped) == true) return false;
            if (!ped.GetResetFlag((PedResetFlagToggles)205)) return false;

            if (!ped.PopulationType.IsRandom()) return false;

            return true;
        }

        //basic set of requirements to be valid for incidents
        private static bool IsValidEnemyPed(Ped pTarget)
        {
            // Cop, medic and fireman ped types are never enemies, whatever their relationship
            // group.
            PedType pedType = pTarget.PedType;
            if (pedType == PedType.Cop
                || pedType == PedType.Medic
                || pedType == PedType.Fireman)
            {
                return false;
            }

            // Swat and army peds count as enemies only when they sit outside the cop, army, medic
            // and fireman relationship groups.
            if (pedType == PedType.Swat || pedType == PedType.Army)
            {
                RelationshipGroup relGroup = pTarget.RelationshipGroup;
                return relGroup != RelationshipGroupHash.Cop
                    && relGroup != RelationshipGroupHash.Army
                    && relGroup != RelationshipGroupHash.Medic
                    && relGroup != RelationshipGroupHash.Fireman;
            }

            // Every other ped type passes, including the player type; callers exclude the player
            // themselves.
            return true;
        }


        //WARNING - ping pong function
        private static void SetIncidentWantedLevel(int wantedLvl)
        {
            // Values outside 0 to 10 are silently ignored. Setting 0 on an active incident makes
            // the next tick's end check reset it.
            if (wantedLvl < 0 || wantedLvl > 10) return;

            if (ActiveIncident)
            {
                Incident.WantedLevel = wantedLvl;
                // CopsKilled is set to the level's threshold so that CalculateIncidentWantedLevel,
                // which only raises the level, holds the new value.
                Incident.CopsKilled = GetWantedLevelKillThreshold(wantedLvl);
                Log.Write(Log.Level.SPECIAL, $"{nameof(IncidentManager)}: ", $"Incident is now set at {wantedLvl} stars");
                return;
            }


            // Without an incident, one is built around the closest qualifying ped: within 25 m of
            // the player, not the player, not injured, config flag 195 set, not law enforcement
            // and not a tracked dog.
            Vector3 vPlayerPosition = Me.Position;

            //lets find someone to make this incident about
            //find the closest ped to the player
            Ped pTarget = World.GetClosest(vPlayerPosition, World.GetAllPeds().Where(ped =>
            {
                if (ped != Me.Ped && !ped.IsInjured && ped.GetConfigFlag((PedConfigFlagToggles)195))
                {
                    return ped.Position.DistanceTo(vPlayerPosition) < 25.0f && !ped.IsLawEnforcement() && !SixStar.AI.K9_AI_Controller.IsDogTracked(ped);
                }

                return false;

            }).ToArray());


            // With no qualifying ped, no incident is created and only a log line is written.
            if (pTarget.IsHealthy())
            {
                //create the incident
                Incident = new Incident(pTarget.Position, KillThresholdWanted3);
                Log.Write(Log.Level.SPECIAL, $"{nameof(IncidentManager)}: ", $"Incident [{wantedLvl} stars] added at location: {Incident.Location}");

                //task any random cop near position to respond to this threat
                Ped pResponder = World.GetAllPeds()
                    .FirstOrDefault(ped => ped != Me.Ped && !ped.IsInjured && ped.PopulationType != EntityPopulationType.Mission && ped.IsLawEnforcement());

                // The responder is the first healthy non-mission law-enforcement ped in the world
                // list, not the nearest. It is ordered into combat so the next cop scan finds it
                // fighting the target.
                if (pResponder.IsHealthy())
                {
                    pResponder.Task.Combat(pTarget);
                    Incident.Cops.Add(pResponder);
                }

                Incident.Enemies.Add(pTarget);

                Incident.WantedLevel = wantedLvl;
                // Below three stars the kill count starts at 0, because thresholds only exist from
                // three up.
                Incident.CopsKilled = wantedLvl >= 3 ? GetWantedLevelKillThreshold(wantedLvl) : 0;

                return;
            }


            Log.Write(Log.Level.SPECIAL, $"{nameof(IncidentManager)}: ", $"Cant find any valid ped to assign the wanted level.");
        }

        /// <summary>
        /// Restores suppressed dispatch types, empties the incident's collections and blip, drops
        /// the incident and removes the monitor ticker. It is safe to call with no incident.
        /// </summary>
        private void Reset()
        {

            if (ActiveIncident)
            {
                Log.Write(Log.Level.DEBUG, nameof(IncidentManager), "Incident reset requested");
            }

            // Iterates a copy because the dictionary values are changed inside the loop.
            foreach (KeyValuePair<DispatchType, bool> kv in DispatchTypesDisabled.Where(kv => kv.Value).ToList())
            {
                DispatchTypesDisabled[kv.Key] = false;

                // Every flag is cleared, but a heli type stays suppressed in the game when the
                // ending incident spawned helicopters of that type. All other types are
                // unsuppressed.
                if (!ActiveIncident
                    || (kv.Key != DispatchType.DT_PoliceHelicopter || Incident.PoliceHeliSpawnedCount <= 0)
                    && (kv.Key != DispatchType.DT_SwatHelicopter || Incident.SwatHeliSpawnedCount <= 0))
                {
                    Memory.SetDispatchTypeSuppressed(kv.Key, false);
                }
            }

            // The collections are cleared before Incident is nulled, because the null-conditional
            // calls need the object.
            Incident?.Cops.Clear();
            Incident?.Enemies.Clear();

            Incident?.UnitsDispatched.Clear();
            Incident?.PoliceHeliDispatched.Clear();
            Incident?.SwatHeliDispatched.Clear();
            Incident?.WantedRadiusBlip.RemoveBlip();

            Incident = null;

            this.MonitorFeed?.Delete();
            this.MonitorFeed = null;

        }

        /// <summary>
        /// A second script that runs on its own tick while an incident exists. It pauses itself
        /// when there is none and relies on IncidentManager to resume it.
        /// </summary>
        public class EntityManager : Script
        {

            /// <summary>
            /// Holds the latest instance so IncidentManager can resume or abort it.
            /// </summary>
            public static EntityManager Instance { get; private set; } = null;

            public EntityManager()
            {
                this.Tick += OnTick;

                //there should NEVER be 2 entity managers at the same time.
                //if there somehow is the NEW one MUST cull the OLD one
                Instance?.Abort();
                // Any previous instance is aborted before this one takes its place, leaving one
                // live instance.
                Instance = this;
            }


            private void OnTick(object sender, EventArgs e)
            {
                // Pausing stops further ticks until IncidentManager calls Resume on its next tick
                // with an incident.
                if (!ActiveIncident)
                {
                    this.Pause();
                    return;
                }

                // The blip is moved to LastSeenPosition on every tick, so it follows the last
                // sighting between IncidentManager's slower updates.
                if (IncidentManager.Incident.WantedRadiusBlip.IsUsable())
                {
                    IncidentManager.Incident.WantedRadiusBlip.Position = IncidentManager.Incident.LastSeenPosition;

                    // The blip colour toggles every 500 ms when cops are not searching or not in
                    // combat, and every 250 ms when both are true.
                    if (Time.Current > IncidentManager.Incident.WantedRadiusBlipFlashTime + ((!IncidentManager.Incident.CopsAreSearching || !IncidentManager.Incident.CopsInCombat) ? 500 : 250))
                    {
                        IncidentManager.Incident.WantedRadiusBlipFlashTime = Time.Current;
                        IncidentManager.Incident.WantedRadiusBlipColorRed = !IncidentManager.Incident.WantedRadiusBlipColorRed;

                        if (!IncidentManager.Incident.CopsInCombat)
                        {
                            // Without cops in combat the blip alternates white and dark grey; with
                            // combat it alternates red and blue.
                            IncidentManager.Incident.WantedRadiusBlip.Color = IncidentManager.Incident.WantedRadiusBlipColorRed ? BlipColor.White : BlipColor.GreyDark;
                        }
                        else
                        {
                            IncidentManager.Incident.WantedRadiusBlip.Color = IncidentManager.Incident.WantedRadiusBlipColorRed ? BlipColor.Red : BlipColor.Blue;
                        }
                    }
                }


                //always set the flags as time goes by
                foreach (Ped pCop in IncidentManager.Incident.Cops)
                {
                    // Both reset flags are set on every incident cop on every tick rather than
                    // once.
                    pCop.SetResetFlag((PedResetFlagToggles)20, true);
                    pCop.SetResetFlag((PedResetFlagToggles)97, true);
                }
            }


        }

    }
}
