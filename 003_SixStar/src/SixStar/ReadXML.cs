/*
 * Loads the SixStarResponse XML configuration from the scripts\SixStarResponse folder into the
 * shared Storage tables and a few other static fields. Each public Get method searches CfgDir for
 * its own file mask and tries the matching files in the order Directory.GetFiles returns them. It
 * keeps the first file that loads without an outer exception; GetLocations and
 * GetDispatchLocations instead merge every matching file. A bad single entry is logged and
 * skipped, so the rest of its file still loads. Later loaders look up tags in tables that earlier
 * ones fill: peds need loadouts, vehicles need peds, vehicle groups need vehicles, roadblocks need
 * props, peds and vehicles, and dispatch groups need roadblocks, barrier sets, peds and vehicles,
 * so the loaders must run in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GTA;
using GTA.Math;
using SixStar.Enums;
using SixStar.Helpers;
using static SixStar.Helpers.Geometry;
using SixStar.Objects;
using System.Xml.Linq;
using System.Linq;
using System.Drawing;

namespace SixStar
{
   /// <summary>
   /// Stateless loader class: every result goes into Storage,
   /// Dispatch.LocationForNearestCarNodeOverrides or AiDataLoading, and nothing here caches a
   /// document between calls. Calling a loader again rebuilds most of its tables, but
   /// ScriptReplacementSets, GlobalLimiter, ZoneAssignments, ZoneSpawnDelays and the special land
   /// and sea zone lists are only added to, never cleared here.
   /// </summary>
   public static class ReadXML
    {
        /// <summary>
        /// These names serve as the log category for each loader. Some of them are also used as XML
        /// element names: VehicleGroups, ResponseLocations, ResponseZones and
        /// ResponseDispatchLocations name the element that holds the entries, so renaming one of
        /// those constants changes the file format too.
        /// </summary>
        private const string ResponsePeds = "ResponsePeds";
        private const string ResponseVehicles = "ResponseVehicles";
        private const string ResponseAi = "ResponseAI";
        private const string VehicleGroups = "VehicleGroups";
        /// <summary>
        /// The Heavies constant holds "VehicleClass", which matches the VehicleClass*.xml mask in
        /// GetHeavies rather than the constant's own name.
        /// </summary>
        private const string Heavies = "VehicleClass";
        private const string ResponseLocations = "ResponseLocations";
        private const string ResponseZones = "ResponseZones";
        private const string ResponseLoadouts = "ResponseLoadouts";
        private const string ResponseSpawnInfo = "ResponseSpawnInfo";
        private const string ResponseProps = "ResponseProps";
        private const string ResponseRoadblocks = "ResponseRoadblocks";
        private const string ResponseDispatchGroups = "ResponseDispatchGroups";
        private const string ResponseDispatchLocations = "ResponseDispatchLocations";
        private const string ScriptReplacements = "ScriptReplacements";
        /// <summary>
        /// Starts as true and is set back to true when GetAiData begins. It becomes false once an
        /// AI file finishes loading, and also when loading a file throws. If no ResponseAI*.xml
        /// file exists, it stays true.
        /// </summary>
        public static bool AiDataLoading = true;

        /// <summary>
        /// Ten element names, indexed 0 to 9. ReadLocationConfigEntries reads Elementarray[i] for
        /// wanted level i + 1, so "OneStar" fills list 1 and "TenStar" fills list 10.
        /// </summary>
        public static readonly string[] Elementarray =
        {
            "OneStar", "TwoStar", "ThreeStar", "FourStar", "FiveStar", "SixStar", "SevenStar", "EightStar",
            "NineStar", "TenStar"
        };

        /// <summary>
        /// Eleven names with "Emergency" at index 0, so each star name sits one index higher than
        /// in Elementarray: "OneStar" is at 1 here and at 0 there.
        /// </summary>
        public static readonly string[] DispatchElementarray =
        {
            "Emergency","OneStar", "TwoStar", "ThreeStar", "FourStar", "FiveStar", "SixStar", "SevenStar", "EightStar",
            "NineStar", "TenStar"
        };

        /// <summary>
        /// Built from the process's current directory, not the assembly location. Every loader
        /// searches only the top level of this folder, never subfolders.
        /// </summary>
        public static string CfgDir = Path.Combine(Environment.CurrentDirectory, @"scripts\SixStarResponse\");

        /// <summary>
        /// Builds a map from each Replacement's From text to a weighted list of its To texts. A
        /// null element returns an empty map, so callers can pass an absent section directly.
        /// Replacements with no From, or with no To at all, are logged and skipped. For example,
        /// From "a" with To "b" Multi="3" and To "c" with no Multi gives "a" -&gt; {b:3, c:1}.
        /// </summary>
        private static Dictionary<string, WeightedList<string>> GetReplacementList(XElement element)
        {
            var result = new Dictionary<string, WeightedList<string>>();
            if(element == null)
            {
                return result;
            }
            foreach(var replacement in element.Elements("Replacement"))
            {
                // The ?. makes a missing From element yield null, which is skipped below. An empty
                // <From/> yields "" and is kept as a real key.
                var from = replacement.Element("From")?.Value;
                if(from == null)
                {
                    Log.Write(false, Log.Level.WARN, nameof(GetReplacementList), $"A replacement has no 'From' element. Tag: {element.Name}");
                    continue;
                }
                if(replacement.Elements("To").Count() == 0)
                {
                    Log.Write(false, Log.Level.WARN, nameof(GetReplacementList), $"Replacement for {from} has no 'To' elements");
                    continue;
                }
                var replacees = new WeightedList<string>();
                foreach(var to in replacement.Elements("To"))
                {
                    // A missing or non-numeric Multi gives weight 1. A value that parses is passed
                    // on unchanged, including 0 or negative numbers.
                    if(to.Attribute("Multi") == null || !int.TryParse(to.Attribute("Multi").Value, out var multi))
                    {
                        multi = 1;
                    }
                    replacees.Add(to.Value, multi);
                }
                // The indexer assignment makes a later Replacement with the same From replace the
                // earlier one's list instead of merging with it.
                result[from] = replacees;
            }
            return result;
        }

        /// <summary>
        /// Variant for sections where a From maps to exactly one target string. A Replacement needs
        /// exactly one To; zero or two or more are logged and skipped. Any Multi attribute on the
        /// To is ignored.
        /// </summary>
        private static Dictionary<string, string> GetReplacementListNoMultis(XElement element)
        {
            var result = new Dictionary<string, string>();
            if(element == null)
            {
                return result;
            }
            foreach(var replacement in element.Elements("Replacement"))
            {
                var from = replacement.Element("From")?.Value;
                if(from == null)
                {
                    Log.Write(false, Log.Level.WARN, nameof(GetReplacementList), $"A replacement has no 'From' element. Tag: {element.Name}");
                    continue;
                }
                if(replacement.Elements("To").Count() != 1)
                {
                    Log.Write(false, Log.Level.WARN, nameof(GetReplacementList), $"Replacement for {from} has either no or too many 'To' elements");
                    continue;
                }
                // As in the weighted version, a repeated From keeps only the last Replacement's
                // To.
                result[from] = replacement.Element("To").Value;
            }
            return result;
        }

        /// <summary>
        /// Overload keyed by the pair (From, value of the attribute named arg1 on the Replacement
        /// element). A Replacement without that attribute is keyed with "" as the second part. For
        /// example, with arg1 "Vehicle", From "a" Vehicle="v1" and From "a" with no attribute
        /// become two separate keys, ("a","v1") and ("a","").
        /// </summary>
        private static Dictionary<(string, string), WeightedList<string>> GetReplacementList(XElement element, string arg1)
        {
            var result = new Dictionary<(string, string), WeightedList<string>>();
            if(element == null)
            {
                return result;
            }
            foreach(var replacement in element.Elements("Replacement"))
            {
                var from = replacement.Element("From")?.Value;
                if(from == null)
                {
                    Log.Write(false, Log.Level.WARN, nameof(GetReplacementList), $"A replacement has no 'From' element");
                    continue;
                }
                // Note that the attribute is read from the Replacement element itself, not from
                // From or To.
                var xAttributeName = replacement.Attribute(arg1)?.Value ?? "";
                if(replacement.Elements("To").Count() == 0)
                {
                    Log.Write(false, Log.Level.WARN, nameof(GetReplacementList), $"Replacement for {from} has no 'To' elements");
                    continue;
                }
                var replacees = new WeightedList<string>();
                foreach(var to in replacement.Elements("To"))
                {
                    if(to.Attribute("Multi") == null || !int.TryParse(to.Attribute("Multi").Value, out var multi))
                    {
                        multi = 1;
                    }
                    replacees.Add(to.Value, multi);
                }
                result[(from, xAttributeName)] = replacees;
            }
            return result;
        }

        /// <summary>
        /// Reads ScriptReplacementSets/Set entries from the first ScriptReplacements*.xml file that
        /// loads. Each set is keyed by its lower-cased ScriptName and holds one replacement table
        /// per section. Every section is optional, because the helpers return an empty map for a
        /// missing element.
        /// </summary>
        public static void GetScriptReplacements()
        {
            string filemask = "ScriptReplacements*.xml";
            Log.Write(false, Log.Level.INFO, ScriptReplacements, "Getting Script Replacements XML...");
            foreach(string filePath in Directory.GetFiles(CfgDir, filemask, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Log.Write(false, Log.Level.INFO, ScriptReplacements, $"{filePath} found! Loading ScriptReplacements Data...");
                    var doc = XDocument.Load(filePath);
                    foreach(var element in doc.Element("SixStarResponse").Elements("ScriptReplacementSets").Elements("Set"))
                    {
                        try
                        {
                            // A set without ScriptName is logged and skipped. An empty
                            // <ScriptName/> passes this check and produces a set named "".
                            if(element.Element("ScriptName")?.Value == null)
                            {
                                Log.Write(true, Log.Level.ERROR, ScriptReplacements, $"A set is missing a script name");
                                continue;
                            }
                            // CreatePedInsideVehicle is keyed by the Vehicle attribute and
                            // SetPedComponentVariation by the Ped attribute, so those two can give
                            // different targets for the same From. GetEntityModel allows exactly
                            // one unweighted target.
                            var screplacementset = new ScriptReplacementSet(element.Element("ScriptName").Value.ToLowerInvariant())
                            {
                                CreatePed = GetReplacementList(element.Element("CreatePed")),
                                CreateVehicle = GetReplacementList(element.Element("CreateVehicle")),
                                GiveWeaponToPed = GetReplacementList(element.Element("GiveWeaponToPed")),
                                IsVehicleModel = GetReplacementList(element.Element("IsVehicleModel")),
                                GetEntityModel = GetReplacementListNoMultis(element.Element("GetEntityModel")),
                                SetCurrentPedWeapon = GetReplacementList(element.Element("SetCurrentPedWeapon")),
                                RegisterEntityForCutscene = GetReplacementList(element.Element("RegisterEntityForCutscene")),
                                ModelManagement = GetReplacementList(element.Element("ModelManagement")),
                                CreatePedInVehicle = GetReplacementList(element.Element("CreatePedInsideVehicle"), "Vehicle"),
                                SetPedComponentVar = GetReplacementList(element.Element("SetPedComponentVariation"), "Ped"),
                            };
                            // Sets are appended, and nothing in this method clears the collection
                            // first. Two sets with the same script name both stay, and the count
                            // logged below is the total in Storage, not just the sets from this
                            // file.
                            Storage.ScriptReplacementSets.Add(screplacementset);
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, ScriptReplacements, $"ERROR: {e}");
                        }
                    }
                    Log.Write(false, Log.Level.INFO, ScriptReplacements, $"{ScriptReplacements} loaded. {Storage.ScriptReplacementSets.Count} sets added");
                }
                catch(Exception e)
                {
                    Log.Write(true, Log.Level.ERROR, ScriptReplacements, $"ERROR: {e}");
                    // A file that fails to load or lacks the SixStarResponse root moves on to the
                    // next matching file. Sets already appended from the failed file stay in
                    // Storage.
                    continue;
                }
                // Returns after the first file that loads, so any further matching files are never
                // read.
                return;
            }
            // Reached only when no file matched the mask or every matching file threw.
            Log.Write(true, Log.Level.ERROR, ScriptReplacements, $"ERROR! ScriptReplacements xml does not exist or failed to load");
        }

        /// <summary>
        /// Reads Loadouts/Loadout entries into Storage.LoadoutDictionary, keyed by lower-cased Tag
        /// and compared case-insensitively. Each loadout holds weapon sets, and each set holds
        /// weighted WeaponInfo entries with attachments. GetPedData resolves ped loadout tags
        /// against this table, so this must run first.
        /// </summary>
        public static void GetLoadOutData()
        {
            string filemask = "ResponseLoadouts*.xml";
            Log.Write(false, Log.Level.INFO, ResponseLoadouts, "Getting Loadout XML...");
            foreach(string filePath in Directory.GetFiles(CfgDir, filemask, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Log.Write(false, Log.Level.DEBUG, ResponseLoadouts, $"{filePath} found! Loading Loadout Data...");
                    var doc = XDocument.Load(filePath);
                    // Replaces the whole dictionary on every successful file, sized to the number
                    // of Loadout elements. Duplicate or failing loadouts are later logged and not
                    // added.
                    Storage.LoadoutDictionary = new Dictionary<string, LoadoutInfo>(doc.Element("SixStarResponse").Elements("Loadouts").Elements("Loadout").Count(), StringComparer.InvariantCultureIgnoreCase);
                    foreach(var loadout in doc.Element("SixStarResponse").Elements("Loadouts").Elements("Loadout"))
                    {
                        try
                        {
                            // Tag, WeaponSets, and each weapon's Model, Ammo and Attachments
                            // elements are required. A missing one throws a
                            // NullReferenceException, which the per-loadout catch turns into a log
                            // line, and the whole loadout is dropped.
                            var linfo = new LoadoutInfo(loadout.Element("Tag").Value.ToLowerInvariant());
                            foreach(var weaponSet in loadout.Element("WeaponSets").Elements("WeaponSet"))
                            {
                                var set = new WeaponSet
                                {
                                    Weapons = new WeightedList<WeaponInfo>()
                                };

                                // Both flags default to false when the attribute is missing or is
                                // not "true"/"false" in any case.
                                if(weaponSet.Attribute("PassengerOnly") == null || !bool.TryParse(weaponSet.Attribute("PassengerOnly").Value, out set.PassengerOnly))
                                {
                                    set.PassengerOnly = false;
                                }
                                if(weaponSet.Attribute("DoNotSpawnAmbiently") == null || !bool.TryParse(weaponSet.Attribute("DoNotSpawnAmbiently").Value, out set.DoNotSpawnAmbiently))
                                {
                                    set.DoNotSpawnAmbiently = false;
                                }
                                foreach(var weapon in weaponSet.Elements("Weapon"))
                                {
                                    // A Model of "None" in any case adds nothing to the set. A set
                                    // made only of None entries is still added below with an empty
                                    // weapon list.
                                    if(!weapon.Element("Model").Value.Equals("None", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        var wephash = weapon.Element("Model").Value.ToHash();
                                        // Ammo text that is not an integer gives 5000 rounds. A
                                        // missing Ammo element throws instead and drops the
                                        // loadout.
                                        if(!int.TryParse(weapon.Element("Ammo").Value, out var ammo))
                                        {
                                            ammo = 5000;
                                        }
                                        if(weapon.Attribute("Multi") == null || !int.TryParse(weapon.Attribute("Multi").Value, out var multi))
                                        {
                                            multi = 1;
                                        }

                                        var obj = new WeaponInfo(wephash, ammo);
                                        // Chance is passed on as raw text. A missing Chance
                                        // attribute throws here and drops the whole loadout.
                                        foreach(var attachment in weapon.Element("Attachments").Elements("Attachment"))
                                        {
                                            obj.AddComponent(attachment.Value, attachment.Attribute("Chance").Value);
                                        }
                                        set.AddWeapon(obj, multi);
                                    }
                                }
                                // TrimExcess shrinks each list once it is complete. Later entries
                                // must be added before this point or the list grows again.
                                set.Weapons.TrimExcess();
                                linfo.WeaponSets.Add(set);
                            }
                            linfo.WeaponSets.TrimExcess();
                            // These two attributes are read from the WeaponSets element, not from
                            // a single WeaponSet. Without them the LoadoutInfo keeps its own
                            // defaults.
                            if(loadout.Element("WeaponSets").Attribute("IgnoreBWStunGun") != null)
                            {
                                // The flag receives the parsed value. Text that is not a boolean
                                // sets it to false.
                                linfo.IgnoreBWStunGun = bool.TryParse(loadout.Element("WeaponSets").Attribute("IgnoreBWStunGun").Value, out bool stungun) && stungun;
                            }
                            if(loadout.Element("WeaponSets").Attribute("RemoveAllWeapons") != null)
                            {
                                // Same rule as above for RemoveAllWeapons.
                                linfo.RemoveAllWeapons = bool.TryParse(loadout.Element("WeaponSets").Attribute("RemoveAllWeapons").Value, out bool takeallweapons) && takeallweapons;
                            }
                            // A duplicate Tag, compared case-insensitively, keeps the first
                            // loadout and logs the second.
                            if(!Storage.LoadoutDictionary.TryAdd(linfo.Tag, linfo))
                            {
                                Log.Write(true, Log.Level.ERROR, ResponseLoadouts, $"A LoadoutInfo with Tag {linfo.Tag} was already added in the list!");
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, ResponseLoadouts, $"Unable to add loadout. : {e}");
                        }
                    }
                    Log.Write(false, Log.Level.INFO, ResponseLoadouts, $"Loadouts Data loaded, {Storage.LoadoutDictionary.Count} Loadouts available to spawn.");
                }
                catch(Exception e)
                {
                    Log.Write(true, Log.Level.ERROR, ResponseLoadouts, $"Unable to add loadouts. : {e}");
                    continue;
                }
                return;
            }
            Log.Write(true, Log.Level.ERROR, ResponseLoadouts, "ERROR! ResponseLoadouts xml does not exist or failed to load!");
        }

        /// <summary>
        /// Returns null when the element has no child elements, so an empty &lt;BlipIcon/&gt; or
        /// &lt;BlipInfo/&gt; means no blip rather than a default blip. Otherwise each child is
        /// optional, and one that is missing or fails to parse leaves the BlipInfo default for that
        /// field. Enum names are matched case-insensitively, and Enum.TryParse also accepts a
        /// numeric string such as "1".
        /// </summary>
        public static BlipInfo? ParseBlipInfo(XElement element)
        {
            if(!element.HasElements)
            {
                return null;
            }
            var info = new BlipInfo();
            if(element.Element("Sprite") != null && Enum.TryParse(element.Element("Sprite").Value, true, out BlipSprite bsprite))
            {
                info.Sprite = bsprite;
            }
            if(element.Element("Color") != null && Enum.TryParse(element.Element("Color").Value, true, out BlipColor colorid))
            {
                info.Color = colorid;
            }
            if(element.Element("Color2") != null && Enum.TryParse(element.Element("Color2").Value, true, out BlipColor colorid2))
            {
                info.Color2 = colorid2;
            }
            if(element.Element("Flash") != null && bool.TryParse(element.Element("Flash").Value, out bool flash))
            {
                info.FlashBlip = flash;
            }
            if(element.Element("Rotate") != null && bool.TryParse(element.Element("Rotate").Value, out bool rotate))
            {
                info.RotateBlip = rotate;
            }
            if(element.Element("ShowOnLegend") != null && bool.TryParse(element.Element("ShowOnLegend").Value, out bool showonlegend))
            {
                info.ShowOnLegend = showonlegend;
            }
            if(element.Element("Text") != null)
            {
                info.Text = element.Element("Text").Value;
            }
            if(element.Element("Alpha") != null && int.TryParse(element.Element("Alpha").Value, out int alpha))
            {
                info.Alpha = alpha;
            }
            // float.TryParse uses the current culture, so a decimal comma or point in Size is read
            // according to the machine's settings.
            if(element.Element("Size") != null && float.TryParse(element.Element("Size").Value, out float size))
            {
                info.Size = size;
            }
            // Both colors go through the same mapping after parsing: BlipColor.Blue is replaced
            // with color value 57, and every other value is kept.
            info.Color = info.Color == BlipColor.Blue ? (BlipColor)57 : info.Color;
            info.Color2 = info.Color2 == BlipColor.Blue ? (BlipColor)57 : info.Color2;
            return info;
        }

        /// <summary>
        /// Reads Peds/Ped entries into two tables: Storage.PedSpawnInfoDictionary, keyed by
        /// lower-cased Tag and case-insensitive, and Storage.PedSpawnInfoModelDictionary, keyed by
        /// Model. It resolves loadout tags against Storage.LoadoutDictionary, so GetLoadOutData
        /// must run before it. GetVehicleData, GetRoadblockData and GetDispatchGroups later look
        /// peds up by tag.
        /// </summary>
        public static void GetPedData()
        {
            // Shared by fixed, random, restricted and weather components. A missing or non-numeric
            // DrawableID or TextureID becomes -1 and a missing WeatherID becomes -4, and the value
            // is cast to Weather without a range check.
            PedComponentInfo ParseComponentData(XElement pedcomp)
            {
                if(!int.TryParse(pedcomp.Element("DrawableID")?.Value, out var pcdrawable))
                {
                    pcdrawable = -1;
                }
                if(!int.TryParse(pedcomp.Element("TextureID")?.Value, out var pctexture))
                {
                    pctexture = -1;
                }
                if(!int.TryParse(pedcomp.Element("WeatherID")?.Value, out var pcweather))
                {
                    pcweather = -4;
                }
                return new PedComponentInfo
                {
                    Drawable = pcdrawable,
                    Texture = pctexture,
                    Weather = (Weather)pcweather,
                };
            }
            // Like ParseComponentData, but for props, with an optional RemoveIf rule. RemoveIf is
            // read only when the drawable ended up -1, whether from a missing value, non-numeric
            // text or an explicit -1.
            PedPropInfo ParsePropData(XElement pedprop)
            {
                var RemoveIfDrawable = -1;
                var RemoveIfTexture = -1;
                if(!int.TryParse(pedprop.Element("DrawableID")?.Value, out var pcdrawable))
                {
                    pcdrawable = -1;
                }
                if(!int.TryParse(pedprop.Element("TextureID")?.Value, out var pctexture))
                {
                    pctexture = -1;
                }
                if(!int.TryParse(pedprop.Element("WeatherID")?.Value, out var pcweather))
                {
                    pcweather = -4;
                }
                if(pcdrawable == -1 && pedprop.Attribute("RemoveIf") != null)
                {
                    // RemoveIf is "first,second". For example, RemoveIf="8,15" stores
                    // (PedComponentType 8, 15). A value without a comma makes breakup[1] throw
                    // IndexOutOfRangeException, which drops the whole ped in the per-ped catch.
                    var breakup = pedprop.Attribute("RemoveIf").Value.Split(',');
                    if(!int.TryParse(breakup[0], out var tempifdrawable))
                    {
                        RemoveIfDrawable = -1;
                    }
                    else
                    {
                        RemoveIfDrawable = tempifdrawable;
                    }
                    if(!int.TryParse(breakup[1], out var tempiftexture))
                    {
                        RemoveIfTexture = -1;
                    }
                    else
                    {
                        RemoveIfTexture = tempiftexture;
                    }
                }
                var p = new PedPropInfo
                {
                    Drawable = pcdrawable,
                    Texture = pctexture,
                    Weather = (Weather)pcweather,
                };
                // The rule is kept only when both numbers are 0 or more. A non-numeric or negative
                // part leaves RemoveIf unset.
                if(RemoveIfDrawable > -1 && RemoveIfTexture > -1)
                {
                    p.RemoveIf = ((PedComponentType)RemoveIfDrawable, RemoveIfTexture);
                }
                return p;
            }

            string filemask = "ResponsePeds*.xml";
            Log.Write(false, Log.Level.INFO, ResponsePeds, "Getting Ped XML...");
            foreach(string filePath in Directory.GetFiles(CfgDir, filemask, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Log.Write(false, Log.Level.DEBUG, ResponsePeds, $"{filePath} found! Loading Ped Data...");
                    var doc = XDocument.Load(filePath);
                    // Both tables are rebuilt from scratch for each successful file, each sized to
                    // the number of Ped elements.
                    Storage.PedSpawnInfoDictionary = new Dictionary<string, PedSpawnInfo>(doc.Element("SixStarResponse").Elements("Peds").Elements("Ped").Count(), StringComparer.InvariantCultureIgnoreCase);
                    Storage.PedSpawnInfoModelDictionary = new Dictionary<Model, PedSpawnInfo>(doc.Element("SixStarResponse").Elements("Peds").Elements("Ped").Count());
                    foreach(var ped in doc.Element("SixStarResponse").Elements("Peds").Elements("Ped"))
                    {
                        try
                        {
                            // Tag and Model are required. Model is kept both as text (ModelName)
                            // and as a Model built from that text.
                            var info = new PedSpawnInfo(ped.Element("Tag").Value.ToLowerInvariant())
                            {
                                ModelName = ped.Element("Model").Value,
                            };
                            info.Model = new Model(info.ModelName);
                            var blipIcon = ped.Element("BlipIcon");
                            if(blipIcon != null)
                            {
                                info.BlipInfo = ParseBlipInfo(blipIcon);
                            }
                            // Health and Armor elements must exist, since .Value on a missing
                            // element throws and drops the ped. Text that is not an integer leaves
                            // the PedSpawnInfo default.
                            if(int.TryParse(ped.Element("Health").Value, out int health))
                            {
                                info.Health = health;
                            }
                            if(int.TryParse(ped.Element("Armor").Value, out int armor))
                            {
                                info.Armor = armor;
                            }
                            // Each Item gives armor for a component. An Item with a non-numeric
                            // ComponentID is skipped without a log, a bad DrawableID becomes -1
                            // and a bad Armor becomes 0. Item order is kept, and duplicates stay.
                            if(ped.Element("ArmorIfComponent") != null)
                            {
                                info.ArmorIfComponent = new List<PedSpawnInfo.ArmorPedComponent>(ped.Element("ArmorIfComponent").Elements("Item").Count());
                                foreach(var element in ped.Element("ArmorIfComponent").Elements("Item"))
                                {
                                    if(int.TryParse(element.Element("ComponentID").Value, out int componentid))
                                    {
                                        if(!int.TryParse(element.Element("DrawableID").Value, out int compdrawable))
                                        {
                                            compdrawable = -1;
                                        }
                                        if(!int.TryParse(element.Element("Armor").Value, out int comparmor))
                                        {
                                            comparmor = 0;
                                        }
                                        info.ArmorIfComponent.Add(new PedSpawnInfo.ArmorPedComponent
                                        {
                                            Component = (PedComponentType)componentid,
                                            Drawable = compdrawable,
                                            Armor = comparmor,
                                        });
                                    }
                                }
                            }
                            // Loadout is a required element that may list several Tag children.
                            // Each one found overwrites info.Loadout, so the last resolvable tag
                            // wins. Unknown tags are logged and leave the previous value.
                            foreach(var loadout in ped.Element("Loadout").Elements("Tag"))
                            {
                                if(!Storage.LoadoutDictionary.TryGetValue(loadout.Value, out var loinfo))
                                {
                                    Log.Write(true, Log.Level.ERROR, ResponsePeds, $"{info.Tag}: {$"LoadoutInfo with Tag {loadout.Value} doesn't exist inside ResponseLoadouts.xml!"}");
                                    continue;
                                }
                                info.Loadout = loinfo;
                            }
                            // The PedComponents, RandomPedComponents, RestrictPedComponents,
                            // WeatherPedComponents, PedProps, RandomPedProps, RestrictPedProps and
                            // WeatherPedProps elements must all be present, even if empty. A
                            // missing one throws and drops the ped.
                            info.PedComponents = new Dictionary<PedComponentType, PedComponentInfo>(ped.Element("PedComponents").Elements("Component").Count());
                            foreach(var pedcomp in ped.Element("PedComponents").Elements("Component"))
                            {
                                if(!int.TryParse(pedcomp.Element("ComponentID").Value, out int parsedpedcomp))
                                {
                                    Log.Write(true, Log.Level.ERROR, "PedComponents", $"Model: {info.ModelName} has an invalid or blank component!");
                                    continue;
                                }
                                // Keyed by component, so a second Component with the same
                                // ComponentID overwrites the first.
                                info.PedComponents[(PedComponentType)parsedpedcomp] = ParseComponentData(pedcomp);
                            }
                            // Each RandomPedComponent group becomes one list of candidate
                            // components in file order, with duplicates kept. Bad ComponentIDs are
                            // logged and left out of that group.
                            foreach(var rpedcomp in ped.Element("RandomPedComponents").Elements("RandomPedComponent"))
                            {
                                var list = new List<KeyValuePair<PedComponentType, PedComponentInfo>>(rpedcomp.Elements("Component").Count());
                                foreach(var childrpedcomp in rpedcomp.Elements("Component"))
                                {
                                    if(!int.TryParse(childrpedcomp.Element("ComponentID").Value, out int parsedrpedcomp))
                                    {
                                        Log.Write(true, Log.Level.ERROR, "RandomPedComponents", $"Model: {info.ModelName} has an invalid or blank component!");
                                        continue;
                                    }
                                    list.Add(new KeyValuePair<PedComponentType, PedComponentInfo>((PedComponentType)parsedrpedcomp, ParseComponentData(childrpedcomp)));
                                }
                                var rpc = new PedSpawnInfo.RandomPedComponent
                                {
                                    RandomComponents = list
                                };
                                info.RandomPedComponents.Add(rpc);
                            }
                            // Each RestrictPedComponent pairs a Restrict dictionary, where a
                            // repeated ComponentID overwrites, with a ReplaceWith list in file
                            // order. Both Restrict and ReplaceWith children are required.
                            foreach(var ropedcomp in ped.Element("RestrictPedComponents").Elements("RestrictPedComponent"))
                            {
                                var oldlist = new Dictionary<PedComponentType, PedComponentInfo>(ropedcomp.Element("Restrict").Elements("Component").Count());
                                foreach(var childrpedcomp in ropedcomp.Element("Restrict").Elements("Component"))
                                {
                                    if(!int.TryParse(childrpedcomp.Element("ComponentID").Value, out int parsedrpedcomp))
                                    {
                                        Log.Write(true, Log.Level.ERROR, "RestrictPedComponents", $"Model: {info.ModelName} has an invalid or blank component!");
                                        continue;
                                    }
                                    oldlist[(PedComponentType)parsedrpedcomp] = ParseComponentData(childrpedcomp);
                                }
                                var newlist = new List<KeyValuePair<PedComponentType, PedComponentInfo>>(ropedcomp.Element("ReplaceWith").Elements("Component").Count());
                                foreach(var childrpedcomp in ropedcomp.Element("ReplaceWith").Elements("Component"))
                                {
                                    if(!int.TryParse(childrpedcomp.Element("ComponentID").Value, out int parsedrpedcomp))
                                    {
                                        Log.Write(true, Log.Level.ERROR, "ReplaceWithComponent", $"Model: {info.ModelName} has an invalid or blank component!");
                                        continue;
                                    }
                                    newlist.Add(new KeyValuePair<PedComponentType, PedComponentInfo>((PedComponentType)parsedrpedcomp, ParseComponentData(childrpedcomp)));
                                }
                                var rpc = new PedSpawnInfo.RestrictPedComponent
                                {
                                    RestrictedComponents = oldlist,
                                    ReplaceWithComponents = newlist
                                };
                                info.RestrictPedComponents.Add(rpc);
                            }
                            // Each weather Component becomes its own WeatherPedComponent entry,
                            // and its WeatherID is parsed by ParseComponentData.
                            foreach(var wrpedcomp in ped.Element("WeatherPedComponents").Elements("Component"))
                            {
                                if(!int.TryParse(wrpedcomp.Element("ComponentID").Value, out int parsedweatherpedcomp))
                                {
                                    Log.Write(false, Log.Level.WARN, "WeatherPedComponent", $"Model: {info.ModelName} has an invalid or blank component!");
                                    continue;
                                }
                                var oldlist = new PedSpawnInfo.WeatherPedComponent
                                {
                                    WeatherComponent = new KeyValuePair<PedComponentType, PedComponentInfo>((PedComponentType)parsedweatherpedcomp, ParseComponentData(wrpedcomp))
                                };
                                info.WeatherPedComponents.Add(oldlist);
                            }
                            info.PedProps = new Dictionary<PedPropAnchorPoint, PedPropInfo>(ped.Element("PedProps").Elements("Prop").Count());
                            // Prop entries with a non-numeric ComponentID are skipped silently,
                            // while the component sections above log them. A repeated ComponentID
                            // overwrites, as with components.
                            foreach(var pedcomp in ped.Element("PedProps").Elements("Prop"))
                            {
                                if(!int.TryParse(pedcomp.Element("ComponentID").Value, out int parsedpedcomp))
                                {
                                    continue;
                                }
                                info.PedProps[(PedPropAnchorPoint)parsedpedcomp] = ParsePropData(pedcomp);
                            }
                            // Same grouping as RandomPedComponents, but using ParsePropData, so
                            // RemoveIf rules apply to each candidate prop.
                            foreach(var rpedprop in ped.Element("RandomPedProps").Elements("RandomPedProp"))
                            {
                                var list = new List<KeyValuePair<PedPropAnchorPoint, PedPropInfo>>(rpedprop.Elements("Prop").Count());
                                foreach(var childrpedcomp in rpedprop.Elements("Prop"))
                                {
                                    if(!int.TryParse(childrpedcomp.Element("ComponentID").Value, out int parsedrpedcomp))
                                    {
                                        continue;
                                    }
                                    list.Add(new KeyValuePair<PedPropAnchorPoint, PedPropInfo>((PedPropAnchorPoint)parsedrpedcomp, ParsePropData(childrpedcomp)));
                                }
                                var rpc = new PedSpawnInfo.RandomPedProp
                                {
                                    RandomProps = list,
                                };
                                info.RandomPedProps.Add(rpc);
                            }
                            foreach(var ropedprop in ped.Element("RestrictPedProps").Elements("RestrictPedProp"))
                            {
                                var oldlist = new Dictionary<PedPropAnchorPoint, PedPropInfo>(ropedprop.Element("Restrict").Elements("Prop").Count());
                                foreach(var childrpedcomp in ropedprop.Element("Restrict").Elements("Prop"))
                                {
                                    if(!int.TryParse(childrpedcomp.Element("ComponentID").Value, out int parsedrpedcomp))
                                    {
                                        continue;
                                    }
                                    oldlist[(PedPropAnchorPoint)parsedrpedcomp] = ParsePropData(childrpedcomp);
                                }
                                var newlist = new List<KeyValuePair<PedPropAnchorPoint, PedPropInfo>>(ropedprop.Element("ReplaceWith").Elements("Prop").Count());
                                foreach(var childrpedcomp in ropedprop.Element("ReplaceWith").Elements("Prop"))
                                {
                                    if(!int.TryParse(childrpedcomp.Element("ComponentID").Value, out int parsedrpedcomp))
                                    {
                                        continue;
                                    }
                                    newlist.Add(new KeyValuePair<PedPropAnchorPoint, PedPropInfo>((PedPropAnchorPoint)parsedrpedcomp, ParsePropData(childrpedcomp)));
                                }
                                var rpc = new PedSpawnInfo.RestrictPedProp
                                {
                                    RestrictedProps = oldlist,
                                    ReplaceWithProps = newlist,
                                };
                                info.RestrictPedProps.Add(rpc);
                            }
                            foreach(var wrpedprop in ped.Element("WeatherPedProps").Elements("Prop"))
                            {
                                if(!int.TryParse(wrpedprop.Element("ComponentID").Value, out int parsedweatherpedprop))
                                {
                                    continue;
                                }
                                var oldlist = new PedSpawnInfo.WeatherPedProp
                                {
                                    WeatherProp = new KeyValuePair<PedPropAnchorPoint, PedPropInfo>((PedPropAnchorPoint)parsedweatherpedprop, ParsePropData(wrpedprop))
                                };
                                info.WeatherPedProps.Add(oldlist);
                            }
                            // GenericRandomPedProps, Juggernaut and K9 are optional. A missing
                            // element or text other than true/false gives false.
                            if(ped.Element("GenericRandomPedProps") == null || !bool.TryParse(ped.Element("GenericRandomPedProps").Value, out info.GenericRandomProps))
                            {
                                info.GenericRandomProps = false;
                            }
                            if(ped.Element("Juggernaut") == null || !bool.TryParse(ped.Element("Juggernaut").Value, out info.Juggernaut))
                            {
                                info.Juggernaut = false;
                            }
                            // Only "light", in any case, selects Light. Any other text, or a
                            // missing JuggernautType, gives Heavy, even when Juggernaut is false.
                            if(ped.Element("JuggernautType")?.Value.ToLowerInvariant() == "light")
                            {
                                info.JuggernautType = JuggernautType.Light;
                            }
                            else
                            {
                                info.JuggernautType = JuggernautType.Heavy;
                            }
                            if(ped.Element("K9") == null || !bool.TryParse(ped.Element("K9").Value, out info.K9))
                            {
                                info.K9 = false;
                            }
                            // The model table is written only for a new tag, and with the indexer.
                            // If two tags share a model, the later ped owns that model entry.
                            if(!Storage.PedSpawnInfoDictionary.TryAdd(info.Tag, info))
                            {
                                Log.Write(true, Log.Level.ERROR, ResponsePeds, $"A PedInfo with Tag {info.Tag} was already added in the list!");
                            }
                            else
                            {
                                Storage.PedSpawnInfoModelDictionary[info.Model] = info;
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, ResponsePeds, $"Unable to add ped. : {e}");
                        }
                    }
                    Log.Write(false, Log.Level.INFO, ResponsePeds, $"Ped Data loaded, {Storage.PedSpawnInfoDictionary.Count} Peds available to spawn.");
                }
                catch(Exception e)
                {
                    Log.Write(true, Log.Level.ERROR, ResponsePeds, $"Unable to add peds. : {e}");
                    continue;
                }
                return;
            }
            Log.Write(true, Log.Level.ERROR, ResponsePeds, "ERROR! ResponsePeds xml does not exist or failed to load!");
        }

        /// <summary>
        /// Reads VehicleInfo/Vehicle entries into Storage.VehicleInfoDictionary, keyed by
        /// lower-cased Tag and case-insensitive, and registers some models in
        /// Storage.VehicleAmbientMonitor. Ped tags are resolved against
        /// Storage.PedSpawnInfoDictionary, so GetPedData must run first. The document is walked
        /// twice: once to size the two tables, once to build the entries.
        /// </summary>
        public static void GetVehicleData()
        {
            string filemask = "ResponseVehicles*.xml";
            Log.Write(false, Log.Level.INFO, ResponseVehicles, "Getting Response Vehicle XML...");
            foreach(string filePath in Directory.GetFiles(CfgDir, filemask, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Log.Write(false, Log.Level.INFO, ResponseVehicles, $"{filePath} found! Loading Vehicle Data...");
                    // One reusable buffer for ARGB parsing, cleared before each color string is
                    // read.
                    var keys = new List<int>(4);
                    var doc = XDocument.Load(filePath);
                    var rcount = 0;
                    var vcount = 0;
                    // Sizing pass only: it counts every Vehicle element and the ones marked
                    // MonitorAmbient="true". These counts become the initial capacities below.
                    foreach(var vehicle in doc.Element("SixStarResponse").Elements("VehicleInfo").Elements("Vehicle"))
                    {
                        try
                        {
                            vcount++;
                            if(vehicle.Attribute("MonitorAmbient") == null || !bool.TryParse(vehicle.Attribute("MonitorAmbient").Value, out bool monitor))
                            {
                                monitor = false;
                            }
                            if(monitor)
                            {
                                rcount++;
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, ResponseVehicles, e.Message);
                        }
                    }
                    Storage.VehicleInfoDictionary = new Dictionary<string, VehicleInfo>(vcount, StringComparer.InvariantCultureIgnoreCase);
                    Storage.VehicleAmbientMonitor = new Dictionary<Model, VehicleInfo>(rcount);
                    foreach(var vehicle in doc.Element("SixStarResponse").Elements("VehicleInfo").Elements("Vehicle"))
                    {
                        try
                        {
                            // Tag and Model are required. The Model text is stored both as
                            // VehicleString and as a Model.
                            var info = new VehicleInfo(vehicle.Element("Tag").Value.ToLowerInvariant())
                            {
                                VehicleString = vehicle.Element("Model").Value,
                                Vehicle = new Model(vehicle.Element("Model").Value),
                            };
                            var k9anim = vehicle.Element("K9Animation");
                            if(k9anim != null)
                            {
                                info.K9Animation = new CrClipDictionary(k9anim.Value);
                            }
                            // bool.TryParse writes false on failure, so text other than true/false
                            // turns VMS off whenever the element exists. Without the element VMS
                            // keeps its default.
                            if(vehicle.Element("VMS") != null)
                            {
                                bool.TryParse(vehicle.Element("VMS").Value, out info.VMS);
                            }
                            var forceSirenHashElement = vehicle.Element("ForceSirenHash");
                            if(forceSirenHashElement != null)
                            {
                                info.ForceSirenHash = forceSirenHashElement.Value;
                            }
                            if(bool.TryParse(vehicle.Element("RandomLivery")?.Value, out bool ranlive))
                            {
                                // A parsed true gives NeverRandomize and a parsed false gives
                                // AlwaysRandomize. A missing or invalid value leaves the
                                // constructor's mode.
                                info.RandomLivery = ranlive ? VehicleInfo.LiveryMode.NeverRandomize : VehicleInfo.LiveryMode.AlwaysRandomize;
                            }
                            if(bool.TryParse(vehicle.Element("RandomColorVariation")?.Value, out bool ranColorVar))
                            {
                                info.RandomColorVariation = ranColorVar;
                            }
                            var colorvarElement = vehicle.Element("ColorVariations");
                            if(colorvarElement != null)
                            {
                                foreach(var colorvar in colorvarElement.Elements("Variation"))
                                {
                                    if(int.TryParse(colorvar.Value, out int variation))
                                    {
                                        info.ColorVariations.Add(variation);
                                    }
                                }
                            }
                            // TrimExcess runs whether or not the element existed. The same pattern
                            // follows for each list.
                            info.ColorVariations.TrimExcess();
                            // VehicleColorSets takes precedence: ForceVehicleColorIndex is read
                            // only when VehicleColorSets is missing. A missing SecondaryColorIndex
                            // copies the primary. For example, PrimaryColorIndex 12 alone gives
                            // 12/12. Other missing indices keep the ColorSet defaults.
                            var vehCSElement = vehicle.Element("VehicleColorSets");
                            if(vehCSElement != null)
                            {
                                foreach(var colorset in vehCSElement.Elements("ColorSet"))
                                {
                                    var temp = new VehicleInfo.ColorSet();
                                    if(int.TryParse(colorset.Element("PrimaryColorIndex")?.Value, out int color))
                                    {
                                        temp.PrimaryColor = color;
                                    }
                                    if(int.TryParse(colorset.Element("SecondaryColorIndex")?.Value, out color))
                                    {
                                        temp.SecondaryColor = color;
                                    }
                                    else
                                    {
                                        temp.SecondaryColor = temp.PrimaryColor;
                                    }
                                    if(int.TryParse(colorset.Element("PearlescentColorIndex")?.Value, out color))
                                    {
                                        temp.PearlescentColor = color;
                                    }
                                    if(int.TryParse(colorset.Element("RimColorIndex")?.Value, out color))
                                    {
                                        temp.RimColor = color;
                                    }
                                    if(int.TryParse(colorset.Element("TrimColorIndex")?.Value, out color))
                                    {
                                        temp.TrimColor = color;
                                    }
                                    info.VehicleColorSets.Add(temp);
                                }
                            }
                            else
                            {
                                if(vehicle.Element("ForceVehicleColorIndex") != null)
                                {
                                    // Each ColorIndex becomes a set with that color as both
                                    // primary and secondary. Non-numeric entries are skipped.
                                    foreach(var colorIndex in vehicle.Element("ForceVehicleColorIndex").Elements("ColorIndex"))
                                    {
                                        if(int.TryParse(colorIndex.Value, out int color))
                                        {
                                            info.VehicleColorSets.Add(new VehicleInfo.ColorSet
                                            {
                                                PrimaryColor = color,
                                                SecondaryColor = color,
                                            });
                                        }
                                    }
                                }
                            }

                            info.VehicleColorSets.TrimExcess();
                            // CustomColorSets takes precedence over a bare PrimaryARGBColor. In a
                            // ColorSet, each ARGB string is read as comma-separated integers in
                            // alpha, red, green, blue order.
                            var cusCSElement = vehicle.Element("CustomColorSets");
                            if(cusCSElement != null)
                            {
                                foreach(var colorset in cusCSElement.Elements("ColorSet"))
                                {
                                    var temp = new VehicleInfo.CustomColorSet();
                                    keys.Clear();
                                    if(colorset.Element("PrimaryARGBColor") != null)
                                    {
                                        foreach(var key in colorset.Element("PrimaryARGBColor").Value.Split(','))
                                        {
                                            // Reading stops at the first non-integer or once four
                                            // values are held. "255,10,20,30,99" uses the first
                                            // four, and "255,10,x,30" keeps only two and so sets
                                            // nothing.
                                            if(!int.TryParse(key, out int value) || keys.Count >= 4)
                                            {
                                                break;
                                            }
                                            keys.Add(value);
                                        }
                                    }
                                    if(keys.Count >= 4)
                                    {
                                        // Color.FromArgb throws ArgumentException for any value
                                        // outside 0-255. The exception drops the whole vehicle in
                                        // the per-vehicle catch.
                                        temp.PrimaryColor = Color.FromArgb(keys[0], keys[1], keys[2], keys[3]);
                                    }
                                    keys.Clear();
                                    if(colorset.Element("SecondaryARGBColor") != null)
                                    {
                                        foreach(var key in colorset.Element("SecondaryARGBColor").Value.Split(','))
                                        {
                                            if(!int.TryParse(key, out int value) || keys.Count >= 4)
                                            {
                                                break;
                                            }
                                            keys.Add(value);
                                        }
                                    }
                                    // With fewer than four secondary values, the secondary copies
                                    // the primary. If the primary was not set either, both stay at
                                    // the CustomColorSet default.
                                    if(keys.Count >= 4)
                                    {
                                        temp.SecondaryColor = Color.FromArgb(keys[0], keys[1], keys[2], keys[3]);
                                    }
                                    else
                                    {
                                        temp.SecondaryColor = temp.PrimaryColor;
                                    }
                                    info.CustomColorSets.Add(temp);
                                }
                            }
                            else
                            {
                                // Fallback form without CustomColorSets. Here a single non-integer
                                // clears the buffer, and exactly four values are required. So
                                // "255,10,20,30,99" gives no color, unlike inside a ColorSet,
                                // where it uses the first four.
                                if(vehicle.Element("PrimaryARGBColor") != null)
                                {
                                    keys.Clear();
                                    foreach(var key in vehicle.Element("PrimaryARGBColor").Value.Split(','))
                                    {
                                        if(int.TryParse(key, out int value))
                                        {
                                            keys.Add(value);
                                        }
                                        else
                                        {
                                            keys.Clear();
                                            break;
                                        }
                                    }
                                    if(keys.Count == 4)
                                    {
                                        info.CustomColorSets.Add(new VehicleInfo.CustomColorSet
                                        {
                                            PrimaryColor = Color.FromArgb(keys[0], keys[1], keys[2], keys[3]),
                                            SecondaryColor = Color.FromArgb(keys[0], keys[1], keys[2], keys[3]),
                                        });
                                    }
                                }
                            }
                            info.CustomColorSets.TrimExcess();
                            // Each Livery is a number with an optional Variation attribute, which
                            // defaults to -1. Entries whose text is not an integer are skipped.
                            var VehLivElement = vehicle.Element("VehicleLiveries");
                            if(VehLivElement != null)
                            {
                                foreach(var livery in VehLivElement.Elements("Livery"))
                                {
                                    if(int.TryParse(livery.Value, out int liverynum))
                                    {
                                        if(int.TryParse(livery.Attribute("Variation")?.Value, out int variation))
                                        {
                                            info.Liveries.Add(new KeyValuePair<int, int>(liverynum, variation));
                                        }
                                        else
                                        {
                                            info.Liveries.Add(new KeyValuePair<int, int>(liverynum, -1));
                                        }
                                    }
                                }
                            }
                            info.Liveries.TrimExcess();
                            var blipInfoElement = vehicle.Element("BlipInfo");
                            if(blipInfoElement != null)
                            {
                                info.BlipInfo = ParseBlipInfo(blipInfoElement);
                            }
                            var gunnerBlipInfoElement = vehicle.Element("GunnerBlipInfo");
                            if(gunnerBlipInfoElement != null)
                            {
                                info.GunnerBlipInfo = ParseBlipInfo(gunnerBlipInfoElement);
                            }
                            var extrasElement = vehicle.Element("Extras");
                            if(extrasElement != null)
                            {
                                foreach(var extra in extrasElement.Elements("Extra"))
                                {
                                    // The discard ignores the parse result. Text that is not a
                                    // number is added as extra 0, flagged true.
                                    _ = int.TryParse(extra.Value, out int extranumber);
                                    info.Extras.Add(new KeyValuePair<int, bool>(extranumber, true));
                                }
                            }
                            info.Extras.TrimExcess();
                            var modkitsElement = vehicle.Element("Modkits");
                            if(modkitsElement != null)
                            {
                                foreach(var modkit in modkitsElement.Elements("Modkit"))
                                {
                                    // Both attributes use int.Parse. A missing or non-numeric
                                    // ModType or Mod throws and drops the vehicle.
                                    var modType = int.Parse(modkit.Attribute("ModType").Value);
                                    var modNumber = int.Parse(modkit.Attribute("Mod").Value);
                                    info.Modkits.Add(new KeyValuePair<int, int>(modType, modNumber));
                                }
                            }
                            info.Modkits.TrimExcess();
                            if(vehicle.Element("BulletProofTires") != null)
                            {
                                bool.TryParse(vehicle.Element("BulletProofTires").Value, out info.BulletProofTires);
                            }
                            // A ColorSet without SecondaryColor copies the primary color index
                            // only, not the primary paint type. A missing attribute inside either
                            // color keeps the ModkitColorSet default.
                            var modkitColorSetsElement = vehicle.Element("ModkitColorSets");
                            if(modkitColorSetsElement != null)
                            {
                                foreach(var colorset in modkitColorSetsElement.Elements("ColorSet"))
                                {
                                    var temp = new VehicleInfo.ModkitColorSet();
                                    var primaryModkit = colorset.Element("PrimaryColor");
                                    if(primaryModkit != null)
                                    {
                                        if(int.TryParse(primaryModkit.Attribute("PaintType")?.Value, out int i))
                                        {
                                            temp.PrimaryPaintType = i;
                                        }
                                        if(int.TryParse(primaryModkit.Attribute("ColorIndex")?.Value, out i))
                                        {
                                            temp.PrimaryColor = i;
                                        }
                                        if(int.TryParse(primaryModkit.Attribute("PearlescentIndex")?.Value, out i))
                                        {
                                            temp.PrimaryPearlescentColor = i;
                                        }
                                    }
                                    var secondaryModkit = colorset.Element("SecondaryColor");
                                    if(secondaryModkit != null)
                                    {
                                        if(int.TryParse(secondaryModkit.Attribute("PaintType")?.Value, out int i))
                                        {
                                            temp.SecondaryPaintType = i;
                                        }
                                        if(int.TryParse(secondaryModkit.Attribute("ColorIndex")?.Value, out i))
                                        {
                                            temp.SecondaryColor = i;
                                        }
                                    }
                                    else
                                    {
                                        temp.SecondaryColor = temp.PrimaryColor;
                                    }
                                    info.ModkitColorSets.Add(temp);
                                }
                            }
                            info.ModkitColorSets.TrimExcess();
                            // Same MonitorAmbient test as the sizing pass. TryAdd is keyed by
                            // model, so the first vehicle entry with a given model owns the
                            // monitor slot.
                            if(vehicle.Attribute("MonitorAmbient") == null || !bool.TryParse(vehicle.Attribute("MonitorAmbient").Value, out bool monitor))
                            {
                                monitor = false;
                            }
                            if(monitor)
                            {
                                Storage.VehicleAmbientMonitor.TryAdd(info.Vehicle, info);
                            }
                            // The Passengers element is required. Non-integer text keeps the
                            // default MaxPassengers, which the random seat filling below depends
                            // on.
                            if(int.TryParse(vehicle.Element("Passengers").Value, out int maxPass))
                            {
                                info.MaxPassengers = maxPass;
                            }
                            // LicensePlateIndex is preferred over ForceLicensePlateIndex when both
                            // exist. The maxPass variable is only reused as a parse target here.
                            var LPIndex = vehicle.Element("LicensePlateIndex") ?? vehicle.Element("ForceLicensePlateIndex");
                            if(LPIndex != null)
                            {
                                if(int.TryParse(LPIndex.Value, out maxPass))
                                {
                                    info.LicensePlateIndex = maxPass;
                                }
                            }

                            // A non-empty GunnerSeats element must contain GunnerAccuracy,
                            // GunnerShootRate and GunnerFiringPattern, and every GunnerSeat must
                            // be an integer. Otherwise int.Parse or .Value throws and the vehicle
                            // is dropped.
                            var gunnerSeats = vehicle.Element("GunnerSeats");
                            if(gunnerSeats != null && !gunnerSeats.IsEmpty)
                            {
                                foreach(var seat in vehicle.Element("GunnerSeats").Elements("GunnerSeat"))
                                {
                                    info.GunnerSeats.Add((VehicleSeat)int.Parse(seat.Value));
                                }
                                info.GunnerAccuracy = int.Parse(gunnerSeats.Element("GunnerAccuracy").Value);
                                info.GunnerShootRate = int.Parse(gunnerSeats.Element("GunnerShootRate").Value);
                                info.GunnerFiringPattern = (FiringPattern)gunnerSeats.Element("GunnerFiringPattern").Value.ToHash();
                            }
                            info.GunnerSeats.TrimExcess();
                            // Every Ped listed here needs a Multi attribute, since a missing one
                            // throws. A non-numeric Multi gives weight 1. Tags are looked up
                            // case-insensitively in the ped table.
                            if(vehicle.Element("ParatrooperPeds") != null)
                            {
                                info.ParatrooperPeds = new WeightedList<PedSpawnInfo>();
                                foreach(var paratrooper in vehicle.Element("ParatrooperPeds").Elements("Ped"))
                                {
                                    if(!Storage.PedSpawnInfoDictionary.TryGetValue(paratrooper.Value, out var pinfo))
                                    {
                                        Log.Write(true, Log.Level.ERROR, ResponseVehicles, $"{info.Tag}: {$"PedInfo with Tag {paratrooper.Value} doesn't exist inside ResponsePeds.xml!"}");
                                        continue;
                                    }
                                    if(!int.TryParse(paratrooper.Attribute("Multi").Value, out var multi))
                                    {
                                        multi = 1;
                                    }
                                    info.ParatrooperPeds.Add(pinfo, multi);
                                }
                            }
                            // int.Parse throws on text that is not an integer. An empty element is
                            // skipped by the IsEmpty check.
                            var paraAmount = vehicle.Element("ParatrooperAmount");
                            if(paraAmount != null && !paraAmount.IsEmpty)
                            {
                                info.ParatrooperAmount = int.Parse(vehicle.Element("ParatrooperAmount").Value);
                            }
                            var paraParachutes = vehicle.Element("ParachuteTintIndex");
                            if(paraParachutes != null && !paraParachutes.IsEmpty)
                            {
                                info.ParachuteTintIndex = int.Parse(vehicle.Element("ParachuteTintIndex").Value);
                            }
                            // Each Ped goes either to the seat named by its numeric Seat attribute
                            // or to the shared randomPeds pool when Seat is not a number. Seat and
                            // Multi attributes must exist. PedModels gets the model of every
                            // resolved ped.
                            var randomPeds = new WeightedList<PedSpawnInfo>();
                            info.Peds = new Dictionary<VehicleSeat, WeightedList<PedSpawnInfo>>(vehicle.Element("Peds").Elements("Ped").Count());
                            foreach(var ped in vehicle.Element("Peds").Elements("Ped"))
                            {
                                if(!Storage.PedSpawnInfoDictionary.TryGetValue(ped.Value, out var pinfo))
                                {
                                    Log.Write(true, Log.Level.ERROR, ResponseVehicles, $"{info.Tag}: {$"PedInfo with Tag {ped.Value} doesn't exist inside ResponsePeds.xml!"}");
                                    continue;
                                }
                                if(!int.TryParse(ped.Attribute("Multi").Value, out var multi))
                                {
                                    multi = 1;
                                }
                                if(int.TryParse(ped.Attribute("Seat").Value, out var intseat))
                                {
                                    var seat = (VehicleSeat)intseat;
                                    if(!info.Peds.ContainsKey(seat))
                                    {
                                        info.Peds.Add(seat, new WeightedList<PedSpawnInfo>());
                                    }
                                    info.Peds[seat].Add(pinfo, multi);
                                }
                                else
                                {
                                    randomPeds.Add(pinfo, multi);
                                }
                                info.PedModels.Add(pinfo.ModelName);
                            }
                            if(randomPeds.Count > 0)
                            {
                                // Fills the lowest free seats, starting at -1, with the shared
                                // random pool until MaxPassengers seats exist. For example,
                                // MaxPassengers 4 with one ped on seat 0 adds seat -1, then 1,
                                // then 2. All added seats share one list instance.
                                while(info.Peds.Count < info.MaxPassengers)
                                {
                                    // The inner loop only reaches seats -1 to MaxPassengers - 2,
                                    // which is MaxPassengers seats in all. Each pass adds at most
                                    // one seat and then breaks, so the while loop checks the count
                                    // again.
                                    for(var i = -1; i <= info.MaxPassengers - 2; i++)
                                    {
                                        var seat = (VehicleSeat)i;
                                        if(!info.Peds.ContainsKey(seat))
                                        {
                                            info.Peds.Add(seat, randomPeds);
                                            break;
                                        }
                                    }
                                }
                            }
                            info.Peds = info.Peds.TrimExcess();
                            // DespawnDistance is required. Non-integer text keeps the default
                            // distance.
                            if(int.TryParse(vehicle.Element("DespawnDistance").Value, out int despawnDistance))
                            {
                                info.DespawnDistance = despawnDistance;
                            }
                            // A repeated Tag keeps the first vehicle. Its ambient-monitor entry,
                            // added above, stays either way.
                            if(!Storage.VehicleInfoDictionary.TryAdd(info.Tag, info))
                            {
                                Log.Write(true, Log.Level.ERROR, ResponseVehicles, $"A VehicleInfo with Tag {info.Tag} was already added in the list!");
                            }
                            else
                            {
                                // PopEdit is a required element, but it is read only for a new
                                // tag. A true value turns on ModifyPopCycle only when more than
                                // one passenger seat exists, and it registers the model for
                                // monitoring if no entry holds it yet.
                                if(bool.TryParse(vehicle.Element("PopEdit").Value, out var pedit))
                                {
                                    if(pedit && info.MaxPassengers > 1)
                                    {
                                        info.ModifyPopCycle = true;
                                        Storage.VehicleAmbientMonitor.TryAdd(info.Vehicle, info);
                                    }
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            Log.Write(true, Log.Level.ERROR, ResponseVehicles, ex.Message);
                        }
                    }
                    Log.Write(false, Log.Level.INFO, ResponseVehicles, $"Vehicle Data loaded, {Storage.VehicleInfoDictionary.Count} vehicles available to spawn...");
                }
                catch(Exception e)
                {
                    Log.Write(true, Log.Level.ERROR, ResponseVehicles, $"ERROR: {e}");
                    continue;
                }
                return;
            }
            Log.Write(true, Log.Level.ERROR, ResponseVehicles, "ERROR! ResponseVehicles xml does not exist or failed to load!");
        }

        /// <summary>
        /// Reads two sections of the first ResponseAI*.xml file that loads. Types/AI entries give
        /// per-type check intervals and phase counts. VehicleAI/AI entries build a VehicleAIInfo
        /// per vehicle model, with up to six weapon setups and an optional set that replaces them
        /// when a given modkit is fitted.
        /// </summary>
        public static void GetAiData()
        {
            AiDataLoading = true;
            string filemask = "ResponseAI*.xml";
            Log.Write(false, Log.Level.INFO, ResponseAi, "Getting AI XML...");
            foreach(var filePath in Directory.GetFiles(CfgDir, filemask, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Log.Write(false, Log.Level.INFO, ResponseAi, $"{filePath} found! Loading AI Data...");
                    var doc = XDocument.Load(filePath);
                    // The interval and phase tables are sized from the Types count, and
                    // AIDictionary from the VehicleAI count. All three are replaced for each file
                    // that gets this far.
                    var total = doc.Element("SixStarResponse").Element("Types").Elements("AI").Count();
                    Storage.AIScriptIntervals = new Dictionary<string, int>(total, StringComparer.InvariantCultureIgnoreCase);
                    Storage.AIPhases = new Dictionary<string, int>(total, StringComparer.InvariantCultureIgnoreCase);
                    Storage.AIDictionary = new Dictionary<Model, VehicleAIInfo>(doc.Element("SixStarResponse").Elements("VehicleAI").Elements("AI").Count());
                    // This loop has no per-entry try. A Type attribute or a CheckInterval or
                    // Phases element that is missing throws to the file-level catch, which
                    // abandons the file and tries the next one.
                    foreach(var ai in doc.Element("SixStarResponse").Element("Types").Elements("AI"))
                    {
                        var caseType = ai.Attribute("Type").Value;
                        if(!int.TryParse(ai.Element("CheckInterval").Value, out var interval))
                        {
                            interval = 1000;
                        }
                        if(!int.TryParse(ai.Element("Phases").Value, out var phases))
                        {
                            phases = 5;
                        }
                        // Keys are compared case-insensitively, and a repeated Type keeps the last
                        // values. Defaults are 1000 for the interval and 5 for the phases.
                        Storage.AIPhases[caseType] = phases;
                        Storage.AIScriptIntervals[caseType] = interval;
                    }
                    foreach(var ai in doc.Element("SixStarResponse").Elements("VehicleAI").Elements("AI"))
                    {
                        try
                        {
                            var data = new VehicleAIInfo(ai.Element("Model").Value.ToHash(), VehicleAIType.None);
                            // This Enum.TryParse is case-sensitive. A name with different casing,
                            // or an unknown name, gives VehicleAIType.None.
                            if(!Enum.TryParse(ai.Attribute("Type").Value, out data.Type))
                            {
                                data.Type = VehicleAIType.None;
                            }
                            // CooldownRate, PilotGunner and SecondaryGunner are required elements,
                            // read without ?.. RefuelTimer, SearchRadius and Countermeasures are
                            // optional, with defaults 120, -1 and 0.
                            if(!int.TryParse(ai.Element("CooldownRate").Value, out data.CooldownRate))
                            {
                                data.CooldownRate = 1000;
                            }
                            if(!int.TryParse(ai.Element("RefuelTimer")?.Value, out data.RefuelTimer))
                            {
                                data.RefuelTimer = 120;
                            }
                            if(!bool.TryParse(ai.Element("PilotGunner").Value, out data.PilotGunner))
                            {
                                data.PilotGunner = true;
                            }
                            if(!bool.TryParse(ai.Element("SecondaryGunner").Value, out data.SecondaryGunner))
                            {
                                data.SecondaryGunner = false;
                            }
                            if(!int.TryParse(ai.Element("SearchRadius")?.Value, out data.SearchRadius))
                            {
                                data.SearchRadius = -1;
                            }
                            if(!int.TryParse(ai.Element("Countermeasures")?.Value, out data.Countermeasures))
                            {
                                data.Countermeasures = 0;
                            }
                            // With the element missing, the constructor's default stays. With it
                            // present but non-numeric, the value becomes 0 here and 10 for the
                            // next threshold.
                            if(ai.Element("FleesAtThisWantedLevelAndLower") != null)
                            {
                                if(!int.TryParse(ai.Element("FleesAtThisWantedLevelAndLower").Value, out data.FleesAtThisWantedLevelAndLower))
                                {
                                    data.FleesAtThisWantedLevelAndLower = 0;
                                }
                            }
                            if(ai.Element("DontFleeAtThisWantedLevelAndHigher") != null)
                            {
                                if(!int.TryParse(ai.Element("DontFleeAtThisWantedLevelAndHigher").Value, out data.DontFleeAtThisWantedLevelAndHigher))
                                {
                                    data.DontFleeAtThisWantedLevelAndHigher = 10;
                                }
                            }
                            if(ai.Element("DontFleeInResponseZones") != null)
                            {
                                // The string cast reads each ResponseZoneName's text. Names are
                                // lower-cased so they can be compared with the lower-cased zone
                                // keys built in GetResponseZones.
                                foreach(string zoneName in from v in ai.Element("DontFleeInResponseZones").Elements("ResponseZoneName") select (string)v)
                                {
                                    data.DontFleeInResponseZones.Add(zoneName.ToLowerInvariant());
                                }
                            }
                            // The six weapon setups are each optional. A missing or self-closing
                            // element leaves that slot as it was constructed.
                            var priwepelement = ai.Element("PrimaryWeaponSetup");
                            if(priwepelement != null && !priwepelement.IsEmpty)
                            {
                                data.Loadout.PrimaryWeaponSetup = ParseWeaponSetup(priwepelement);
                            }
                            var secwepelement = ai.Element("SecondaryWeaponSetup");
                            if(secwepelement != null && !secwepelement.IsEmpty)
                            {
                                data.Loadout.SecondaryWeaponSetup = ParseWeaponSetup(secwepelement);
                            }
                            var tertwepelement = ai.Element("TertiaryWeaponSetup");
                            if(tertwepelement != null && !tertwepelement.IsEmpty)
                            {
                                data.Loadout.TertiaryWeaponSetup = ParseWeaponSetup(tertwepelement);
                            }
                            var quatwepelement = ai.Element("QuaternaryWeaponSetup");
                            if(quatwepelement != null && !quatwepelement.IsEmpty)
                            {
                                data.Loadout.QuaternaryWeaponSetup = ParseWeaponSetup(quatwepelement);
                            }
                            var quinwepelement = ai.Element("QuinaryWeaponSetup");
                            if(quinwepelement != null && !quinwepelement.IsEmpty)
                            {
                                data.Loadout.QuinaryWeaponSetup = ParseWeaponSetup(quinwepelement);
                            }
                            var senwepelement = ai.Element("SenaryWeaponSetup");
                            if(senwepelement != null && !senwepelement.IsEmpty)
                            {
                                data.Loadout.SenaryWeaponSetup = ParseWeaponSetup(senwepelement);
                            }

                            // The override needs a Modkit child with numeric Mod and ModType
                            // attributes. It then fills ModkitLoadout from the same six optional
                            // setup elements.
                            var modelement = ai.Element("ModkitWeaponOverride");
                            if(modelement != null && !modelement.IsEmpty)
                            {
                                var modkit = modelement.Element("Modkit");
                                data.Mod = int.Parse(modkit.Attribute("Mod").Value);
                                data.ModType = (VehicleModType)int.Parse(modkit.Attribute("ModType").Value);
                                var modpri = modelement.Element("PrimaryWeaponSetup");
                                if(modpri != null && !modpri.IsEmpty)
                                {
                                    data.ModkitLoadout.PrimaryWeaponSetup = ParseWeaponSetup(modpri);
                                }
                                var modsec = modelement.Element("SecondaryWeaponSetup");
                                if(modsec != null && !modsec.IsEmpty)
                                {
                                    data.ModkitLoadout.SecondaryWeaponSetup = ParseWeaponSetup(modsec);
                                }
                                var modter = modelement.Element("TertiaryWeaponSetup");
                                if(modter != null && !modter.IsEmpty)
                                {
                                    data.ModkitLoadout.TertiaryWeaponSetup = ParseWeaponSetup(modter);
                                }
                                var modsec2 = modelement.Element("QuaternaryWeaponSetup");
                                if(modsec2 != null && !modsec2.IsEmpty)
                                {
                                    data.ModkitLoadout.QuaternaryWeaponSetup = ParseWeaponSetup(modsec2);
                                }
                                var modsec3 = modelement.Element("QuinaryWeaponSetup");
                                if(modsec3 != null && !modsec3.IsEmpty)
                                {
                                    data.ModkitLoadout.QuinaryWeaponSetup = ParseWeaponSetup(modsec3);
                                }
                                var modsec4 = modelement.Element("SenaryWeaponSetup");
                                if(modsec4 != null && !modsec4.IsEmpty)
                                {
                                    data.ModkitLoadout.SenaryWeaponSetup = ParseWeaponSetup(modsec4);
                                }
                            }
                            // Keyed by the Model built from the hashed model name. A second entry
                            // for the same model is logged and dropped.
                            if(!Storage.AIDictionary.TryAdd(new Model(data.VehicleHash), data))
                            {
                                Log.Write(true, Log.Level.ERROR, ResponseAi, $"An AIData with Tag {data.VehicleHash} was already added in the list!");
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, ResponseAi, e);
                        }
                    }
                    Log.Write(false, Log.Level.INFO, ResponseAi, $"AI Data loaded, {Storage.AIDictionary.Count} Vehicles available to control.");
                    AiDataLoading = false;
                }
                catch(Exception e)
                {
                    AiDataLoading = false;
                    Log.Write(true, Log.Level.ERROR, ResponseAi, e);
                    continue;
                }
                // Like the other loaders, the first file that loads ends the method.
                return;
            }
            Log.Write(true, Log.Level.ERROR, ResponseAi, "ERROR! ResponseAI xml does not exist or failed to load!");

            // Builds one weapon setup. Weapon, WeaponIndex, Rate, Accuracy, WeaponOwner and
            // FiringPattern must exist, and the integers must parse, or the whole AI entry is
            // dropped. The weapon name is hashed and cast through uint to VehicleWeaponHash.
            static WeaponAIInfo ParseWeaponSetup(XElement element)
            {
                var temp = new WeaponAIInfo
                {
                    Weapon = (VehicleWeaponHash)(uint)element.Element("Weapon").Value.ToHash(),
                    WeaponIndex = int.Parse(element.Element("WeaponIndex").Value),
                    ShootRate = int.Parse(element.Element("Rate").Value),
                    Accuracy = int.Parse(element.Element("Accuracy").Value)
                };
                // A case-sensitive parse, as with the AI type. An unknown owner falls back to
                // PrimaryGunner.
                if(!Enum.TryParse(element.Element("WeaponOwner").Value, out temp.WeaponOwner))
                {
                    temp.WeaponOwner = WeaponOwnership.PrimaryGunner;
                }
                // When SeeingRange exists, float.Parse throws on bad text. AirMultiplier defaults
                // to 1 when it is missing or invalid.
                XElement SeeingRangeElement = element.Element("SeeingRange");
                if(SeeingRangeElement != null)
                {
                    temp.SeeingRange = float.Parse(SeeingRangeElement.Value);
                    if(!float.TryParse(SeeingRangeElement.Attribute("AirMultiplier")?.Value, out temp.AirMultiplier))
                    {
                        temp.AirMultiplier = 1f;
                    }
                }
                XElement RestrictionsElement = element.Element("Restrictions");
                // Each restriction is optional inside a non-empty Restrictions element. The flags
                // default to false and the wanted-level limit to 0.
                if(RestrictionsElement != null && !RestrictionsElement.IsEmpty)
                {
                    if(!bool.TryParse(RestrictionsElement.Element("DisallowShootOnFootTarget")?.Value, out bool DisallowShootOnFootTarget))
                    {
                        DisallowShootOnFootTarget = false;
                    }
                    if(!bool.TryParse(RestrictionsElement.Element("DisallowShootOnVehicleTarget")?.Value, out bool DisallowShootOnVehicleTarget))
                    {
                        DisallowShootOnVehicleTarget = false;
                    }
                    if(!int.TryParse(RestrictionsElement.Element("DisallowShootAtThisWantedLevelAndLower")?.Value, out int DisallowShootAtThisWantedLevelAndLower))
                    {
                        DisallowShootAtThisWantedLevelAndLower = 0;
                    }
                    if(!bool.TryParse(RestrictionsElement.Element("EnhancedFriendlyFireAvoidance")?.Value, out bool EnhancedFriendlyFireAvoidance))
                    {
                        EnhancedFriendlyFireAvoidance = false;
                    }
                    temp.DisallowShootAtThisWantedLevelAndLower = DisallowShootAtThisWantedLevelAndLower;
                    temp.DisallowShootOnFootTarget = DisallowShootOnFootTarget;
                    temp.DisallowShootOnVehicleTarget = DisallowShootOnVehicleTarget;
                    temp.EnhancedFriendlyFireAvoidance = EnhancedFriendlyFireAvoidance;
                }
                temp.FiringPattern = (FiringPattern)element.Element("FiringPattern").Value.ToHash();
                return temp;
            }
        }

        /// <summary>
        /// Reads VehicleGroups/Group entries into Storage.VGroupDictionary. Each group is a
        /// weighted list of (VehicleInfo, spawn limits) pairs, resolved against
        /// Storage.VehicleInfoDictionary, so GetVehicleData must run first.
        /// </summary>
        public static void GetVehGroups()
        {
            string filemask = "VehicleGroups*.xml";
            Log.Write(false, Log.Level.INFO, VehicleGroups, "Getting Vehicle Groups XML...");
            foreach(string filePath in Directory.GetFiles(CfgDir, filemask, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Log.Write(false, Log.Level.INFO, VehicleGroups, $"{filePath} found! Loading Vehicle Group Data...");
                    var doc = XDocument.Load(filePath);
                    Storage.VGroupDictionary = new Dictionary<string, Objects.VehicleGroups>(doc.Element("SixStarResponse").Elements(VehicleGroups).Elements("Group").Count(), StringComparer.InvariantCultureIgnoreCase);
                    foreach(var vehGroup in doc.Element("SixStarResponse").Elements(VehicleGroups).Elements("Group"))
                    {
                        try
                        {
                            var gtag = vehGroup.Element("Tag").Value.ToLowerInvariant();
                            var temp = new Objects.VehicleGroups(gtag);
                            foreach(var vehModel in vehGroup.Element("VehicleModels").Elements("Model"))
                            {
                                // Multi is required and uses int.Parse. A missing or non-numeric
                                // Multi drops the whole group.
                                var multi = int.Parse(vehModel.Attribute("Multi").Value);
                                var limits = new VehicleSpawnLimits();
                                string limit = vehModel.Attribute("Limit")?.Value;
                                if(!string.IsNullOrEmpty(limit))
                                {
                                    limits.Limit = int.Parse(limit);
                                }
                                // A GlobalGroupLimitType registers one shared
                                // GlobalVehicleSpawnLimits per lower-cased type name. The first
                                // registration wins, and later models naming the same type reuse
                                // it. Registration happens before the vehicle lookup, so it also
                                // happens when the vehicle tag is unknown.
                                string settinglimittype = vehModel.Attribute("GlobalGroupLimitType")?.Value;
                                if(!string.IsNullOrEmpty(settinglimittype))
                                {
                                    limits.GlobalGroupLimitType = settinglimittype.ToLowerInvariant();
                                    var globalinstance = new GlobalVehicleSpawnLimits();
                                    if(!Storage.GlobalLimiter.ContainsKey(settinglimittype.ToLowerInvariant()))
                                    {
                                        Storage.GlobalLimiter.Add(settinglimittype.ToLowerInvariant(), globalinstance);
                                    }
                                }
                                // Unknown vehicle tags are logged and skipped. The rest of the
                                // group still loads.
                                if(!Storage.VehicleInfoDictionary.TryGetValue(vehModel.Value, out var vinfo))
                                {
                                    Log.Write(true, Log.Level.ERROR, VehicleGroups, $"{gtag}: {$"VehicleInfo with Tag {vehModel.Value} doesn't exist inside ResponseVehicles.xml!"}");
                                    continue;
                                }
                                var set = Tuple.Create(vinfo, limits);
                                temp.Vehicles.Add(set, multi);
                            }
                            temp.Vehicles.TrimExcess();
                            if(!Storage.VGroupDictionary.TryAdd(gtag, temp))
                            {
                                Log.Write(true, Log.Level.ERROR, VehicleGroups, $"A VehicleGroup with Tag {gtag} was already added in the list!");
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, VehicleGroups, e);
                        }
                    }
                    Log.Write(false, Log.Level.INFO, VehicleGroups, $"Vgroup Data loaded, {Storage.VGroupDictionary.Count} Vgroups available to spawn.");
                }
                catch(Exception e)
                {
                    Log.Write(true, Log.Level.ERROR, VehicleGroups, $"ERROR: {e}");
                    continue;
                }
                return;
            }
            Log.Write(true, Log.Level.ERROR, VehicleGroups, "ERROR! VehicleGroups xml does not exist or failed to load, loading hardcoded vehicles and AI Data!");

        }

        /// <summary>
        /// Reads HeavyVehicleClasses/Class entries into Storage.HeavyClassDictionary, which maps a
        /// case-insensitive class Name to the set of hashed model names. Classes that share a Name
        /// merge into one set, and repeated models collapse because the value is a HashSet.
        /// </summary>
        public static void GetHeavies()
        {
            string fileMask = "VehicleClass*.xml";
            Log.Write(false, Log.Level.INFO, Heavies, "Loading Vehicle Classes");
            foreach(string filePath in Directory.GetFiles(CfgDir, fileMask, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var doc = XDocument.Load(filePath);
                    Storage.HeavyClassDictionary = new Dictionary<string, HashSet<int>>(doc.Element("SixStarResponse").Elements("HeavyVehicleClasses").Elements("Class").Count(), StringComparer.InvariantCultureIgnoreCase);
                    foreach(var cclass in doc.Element("SixStarResponse").Elements("HeavyVehicleClasses").Elements("Class"))
                    {
                        try
                        {
                            var cclassn = cclass.Attribute("Name").Value;
                            foreach(var model in cclass.Elements("Model"))
                            {
                                if(Storage.HeavyClassDictionary.ContainsKey(cclassn))
                                {
                                    Storage.HeavyClassDictionary[cclassn].Add(model.Value.ToHash());
                                }
                                else
                                {
                                    Storage.HeavyClassDictionary.Add(cclassn, new HashSet<int> { model.Value.ToHash() });
                                }
                            }
                            // A class with no Model children never gets an entry, so this check
                            // skips TrimExcess for it.
                            if(Storage.HeavyClassDictionary.ContainsKey(cclassn))
                            {
                                Storage.HeavyClassDictionary[cclassn].TrimExcess();
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, Heavies, $"ERROR: {e.Message}");
                        }
                    }
                    Log.Write(false, Log.Level.INFO, Heavies, $"Class Data loaded, {Storage.HeavyClassDictionary.Count} Classes available.");
                }
                catch(Exception e)
                {
                    Log.Write(true, Log.Level.ERROR, Heavies, $"ERROR: {e.Message}");
                    continue;
                }
                return;
            }
            Log.Write(true, Log.Level.ERROR, Heavies, "ERROR! VehicleClass xml does not exist or failed to load!");
        }

        /// <summary>
        /// Reads SpawnInfos/SpawnInfo entries into Storage.ResponseSpawnInfoDictionary. All eight
        /// range elements must exist. Text that is not an integer falls back to the default next to
        /// it, and no check ensures a minimum is at most its maximum.
        /// </summary>
        public static void GetResponseSpawnInfo()
        {
            string filemask = "ResponseSpawnInfo*.xml";
            Log.Write(false, Log.Level.INFO, ResponseSpawnInfo, "Loading ResponseSpawnInfo...");
            foreach(string filePath in Directory.GetFiles(CfgDir, filemask, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Log.Write(false, Log.Level.DEBUG, ResponseSpawnInfo, $"{filePath} found! Loading ResponseSpawnInfo Data...");
                    var doc = XDocument.Load(filePath);
                    Storage.ResponseSpawnInfoDictionary = new Dictionary<string, ResponseSpawnInfo>(doc.Element("SixStarResponse").Elements("SpawnInfos").Elements("SpawnInfo").Count(), StringComparer.InvariantCultureIgnoreCase);
                    foreach(var spawninfo in doc.Element("SixStarResponse").Elements("SpawnInfos").Elements("SpawnInfo"))
                    {
                        try
                        {
                            var tag = spawninfo.Element("Tag").Value.ToLowerInvariant();
                            // Defaults are queue 20-20, spawn 15-30, respawn 15-30 and distance
                            // 150-250. For example, an empty MinDistance gives 150 while a parsed
                            // MaxDistance of 400 is kept.
                            if(!int.TryParse(spawninfo.Element("MinQueue").Value, out var MinQ))
                            {
                                MinQ = 20;
                            }
                            if(!int.TryParse(spawninfo.Element("MaxQueue").Value, out var MaxQ))
                            {
                                MaxQ = 20;
                            }
                            if(!int.TryParse(spawninfo.Element("MinSpawn").Value, out var MinS))
                            {
                                MinS = 15;
                            }
                            if(!int.TryParse(spawninfo.Element("MaxSpawn").Value, out var MaxS))
                            {
                                MaxS = 30;
                            }
                            if(!int.TryParse(spawninfo.Element("MinRespawn").Value, out var MinR))
                            {
                                MinR = 15;
                            }
                            if(!int.TryParse(spawninfo.Element("MaxRespawn").Value, out var MaxR))
                            {
                                MaxR = 30;
                            }
                            if(!int.TryParse(spawninfo.Element("MinDistance").Value, out var MinD))
                            {
                                MinD = 150;
                            }
                            if(!int.TryParse(spawninfo.Element("MaxDistance").Value, out var MaxD))
                            {
                                MaxD = 250;
                            }
                            var rinfo = new ResponseSpawnInfo(tag, MinQ, MaxQ, MinS, MaxS, MinR, MaxR, MinD, MaxD);
                            if(!Storage.ResponseSpawnInfoDictionary.TryAdd(tag, rinfo))
                            {
                                Log.Write(true, Log.Level.ERROR, ResponseSpawnInfo, $"A SpawnInfo with Tag {tag} was already added in the list!");
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, ResponseSpawnInfo, $"ERROR: {e}");
                        }
                    }
                    Log.Write(Log.Level.INFO, ResponseSpawnInfo, $"ResponseSpawnInfo Data loaded, {Storage.ResponseSpawnInfoDictionary.Count} ResponseSpawnInfos available to use.");
                }
                catch(Exception e)
                {
                    Log.Write(true, Log.Level.ERROR, ResponseSpawnInfo, $"ERROR: {e}");
                    continue;
                }
                return;
            }
            Log.Write(true, Log.Level.ERROR, ResponseSpawnInfo, "ERROR! ResponseSpawnInfo xml does not exist or failed to load");
        }

        /// <summary>
        /// Loads all location files (which are only RawLocationConfigs in a coat of paint) and converts them to LocationConfigs.
        /// </summary>
        public static void GetLocations()
        {
            // Unlike most loaders, this one merges the Location entries of every matching file
            // into one raw map before compiling. A failure in one file does not stop the others.
            string filemask = "ResponseLocations*.xml";
            Log.Write(false, Log.Level.INFO, ResponseLocations, "Loading Locations...");
            string[] filepaths;
            // Only the directory search sits in this try. If it throws, no location table is built
            // at all and the method returns early.
            try
            {
                filepaths = Directory.GetFiles(CfgDir, filemask, SearchOption.TopDirectoryOnly);
            }
            catch(Exception e)
            {
                Log.Write(true, Log.Level.ERROR, ResponseLocations, $"ERROR: {e}");
                return;
            }
            var rawconfigs = new Dictionary<string, RawLocationConfig>();
            foreach(var filepath in filepaths)
            {
                try
                {
                    var elements = XDocument.Load(filepath).Element("SixStarResponse").Elements(ResponseLocations).Elements("Location");
                    foreach(var element in elements)
                    {
                        try
                        {
                            // this just reads a single configuration from the given element.
                            // stored in a dictionary, with the key being the name.
                            // the compile method is called later.
                            var newconfig = ReadLocationConfig(element);
                            // Names are compared after lower-casing, so a repeated name in any
                            // file keeps the first one read.
                            if(!rawconfigs.TryAdd(newconfig.Name.ToLowerInvariant(), newconfig))
                            {
                                Log.Write(true, Log.Level.ERROR, ResponseLocations, $"A ResponseLocation with Name {newconfig.Name} is already present in the list!");
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, ResponseLocations, $"ERROR: {e}");
                        }
                    }
                }
                catch(Exception e)
                {
                    Log.Write(true, Log.Level.ERROR, ResponseLocations, $"ERROR: {e}");
                }
            }
            // all raw locations loaded to this point.
            // this step just ensures that all locations are compiled correctly
            // such as ensuring parents are taken into account, and finished locations stored.
            Storage.LocationConfigDictionary = new Dictionary<string, LocationConfig>();
            foreach(var rawconfig in rawconfigs)
            {
                try
                {
                    // Compile receives the whole raw map of all files so that it can follow
                    // Parent names. Keys are already lower case, as ReadLocationConfig lowers
                    // Name.
                    var computedconfig = rawconfig.Value.Compile(rawconfigs);
                    Storage.LocationConfigDictionary[rawconfig.Key] = computedconfig;
                }
                catch(Exception e)
                {
                    Log.Write(true, Log.Level.ERROR, ResponseLocations, $"ERROR: {e}");
                }
            }
            Log.Write(Log.Level.INFO, ResponseLocations, $"Location Data loaded, {Storage.LocationConfigDictionary.Count} Locations available to spawn.");
        }

        /// <summary>
        /// Reads Props/Prop entries into Storage.ResponsePropsDictonary, keyed by lower-cased Tag.
        /// Roadblock barrier sets and prop blocks later resolve against this table, so this must
        /// run before GetRoadblockData.
        /// </summary>
        public static void GetPropData()
        {
            string filemask = "ResponseProps*.xml";
            Log.Write(false, Log.Level.INFO, ResponseProps, "Getting Response Props XML...");
            foreach(string filePath in Directory.GetFiles(CfgDir, filemask, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Log.Write(false, Log.Level.INFO, ResponseProps, $"{filePath} found! Loading Prop Data...");
                    var doc = XDocument.Load(filePath);
                    Storage.ResponsePropsDictonary = new Dictionary<string, ResponseProps>(doc.Element("SixStarResponse").Elements("Props").Elements("Prop").Count(), StringComparer.InvariantCultureIgnoreCase);
                    foreach(var vehModel in doc.Element("SixStarResponse").Elements("Props").Elements("Prop"))
                    {
                        try
                        {
                            var tag = vehModel.Element("Tag").Value.ToLowerInvariant();
                            // PropModel, Separation, Measure and Heading are required, and
                            // float.Parse uses the current culture for Separation.
                            var data = new ResponseProps(tag)
                            {
                                Model = vehModel.Element("PropModel").Value,
                                Separation = float.Parse(vehModel.Element("Separation").Value),
                            };
                            // Only "length", in any case, selects Length. Every other value
                            // selects Width.
                            switch(vehModel.Element("Measure").Value.ToLowerInvariant())
                            {
                                case "length":
                                    data.Measure = ModelMeasure.Length;
                                    break;
                                default:
                                    data.Measure = ModelMeasure.Width;
                                    break;
                            }
                            // Three names are recognized. Any other text falls back to XForward.
                            switch(vehModel.Element("Heading").Value.ToLowerInvariant())
                            {
                                case "xside":
                                    data.Heading = ModelHeading.XSide;
                                    break;
                                case "yside":
                                    data.Heading = ModelHeading.YSide;
                                    break;
                                case "yforward":
                                    data.Heading = ModelHeading.YForward;
                                    break;
                                default:
                                    data.Heading = ModelHeading.XForward;
                                    break;
                            }
                            // IsDynamic defaults to true and IsSpike to false when the element is
                            // missing or not a boolean.
                            if(!bool.TryParse(vehModel.Element("IsDynamic")?.Value, out bool isDynamic))
                            {
                                isDynamic = true;
                            }
                            data.IsDynamic = isDynamic;
                            if(!bool.TryParse(vehModel.Element("IsSpike")?.Value, out bool isSpike))
                            {
                                isSpike = false;
                            }
                            data.IsSpike = isSpike;

                            if(!Storage.ResponsePropsDictonary.TryAdd(tag, data))
                            {
                                Log.Write(true, Log.Level.ERROR, ResponseProps, $"A PropInfo with Tag {tag} was already added in the list!");
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, ResponseProps, e);
                        }
                    }
                    Log.Write(false, Log.Level.INFO, ResponseProps, $"Response Props loaded, {Storage.ResponsePropsDictonary.Count} Props available to spawn.");
                }
                catch(Exception e)
                {
                    Log.Write(true, Log.Level.ERROR, ResponseProps, $"ERROR: {e}");
                    continue;
                }
                return;
            }
            Log.Write(true, Log.Level.ERROR, ResponseProps, "ERROR! ResponseProps xml does not exist or failed to load!");
        }

        /// <summary>
        /// Reads, in order, BarrierTypeSet entries, the VMSInfo taunt lists and Roadblock entries
        /// from the first ResponseRoadblocks*.xml file that loads. It resolves props, vehicles and
        /// peds from the earlier loaders, and its barrier and roadblock tables are used afterwards
        /// by GetDispatchGroups.
        /// </summary>
        public static void GetRoadblockData()
        {
            string filemask = "ResponseRoadblocks*.xml";
            Log.Write(false, Log.Level.INFO, ResponseRoadblocks, "Getting Response Roadblocks XML...");
            foreach(string filePath in Directory.GetFiles(CfgDir, filemask, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Log.Write(false, Log.Level.INFO, ResponseRoadblocks, $"{filePath} found! Loading Roadblock Data...");
                    var doc = XDocument.Load(filePath);
                    Storage.ResponseBarrierTypeSetsDictonary = new Dictionary<string, ResponseBarrierTypeSets>(doc.Element("SixStarResponse").Elements("BarrierTypeSet").Count(), StringComparer.InvariantCultureIgnoreCase);
                    foreach(var barrierTypeSet in doc.Element("SixStarResponse").Elements("BarrierTypeSet"))
                    {
                        try
                        {
                            var tag = barrierTypeSet.Element("Tag").Value.ToLowerInvariant();
                            var temp = new ResponseBarrierTypeSets(tag);
                            // Each Model needs a numeric Multi attribute, or the set is dropped.
                            // Unknown prop tags are logged and skipped.
                            foreach(var vehModel in barrierTypeSet.Element("Models").Elements("Model"))
                            {
                                var multi = int.Parse(vehModel.Attribute("Multi").Value);
                                if(!Storage.ResponsePropsDictonary.TryGetValue(vehModel.Value, out var vinfo))
                                {
                                    Log.Write(true, Log.Level.ERROR, ResponseRoadblocks, $"{tag}: {$"PropInfo with Tag {vehModel.Value} doesn't exist inside ResponseProps.xml!"}");
                                    continue;
                                }
                                temp.Models.Add(vinfo, multi);
                            }
                            temp.Models.TrimExcess();
                            if(!Storage.ResponseBarrierTypeSetsDictonary.TryAdd(tag, temp))
                            {
                                Log.Write(true, Log.Level.ERROR, ResponseRoadblocks, $"A BarrierTypeSet with Tag {tag} was already added in the list!");
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, ResponseRoadblocks, e);
                        }
                    }
                    Log.Write(false, Log.Level.INFO, ResponseRoadblocks, $"Response BarrierTypeSets loaded, {Storage.ResponseBarrierTypeSetsDictonary.Count} BarrierTypeSets available to spawn.");
                    // The VMSInfo element must exist, since .Value on a missing element throws and
                    // abandons the whole file. When it has any text, each of the nine taunt child
                    // elements must also be present, and a child with empty text is left unset.
                    var vmsinfo = new VMSInfo();
                    var vmsElement = doc.Element("SixStarResponse").Element("VMSInfo");
                    if(vmsElement.Value != null && vmsElement.Value.Any())
                    {
                        if(!string.IsNullOrEmpty(vmsElement.Element("SurrenderTaunts").Value))
                        {
                            vmsinfo.SurrenderTaunts = ParseTauntList(vmsElement, "SurrenderTaunts");
                        }
                        if(!string.IsNullOrEmpty(vmsElement.Element("Taunts").Value))
                        {
                            vmsinfo.Taunts = ParseTauntList(vmsElement, "Taunts");
                        }
                        if(!string.IsNullOrEmpty(vmsElement.Element("TrevorTaunts").Value))
                        {
                            vmsinfo.TrevorTaunts = ParseTauntList(vmsElement, "TrevorTaunts");
                        }
                        if(!string.IsNullOrEmpty(vmsElement.Element("FranklinTaunts").Value))
                        {
                            vmsinfo.FranklinTaunts = ParseTauntList(vmsElement, "FranklinTaunts");
                        }
                        if(!string.IsNullOrEmpty(vmsElement.Element("MichaelTaunts").Value))
                        {
                            vmsinfo.MichaelTaunts = ParseTauntList(vmsElement, "MichaelTaunts");
                        }
                        if(!string.IsNullOrEmpty(vmsElement.Element("CheaterTaunts").Value))
                        {
                            vmsinfo.CheaterTaunts = ParseTauntList(vmsElement, "CheaterTaunts");
                        }
                        if(!string.IsNullOrEmpty(vmsElement.Element("PublicWarnings").Value))
                        {
                            vmsinfo.PublicWarnings = ParseTauntList(vmsElement, "PublicWarnings");
                        }
                        if(!string.IsNullOrEmpty(vmsElement.Element("MilitaryWarnings").Value))
                        {
                            vmsinfo.MilitaryWarnings = ParseTauntList(vmsElement, "MilitaryWarnings");
                        }
                        if(!string.IsNullOrEmpty(vmsElement.Element("LeaveAreaWarning").Value))
                        {
                            vmsinfo.LeaveAreaWarning = ParseTauntList(vmsElement, "LeaveAreaWarning");
                        }
                    }

                    // Stored even when empty, so after a successful file the VMS settings always
                    // come from that file.
                    Storage.VMSInfoStorage = vmsinfo;
                    Storage.ResponseRoadblocksDictonary = new Dictionary<string, ResponseRoadblocks>(doc.Element("SixStarResponse").Elements("Roadblock").Count(), StringComparer.InvariantCultureIgnoreCase);
                    foreach(var roadblock in doc.Element("SixStarResponse").Elements("Roadblock"))
                    {
                        try
                        {
                            var tag = roadblock.Element("Tag").Value.ToLowerInvariant();
                            var temp = new ResponseRoadblocks(tag);
                            // Chance text that is not a number writes 0 through TryParse. A
                            // missing Chance leaves the ResponseRoadblocks default.
                            if(roadblock.Element("Chance")?.Value != null)
                            {
                                double.TryParse(roadblock.Element("Chance").Value, out temp.Chance);
                            }

                            // A block is parsed only when it exists and its combined descendant
                            // text is non-empty. A block made only of empty elements is treated as
                            // absent.
                            if(roadblock.Element("FrontBlock") is XElement frontblockelement && frontblockelement.Value?.Any() == true)
                            {
                                temp.FrontBlock = ParseSpickblockData(frontblockelement, tag, "FrontBlock");
                            }

                            if(roadblock.Element("FrontBlock2") is XElement frontblockElement2 && frontblockElement2.Value?.Any() == true)
                            {
                                temp.FrontBlock2 = ParseSpickblockData(frontblockElement2, tag, "FrontBlock2");
                            }

                            if(roadblock.Element("BackBlock") is XElement backblockElement && backblockElement.Value?.Any() == true)
                            {
                                temp.BackBlock = ParseSpickblockData(backblockElement, tag, "BackBlock");
                            }

                            if(roadblock.Element("BackBlock2") is XElement backblockElement2 && backblockElement2.Value?.Any() == true)
                            {
                                temp.BackBlock2 = ParseSpickblockData(backblockElement2, tag, "BackBlock2");
                            }
                            if(!Storage.ResponseRoadblocksDictonary.TryAdd(tag, temp))
                            {
                                Log.Write(true, Log.Level.ERROR, ResponseRoadblocks, $"A RoadblockInfo with Tag {tag} was already added in the list!");
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, ResponseRoadblocks, e);
                        }
                    }
                    Log.Write(false, Log.Level.INFO, ResponseRoadblocks, $"Response Roadblocks loaded, {Storage.ResponseRoadblocksDictonary.Count} Roadblocks available to spawn.");
                }
                catch(Exception e)
                {
                    Log.Write(true, Log.Level.ERROR, ResponseRoadblocks, $"ERROR: {e}");
                    continue;
                }
                return;
            }
            Log.Write(true, Log.Level.ERROR, ResponseRoadblocks, "ERROR! ResponseRoadblocks xml does not exist or failed to load!");

            // Parses one roadblock block. Chance defaults to 1.0 and BlockSpacing to 0. The four
            // flags use bool.Parse, so text other than true/false throws and drops the roadblock.
            // Type is required, and an unknown Type leaves block.Type at its default with no
            // models.
            static SpiceBlock ParseSpickblockData(XElement blockGroup, string tag, string blocktype)
            {
                SpiceBlock block = new SpiceBlock();
                if(!double.TryParse(blockGroup.Element("Chance")?.Value, out block.Chance))
                {
                    block.Chance = 1.0;
                }
                if(!float.TryParse(blockGroup.Element("BlockSpacing")?.Value, out block.BlockSpacing))
                {
                    block.BlockSpacing = 0;
                }
                block.RandomModelOnly = bool.Parse(blockGroup.Element("RandomModelOnly")?.Value ?? "False");
                block.BothSidesOnly = bool.Parse(blockGroup.Element("BothSidesOnly")?.Value ?? "False");
                block.RightSideOnly = bool.Parse(blockGroup.Element("RightSideOnly")?.Value ?? "False");
                block.NightOnly = bool.Parse(blockGroup.Element("NightOnly")?.Value ?? "False");
                switch(blockGroup.Element("Type").Value.ToLowerInvariant())
                {
                    case "prop":
                        block.Type = SpiceType.Prop;
                        break;
                    case "vehicle":
                        block.Type = SpiceType.Vehicle;
                        break;
                    case "ped":
                        block.Type = SpiceType.Ped;
                        break;
                    case "newscrew":
                        block.Type = SpiceType.NewsCrew;
                        break;
                    default:
                        break;
                }
                switch(block.Type)
                {
                    // TypeModels is required. Every Model needs a numeric Multi, and unknown prop
                    // tags are logged and skipped.
                    case SpiceType.Prop:
                        block.PropModels = new WeightedList<ResponseProps>();
                        var fbPropComponents = blockGroup.Element("TypeModels");
                        foreach(var prop in fbPropComponents.Elements("Model"))
                        {
                            var multi = int.Parse(prop.Attribute("Multi").Value);
                            if(!Storage.ResponsePropsDictonary.TryGetValue(prop.Value, out var pinfo))
                            {
                                Log.Write(true, Log.Level.ERROR, ResponseRoadblocks, $"{tag} {blocktype}: {$"PropInfo with Tag {prop.Value} doesn't exist inside ResponseProps.xml!"}");
                                continue;
                            }
                            block.PropModels.Add(pinfo, multi);
                        }
                        block.PropModels.TrimExcess();
                        break;
                    // VehicleSeparation, VehicleMeasure and VehicleHeading are required elements.
                    // Separation defaults to 0, and Measure and Heading fall back as in
                    // GetPropData.
                    case SpiceType.Vehicle:
                        if(!float.TryParse(blockGroup.Element("VehicleSeparation").Value, out float outputValue))
                        {
                            outputValue = 0.0f;
                        }
                        block.VehicleSeparation = outputValue;
                        switch(blockGroup.Element("VehicleMeasure").Value.ToLowerInvariant())
                        {
                            case "length":
                                block.VehicleMeasure = ModelMeasure.Length;
                                break;
                            default:
                                block.VehicleMeasure = ModelMeasure.Width;
                                break;
                        }
                        switch(blockGroup.Element("VehicleHeading").Value.ToLowerInvariant())
                        {
                            case "xside":
                                block.VehicleHeading = ModelHeading.XSide;
                                break;
                            case "yside":
                                block.VehicleHeading = ModelHeading.YSide;
                                break;
                            case "yforward":
                                block.VehicleHeading = ModelHeading.YForward;
                                break;
                            default:
                                block.VehicleHeading = ModelHeading.XForward;
                                break;
                        }
                        // Gun seats are filled unless VehicleFillGunSeats exists and reads false.
                        if(blockGroup.Element("VehicleFillGunSeats") == null || !bool.TryParse(blockGroup.Element("VehicleFillGunSeats").Value, out bool outputValue2))
                        {
                            outputValue2 = true;
                        }
                        block.VehicleFillGunSeats = outputValue2;
                        // An empty TypeModels means the roadblock uses its group's vehicles
                        // instead of its own list.
                        if(!blockGroup.Element("TypeModels").HasElements)
                        {
                            block.UseRoadblockGroupVehicles = true;
                        }
                        else
                        {
                            block.VehicleModels = new WeightedList<VehicleInfo>();
                            var vehmodels = blockGroup.Element("TypeModels");
                            foreach(var veh in vehmodels.Elements("Model"))
                            {
                                var multi = int.Parse(veh.Attribute("Multi").Value);
                                if(!Storage.VehicleInfoDictionary.TryGetValue(veh.Value, out var vinfo))
                                {
                                    Log.Write(true, Log.Level.ERROR, ResponseRoadblocks, $"{tag} {blocktype}: {$"VehicleInfo with Tag {veh.Value} doesn't exist inside ResponseVehicles.xml!"}");
                                    continue;
                                }
                                block.VehicleModels.Add(vinfo, multi);
                            }
                            block.VehicleModels.TrimExcess();
                        }
                        break;
                    // Same rules as the vehicle block, with an empty TypeModels meaning the
                    // group's peds are used.
                    case SpiceType.Ped:
                        if(!float.TryParse(blockGroup.Element("PedSeparation").Value, out float outputValue3))
                        {
                            outputValue3 = 0.0f;
                        }
                        block.PedSeparation = outputValue3;
                        switch(blockGroup.Element("PedMeasure").Value.ToLowerInvariant())
                        {
                            case "length":
                                block.PedMeasure = ModelMeasure.Length;
                                break;
                            default:
                                block.PedMeasure = ModelMeasure.Width;
                                break;
                        }
                        switch(blockGroup.Element("PedHeading").Value.ToLowerInvariant())
                        {
                            case "xside":
                                block.PedHeading = ModelHeading.XSide;
                                break;
                            case "yside":
                                block.PedHeading = ModelHeading.YSide;
                                break;
                            case "yforward":
                                block.PedHeading = ModelHeading.YForward;
                                break;
                            default:
                                block.PedHeading = ModelHeading.XForward;
                                break;
                        }
                        if(!blockGroup.Element("TypeModels").HasElements)
                        {
                            block.UseRoadblockGroupPeds = true;
                        }
                        else
                        {
                            block.PedModels = new WeightedList<PedSpawnInfo>();
                            var fbPedModels = blockGroup.Element("TypeModels");
                            foreach(var ped in fbPedModels.Elements("Model"))
                            {
                                var multi = int.Parse(ped.Attribute("Multi").Value);
                                if(!Storage.PedSpawnInfoDictionary.TryGetValue(ped.Value, out var pinfo))
                                {
                                    Log.Write(true, Log.Level.ERROR, ResponseRoadblocks, $"{tag} {blocktype}: {$"PedInfo with Tag {ped.Value} doesn't exist inside ResponsePeds.xml!"}");
                                    continue;
                                }
                                block.PedModels.Add(pinfo, multi);
                            }
                            block.PedModels.TrimExcess();
                        }
                        break;
                    // With an empty TypeModels, a fixed crew is used: one reporter, one cameraman
                    // and one van, each with weight 1, plus default camera and microphone props.
                    case SpiceType.NewsCrew:
                        if(!blockGroup.Element("TypeModels").HasElements)
                        {
                            var rumpo = new VehicleInfo("rumpo")
                            {
                                VehicleString = "rumpo"
                            };
                            var csbreporter = new PedSpawnInfo("csb_reporter")
                            {
                                ModelName = "csb_reporter",
                            };
                            var sm_grip = new PedSpawnInfo("s_m_y_grip_01")
                            {
                                ModelName = "s_m_y_grip_01",
                            };
                            block.NewsCrew.ReporterModels = new WeightedList<PedSpawnInfo>();
                            block.NewsCrew.CameramanModels = new WeightedList<PedSpawnInfo>();
                            block.NewsCrew.VehicleModels = new WeightedList<VehicleInfo>();
                            block.NewsCrew.ReporterModels.Add(csbreporter, 1);
                            block.NewsCrew.CameramanModels.Add(sm_grip, 1);
                            block.NewsCrew.VehicleModels.Add(rumpo, 1);
                            block.NewsCrew.Camera = "prop_v_cam_01";
                            block.NewsCrew.Microphone = "p_ing_microphonel_01";
                        }
                        else
                        {
                            // A non-empty TypeModels must contain Camera and Microphone. Each
                            // Model needs Type and numeric Multi attributes. Type is matched
                            // lower-cased against reporter, cameraman and vehicle, and other types
                            // are ignored.
                            block.NewsCrew.Camera = blockGroup.Element("TypeModels").Element("Camera").Value;
                            block.NewsCrew.Microphone = blockGroup.Element("TypeModels").Element("Microphone").Value;
                            foreach(var toplevel in blockGroup.Element("TypeModels").Elements("Model"))
                            {
                                var multi = int.Parse(toplevel.Attribute("Multi").Value);
                                var type = toplevel.Attribute("Type").Value.ToLowerInvariant();
                                if(type == "reporter")
                                {
                                    // The reporter list is created on the first reporter Model,
                                    // and later reporter entries are added to it.
                                    block.NewsCrew.ReporterModels ??= new WeightedList<PedSpawnInfo>();
                                    // A known ped tag is added with its Multi. An unknown tag
                                    // becomes a raw model with weight 1, so Multi is not used for
                                    // it.
                                    if(!Storage.PedSpawnInfoDictionary.TryGetValue(toplevel.Value, out var pinfo))
                                    {
                                        var temppinfo = new PedSpawnInfo(toplevel.Value)
                                        {
                                            ModelName = toplevel.Value,
                                            Model = toplevel.Value,
                                        };
                                        block.NewsCrew.ReporterModels.Add(temppinfo, 1);
                                    }
                                    else
                                    {
                                        block.NewsCrew.ReporterModels.Add(pinfo, multi);
                                    }
                                }
                                if(type == "cameraman")
                                {
                                    // The cameraman list follows the same rule as reporters:
                                    // entries accumulate, and an unknown tag becomes a raw model
                                    // with weight 1.
                                    block.NewsCrew.CameramanModels ??= new WeightedList<PedSpawnInfo>();
                                    if(!Storage.PedSpawnInfoDictionary.TryGetValue(toplevel.Value, out var pinfo))
                                    {
                                        var temppinfo = new PedSpawnInfo(toplevel.Value)
                                        {
                                            ModelName = toplevel.Value,
                                            Model = toplevel.Value,
                                        };
                                        block.NewsCrew.CameramanModels.Add(temppinfo, 1);
                                    }
                                    else
                                    {
                                        block.NewsCrew.CameramanModels.Add(pinfo, multi);
                                    }
                                }
                                if(type == "vehicle")
                                {
                                    // The vehicle list follows the same rule: entries accumulate,
                                    // and an unknown tag becomes a bare VehicleInfo named after the
                                    // model.
                                    block.NewsCrew.VehicleModels ??= new WeightedList<VehicleInfo>();
                                    if(!Storage.VehicleInfoDictionary.TryGetValue(toplevel.Value, out var vinfo))
                                    {
                                        var tempvinfo = new VehicleInfo(toplevel.Value)
                                        {
                                            VehicleString = toplevel.Value,
                                            Vehicle = toplevel.Value
                                        };
                                        block.NewsCrew.VehicleModels.Add(tempvinfo, 1);
                                    }
                                    else
                                    {
                                        block.NewsCrew.VehicleModels.Add(vinfo, multi);
                                    }
                                }
                            }
                            block.NewsCrew.ReporterModels.TrimExcess();
                            block.NewsCrew.CameramanModels.TrimExcess();
                            block.NewsCrew.VehicleModels.TrimExcess();
                        }
                        break;
                    default:
                        break;
                }
                return block;
            }

            // Turns the comma-separated text of xel's key child into a list of integers.
            // Non-integer pieces are skipped, so "3, x,5" gives [3, 5]. SpecificAgency stays
            // "None" unless the attribute exists and is non-empty.
            static VMSInfo.TauntList ParseTauntList(XElement xel, string key)
            {
                var result = new VMSInfo.TauntList
                {
                    SpecificAgency = "None",
                    List = new List<int>()
                };
                string specificAgency = xel.Element(key)?.Attribute("SpecificAgency")?.Value;
                if(!string.IsNullOrEmpty(specificAgency))
                {
                    result.SpecificAgency = specificAgency;
                }
                foreach(string tauntListElem in xel.Element(key).Value.Split(','))
                {
                    if(int.TryParse(tauntListElem, out int elemval))
                    {
                        result.List.Add(elemval);
                    }
                }
                result.List.TrimExcess();
                return result;
            }
        }

        /// <summary>
        /// Reads DispatchVehicleSets/DispatchVehicleSet entries into
        /// Storage.DispatchGroupDictionary. Each group gathers barrier sets, roadblocks, a pilot,
        /// peds and vehicles, all resolved against tables from the earlier loaders, and Multi is
        /// applied by repeating entries rather than by weights.
        /// </summary>
        public static void GetDispatchGroups()
        {
            string filemask = "ResponseDispatchGroups*.xml";
            Log.Write(false, Log.Level.INFO, ResponseDispatchGroups, "Getting Dispatch Groups XML...");
            foreach(string filePath in Directory.GetFiles(CfgDir, filemask, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Log.Write(false, Log.Level.INFO, ResponseDispatchGroups, $"{filePath} found! Loading Dispatch Group Data...");
                    var doc = XDocument.Load(filePath);
                    Storage.DispatchGroupDictionary = new Dictionary<string, DispatchGroup>(doc.Element("SixStarResponse").Elements(VehicleGroups).Elements("Group").Count(), StringComparer.InvariantCultureIgnoreCase);
                    foreach(var dispatchSet in doc.Element("SixStarResponse").Elements("DispatchVehicleSets").Elements("DispatchVehicleSet"))
                    {
                        try
                        {
                            var gtag = dispatchSet.Element("Tag").Value.ToLowerInvariant();
                            var temp = new DispatchGroup(gtag);
                            // The agency is upper-cased and set only when present and non-empty,
                            // so otherwise the DispatchGroup default stays.
                            string agency = dispatchSet.Element("Agency")?.Value.ToUpperInvariant();
                            if(!string.IsNullOrEmpty(agency))
                            {
                                temp.Agency = agency;
                            }
                            var barrierTypesSetElement = dispatchSet.Element("BarrierTypeSets");
                            if(barrierTypesSetElement != null)
                            {
                                foreach(var barriertypeset in barrierTypesSetElement.Elements("Type"))
                                {
                                    string barrierTag = barriertypeset.Value.ToLowerInvariant();
                                    // "none" adds only a roadcone model name. A known barrier set
                                    // adds the set plus one stinger model name. Unknown tags are
                                    // logged and add nothing.
                                    if(barrierTag == "none")
                                    {
                                        temp.ObjectModels.Add("prop_roadcone01a");
                                    }
                                    else
                                    {
                                        if(!Storage.ResponseBarrierTypeSetsDictonary.TryGetValue(barrierTag, out var barrierset))
                                        {
                                            Log.Write(true, Log.Level.ERROR, ResponseDispatchGroups, $"{gtag}: {$"BarrierTypeSet with Tag {barrierTag} doesn't exist inside ResponseRoadblocks.xml!"}");
                                        }
                                        else
                                        {
                                            temp.BarrierTypeSets.Add(barrierset);
                                            temp.ObjectModels.Add("p_ld_stinger_s");
                                        }
                                    }
                                }
                            }
                            temp.BarrierTypeSets.TrimExcess();

                            var roadblockSetsElement = dispatchSet.Element("RoadblockTags");
                            if(roadblockSetsElement != null)
                            {
                                foreach(var TagElement in roadblockSetsElement.Elements("Tag"))
                                {
                                    // A missing Multi means 1, but text that is not an integer
                                    // throws and drops the whole group.
                                    var multi = int.Parse(TagElement.Attribute("Multi")?.Value ?? "1");
                                    string roadblockTag = TagElement.Value.ToLowerInvariant();
                                    if(!Storage.ResponseRoadblocksDictonary.TryGetValue(roadblockTag, out var roadblockset))
                                    {
                                        Log.Write(true, Log.Level.ERROR, ResponseDispatchGroups, $"{gtag}: {$"Roadblock with Tag {roadblockTag} doesn't exist inside ResponseRoadblocks.xml!"}");
                                    }
                                    else
                                    {
                                        // Weighting is by repetition. Multi 3 adds the same
                                        // roadblock reference three times.
                                        for(int i = 0; i < multi; i++)
                                        {
                                            temp.RoadblockSets.Add(roadblockset);
                                        }
                                    }
                                }
                            }
                            temp.RoadblockSets.TrimExcess();

                            // An unknown or missing pilot tag is ignored without a log, and Pilot
                            // keeps its default.
                            string pilotTag = dispatchSet.Element("Pilot")?.Value?.ToLowerInvariant();
                            if(pilotTag != null && Storage.PedSpawnInfoDictionary.ContainsKey(pilotTag))
                            {
                                temp.Pilot = Storage.PedSpawnInfoDictionary[pilotTag];
                            }

                            var pedsElement = dispatchSet.Element("Peds");
                            if(pedsElement != null)
                            {
                                foreach(var PedElement in pedsElement.Elements("Ped"))
                                {
                                    // Peds repeat by Multi in the same way. The repeats also carry
                                    // into the passenger lists built for each vehicle below, since
                                    // every PedInfos entry is added with weight 1.
                                    var multi = int.Parse(PedElement.Attribute("Multi")?.Value ?? "1");
                                    string pedTag = PedElement.Value.ToLowerInvariant();
                                    if(!Storage.PedSpawnInfoDictionary.TryGetValue(pedTag, out var pedinfo))
                                    {
                                        Log.Write(true, Log.Level.ERROR, ResponseDispatchGroups, $"{gtag}: {$"PedInfo with Tag {pedTag} doesn't exist inside ResponsePeds.xml!"}");
                                    }
                                    else
                                    {
                                        for(int i = 0; i < multi; i++)
                                        {
                                            temp.PedInfos.Add(pedinfo);
                                        }
                                    }
                                }
                            }
                            temp.PedInfos.TrimExcess();

                            // VehicleModels is optional: the ?? supplies an empty list so the loop
                            // simply does not run.
                            foreach(var VehicleElement in dispatchSet.Element("VehicleModels")?.Elements("Vehicle") ?? new List<XElement>())
                            {
                                var multi = int.Parse(VehicleElement.Attribute("Multi")?.Value ?? "1");
                                string vehicleTag = VehicleElement.Value.ToLowerInvariant();
                                // A known vehicle tag reuses a copy of the stored VehicleInfo. The
                                // pilot block below rewrites the copy's seats, passenger count,
                                // despawn distance and PopCycle flag, and gives it a ped model set
                                // of its own, so the stored vehicle stays as it is.
                                if(Storage.VehicleInfoDictionary.TryGetValue(vehicleTag, out var vinfo))
                                {
                                    for(int i = 0; i < multi; i++)
                                    {
                                        // is there a pilot and pedinfos?
                                        if(temp.Pilot != null)
                                        {
                                            // With a pilot, the driver seat gets the pilot alone
                                            // and both rear seats share one passenger list. For
                                            // example, PedInfos [a, a, b] gives rear weights a:2,
                                            // b:1.
                                            var peds = new WeightedList<PedSpawnInfo>();
                                            peds.Add(temp.Pilot.Value, 1);
                                            var passengerslist = new WeightedList<PedSpawnInfo>();
                                            temp.PedInfos.ForEach(pinfo =>
                                            {
                                                passengerslist.Add(pinfo, 1);
                                            });
                                            vinfo.MaxPassengers = 3;
                                            vinfo.DespawnDistance = 500f;
                                            vinfo.ModifyPopCycle = false;
                                            vinfo.Peds = new Dictionary<VehicleSeat, WeightedList<PedSpawnInfo>>()
                                        {
                                            { VehicleSeat.Driver, peds },
                                            { VehicleSeat.LeftRear, passengerslist },
                                            { VehicleSeat.RightRear, passengerslist },
                                        };
                                            // PedModels holds the pilot's and the peds' models.
                                            vinfo.PedModels = new HashSet<Model>();
                                            vinfo.PedModels.Add(temp.Pilot.Value.ModelName);
                                            temp.PedInfos.ForEach(info =>
                                            {
                                                vinfo.PedModels.Add(info.ModelName);
                                            });
                                        }
                                        // Added once per Multi. In the pilot case each pass builds
                                        // new seat lists and a new PedModels set.
                                        temp.VehicleInfos.Add(vinfo);
                                    }
                                }
                                else
                                {
                                    for(int i = 0; i < multi; i++)
                                    {
                                        // is there a pilot and pedinfos?
                                        if(temp.Pilot != null)
                                        {
                                            var peds = new WeightedList<PedSpawnInfo>();
                                            peds.Add(temp.Pilot.Value, 1);
                                            var passengerslist = new WeightedList<PedSpawnInfo>();
                                            temp.PedInfos.ForEach(pinfo =>
                                            {
                                                passengerslist.Add(pinfo, 1);
                                            });
                                            // An unknown tag is used directly as the model name,
                                            // with the same pilot seating, 3 passengers, despawn
                                            // distance 500 and PopCycle editing turned off.
                                            vinfo = new VehicleInfo(vehicleTag)
                                            {
                                                Vehicle = vehicleTag,
                                                VehicleString = vehicleTag,
                                                MaxPassengers = 3,
                                                DespawnDistance = 500f,
                                                ModifyPopCycle = false,
                                                Peds = new Dictionary<VehicleSeat, WeightedList<PedSpawnInfo>>()
                                                {
                                                    { VehicleSeat.Driver, peds },
                                                    { VehicleSeat.LeftRear, passengerslist },
                                                    { VehicleSeat.RightRear, passengerslist },
                                                }
                                            };
                                            // A tag of "polmav", in any case, always gets livery 0
                                            // with no variation and never randomizes, both with
                                            // and without a pilot.
                                            if(vehicleTag.ToLowerInvariant() == "polmav")
                                            {
                                                vinfo.RandomLivery = VehicleInfo.LiveryMode.NeverRandomize;
                                                vinfo.Liveries.Add(new KeyValuePair<int, int>(0, -1));
                                            }
                                            vinfo.PedModels.Add(temp.Pilot.Value.ModelName);
                                            temp.PedInfos.ForEach(info =>
                                            {
                                                vinfo.PedModels.Add(info.ModelName);
                                            });
                                        }
                                        else
                                        {
                                            // Without a pilot, an unknown tag becomes a bare
                                            // VehicleInfo with only its model set, and the rest
                                            // stays at the defaults.
                                            vinfo = new VehicleInfo(vehicleTag)
                                            {
                                                Vehicle = vehicleTag,
                                                VehicleString = vehicleTag,
                                            };
                                            if(vehicleTag.ToLowerInvariant() == "polmav")
                                            {
                                                vinfo.RandomLivery = VehicleInfo.LiveryMode.NeverRandomize;
                                                vinfo.Liveries.Add(new KeyValuePair<int, int>(0, -1));
                                            }
                                        }
                                        temp.VehicleInfos.Add(vinfo);
                                    }
                                }
                            }
                            temp.VehicleInfos.TrimExcess();

                            // A repeated group Tag keeps the first group.
                            if(!Storage.DispatchGroupDictionary.TryAdd(gtag, temp))
                            {
                                Log.Write(true, Log.Level.ERROR, ResponseDispatchGroups, $"A DispatchGroup with Tag {gtag} was already added in the list!");
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, ResponseDispatchGroups, e);
                        }
                    }
                    Log.Write(false, Log.Level.INFO, ResponseDispatchGroups, $"Dispatch Group Data loaded, {Storage.DispatchGroupDictionary.Count} Dispatch groups available to spawn.");
                }
                catch(Exception e)
                {
                    Log.Write(true, Log.Level.ERROR, ResponseDispatchGroups, $"ERROR: {e}");
                    continue;
                }
                return;
            }
            Log.Write(true, Log.Level.ERROR, ResponseDispatchGroups, "ERROR! ResponseDispatchGroups xml does not exist or failed to load");
        }

        /// <summary>
        /// Loads all dispatch location files (which are only RawLocationConfigs in a coat of paint) and converts them to LocationConfigs.
        /// </summary>
        public static void GetDispatchLocations()
        {
            // Same two-phase process as GetLocations, reading ResponseDispatchLocations elements
            // into Storage.DispatchLocationConfigDictionary. Here the directory search is not
            // wrapped in a try.
            string filemask = "ResponseDispatchLocations*.xml";
            Log.Write(false, Log.Level.INFO, ResponseDispatchLocations, "Loading Dispatch Locations...");
            var rawconfigs = new Dictionary<string, RawLocationConfig>();
            foreach(var filepath in Directory.GetFiles(CfgDir, filemask, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var elements = XDocument.Load(filepath).Element("SixStarResponse").Elements(ResponseDispatchLocations).Elements("Location");
                    foreach(var element in elements)
                    {
                        try
                        {
                            // this just reads a single configuration from the given element.
                            // stored in a dictionary, with the key being the name.
                            // the compile method is called later.
                            var newconfig = ReadLocationConfig(element);
                            if(!rawconfigs.TryAdd(newconfig.Name.ToLowerInvariant(), newconfig))
                            {
                                Log.Write(true, Log.Level.ERROR, ResponseDispatchLocations, $"A DispatchLocation with Name {newconfig.Name} is already present in the list!");
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, ResponseDispatchLocations, $"ERROR: {e}");
                        }
                    }
                }
                catch(Exception e)
                {
                    Log.Write(true, Log.Level.ERROR, ResponseDispatchLocations, $"ERROR: {e}");
                }
            }
            // all raw locations loaded to this point.
            // this step just ensures that all locations are compiled correctly
            // such as ensuring parents are taken into account, and finished locations stored.
            Storage.DispatchLocationConfigDictionary = new Dictionary<string, LocationConfig>();
            foreach(var rawconfig in rawconfigs)
            {
                try
                {
                    // Compile is given the full raw map, so a Parent name can refer to any
                    // dispatch location from any file.
                    var computedconfig = rawconfig.Value.Compile(rawconfigs);
                    Storage.DispatchLocationConfigDictionary[rawconfig.Key.ToLowerInvariant()] = computedconfig;
                }
                catch(Exception e)
                {
                    Log.Write(true, Log.Level.ERROR, ResponseDispatchLocations, $"ERROR: {e}");
                }
            }
            Log.Write(Log.Level.INFO, ResponseDispatchLocations, $"Location Data loaded, {Storage.DispatchLocationConfigDictionary.Count} Locations available to spawn.");
        }

        /// <summary>
        /// Reads the first ResponseZones*.xml file that loads. Zone entries map a zone to its
        /// areas, CustomLandZone and CustomSeaZone entries add rectangles, and optional spawn
        /// delays are stored per zone. Optional LocationForNearestCarNodeOverrides areas redirect a
        /// point inside an area to a fixed position.
        /// </summary>
        public static void GetResponseZones()
        {
            string filemask = "ResponseZones*.xml";
            Log.Write(false, Log.Level.INFO, ResponseZones, "Getting Response Zone XML...");
            foreach(string filePath in Directory.GetFiles(CfgDir, filemask, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Log.Write(false, Log.Level.INFO, ResponseZones, $"{filePath} found! Loading ResponseZones Data...");
                    var doc = XDocument.Load(filePath);
                    // Only Storage.ResponseZones is rebuilt. ZoneAssignments, ZoneSpawnDelays and
                    // the special zone lists are only added to here.
                    Storage.ResponseZones = new Dictionary<string, HashSet<string>>(doc.Element("SixStarResponse").Elements(ResponseZones).Elements("Zone").Count(), StringComparer.InvariantCultureIgnoreCase);
                    foreach(var zone in doc.Element("SixStarResponse").Elements(ResponseZones).Elements("Zone"))
                    {
                        try
                        {
                            var hash = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                            string name = zone.Attribute("Name").Value;
                            foreach(var area in zone.Element("Areas").Elements("Area"))
                            {
                                hash.Add(area.Value);
                                // Each area maps to a single zone. If two zones list the same
                                // area, the zone read later owns it.
                                Storage.ZoneAssignments[area.Value.ToLowerInvariant()] = name.ToLowerInvariant();
                            }
                            hash.TrimExcess();
                            Storage.ResponseZones[name.ToLowerInvariant()] = hash;
                            // A delay is stored only when both MinSpawnDelay and MaxSpawnDelay
                            // parse, and the pair is not checked for order.
                            if(int.TryParse(zone.Attribute("MinSpawnDelay")?.Value, out int min))
                            {
                                if(int.TryParse(zone.Attribute("MaxSpawnDelay")?.Value, out int max))
                                {
                                    Storage.ZoneSpawnDelays[name.ToLowerInvariant()] = (min, max);
                                }
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, ResponseZones, $"ERROR: {e}");
                        }
                    }
                    foreach(var zone in doc.Element("SixStarResponse").Elements(ResponseZones).Elements("CustomLandZone"))
                    {
                        try
                        {
                            string name = zone.Attribute("Name").Value;
                            // A zone may have several Bounds, and each adds its own rectangle
                            // under the same name. A Bounds missing any of x1, x2, y1 or y2 is
                            // logged and skipped.
                            foreach(var bounds in zone.Elements("Bounds"))
                            {
                                if(!float.TryParse(bounds.Attribute("x1")?.Value, out float x1) ||
                                    !float.TryParse(bounds.Attribute("x2")?.Value, out float x2) ||
                                    !float.TryParse(bounds.Attribute("y1")?.Value, out float y1) ||
                                    !float.TryParse(bounds.Attribute("y2")?.Value, out float y2))
                                {
                                    Log.Write(true, Log.Level.ERROR, ResponseZones, $"CustomLandZone {name} has an invalid Bounds");
                                    continue;
                                }
                                // Corners can be given in any order. For example, x1=100, x2=40,
                                // y1=-5, y2=20 gives a rectangle at (40, -5) that is 60 wide and
                                // 25 high.
                                float xmin = Math.Min(x1, x2);
                                float xlen = Math.Abs(x1 - x2);
                                float ymin = Math.Min(y1, y2);
                                float ylen = Math.Abs(y1 - y2);
                                Storage.SpecialLandZones.Add((new RectangleF(xmin, ymin, xlen, ylen), name.ToLowerInvariant()));
                            }
                            if(int.TryParse(zone.Attribute("MinSpawnDelay")?.Value, out int min))
                            {
                                if(int.TryParse(zone.Attribute("MaxSpawnDelay")?.Value, out int max))
                                {
                                    // Custom zone delays use the name as written, while plain Zone
                                    // delays above use the lower-cased name.
                                    Storage.ZoneSpawnDelays[name] = (min, max);
                                }
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, ResponseZones, $"ERROR: {e}");
                        }
                    }
                    foreach(var zone in doc.Element("SixStarResponse").Elements(ResponseZones).Elements("CustomSeaZone"))
                    {
                        try
                        {
                            string name = zone.Attribute("Name").Value;
                            foreach(var bounds in zone.Elements("Bounds"))
                            {
                                if(!float.TryParse(bounds.Attribute("x1")?.Value, out float x1) ||
                                    !float.TryParse(bounds.Attribute("x2")?.Value, out float x2) ||
                                    !float.TryParse(bounds.Attribute("y1")?.Value, out float y1) ||
                                    !float.TryParse(bounds.Attribute("y2")?.Value, out float y2))
                                {
                                    Log.Write(true, Log.Level.ERROR, ResponseZones, $"CustomSeaZone {name} has an invalid Bounds");
                                    continue;
                                }
                                // Same corner normalization as the land zones, stored in the sea
                                // zone list.
                                float xmin = Math.Min(x1, x2);
                                float xlen = Math.Abs(x1 - x2);
                                float ymin = Math.Min(y1, y2);
                                float ylen = Math.Abs(y1 - y2);
                                Storage.SpecialSeaZones.Add((new RectangleF(xmin, ymin, xlen, ylen), name.ToLowerInvariant()));
                            }
                            if(int.TryParse(zone.Attribute("MinSpawnDelay")?.Value, out int min))
                            {
                                if(int.TryParse(zone.Attribute("MaxSpawnDelay")?.Value, out int max))
                                {
                                    Storage.ZoneSpawnDelays[name] = (min, max);
                                }
                            }
                        }
                        catch(Exception e)
                        {
                            Log.Write(true, Log.Level.ERROR, ResponseZones, $"ERROR: {e}");
                        }
                    }
                    Log.Write(false, Log.Level.INFO, ResponseZones, $"{ResponseZones} loaded. {Storage.ResponseZones.Count} zones added.");

                    /*
                     * location for nearest car node overrides
                     */
                    var overrides = doc.Element("SixStarResponse").Element("LocationForNearestCarNodeOverrides");
                    // The override set is replaced only when the element exists. Otherwise the
                    // previous overrides stay.
                    if(overrides != null)
                    {
                        Dispatch.LocationForNearestCarNodeOverrides = new HashSet<Dispatch.AreaOverride>(overrides.Elements("AngledArea").Count() + overrides.Elements("BoxArea").Count());

                        foreach(var element in overrides.Elements("AngledArea"))
                        {
                            try
                            {
                                Vector3 start = new Vector3();
                                Vector3 end = new Vector3();
                                Vector3 output = new Vector3();
                                // An AngledArea needs numeric x, y and z on Start, End and
                                // Override plus a width attribute. Any failure logs the part that
                                // failed and skips that area.
                                if(!float.TryParse(element.Element("Start")?.Attribute("x")?.Value, out start.X) ||
                                    !float.TryParse(element.Element("Start")?.Attribute("y")?.Value, out start.Y) ||
                                    !float.TryParse(element.Element("Start")?.Attribute("z")?.Value, out start.Z))
                                {
                                    Log.Write(true, Log.Level.ERROR, nameof(Dispatch.LocationForNearestCarNodeOverrides), "Found AngledArea with invalid Start point!");
                                    continue;
                                }

                                if(!float.TryParse(element.Element("End")?.Attribute("x")?.Value, out end.X) ||
                                    !float.TryParse(element.Element("End")?.Attribute("y")?.Value, out end.Y) ||
                                    !float.TryParse(element.Element("End")?.Attribute("z")?.Value, out end.Z))
                                {
                                    Log.Write(true, Log.Level.ERROR, nameof(Dispatch.LocationForNearestCarNodeOverrides), "Found AngledArea with invalid End point!");
                                    continue;
                                }

                                if(!float.TryParse(element.Element("Override")?.Attribute("x")?.Value, out output.X) ||
                                    !float.TryParse(element.Element("Override")?.Attribute("y")?.Value, out output.Y) ||
                                    !float.TryParse(element.Element("Override")?.Attribute("z")?.Value, out output.Z))
                                {
                                    Log.Write(true, Log.Level.ERROR, nameof(Dispatch.LocationForNearestCarNodeOverrides), "Found AngledArea with invalid Override point!");
                                    continue;
                                }

                                if(!float.TryParse(element.Attribute("width")?.Value, out float width))
                                {
                                    Log.Write(true, Log.Level.ERROR, nameof(Dispatch.LocationForNearestCarNodeOverrides), "Found AngledArea with invalid Width!");
                                    continue;
                                }

                                Dispatch.LocationForNearestCarNodeOverrides.Add(new Dispatch.AreaOverride
                                {
                                    Area = new AngledArea
                                    {
                                        Start = start,
                                        End = end,
                                        Width = width,
                                    },
                                    Override = output,
                                });
                            }
                            catch(Exception e)
                            {
                                Log.Write(true, Log.Level.ERROR, nameof(Dispatch.LocationForNearestCarNodeOverrides), $"ERROR: {e}");
                                continue;
                            }
                        }

                        foreach(var element in overrides.Elements("BoxArea"))
                        {
                            try
                            {
                                Vector3 start = new Vector3();
                                Vector3 end = new Vector3();
                                Vector3 output = new Vector3();
                                // A BoxArea needs the same three points as an AngledArea but no
                                // width.
                                if(!float.TryParse(element.Element("Start")?.Attribute("x")?.Value, out start.X) ||
                                    !float.TryParse(element.Element("Start")?.Attribute("y")?.Value, out start.Y) ||
                                    !float.TryParse(element.Element("Start")?.Attribute("z")?.Value, out start.Z))
                                {
                                    Log.Write(true, Log.Level.ERROR, nameof(Dispatch.LocationForNearestCarNodeOverrides), "Found BoxArea with invalid Start point!");
                                    continue;
                                }
                                if(!float.TryParse(element.Element("End")?.Attribute("x")?.Value, out end.X) ||
                                    !float.TryParse(element.Element("End")?.Attribute("y")?.Value, out end.Y) ||
                                    !float.TryParse(element.Element("End")?.Attribute("z")?.Value, out end.Z))
                                {
                                    Log.Write(true, Log.Level.ERROR, nameof(Dispatch.LocationForNearestCarNodeOverrides), "Found BoxArea with invalid End point!");
                                    continue;
                                }
                                if(!float.TryParse(element.Element("Override")?.Attribute("x")?.Value, out output.X) ||
                                    !float.TryParse(element.Element("Override")?.Attribute("y")?.Value, out output.Y) ||
                                    !float.TryParse(element.Element("Override")?.Attribute("z")?.Value, out output.Z))
                                {
                                    Log.Write(true, Log.Level.ERROR, nameof(Dispatch.LocationForNearestCarNodeOverrides), "Found BoxArea with invalid Override point!");
                                    continue;
                                }

                                Dispatch.LocationForNearestCarNodeOverrides.Add(new Dispatch.AreaOverride
                                {
                                    Area = new BoxArea
                                    {
                                        Start = start,
                                        End = end,
                                    },
                                    Override = output,
                                });
                            }
                            catch(Exception e)
                            {
                                Log.Write(true, Log.Level.ERROR, nameof(Dispatch.LocationForNearestCarNodeOverrides), $"ERROR: {e}");
                                continue;
                            }
                        }
                    }
                }
                catch(Exception e)
                {
                    Log.Write(true, Log.Level.ERROR, ResponseZones, $"ERROR: {e}");
                    continue;
                }
                return;
            }
            // Reached only when no zone file matched or every matching file threw.
            Log.Write(true, Log.Level.ERROR, ResponseLocations, "ERROR! ResponseLocations xml does not exist or failed to load");
        }

        /// <summary>
        /// Returns a dictionary of all possibles uses for that location, based on the XML element.
        /// The key is the response class (weight, height, speed) and the value is the list of spawn points per wanted level.
        /// </summary>
        public static Dictionary<(ResponseWeight, ResponseHeight, ResponseSpeed), List<List<(string tag, string node)>>> ReadLocationConfigEntries(XElement element)
        {
            var dict = new Dictionary<(ResponseWeight, ResponseHeight, ResponseSpeed), List<List<(string tag, string node)>>>();
            if(element is null)
            {
                return dict;
            }
            foreach(var responseClass in element.Elements("ResponseClass"))
            {
                var weight = responseClass.Attribute("Weight")?.Value ?? "Regular";
                if(!Enum.TryParse(weight, true, out ResponseWeight weightEnum))
                {
                    Log.Write(true, Log.Level.ERROR, "ReadXMLs", $"{weight} is not a valid response weight.");
                }

                var height = responseClass.Attribute("Height")?.Value ?? "Regular";
                if(!Enum.TryParse(height, true, out ResponseHeight heightEnum))
                {
                    Log.Write(true, Log.Level.ERROR, "ReadXMLs", $"{height} is not a valid response height.");
                }

                var speed = responseClass.Attribute("Speed")?.Value ?? "Regular";
                if(!Enum.TryParse(speed, true, out ResponseSpeed speedEnum))
                {
                    Log.Write(true, Log.Level.ERROR, "ReadXMLs", $"{speed} is not a valid response speed.");
                }
                // The list starts with one empty entry, so index 0 is always empty and star level
                // n is at index n.
                var lists = new List<List<(string tag, string node)>>() { new List<(string tag, string node)>() };
                for(int i = 0; i < 10; i++)
                {
                    var element2 = responseClass.Element(Elementarray[i]);
                    var list = new List<(string tag, string node)>();
                    // A missing star element still adds an empty list, which keeps the indices
                    // aligned with wanted levels.
                    if(element2 == null)
                    {
                        lists.Add(list);
                        continue;
                    }
                    // Every child element counts, whatever its name. The node text is lower-cased,
                    // but the SpawnInfo tag is kept as written, with "" when absent.
                    foreach(var node in element2.Elements())
                    {
                        var tag = node.Attribute("SpawnInfo")?.Value ?? "";
                        var spawnNode = node.Value.ToLowerInvariant();
                        if(!int.TryParse(node.Attribute("Multi")?.Value ?? "1", out int multi))
                        {
                            Log.Write(true, Log.Level.ERROR, "ReadXMLs", "Multi must have a number, not " + (node.Attribute("Multi")?.Value ?? "UNDEFINED"));
                            multi = 1;
                        }
                        // Multi is applied by repetition. Multi="3" adds the same (tag, node) pair
                        // three times, and Multi="0" or lower adds none.
                        for(int j = 0; j < multi; j++)
                        {
                            list.Add((tag, spawnNode));
                        }
                    }
                    lists.Add(list);
                }
                dict[(weightEnum, heightEnum, speedEnum)] = lists;
            }
            return dict;
        }

        /// <summary>
        /// Reads the RawLocationConfig from the given element.
        /// </summary>
        public static RawLocationConfig ReadLocationConfig(XElement element)
        {
            // Collects the Group names under key, lower-cased and repeated by Multi. A missing key
            // gives an empty list, and a non-numeric Multi is logged and treated as 1.
            static List<string> ParseEmergencyList(XElement xelement, string key)
            {
                var groupslist = new List<string>();
                if(xelement.Element(key) != null)
                {
                    foreach(var group in xelement.Element(key).Elements("Group"))
                    {
                        if(!int.TryParse(group.Attribute("Multi")?.Value ?? "1", out var multi))
                        {
                            Log.Write(true, Log.Level.ERROR, "ReadXMLs", "Multi must have a number, not " + (group.Attribute("Multi")?.Value ?? "UNDEFINED"));
                            multi = 1;
                        }
                        for(var i = 0; i < multi; i++)
                        {
                            groupslist.Add(group.Value.ToLowerInvariant());
                        }
                    }
                }
                return groupslist;
            }

            // A location without Name gets a name from the element's hash code, so it cannot be
            // found by name and two unnamed locations get different keys. Parent is null when
            // absent.
            var config = new RawLocationConfig()
            {
                Name = element.Element("Name")?.Value?.ToLowerInvariant() ?? element.GetHashCode().ToString(),
                Parent = element.Element("Parent")?.Value?.ToLowerInvariant(),
                FireEmergency = new List<string>(),
                EmsEmergency = new List<string>(),
                PoliceEmergency = new List<string>()
            };
            // Without an Emergency element, the three emergency lists stay empty rather than null.
            if(element.Element("Emergency") != null)
            {
                var emergencies = element.Element("Emergency");
                config.PoliceEmergency = ParseEmergencyList(emergencies, "Police");
                config.FireEmergency = ParseEmergencyList(emergencies, "Firetruck");
                config.EmsEmergency = ParseEmergencyList(emergencies, "Ambulance");
            }
            // Each section is optional. A missing element gives an empty dictionary through the
            // null check in ReadLocationConfigEntries.
            config.RoadblockDict = ReadLocationConfigEntries(element.Element("Roadblock"));
            config.CopHeliDict = ReadLocationConfigEntries(element.Element("GunnerHeli"));
            config.SwatHeliDict = ReadLocationConfigEntries(element.Element("RappelHeli"));
            config.SpawnDict = ReadLocationConfigEntries(element.Element("Spawns"));
            config.Variables = new Dictionary<string, string>();
            if(element.Element("Variables") != null)
            {
                // Both the variable name and its value are lower-cased. A repeated name keeps the
                // last value, and a Var missing either attribute is logged and skipped.
                foreach(var variable in element.Element("Variables").Elements("Var"))
                {
                    if(variable.Attribute("Name") == null || variable.Attribute("Value") == null)
                    {
                        Log.Write(true, Log.Level.ERROR, "ReadXMLs", "A variable is missing a name or value");
                        continue;
                    }
                    config.Variables[variable.Attribute("Name").Value.ToLowerInvariant()] = variable.Attribute("Value").Value.ToLowerInvariant();
                }
            }

            return config;
        }
    }
}
