/*
 * Runs a timed loop that, while the player is wanted, works out the player's response zone and
 * situation, picks the vehicle groups set up for that zone and wanted level, and queues spawns. It
 * also raises the wanted level past five stars as the player kills peds of configured models. The
 * constructor loads settings and XML data, hooks the game's dispatch vehicle-set lookup through
 * GetVSCTag, and suppresses the game's own car, boat and SWAT dispatch; OnAbort and the toggle key
 * undo and redo that work. On each tick CheckExtraStars runs before StartCheck, which resolves the
 * zone with GetResponseGeography and the situation with GetResponseFlags and GetResponseType
 * before handing work to the spawn queue. The Create*, Spawn* and GenerateNewVehicle helpers turn
 * a queued item into a vehicle with a crew, and they refuse when an entity pool is within
 * MinSpaceInPoolsForSpawn of its capacity.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.NaturalMotion;
using GTA.Native;
using GTA.UI;
using SixStar;
using SixStar.AI;
using SixStar.AI.Definitions;
using SixStar.Enums;
using SixStar.Helpers;
using SixStar.NativeOverrides;
using SixStar.Objects;
using static SixStar.SpawnQueue;

namespace SixStar;

public partial class SixStarResponse : Script
{
	
	/// <summary>
	/// Set to the script's name in the constructor and used as the log source by the static
	/// methods, which cannot reach base.Name.
	/// </summary>
	static string ScriptName = string.Empty;
	/// <summary>
	/// The constructor replaces this with null unless debug mode is on, so any reader must allow
	/// for a null set outside debug.
	/// </summary>
	public static ConcurrentDictionary<Entity, bool> PersistentEntitySet = new ConcurrentDictionary<Entity, bool>();

    /// <summary>
    /// Holds the highest extended wanted level reached in this pursuit. CheckExtraStars puts it
    /// back while the game reports five stars, and resets it to zero once the player is no longer
    /// wanted.
    /// </summary>
    public static int ForceWantedLevel = 0;
    /// <summary>
    /// Crime-score thresholds of the game's five star levels, read once when the type is first
    /// used; the extra-star thresholds below are stacked on top of FiveStarThreshold.
    /// </summary>
    public static readonly int OneStarThreshold = DispatchData.GetWantedLevelThreshold(1);
    public static readonly int TwoStarThreshold = DispatchData.GetWantedLevelThreshold(2);
    public static readonly int ThreeStarThreshold = DispatchData.GetWantedLevelThreshold(3);
    public static readonly int FourStarThreshold = DispatchData.GetWantedLevelThreshold(4);
    public static readonly int FiveStarThreshold = DispatchData.GetWantedLevelThreshold(5);

    /// <summary>
    /// Upper cap for every extended-star threshold, so a large kill count can never push a
    /// threshold past it.
    /// </summary>
    public const int MaximumCrimeScore = 99999;

    //Extended stars
    public static bool SixStars = false;
    /// <summary>
    /// A tier is enabled when its kill threshold is zero or more; a negative threshold turns that
    /// tier off, and MaxWantedLevelCanBeSet stops at it.
    /// </summary>
    public static bool SixStarsEnabled => SixStarPedsKilledThreshold >= 0;
    /// <summary>
    /// Each extra star adds 80 score per required kill on top of the previous star's threshold,
    /// with a minimum step of 80, capped at MaximumCrimeScore. With the default of 10 kills, six
    /// stars start 800 above the five-star threshold; with 0 or a negative kill count the step is
    /// 80.
    /// </summary>
    public static int SixStarThreshold => Math.Min(FiveStarThreshold + Math.Max(SixStarScoreThreshold, 80), MaximumCrimeScore);
    public static int SixStarScoreThreshold => Math.Max(SixStarPedsKilledThreshold * 80, 0);
    /// <summary>
    /// The number of kills needed at five stars to reach six; CountKills compares SixStarPedsKilled
    /// against it.
    /// </summary>
    public static int SixStarPedsKilledThreshold = 10;
    public static int SixStarPedsKilled = 0;
    public static bool SevenStars = false;
    public static bool SevenStarsEnabled => SevenStarPedsKilledThreshold >= 0;
    /// <summary>
    /// Builds on SixStarThreshold, so each tier's threshold is the sum of all lower steps. With
    /// every default, seven stars sit 1600 above the five-star threshold, unless the cap is reached
    /// first.
    /// </summary>
    public static int SevenStarThreshold => Math.Min(SixStarThreshold + Math.Max(SevenStarScoreThreshold, 80), MaximumCrimeScore);
    public static int SevenStarScoreThreshold => Math.Max(SevenStarPedsKilledThreshold * 80, 0);
    public static int SevenStarPedsKilledThreshold = 10;
    public static int SevenStarPedsKilled = 0;
    public static bool EightStars = false;
    public static bool EightStarsEnabled => EightStarPedsKilledThreshold >= 0;
    public static int EightStarThreshold => Math.Min(SevenStarThreshold + Math.Max(EightStarScoreThreshold, 80), MaximumCrimeScore);
    public static int EightStarScoreThreshold => Math.Max(EightStarPedsKilledThreshold * 80, 0);
    public static int EightStarPedsKilledThreshold = 10;
    public static int EightStarPedsKilled = 0;
    public static bool NineStars = false;
    public static bool NineStarsEnabled => NineStarPedsKilledThreshold >= 0;
    public static int NineStarThreshold => Math.Min(EightStarThreshold + Math.Max(NineStarScoreThreshold, 80), MaximumCrimeScore);
    public static int NineStarScoreThreshold => Math.Max(NineStarPedsKilledThreshold * 80, 0);
    public static int NineStarPedsKilledThreshold = 10;
    public static int NineStarPedsKilled = 0;
    public static bool TenStars = false;
    public static bool TenStarsEnabled => TenStarPedsKilledThreshold >= 0;
    public static int TenStarThreshold => Math.Min(NineStarThreshold + Math.Max(TenStarScoreThreshold, 80), MaximumCrimeScore);
    public static int TenStarScoreThreshold => Math.Max(TenStarPedsKilledThreshold * 80, 0);
    public static int TenStarPedsKilledThreshold = 10;
    public static int TenStarPedsKilled = 0;

    /// <summary>
    /// Set back to true whenever StartCheck switches the response class or the player loses the
    /// wanted level.
    /// </summary>
    public static bool InitialSpawn = true;
    /// <summary>
    /// Holds -1 while the player is not wanted. On the first wanted tick StartCheck replaces it
    /// with the result of CalculateSpawnDelay, which is either 0 or a future game time before which
    /// CalculateSpawnTime will not schedule a spawn.
    /// </summary>
    public static int SpawnDelayTimer = 0;
    /// <summary>
    /// Vehicle speed above which GetResponseFlags marks the target as VeryFast; planes, helicopters
    /// and blimps never get this flag because their own checks come first.
    /// </summary>
    public static float HighspeedPursuitSpeedRequired = 44.704f;
    public static float WaterZTolerance = 2.0f;

    /// <summary>
    /// When set, SpawnVehicleFromInfo first tries the game's dispatch spawn helper for ground
    /// vehicles sent after a wanted player; the boat flag does the same for boats, and it is off by
    /// default.
    /// </summary>
    public static bool NativeGroundSpawner = true;
    public static bool NativeBoatSpawner = false;
    /// <summary>
    /// Lets GenerateNewVehicle try a spawn point in front of the target before it falls back to the
    /// regular road search.
    /// </summary>
    public static bool UseSpawnInFrontLogic = false;
    public static bool AllowPopcycleWhenWanted = false;

    public static bool Disabled;

    public static bool ShowBlipHeading;

    /// <summary>
    /// Handle returned by Memory.ConnectSSR and handed back to Memory.DisconnectSSR when the
    /// response is turned off.
    /// </summary>
    private long Token;

    /// <summary>
    /// Set by the key handler and consumed on the next tick, so the enable and disable work runs
    /// inside OnTick and not inside the key event.
    /// </summary>
    private bool ToggleKeyHasBeenPressed;

    /// <summary>
    /// Starts as true so no notice appears at load; it is set to false after each toggle and stays
    /// false until the notice has been shown.
    /// </summary>
    private bool MessageShown = true;

    /// <summary>
    /// Free slots each entity pool must keep. With a capacity of 100, creation is refused once the
    /// count reaches 90.
    /// </summary>
    public const int MinSpaceInPoolsForSpawn = 10;

    /// <summary>
    /// Radar tracking starts at this wanted level, and 0 turns it off. RadarHeight is the height
    /// above ground that the player's aircraft must exceed, and RadarChopper lets helicopters and
    /// blimps qualify as well as planes.
    /// </summary>
    public static int RadarWantedLevel = 4;
    public static float RadarHeight = 100.0f;
    public static bool RadarChopper = true;

    public static bool RadarActive {get; private set;} = false;

    /// <summary>
    /// Cleared to null when the player loses the wanted level.
    /// </summary>
    public static VehicleGroups VSpawner = null;
    public static LocationConfig CurrentLocation = LocationConfig.Default;
    /// <summary>
    /// Location used by GetVSCTag to answer the game's vehicle-set lookups. It is refreshed on
    /// every tick, unlike CurrentLocation, which changes only after the cool-down in StartCheck.
    /// </summary>
    public static LocationConfig CurrentDispatchLocation = LocationConfig.Default;
    public static ResponseType CurrentResponseFlags = ResponseType.None;

    private readonly Stopwatch _sw = new Stopwatch();

    /// <summary>
    /// Given in seconds; CalculateSpawnTime multiplies it by 1000 to get the spacing it passes to
    /// AdjustSpawnTime.
    /// </summary>
    public const int TimeBetweenItemSpawns = 1;
    public const int TimeBetweenIncidentItemSpawns = 2;

    public static string CurrentZoneName = "none";
    /// <summary>
    /// The number of consecutive ticks that a new vehicle list must persist before StartCheck
    /// switches to it, unless the wanted level changed or the player moved far.
    /// </summary>
    public static int CoolDownInterval = 7;

    static int CoolDownCount = 0;
    /// <summary>
    /// Wanted level and player position from the previous tick, which StartCheck compares against
    /// to decide whether a new class takes effect at once.
    /// </summary>
    static int LastDetectedWantedLvl = 0;
    static Vector3 LastDetectedZone = Vector3.Zero;
    /// <summary>
    /// Last position whose land zone was found directly. GetResponseGeographyLand reuses its zone
    /// within 300 units when a lookup fails, and GetResponseGeographyWater clears it.
    /// </summary>
    static Vector3 LastValidLandZone = Vector3.Zero;

    /// <summary>
    /// Taken by GetVSCTag around its OverrideVSC check.
    /// </summary>
    static readonly object vscLock = new object();
    /// <summary>
    /// Texture for the enable and disable notice; OnTick requests its dictionary and waits for it
    /// to load before showing the notice.
    /// </summary>
    static readonly GTA.Graphics.TextureAsset RDELogo = new GTA.Graphics.TextureAsset("RDE_REALISMLOGO", "RDE_REALISMLOGO");

    /// <summary>
    /// Vehicle-set hashes that GetVSCTag receives from the hooked lookup. Only the police car, fire
    /// truck, ambulance, the three roadblock sets and the two helicopter sets are answered, and
    /// every other value returns null.
    /// </summary>
    enum DispatchVehicleSetName
    {
        POLICE_CAR = -363999833,
        POLICE_MOTORCYCLE = 1599119561,
        SWAT_JEEP = 1769191665,
        POLICE_HELI_1 = -1441525007,
        POLICE_HELI_2 = -554271563,
        AMBULANCE = 1171614426,
        FIRE_TRUCK = -1502748911,
        POLICE_ROAD_BLOCK_CARS = -1958057667,
        POLICE_ROAD_BLOCK_RIOT = -1092789968,
        POLICE_ROAD_BLOCK_SPIKE_STRIP = 793620167,
        GANGS = -1658238931,
        POLICE_BOAT = 456516167,
        ARMY = -472287501,
        BIKER = -458806249,
        ASSASSINS = -674192949
    }

    /// <summary>
    /// Assemblies already walked by LoadAssembly. A repeat stops the walk, so reference cycles end,
    /// and PreJITAssemblies sets this to null once it finishes.
    /// </summary>
    static HashSet<Assembly> AssembliesLoaded = new HashSet<Assembly>();


    /// <summary>
    /// When false, GetVSCTag answers no lookups.
    /// </summary>
    static readonly bool OverrideVSC = true;


    /// <summary>
    /// The number of vehicles that EntityMonitor tracks as spawned.
    /// </summary>
    public static int CurrentlySpawned => EntityMonitor.SpawnedVehicles.Count;
    public static int MaxVehicleCap => GetMaxCapForLocation(Storage.CurrentLocationVGroupList);
    /// <summary>
    /// Stops at the first disabled tier. With every tier enabled it returns 10; if only
    /// SevenStarPedsKilledThreshold is negative it returns 6, whatever the higher tiers say.
    /// CheckExtraStars raises the level up to this value and never past it.
    /// </summary>
    public static int MaxWantedLevelCanBeSet
    {
        get
        {

            if (!SixStarsEnabled)
                return 5; // Default 5-star limit

            if (!SevenStarsEnabled)
                return 6; // 6-star mode enabled

            if (!EightStarsEnabled)
                return 7; // 7-star mode enabled

            if (!NineStarsEnabled)
                return 8; // 8-star mode enabled

            if (!TenStarsEnabled)
                return 9; // 9-star mode enabled

            return 10; // Full 10-star mode enabled
        }
    }
    #region Methods

	/// <summary>
	/// The setup order matters. Settings are read before the log is cleared or written,
	/// Memory.Initialize runs before ConnectSSR, and the XML data is loaded before the placeholder
	/// vehicle info and the dispatch groups are registered. The event handlers are attached last so
	/// that no tick runs on half-built state.
	/// </summary>
	public SixStarResponse()
		{
            Disabled = false;
			ScriptName = base.Name;
			MySettings.GetCfg();
			MySettings.ReadCfg();
			if (MySettings.OverwriteLogEachRun)
			{
				Log.DeleteLog();
			}
			Log.Write(Log.Level.INFO, "", string.Format("SixStarResponse Version {0}", Assembly.GetExecutingAssembly().GetName().Version));
			Log.Write(Log.Level.INFO, "", "--------------------------------------");
			Log.Write(Log.Level.INFO, "", "--------------------------------------");
			Log.Write(Log.Level.INFO, "", "--------------------------------------");
			Log.Write(Log.Level.INFO, "", "New Game Detected...");
			Log.Write(Log.Level.INFO, "", "--------------------------------------");
			Log.Write(Log.Level.INFO, "", "ScriptHookVDotNet3 Version " + FileVersionInfo.GetVersionInfo(Path.Combine(Environment.CurrentDirectory, "ScriptHookVDotNet3.dll")).FileVersion);
			Log.Write(Log.Level.INFO, "", string.Format("Grand Theft Auto V Version {0}", Game.FileVersion));
			Log.Write(Log.Level.INFO, "", "--------------------------------------");
			Log.Write(Log.Level.INFO, "", "");
			Log.Write(Log.Level.INFO, base.Name, "Main Thread: Initialized");
			Log.Write(Log.Level.INFO, "", "");
			foreach (string line in MySettings.WriteTemp)
			{
				Log.Write(Log.Level.INFO, "Startup", line);
			}
			Memory.Initialize();
			Token = Memory.ConnectSSR();
			// Outside debug mode the set is dropped to null.
			PersistentEntitySet = (MySettings.Debug ? PersistentEntitySet : null);
			// Forces JIT compilation of this assembly's methods and those of its referenced
			// non-GAC assemblies before the first tick.
			PreJITAssemblies();
			SetUpVehicleSpawns();
			// Placeholder info stored under the tag "none", with a red standard blip, so that a
			// lookup of that tag finds an entry.
			VehicleInfo emptyInfo = new VehicleInfo("none")
			{
                Vehicle = "None",
				BlipInfo = new BlipInfo
				{
					Sprite = new BlipSprite?(BlipSprite.Standard),
					Color = new BlipColor?(BlipColor.Red)
				}
			};
			Storage.VehicleInfoDictionary[emptyInfo.Tag] = emptyInfo;
			TakeOverGameDispatch();
			// Ticks every two seconds while the player is not wanted; StartCheck drops this to one
			// second during a pursuit.
			base.Interval = 2000;
			base.Tick += this.OnTick;
			base.KeyDown += this.OnKeyDown;
			base.Aborted += this.OnAbort;
		}


        /// <summary>
        /// Hooks the game's vehicle-set lookup with this script's sets and takes blips and the
        /// game's car, boat and SWAT dispatch over; OnAbort reverses each step.
        /// </summary>
        void TakeOverGameDispatch()
        {
			// The hook is installed before a controller is set, and RegisterDispatchGroups returns
			// early when there is no controller, so these three steps must stay in this order.
			VehicleSetController.Hook();
			VehicleSetController.CurrentController = new VehicleSetController(new VehicleSetController.GetVehicleSetKey(GetVSCTag));
			RegisterDispatchGroups();
			// The game's own car, boat and SWAT dispatch is suppressed so this script's spawns
			// replace them.
			Memory.SetDispatchTypeSuppressed(DispatchType.DT_PoliceAutomobile, true);
			Memory.SetDispatchTypeSuppressed(DispatchType.DT_PoliceBoat, true);
			Memory.SetDispatchTypeSuppressed(DispatchType.DT_SwatAutomobile, true);
			Memory.SetBlipControlEnabled(true);
        }

        /// <summary>
        /// Runs when the script host aborts the script and when the toggle key disables it. It
        /// releases radar tracking, unhooks the lookup, hands dispatch and blips back to the game,
        /// disconnects, and sets Disabled so that OnTick skips its work.
        /// </summary>
        void OnAbort(object sender, EventArgs e)
        {
            Log.Write(Log.Level.ERROR, "SSR Aborted = ", "true");
            Extensions.PoliceFocusUntrackAll();
            VehicleSetController.Unhook();
            Memory.SetDispatchTypeSuppressed(DispatchType.DT_PoliceAutomobile, false);
            Memory.SetDispatchTypeSuppressed(DispatchType.DT_PoliceBoat, false);
            Memory.SetDispatchTypeSuppressed(DispatchType.DT_SwatAutomobile, false);
            Memory.SetBlipControlEnabled(false);
            Memory.DisconnectSSR(Token);
            Disabled = true;
        }

        /// <summary>
        /// The main loop. The disable toggle and its notice are handled first; while disabled
        /// nothing else runs. Otherwise the wanted level climbs past five as kills reach each
        /// threshold, then StartCheck does the tick's response work.
        /// </summary>
        void OnTick(object sender, EventArgs e)
        {
            if (ToggleKeyHasBeenPressed)
            {
                ToggleKeyHasBeenPressed = false;
                if (Disabled)
                {
                    // Redoes what OnAbort undid.
                    Token = Memory.ConnectSSR();
                    TakeOverGameDispatch();
                    Disabled = false;
                }
                else
                {
                    OnAbort(this, EventArgs.Empty);
                }
                Log.Write(Log.Level.INFO, ScriptName, Disabled ? "Disabled by the toggle key" : "Enabled by the toggle key");
                // Clearing this makes the notice retry on this tick and on later ticks until the
                // texture is loaded.
                MessageShown = false;
            }

            // The notice waits until the logo's texture dictionary is streamed in.
            if (!MessageShown)
            {
                RDELogo.Txd.Request();
                if (RDELogo.Txd.IsLoaded)
                {
                    SharedMethods.ShowMessage(Disabled ? "~r~Disabled" : "~g~Enabled", RDELogo.Txd.Name, "SixStarResponse", $"[{MySettings.DisableModifier} + {MySettings.Disable}]");
                    MessageShown = true;
                }
            }

            if (Disabled) return;

            // When enabled, the timing covers only the star and response work and is logged on
            // each tick.
            if (MySettings.DebugStopwatch) _sw.Start();

            CheckExtraStars();
            StartCheck();

            if (MySettings.DebugStopwatch)
            {
                _sw.Stop();
                Log.Write(Log.Level.INFO, "SW-" + ScriptName, $"{_sw.ElapsedMilliseconds}; ms to run this thread");
                _sw.Reset();
            }
        }

        /// <summary>
        /// The disable key with its modifier toggles the response on the next tick. In debug, the
        /// zone key shows the response zone and the wanted key gives or clears a wanted level.
        /// </summary>
        void OnKeyDown(object sender, KeyEventArgs e)
        {
            // The text form of the modifier flags must match the configured text, ignoring case,
            // for example "Control" or "Shift, Control"; with no modifier held the text is "None".
            if (e.KeyCode == MySettings.Disable && string.Equals(e.Modifiers.ToString(), MySettings.DisableModifier, StringComparison.OrdinalIgnoreCase))
            {
                ToggleKeyHasBeenPressed = true;
                return;
            }

            // The debug keys do nothing while the response is disabled or when debug mode is off.
            if (Disabled || !MySettings.Debug) return;

            if (e.KeyCode == MySettings.ZoneName)
            {
                // Also stores the zone name in CurrentZoneName; the class and flags shown are the
                // ones StartCheck last applied.
                CurrentZoneName = GetResponseGeography(Me.Position, Me.Ped);
                Notification.Show($"Zone: {World.GetZoneDisplayName(Me.Position)}~n~Response zone: {CurrentZoneName}~n~Class: {CurrentLocation.Name} {CurrentResponseFlags}");
            }
            else if (e.KeyCode == MySettings.WantedToggle)
            {
                // Switches between zero stars and one star.
                Me.WantedLevel = Me.IsWanted ? 0 : 1;
            }
        }

        /// <summary>
        /// At five stars and above, each ped of a configured model that the player killed counts
        /// once toward the next star; when the count reaches that star's kill threshold the star
        /// is given. The game holds only five stars, so the highest extra level reached is kept
        /// in ForceWantedLevel and put back while the game shows five, until the stars are lost.
        /// </summary>
        void CheckExtraStars()
        {
            if (!Me.IsWanted)
            {
                // Losing the stars resets the forced level and the tier flags. The kill counters
                // and kill sets are cleared in the not-wanted branch of StartCheck.
                ForceWantedLevel = 0;
                SixStars = SevenStars = EightStars = NineStars = TenStars = false;
                // Setting this to null makes the next pursuit take a fresh snapshot of the peds
                // already dead.
                DeadBeforePursuit = null;
                return;
            }

            // Bodies lying there when this pursuit began never count toward its stars.
            DeadBeforePursuit ??= new HashSet<Ped>(World.GetAllPeds(Storage.PedSpawnInfoModelDictionary.Keys.ToArray()).Where(ped => ped.IsDead));

            int wantedLevel = Me.WantedLevel;
            // The game alone holds five stars, so when it shows five while a higher level was
            // reached, the higher level is set again.
            if (ForceWantedLevel > wantedLevel && Me.NativeWantedLevel == 5)
            {
                Me.WantedLevel = ForceWantedLevel;
                wantedLevel = Me.WantedLevel;
            }

            // Below five stars no extra star applies, and at or above the cap there is no further
            // tier to reach.
            if (wantedLevel < 5 || wantedLevel >= MaxWantedLevelCanBeSet) return;

            // The case is the current level, and its kills count toward the next star: at 5 the
            // six-star count is checked, and 9 falls to default for the ten-star count. Assigning
            // the result also sets the tier flag, and a false result ends the call.
            switch (wantedLevel)
            {
                case 5:
                    if (!(SixStars = CountKills(EntityMonitor.SixStarKilledPeds, ref SixStarPedsKilled, SixStarPedsKilledThreshold))) return;
                    break;
                case 6:
                    if (!(SevenStars = CountKills(EntityMonitor.SevenStarKilledPeds, ref SevenStarPedsKilled, SevenStarPedsKilledThreshold))) return;
                    break;
                case 7:
                    if (!(EightStars = CountKills(EntityMonitor.EightStarKilledPeds, ref EightStarPedsKilled, EightStarPedsKilledThreshold))) return;
                    break;
                case 8:
                    if (!(NineStars = CountKills(EntityMonitor.NineStarKilledPeds, ref NineStarPedsKilled, NineStarPedsKilledThreshold))) return;
                    break;
                default:
                    if (!(TenStars = CountKills(EntityMonitor.TenStarKilledPeds, ref TenStarPedsKilled, TenStarPedsKilledThreshold))) return;
                    break;
            }

            // Raises the level by exactly one star per call, for example from 6 to 7 once the
            // seven-star count reaches its threshold.
            ForceWantedLevel = wantedLevel + 1;
            Me.WantedLevel = ForceWantedLevel;
            Log.Write(true, Log.Level.INFO, ScriptName, $"Wanted level raised to {ForceWantedLevel} stars, score {Memory.GetPlayerWantedScore()}");
        }

        /// <summary>
        /// Snapshot of the configured-model peds already dead when the pursuit began; it is null
        /// while the player is not wanted.
        /// </summary>
        static HashSet<Ped> DeadBeforePursuit;

        /// <summary>
        /// Adds each dead ped of a configured model killed by the player to the set, counting it
        /// once, and tells whether the count has reached the threshold. A ped already counted
        /// toward a lower star, or dead before this pursuit began, does not count.
        /// </summary>
        static bool CountKills(HashSet<Ped> killedPeds, ref int pedsKilled, int threshold)
        {
            // Holds all five tier sets, including killedPeds itself, so a ped that was counted in
            // any tier is never counted again.
            HashSet<Ped>[] counted = { EntityMonitor.SixStarKilledPeds, EntityMonitor.SevenStarKilledPeds, EntityMonitor.EightStarKilledPeds, EntityMonitor.NineStarKilledPeds, EntityMonitor.TenStarKilledPeds };
            // Only peds whose model is a key of PedSpawnInfoModelDictionary are scanned, and each
            // must have the player as its killer.
            foreach (Ped ped in World.GetAllPeds(Storage.PedSpawnInfoModelDictionary.Keys.ToArray()))
            {
                if (ped.IsDead && ped.Killer == Me.Ped && !DeadBeforePursuit.Contains(ped) && !counted.Any(set => set.Contains(ped)) && killedPeds.Add(ped))
                {
                    pedsKilled++;
                    Log.Write(Log.Level.DEBUG, ScriptName, $"Peds killed: {pedsKilled} Threshold: {threshold}");
                }
            }

            // For example, with a threshold of 10 and nine kills counted, one more qualifying kill
            // makes this true. A threshold of 0 is met at once, even with no kills.
            return pedsKilled >= threshold;
        }

        
        /// <summary>
        /// Walks this assembly and its references once at start-up. Any exception ends the walk
        /// without a message. The set is dropped afterwards, so LoadAssembly can only run during
        /// this call.
        /// </summary>
        private static void PreJITAssemblies()
		{
			try
			{
				SixStarResponse.LoadAssembly(Assembly.GetExecutingAssembly());
			}
			catch
			{
			}
			finally
			{
				SixStarResponse.AssembliesLoaded = null;
			}
		}

        static void LoadAssembly(Assembly assembly)
        {
            // Skips GAC assemblies and any assembly that has already been seen.
            if (!AssembliesLoaded.Add(assembly) || assembly.GlobalAssemblyCache) return;
            // Abstract members and members with open generic parameters are skipped because they
            // cannot be prepared. A failure on one member is ignored so the rest still compile,
            // and the referenced assemblies are then walked recursively, with any load failures
            // ignored.
            foreach (Type type in assembly.GetTypes())
            {
                // Pre-JIT method bodies
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!method.IsAbstract && !method.ContainsGenericParameters)
                        try
                        { RuntimeHelpers.PrepareMethod(method.MethodHandle); }
                        catch { }
                // Pre-JIT instance constructors
                foreach (ConstructorInfo constructor in type.GetConstructors(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!constructor.IsAbstract && !constructor.ContainsGenericParameters)
                        try
                        { RuntimeHelpers.PrepareMethod(constructor.MethodHandle); }
                        catch { }
            }
            // Recurse through child assemblies
            foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
                try { LoadAssembly(Assembly.Load(reference)); } catch { }
        }

        /// <summary>
        /// Registers each dispatch group under its lower-cased tag, together with its vehicle, ped
        /// and object model lists and its pilot model, so the tags returned by GetVSCTag resolve to
        /// these sets. A missing list or pilot is passed on as null.
        /// </summary>
        void RegisterDispatchGroups()
        {
            if (VehicleSetController.CurrentController == null) return;

            VehicleSetController vsc = VehicleSetController.CurrentController;

            foreach (KeyValuePair<string, DispatchGroup> kvp in Storage.DispatchGroupDictionary)
            {
                DispatchGroup group = kvp.Value;
                vsc.RegisterVehicleSet(group.Tag.ToLowerInvariant(), group.VehicleInfos?.Select(info => info.Vehicle).ToArray(), group.PedInfos?.Select(info => info.Model).ToArray(), group.ObjectModels?.ToArray(), group.Pilot?.ModelName);
            }
        }

        /// <summary>
        /// Called through the hook with the hash of the vehicle set the game wants. It returns the
        /// tag of a random group for the current dispatch location and situation, or null when the
        /// set is not handled, no situation key matches, or the chosen list is empty.
        /// </summary>
        static string GetVSCTag(int setHash)
        {
            lock (vscLock)
            {
                if (!OverrideVSC) return null;
            }

            DispatchVehicleSetName vehicleSetType = (DispatchVehicleSetName)setHash;

            #region Hash Switch

            // Read once into a local, so every branch uses the same location.
            LocationConfig location = CurrentDispatchLocation;
            ICollection<DispatchGroup> groups;

            switch (vehicleSetType)
            {
                case DispatchVehicleSetName.POLICE_CAR:
                    groups = location.PoliceEmergency;
                    break;

                case DispatchVehicleSetName.FIRE_TRUCK:
                    groups = location.FireEmergency;
                    break;

                case DispatchVehicleSetName.AMBULANCE:
                    groups = location.EmsEmergency;
                    break;

                // All three roadblock kinds share one table. As with the helicopter tables, the
                // inner list is indexed by wanted level, so entry 0 belongs to zero stars.
                case DispatchVehicleSetName.POLICE_ROAD_BLOCK_CARS:
                case DispatchVehicleSetName.POLICE_ROAD_BLOCK_RIOT:
                case DispatchVehicleSetName.POLICE_ROAD_BLOCK_SPIKE_STRIP:
                    (ResponseWeight, ResponseHeight, ResponseSpeed) roadblockWeight = GetResponseType(CurrentResponseFlags, location.RoadblockDict.Keys);
                    // GetResponseType can return its regular fallback even when that key is
                    // absent, so this lookup can still fail and return null.
                    if (!location.RoadblockDict.TryGetValue(roadblockWeight, out List<List<DispatchGroup>> roadblockGroups)) return null;
                    groups = roadblockGroups[Me.WantedLevel];
                    break;


                case DispatchVehicleSetName.POLICE_HELI_1:
                    (ResponseWeight, ResponseHeight, ResponseSpeed) copHeliWeight = GetResponseType(CurrentResponseFlags, location.CopHeliDict.Keys);
                    if (!location.CopHeliDict.TryGetValue(copHeliWeight, out List<List<DispatchGroup>> copHeliGroups)) return null;
                    groups = copHeliGroups[Me.WantedLevel];
                    break;

                case DispatchVehicleSetName.POLICE_HELI_2:
                    (ResponseWeight, ResponseHeight, ResponseSpeed) swatHeliWeight = GetResponseType(CurrentResponseFlags, location.SwatHeliDict.Keys);
                    if (!location.SwatHeliDict.TryGetValue(swatHeliWeight, out List<List<DispatchGroup>> swatHeliGroups)) return null;
                    groups = swatHeliGroups[Me.WantedLevel];
                    break;

                default:
                    return null;
            }

            if (groups.Count == 0) return null;

            DispatchGroup group = groups.RandomElement<DispatchGroup>();

            return group.Tag;

            #endregion
        }

        /// <summary>
        /// Runs on every enabled tick. It refreshes the zone and the dispatch location first, then
        /// the radar. When the player is wanted, it picks the vehicle list for the zone, situation
        /// and level and queues a spawn; otherwise it resets all pursuit state.
        /// </summary>
        void StartCheck()
        {
            Ped playerPed = Me.Ped;
            Vector3 playerPos = Me.Position;
            string newZone = GetResponseGeography(playerPos, playerPed);

            // A zone with no dispatch entry, including the "null" name that
            // GetResponseGeographyLand returns for unassigned zones, throws and ends the tick.
            if (!Storage.DispatchLocationConfigDictionary.TryGetValue(newZone, out LocationConfig dispatchLocation))
            {
                Log.Write(true, Log.Level.ERROR, "ResponseDispatchLocations", "Location " + newZone + " does not exist!");
                throw new KeyNotFoundException("SixStarResponse: Location " + newZone + " does not exist!");
            }

            CurrentDispatchLocation = dispatchLocation;

            PlayerAirRadar();

            //START

            int myWantedLevel = Me.WantedLevel;

            if (myWantedLevel > 0)
            {

                // Ticks every second during a pursuit.
                Interval = 1000;

                // Only a negative timer, as set while not wanted, is recalculated, so the delay is
                // chosen once per pursuit; a result of 0 stays at 0.
                SpawnDelayTimer = SpawnDelayTimer < 0 ? CalculateSpawnDelay(newZone) : SpawnDelayTimer;

                // Uses the indexer, so any zone in the dispatch table must also be in
                // LocationConfigDictionary or this line throws.
                LocationConfig newConfig = Storage.LocationConfigDictionary[newZone];
                ResponseType responseFlags = GetResponseFlags(playerPos, playerPed);
                (ResponseWeight, ResponseHeight, ResponseSpeed) responseType = GetResponseType(responseFlags, newConfig.SpawnDict.Keys);

                if (!newConfig.SpawnDict.TryGetValue(responseType, out List<List<LocationVehicleGroup>> vehicleList))
                {
                    Log.Write(true, Log.Level.ERROR, "SixStarResponse", string.Format("({0}, {1}, {2}) not found in {3}", (object)responseType.Item1, (object)responseType.Item2, (object)responseType.Item3, (object)newConfig.Name));
                    Log.Write(true, Log.Level.ERROR, "SixStarResponse", string.Format("{0}: {1}", (object)newConfig.Name, (object)newConfig.SpawnDict.Keys));
                    return;
                }

                // The list is indexed by wanted level. A list of six entries covers levels 0 to 5,
                // so six stars or more is logged and skipped.
                if (vehicleList.Count - 1 < myWantedLevel)
                {
                    Log.Write(true, Log.Level.ERROR, "SixStarResponse", string.Format("Wanted Level {0} not found in {1}", (object)myWantedLevel, (object)newConfig.Name));
                    return;
                }

                List<LocationVehicleGroup> newVList = vehicleList[myWantedLevel];

                // A different list takes effect only when the cool-down has passed, the wanted
                // level changed since the last tick, or the player moved more than 150 units since
                // the last tick. With one-second ticks and the default interval of 7, that is the
                // eighth tick in a row. Any tick that sees the same list resets the count.
                if (Storage.CurrentLocationVGroupList != newVList)
                {
                    CoolDownCount++;

                    if (CoolDownCount > CoolDownInterval || LastDetectedWantedLvl != myWantedLevel || LastDetectedZone.DistanceTo(playerPos) > 150.0f)
                    {
                        CurrentLocation = newConfig;
                        CurrentResponseFlags = responseFlags;

                        Log.Write(Log.Level.DEBUG, base.Name, string.Format("Class has been changed to {0} | Wanted Level: {1} | Flags: {2}", newConfig.Name.ToUpperInvariant(), myWantedLevel, responseFlags));
                        Log.Write(Log.Level.DEBUG, base.Name, "Clearing the spawn queue now...");

                        ClearSpawnQueue(true, true);
                        CoolDownCount = 0;
                        InitialSpawn = true;
                    }
                }
                else
                    CoolDownCount = 0;

                // While the player's level is below the incident's level, the incident's spawns
                // are queued in place of pursuit spawns.
                if (myWantedLevel < IncidentManager.WantedLevel)
                {
                    CreateIncidentSpawnItem();
                }
                else
                {
                    CreateSpawnQueueItem();
                }

            }
            else
            {
                // Ticks every two seconds while not wanted, and the -1 lets the next pursuit pick
                // a new delay.
                Interval = 2000;
                SpawnDelayTimer = -1;

                InitialSpawn = true;

                // The kill counter and kill set of each extra-star tier are reset for the next
                // pursuit.
                SixStarPedsKilled = 0;
                EntityMonitor.SixStarKilledPeds.Clear();

                SevenStarPedsKilled = 0;
                EntityMonitor.SevenStarKilledPeds.Clear();

                EightStarPedsKilled = 0;
                EntityMonitor.EightStarKilledPeds.Clear();

                NineStarPedsKilled = 0;
                EntityMonitor.NineStarKilledPeds.Clear();

                TenStarPedsKilled = 0;
                EntityMonitor.TenStarKilledPeds.Clear();

                // Drops the cached spawn times that CalculateSpawnTime would otherwise dequeue.
                SpawnTimes.Clear();

                ClearSpawnQueue(IncidentManager.ActiveIncident, false);

                CurrentLocation = LocationConfig.Default;

                // On the next wanted tick the wanted level differs from the stored 0, so the new
                // class applies at once.
                Storage.CurrentLocationVGroupList = new List<LocationVehicleGroup>();
                    
                VSpawner = null;
                // An active incident still gets its items queued while the player is not wanted.
                if (IncidentManager.ActiveIncident)
                {
                    CreateIncidentSpawnItem();
                }
            }

            // Stored on every tick, so the 150-unit test measures movement between two ticks and
            // not movement since the class was set.
            LastDetectedZone = playerPos;
            LastDetectedWantedLvl = myWantedLevel;

        }

        /// <summary>
        /// Each failed condition untracks all radar targets and clears RadarActive before
        /// returning.
        /// </summary>
        void PlayerAirRadar()
        {
            if (RadarWantedLevel == 0)
            {
                Extensions.PoliceFocusUntrackAll();
                RadarActive = false;
                return;
            }

            if (Me.WantedLevel < RadarWantedLevel)
            {
                Extensions.PoliceFocusUntrackAll();
                RadarActive = false;
                return;
            }

            Vehicle playerVeh = Me.Vehicle;

            if (!playerVeh.IsUsable())
            {
                Extensions.PoliceFocusUntrackAll();
                RadarActive = false;
                return;
            }

            VehicleType vehType = playerVeh.Type;

            // Planes always qualify; helicopters and blimps qualify only when RadarChopper is set.
            if (vehType != VehicleType.Plane && (!RadarChopper || vehType != VehicleType.Heli && vehType != VehicleType.Blimp))
            {
                Extensions.PoliceFocusUntrackAll();
                RadarActive = false;
                return;
            }

            // With RadarHeight at 100, a plane 120 units above the ground is tracked as active,
            // while at 80 units it is passed with active set to false.
            bool newActive = Extensions.ApproxHeight(playerVeh.Position, false) > RadarHeight;
            Extensions.PoliceFocusTrack(playerVeh, newActive);

            RadarActive = newActive;
        }

        //END

        static void SetUpVehicleSpawns()
        {
            // The XML readers run in this fixed order. StartCheck and RegisterDispatchGroups read
            // the Storage dictionaries, so the constructor calls this before TakeOverGameDispatch.
            ReadXML.GetLoadOutData();
            ReadXML.GetPedData();
            ReadXML.GetVehicleData();
            ReadXML.GetAiData();
            ReadXML.GetResponseSpawnInfo();
            ReadXML.GetVehGroups();
            ReadXML.GetLocations();
            ReadXML.GetResponseZones();
            ReadXML.GetHeavies();
            ReadXML.GetPropData();
            ReadXML.GetRoadblockData();
            ReadXML.GetDispatchGroups();
            ReadXML.GetDispatchLocations();
            ReadXML.GetScriptReplacements();

            NativeOverrideControl.Setup();
        }

        /// <summary>
        /// Checks run in order: world limits, pool space, model loaded, and model is a ped. The
        /// first failure logs and returns null. A zero position or a Z at or below -200 only logs a
        /// warning, and the position is passed on unchanged.
        /// </summary>
        public static Ped CreatePed(Model pModel, Vector3 vPosition, float fHeading = 0.0f)
        {
            if (!WorldLimits.IsWithinWorldLimits(vPosition))
            {
                Log.Write(true, Log.Level.WARN, "CreatePed", string.Format("Position {0} is outside the world limits!", (object)vPosition));
                return null;
            }
            else if (World.PedCount >= World.PedCapacity - MinSpaceInPoolsForSpawn)
            {
                Log.Write(true, Log.Level.WARN, "CreatePed", string.Format("Ped Pool is dangerously low on space! Unable to spawn anymore peds... [{0} / {1}]", (object)World.PedCount, (object)World.PedCapacity));
                return null;
            }
            else if (!pModel.IsLoaded)
            {
                Log.Write(true, Log.Level.WARN, "CreatePed", string.Format("Model {0} is not loaded and cannot be spawned!", (object)pModel));
                return null;
            }
            else if (!pModel.IsPed)
            {
                Log.Write(true, Log.Level.WARN, "CreatePed", string.Format("Model {0} is not a Ped!", (object)pModel));
                return null;
            }

            if (vPosition == Vector3.Zero)
            {
                Log.Write(true, Log.Level.WARN, "CreatePed", "Ped is set to spawn at origin point! Perhaps something went wrong?");
            }

            if (vPosition.Z <= -200.0f)
            {
                Log.Write(true, Log.Level.WARN, "CreatePed", string.Format("Position Z [{0}] is below the valid threshold! Ground Z will be used...", (object)vPosition.Z));
            }

            Log.Write(true, Log.Level.VERBOSE, "CreatePed", string.Format("Spawning a new Ped right now! Current Count: {0} / {1}", (object)World.PedCount, (object)World.PedCapacity));
            // The handle is cast with as, so anything that is not a Ped comes back as null.
            return Entity.FromHandle(Native.Call<int>(Hash.CREATE_PED, 26, pModel.Hash, vPosition.X, vPosition.Y, vPosition.Z, fHeading, false, false)) as Ped;
        }

        /// <summary>
        /// There is no world-limit check here, because the ped is created in the vehicle.
        /// </summary>
        public static Ped CreatePedInsideVehicle(Model pModel, Vehicle pVehicle, VehicleSeat eSeat)
        {
            if (World.PedCount >= World.PedCapacity - MinSpaceInPoolsForSpawn)
            {
                Log.Write(true, Log.Level.WARN, "CreatePed", string.Format("Ped Pool is dangerously low on space! Unable to spawn anymore peds... [{0} / {1}]", (object)World.PedCount, (object)World.PedCapacity));
                return null;
            }

            if (!pModel.IsLoaded)
            {
                Log.Write(true, Log.Level.WARN, "CreatePedInsideVehicle", string.Format("Model {0} is not loaded and cannot be spawned!", (object)pModel));
                return null;
            }
            if (!pModel.IsPed)
            {
                Log.Write(true, Log.Level.WARN, "CreatePedInsideVehicle", string.Format("Model {0} is not a Ped!", (object)pModel));
                return null;
            }

            Log.Write(true, Log.Level.VERBOSE, "CreatePedInsideVehicle", string.Format("Spawning a new Ped right now! Current Count: {0} / {1}", (object)World.PedCount, (object)World.PedCapacity));
            Ped ped = Entity.FromHandle(Function.Call<int>(Hash.CREATE_PED_INSIDE_VEHICLE, pVehicle.Handle, 26, pModel.Hash, eSeat, false, false)) as Ped;

            // A null ped is returned as it is; otherwise the ped is put into the seat again after
            // creation.
            if (ped == null) return ped; ped.SetIntoVehicle(pVehicle, eSeat);

            return ped;

        }

        /// <summary>
        /// Uses the same checks and warnings as CreatePed, but for props; bDynamic is passed as the
        /// last native argument.
        /// </summary>
        public static GTA.Prop CreateProp(Model pModel, Vector3 vPosition, bool bDynamic = true)
        {
            if (!WorldLimits.IsWithinWorldLimits(vPosition))
            {
                Log.Write(true, Log.Level.WARN, "CreateProp", string.Format("Position {0} is outside the world limits!", (object)vPosition));
                return null;
            }
            else if (World.PropCount >= World.PropCapacity - MinSpaceInPoolsForSpawn)
            {
                Log.Write(true, Log.Level.WARN, "CreateProp", string.Format("Prop Pool is dangerously low on space! Unable to spawn anymore props... [{0} / {1}]", (object)World.PropCount, (object)World.PropCapacity));
                return null;
            }
            else if (!pModel.IsLoaded)
            {
                Log.Write(true, Log.Level.WARN, "CreateProp", string.Format("Model {0} is not loaded and cannot be spawned!", (object)pModel));
                return null;
            }
            else if (!pModel.IsProp)
            {
                Log.Write(true, Log.Level.WARN, "CreateProp", string.Format("Model {0} is not a Prop!", (object)pModel));
                return null;
            }

            if (vPosition == Vector3.Zero)
            {
                Log.Write(true, Log.Level.WARN, "CreateProp", "Prop is set to spawn at origin point! Perhaps something went wrong?");
            }

            if (vPosition.Z <= -200.0f)
            {
                Log.Write(true, Log.Level.WARN, "CreateProp", string.Format("Position Z [{0}] is below the valid threshold! Ground Z will be used...", (object)vPosition.Z));
            }

            Log.Write(true, Log.Level.VERBOSE, "CreateProp", string.Format("Spawning a new Prop right now! Current Count: {0} / {1}", (object)World.PropCount, (object)World.PropCapacity));
            return Entity.FromHandle(Native.Call<int>(Hash.CREATE_OBJECT, (InputArgument)pModel.Hash, (InputArgument)vPosition.X, (InputArgument)vPosition.Y, (InputArgument)vPosition.Z, (InputArgument)false, (InputArgument)false, (InputArgument)bDynamic)) as GTA.Prop;
        }

        /// <summary>
        /// Uses the same order of checks as CreatePed, but there is no Z warning for vehicles.
        /// </summary>
        public static GTA.Vehicle CreateVehicle(Model pModel, Vector3 vPosition, float fHeading = 0.0f)
        {
            if (!WorldLimits.IsWithinWorldLimits(vPosition))
            {
                Log.Write(true, Log.Level.WARN, "CreateVehicle", string.Format("Position {0} is outside the world limits!", (object)vPosition));
                return null;
            }
            else if (World.VehicleCount >= World.VehicleCapacity - MinSpaceInPoolsForSpawn)
            {
                Log.Write(true, Log.Level.WARN, "CreateVehicle", string.Format("Vehicle Pool is dangerously low on space! Unable to spawn anymore vehicles... [{0} / {1}]", (object)World.VehicleCount, (object)World.VehicleCapacity));
                return null;
            }
            else if (!pModel.IsLoaded)
            {
                Log.Write(true, Log.Level.WARN, "CreateVehicle", string.Format("Model {0} is not loaded and cannot be spawned!", (object)pModel));
                return null;
            }
            else if (!pModel.IsVehicle)
            {
                Log.Write(true, Log.Level.WARN, "CreateVehicle", string.Format("Model {0} is not a Vehicle!", (object)pModel));
                return null;
            }

            if (vPosition == Vector3.Zero)
            {
                Log.Write(true, Log.Level.WARN, "CreateVehicle", "Vehicle is set to spawn at origin point! Perhaps something went wrong?");
            }

            Log.Write(true, Log.Level.VERBOSE, "CreateVehicle", string.Format("Spawning a new Vehicle right now! Position: {0} - Current Count: {1} / {2}", (object)vPosition, (object)World.VehicleCount, (object)World.VehicleCapacity));

            return Entity.FromHandle(Native.Call<int>(Hash.CREATE_VEHICLE, (InputArgument)pModel.Hash, (InputArgument)vPosition.X, (InputArgument)vPosition.Y, (InputArgument)vPosition.Z, (InputArgument)fHeading, (InputArgument)false, (InputArgument)false, (InputArgument)true)) as Vehicle;
        }

        /// <summary>
        /// The position is chosen by the game's spawn helper for the given dispatch type, so no
        /// world-limit check applies. It returns true only when the handle becomes a usable
        /// vehicle, and pNewVehicle keeps whatever came back even when false is returned.
        /// </summary>
        public static bool TryCreateVehicleFromSpawnHelper(Model pModel, DispatchType eDispatchSpawnType, out Vehicle pNewVehicle)
        {
            pNewVehicle = null;

            if (World.VehicleCount >= World.VehicleCapacity - MinSpaceInPoolsForSpawn)
            {
                Log.Write(true, Log.Level.WARN, "CreateVehicle", string.Format("Vehicle Pool is dangerously low on space! Unable to spawn anymore vehicles... [{0} / {1}]", (object)World.VehicleCount, (object)World.VehicleCapacity));
                return false;
            }
            else if (!pModel.IsLoaded)
            {
                Log.Write(true, Log.Level.WARN, "NativeCreateVehicle", string.Format("Model {0} is not loaded and cannot be spawned!", (object)pModel));
                return false;
            }
            else if (!pModel.IsVehicle)
            {
                Log.Write(true, Log.Level.WARN, "NativeCreateVehicle", string.Format("Model {0} is not a Vehicle!", (object)pModel));
                return false;
            }

            Log.Write(Log.Level.DEBUG, "NativeCreateVehicle", string.Format("Trying Native Spawn for {0} with {1}. Current Count: {2} / {3}", pModel, eDispatchSpawnType, World.VehicleCount, World.VehicleCapacity));
            pNewVehicle = Entity.FromHandle(Memory.SpawnDispatchVehicleForPlayerEx(pModel.Hash, eDispatchSpawnType)) as Vehicle;

            if (pNewVehicle.IsUsable())
            {
                Log.Write(Log.Level.DEBUG, "NativeCreateVehicle", string.Format("Spawn successful for {0}.", eDispatchSpawnType));
                return true;
            }

            Log.Write(true, Log.Level.WARN, "NativeCreateVehicle", string.Format("Spawn unsuccessful for {0}!", eDispatchSpawnType));
            return false;
        }

        /// <summary>
        /// The search range clamps around 250 units. For a target other than the player both bounds
        /// are capped at 250; for the player both are raised to at least 250, and ground vehicles
        /// chasing the player to at least 300. For example, 100 to 400 becomes 250 to 400 for an
        /// aircraft after the player, 300 to 400 for a car, and 100 to 250 for either after another
        /// ped.
        /// </summary>
        private static Vehicle GenerateNewVehicle(Model pModel, float fMinDistance, float fMaxDistance, Ped pTarget = null)
        {
            // A null target means the player.
            pTarget = pTarget ?? Me.Ped;

            if (pTarget != Me.Ped)
            {
                fMinDistance = Math.Min(fMinDistance, 250.0f);
                fMaxDistance = Math.Min(fMaxDistance, 250.0f);
            }
            else
            {
                fMinDistance = Math.Max(fMinDistance, 250.0f);
                fMaxDistance = Math.Max(fMaxDistance, 250.0f);
            }

            Vector3 pTargetPos = pTarget.Position;

            string zoneName = World.GetZoneDisplayName(pTargetPos);
            Log.Write(Log.Level.DEBUG, "GenerateNewVehicle", "Current Zone: " + zoneName.ToUpperInvariant());

            if (pModel.IsAirVehicle())
            {
                if (Dispatch.FindSpawnPointForAircraft(pTarget, Me.Position, fMinDistance, fMaxDistance, 50.0f, out Vector3 vSpawnPt, out float fSpawnHdg, pModel.IsPlane))
                {
                    Vehicle pSpawnedVeh = CreateVehicle(pModel, vSpawnPt, fSpawnHdg);
                    // The model is released once creation has been tried, whether or not it
                    // worked; each branch below does the same.
                    pModel.RemoveResourceFromMemory();

                    if (!pSpawnedVeh.IsUsable()) return null;
                    Log.Write(Log.Level.DEBUG, "GenerateNewVehicle", "Found valid spawn point for Aircraft!");

                    return pSpawnedVeh;
                }

                Log.Write(true, Log.Level.WARN, "GenerateNewVehicle", "Unable to find spawn point for Aircraft...");
            }
            else if (pModel.IsSubmarine())
            {
                if (Dispatch.FindSpawnPointForSubmarine(pTarget, Me.Position, fMinDistance, fMaxDistance, out Vector3 vSpawnPt, out float fSpawnHdg))
                {
                    Vehicle pSpawnedVeh = CreateVehicle(pModel, vSpawnPt, fSpawnHdg);
                    pModel.RemoveResourceFromMemory();

                    if (!pSpawnedVeh.IsUsable()) return null;
                    Log.Write(Log.Level.DEBUG, "GenerateNewVehicle", "Found valid spawn point for Submarine!");

                    return pSpawnedVeh;
                }
                Log.Write(true, Log.Level.WARN, "GenerateNewVehicle", "Unable to find spawn point for Submarine...");
            }
            else if (pModel.IsBoat())
            {
                if (Dispatch.FindSpawnPointForBoat(pTarget, Me.Position, fMinDistance, fMaxDistance, out Vector3 vSpawnPt, out float fSpawnHdg))
                {
                    Vehicle pSpawnedVeh = CreateVehicle(pModel, vSpawnPt, fSpawnHdg);
                    pModel.RemoveResourceFromMemory();

                    if (!pSpawnedVeh.IsUsable()) return null;
                    Log.Write(Log.Level.DEBUG, "GenerateNewVehicle", "Found valid spawn point for Boat!");

                    return pSpawnedVeh;
                }
                Log.Write(true, Log.Level.WARN, "GenerateNewVehicle", "Unable to find spawn point for Boat...");
            }
            else if (pModel.IsGroundVehicle())
            {
                //Vanilla Pursuit Logic, minimum of 300m away, only applied for player Target
                if (pTarget == Me.Ped)
                {
                    fMinDistance = Math.Max(fMinDistance, 300.0f);
                    fMaxDistance = Math.Max(fMaxDistance, 300.0f);
                }

                //Run IsBehind() logic first since its more important to get it to work properly
                if (UseSpawnInFrontLogic)
                {
                    // bOffset from CanSpawnVehicleInFront decides both the point search and the
                    // sideways shift below.
                    if (Dispatch.CanSpawnVehicleInFront(pTarget, out bool bOffset) && Dispatch.FindSpawnPointInFrontForAutomobile(pTarget, Me.Position, fMinDistance, fMaxDistance, bOffset, out Matrix spawnMat))
                    {
                        if (bOffset)
                        {
                            Vector3 vehDimMax = pModel.Dimensions.Item2;
                            //Approximate garage bounds based on referenced vehicle dimensions
                            Vector3 spawnMatPos = spawnMat.GetPosition();
                            Vector3 spawnMatForward = spawnMat.GetForward();
                            // Shifts the point sideways, at right angles to its forward direction,
                            // by the model's maximum X extent. Facing (0, 1) with an extent of
                            // 1.2, it moves 1.2 units toward negative X.
                            spawnMat.SetPosition(
                                new Vector3(
                                    spawnMatPos.X + spawnMatForward.Y * -vehDimMax.X,
                                    spawnMatPos.Y - spawnMatForward.X * -vehDimMax.X,
                                    spawnMatPos.Z));
                        }


                        //Move vehicle x amount of units in direction
                        Vehicle behindVeh = CreateVehicle(pModel, spawnMat.GetPosition(), spawnMat.GetForward().ToHeading());
                        pModel.RemoveResourceFromMemory();

                        if (!behindVeh.IsUsable())
                        {
                            return null;
                        }

                        // Only the front spawn without an offset gets a rolling start.
                        if (!bOffset)
                        {
                            behindVeh.ForwardSpeed = 10.0f;
                        }

                        Log.Write(Log.Level.DEBUG, "GenerateNewVehicle", "Found valid spawn point in front for Ground Vehicle!");
                        return behindVeh;
                    }
                }

                // Used when the front logic is off or found no point.
                if (Dispatch.FindSpawnPointForAutomobile(pTarget, Me.Position, fMinDistance, fMaxDistance, out Matrix spawnMatRoad))
                {
                    Vehicle pSpawnedVeh = CreateVehicle(pModel, spawnMatRoad.GetPosition(), spawnMatRoad.GetForward().ToHeading());
                    pModel.RemoveResourceFromMemory();

                    if (!pSpawnedVeh.IsUsable())
                    {
                        return null;
                    }
                    // Given a forward speed of 10 straight away, the same as the front spawn
                    // without an offset.
                    pSpawnedVeh.ForwardSpeed = 10.0f;

                    Log.Write(Log.Level.DEBUG, "GenerateNewVehicle", "Found valid spawn point for Ground Vehicle!");
                    return pSpawnedVeh;
                }

                Log.Write(true, Log.Level.WARN, "GenerateNewVehicle", "Unable to find spawn point for Ground Vehicle...");
            }
            else
            {
                Log.Write(true, Log.Level.WARN, "GenerateNewVehicle", "This Model is not of a valid Vehicle Type that can be spawned!");
            }

            return null;
        }

        /// <summary>
        /// Returns null when the model is not in the game archive, when loading does not finish
        /// within the 5000 timeout, or on any exception, which also releases the model.
        /// </summary>
        private static Vehicle SpawnVehicleFromInfo(Spawned s)
        {
            Model model = s.Vinfo.Vehicle;

            try
            {
                Log.Write(Log.Level.DEBUG, "SpawnVehicle", "Spawning vehicle " + s.Vinfo.VehicleString);

                if (!model.IsInCdImage)
                {
                    Log.Write(true, Log.Level.WARN, "SpawnVehicle", "Vehicle model " + s.Vinfo.VehicleString + ", is not showing in the game files! Check your game files!");
                    return null;
                }


                //Request the vehicle resource
                if (!StreamingController.Load(model, 5000))
                {
                    Log.Write(Log.Level.DEBUG, "SpawnVehicle", "Vehicle model " + s.Vinfo.VehicleString + ", has been requested but is not loaded yet!");
                    return null;
                }

                // The game's helper is tried only for units sent after the player while wanted. If
                // it fails or is switched off, the normal point search below runs.
                if (s.DispatchedForPlayer && Me.IsWanted)
                {
                    //Try to spawn the ground or boat vehicle using SPAWN_HELPER
                    if (NativeGroundSpawner && model.IsGroundVehicle() && TryCreateVehicleFromSpawnHelper(model, DispatchType.DT_PoliceAutomobile, out Vehicle newGroundVeh))
                    {
                        model.RemoveResourceFromMemory();
                        return newGroundVeh;
                    }

                    if (NativeBoatSpawner && model.IsBoat() && TryCreateVehicleFromSpawnHelper(model, DispatchType.DT_PoliceBoat, out Vehicle newBoatVeh))
                    {
                        model.RemoveResourceFromMemory();
                        return newBoatVeh;
                    }
                }

                Log.Write(Log.Level.DEBUG, "SpawnVehicle", "Generating position for " + s?.ToString());

                // For incident items the search centres on a random living enemy; otherwise the
                // null target makes GenerateNewVehicle use the player.
                return GenerateNewVehicle(model, s.Lvg.SpawnInfo.MinDistance, s.Lvg.SpawnInfo.MaxDistance, s.Incident?.EnemiesAlive.RandomElement());
            }

            catch (Exception e)
            {
                Log.Write(true, Log.Level.ERROR, "SpawnVehicle", e);
                model.RemoveResourceFromMemory();
                return null;
            }
        }

        /// <summary>
        /// Spawns a vehicle from given Spawned object
        /// Sets important flags to them, like StartFleeing and DrivingBehavior
        /// </summary>
        /// <param name="s">Spawned that does not contain a vehicle entity yet</param>
        /// <returns>A Vehicle if successful</returns>
        public static Vehicle SpawnVehicle(Spawned s)
        {
            Vehicle spawnedVehicle = SpawnVehicleFromInfo(s);

            if (!spawnedVehicle.IsUsable()) return null;

            Log.Write(Log.Level.INFO, nameof(SpawnVehicle), s.Vinfo.VehicleString + " spawned successfully!");

            spawnedVehicle.SetPopulationType(EntityPopulationType.Mission, true, true);

            spawnedVehicle.ApplySpawnInfo(s.Vinfo);

            switch (spawnedVehicle.Type)
            {
                case VehicleType.Plane:
                    // Planes get a far LOD distance of 1500 and a forward speed of 30, so they are
                    // moving when they appear.
                    spawnedVehicle.LodDistance = 1500;

                    //Set vehicle speed
                    spawnedVehicle.ForwardSpeed = 30.0f;

                    //Vehicles have unlimited fuel
                    spawnedVehicle.CanEngineDegrade = false;

                    spawnedVehicle.SetBrokenPartsDontAffectAIHandling(true);

                    //Close vehicle landing gears (just so it doesnt look bad ingame when distantly spawned)
                    spawnedVehicle.LandingGearState = VehicleLandingGearState.Retracted;

                    break;

                case VehicleType.Heli:
                case VehicleType.Blimp:
                    // Helicopters and blimps start with full rotor speed and the gear retracted,
                    // like planes.
                    spawnedVehicle.HeliBladesSpeed = 1.0f;
                    spawnedVehicle.CanEngineDegrade = false;
                    spawnedVehicle.LandingGearState = VehicleLandingGearState.Retracted;
                    break;
            }

            spawnedVehicle.IsEngineRunning = true;

            spawnedVehicle.CanPretendOccupants = false;

            spawnedVehicle.PreviouslyOwnedByPlayer = false;

            //Set vehicle as spawned by Dispatch for proper IV game logic
            spawnedVehicle.SetConfigFlag(VehicleConfigFlags.WasCreatedByDispatch, true);

            return spawnedVehicle;
        }

        /// <summary>
        /// Spawns a ped inside a vehicle.
        /// The spawned ped is given a proper task to combat player, etc, according to Spawned s.
        /// </summary>
        /// <returns>Spawned Ped if successful, null otherwise</returns>
        public static Ped SpawnPedOnSeat(Vehicle v, VehicleSeat seat, PedSpawnInfo pinfo)
        {
            Log.Write(Log.Level.DEBUG, "SpawnPedOnSeat", "Creating ped " + pinfo.ModelName);

            if (!pinfo.Model.IsInCdImage)
            {
                Log.Write(Log.Level.WARN, "SpawnPedOnSeat", "Ped model " + pinfo.ModelName + " is not showing in the game files! Check your game files!");
                return null;
            }

            //Request the ped resource
            if (!StreamingController.Load(pinfo.Model, 5000))
            {
                Log.Write(Log.Level.DEBUG, "SpawnPedOnSeat", "Ped model " + pinfo.ModelName + " has been requested but is not loaded yet!");
                return null;
            }

            //Create the ped
            Ped driver = CreatePedInsideVehicle(pinfo.Model, v, seat);

            // The model is released right after creation, whether or not it worked.
            pinfo.Model.RemoveResourceFromMemory();

            if (!driver.IsUsable())
            {
                Log.Write(Log.Level.WARN, "SpawnPedOnSeat", "Unable to spawn this ped model: " + pinfo.ModelName);
                return null;
            }

            // Gives the ped the RandomAmbient population type, unlike the Mission type that
            // SpawnVehicle gives the vehicle.
            driver.SetPopulationType(EntityPopulationType.RandomAmbient, true, true);

            driver.ApplySpawnInfo(pinfo);

            return driver;
        }

        /// <summary>
        /// Spawn peds inside a vehicle given by vInfo, asigns to it a Spawned instance
        /// </summary>
        /// <returns>A dictionary with the spawned Ped as key and PedSpawnInfo as value</returns>
        public static Dictionary<Ped, PedSpawnInfo> SpawnPedsInsideVehicle(Vehicle v, VehicleInfo vInfo)
        {
            var pedDictionary = new Dictionary<Ped, PedSpawnInfo>(vInfo.Peds.Count);

            // A vehicle that fails IsAlive gets an empty dictionary.
            if (!v.IsAlive()) return pedDictionary;

            Log.Write(Log.Level.VERBOSE, "SpawnPedsInsideVehicle", "Vehicle model: " + vInfo.Vehicle.ToString());
            Log.Write(Log.Level.VERBOSE, "SpawnPedsInsideVehicle", "Max passengers: " + vInfo.MaxPassengers.ToString());

            bool hasDriver = false;
            bool failedAPedAdd = false;
            int spawned = 0;

            int seats = v.PedCapacity();

            foreach (var pair in vInfo.Peds)
            {
                // Checked before each seat, so the loop stops only once spawned exceeds
                // MaxPassengers; with MaxPassengers at 3, up to four peds are created.
                if (spawned > vInfo.MaxPassengers) break;

                var seat = pair.Key;

                #region Seat conditions checking

                // Seat numbers start at -1 for the driver, so the last usable index is the
                // capacity minus 2. A capacity of 4 allows seats -1 to 2, and seat 3 is skipped.
                int seatAsInt = (int)seat;
                bool isDriverSeat = seat == VehicleSeat.Driver;
                // Records that a driver seat was configured, even if its spawn is later skipped.
                hasDriver |= isDriverSeat;

                //Are there enough seats?
                if (seatAsInt > seats - 2) 
                {
                    Log.Write(Log.Level.WARN, "SpawnPedsInsideVehicle", string.Format("Seat {0} is larger than the max number of seats for this vehicle: {1}", seatAsInt, vInfo.VehicleString)); 
                    Log.Write(Log.Level.WARN, "SpawnPedsInsideVehicle", string.Format("{0} - Total number of seats: {1} - Last seat usable: {2}", vInfo.VehicleString, seats, seats - 2));
                    continue; 
                }

                //Is the seat avaliable?
                if (!v.IsSeatFree(seat))
                {
                    Log.Write(Log.Level.DEBUG, "SpawnPedsInsideVehicle", string.Format("{0} seat isn't free in {1}", seat, vInfo.VehicleString));
                    continue;
                }

                #endregion

                // One ped info is picked at random from the list for this seat.
                PedSpawnInfo pinfo = pair.Value.GetRandomElement();

                Ped p = SpawnPedOnSeat(v, seat, pinfo);

                if (!p.IsUsable())
                {
                    Log.Write(Log.Level.DEBUG, "SpawnPedsInsideVehicle", string.Format("Couldn't spawn ped in {0} seat, skipping...", seat));
                    continue;
                }

                // K9 peds are made animals in the wild-animal group when needed and given the
                // vehicle's K9 animation. Other peds become cops unless they are already SWAT, cop
                // or army, and they search for a lost target.
                if (pinfo.K9)
                {
                    if (p.PedType != PedType.Animal)
                    {
                        Memory.SetPedAs(p, PedType.Animal, true, RelationshipGroupHash.WildAnimal);
                        Log.Write(Log.Level.VERBOSE, "PedTypeCheck", string.Format("Set ped as animal: {0}", p.Handle));
                    }
                    
                    K9_AI.SetDogInsideVehicle(p, v, seat, vInfo.K9Animation);
                }
                else
                {
                    switch (p.PedType)
                    {
                        case PedType.Swat:
                        case PedType.Cop:
                        case PedType.Army:
                            break;
                        default:
                            p.SetAsCop(true);
                            p.ResetDefaultTask();
                            Log.Write(Log.Level.VERBOSE, "PedTypeCheck", string.Format("Set ped as cop: {0}", p.Handle));
                            break;
                    }

                    p.TargetLossResponse = TargetLossResponse.SearchForTarget;
                }

                // A ped in a gunner seat is also handed to GunnerAI_Controller.
                if (vInfo.GunnerSeats.Count > 0 && vInfo.GunnerSeats.Contains(seat))
                {
                    GunnerAI_Controller.Add(p, v, vInfo);

                    Log.Write(Log.Level.DEBUG, ScriptName, "Added Vehicle Gunner to Gunner Queue");
                }
                // A failed add only logs; the ped stays spawned and still counts toward spawned.
                if (!pedDictionary.TryAdd(p, pinfo))
                {
                    failedAPedAdd = true;
                    Log.Write(Log.Level.WARN, "SpawnPedsInsideVehicle", string.Format("Failed to add ped [{0}] to list!", p.Handle));
                }

                spawned++;
            }

            if (failedAPedAdd)
            {
                Log.Write(true, Log.Level.WARN, "SpawnPedsInsideVehicle", "Unable to add one or more peds to the spawn list!");
            }

            if (!hasDriver)
            {
                Log.Write(true, Log.Level.WARN, "SpawnPedsInsideVehicle", "No Driver was specified for this vehicle: " + vInfo.VehicleString + "). Check ResponseVehicles.xml and make sure seat -1 is assigned!");
            }

            return pedDictionary;
        }

        /// <summary>
        /// Light blocks only taser ragdoll. Any other type also blocks bullet ragdoll
        /// and makes the ped melee-proof. The steps after the switch apply to every type.
        /// </summary>
        public static void MakeJuggernaut(Ped jugPed, JuggernautType jugType)
        {
            switch (jugType)
            {
                case JuggernautType.Light: // Disable Ragdoll / Additional logic for Tased Ped
                    Log.Write(Log.Level.VERBOSE, "JugCheck", "LightDisableRagdoll - Disables ragdoll upon being tased");
                    jugPed.SetRagdollBlockingFlags(RagdollBlockingFlags.ElectrocutionRagdollImpulse);
                    break;
                default: //Disable Ragdoll
                    Log.Write(Log.Level.VERBOSE, "JugCheck", "HeavyDisableRagdoll - Disables ragdoll upon being shot with bullets and tased");
                    jugPed.SetRagdollBlockingFlags(RagdollBlockingFlags.ElectrocutionRagdollImpulse | RagdollBlockingFlags.BulletImpactRagdollImpulse);
                    Log.Write(Log.Level.VERBOSE, "JugCheck", "IsMeleeProof");
                    jugPed.IsMeleeProof = true;
                    break;
            }

            Log.Write(Log.Level.VERBOSE, "JugCheck", "CanSufferCriticalHits");
            jugPed.CanSufferCriticalHits = false;            //Disable headshots

            Log.Write(Log.Level.VERBOSE, "JugCheck", "IsFireProof");
            jugPed.IsFireProof = true;                       //Prevent them from panicing for fire (that endless period jumping around while burning

            Log.Write(Log.Level.VERBOSE, "JugCheck", "ClearBloodDamage");
            jugPed.ClearBloodDamage();

            Log.Write(Log.Level.VERBOSE, "JugCheck", "ResetVisibleDamage");
            jugPed.ClearVisibleDamage();

            Log.Write(Log.Level.VERBOSE, "JugCheck", "DisableHurt");
            jugPed.SetConfigFlag(PedConfigFlagToggles.DisableHurt, true);


            Log.Write(Log.Level.VERBOSE, "JugCheck", "DisableWrithe");
            jugPed.SetConfigFlag(PedConfigFlagToggles.DisableWrithe, true);

            Log.Write(Log.Level.VERBOSE, "JugCheck", "FleeFix");
            jugPed.SetFleeAttributes(FleeAttributes.PanicExemptFromCombat, true); // 0x00000200
            Log.Write(Log.Level.VERBOSE, "JugCheck", "DisableBust");
            jugPed.SetCombatAttribute(CombatAttributes.DisableBust, false);
            Log.Write(Log.Level.VERBOSE, "JugCheck", "AlwaysEquipBestWeapon");
            jugPed.SetCombatAttribute(CombatAttributes.AlwaysEquipBestWeapon, true);
            Log.Write(Log.Level.VERBOSE, "JugCheck", "FightEvenIfUnarmed");
            jugPed.SetCombatAttribute(CombatAttributes.FightEvenIfUnarmed, true);
            Memory.SetPedSmokeProof(jugPed, true);
            Log.Write(Log.Level.VERBOSE, "JugCheck", "Making a Juggernaut was successful");
        }

        /// <summary>
        /// Returns 0 for no delay, or a future game time from Time.FutureFromMilliseconds. Zone
        /// delays are in seconds, so a pair (5, 10) gives a random value from 5000 to 10000 ms,
        /// which is then turned into a future time.
        /// </summary>
        public static int CalculateSpawnDelay(string zone)
        {
            //No spawn delay during an incident
            if (IncidentManager.ActiveIncident)
                return 0;

            //Don't delay if the wanted level is about to reach hidden evasion
            if (Me.Wanted.GetTimeUntilHiddenEvasionStarts() <= 30.0f)
            { return 0; }

            // A zone without an entry, after lower-casing, gets no delay.
            if (!Storage.ZoneSpawnDelays.TryGetValue(zone.ToLowerInvariant(), out var spawnDelaySet))
                return 0;

            int spawnDelay = RandomNumber.Get(spawnDelaySet.Item1 * 1000, spawnDelaySet.Item2 * 1000);

            Log.Write(Log.Level.DEBUG, "CalculateSpawnDelay", string.Format("MinDelay: {0}|MaxDelay: {1}|Using: {2}", spawnDelaySet.Item1 * 1000, spawnDelaySet.Item2 * 1000, spawnDelay));

            return Time.FutureFromMilliseconds(spawnDelay);
        }

        /// <summary>
        /// Picks a random wait in seconds, multiplied by 1000, from the respawn range for a respawn
        /// or from the spawn range otherwise. It then applies the rules of the other overload, with
        /// retry left false.
        /// </summary>
        public static int CalculateSpawnTime(VehicleSpawnInfo vehSpawnInfo, bool respawn)
        {           
            int spawnDelay = respawn ? RandomNumber.Get(vehSpawnInfo.MinRespawn * 1000, vehSpawnInfo.MaxRespawn * 1000) : RandomNumber.Get(vehSpawnInfo.MinSpawn * 1000, vehSpawnInfo.MaxSpawn * 1000);

            Log.Write(Log.Level.VERBOSE, "CalculateSpawnTime", string.Format("SpawnMin: {0}|SpawnMax: {1}|RespawnMin: {2}|RespawnMax: {3}|Extracted: {4}", vehSpawnInfo.MinSpawn * 1000, vehSpawnInfo.MaxSpawn * 1000, vehSpawnInfo.MinRespawn * 1000, vehSpawnInfo.MaxRespawn * 1000, spawnDelay));

            return CalculateSpawnTime(spawnDelay);
        }

        /// <summary>
        /// Trace: a wait that gives now+3000 is raised to SpawnDelayTimer when that is later, say
        /// now+8000. A cached time of now+5000 then lowers it back to now+5000, because the cache
        /// is applied after the delay floor. The result is passed to AdjustSpawnTime with a step of
        /// 1000.
        /// </summary>
        public static int CalculateSpawnTime(int waitTime, bool retry = false)
        {
            int spawnTime = Time.FutureFromMilliseconds(waitTime);
            Log.Write(Log.Level.VERBOSE, "CalculateSpawnTime", string.Format("Spawn Time: {0}", spawnTime));

            if (spawnTime < SpawnDelayTimer)
            {
                spawnTime = SpawnDelayTimer;
                Log.Write(Log.Level.VERBOSE, "CalculateSpawnTime", string.Format("Delayed Time: {0}", spawnTime));
            }

            // A retry never uses a cached time; any other call dequeues one entry when the queue
            // has one.
            if (!retry && SpawnTimes.Count > 0)
            {
                int time = SpawnTimes.Dequeue();
                Log.Write(Log.Level.VERBOSE, "CalculateSpawnTime", string.Format("Cached Time: {0}", time));

                spawnTime = Math.Min(time, spawnTime);
            }

            spawnTime = AdjustSpawnTime(spawnTime, TimeBetweenItemSpawns * 1000);
            Log.Write(Log.Level.VERBOSE, "CalculateSpawnTime", string.Format("Final Spawn Time: {0}", spawnTime));

            return spawnTime;
        }
        
		/// <summary>
		/// Tests a usable target for being in or around water, and otherwise tests the position
		/// itself. Water sends the lookup to the sea zones, and land sends it to the land zones.
		/// </summary>
		public static string GetResponseGeography(Vector3 location, Ped target = null)
		{
			if (target.IsUsable() && target.IsInOrAroundWater() || !target.IsUsable() && location.IsAroundWater())
			{
				return SixStarResponse.GetResponseGeographyWater(location);
			}
			return SixStarResponse.GetResponseGeographyLand(location);
		}
        
        /// <summary>
        /// Tests run in order: the special land rectangles, the highway, then the game's zone name
        /// with its fallbacks, then the ZoneAssignments map. It returns the assigned name in lower
        /// case, or "null" when the zone has no assignment.
        /// </summary>
        private static string GetResponseGeographyLand(Vector3 location)
        {
            foreach (var rect in Storage.SpecialLandZones)
            {
                if (rect.Item1.Contains(location.X, location.Y))
                {
                    Log.Write(false, Log.Level.DEBUG, "GetResponseGeographyLand rect.Zone.Name = ", rect.Item2);
                    return rect.Item2;
                }
            }

            if (location.IsOnHwy())
            {
                Log.Write(false, Log.Level.DEBUG, "GetResponseGeographyLand = ", "highway");
                return "highway";
            }

            // Stays true only while the zone comes straight from the position or its top or bottom
            // Z, so only those positions update LastValidLandZone.
            bool updatePos = true;
            string zone = World.GetZoneDisplayName(location).ToLowerInvariant();

            // An empty name or "sanand" triggers the fallbacks in turn: the name at the
            // approximate top Z, then at the bottom Z, then the last valid land zone if it is
            // within 300 units in 2D, and finally, if the name is still empty, the zone of the
            // nearest street position.
            if (string.IsNullOrEmpty(zone) || zone == "sanand")
            {
                Log.Write(false, Log.Level.DEBUG, "GetResponseGeographyLand zone null or SanAnd, current location = ", location);

                if (string.IsNullOrEmpty(zone) || zone == "sanand")
                {
                    zone = World.GetZoneDisplayName(new Vector3(location.X, location.Y, location.ApproxTopZ())).ToLowerInvariant();
                    Log.Write(false, Log.Level.DEBUG, "GetResponseGeographyLand zone is null or SanAnd, attempting to return heightmap topZ = ", zone);
                }

                if (string.IsNullOrEmpty(zone) || zone == "sanand")
                {
                    zone = World.GetZoneDisplayName(new Vector3(location.X, location.Y, location.ApproxBottomZ())).ToLowerInvariant();
                    Log.Write(false, Log.Level.DEBUG, "GetResponseGeographyLand zone is null or SanAnd, attempting to return heightmap bottomZ = ", zone);
                }

                if (string.IsNullOrEmpty(zone) || zone == "sanand")
                {
                    updatePos = false;
                    if (LastValidLandZone != Vector3.Zero && location.DistanceTo2D(LastValidLandZone) < 300.0f)
                    {
                        zone = World.GetZoneDisplayName(LastValidLandZone).ToLowerInvariant();
                        Log.Write(false, Log.Level.DEBUG, "GetResponseGeographyLand zone is null or SanAnd, return last valid zone = ", zone);
                    }
                }

                if (string.IsNullOrEmpty(zone))
                {
                    updatePos = false;
                    zone = World.GetZoneDisplayName(World.GetNextPositionOnStreet(location)).ToLowerInvariant();
                    Log.Write(false, Log.Level.DEBUG, "GetResponseGeographyLand zone is still null, attempting to return nearest road zone = ", zone);
                }
            }

            // On land, "oceana" reuses the last valid land zone within 300 units; farther away the
            // name is kept and goes to the assignment lookup.
            if (zone == "oceana")
            {
                updatePos = false;
                Log.Write(false, Log.Level.DEBUG, "GetResponseGeographyLand zone is ocean but isn't around water, current location = ", location);

                if (LastValidLandZone != Vector3.Zero && location.DistanceTo2D(LastValidLandZone) < 300.0f)
                {
                    zone = World.GetZoneDisplayName(LastValidLandZone).ToLowerInvariant();
                    Log.Write(false, Log.Level.DEBUG, "GetResponseGeographyLand zone is ocean but isn't around water, return last valid zone = ", zone);
                }
            }

            if (Storage.ZoneAssignments.TryGetValue(zone.ToLowerInvariant(), out var newZone))
            {
                if (updatePos) LastValidLandZone = location;
                Log.Write(false, Log.Level.DEBUG, "GetResponseGeographyLand assignment = ", newZone.ToLowerInvariant());
                return newZone.ToLowerInvariant();
            }

            Log.Write(true, Log.Level.ERROR, "GetResponseGeographyLand zone name " + zone.ToLowerInvariant(), " is missing from responsezones.xml!");
            return "null";
        }

        private static string GetResponseGeographyWater(Vector3 location)
        {
            // Entering water forgets the last land position, so the 300-unit reuse needs a fresh
            // land fix after the player returns ashore.
            LastValidLandZone = Vector3.Zero;

            foreach (var rect in Storage.SpecialSeaZones)
            {
                if (rect.Item1.Contains(location.X, location.Y))
                {
                    Log.Write(false, Log.Level.DEBUG, "GetResponseGeographyWater rect.Zone.Name = ", rect.Item2);
                    return rect.Item2;
                }
            }

            Log.Write(false, Log.Level.DEBUG, "GetResponseGeographyWater = ", "ocean");

            return "ocean";
        }

        /// <summary>
        /// Builds the flags from the position and the target's vehicle. The water depth flags come
        /// first and are set even without a target; the vehicle flags need a target whose current
        /// vehicle passes IsAlive.
        /// </summary>
        public static ResponseType GetResponseFlags(Vector3 vLocation, Ped pTarget = null)
        {
            ResponseType flags = ResponseType.None;

            float zBottom = vLocation.ApproxBottomZ();

            // Only a position below the approximate bottom Z, with water found there, counts. For
            // example, a water level of 10 with a Z of -50 gives a depth of 60, which sets Sub and
            // Deep, while a depth of 3 sets nothing.
            if (vLocation.Z < zBottom && Water.GetWaterLevelNoWaves(new Vector3(vLocation.X, vLocation.Y, zBottom), out float waterHeight))
            {
                float waterDist = waterHeight - vLocation.Z;

                if (waterDist > 5.0f)
                {
                    flags |= ResponseType.Sub;
                }

                if (waterDist > 50.0f)
                {
                    flags |= ResponseType.Deep;
                }
            }

            if (pTarget == null)
            {
                return flags;
            }

            Vehicle targetVeh = pTarget.CurrentVehicle;

            if (!targetVeh.IsAlive())
            {
                return flags;
            }

            // Air is set above 5 units over the ground and High above 100, so a vehicle at 150
            // gets both.
            if (targetVeh.IsInAir)
            {
                float height = Extensions.ApproxHeight(vLocation, false);

                if (height > 5.0f)
                {
                    flags |= ResponseType.Air;
                }

                if (height > 100.0f)
                {
                    flags |= ResponseType.High;
                }
            }

            VehicleType targetVehType = targetVeh.Type;

            // Only one of these applies: plane first, then helicopter or blimp, then the speed
            // test.
            if (targetVehType == VehicleType.Plane)
            {
                flags |= ResponseType.Plane;
            }
            else if (targetVehType == VehicleType.Heli || targetVehType == VehicleType.Blimp)
            {
                flags |= ResponseType.Helicopter;
            }
            else if (targetVeh.Speed > HighspeedPursuitSpeedRequired)
            {
                flags |= ResponseType.VeryFast;
            }

            Model vMod = targetVeh.Model;

            // Tanks get both Heavy and SuperHeavy; the other listed classes get only Heavy.
            if (vMod.IsVehicleType(VehicleClassType.Tank) || vMod.IsVehicleType(VehicleClassType.TankAmphibious))
            {
                flags |= ResponseType.Heavy | ResponseType.SuperHeavy;
            }

            if (vMod.IsVehicleType(VehicleClassType.Heavy) || vMod.IsVehicleType(VehicleClassType.Ground) || vMod.IsVehicleType(VehicleClassType.Chopper) || vMod.IsVehicleType(VehicleClassType.Plane) || vMod.IsVehicleType(VehicleClassType.ArmedSub) || vMod.IsVehicleType(VehicleClassType.ArmedBoat))
            {
                flags |= ResponseType.Heavy;
            }

            return flags;
        }


        /// <summary>
        /// Finds the most specific key present in keys. Weights are tried from SuperHeavy down to
        /// Regular, heights in three passes (air, then underwater, then Regular), and speeds from
        /// Plane down to Regular, with weight as the outer loop in each pass. For example, Heavy,
        /// Helicopter and Air flags, with keys (Regular, Air, Helicopter) and (Heavy, Regular,
        /// Regular), return the first key, because the air pass runs before the regular-height
        /// pass.
        /// </summary>
        public static (ResponseWeight, ResponseHeight, ResponseSpeed) GetResponseType(ResponseType flags, ICollection<(ResponseWeight, ResponseHeight, ResponseSpeed)> keys)
        {
            List<ResponseWeight> weight = new List<ResponseWeight>();
            List<ResponseHeight> height = new List<ResponseHeight>();
            List<ResponseSpeed> speed = new List<ResponseSpeed>();

            if (flags.HasFlag(ResponseType.SuperHeavy))
            {
                weight.Add(ResponseWeight.SuperHeavy);
            }

            if (flags.HasFlag(ResponseType.Heavy))
            {
                weight.Add(ResponseWeight.Heavy);
            }

            // Regular is always the last weight and the last speed, so every pass ends with its
            // regular options.
            weight.Add(ResponseWeight.Regular);

            if (flags.HasFlag(ResponseType.Plane))
            {
                speed.Add(ResponseSpeed.Plane);
            }

            if (flags.HasFlag(ResponseType.Helicopter))
            {
                speed.Add(ResponseSpeed.Helicopter);
            }

            if (flags.HasFlag(ResponseType.VeryFast))
            {
                speed.Add(ResponseSpeed.VeryFast);
            }

            if (flags.HasFlag(ResponseType.Fast))
            {
                speed.Add(ResponseSpeed.Fast);
            }

            speed.Add(ResponseSpeed.Regular);

            if (flags.HasFlag(ResponseType.Air))
            {
                if (flags.HasFlag(ResponseType.High))
                {
                    height.Add(ResponseHeight.High);
                }

                if (flags.HasFlag(ResponseType.Air))
                {
                    height.Add(ResponseHeight.Air);
                }

                foreach (ResponseWeight wItem in weight)
                {
                    foreach (ResponseHeight hItem in height)
                    {
                        foreach (ResponseSpeed sItem in speed)
                        {
                            if (keys.Contains((wItem, hItem, sItem))) return (wItem, hItem, sItem);
                        }
                    }
                }
            }

            height.Clear();

            if (flags.HasFlag(ResponseType.Sub))
            {
                if (flags.HasFlag(ResponseType.Deep))
                {
                    height.Add(ResponseHeight.Deep);
                }

                if (flags.HasFlag(ResponseType.Sub))
                {
                    height.Add(ResponseHeight.Sub);
                }

                foreach (ResponseWeight wItem in weight)
                {
                    foreach (ResponseHeight hItem in height)
                    {
                        foreach (ResponseSpeed sItem in speed)
                        {
                            if (keys.Contains((wItem, hItem, sItem))) return (wItem, hItem, sItem);
                        }
                    }
                }
            }

            height.Clear();
            height.Add(ResponseHeight.Regular);

            foreach (ResponseWeight wItem in weight)
            {
                foreach (ResponseHeight hItem in height)
                {
                    foreach (ResponseSpeed sItem in speed)
                    {
                        if (keys.Contains((wItem, hItem, sItem))) return (wItem, hItem, sItem);
                    }
                }
            }

            // Returned even when it is absent from keys, so a caller's TryGetValue can still fail.
            return (ResponseWeight.Regular, ResponseHeight.Regular, ResponseSpeed.Regular);
        }

        /// <summary>
        /// Keeps the location groups whose ActualMax exceeds the spawned plus queued count of their
        /// vehicle group and picks one at random; ActualMax 3 with 2 spawned and 1 queued is left
        /// out. It returns null with lvg null when the input is null or every group is full, and
        /// null with lvg set when the tag lookup or the recheck fails.
        /// </summary>
        public static VehicleGroups GetRandomVehicleGroups(IEnumerable<LocationVehicleGroup> locationVGroupDict, out LocationVehicleGroup lvg)
        {
            lvg = null;

            if (locationVGroupDict == null)
            {
                Log.Write(Log.Level.VERBOSE, "GetRandomVGroup", "Current Wanted Dictionary is null, so returning null");
                return null;
            }

            // The query is deferred, so it is evaluated by Any and again when the random element
            // is taken.
            var validLocations = from vgroup in locationVGroupDict
                                 select new { lg = vgroup, vg = Storage.VGroupDictionary[vgroup.Tag] } into a
                                 where a.lg.ActualMax > a.vg.CurrentlySpawned + a.vg.CurrentlyInSpawnQueue
                                 select a.lg;

            if (!validLocations.Any())
            {
                Log.Write(Log.Level.VERBOSE, "GetRandomVGroup", string.Format("No available VSpawns to spawn (all full), Current Time: {0}", Time.Current));

                foreach (var lg in locationVGroupDict)
                {
                    Log.Write(Log.Level.VERBOSE, "GetRandomVGroup", string.Format("Vgroup {0}, Currently Spawned {1} | in Queue {2} | Max Spawns {3}", lg.Tag, Storage.VGroupDictionary[lg.Tag].CurrentlySpawned, Storage.VGroupDictionary[lg.Tag].CurrentlyInSpawnQueue, lg.ActualMax));
                }


                return null;
            }

            lvg = validLocations.RandomElement();

            if (!Storage.VGroupDictionary.TryGetValue(lvg.Tag, out var vGroup))
            {
                Log.Write(true, Log.Level.WARN, "GetRandomVGroup", "Looks like the vehicle group is returning null because This tag doesnt exist:'" + lvg.Tag + "'");
                return null;
            }

            Log.Write(true, Log.Level.VERBOSE, "GetRandomVGroup", string.Format("Selected Vgroup {0}, Currently Spawned {1} | in Queue {2} | Max Spawns {3}", vGroup.Tag, vGroup.CurrentlySpawned, vGroup.CurrentlyInSpawnQueue, lvg.ActualMax));

            // Checked again because the counts are read afresh after the pick.
            if (vGroup.CurrentlySpawned + vGroup.CurrentlyInSpawnQueue >= lvg.ActualMax)
            {
                Log.Write(true, Log.Level.VERBOSE, "GetRandomVGroup", "Vehicle group type is maxed out, let's try to get another random vehicle group:'" + lvg.Tag + "'");
                return null;
            }

            Log.Write(Log.Level.VERBOSE, "GetRandomVGroup", "Selected Vgroup " + vGroup.Tag + " contains following vehicles:");

            foreach (Tuple<VehicleInfo, VehicleSpawnLimits> vLimits in vGroup.Vehicles.List)
            {
                Log.Write(Log.Level.VERBOSE, "GetRandomVGroup", vLimits.Item1.Tag ?? "");
            }

            return vGroup;
        }

        #endregion
    }
