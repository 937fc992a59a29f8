/*
 * Reads parked-car entries from XML files in the scripts folder into a static table keyed by
 * location, then checks the player's distance to every location on each timer tick. When the
 * player is within an entry's spawn distance, the closest vehicle within its range is deleted and
 * a persistent vehicle of the configured model is created in its place, keeping its lock state.
 * With ForceSpawn, the vehicle is created at the configured spot even when nothing is found. The
 * created vehicle is stored back on the entry so later ticks skip that location, and moving out of
 * range clears its persistence.
 */
#region

using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Function = GTA.Native.Function;

#endregion

/// <summary>
///     Replaces a parked car, i.e. a door can be broken off or wheels removed, with a new fresh looking parked car when
///     the player comes within the configured distance of its location
/// </summary>
public class ParkedCarReplacement : Script
{
    private const string LogName = "ParkedCarReplacement";

    /// <summary>
    /// Keyed by the configured location, so a later entry with exactly the same coordinates
    /// replaces an earlier one; ReplaceVehicleAtVector writes SpawnedVehicle back through this same
    /// key.
    /// </summary>
    private static Dictionary<Vector3, ParkedCar> _parkedCars = new Dictionary<Vector3, ParkedCar>();

    public static string CfgDir => System.IO.Path.Combine(Environment.CurrentDirectory, "scripts");


    private static Ped ThisPed => ThisPlayer.Character;


    private static Player ThisPlayer => Game.Player;

    public ParkedCarReplacement()
    {
        // The culture is cloned before editing so the separator can be changed, then "." is forced
        // so float.Parse in ParseXml reads "12.5" as twelve and a half whatever the system locale.
        Thread.CurrentThread.CurrentCulture = (System.Globalization.CultureInfo) Thread.CurrentThread.CurrentCulture
            .Clone();
        Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator = ".";
        Tick += ParkedCarReplacement_Tick;
        // ParseXml runs after this line, so an Interval attribute in the config overrides the 5000
        // ms default.
        Interval = 5000;
        Aborted += ParkedCarReplacement_Aborted;
        // ParseXml returns false when a file fails outside a single ParkedCar entry; entries
        // already read from earlier files remain in the table.
        if (!ParseXml())
        {
            Abort();
        }

        Logging.Write(false, LogName, "-------------------Start-------------------");
    }

    private void ParkedCarReplacement_Aborted(object sender, EventArgs e)
    {
        Logging.Debug = true;
    }

    private void ParkedCarReplacement_Tick(object sender, EventArgs e)
    {
        // Exceptions are caught per tick, so a failure is only logged (when Debug is on) and the
        // next tick runs again.
        try
        {
            ReplaceVehicles();
        }
        catch (Exception ex)
        {
            Logging.Error(LogName, "Error!: {0}", ex);
        }
    }

    /// <summary>
    ///     Process the parked cars
    /// </summary>
    private void ReplaceVehicles()
    {
        // Numbers each replacement attempt in this pass, starting at 1, for the log tag; only
        // locations within spawn distance consume a number.
        var _count = 1;

        foreach (var key in _parkedCars)
        {
            // The per-entry try lets one failing location, such as a model that won't load, leave
            // the remaining locations processed.
            try
            {
                // Example: with SpawnDistance 100, a player 80 units away triggers an attempt,
                // while at 120 units a stored vehicle only loses persistence; once the game
                // removes it, Exists fails and a later approach replaces again.
                if (ThisPed.Position.DistanceTo(key.Key) <= key.Value.SpawnDistance)
                {
                    ReplaceVehicleAtVector(key.Value.Model, key.Value.ModelName, key.Key, key.Value.Range,
                        key.Value.ForceSpawn, key.Value.Heading, key.Value.LicensePlateIndex, key.Value.SpawnedVehicle,
                        _count++);
                }
                else if (Exists(key.Value.SpawnedVehicle))
                {
                    //release old car
                    key.Value.SpawnedVehicle.IsPersistent = false;
                }
            }
            catch (Exception ex)
            {
                Logging.Error(LogName, "Error!: {0}", ex);
            }
        }

        Logging.Write(false, LogName, "----------------EndLoop------------------");
    }


