/*
 * Drives the livery-changing script through host commands and checks the world afterwards. Each
 * test builds its own TestGame and, where needed, writes the script's XML config before starting
 * it. It then places vehicles or peds, runs frames and asserts on the entity descriptions. The
 * tests cover zone liveries with a map-area fallback, skipping persistent vehicles, retexturing
 * ped components and props, and staying idle when the config is incomplete.
 */
using Xunit;

public class LiveryChangerTests
{
	[Fact]
	public void SetsZoneLiveryFallsBackToMapAreaAndSkipsPersistent()
	{
		using var game = new TestGame();
		game.Start();
		game.Run("zone SANDY Countryside 1000 1000 2000 2000");
		var downtown = TestGame.Placed(game.Run("vehicle polmav 10 10 30"));
		var countryside = TestGame.Placed(game.Run("vehicle polmav 1010 1010 30 0 livery=1"));
		var persistent = TestGame.Placed(game.Run("vehicle polmav 20 10 30 0 persistent"));
		game.Run("player 1000 1000 30", "tick 20", "player 0 0 30", "tick 20");

		// The trailing space keeps "livery 1" from also matching a two-digit livery such as
		// "livery 12".
		Assert.Contains("livery 1 ", game.Show(downtown));
		Assert.Contains("livery 0 ", game.Show(countryside));
		Assert.Contains("livery 0 ", game.Show(persistent));
	}

	[Fact]
	public void RetexturesPedByZoneAndByTheLiveryOfItsVehicle()
	{
		using var game = new TestGame();
		game.Start();
		var onFoot = TestGame.Placed(game.Run("ped s_m_y_cop_01 5 5 30 c11=0/0"));
		var heli = TestGame.Placed(game.Run("vehicle polmav 30 30 30 0 persistent livery=1"));
		var crew = TestGame.Placed(game.Run($"ped s_m_y_cop_01 30 30 30 in=#{heli}:-1 c11=0/0"));
		var otherDrawable = TestGame.Placed(game.Run("ped s_m_y_cop_01 6 6 30 c11=4/0"));
		game.Run("tick 20");

		Assert.Contains("c11=0/2", game.Show(onFoot));
		Assert.Contains("c11=0/1", game.Show(crew));
		Assert.Contains("c11=4/0", game.Show(otherDrawable));
	}

	[Fact]
	public void RetexturesThePropOfItsOwnAnchorAlsoBesideAnElementWithoutTextures()
	{
		using var game = new TestGame();
		// The config gives component 11 no Texture element and gives prop 1 texture 3 for race 0,
		// so only the ped's p1 should change.
		game.Write("scripts/LiveryChanger/LiveryChanger.xml", "<LiveryChanger Debug=\"true\" Cleanup=\"30\"><Models/><Peds><Ped IgnorePersistent=\"true\"><Name>s_m_y_cop_01</Name><HeadRaces/>"
			+ "<LiveryDependents/><Zones><Zone><Name>DOWNT</Name><ComponentSets><Components><Component index=\"11\" drawable=\"0\"/>"
			+ "<Prop index=\"1\" drawable=\"0\"><Texture race=\"0\">3</Texture></Prop></Components></ComponentSets></Zone></Zones></Ped></Peds></LiveryChanger>");
		game.Start();
		var ped = TestGame.Placed(game.Run("ped s_m_y_cop_01 5 5 30 p0=0/0 p1=0/0"));
		game.Run("tick 20");

		Assert.Contains("p0=0/0 p1=0/3", game.Show(ped));
	}

	[Fact]
	public void StaysIdleWhenTheConfigLacksARequiredElement()
	{
		using var game = new TestGame();
		// Only the Peds element is given, so the script fails at startup and must then leave the
		// vehicle at livery 0.
		game.Write("scripts/LiveryChanger/LiveryChanger.xml", "<LiveryChanger Debug=\"true\" Cleanup=\"30\"><Peds/></LiveryChanger>");
		var startup = game.Start();
		var vehicle = TestGame.Placed(game.Run("vehicle polmav 10 10 30"));
		game.Run("tick 30");

		Assert.Contains("NullReferenceException", startup);
		Assert.Contains("livery 0 ", game.Show(vehicle));
	}
}
