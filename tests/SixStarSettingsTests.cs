using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class SixStarSettingsTests
{
	const string Ini = "scripts/SixStarResponse/SixStarResponse.ini";

	delegate int IntOfInt(int value);
	delegate int Int();
	delegate long Long();

	[Fact]
	public void LoadsItsScriptsWithTheSampleIniAndLogsFromDebugUpWhenLogPrintLevelIsNoLevel()
	{
		using var game = new TestGame();
		game.Write("SixStarResponse.log", "a line of an earlier run\n");
		game.Write(Ini, game.Read(Ini).Replace("LogPrintLevel=DEBUG", "LogPrintLevel=LOUD"));
		var startup = game.Start();
		var output = game.Run("player 0 0 30", "wanted 2", "wait 10000"); // the city's spawn delay is up to 5 s

		var started = Regex.Matches(startup, @"script (SixStar\.\S+) started").Cast<Match>().Select(m => m.Groups[1].Value).OrderBy(n => n);
		Assert.Equal(new[] { "SixStar.BlipManager", "SixStar.DeleteQueue", "SixStar.EntityMonitor", "SixStar.EntityMonitor+DispatchMonitor",
			"SixStar.IncidentManager", "SixStar.IncidentManager+EntityManager", "SixStar.SixStarResponse", "SixStar.SpawnQueue",
			"SixStar.StreamingController", "SixStar.WantedDisplay" }, started);
		// An AI controller has no default instance: the mod creates it for its first unit.
		Assert.Contains("script SixStar.AI.GroundAI_Controller started", output);
		var log = game.ModLog;
		Assert.DoesNotContain("earlier run", log);                     // OverwriteLogEachRun=1
		Assert.Contains("<ResponseLoadouts>: Getting Loadout XML...", log); // INFO, above DEBUG
		Assert.Contains("<VehicleSetController>: Registered set", log);   // DEBUG, at it
		Assert.DoesNotContain("<EntityMonitor>: Monitoring vehicles", log); // VERBOSE, below it
	}

	[Fact]
	public void SettingsFollowTheIniRules()
	{
		using var game = new TestGame();
		game.Write("SixStarResponse.log", "a line of an earlier run\n");
		game.Write(Ini, "[debug]\nDebug = yes\nDebugNatives = 2\nlogprintlevel = Verbose\nZoneName = F6 # the zone key\nWantedToggle = f5\n");
		game.Start();
		game.Run("tick 5");

		Assert.DoesNotContain("Zone:", game.Run("key F7"));
		Assert.Contains("notification: Zone: ", game.Run("key F6"));         // a comment after # is dropped
		Assert.DoesNotContain("wanted level", game.Run("key F5"));           // key names are matched by case: f5 is no key ...
		Assert.Contains("wanted level 1", game.Run("key F8"));               // ... so the default F8 holds
		Assert.Contains("[Control + F9]: ~r~Disabled", game.Run("key F9 Control", "tick 30")); // no [Settings]: Disable and DisableModifier by default
		var log = game.ModLog;
		Assert.StartsWith("a line of an earlier run", log);                  // OverwriteLogEachRun missing: false
		Assert.Contains("<EntityMonitor>: Monitoring vehicles", log);         // Debug: not a number, so its default (on); VERBOSE written
		Assert.DoesNotContain("<NativeCaller>", log);                        // DebugNatives: a number other than 1, so off
	}

	[Fact]
	public void AbortTurnsTheSuppressedDispatchTypesBackOnAndDisconnects()
	{
		using var game = new TestGame();
		game.Start();
		var suppressed = game.Plugin<IntOfInt>("IsDispatchTypeSuppressed");
		var blipControl = game.Plugin<Int>("IsBlipControlEnabled");
		var token = game.Plugin<Long>("TestGetConnectedToken");
		int[] types = { 1, 4, 13 }; // DT_PoliceAutomobile, DT_SwatAutomobile, DT_PoliceBoat
		Assert.All(types, t => Assert.Equal(1, suppressed(t)));
		Assert.Equal(1, blipControl());
		Assert.NotEqual(0, token());

		Assert.Contains("script SixStar.SixStarResponse aborted", game.Run("abort"));
		Assert.All(types, t => Assert.Equal(0, suppressed(t)));
		Assert.Equal(0, blipControl());
		Assert.Equal(0, token());
	}
}
