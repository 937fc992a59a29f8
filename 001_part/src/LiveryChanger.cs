/*
 * Restyles ambient traffic near the player from an XML file. Vehicles of listed models get a
 * random livery chosen by the zone they are in. Peds of listed models get new textures on the
 * clothing and props they already wear, chosen by the livery of the vehicle they sit in or else by
 * their zone. The constructor loads the XML once through ParseXml and hooks the once-a-second tick
 * only when loading succeeds. Each tick prunes vanished entities from the handled sets and then
 * runs the vehicle pass and the ped pass, which share one Random and record the entities they have
 * dealt with. Zone lookups fall back from the zone name to a coarse map area, and every game call
 * goes through Native, which logs it when Debug is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GTA;
using GTA.Math;
using GTA.Native;

using System.Linq;
using System.Xml.Linq;

public class LiveryChanger : Script
{

    /// <summary>
    /// One generator serves every random pick in both the vehicle and the ped pass.
    /// </summary>
    private static readonly Random _rand = new Random();
    /// <summary>
    /// Restyling rules for one ped model. Races maps a race number (the array index, 0 to 5) to the
    /// head drawable that identifies it. LiveryDependent maps a vehicle model to (livery index,
    /// component sets) pairs. Zones maps a zone or map-area name, case-insensitively, to component
    /// sets. Each component set is a 14-slot array: slots 0 to 11 for components and 12 to 13 for
    /// props, each holding candidate Texture entries or null.
    /// </summary>
    public class PedInfo
    {
        public Model Model;
        public bool IgnorePersistent = true;
        public Dictionary<Model, List<KeyValuePair<int, List<List<Texture>[]>>>> LiveryDependent = new Dictionary<Model, List<KeyValuePair<int, List<List<Texture>[]>>>>();
        public int[] Races = new int[6];
        public Dictionary<string, List<List<Texture>[]>> Zones = new Dictionary<string, List<List<Texture>[]>>(StringComparer.InvariantCultureIgnoreCase);
    }
    /// <summary>
    /// One candidate drawable for a slot and the texture ids allowed on it, keyed by race; key 0 is
    /// the shared list that SetPedTextures may use for any race.
    /// </summary>
    public class Texture
    {
        public int drawable;
        public Dictionary<int, List<int>> textures = new Dictionary<int, List<int>>();
    }

    /// <summary>
    /// Livery rules for one vehicle model: each zone or map-area name, matched case-insensitively,
    /// lists the livery indexes a vehicle there may receive.
    /// </summary>
    public class LiveryInfo
    {
        public Model Model { get; set; }
        public bool IgnorePersistent = true;
        public Dictionary<string, List<int>> Zones = new Dictionary<string, List<int>>(StringComparer.InvariantCultureIgnoreCase);
    }
    /// <summary>
    /// Folder holding LiveryChanger.xml, resolved from the process working directory when the
    /// script is constructed.
    /// </summary>
    private readonly string cfgLocation = Path.Combine(Environment.CurrentDirectory, "Scripts\\LiveryChanger");
    /// <summary>
    /// Neither info class overrides equality, so these sets keep every parsed definition, including
    /// repeats for one model.
    /// </summary>
    private readonly HashSet<PedInfo> _peds = new HashSet<PedInfo>();
    private readonly HashSet<LiveryInfo> _liveries = new HashSet<LiveryInfo>();
    private int _cleanTime;
    /// <summary>
    /// Tick counter for CleanDictionary. The setter wraps any value above 3 back to 0, so starting
    /// from 0 the increments give 1, 2, 3 (prune), then 4 wraps to 0, then 1, 2, 3 (prune): pruning
    /// runs on every fourth tick, about every 4 seconds at the 1000 ms interval.
    /// </summary>
    private int CleanTime { get { return _cleanTime; } set { _cleanTime = value > 3 ? 0 : value; } }
    /// <summary>
    /// Vehicles already examined by ChangeLiveries, including those it skipped, so each is judged
    /// once for as long as it exists.
    /// </summary>
    private readonly HashSet<Vehicle> Vehicles = new HashSet<Vehicle>();
    /// <summary>
    /// Peds that ChangePeds restyled or passed over inside a listed vehicle; peds skipped for other
    /// reasons are not added and are checked again on the next tick.
    /// </summary>
    private readonly HashSet<Ped> Peds = new HashSet<Ped>();

    /// <summary>
    /// Cleanup period in minutes from the Cleanup attribute. The constructor turns it into
    /// CleanupMS: 45 gives 45 * 60000 = 2,700,000, while 30 keeps the default 1,800,000.
    /// </summary>
    private int CleanupMins = 30;
    private readonly int CleanupMS = 1800000;
    public LiveryChanger()
    {
        // Debug starts true so that a load failure, such as a missing file, still reaches the log
        // before the XML can set the flag.
        Log.Debug = true;
        // When ParseXml fails, the tick handler is never attached and the script stays idle.
        if (!ParseXml()) return;
        Tick += LiveryChanger_Tick;
        Interval = 1000;
        // CleanupMS is readonly, so the constructor is the only place it can take the loaded
        // value; an unparsable Cleanup leaves CleanupMins at 0, which gives 0 here.
        if (CleanupMins != 30)
        {
            CleanupMS = CleanupMins * 60000;
        }
    }

    /// <summary>
    /// Each pass catches its own errors, so this outer catch only covers what escapes them; a
    /// failure here ends just the current tick.
    /// </summary>
    void LiveryChanger_Tick(object sender, EventArgs e)
    {
        try
        {
            CleanDictionary();
            ChangeLiveries();
            ChangePeds();
        }
        catch (Exception ex)
        {
            Log.Write(true, ex);
        }
    }

    /// <summary>
    /// For each ped definition, fetches peds of that model within 350 units of the player and skips
    /// those already handled, persistent ones when IgnorePersistent is set, and the player. It then
    /// works out the ped's race and picks one component set at random. The set comes from the entry
    /// for the current livery when the ped's vehicle model is listed, and from its zone or map area
    /// otherwise. Each non-null slot of the set is passed to SetPedTextures once per candidate.
    /// </summary>
    private void ChangePeds()
    {
        try
        {
            foreach (var ped in _peds)
            {
                var peds = World.GetNearbyPeds(Game.Player.Character.Position, 350f, ped.Model);
                foreach (var p in peds)
                {
                    try
                    {
                        if (Peds.Contains(p))
                        {
                            Log.Write(false, "This ped was already edited by this script");
                            continue;
                        }
                        if (ped.IgnorePersistent && p.IsPersistent)
                        {
                            Log.Write(false, "Ped is persistent, skipping");
                            continue;
                        }
                        if (Game.Player.Character == p)
                        {
                            Log.Write(false, "Player is ped, skipping");
                            continue;
                        }
                        // Race is the index whose configured head drawable equals the ped's
                        // component 0 drawable, and stays 0 with no match. For example, Races =
                        // {-1, 4, -1, ...} with head drawable 4 gives race 1, while head drawable
                        // 7 gives race 0.
                        var race = 0;
                        var currRace = p.GetPedDrawableVariation(0);
                        for (var i = 0; i < ped.Races.Length; i++)
                        {
                            if (ped.Races[i] == currRace)
                            {
                                race = i;
                                break;
                            }
                        }
                        // A listed vehicle model takes this branch even when the current livery
                        // has no entry; then nothing changes, but the ped still reaches Peds.Add
                        // and is not revisited.
                        if (p.IsInVehicle() && ped.LiveryDependent.ContainsKey(p.CurrentVehicle.Model))
                        {
                            if (ped.LiveryDependent[p.CurrentVehicle.Model].Exists(x => x.Key == p.CurrentVehicle.Livery))
                            {
                                var dependent =
                                    ped.LiveryDependent[p.CurrentVehicle.Model].Find(
                                        x => x.Key == p.CurrentVehicle.Livery);
                                // Value is null only for the default pair Find returns when
                                // nothing matches, which the Exists check above has already ruled
                                // out.
                                if (dependent.Value != null)
                                {
                                    dependent =
                                        ped.LiveryDependent[p.CurrentVehicle.Model].Find(
                                            x => x.Key == p.CurrentVehicle.Livery);
                                    var list = dependent.Value;
                                    // Picks one set uniformly from the sets for this livery. An
                                    // empty list makes Next(0) return 0 and the index throw; the
                                    // per-ped catch logs it and leaves the ped unrecorded.
                                    var set =
                                        list[_rand.Next(
                                            (ped.LiveryDependent[p.CurrentVehicle.Model].Find(
                                                    x => x.Key == p.CurrentVehicle.Livery)
                                                .Value.Count))];
                                    for (var i = 0; i < set.Length; i++)
                                    {
                                        if (set[i] != null)
                                        {
                                            foreach (var drawable in set[i])
                                            {
                                                SetPedTextures(i, race, p, drawable);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The exact zone name is tried first, then the coarse map area
                            // ('City', 'Countryside' or 'None'). A ped matching neither is left
                            // unrecorded and retried on later ticks.
                            var zone = p.Position.GetZone();
                            Log.Write(false, $"Ped's Zone:{zone}");
                            if (!ped.Zones.ContainsKey(zone))
                            {
                                Log.Write(false, "Zone does not exist in dictionary, checking map Area");
                                zone = p.Position.GetMapArea();
                                Log.Write(false, $"New Zone: {zone}");
                                if (!ped.Zones.ContainsKey(zone))
                                {
                                    Log.Write(false, "Map Area does not exist in dictionary, skipping");
                                    continue;
                                }
                            }
                            Log.Write(false, $"{ped.Zones[zone].Count} sets in the zone");
                            // One set is chosen uniformly and all its filled slots are applied;
                            // for example, a set with lists in slots 3 and 12 updates component 3
                            // and prop anchor 0.
                            var ComponentSets = ped.Zones[zone][_rand.Next(ped.Zones[zone].Count)];
                            Log.Write(false, $"Set length: {ComponentSets.Length}");
                            for (var i = 0; i < ComponentSets.Length; i++)
                            {
                                if (ComponentSets[i] != null)
                                {
                                    Log.Write(false, $"Component {i} is not null");
                                    foreach (var drawable in ComponentSets[i])
                                    {
                                        SetPedTextures(i, race, p, drawable);
                                    }
                                }
                            }
                        }
                        // Reached only when nothing above threw, so a ped whose update failed is
                        // tried again on a later tick.
                        Peds.Add(p);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(true, ex);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write(true, ex);
        }
    }

    /// <summary>
    /// Applies one Texture candidate to slot i only if the ped already wears that drawable there:
    /// the component drawable for slots 0 to 11, the prop index at anchor i-12 for slots 12 and 13.
    /// Only the texture therefore changes. The texture comes from the ped's race list or the shared
    /// race-0 list, with equal chance when both exist; with neither, nothing is set. A later
    /// candidate with the same drawable overwrites an earlier one.
    /// </summary>
    private void SetPedTextures(int i, int race, Ped p, Texture drawable)
    {
        Log.Write(false, $"Ped race: {race}");
        if (((i < 12 && p.GetPedDrawableVariation(i) == drawable.drawable) || Native.Call<int>(Hash.GET_PED_PROP_INDEX, p, i - 12) == drawable.drawable))
        {
            var textureInt = 0;
            // When race is 0 both keys name the same list, so the coin flip draws from it either
            // way.
            if (drawable.textures.ContainsKey(0) && drawable.textures.ContainsKey(race))
            {
                if (_rand.Next(2) == 0)
                {
                    textureInt = drawable.textures[0][_rand.Next(drawable.textures[0].Count)];
                }
                else
                {
                    textureInt = drawable.textures[race][_rand.Next(drawable.textures[race].Count)];
                }
            }
            else if (drawable.textures.ContainsKey(race))
            {
                textureInt = drawable.textures[race][_rand.Next(drawable.textures[race].Count)];
            }
            else if (drawable.textures.ContainsKey(0))
            {
                textureInt = drawable.textures[0][_rand.Next(drawable.textures[0].Count)];
            }
            else
            {
                return;
            }
            // Slots above 11 are props stored with an offset of 12, so slot 13 becomes prop anchor
            // 1.
            if (i > 11)
            {
                p.SetPedPropVariation(i - 12, drawable.drawable, textureInt);
            }
            else
            {
                p.SetPedComponentVariation(i, drawable.drawable, textureInt);
            }
            Log.Write(false, $"NEW Component: {i} Drawable: {drawable.drawable} Texture: {textureInt}");
            Log.Write(true, "texture set sucessfully!");
        }
    }

    /// <summary>
    /// For each vehicle definition, finds vehicles of that model within 350 units of the player and
    /// gives each a random livery from the list for its zone or map area. A vehicle is recorded in
    /// Vehicles before the persistence, player-vehicle, livery-count and zone checks. One skipped
    /// by any of them is therefore not reconsidered while it exists.
    /// </summary>
    private void ChangeLiveries()
    {
        try
        {
            foreach (var liveryInfo in _liveries)
            {
                var vehicles = World.GetNearbyVehicles(Game.Player.Character.Position, 350f, liveryInfo.Model);
                foreach (var vehicle in vehicles)
                {
                    try
                    {
                        if (Vehicles.Contains(vehicle))
                        {
                            Log.Write(false, "This vehicle was already liveried by this script");
                            continue;
                        }

                        Vehicles.Add(vehicle);
                        if (liveryInfo.IgnorePersistent && vehicle.IsPersistent)
                        {
                            Log.Write(false, "Vehicle is persistent, skipping");
                            continue;
                        }
                        if (Game.Player.Character.CurrentVehicle != null
                            && Game.Player.Character.CurrentVehicle == vehicle)
                        {
                            Log.Write(false, "Player in vehicle, skipping");
                            continue;
                        }

                        Log.Write(false,
                            $"Vehicle found with available liveries: {vehicle.LiveryCount}");
                        if (vehicle.LiveryCount == 0) continue;
                        var zone = vehicle.Position.GetZone();
                        Log.Write(false, $"Vehicle's Zone:{zone}");
                        if (!liveryInfo.Zones.ContainsKey(zone))
                        {
                            Log.Write(false, "Zone does not exist in dictionary, checking map Area");
                            zone = vehicle.Position.GetMapArea();
                            Log.Write(false, $"New Zone: {zone}");
                            if (!liveryInfo.Zones.ContainsKey(zone))
                            {
                                Log.Write(false, "Map Area does not exist in dictionary, skipping");
                                continue;
                            }
                        }
                        // A vehicle already showing an allowed livery keeps it. With list {1, 3},
                        // current livery 3 is left alone, while current livery 0 becomes 1 or 3.
                        if (liveryInfo.Zones[zone].Contains(vehicle.Livery))
                        {
                            Log.Write(false,
                                $"This vehicle already has livery specificed: {vehicle.Livery}");
                            continue;
                        }

                        // An empty index list, where every Index failed to parse, makes Next(0)
                        // return 0 and the indexer throw. The per-vehicle catch logs it, and the
                        // vehicle, already recorded, is not retried.
                        var rand2 = _rand.Next(liveryInfo.Zones[zone].Count);
                        Log.Write(false, $"Random Livery selected: {liveryInfo.Zones[zone][rand2]}");
                        vehicle.Livery = liveryInfo.Zones[zone][rand2];
                        Log.Write(true, "livery set sucessfully!");
                    }
                    catch (Exception ex)
                    {
                        Log.Write(true, ex);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write(true, ex);
        }
    }

    /// <summary>
    /// Called first on every tick; the counter decides whether this tick prunes.
    /// </summary>
    private void CleanDictionary()
    {
        try
        {
            CleanTime++;
            if (CleanTime == 3)
            {
                // Removing vanished entities keeps both sets limited to entities still in the
                // world.
                Vehicles.RemoveWhere(x => !x.Exists());
                Peds.RemoveWhere(x => !x.Exists());
            }
        }
        catch (Exception ex)
        {
            Log.Write(true, ex);
        }
    }

    /// <summary>
    /// Reads LiveryChanger.xml into _liveries and _peds and returns false on any exception. That
    /// covers a missing file, a missing required element or attribute (reading Value on null
    /// throws) and an out-of-range race or slot. Definitions added before the failure stay in the
    /// sets, but the tick is never attached. Numbers or flags that fail to parse take the TryParse
    /// default of 0 or false, unless a check skips the entry.
    /// </summary>
    private bool ParseXml()
    {
        var xmlpath = Path.Combine(cfgLocation, "LiveryChanger.xml");
        try
        {
            if (!File.Exists(xmlpath))
            {
                throw new Exception($"{xmlpath} does not exist!");
            }
            var parseFile = XDocument.Load(xmlpath);
            var element = parseFile.Element("LiveryChanger");
            // A Debug value that is not a valid boolean turns logging off, because TryParse writes
            // false on failure.
            bool.TryParse(element.Attribute("Debug").Value, out Log.Debug);
            Int32.TryParse(element.Attribute("Cleanup").Value, out CleanupMins);
            Log.Write(false, $"{xmlpath} found! Loading Livery Data...");
            foreach (var e in element.Element("Models").Elements("Model"))
            {
                var livery = new LiveryInfo();
                // An unparsable IgnorePersistent value yields false, so persistent vehicles of
                // this model are then changed too.
                bool.TryParse(e.Attribute("IgnorePersistent").Value, out livery.IgnorePersistent);
                var modelname = e.Element("Name").Value;
                livery.Model = new Model(modelname);
                // Capacity is preset to the Zone count. Duplicate zone names share one list, and
                // their indexes are appended together.
                livery.Zones = new Dictionary<string, List<int>>(e.Element("Zones").Elements("Zone").Count(), StringComparer.InvariantCultureIgnoreCase);
                foreach (var zones in e.Element("Zones").Elements("Zone"))
                {
                    var name = zones.Element("Name").Value;

                    if (!livery.Zones.ContainsKey(name))
                    {
                        livery.Zones.Add(name, new List<int>());
                    }
                    foreach (var index in zones.Element("LiveryIndexes").Elements("Index"))
                    {
                        // Indexes that fail to parse are dropped without notice.
                        Int32 i = 0;
                        if (Int32.TryParse(index.Value, out i))
                        {
                            livery.Zones[name].Add(i);
                        }
                    }
                    livery.Zones[name]?.TrimExcess();
                }
                _liveries.Add(livery);
            }
            _liveries?.TrimExcess();
            foreach (var e in element.Element("Peds").Elements("Ped"))
            {
                Log.Write(true, "ped definition");
                var ped = new PedInfo();
                bool.TryParse(e.Attribute("IgnorePersistent").Value, out ped.IgnorePersistent);
                var modelname = e.Element("Name").Value;
                ped.Model = new Model(modelname);
                // Filling with -1 keeps unlisted races from matching head drawable 0, which the
                // array's default of 0 would do.
                for (var i = 0; i < ped.Races.Length; i++)
                {
                    ped.Races[i] = -1;
                }
                foreach (var drawables in e.Element("HeadRaces").Elements("Drawable"))
                {
                    var race = 0;
                    var drawable = 0;
                    // A Drawable counts only with a race attribute and both numbers parsed; a race
                    // outside 0 to 5 throws and aborts the whole load.
                    if (drawables.Attribute("race") != null && Int32.TryParse(drawables.Attribute("race").Value, out race) && Int32.TryParse(drawables.Value, out drawable))
                    {

                        ped.Races[race] = drawable;
                    }
                }
                ped.LiveryDependent = new Dictionary<Model, List<KeyValuePair<int, List<List<Texture>[]>>>>(e.Element("LiveryDependents").Elements("LiveryDependent").Count());
                foreach (var depends in e.Element("LiveryDependents").Elements("LiveryDependent"))
                {
                    // The model attribute string is converted to a Model key; several
                    // LiveryDependent elements for one model add to the same list.
                    var model = depends.Attribute("model").Value;
                    if (!ped.LiveryDependent.ContainsKey(model)) ped.LiveryDependent.Add(model, new List<KeyValuePair<int, List<List<Texture>[]>>>());

                    foreach (var livery in depends.Elements("Livery"))
                    {
                        var index = -1;
                        // A Livery whose index does not parse is ignored along with all its sets.
                        if (Int32.TryParse(livery.Attribute("index").Value, out index))
                        {
                            KeyValuePair<int, List<List<Texture>[]>> kvp = new KeyValuePair<int, List<List<Texture>[]>>(index, new List<List<Texture>[]>());
                            foreach (var sets in livery.Elements("ComponentSets"))
                            {
                                foreach (var component in sets.Elements("Components").Concat(sets.Elements("Components")))
                                {
                                    // There are 14 slots: 0..11 for components and 12..13 for
                                    // props. A Prop element is stored in slot 12 plus its anchor
                                    // index.
                                    var texturesets = new List<Texture>[14];
                                    foreach (var tex in component.Elements("Component").Concat(component.Elements("Prop")))
                                    {
                                        var i = 0;
                                        var drawable = 0;
                                        var race = 0;
                                        var texture = new Texture();
                                        if (Int32.TryParse(tex.Attribute("index").Value, out i))
                                        {
                                            if (tex.Name == "Prop")
                                            {
                                                i += 12;
                                            }
                                            // An entry whose drawable does not parse adds no
                                            // candidate to its slot.
                                            if (Int32.TryParse(tex.Attribute("drawable").Value, out drawable))
                                            {
                                                texture.drawable = drawable;
                                                foreach (var textures in tex.Elements("Texture"))
                                                {
                                                    // Texture elements with an unparsable race are
                                                    // skipped. One whose race parses but whose value
                                                    // does not still leaves a list, possibly empty, for
                                                    // that race, and picking from an empty list in
                                                    // SetPedTextures throws.
                                                    if (Int32.TryParse(textures.Attribute("race").Value, out race))
                                                    {
                                                        if (!texture.textures.ContainsKey(race))
                                                        {
                                                            texture.textures[race] = new List<int>();
                                                        }
                                                        var txt = 0;
                                                        if (Int32.TryParse(textures.Value, out txt))
                                                        {
                                                            texture.textures[race].Add(txt);
                                                        }
                                                    }
                                                }
                                                // race holds the last Texture element's race; that
                                                // list is trimmed only when it exists.
                                                if (texture.textures.ContainsKey(race)) texture.textures[race].TrimExcess();
                                                if (texturesets[i] == null)
                                                {
                                                    texturesets[i] = new List<Texture>();
                                                }
                                                texturesets[i].Add(texture);
                                            }
                                            texturesets[i]?.TrimExcess();
                                        }
                                        kvp.Value.Add(texturesets);
                                    }
                                    kvp.Value?.TrimExcess();
                                }
                            }
                            ped.LiveryDependent[model].Add(kvp);
                        }
                        ped.LiveryDependent[model]?.TrimExcess();
                    }
                }
                // Zone sets use the same 14-slot layout as the livery-dependent sets.
                ped.Zones = new Dictionary<string, List<List<Texture>[]>>(e.Element("Zones").Elements("Zone").Count(), StringComparer.InvariantCultureIgnoreCase);
                foreach (var zones in e.Element("Zones").Elements("Zone"))
                {
                    var name = zones.Element("Name").Value;
                    if (!ped.Zones.ContainsKey(name))
                    {
                        ped.Zones.Add(name, new List<List<Texture>[]>());
                    }

                    foreach (var sets in zones.Elements("ComponentSets"))
                    {
                        foreach (var component in sets.Elements("Components").Concat(sets.Elements("Components")))
                        {
                            var texturesets = new List<Texture>[14];
                            foreach (var tex in component.Elements("Component").Concat(component.Elements("Prop")))
                            {
                                var i = 0;
                                var drawable = 0;
                                var race = 0;
                                var texture = new Texture();
                                // Here index and drawable must both parse before the Prop offset
                                // is applied. A Prop with index 1 fills slot 13; a Prop index of 2
                                // or more, or a Component index outside 0 to 13, falls outside the
                                // array and aborts the load.
                                if (Int32.TryParse(tex.Attribute("index").Value, out i)
                                    &&
                                    Int32.TryParse(tex.Attribute("drawable").Value, out drawable))
                                {
                                    if (tex.Name == "Prop")
                                    {
                                        i += 12;
                                    }
                                    texture.drawable = drawable;
                                    foreach (var textures in tex.Elements("Texture"))
                                    {
                                        if (Int32.TryParse(textures.Attribute("race").Value, out race))
                                        {
                                            if (!texture.textures.ContainsKey(race))
                                            {
                                                texture.textures[race] = new List<int>();
                                            }
                                            var txt = 0;
                                            if (Int32.TryParse(textures.Value, out txt))
                                            {
                                                texture.textures[race].Add(txt);
                                            }
                                        }
                                    }
                                    if (texture.textures.ContainsKey(race)) texture.textures[race].TrimExcess();
                                    if (texturesets[i] == null)
                                    {
                                        texturesets[i] = new List<Texture>();
                                    }
                                    texturesets[i].Add(texture);
                                }
                            }
                            foreach (var test in texturesets)
                            {
                                test?.TrimExcess();
                            }

                            // Each Components element becomes one set, and ChangePeds picks among
                            // a zone's sets uniformly.
                            ped.Zones[name].Add(texturesets);
                        }
                    }
                    ped.Zones[name]?.TrimExcess();
                }
                _peds.Add(ped);
            }
            _peds?.TrimExcess();
            Log.Write(true, $"{_peds.Count} ped definitions loaded");

            return true;
        }
        catch (Exception ex)
        {
            Log.Write(true, ex);
            return false;
        }

    }
}

/// <summary>
/// Appends messages to LiveryChanger.log and, when print is true, also shows them as a notification
/// and a subtitle. Nothing is written or shown while Debug is false, errors included.
/// </summary>
public class Log
{
    /// <summary>
    /// Opened in append mode relative to the working directory, so lines from earlier sessions are
    /// kept.
    /// </summary>
    private static readonly StreamWriter write = new StreamWriter("LiveryChanger.log", true);
    public static bool Debug = true;

    static void PrintText(string text, int time)
    {
        GTA.UI.Notification.Show(text);
        GTA.UI.Screen.ShowSubtitle(text);
    }

    public static void Write(bool print, object message)
    {
        if (!Debug) return;
        if (print) PrintText(message.ToString(), 1);
        write.WriteLine(message);
        // Flushing after each line keeps the file current even if the game stops abruptly.
        write.Flush();
    }
}

/// <summary>
/// Wraps Function.Call so that, with Debug on, each native hash and its arguments are logged before
/// the call, with null arguments written as NULL.
/// </summary>
public static class Native
{
    public static T Call<T>(Hash hash, params InputArgument[] inputargs)
    {
        if (Log.Debug)
        {
            var args = "";
            foreach (var inputArgument in inputargs)
            {
                args += (inputArgument == null) ? "NULL, " : $"{inputArgument}, ";
            }
            Log.Write(false, $"Native Caller: {hash}({args})");
        }
        return Function.Call<T>(hash, inputargs);
    }

    public static void Call(Hash hash, params InputArgument[] inputargs)
    {
        if (Log.Debug)
        {
            var args = "";
            foreach (var inputArgument in inputargs)
            {
                args += (inputArgument == null) ? "NULL, " : $"{inputArgument}, ";
            }
            Log.Write(false, $"Native Caller: {hash}({args})");
        }
        Function.Call(hash, inputargs);
    }
}

/// <summary>
/// Position lookups and Ped appearance helpers, all routed through Native so they show up in the
/// debug log.
/// </summary>
public static class ExtensionMethods
{
    /// <summary>
    /// Returns the zone name the game reports for the position; both passes try it as the first
    /// dictionary key.
    /// </summary>
    public static string GetZone(this Vector3 location)
    {
        return Native.Call<string>(Hash.GET_NAME_OF_ZONE, location.X, location.Y, location.Z);
    }
    /// <summary>
    /// Maps the game's map-zone value to 'Countryside' or 'City' and any other value to 'None', so
    /// configs can use those names as fallback zones.
    /// </summary>
    public static string GetMapArea(this Vector3 location)
    {
        var Area = Native.Call<uint>(Hash.GET_MAP_ZONE_AT_COORDS, location.X, location.Y, location.Z);
        switch (Area)
        {
            case 2072609373u:
                return "Countryside";
            case 4005646697u:
                return "City";
        }
        return "None";
    }


    /// <summary>
    /// Overloads without a palette pass 2, and this one also uses texture 0.
    /// </summary>
    public static void SetPedComponentVariation(this Ped p, int componentId, int drawableId)
    {
        Native.Call(Hash.SET_PED_COMPONENT_VARIATION, p, componentId, drawableId, 0, 2);
    }
    public static void SetPedComponentVariation(this Ped p, int componentId, int drawableId, int textureId)
    {
        Native.Call(Hash.SET_PED_COMPONENT_VARIATION, p, componentId, drawableId, textureId, 2);
    }
    public static void SetPedComponentVariation(this Ped p, int componentId, int drawableId, int textureId, int palleteId)
    {
        Native.Call(Hash.SET_PED_COMPONENT_VARIATION, p, componentId, drawableId, textureId, palleteId);
    }
    /// <summary>
    /// A negative drawable with a non-negative anchor clears the prop instead of setting it.
    /// </summary>
    public static void SetPedPropVariation(this Ped p, int componentId, int drawableId)
    {
        if (componentId >= 0 && drawableId < 0)
        {
            ClearPedProp(p, componentId);
            return;
        }
        Native.Call(Hash.SET_PED_PROP_INDEX, p, componentId, drawableId, 0, true);
    }

    public static void SetPedPropVariation(this Ped p, int componentId, int drawableId, int textureId)
    {
        if (componentId >= 0 && drawableId < 0)
        {
            ClearPedProp(p, componentId);
            return;
        }
        Native.Call(Hash.SET_PED_PROP_INDEX, p, componentId, drawableId, textureId, true);
    }

    public static void ClearPedProp(this Ped p, int componentId)
    {
        Native.Call(Hash.CLEAR_PED_PROP, p);
    }

    public static void ClearAllPedProps(this Ped p)
    {
        Native.Call(Hash.CLEAR_ALL_PED_PROPS, p);
    }
    public static void SetRandomPedProps(this Ped p)
    {
        Native.Call(Hash.SET_PED_RANDOM_PROPS, p);
    }
    public static int GetPedDrawableVariation(this Ped p, int componentId)
    {
        // Negative component ids return -1 without calling the game.
        if (componentId < 0) return -1;
        return Native.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, p, componentId);
    }
}
