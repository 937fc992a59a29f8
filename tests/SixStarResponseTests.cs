/*
 * Each test starts the SixStar mod inside a fresh TestGame and drives it with console commands
 * through Run, then checks the returned output and ModLog text with regexes. Data files are
 * rewritten through Read and Write before Start, and Run is only called after Start. The three
 * helpers turn log and Show text into class names, map distances and crew handles. `using var`
 * disposes each game when its test ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

public class SixStarResponseTests
{
	/// <summary>
	/// Passed to the plugin's IsDispatchTypeSuppressed so the last test can read one dispatch
	/// type's state before and after toggling the mod.
	/// </summary>
	const int PoliceAutomobile = 1; // SixStar.DispatchType.DT_PoliceAutomobile
	/// <summary>
	/// The Cdecl convention and the int and long signatures must match the native exports that
	/// game.Plugin binds these delegates to, or the calls read garbage.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int IsDispatchTypeSuppressed(int type);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate long TestGetConnectedToken();

	/// <summary>The response classes StartCheck switched to, as "LOCATION | Wanted Level: N | Flags: F".</summary>
	static string[] Classes(string log) =>
		Regex.Matches(log, @"Class has been changed to (.*)").Cast<Match>().Select(m => m.Groups[1].Value.Trim()).ToArray();

	/// <summary>How far on the map an entity the world described is from a point.</summary>
	static double DistanceTo(string described, double x, double y)
	{
		// Only the first two numbers after " at (" are read, so z is ignored and the distance is
		// flat: "at (300, 400, 30)" measured from (0, 0) gives 500. If nothing matches,
		// double.Parse gets an empty string and throws, which fails the test.
		var m = Regex.Match(described, @" at \((-?[\d.]+), (-?[\d.]+),");
		return Math.Sqrt(Math.Pow(double.Parse(m.Groups[1].Value) - x, 2) + Math.Pow(double.Parse(m.Groups[2].Value) - y, 2));
	}

	/// <summary>The handles of a vehicle's crew, seat by seat.</summary>
	static int[] Crew(TestGame game, int vehicle) =>
		Regex.Matches(game.Show(vehicle), @"-?\d+:#(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();

	[Fact]
	public void StartReadsTheIniAndEveryDataFileAndAZoneTheZonesLackGetsTheNullLocation()
	{
		using var game = new TestGame();
		// Locations of a second file, one of them a child of the first file's city, two of them each other's parent.
		game.Write("scripts/SixStarResponse/ResponseLocations2.xml", "<SixStarResponse><ResponseLocations><Location><Name>harbor</Name><Parent>city</Parent></Location>"
			+ "<Location><Name>loop1</Name><Parent>loop2</Parent></Location><Location><Name>loop2</Name><Parent>loop1</Parent></Location></ResponseLocations></SixStarResponse>");
		// The second dispatch locations file gives harbor the same parent as in the locations
		// file.
		game.Write("scripts/SixStarResponse/ResponseDispatchLocations2.xml", "<SixStarResponse><ResponseDispatchLocations><Location><Name>harbor</Name><Parent>city</Parent></Location>"
			+ "</ResponseDispatchLocations></SixStarResponse>");
		// The air group's pilot over a vehicle of ResponseVehicles.xml: the vehicle elsewhere keeps its own crew's models.
		var groups = "scripts/SixStarResponse/ResponseDispatchGroups.xml";
		// The air group now names lspd_car instead of polmav, so no pilot model should show up in
		// the output.
		game.Write(groups, game.Read(groups).Replace("<Vehicle>polmav</Vehicle>", "<Vehicle>lspd_car</Vehicle>"));
		game.Start();
		// Each string only has to appear somewhere in ModLog. The counts include the extra files'
		// locations and the circular loop1/loop2 pair.
		foreach (var loaded in new[] { "settings successfully loaded from INI", "3 Loadouts", "6 Peds", "5 vehicles", "2 Vehicles available to control", "2 ResponseSpawnInfos",
			"5 Vgroups", "<ResponseLocations>: Location Data loaded, 8", "<ResponseDispatchLocations>: Location Data loaded, 6", "Location loop1 has circular dependencies",
			"2 zones", "1 Classes", "1 Props", "1 Roadblocks", "3 Dispatch groups", "1 sets added" })
			Assert.Contains(loaded, game.ModLog);
		Assert.DoesNotContain("nonexistent parent", game.ModLog);

		// The zone rectangle runs from 1000 to 2000 on both axes, so the player at (1500, 1500)
		// stands inside PALETO.
		var output = game.Run("zone PALETO Countryside 1000 1000 2000 2000", "player 1500 1500 30", "wanted 1", "wait 15000");

		// " +" allows any run of spaces before the message.
		Assert.Matches(@"zone name paleto>: +is missing from responsezones\.xml!", game.ModLog);
		// Single fails on zero or several switches, so exactly one class change happens in the 15
		// s.
		Assert.Equal("NULL | Wanted Level: 1 | Flags: None", Classes(game.ModLog).Single());
		Assert.Single(TestGame.Created(output, "police"));
		Assert.DoesNotContain("s_m_y_pilot_01", output);
	}

	[Fact]
	public void PositionAndVehicleChooseLocationAndClassAndASwitchWaitsForTheDelay()
	{
		using var game = new TestGame();
		game.Start();
		// SANDY covers 1000..3000 on both axes. The tick lets the mod take in the new zone before
		// any vehicle is placed.
		game.Run("zone SANDY Countryside 1000 1000 3000 3000", "tick");
		// The boat at x = -3500 stands where the test expects the OCEAN class.
		var boat = TestGame.Placed(game.Run("vehicle predator -3500 0 0"));
		var heli = TestGame.Placed(game.Run("vehicle polmav 0 0 120"));
		var car = TestGame.Placed(game.Run("vehicle adder 0 50 30"));
		// Each 2 s wait lets one switch happen. Wanted at the start gives CITY, the move into
		// SANDY gives COUNTY, boarding the boat gives OCEAN, and boarding the heli at height 120
		// gives CITY with air flags, in that order.
		game.Run("wanted 1", "wait 2000", "player 1500 1500 30", "wait 2000", $"enter #{boat}", "wait 2000", $"enter #{heli}", "wait 2000");
		Assert.Equal(new[] { "CITY | Wanted Level: 1 | Flags: None", "COUNTY | Wanted Level: 1 | Flags: None", "OCEAN | Wanted Level: 1 | Flags: None",
			"CITY | Wanted Level: 1 | Flags: Air, Helicopter" }, Classes(game.ModLog));

		// Less than 150 m on: the fast car's class waits out ZoneChangeDelay (7) ticks, unless the wanted level changes.
		game.Run($"enter #{car}", $"speed #{car} 50", "wait 6000");
		// After 6 s the delay has not yet run out, so no fifth class has appeared.
		Assert.Equal(4, Classes(game.ModLog).Length);
		// After 9 s in total the delayed switch has happened.
		game.Run("wait 3000");
		Assert.Equal("CITY | Wanted Level: 1 | Flags: VeryFast", Classes(game.ModLog).Last());
		// The wanted change switches at once, within 1 s, without waiting out the delay.
		game.Run("wanted 2", "wait 1000");
		Assert.Equal("CITY | Wanted Level: 2 | Flags: VeryFast", Classes(game.ModLog).Last());
	}

	[Fact]
	public void DispatchSpawnsTheConfiguredUnitsNearThePlayerWithinTheGroupLimits()
	{
		using var game = new TestGame();
		game.Start();
		var output = game.Run("wanted 3", "wait 20000");

		// Assert.Single returns the one handle, so the crew checks below use it.
		var car = Assert.Single(TestGame.Created(output, "police"));
		var heli = Assert.Single(TestGame.Created(output, "polmav"));
		Assert.DoesNotContain("Ped group creation failed", game.ModLog);
		Assert.Contains($"vehicle #{car} colours 111/0", output);
		// Crew yields handles in seat order and Collection checks both the count and the order.
		Assert.Collection(Crew(game, car).Select(game.Show),
			driver => Assert.Matches($@"s_m_y_cop_01 .* in #{car} seat -1 weapons Pistol", driver),
			passenger => Assert.Matches($@"s_m_y_cop_01 .* in #{car} seat 0 weapons Pistol", passenger));
		Assert.Contains(" livery 1 ", game.Show(heli));
		Assert.Collection(Crew(game, heli).Select(game.Show),
			pilot => Assert.Matches($@"s_m_y_pilot_01 .* seat -1 weapons Pistol", pilot),
			gunner => Assert.Matches($@"s_m_y_swat_01 .* seat 1 weapons CarbineRifle", gunner),
			gunner => Assert.Matches($@"s_m_y_swat_01 .* seat 2 weapons CarbineRifle", gunner));
		// Both spawn points must lie 250 to 450 m from the map origin.
		foreach (var unit in new[] { car, heli })
			Assert.InRange(DistanceTo(Regex.Match(output, $@"created vehicle #{unit} .*").Value, 0, 0), 250, 450);
	}

	[Fact]
	public void AUnitWhoseCrewFailsToSpawnIsTakenAwayAndRetried()
	{
		using var game = new TestGame();
		var peds = "scripts/SixStarResponse/ResponsePeds.xml";
		// s_m_y_cop_09 is unknown to the game until the model command below registers it, so every
		// crew spawn fails until then.
		game.Write(peds, game.Read(peds).Replace("s_m_y_cop_01", "s_m_y_cop_09"));
		game.Start();
		// Within 8 s the unit is tried at least once and at most four times, short of Spawned.MaxRetries (5).
		var failed = game.Run("wanted 1", "wait 8000");
		// Once the model exists, the next retry inside 5 s succeeds.
		var retried = game.Run("model s_m_y_cop_09 ped", "wait 5000");

		Assert.Contains("Unable to spawn one or more peds for this vehicle police, attempts tried 0. Retrying in 2 seconds", game.ModLog);
		// Every police car created during the failing phase must also be deleted. If none was
		// created, All passes.
		Assert.All(TestGame.Created(failed, "police"), car => Assert.Contains($"deleted vehicle #{car} ", failed));
		var car = Assert.Single(TestGame.Created(retried, "police"));
		// A working unit has a driver and a passenger and ends its description as persistent.
		Assert.Matches(@"crew -1:#\d+,0:#\d+ persistent$", game.Show(car));
	}

	[Fact]
	public void FiveKillsAtFiveStarsGiveSixStarsAndTheDisplayShowsThem()
	{
		using var game = new TestGame();
		game.Start();
		game.Run("wanted 5", "tick 20");
		// Ten cops in a row from x = 10 to 19 give enough bodies for both thresholds.
		var cops = Enumerable.Range(0, 10).Select(i => TestGame.Placed(game.Run($"ped s_m_y_cop_01 {10 + i} 10 30"))).ToArray();
		// All kills and the 3 s wait go into one Run, so its output covers their effect.
		string Kill(IEnumerable<int> peds) => game.Run(peds.Select(c => $"kill #{c}").Concat(new[] { "wait 3000" }).ToArray());
		// Four kills stay below the threshold and the fifth crosses it.
		var four = Kill(cops.Take(4));
		var five = Kill(cops.Skip(4).Take(1));

		Assert.DoesNotContain("SET_PLAYER_WANTED_LEVEL(6)", four);
		Assert.Contains("hud 19 SET_PLAYER_WANTED_LEVEL(6)", five);
		Assert.Contains("Wanted level raised to 6 stars", game.ModLog);
		Assert.Equal("CITY | Wanted Level: 6 | Flags: None", Classes(game.ModLog).Last());
		// Seven stars take ten kills more (the default): the five counted for the sixth star don't count again.
		Assert.DoesNotContain("SET_PLAYER_WANTED_LEVEL(7)", Kill(cops.Skip(5)));

		// The next pursuit starts from the game's score for its level, and the earlier pursuit's bodies count toward none of its stars.
		var next = game.Run("wanted 0", "wait 5000", "wanted 5", "wait 5000");
		Assert.Equal("CITY | Wanted Level: 5 | Flags: None", Classes(game.ModLog).Last());
		Assert.DoesNotContain("SET_PLAYER_WANTED_LEVEL(6)", next);
	}

	[Fact]
	public void DeadOrFarUnitsLeaveAndFreeTheirPlace()
	{
		using var game = new TestGame();
		game.Start();
		var first = Assert.Single(TestGame.Created(game.Run("wanted 1", "wait 15000"), "police"));
		// Killing the whole crew is what frees the unit's place.
		var afterKills = game.Run(Crew(game, first).Select(p => $"kill #{p}").Concat(new[] { "wait 10000" }).ToArray());

		// The abandoned vehicle loses its persistent flag.
		Assert.DoesNotContain("persistent", game.Show(first));
		var second = Assert.Single(TestGame.Created(afterKills, "police"));

		// The player jumps 3000 m away, far enough for the old unit to be deleted and a new one
		// spawned near the new spot.
		var afterFar = game.Run("player 3000 0 30", "wait 30000");
		Assert.Contains($"deleted vehicle #{second} ", afterFar);
		var third = Assert.Single(TestGame.Created(afterFar, "police"));
		Assert.InRange(DistanceTo(Regex.Match(afterFar, $@"created vehicle #{third} .*").Value, 3000, 0), 250, 450);
	}

	[Fact]
	public void AirRadarTracksTheAircraftAtFourStarsHighAboveGround()
	{
		using var game = new TestGame();
		game.Start();
		var heli = TestGame.Placed(game.Run("vehicle polmav 0 100 300"));
		var on = $"vehicle #{heli} police focus on";
		var off = $"vehicle #{heli} police focus off";

		// At 3 stars focus stays off even while the heli is high.
		Assert.DoesNotContain(on, game.Run($"enter #{heli}", "wanted 3", "wait 3000"));
		Assert.Contains(on, game.Run("wanted 4", "wait 3000"));
		// At height 100 the heli counts as too low, and at 300 focus comes back.
		Assert.Contains(off, game.Run($"move #{heli} 0 100 100", "wait 3000"));
		Assert.Contains(on, game.Run($"move #{heli} 0 100 300", "wait 3000"));
		// Leaving the heli for the ground turns focus off.
		Assert.Contains(off, game.Run("player 0 0 30", "wait 3000"));
	}

	[Fact]
	public void TheDisableKeyWithItsModifierStopsAndRestartsTheResponse()
	{
		using var game = new TestGame();
		game.Start();
		// Plugin binds a native export of the mod to the delegate type.
		var suppressed = game.Plugin<IsDispatchTypeSuppressed>("IsDispatchTypeSuppressed");
		var token = game.Plugin<TestGetConnectedToken>("TestGetConnectedToken");

		// Plain F9 should do nothing. Only F9 with Control disables, so "~g~Enabled" must never
		// appear.
		var off = game.Run("key F9", "wait 2000", "key F9 Control", "wait 2000", "wanted 1", "wait 15000");
		Assert.Contains("~r~Disabled", off);
		Assert.DoesNotContain("~g~Enabled", off);
		Assert.Empty(TestGame.Created(off, "police"));
		// While disabled, the game's own police automobile dispatch is not suppressed and the
		// token reads 0.
		Assert.Equal(0, suppressed(PoliceAutomobile));
		Assert.Equal(0, token());

		var on = game.Run("key F9 Control", "wait 15000");
		Assert.Contains("~g~Enabled", on);
		Assert.Single(TestGame.Created(on, "police"));
		Assert.Equal(1, suppressed(PoliceAutomobile));
		Assert.NotEqual(0, token());
		// The game's dispatch gets the mod's vehicle set again.
		var hook = Regex.Match(game.Run("hooks"), @"hook (\d+) at \S+ -> SixStar\.VehicleSetController\.GetVehicleSetOverride").Groups[1].Value;
		// The hex result must start with a non-zero digit, so the hook returns a non-null vehicle
		// set for POLICE_CAR.
		Assert.Matches(@"call returned 0x[1-9A-F]", game.Run($"call {hook} POLICE_CAR"));
	}
}
