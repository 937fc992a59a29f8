/*
 * Draws wanted levels above 5, up to 10, by calling functions on a scaleform HUD movie, since
 * values of 5 or less are left to the game's own display. Each script tick runs Update, which
 * throttles pushes, retries while the movie is not loaded, and sends SET_PLAYER_WANTED_LEVEL
 * through CallFunction and PushParams. The same tick runs UpdateWantedStatus, which reads four
 * shared timers that the public timer setters arm. Reset runs when the script is aborted and
 * re-pushes the current level if the display was last above 5. The SetNStars helpers wait until
 * the movie is loaded and then push a fixed level.
 */
using System;
using GTA;
using GTA.Native;
using GTA.UI;

namespace SixStar {
    public class WantedDisplay : Script {
        /// <summary>
        /// Movie id passed to every request, load check and method call in this class.
        /// </summary>
        const int HudComponent = 19;
        /// <summary>
        /// Level last accepted by Update. It is rolled back when a push cannot happen, so the next
        /// tick tries again.
        /// </summary>
        static int LastWantedLevel;
        static int LastTickTime;
        static int LastUpdateTime;
        /// <summary>
        /// Each timer is 0 when off, -1 when on with no end, or a tick count that it stays on
        /// until.
        /// </summary>
        static int TimeLoopRestartPoliceSearch;
        static int TimeLoopReportPoliceSpottedPlayer;
        static int TimeLoopSuppressLosingWantedLevel;
        static int TimeLoopAllowEvasionWhileSuppressing;

        public WantedDisplay() {
            // Requesting the movie here gives it time to load before Update first needs it.
            Native.Call(Hash.REQUEST_SCALEFORM_SCRIPT_HUD_MOVIE, HudComponent);
            this.Tick += (sender, e) => Update();
            this.Aborted += (sender, e) => Reset();
        }

        public static void Update() {
            // Snapshots of the previous tick's state, taken before this call overwrites the
            // statics.
            int lastLastTickTime = LastTickTime;
            int lastLastUpdateTime = LastUpdateTime;
            int lastLastWantedLevel = LastWantedLevel;

            int currentWantedLevel = Me.WantedLevel;
            // Runs at every level, including 0, and before the range check below, so the timers
            // clear as soon as the level drops to 0.
            UpdateWantedStatus(currentWantedLevel);

            int wantedLevel = Math.Max(currentWantedLevel, Me.FakeWantedLevel);

            // Levels outside 0 to 10 leave all throttle state untouched.
            if (wantedLevel < 0 || wantedLevel > 10) {
                return;
            }

            LastTickTime = Environment.TickCount;
            // Skips a repeat push while the level is unchanged, ticks arrive less than 500 ms
            // apart and the last push was under 1000 ms ago. With a push at 500 and ticks every
            // 100 ms, the level is pushed again at 1500.
            if (wantedLevel == lastLastWantedLevel && Environment.TickCount < lastLastTickTime + 500 && Environment.TickCount < lastLastUpdateTime + 1000) {
                return;
            }
            LastWantedLevel = wantedLevel;
            LastUpdateTime = Environment.TickCount;

            if (wantedLevel == 0) {
                return;
            }
            // Nothing is drawn when both the old and the new level are 5 or less.
            if (lastLastWantedLevel <= 5 && wantedLevel <= 5) {
                return;
            }

            if (!Native.Call<bool>(Hash.HAS_SCALEFORM_SCRIPT_HUD_MOVIE_LOADED, HudComponent)) {
                // Rolling back makes the level look new on the next tick, so the throttle does not
                // hide the retry.
                LastWantedLevel = lastLastWantedLevel;
                Native.Call(Hash.REQUEST_SCALEFORM_SCRIPT_HUD_MOVIE, HudComponent);
                return;
            }
            if (!Hud.IsComponentActive(GTA.UI.HudComponent.WantedStars)) {
                LastWantedLevel = lastLastWantedLevel;
                return;
            }

            // Yields one frame when the level rises from below 5 to above 5, or after a gap of at
            // least 500 ms between ticks, before the push.
            if (wantedLevel > 5 && lastLastWantedLevel < 5 || Environment.TickCount >= lastLastTickTime + 500) {
                Script.Yield();
            }

            CallFunction("SET_PLAYER_WANTED_LEVEL", wantedLevel);
        }

        public static void Reset() {
            // Reads NativeWantedLevel rather than WantedLevel, unlike Update.
            int lastWantedLevel = LastWantedLevel;
            int wantedLevel = Math.Max(Me.NativeWantedLevel, Me.FakeWantedLevel);
            LastWantedLevel = wantedLevel;
            // Only a display left above 5 needs to be redrawn.
            if (lastWantedLevel <= 5) {
                return;
            }
            if (!Hud.IsComponentActive(GTA.UI.HudComponent.WantedStars)) {
                return;
            }
            if (!Native.Call<bool>(Hash.HAS_SCALEFORM_SCRIPT_HUD_MOVIE_LOADED, HudComponent)) {
                return;
            }
            CallFunction("SET_PLAYER_WANTED_LEVEL", wantedLevel);
        }

