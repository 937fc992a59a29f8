// Stand-in for the script host's game clock (GTA.Chrono). The plain world's clock starts at noon on
// 1 January and runs one game minute per 2000 ms of game time, the game's default rate.
namespace GTA.Chrono;

public static class GameClock
{
	public const int StartHour = 12;
	public static int MillisecondsPerGameMinute { get; set; } = 2000;

	static int SecondsSinceStart => (int)((long)Sim.GameTime * 60 / MillisecondsPerGameMinute);

	public static GameClockDateTime Now => new GameClockDateTime(StartHour * 3600 + SecondsSinceStart);
	public static int Hour => Now.Hour;
	public static int Minute => Now.Minute;
	public static int Second => Now.Second;
}

/// <summary>A moment of the game's calendar: the day of the year and the time of day.</summary>
public struct GameClockDateTime : System.IEquatable<GameClockDateTime>
{
	readonly long secondsSinceNewYear;

	internal GameClockDateTime(long secondsSinceNewYear) { this.secondsSinceNewYear = secondsSinceNewYear; }

	public int Year => 2013 + (int)(secondsSinceNewYear / (365L * 86400));
	public int DayOfYear => (int)(secondsSinceNewYear / 86400 % 365) + 1;
	public int Hour => (int)(secondsSinceNewYear / 3600 % 24);
	public int Minute => (int)(secondsSinceNewYear / 60 % 60);
	public int Second => (int)(secondsSinceNewYear % 60);
	public int SecondsFromMidnight => (int)(secondsSinceNewYear % 86400);

	public bool Equals(GameClockDateTime other) => secondsSinceNewYear == other.secondsSinceNewYear;
	public override bool Equals(object obj) => obj is GameClockDateTime d && Equals(d);
	public override int GetHashCode() => secondsSinceNewYear.GetHashCode();
	public override string ToString() => $"{Year:0000} day {DayOfYear} {Hour:00}:{Minute:00}:{Second:00}";
}