    /// <summary>
    ///     Replaces a vehicle around given Vector3, but only if one exists within the given range
    /// </summary>
    /// <param name="m">Model to switch to</param>
    /// <param name="name">Model name to switch to</param>
    /// <param name="spawnLoc">The Spawn Location to look for original Vehicle</param>
    /// <param name="range">The range to detect original vehicle</param>
    /// <param name="force">Replace even if not there?</param>
    /// <param name="head">The heading to set on the car</param>
    /// <param name="forceLicensePlateIndex">License plate to force to</param>
    /// <param name="spawnedIn">Vehicle already spawned in for this location</param>
    /// <param name="count">Id of log</param>
    private static void ReplaceVehicleAtVector(Model m, string name, Vector3 spawnLoc, float range, bool force,
        float head, int forceLicensePlateIndex, Vehicle spawnedIn, int count)
    {
        string tag = $"ParkedCarReplacementVehicle: {count}";

        // The vehicle created earlier for this location still exists, so nothing is replaced
        // twice.
        if (Exists(spawnedIn))
        {
            Logging.Write(true, tag, "Our spawned in vehicle already exists for this location");
            return;
        }

        var original = World.GetClosestVehicle(spawnLoc, range);
        var found = Exists(original);

        if (!Exists(original))
        {
            Logging.Write(true, tag, "No Vehicle found at Location {0}", spawnLoc);
            if (!force)
            {
                return;
            }

            Logging.Write(false, tag, "ForceSpawn is set to true, spawning anyway");
        }
        else
        {
            Logging.Write(true, tag, "Vehicle Found: {0} at Location {1}", original.Model, spawnLoc);
        }

        // A vehicle with someone in the driver seat is left alone, and the next tick tries again.
        if (found && !original.IsSeatFree(VehicleSeat.Driver))
        {
            Logging.Write(true, tag, "Vehicle is in view of player and closer than 200f, or has a driver, skipping switch for now");
            return;
        }
        // Waits up to 2000 ms for the model; on failure the exception reaches ReplaceVehicles,
        // which logs it for this entry only.
        if (!m.Request(2000))
        {
            throw new Exception($"Model {name} took too long to request, are you sure it exists?");
        }
        // The lock status is read before the original is deleted so the replacement can inherit
        // it.
        var stat = found ? original.LockStatus : default(VehicleLockStatus);
        var v3 = spawnLoc;
        var rot = head;
        // SpawnedVehicle stays unset here, so this comparison repeats on every tick while the
        // player is in range.
        if (found && original.Model.Hash == m.Hash)
        {
            Logging.Write(true, tag, "Vehicle Model matches replacement model: {0} = {1} . Doing nothing", original.Model.Hash, m.Hash);
            return;
        }
        // The original's real position and heading replace the configured ones, so the configured
        // Heading is only used when forcing a spawn; setting Alpha to 0 hides the car before
        // deletion.
        if (found)
        {
            v3 = original.Position;
            rot = Function.Call<float>(Hash.GET_ENTITY_HEADING, original);
            original.Alpha = 0;
            original.Delete();
        }
        var veh = World.CreateVehicle(m, v3, rot);
        Wait(100);
        // Persistence keeps the game from removing the new car; ReplaceVehicles clears it once the
        // player leaves the spawn distance.
        veh.IsPersistent = true;
        if (found)
        {
            veh.LockStatus = stat;
        }
        // -1 means no plate index was configured, leaving whatever plate the game assigns.
        if (forceLicensePlateIndex > -1)
        {
            Logging.Write(true, tag, "LicensePlate Index: {0}", forceLicensePlateIndex);
            Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT_INDEX, veh, forceLicensePlateIndex);
        }
        // Indexed by spawnLoc rather than v3, because v3 may be the original's position and would
        // not match the table key.
        _parkedCars[spawnLoc].SpawnedVehicle = veh;
        Logging.Write(true, tag, "Vehicle Replaced with: {0} with a heading of {1}", veh.Model.Hash, rot);
    }

    public static bool IsInViewOfPlayer(Entity e)
    {
        return e.IsOnScreen && e.Position.DistanceTo(ThisPlayer.Character.Position) < 200.0f;
    }

    /// <summary>
    /// Null-safe, so an entry with no spawned vehicle yet counts as not existing.
    /// </summary>
    private static bool Exists(Entity e = null)
    {
        return e != null && e.Exists();
    }

    private bool ParseXml()
    {
        // Matches files such as ParkedCarReplacement.xml and ParkedCarReplacementCity.xml in the
        // scripts folder but not in subfolders; Interval and Debug from later files overwrite
        // earlier ones.
        var configs = System.IO.Directory.GetFiles(CfgDir, $"{LogName}*.xml",
            System.IO.SearchOption.TopDirectoryOnly);

        foreach (var cfg in configs)
        {
            try
            {
                var xmlDoc = XDocument.Load(cfg);

                var mainNode = xmlDoc.Element(LogName);

                if (mainNode == null)
                {
                    throw new Exception($"The xml is missing the data required to load this script! (Main \"{LogName}\" Node missing");
                }

                var i = 0;

                // A missing or unparsable attribute leaves the current setting, not the whole
                // file, at its default.
                if (int.TryParse(mainNode.Attribute("Interval")?.Value, out i))
                {
                    Interval = i;
                }

                // bool.TryParse already writes false into Logging.Debug on failure; the assignment
                // below only makes that explicit.
                if (!bool.TryParse(mainNode.Attribute("Debug")?.Value, out Logging.Debug))
                {
                    Logging.Debug = false;
                }


                // The table carries over between files, so locations from every config file
                // stay.
                
                foreach (var parkedCar in mainNode.Elements("ParkedCar"))
                {
                    try
                    {
                        var p = new ParkedCar();

                        // A missing ForceSpawn attribute throws here and skips this entry,
                        // while unparsable text falls back to false.
                        if (!bool.TryParse(parkedCar.Attribute("ForceSpawn").Value, out p.ForceSpawn))
                        {
                            p.ForceSpawn = false;
                        }

                        // Location needs x, y and z attributes; a missing one throws and skips
                        // only this entry.
                        var xmlLoc = parkedCar.Element("Location");

                        if (xmlLoc == null)
                        {
                            throw new Exception("Location specified in XML is missing or invalid!");
                        }

                        var loc = new Vector3
                        {
                            X = float.Parse(xmlLoc.Attribute("x").Value),
                            Y = float.Parse(xmlLoc.Attribute("y").Value),
                            Z = float.Parse(xmlLoc.Attribute("z").Value)
                        };

                        p.Location = loc;

                        // Model, Range, Heading and Distance are required; a missing element
                        // throws, and the entry is skipped and logged only when Debug is on.
                        p.Model = new Model(parkedCar.Element("Model").Value);
                        p.Range = float.Parse(parkedCar.Element("Range").Value);
                        p.Heading = float.Parse(parkedCar.Element("Heading").Value);
                        p.SpawnDistance = float.Parse(parkedCar.Element("Distance").Value);

                        var licensePLateIndex = parkedCar.Element("LicensePlateIndex");

                        // Without the element, LicensePlateIndex keeps its default of -1.
                        if (licensePLateIndex == null)
                        {
                            Logging.Write(true, LogName, "This section is missing a LicensePlateIndex: model: {0} Location: {1}", p.Model, p.Location);
                        }
                        else
                        {
                            if (!int.TryParse(licensePLateIndex.Value, out p.LicensePlateIndex))
                            {
                                //null or invalid
                                p.LicensePlateIndex = -1;
                            }
                        }
                        _parkedCars[p.Location] = p;
                    }
                    catch (Exception e)
                    {
                        Logging.Error(LogName, "Error: {0}", e);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Error(LogName, "Error: {0}", e);
                return false;
            }
        }
        Logging.Write(false, LogName,
            $"{_parkedCars.Count} Vehicle Replacement locations have been added sucessfully.");
        return true;
    }

    #region Nested type: ParkedCar

    /// <summary>
    /// Holds one configured entry plus the vehicle created for it; Location duplicates the
    /// dictionary key.
    /// </summary>
    private class ParkedCar
    {
        public Vector3 Location = Vector3.Zero;
        public float Range;
        public bool ForceSpawn;
        public float Heading;
        public float SpawnDistance = 100.0f;
        public int LicensePlateIndex = -1;
        public Model Model { get; set; }
        public string ModelName { get; set; }
        /// <summary>
        /// Null until ReplaceVehicleAtVector creates a vehicle for this location.
        /// </summary>
        public Vehicle SpawnedVehicle;
    }

    #endregion
}