        static void UpdateWantedStatus(int iWantedLevel) {
            if (iWantedLevel == 0) {
                // A level of 0 switches off every timer, whether it was indefinite or had a
                // deadline.
                TimeLoopRestartPoliceSearch = TimeLoopReportPoliceSpottedPlayer = TimeLoopSuppressLosingWantedLevel = TimeLoopAllowEvasionWhileSuppressing = 0;
            } else {
                int iTickCount = Environment.TickCount;

                // The checks run in a fixed order, and only the first active timer acts on each
                // tick. While the report timer is active, the other three timers are not reached.
                if (TimeLoopReportPoliceSpottedPlayer < 0 || iTickCount <= TimeLoopReportPoliceSpottedPlayer) {
                    Me.ReportPoliceSpottingPlayer();
                    return;
                }
                if (TimeLoopRestartPoliceSearch < 0 || iTickCount <= TimeLoopRestartPoliceSearch) {
                    Me.RestartPoliceSearch();
                    return;
                }
                if (TimeLoopSuppressLosingWantedLevel < 0 || iTickCount <= TimeLoopSuppressLosingWantedLevel) {
                    Me.SuppressLosingWantedLevel();
                    // Allowing evasion is only checked while the suppress timer is active.
                    if (TimeLoopAllowEvasionWhileSuppressing < 0 || iTickCount <= TimeLoopAllowEvasionWhileSuppressing)
                        Me.AllowEvasionWhileSuppressing();
                    return;
                }
            }
        }

        public static void SetWantedLevel(int level) {
            // Only levels 1 to 7 are accepted, and any other value is ignored. For 7,
            // NativeWantedLevel becomes 5 while the HUD shows 7.
            if (level <= 7)
                if (level >= 1) {
                    Me.NativeWantedLevel = Math.Max(Math.Min(level, 5), 0);
                    CallFunction("SET_PLAYER_WANTED_LEVEL", level); return;
                }
        }

        public static void SetSixStars() {
            Native.Call(Hash.REQUEST_SCALEFORM_SCRIPT_HUD_MOVIE, HudComponent);
            // Waits frame by frame and does not return until the movie has loaded.
            while (!Native.Call<bool>(Hash.HAS_SCALEFORM_SCRIPT_HUD_MOVIE_LOADED, HudComponent)) {
                Script.Wait(0);
            }
            CallFunction("SET_PLAYER_WANTED_LEVEL", 6);
        }


        public static void SetSevenStars() {
            Native.Call(Hash.REQUEST_SCALEFORM_SCRIPT_HUD_MOVIE, HudComponent);
            while (!Native.Call<bool>(Hash.HAS_SCALEFORM_SCRIPT_HUD_MOVIE_LOADED, HudComponent)) {
                Script.Wait(0);
            }
            CallFunction("SET_PLAYER_WANTED_LEVEL", 7);
        }

        public static void SetEightStars() {
            Native.Call(Hash.REQUEST_SCALEFORM_SCRIPT_HUD_MOVIE, HudComponent);
            while (!Native.Call<bool>(Hash.HAS_SCALEFORM_SCRIPT_HUD_MOVIE_LOADED, HudComponent)) {
                Script.Wait(0);
            }
            CallFunction("SET_PLAYER_WANTED_LEVEL", 8);
        }

        public static void SetNineStars() {
            Native.Call(Hash.REQUEST_SCALEFORM_SCRIPT_HUD_MOVIE, HudComponent);
            while (!Native.Call<bool>(Hash.HAS_SCALEFORM_SCRIPT_HUD_MOVIE_LOADED, HudComponent)) {
                Script.Wait(0);
            }
            CallFunction("SET_PLAYER_WANTED_LEVEL", 9);
        }

        public static void SetTenStars() {
            Native.Call(Hash.REQUEST_SCALEFORM_SCRIPT_HUD_MOVIE, HudComponent);
            while (!Native.Call<bool>(Hash.HAS_SCALEFORM_SCRIPT_HUD_MOVIE_LOADED, HudComponent)) {
                Script.Wait(0);
            }
            CallFunction("SET_PLAYER_WANTED_LEVEL", 10);
        }

        public static void FlashWantedLevel(bool flashForever = true, bool flashWholeMovie = false, int durationMs = 3000) {
            // A negative duration becomes 0. Arguments are pushed in the order flashForever,
            // duration, flashWholeMovie.
            if (durationMs < 0) durationMs = 0;
            CallFunction("FLASH_WANTED_STARS", flashForever, durationMs, flashWholeMovie);
        }

