/*
 * Checks the parked-car replacement script through host commands. A locked car placed at a
 * configured spot is deleted and replaced by a persistent adder with the same heading and lock,
 * and a force-spawned blista appears. Both lose persistence once the player moves far away. The
 * second test adds another config file and checks that its car spawns as well.
 */
using Xunit;

public class ParkedCarReplacementTests
{
	[Fact]
	public void ReplacesParkedCarForceSpawnsAndReleasesWhenFar()
	{
		using var game = new TestGame();
		game.Start();
		var parked = TestGame.Placed(game.Run("vehicle asea 101 100 30 45 lock=2"));
		var output = game.Run("player 20 80 30", "wait 5000");

		Assert.DoesNotContain("vehicle", game.Run($"show #{parked}"));
		var adder = Assert.Single(TestGame.Created(output, "adder"));
		Assert.Matches(@"adder at \(101, 100, 30\) heading 45 livery -1 lock 2 plate 1 persistent$", game.Show(adder));
		var blista = Assert.Single(TestGame.Created(output, "blista"));
		Assert.Contains("blista at (-100, 50, 30) heading 180 ", game.Show(blista));

		game.Run("player 1000 1000 30", "wait 5000");
		Assert.DoesNotContain("persistent", game.Show(adder));
		Assert.DoesNotContain("persistent", game.Show(blista));
	}

	[Fact]
	public void ReplacesTheCarsOfEveryConfigFileAlsoWithoutIntervalOrDebug()
	{
		using var game = new TestGame();
		game.Write("scripts/ParkedCarReplacement2.xml", "<ParkedCarReplacement><ParkedCar ForceSpawn=\"true\"><Location x=\"50\" y=\"-50\" z=\"30\"/>"
			+ "<Model>insurgent</Model><Range>3</Range><Heading>0</Heading><Distance>150</Distance></ParkedCar></ParkedCarReplacement>");
		// The added file sets neither an interval nor Debug; its insurgent must still spawn next
		// to the blista from the default config.
		var startup = game.Start();
		var output = game.Run("player 20 80 30", "wait 6000");

		Assert.DoesNotContain("script ParkedCarReplacement aborted", startup);
		Assert.Single(TestGame.Created(output, "insurgent"));
		Assert.Single(TestGame.Created(output, "blista"));
	}
}
