/*
 * Turns fights between NPCs that do not involve the player into incidents and sends police units
 * to them. Each tick first removes incidents that are flagged for deletion, or every incident if
 * the player is wanted. While the player is not wanted, it then files each fighting ped as a cop
 * of a nearby regular incident, or of a new incident placed at its opponent. Next, every incident
 * collects the cops and enemies around its location and raises its wanted level from armed
 * enemies, numbers and cops killed. It refreshes its location vehicle groups and queues at most
 * one new unit per tick through SixStar_SpawnQueue until the cops reach a cap. The static
 * Incidents list is also read by the stun-gun handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using FastLinqLibrary = System.Linq.FastLinqExtensions;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;
using static EntityGetter;
using VehicleSeat = GTA.VehicleSeat;
using WeaponGroup = GTA.WeaponGroup;

public class IncidentManager : Script
{
    /// <summary>
    /// Used both to merge a fighting ped into an existing regular incident and to gather the peds
    /// that belong to an incident.
    /// </summary>
    public const float IncidentRadius = 150f;
    public static bool IncidentManagerOn = true;

    /// <summary>
    /// Static and shared with other scripts, which check it to see whether a ped is already an
    /// incident cop.
    /// </summary>
    public static List<Incident> Incidents = new List<Incident>();
    private readonly Stopwatch _sw = new Stopwatch();
    private bool FirstTick = true;

    public IncidentManager()
    {
        if (!IncidentManagerOn)
        {
            return;
        }

        Tick += IncidentManager_Tick;
    }

    private void IncidentManager_Tick(object sender, EventArgs e)
    {
        if (SixStarResponse.Disabled)
        {
            return;
        }

        if (MySettings.DebugStopwatch)
        {
            _sw.Start();
        }

        try
        {
            ManageIncidents();
        }
        catch (Exception ex)
        {
            Log.Write(false, nameof(IncidentManager), ex.ToString());
        }

        if (MySettings.DebugStopwatch)
        {
            _sw.Stop();
            Log.Write(false, "SW-" + nameof(IncidentManager), "{0}; ms to run this thread", _sw.ElapsedMilliseconds);
            _sw.Reset();
        }
    }

    private void ManageIncidents()
    {
        // Set inside the tick, so the new interval applies from the next tick: 2 s while incidents
        // exist, 5 s otherwise.
        Interval = Incidents.Count > 0 ? 2000 : 5000;

        if (FirstTick)
        {
            FirstTick = false;
            Wait(500);
        }

        //Remove incidents
        for (var i = Incidents.Count - 1; i >= 0; i--)
        {
            // The loop runs backwards so RemoveAt(i) does not skip the next entry. When the player
            // is wanted, every incident is torn down, not just those marked Delete.
            if (!Incidents[i].Delete && !Me.IsWanted)
            {
                continue;
            }

            foreach (var cop in Incidents[i].Cops)
            {
                // Releasing the cops clears their tasks and drops persistence, so the game can
                // clean them up. Their sirens are also switched off.
                cop.Task.ClearAll();
                cop.SetPersistence(false);

                if (cop.IsInVehicle() && cop.CurrentVehicle.HasSiren)
                {
                    cop.CurrentVehicle.SirenActive = false;
                }
            }

            Incidents.RemoveAt(i);
        }

        //Skip getting incidents if Wanted
        if (Me.IsWanted)
        {
            // No incidents are created while the player is wanted, and the ones that existed were
            // all removed above.
            return;
        }

        //Get New Incidents
        foreach (var ped in WorldPeds)
        {
            // A ped is ignored if it is already tracked as a cop or enemy, is not fighting, or is
            // fighting the player.
            if (Incidents.Exists(x => x.Cops.Contains(ped) || x.Enemies.Contains(ped)) || !ped.IsInCombat ||
                ped.IsInCombatAgainst(Me.Ped))
            {
                continue;
            }

            Log.Write(true, nameof(IncidentManager), "Ped at pos {0} is in combat!", ped.Position);

            //Existing Incident Nearby
            var incident = Incidents.Count > 0 ? Incidents.FirstOrDefault(x =>
                    x.type == IncidentType.RegularIncident && ped.IsInRangeOf(x.Location, IncidentRadius)) : null;

            // Only regular incidents within IncidentRadius are joined. Chase incidents never take
            // in new peds at this point.
            if (incident != null)
            {
                Log.Write(true, nameof(IncidentManager), "Adding ped to existing incident at position {0}", incident.Location);
                incident.Cops.Add(ped);
            }
            else
            {
                // Looks for the first nearby ped that this ped is fighting, checked in either
                // direction. The incident is placed at that opponent, and it becomes a chase
                // incident if the opponent is in a vehicle. If no opponent is found, no incident
                // is created and the ped stays untracked.
                foreach (var inciEnemy in World.GetNearbyPeds(ped.Position, IncidentRadius))
                {
                    if (!ped.IsInCombatAgainst(inciEnemy) && !inciEnemy.IsInCombatAgainst(ped))
                    {
                        continue;
                    }

                    Log.Write(true, nameof(IncidentManager), "Creating new Incident at pos {0}", inciEnemy.Position);
                    var newInc = new Incident(inciEnemy.Position,
                        inciEnemy.IsInVehicle() ? IncidentType.ChaseIncident : IncidentType.RegularIncident);

                    if (newInc.type == IncidentType.ChaseIncident)
                    {
                        newInc.ChaseVehicle = inciEnemy.CurrentVehicle;
                    }

                    Incidents.Add(newInc);
                    newInc.Cops.Add(ped);

                    if (newInc.originalCop != null)
                    {
                        break;
                    }

                    // The ped that opened the incident is kept as originalCop, which the chase
                    // handling checks later.
                    newInc.originalCop = ped;
                    break;
                }
            }
        }

        //Manage Incidents
        for (var incidentIndex = 0; incidentIndex < Incidents.Count; incidentIndex++)
        {
            var inc = Incidents[incidentIndex];
            var PedsAround = World.GetNearbyPeds(inc.Location, IncidentRadius);
            // Every incident starts from level 1 each tick. The steps below can only push it up.
            int setWantedLevelTo = 1;

            //Cleanup and Check Cops
            foreach (var ped in PedsAround)
            {
                if (ped.IsUsable() && ped.IsVisible && ped.IsAlive && Me.Ped != ped)
                {
                    // A live, visible, non-player ped that is fighting becomes an enemy in two
                    // cases: on foot at a regular incident, or riding in the chased vehicle at a
                    // chase incident.
                    if (ped.IsInCombat && !inc.Cops.Contains(ped) &&
                        (inc.type != IncidentType.ChaseIncident && !ped.IsInVehicle() ||
                         (inc.ChaseVehicle.IsUsable() && ped.IsInVehicle(inc.ChaseVehicle))))
                    {
                        inc.Enemies.Add(ped);
                        continue;
                    }

                    // Any other ped whose model has spawn info counts as a cop, whether or not it
                    // is fighting.
                    if (Storage.PedSpawnInfoModelDictionary.ContainsKey(ped.Model))
                    {
                        inc.Cops.Add(ped);
                    }
                }
            }

            //Cleanup Enemies
            inc.Enemies.RemoveWhere(x => !x.IsUsable() || !x.IsAlive ||
                                         (inc.type != IncidentType.ChaseIncident && !PedsAround.Contains(x)));

            //Delete Incident if no Enemies left or player too far away
            Log.Write(true, nameof(IncidentManager), "Incident at position {0} is " +
                      (inc.type == IncidentType.RegularIncident ? "a regular incident" : "a chase incident"), inc.Location);
            Log.Write(true, nameof(IncidentManager), "Incident at position {0} has {1} cops and {2} enemies",
                      inc.Location, inc.Cops.Count, inc.Enemies.Count);

            // Just before this, enemies were pruned: dead or unusable ones go, and at regular
            // incidents so do those who left the radius, while chase enemies are kept at any
            // distance. An incident with no enemies, or more than 600 from the player, is only
            // flagged here. It is removed at the start of the next tick.
            if (inc.Enemies.Count == 0 || !Me.Ped.IsInRangeOf(inc.Location, 600f))
            {
                inc.Delete = true;
                Log.Write(true, nameof(IncidentManager), "Removing incident at position {0}", inc.Location);
                continue;
            }

            //Incident Start Handling

            if (inc.Initial)
            {
                // The zone name is resolved once, on the first pass that reaches this point.
                inc.LocationName = GetIncidentLocation(inc.Location);
                Log.Write(true, nameof(IncidentManager), "Incident at position {0} has {1} zonename", inc.Location, inc.LocationName);
                inc.Initial = false;
            }

            //Chase Incident
            if (inc.type == IncidentType.ChaseIncident)
            {
                // A chase follows its first enemy in set order. The previous zone name is kept so
                // a zone change triggers the group refresh below.
                inc.Location = inc.Enemies.First().Position;
                inc.LastLocationName = inc.LocationName;
                inc.LocationName = GetIncidentLocation(inc.Location);
            }
            //Regular Incident
            else
            {
                // Works on a copy so the set is not changed while it is being enumerated. Enemies
                // who got into a vehicle move to a chase incident for that vehicle, reusing one if
                // it already exists. If such an enemy holds a non-melee weapon, that chase starts
                // at level 3.
                var enemies = new HashSet<Ped>(inc.Enemies);

                foreach (var enemy in inc.Enemies)
                {
                    if (!enemy.IsInVehicle())
                    {
                        continue;
                    }

                    var newInc = Incidents.FirstOrDefault(x => x.ChaseVehicle == enemy.CurrentVehicle) ??
                                 new Incident(enemy.CurrentVehicle);

                    if (enemy.Weapons.Current.Group != WeaponGroup.Melee && enemy.Weapons.Current.Hash != WeaponHash.Unarmed)
                    {
                        newInc.WantedLevel = 3;
                    }

                    if (!Incidents.Contains(newInc))
                    {
                        Incidents.Add(newInc);
                    }

                    enemies.Remove(enemy);
                }

                inc.Enemies = enemies;
            }

            //Handle Wanted Level
            if (inc.Enemies.Count > inc.Cops.Count || inc.Enemies.Any(x =>
                    x.Weapons.Current.Group != WeaponGroup.Melee && x.Weapons.Current.Hash != WeaponHash.Unarmed))
            {
                // Enemies outnumbering cops, or any enemy holding a non-melee weapon, gives level
                // 2. For example, 3 enemies against 2 cops gives 2.
                setWantedLevelTo = 2;
            }


            //Cops Handling
            foreach (var cop in inc.Cops)
            {
                if (!cop.IsUsable())
                {
                    continue;
                }

                // A cop already dead and killed by one of the enemies adds to CopsKilled. The
                // prune further down then drops dead cops, so each one is counted only on the tick
                // it is first seen dead.
                var killer = cop.GetKiller();
                if (!cop.IsAlive && inc.Enemies.Contains(killer))
                {
                    inc.CopsKilled++;
                    continue;
                }

                if (BetterChases.BetterChasesEnabled && BetterChases.RequireLethalForceAuthorization)
                {
                    // With the stun-gun rule active, incident cops get full weapons back and lose
                    // the stun gun. The stun-gun handler skips incident cops, so it will not undo
                    // this.
                    BetterChases.GiveCopTheirWeaponBack(cop);
                    if (cop.Weapons.HasWeapon(WeaponHash.StunGun))
                    {
                        cop.Weapons.Remove(WeaponHash.StunGun);
                    }
                }

                foreach (var enemy in inc.Enemies)
                {
                    Native.Call((Hash)0x2F25D9AEFA34FBA2, cop, enemy);
                }
                
                // At a chase, any cop in a vehicle qualifies; at a regular incident, only drivers
                // do. A vehicle whose siren is off is treated as newly engaged. MagicBullet is
                // aimed at a random enemy, the siren is turned on, and a driving cop starts
                // chasing a random enemy. Because the siren then stays on, this runs once per
                // vehicle.
                if ((inc.type == IncidentType.ChaseIncident && cop.IsInVehicle()) ||
                    (inc.type == IncidentType.RegularIncident && cop.IsDriving()))
                {
                    if (cop.CurrentVehicle.HasSiren && !cop.CurrentVehicle.SirenActive)
                    {
                        SixStar_SpawnQueue.MagicBullet(cop.CurrentVehicle, inc.Enemies.RandomElement());
                        cop.CurrentVehicle.SirenActive = true;

                        if (cop.IsDriving())
                        {
                            cop.Task.VehicleChase(inc.Enemies.RandomElement());
                        }
                    }
                }
            }

            //killed cops handling
            if (inc.CopsKilled > 0)
            {
                // Any cop killed sets level 3, and each higher threshold adds one. For example, 1
                // kill gives 3, 19 gives 4, 27 gives 5 and 61 gives 6.
                setWantedLevelTo = 3;
            }

            if (inc.CopsKilled > 18)
            {
                setWantedLevelTo++;
            }

            if (inc.CopsKilled > 26)
            {
                setWantedLevelTo++;
            }

            if (inc.CopsKilled > 60)
            {
                setWantedLevelTo++;
            }


            // The wanted level only ever rises. LastWantedLevel records the value it held before
            // the latest rise.
            if (setWantedLevelTo > inc.WantedLevel)
            {
                inc.LastWantedLevel = inc.WantedLevel;
                inc.WantedLevel = setWantedLevelTo;
            }

            Log.Write(true, nameof(IncidentManager), "Incident at position {0} has {1} WantedLevel", inc.Location, inc.WantedLevel);


            //Revalidate lvg if location or wanted level changed
            if (inc.lvglist == null || inc.LastWantedLevel != inc.WantedLevel ||
                (inc.LastLocationName != null && !inc.LastLocationName.Equals(inc.LocationName)))
            {
                // Vehicle groups are fetched on the first pass, whenever LastWantedLevel differs
                // from WantedLevel, and when a chase has moved into a zone with a different name.
                inc.lvglist = SixStarResponse.ChangeLocation(inc.LocationName, inc.WantedLevel);
            }

            // Finished units are dropped first, so only live units add their passengers as cops.
            inc.RespondingUnits.RemoveAll(x => x.Delete);

            foreach (var unit in inc.RespondingUnits)
            {
                inc.Cops.UnionWith(unit.Passengers);
            }

            // Dead or unusable cops are pruned after the kill count above. This keeps the cop
            // count used for the cap below accurate.
            inc.Cops.RemoveWhere(x => !x.IsUsable() || !x.IsAlive);

            // If the chase's first cop is dead, the enemies flee from another cop, when any cop
            // remains.
            if (inc.type == IncidentType.ChaseIncident && inc.originalCop.IsUsable() && !inc.originalCop.IsAlive &&
                inc.Cops.Count > 0)
            {
                foreach (var enemy in inc.Enemies)
                {
                    enemy.Task.FleeFrom(inc.Cops.First());
                }
            }

            // The cap is 75% of the location's maximum, truncated, but never less than 1.25 times
            // the enemy count. Math.Round uses round-to-even here. For example, a maximum of 10
            // gives 7; 6 enemies give 7.5, which rounds to 8, so the cap is 8.
            var MaxQ = (int) (SixStar_SpawnQueue.GetMaxCapForLocation(inc.lvglist) * .75);
            var enemyQ = (int) Math.Round((double) inc.Enemies.Count * 1.25);
            MaxQ = MaxQ < enemyQ ? enemyQ : MaxQ;

            // Capacity is only changed when it would not fall below Count, because a smaller value
            // makes List<T> throw.
            if (inc.RespondingUnits.Capacity != MaxQ && MaxQ >= inc.RespondingUnits.Count)
            {
                inc.RespondingUnits.Capacity = MaxQ;
            }

            // Once cops are below the cap, one more unit is queued per tick, aimed at a random
            // enemy. A null result means nothing was queued this time.
            if (inc.Cops.Count >= MaxQ)
            {
                continue;
            }

            var newIncDispatch = SixStar_SpawnQueue.CreateSpawnQueueItem(inc.Enemies.RandomElement(), inc.lvglist, null, IncidentType.RegularIncident);

            if (newIncDispatch == null)
            {
                continue;
            }

            inc.RespondingUnits.Add(newIncDispatch);

            Log.Write(true, nameof(IncidentManager), "Adding an unit {0} to an Incident at position {1}, {2} units responding",
                      newIncDispatch.VehicleName, inc.Location, inc.RespondingUnits.Count);
        }
    }
    
    /// <summary>
    /// Maps a world position to a location key that ChangeLocation uses. Named special zones are
    /// checked first, then highways, then zone groups through IsInZone, then the city id from
    /// GET_CITY_AT_COORDS. "City" is returned when nothing matches.
    /// </summary>
    public static string GetIncidentLocation(Vector3 position)
    {
        var locationName = "City";

        // The short zone name is upper-cased so the switch cases match regardless of case.
        string ZoneNameShort = Native.Call<string>(Hash.GET_NAME_OF_ZONE, position.X, position.Y, position.Z).ToUpperInvariant();
        switch (ZoneNameShort)
        {
            case "ARMYB":
                locationName = "Army_Base";
                break;
            case "HUMLAB":
                locationName = "Humane_Labs";
                break;
            case "JAIL":
                locationName = "Bolingbroke_Penitentiary";
                break;
            case "NOOSE":
                locationName = "NOOSE_HeadQuarters";
                break;
            case "MTCHIL":
                locationName = "Mt_Chiliad";
                break;
            case "ALAMO":
                locationName = "Alamo";
                break;
            case "AIRP":
                locationName = "LS_Airport";
                break;
            default:
                if (position.IsOnHwy(false, false))
                {
                    locationName = "Hwy";
                }
                else if (ZoneNameShort.IsInZone("NorthernWilderness"))
                {
                    locationName = "Northern_Wilderness";
                }
                else if (ZoneNameShort.IsInZone("SouthernWilderness"))
                {
                    locationName = "Southern_Wilderness";
                }
                else if (ZoneNameShort.IsInZone("Sheriff"))
                {
                    locationName = "Sheriff";
                }
                else if (ZoneNameShort.IsInZone("PortAuthority"))
                {
                    locationName = "PortAuthority";
                }
                else if (ZoneNameShort.IsInZone("PillboxHill"))
                {
                    locationName = "PillboxHill";
                }
                else
                {
                    // The numeric city id is turned into its decimal string so IsInZone can look
                    // it up like a zone name.
                    var city = Native.Call<uint>(Hash.GET_CITY_AT_COORDS, position.X, position.Y, position.Z).ToString();
                    if (city.IsInZone("City"))
                    {
                        locationName = "City";
                    }
                    else if (city.IsInZone("CountrySide"))
                    {
                        locationName = "CountrySide";
                    }
                }

                break;
        }

        return locationName;
    }


    /// <summary>
    /// One tracked fight: its cops and enemies as sets, so duplicates are ignored. It also holds
    /// its location and zone names, the wanted level and the level before the last rise, the cops
    /// killed, and the units sent to it.
    /// </summary>
    public class Incident
    {
        public HashSet<Ped> Cops = new HashSet<Ped>();
        public Vehicle ChaseVehicle;
        public int CopsKilled;
        /// <summary>
        /// Set while managing. The incident is actually removed at the start of the next tick.
        /// </summary>
        public bool Delete;
        public HashSet<Ped> Enemies = new HashSet<Ped>();
        public bool Initial = true;
        public string LastLocationName;
        public int LastWantedLevel = 1;
        public Vector3 Location;
        public string LocationName;
        /// <summary>
        /// Stays null until the first management pass fetches groups for the location and wanted
        /// level.
        /// </summary>
        public List<LocationVehicleGroup> lvglist;
        public Ped originalCop;
        public List<Spawned> RespondingUnits = new List<Spawned>();
        public IncidentType type = IncidentType.RegularIncident;
        public int WantedLevel = 1;

        public Incident(Vector3 Location)
        {
            this.Location = Location;
        }

        public Incident(Vector3 Location, IncidentType type)
        {
            this.Location = Location;
            this.type = type;
        }

        /// <summary>
        /// Builds a chase incident placed at the vehicle's current position.
        /// </summary>
        public Incident(Vehicle ChaseVehicle)
        {
            this.ChaseVehicle = ChaseVehicle;
            Location = ChaseVehicle.Position;
            type = IncidentType.ChaseIncident;
        }
    }

    public enum IncidentType
    {
        RegularIncident = 1,
        ChaseIncident = 2
    }
}