        public static void StopFlashingWantedLevel() {
            CallFunction("STOP_FLASHING_WANTED_STARS");
        }

        public static void RestartPoliceSearch(int time = -1) {
            // Acts at once and also sets the timer that Update keeps acting on.
            Me.RestartPoliceSearch();
            if (time < 0) {
                // A negative time switches between indefinite mode (-1) and off (0).
                TimeLoopRestartPoliceSearch = TimeLoopRestartPoliceSearch < 0 ? 0 : -1; return;
            }
            // A deadline only moves later and is ignored in indefinite mode. With the timer at 0,
            // a tick count of 10000 and a time of 2000, the deadline becomes 12000.
            if (TimeLoopRestartPoliceSearch >= 0)
                TimeLoopRestartPoliceSearch = Math.Max(TimeLoopRestartPoliceSearch, Environment.TickCount + time);
        }

        public static void ReportPoliceSpottedPlayer(int time = -1) {
            Me.ReportPoliceSpottingPlayer();
            if (time < 0) {
                TimeLoopReportPoliceSpottedPlayer = TimeLoopReportPoliceSpottedPlayer < 0 ? 0 : -1; return;
            }
            if (TimeLoopReportPoliceSpottedPlayer >= 0)
                TimeLoopReportPoliceSpottedPlayer = Math.Max(TimeLoopReportPoliceSpottedPlayer, Environment.TickCount + time);
        }

        public static void SuppressLosingWantedLevel(int time = -1) {
            // Unlike the two setters above, this one does nothing immediately and only sets the
            // timer read by UpdateWantedStatus.
            if (time < 0) {
                TimeLoopSuppressLosingWantedLevel = TimeLoopSuppressLosingWantedLevel < 0 ? 0 : -1; return;
            }
            if (TimeLoopSuppressLosingWantedLevel >= 0)
                TimeLoopSuppressLosingWantedLevel = Math.Max(TimeLoopSuppressLosingWantedLevel, Environment.TickCount + time);
        }

        public static void AllowEvasionWhileSuppressing(int time = -1) {
            // This timer only has an effect while the suppress timer is also active.
            if (time < 0) {
                TimeLoopAllowEvasionWhileSuppressing = TimeLoopAllowEvasionWhileSuppressing < 0 ? 0 : -1; return;
            }
            if (TimeLoopAllowEvasionWhileSuppressing >= 0)
                TimeLoopAllowEvasionWhileSuppressing = Math.Max(TimeLoopAllowEvasionWhileSuppressing, Environment.TickCount + time);
        }

        static void CallFunction(string function, params object[] arguments) {
            // Begin, the parameter pushes and end must happen in this order so that the parameters
            // attach to this method call.
            Native.Call(Hash.BEGIN_SCALEFORM_SCRIPT_HUD_MOVIE_METHOD, HudComponent, function);
            PushParams(arguments);
            Native.Call(Hash.END_SCALEFORM_MOVIE_METHOD);
        }

        static void PushParams(params object[] arguments) {
            foreach (object iArgument in arguments) {
                // The runtime type of each argument decides the push call, so an int and a float
                // with the same value are sent differently.
                if (iArgument is int) {
                    int iIntArgument = (int) iArgument;
                    Native.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, iIntArgument);
                } else if (iArgument is string) {
                    string iStringArgument = (string) iArgument;
                    Native.Call(Hash.BEGIN_TEXT_COMMAND_SCALEFORM_STRING, "STRING");
                    Native.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, iStringArgument);
                    Native.Call(Hash.END_TEXT_COMMAND_SCALEFORM_STRING);
                } else if (iArgument is char) {
                    char iChar = (char) iArgument;
                    Native.Call(Hash.BEGIN_TEXT_COMMAND_SCALEFORM_STRING, "STRING");
                    Native.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, iChar.ToString());
                    Native.Call(Hash.END_TEXT_COMMAND_SCALEFORM_STRING);
                } else if (iArgument is float) {
                    float iFloatArgument = (float) iArgument;
                    Native.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_FLOAT, iFloatArgument);
                } else if (iArgument is double) {
                    double iDoubleArgument = (double) iArgument;
                    Native.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_FLOAT, (float) iDoubleArgument);
                } else if (iArgument is bool) {
                    bool iBoolArgument = (bool) iArgument;
                    Native.Call(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_BOOL, iBoolArgument);
                } else {
                    // Any other type throws, naming its type and the movie id.
                    throw new ArgumentException(String.Format("Unknown argument type {0} passed to hud component with ID {1}.", iArgument.GetType().Name, HudComponent), "arguments");
                }
            }
        }
    }
}
