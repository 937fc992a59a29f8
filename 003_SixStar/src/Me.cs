/*
 * Gives static shorthand for the local player's ped, vehicle, position and wanted state. Each
 * member reads live from Game.Player on every access. Wanted level comes in three forms: the
 * ActualWantedLevel helper, the native level and the fake level, which only affects the HUD.
 * Several members wrap SixStar.Native calls that take the player's handle.
 */
using System;
using GTA.Math;
using GTA;
using GTA.Native;
using SixStar;

public static class Me
{
  public static Player Player { get { return Game.Player; } }
  public static Ped Ped { get { return Player.Character; } }
  public static Wanted Wanted { get { return Player.Wanted; } }

  public static Vehicle Vehicle { get { return Ped.CurrentVehicle; } }
  public static Vehicle LastVehicle { get { return Ped.LastVehicle; } }

  public static Vector3 Position { get { return Ped.Position; } set { Ped.Position = value; } }
  public static float Speed { get { return Ped.Speed; } }

  public static int WantedLevel { get { return Wanted.ActualWantedLevel(); } set { Wanted.SetActualWantedLevel(value); } }
  /// <summary>
  /// Setting the level also applies the change straight away rather than leaving it pending.
  /// </summary>
  public static int NativeWantedLevel { get { return Wanted.WantedLevel; } set { Wanted.SetWantedLevel(value, false); Wanted.ApplyWantedLevelChangeNow(false); } }
  /// <summary>
  /// The setter clamps the value to 0..6 before the native call, so 9 becomes 6 and -1 becomes 0.
  /// </summary>
  public static int FakeWantedLevel { get { return SixStar.Native.Call<int>(Hash._GET_FAKE_WANTED_LEVEL); } set { SixStar.Native.Call(Hash.SET_FAKE_WANTED_LEVEL, Math.Max(Math.Min(value, 6), 0)); } }
  public static bool IsWanted { get { return NativeWantedLevel > 0; } }
  /// <summary>
  /// True when stars could show, either from a real wanted level or from a fake level alone.
  /// </summary>
  public static bool HasWantedHUD { get { return IsWanted || FakeWantedLevel > 0; } }


  public static bool IsEvadingPolice { get { return Wanted.HasGrayedOutStars; } }
  public static bool IsSpottedByPolice { get { return SixStar.Native.Call<bool>(Hash.IS_PLAYER_BEING_CHASED, Player.Handle); } }
  public static Vector3 LastPositionSpottedByPolice { get { return Wanted.LastPositionSpottedByPolice; } }

  public static void ForceHiddenEvasion() { Wanted.ForceStartHiddenEvasion(); }
  public static void ReportPoliceSpottingPlayer() { Wanted.ReportPoliceSpottingPlayer(); }
  public static void RestartPoliceSearch() { SixStar.Native.Call(Hash._RESTART_PLAYER_SEARCH, Player.Handle); }

  public static void SuppressLosingWantedLevel() { SixStar.Native.Call(Hash.SUPPRESS_LOSING_WANTED_LEVEL_FOR_PLAYER, Player.Handle); }
  public static void AllowEvasionWhileSuppressing() { SixStar.Native.Call(Hash.SUPPRESS_EVASION_FOR_PUT_UP_WANTED_LEVEL, Player.Handle); }

  public static bool IsPlaying { get { return Player.IsPlaying; } }

  public static int TimeSinceLastArrest { get { return SixStar.Native.Call<int>(Hash.GET_TIME_SINCE_LAST_ARREST); } }
  public static int TimeSinceLastDeath { get { return SixStar.Native.Call<int>(Hash.GET_TIME_SINCE_LAST_DEATH); } }
  /// <summary>
  /// Counts as recent when the time is from 0 to 19999, so 5000 is recent but -1 and 20000 are not.
  /// </summary>
  public static bool RecentlyArrested { get { int t = TimeSinceLastArrest; return t > -1 && t < 20000; } }
  /// <summary>
  /// Uses the same window as RecentlyArrested, applied to the time since the last death.
  /// </summary>
  public static bool RecentlyDied { get { int t = TimeSinceLastDeath; return t > -1 && t < 20000; } }
}
