// Stand-in for the script host's screen API (GTA.UI): what the game shows goes to the plain world's lists
// and is printed. The plain world's HUD shows the wanted stars while the player is wanted.
namespace GTA.UI;

public static class Notification
{
	public static int Show(string message, bool blinking = false)
	{
		Sim.Notify(message);
		return Sim.Notifications.Count;
	}

	/// <summary>A feed ticker is shown as a notification; the post can be taken down again.</summary>
	public static FeedPost PostTicker(string message, bool isImportant, bool cacheMessage = true)
	{
		Sim.Notify(message);
		return new FeedPost(Sim.Notifications.Count);
	}
}

public sealed class FeedPost
{
	internal FeedPost(int handle) { Handle = handle; }

	public int Handle { get; }

	public void Delete() { }
	public override bool Equals(object obj) => obj is FeedPost p && p.Handle == Handle;
	public override int GetHashCode() => Handle;
}

public static class Screen
{
	public static void ShowSubtitle(string message, int duration = 2500) => Sim.Subtitle(message);
}

public enum HudComponent { WantedStars = 1, WeaponIcon = 2, Cash = 3, AreaName = 7, StreetName = 9, HelpText = 10, SubtitleText = 15 }

public static class Hud
{
	public static bool IsComponentActive(HudComponent component) =>
		component == HudComponent.WantedStars ? Sim.WantedLevel > 0 || Sim.FakeWantedLevel > 0 : false;
}
