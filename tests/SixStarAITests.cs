using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class SixStarAITests
{
	const string AiData = "scripts/SixStarResponse/ResponseAI.xml";

	/// <summary>A game whose Ground and Chopper AI controllers update their units on every frame: the controllers time their
	/// updates by the real clock, and the host runs its frames much faster than real time. Edits replace text in the AI data.</summary>
	static TestGame Game(params (string from, string to)[] aiEdits)
	{
		var game = new TestGame();
		var ai = game.Read(AiData).Replace("<CheckInterval>1000</CheckInterval>", "<CheckInterval>0</CheckInterval>");
		foreach (var (from, to) in aiEdits) ai = ai.Replace(from, to);
		game.Write(AiData, ai);
		return game;
	}

	/// <summary>Adds to a data file of the game's copy of the sample data, before the given closing tag.</summary>
	static void Insert(TestGame game, string file, string before, string xml)
	{
		var path = "scripts/SixStarResponse/" + file;
		game.Write(path, game.Read(path).Replace(before, xml + before));
	}

	/// <summary>The ped in a vehicle's seat, from the world's description of the vehicle.</summary>
	static int Seat(TestGame game, int vehicle, int seat) =>
		int.Parse(Regex.Match(game.Show(vehicle), $@"[ ,]{seat}:#(\d+)").Groups[1].Value);

	[Fact]
	public void GroundAndAirUnitsSearchAttackTheWantedPlayerOnTheRadarAndStandDown()
	{
		using var game = Game();
		game.Start();
		var output = game.Run("wanted 3", "wait 15000");
		var car = Assert.Single(TestGame.Created(output, "police"));
		var heli = Assert.Single(TestGame.Created(output, "polmav"));
		int driver = Seat(game, car, -1), pilot = Seat(game, heli, -1);
		Assert.Matches($@"ped #{driver} task VehicleMission GoTo at \(", output);
		Assert.Matches($@"ped #{pilot} task HeliMission GoTo at \(", output);
		Assert.Contains($"<Ground AI [{car}]: >: Search LKP", game.ModLog);
		Assert.Contains($"<Chopper AI [{heli}]: >: Search LKP", game.ModLog);

		// Flying above the radar height at four stars, the player is every unit's target.
		var own = TestGame.Placed(game.Run("vehicle maverick 0 0 250"));
		output = game.Run($"enter #{own}", "wanted 4", "wait 1000");
		Assert.Contains($"ped #{driver} task Combat #1", output);
		Assert.Contains($"ped #{pilot} task Combat #1", output);

		output = game.Run("wanted 0", "wait 500");
		Assert.Contains($"ped #{driver} task cleared", output);
		Assert.Contains($"vehicle #{car} siren off", output);
		Assert.Contains($"ped #{pilot} task cleared", output);
		Assert.Contains($"vehicle #{heli} siren off", output);
	}

	[Fact]
	public void ControllerUpdatesAUnitAgainOnlyAfterItsTypesCheckInterval()
	{
		// The first Ground interval element counts: a minute of real time. Intervals run from the machine's start
		// (Environment.TickCount), and a machine that runs the tests has been up longer than that.
		using var game = Game(("<AI Type=\"Ground\">", "<AI Type=\"Ground\"><CheckInterval>60000</CheckInterval>"));
		game.Start();
		var output = game.Run("wanted 2", "wait 10000");
		var driver = Seat(game, Assert.Single(TestGame.Created(output, "police")), -1);
		Assert.Contains($"ped #{driver} task VehicleMission GoTo", output);
		Assert.DoesNotContain($"ped #{driver} task cleared", game.Run("wanted 0", "wait 2000"));
	}

	[Fact]
	public void GroundUnitFleesByItsWantedLevelAndZoneRules()
	{
		using var game = Game(("<Model>police</Model>", "<Model>police</Model><FleesAtThisWantedLevelAndLower>1</FleesAtThisWantedLevelAndLower>" +
			"<DontFleeAtThisWantedLevelAndHigher>3</DontFleeAtThisWantedLevelAndHigher><DontFleeInResponseZones><ResponseZoneName>county</ResponseZoneName></DontFleeInResponseZones>"));
		game.Start();
		var output = game.Run("zone SANDY Countryside 500 -1000 2000 1000", "wanted 2", "wait 10000");
		var car = Assert.Single(TestGame.Created(output, "police"));
		var driver = Seat(game, car, -1);
		// Between its two levels it flees, unless the player is in a zone it holds; at or below the lower one it flees anyway.
		Assert.Contains($"ped #{driver} task VehicleMission Flee #1", output);
		Assert.Contains($"<Ground AI [{car}]: >: Flee", game.ModLog);
		Assert.Contains($"ped #{driver} task VehicleMission GoTo", game.Run("player 600 0 30", "wait 1000"));
		Assert.Contains($"ped #{driver} task VehicleMission Flee #1", game.Run("wanted 1", "wait 1000"));
		Assert.Contains($"ped #{driver} task VehicleMission GoTo", game.Run("player 0 0 30", "wanted 3", "wait 1000"));
	}

	[Fact]
	public void GunnersAreRegisteredWithTheirHelicopterAndDroppedWhenTheyDie()
	{
		using var game = Game();
		game.Write("scripts/SixStarResponse/SixStarResponse.ini", game.Read("scripts/SixStarResponse/SixStarResponse.ini").Replace("LogPrintLevel=DEBUG", "LogPrintLevel=VERBOSE"));
		game.Start();
		var output = game.Run("wanted 3", "wait 15000");
		var heli = Assert.Single(TestGame.Created(output, "polmav"));
		Assert.Contains("script SixStar.AI.GunnerAI_Controller started", output);
		Assert.Equal(2, Regex.Matches(game.ModLog, "Added Vehicle Gunner to Gunner Queue").Count);
		Assert.Contains("<Gunner AI>: 2 Gunners being monitored...", game.ModLog);
		Assert.Contains("<Gunner AI>: 1 GunnerVehicles being monitored...", game.ModLog);

		var gunner = Seat(game, heli, 1);
		game.Run($"kill #{gunner}", "wait 2500");
		Assert.Contains($"<Gunner AI [{gunner}]: >: Ped is dead or no longer exists, removing!", game.ModLog);
		Assert.Contains("<Gunner AI>: 1 Gunners being monitored...", game.ModLog);
	}

	[Fact]
	public void K9DogRidesInItsCarThenSearchesOnFootAndWandersOffWhenItsHandlerIsDown()
	{
		using var game = Game();
		game.Start();
		var output = game.Run("zone SANDY Countryside", "wanted 2", "wait 12000");
		var car = Assert.Single(TestGame.Created(output, "sheriff"));
		var dog = Assert.Single(TestGame.Created(output, "a_c_shepherd"));
		var handler = Seat(game, car, -1);
		Assert.Contains($"<K-9 AI>: Registered dog [{dog}] with owner [{handler}]", game.ModLog);
		Assert.Contains($"<K-9 AI [{dog}]>: Idle in vehicle", game.ModLog);
		Assert.Contains($" in #{car} seat 2 task PlayAnim creatures@rottweiler@in_vehicle@std_car/sit", game.Show(dog));

		// Its handler down in the stopped car, the dog gets out and searches on foot.
		Assert.Contains($"ped #{dog} task FollowNavMeshTo at (", game.Run($"speed #{car} 0", $"kill #{handler}", "wait 1000"));
		Assert.DoesNotContain(" in #", game.Show(dog));
		Assert.Contains($"<K-9 AI [{dog}]>: Searching last player's location", game.ModLog);

		// No longer wanted and with no handler to go back to, it wanders off.
		Assert.Contains($"ped #{dog} task cleared", game.Run("wanted 0", "wait 500"));
		Assert.Contains($"<K-9 AI [{dog}]>: Wander around", game.ModLog);
	}

	[Fact]
	public void TankJetAndParatrooperUnitsGetTheirTypesControllerSearchAndWayOfLeaving()
	{
		using var game = Game();
		Insert(game, "ResponseZones.xml", "</ResponseZones>", "<Zone Name=\"military\" MinSpawnDelay=\"0\" MaxSpawnDelay=\"1\"><Areas><Area>ARMYB</Area></Areas></Zone>");
		Insert(game, "ResponseDispatchLocations.xml", "</ResponseDispatchLocations>", "<Location><Name>military</Name><Parent>city</Parent></Location>");
		Insert(game, "ResponseLocations.xml", "</ResponseLocations>", "<Location><Name>military</Name><Spawns><ResponseClass><TwoStar>" +
			"<Group SpawnInfo=\"standard\">tanks</Group><Group SpawnInfo=\"standard\">jets</Group><Group SpawnInfo=\"standard\">paratroopers</Group></TwoStar></ResponseClass></Spawns></Location>");
		var units = new[] { ("tanks", "rhino", "Tank", "Rhino", "swat", ""), ("jets", "lazer", "Jet", "Jet", "pilot", ""),
			("paratroopers", "annihilator", "Paratrooper", "Paratroopers", "pilot", "<ParatrooperPeds><Ped Multi=\"1\">swat</Ped></ParatrooperPeds><ParatrooperAmount>2</ParatrooperAmount>") };
		foreach (var (group, model, type, controller, crew, extra) in units)
		{
			Insert(game, "VehicleGroups.xml", "</VehicleGroups>", $"<Group><Tag>{group}</Tag><VehicleModels><Model Multi=\"1\">{group}</Model></VehicleModels></Group>");
			Insert(game, "ResponseVehicles.xml", "</VehicleInfo>", $"<Vehicle><Tag>{group}</Tag><Model>{model}</Model><Passengers>1</Passengers><Peds><Ped Seat=\"-1\" Multi=\"1\">{crew}</Ped></Peds>" +
				$"{extra}<DespawnDistance>600</DespawnDistance><PopEdit>false</PopEdit></Vehicle>");
			Insert(game, "ResponseAI.xml", "</VehicleAI>", $"<AI Type=\"{type}\"><Model>{model}</Model><CooldownRate>1000</CooldownRate><PilotGunner>true</PilotGunner><SecondaryGunner>false</SecondaryGunner></AI>");
			Insert(game, "ResponseAI.xml", "</Types>", $"<AI Type=\"{controller}\"><CheckInterval>0</CheckInterval><Phases>5</Phases></AI>");
		}
		game.Start();
		var output = game.Run("zone ARMYB Countryside", "wanted 2", "wait 30000");
		int tank = Seat(game, Assert.Single(TestGame.Created(output, "rhino")), -1), jet = Seat(game, Assert.Single(TestGame.Created(output, "lazer")), -1),
			paratroopers = Seat(game, Assert.Single(TestGame.Created(output, "annihilator")), -1);
		foreach (var controller in new[] { "RhinoAI", "JetAI", "ParatroopersAI" })
			Assert.Contains($"script SixStar.AI.{controller}_Controller started", output);
		Assert.Contains($"ped #{tank} task VehicleMission GoTo at (", output);
		Assert.Contains($"ped #{jet} task PlaneMission GoTo at (", output);
		// Far from the player, the paratroopers' helicopter chases rather than searches.
		Assert.Contains($"ped #{paratroopers} task HeliMission Attack #1", output);

		// No longer wanted, the tank goes back to its round while the aircraft fly off.
		output = game.Run("wanted 0", "wait 500");
		Assert.Contains($"ped #{tank} task cleared", output);
		Assert.Contains($"ped #{jet} task PlaneMission Flee #1", output);
		Assert.Contains($"ped #{paratroopers} task HeliMission Flee #1", output);
	}

	/// <summary>Starts a game with a cop fighting an armed ped; the incident's first backup unit arrives.
	/// Returns the suspect and the three cops.</summary>
	static (int suspect, int[] cops) Incident(TestGame game, int x)
	{
		Insert(game, "ResponseAI.xml", "</Types>", "<AI Type=\"Ambient Backup\"><CheckInterval>0</CheckInterval><Phases>5</Phases></AI>");
		game.Start();
		var cop = TestGame.Placed(game.Run($"ped s_m_y_cop_01 {x - 10} 10 30 pop=RandomAmbient"));
		var suspect = TestGame.Placed(game.Run($"ped g_m_y_ballasout_01 {x} 10 30 pop=RandomAmbient"));
		var car = TestGame.Created(game.Run($"fight #{cop} #{suspect}", "wait 15000"), "police")[0];
		return (suspect, new[] { cop, Seat(game, car, -1), Seat(game, car, 0) });
	}

	[Fact]
	public void SwatHelicopterOfAFourStarIncidentFliesItsTeamNextToTheSuspectAndRappelsIt()
	{
		using var game = Game();
		var (suspect, cops) = Incident(game, 20);
		// Three cops killed by the suspect make the incident four stars, which brings its SWAT helicopter.
		var output = game.Run($"kill #{cops[0]} by #{suspect}", $"kill #{cops[1]} by #{suspect}", $"kill #{cops[2]} by #{suspect}", "wait 120000");
		var drop = Regex.Match(output, @"ped #(\d+) task HeliMission GoTo at \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
		Assert.True(drop.Success, output);
		double x = double.Parse(drop.Groups[2].Value), y = double.Parse(drop.Groups[3].Value);
		Assert.InRange(Math.Sqrt((x - 20) * (x - 20) + (y - 10) * (y - 10)), 0, 45);
		Assert.InRange(Math.Sqrt(x * x + y * y), 0, 100);

		// Over the drop point and low enough, the two in the back rappel down.
		var heli = int.Parse(Regex.Match(game.Show(int.Parse(drop.Groups[1].Value)), @" in #(\d+)").Groups[1].Value);
		output = game.Run($"move #{heli} {x} {y} 50", "wait 500");
		Assert.Contains($"ped #{Seat(game, heli, 1)} task RappelFromHeli", output);
		Assert.Contains($"ped #{Seat(game, heli, 2)} task RappelFromHeli", output);
	}

	[Fact]
	public void SwatHelicopterWithNoDropPointNearThePlayerStaysAPoliceHelicopterAndLeavesWhenItsPassengersAreDown()
	{
		using var game = Game();
		var (suspect, cops) = Incident(game, 200);
		var output = game.Run($"kill #{cops[0]} by #{suspect}", $"kill #{cops[1]} by #{suspect}", $"kill #{cops[2]} by #{suspect}", "wait 120000");
		Assert.DoesNotContain("task HeliMission GoTo", output);

		// The air unit and the police helicopter have a chopper's AI, which does not leave for lack of passengers.
		var helis = TestGame.Created(output, "polmav").Where(heli => !output.Contains($"deleted vehicle #{heli} ")).ToArray();
		Assert.True(helis.Length >= 2, output);
		foreach (var heli in helis)
			game.Run($"kill #{Seat(game, heli, 1)}", $"kill #{Seat(game, heli, 2)}");
		Assert.Single(Regex.Matches(game.Run("wait 500"), @"task HeliMission Flee #1"));
	}
}
