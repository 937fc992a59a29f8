using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>SixStarResponse's blips, incidents, game dispatch, script replacements and streaming.</summary>
public class SixStarSubsystemTests
{
	const int PoliceAutomobile = 1; // SixStar.DispatchType.DT_PoliceAutomobile
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int TestPushDispatchEntity(int handle, int dispatchType, int vehicleHandle, int tagHash);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int TestGetLastVehicleSetHash();
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int TestPushRoadblock(int vehicle, int ped, float x, float y, float z, int vehicleSetHash);

	/// <summary>Ambient cops driving ambient police cars, with the player wanted; the INI can turn the police blips off.</summary>
	static (int configured, int derived, string output) CopsInCars(TestGame game, bool blips = true)
	{
		// Ambient police cars are monitored, and so tracked, when the vehicle data asks for it.
		game.Write(Vehicles, game.Read(Vehicles).Replace("<Vehicle>\n      <Tag>lspd_car</Tag>", "<Vehicle MonitorAmbient=\"true\">\n      <Tag>lspd_car</Tag>"));
		if (!blips) game.Write(Ini, game.Read(Ini).Replace("ShowPoliceBlips=1", "ShowPoliceBlips=0"));
		game.Start();
		var police = TestGame.Placed(game.Run("vehicle police 10 10 30"));
		var sheriff = TestGame.Placed(game.Run("vehicle sheriff 20 10 30"));
		var configured = TestGame.Placed(game.Run($"ped s_m_y_cop_01 10 10 30 in=#{police}:-1"));
		var derived = TestGame.Placed(game.Run($"ped s_m_y_cop_01 20 10 30 in=#{sheriff}:-1"));
		return (configured, derived, game.Run("wanted 1", "wait 3000"));
	}

	const string Vehicles = "scripts/SixStarResponse/ResponseVehicles.xml", Ini = "scripts/SixStarResponse/SixStarResponse.ini";

	[Fact]
	public void TrackedCarsGetTheBlipOfTheirOwnOrTheirCopsInfoUntilTheCopDies()
	{
		using var game = new TestGame();
		var (configured, derived, _) = CopsInCars(game);

		// A car's blip hangs on its driver; a car with no info of its own takes the cop's.
		var world = game.Run("world");
		Assert.Matches($@"blip \d+ sprite PoliceCar color Blue2 scale 1 name 'LSPD' on #{configured}", world);
		var blip = Regex.Match(world, $@"blip (\d+) sprite PoliceOfficer color \w+ scale 0.4 name 'Police' on #{derived}").Groups[1].Value;
		Assert.NotEmpty(blip);
		Assert.Contains($"blip {blip} removed", game.Run($"kill #{derived}", "wait 1000"));
	}

	[Fact]
	public void NoBlipsWhenTheIniTurnsPoliceBlipsOff()
	{
		using var game = new TestGame();
		Assert.DoesNotContain("blip", CopsInCars(game, blips: false).output);
	}

	/// <summary>An ambient cop and an ambient gang member fight near the player, who is not wanted.</summary>
	static (int enemy, string output) Fight(TestGame game)
	{
		game.Start();
		var cop = TestGame.Placed(game.Run("ped s_m_y_cop_01 20 20 30 pop=RandomAmbient"));
		var enemy = TestGame.Placed(game.Run("ped g_m_y_ballasout_01 30 30 30 pop=RandomAmbient"));
		return (enemy, game.Run($"fight #{cop} #{enemy}", "wait 15000"));
	}

	[Fact]
	public void CopFightingAPedMakesAnIncidentThatSendsBackupAndClosesWhenTheEnemyDies()
	{
		using var game = new TestGame();
		var (enemy, output) = Fight(game);

		Assert.Contains("Incident added at location: X:30 Y:30 Z:30", game.ModLog);
		Assert.Contains("<IncidentManager>: Wanted Level: 1", game.ModLog);
		var backup = TestGame.Created(output, "s_m_y_cop_01");
		Assert.NotEmpty(backup);
		Assert.All(backup, unit => Assert.Contains($"task Combat #{enemy}", game.Show(unit)));

		game.Run($"kill #{enemy}", "wait 10000");
		Assert.Contains("Incident reset requested", game.ModLog);
		Assert.Contains("Moving Vehicle POLICE to Delete Queue", game.ModLog);
	}

	[Fact]
	public void NoIncidentWhenTheIniTurnsAmbientBackupOff()
	{
		using var game = new TestGame();
		game.Write(Ini, game.Read(Ini).Replace("AmbientBackup=1", "AmbientBackup=0"));
		Assert.Empty(TestGame.Created(Fight(game).output, "police"));
		Assert.DoesNotContain("Incident added", game.ModLog);
	}

