// Stand-in for the script host's screen API (GTA.UI): what the game shows goes to the plain world's lists.
namespace GTA.UI;

public static class Notification
{
	public static int Show(string message, bool blinking = false)
	{
		Sim.Notify(message);
		return Sim.Notifications.Count;
	}
}

public static class Screen
{
	public static void ShowSubtitle(string message, int duration = 2500) => Sim.Subtitle(message);
}
