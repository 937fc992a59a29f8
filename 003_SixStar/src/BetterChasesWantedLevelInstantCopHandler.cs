/*
 * Every 500 ms, while lethal force is not authorized, walks the cops in BetterChases.PedStungunSet
 * and decides what each one carries. Out of combat, with the player not wanted, a cop holding a
 * stun gun may switch weapons again. A cop fighting someone other than the player gets their
 * weapon back. When the player is wanted, a cop is forced onto the stun gun and locked there. The
 * tick is only hooked up when BetterChases is enabled and lethal force authorization is required.
 * Cops that belong to an IncidentManager incident are left alone, because the incident logic arms
 * them itself.
 */
using System.Diagnostics;
using System.Linq;
using FastLinqLibrary = System.Linq.FastLinqExtensions;
using static EntityGetter;
using static IncidentManager;
using GTA;
using GTA.Math;
using GTA.Native;
using System;

public class BetterChasesWantedLevelInstantCopHandler : Script
{
    /// <summary>
    /// Static, so the one-off 50 ms delay is shared by every instance of this script rather than
    /// repeated per instance.
    /// </summary>
    private static bool FirstTick = true;
    private readonly Stopwatch _sw = new Stopwatch();

    public BetterChasesWantedLevelInstantCopHandler()
    {
        if (!BetterChases.BetterChasesEnabled || !BetterChases.RequireLethalForceAuthorization)
        {
            return;
        }

        Interval = 500;
        Tick += BetterChasesWantedLevelInstantCopHandler_Tick;
    }

    private void BetterChasesWantedLevelInstantCopHandler_Tick(object sender, EventArgs e)
    {
        if (SixStarResponse.Disabled)
        {
            return;
        }

        if (FirstTick)
        {
            FirstTick = false;
            Wait(50);
        }

        if (MySettings.DebugStopwatch)
        {
            _sw.Start();
        }

        // Cops are only handled while deadly force is not yet authorized. Once it is, this tick
        // does nothing but timing.
        if (!BetterChases.DeadlyForceAuthorized)
        {
            try
            {
                HandleCops();
            }
            catch (Exception ex)
            {
                Log.Write(false, nameof(BetterChasesWantedLevelInstantCopHandler), ex.ToString());
            }
        }

        if (MySettings.DebugStopwatch)
        {
            _sw.Stop();
            Log.Write(false, "SW-" + nameof(BetterChasesWantedLevelInstantCopHandler), "{0}; ms to run this thread", _sw.ElapsedMilliseconds);
            _sw.Reset();
        }
    }

    private void HandleCops()
    {
        var dictionary = BetterChases.PedStungunSet;
        foreach (var kvp in dictionary)
        {
            var ped = kvp.Key;
            // Skips every ped while a bust opportunity is active. It also skips dead or unusable
            // peds and models whose spawn info opts out with IgnoreBWStunGun.
            if (BetterChases.BustOpportunity || !ped.IsUsable() || !ped.IsAlive ||
                Storage.PedSpawnInfoModelDictionary[ped.Model].IgnoreBWStunGun)
            {
                continue;
            }

            // Incident cops get their normal weapons from IncidentManager, so touching them here
            // would undo that.
            if (IncidentManagerOn && Incidents.Exists(x => x.Cops.Contains(ped)))
            {
                continue;
            }

            if (!ped.IsInCombat && !Me.IsWanted && ped.Weapons.Current.Hash == WeaponHash.StunGun)
            {
                ped.CanSwitchWeapons = true;
            }
            else if ((ped.IsInCombat && !ped.IsInCombatAgainst(Me.Ped)) || BetterChases.DeadlyForceAuthorized)
            {
                BetterChases.GiveCopTheirWeaponBack(ped);
            }
            else if (Me.IsWanted && !BetterChases.DeadlyForceAuthorized && ped.Weapons.Current.Hash != WeaponHash.StunGun)
            {
                ped.CanSwitchWeapons = true;
                // Switching is allowed only for the Select call and then locked again, so the ped
                // cannot swap away from the stun gun on its own.
                ped.Weapons.Select(WeaponHash.StunGun);
                ped.CanSwitchWeapons = false;
            }
        }
    }
}