	[Fact]
	public void GameDispatchGetsTheLocationsVehicleSetAndItsUnitsGetTheGroupsInfo()
	{
		using var game = new TestGame();
		game.Start();
		var hook = Regex.Match(game.Run("tick 20", "hooks"), @"hook (\d+) at \S+ -> SixStar\.VehicleSetController\.GetVehicleSetOverride").Groups[1].Value;
		Assert.Matches(@"call returned 0x[1-9A-F]", game.Run($"call {hook} POLICE_CAR"));
		var set = game.Plugin<TestGetLastVehicleSetHash>("TestGetLastVehicleSetHash")();
		Assert.Equal(GTA.Sim.Joaat("lspd_patrol"), set);

		// What the game's dispatch spawns from that set, tagged with it in the plugin's queue.
		var car = TestGame.Placed(game.Run("vehicle police 50 50 30"));
		var cop = TestGame.Placed(game.Run($"ped s_m_y_cop_01 50 50 30 in=#{car}:-1"));
		var push = game.Plugin<TestPushDispatchEntity>("TestPushDispatchEntity");
		push(car, PoliceAutomobile, car, set);
		push(cop, PoliceAutomobile, car, set);
		var output = game.Run("tick");
		Assert.Contains($"vehicle #{car} colours 111/0", output);
		Assert.Contains($"ped #{cop} given weapon Pistol", output);
	}

	[Fact]
	public void RoadblocksOfTheGamesDispatchKeepNewUnitsAwayWhileTheirVehiclesStand()
	{
		using var game = new TestGame();
		game.Write(Ini, game.Read(Ini).Replace("LogPrintLevel=DEBUG", "LogPrintLevel=VERBOSE"));
		game.Start();
		var car = TestGame.Placed(game.Run("vehicle police 0 0 30"));
		var cop = TestGame.Placed(game.Run($"ped s_m_y_cop_01 0 0 30 in=#{car}:-1"));
		var push = game.Plugin<TestPushRoadblock>("TestPushRoadblock");
		push(car, cop, 0, 0, 30, GTA.Sim.Joaat("lspd_patrol"));
		push(0, 0, 9, 9, 30, GTA.Sim.Joaat("not_a_set"));
		game.Run("tick");
		Assert.Contains("Roadblock of lspd_patrol at X:0 Y:0 Z:30: 1 vehicles, 1 peds, 0 props", game.ModLog);
		Assert.Contains("Found Roadblock with VehicleSetName invalid for", game.ModLog);

		// A spawn point scores its distance to the nearest unit or standing roadblock, 1 when none is within reach.
		static string[] Scores(string log) => Regex.Matches(log, @"Distance score: ([^;]+);").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToArray();
		var unit = Assert.Single(TestGame.Created(game.Run("wanted 1", "wait 15000"), "police"));
		Assert.DoesNotContain("1", Scores(game.ModLog));
		var before = game.ModLog.Length;
		Assert.Single(TestGame.Created(game.Run($"delete #{car}", $"delete #{unit}", "wait 15000"), "police"));
		Assert.Equal(new[] { "1" }, Scores(game.ModLog.Substring(before)));
	}

	[Fact]
	public void ScriptReplacementSetIsRegisteredWithEachReplacerItNames()
	{
		using var game = new TestGame();
		game.Start();
		// Each replacer hooks the game's handler of its native, which the plugin looks up (GetNativeAddress); the
		// stand-in game has no native handlers in memory, so the test ends where the set is registered. (The
		// log drops a line equal to the one before, so GIVE_WEAPON_TO_PED's registration does not show.)
		Assert.Contains("<CREATE_VEHICLE>: Registered script fbi1", game.ModLog);
		Assert.DoesNotContain("<CREATE_PED>: Registered script", game.ModLog);
	}

	[Fact]
	public void ModelsOfAQueuedUnitAreLoadedAndReleasedAtTheirDeadline()
	{
		using var game = new TestGame();
		game.Start();
		var queued = game.Run("wanted 1", "tick");
		Assert.Contains("streaming: model police loaded", queued);
		// The vehicle's model is kept until 2 s after the unit's spawn time; the unit is called off before it spawns.
		// The first frame was at 100 ms.
		var spawnAt = int.Parse(Regex.Match(queued, @"to spawn at (\d+)").Groups[1].Value);
		var kept = game.Run("wanted 0", $"wait {spawnAt + 2000 - 100 - 200}");
		Assert.DoesNotContain("created", kept);
		Assert.DoesNotContain("model police released", kept);
		Assert.Contains("streaming: model police released", game.Run("wait 400"));
	}
}
