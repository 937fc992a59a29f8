/*
 * Provides the mod's debug log and its INI-driven settings. A Log.Write call passes the Debug and
 * level checks, formats its text, then Send drops it if its text matches the previous message,
 * optionally shows it on screen, and appends it to SixStarResponse.log. MySettings.GetCfg finds
 * the first SixStarResponse*.ini under scripts\SixStarResponse, opens it and sets isLoaded.
 * ReadCfg waits for that flag, then copies debug options, keys and per-star response caps into
 * static fields here and in other classes. Setup messages collect as text in WriteTemp.
 */
namespace SixStar
{
    using GTA;
    using GTA.Math;
    using System;
    using System.IO;
    using System.Windows.Forms;
    using System.Diagnostics;
    using System.Globalization;
    using System.Collections.Generic;
    using SixStar.Objects;

    /// <summary>
    /// Static logger shared by the whole script; its writer and last-message state are
    /// process-wide.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Ordered by importance: a message below MySettings.LogPrintLevel is not written.
        /// </summary>
        public enum Level { VERBOSE, DEBUG, INFO, WARN, ERROR, SPECIAL }

        public static void Write(Level level, object logObject, object text)
        {
            // Every overload checks Debug and the level first, so nothing is formatted, shown or
            // written while debugging is off or for a level below LogPrintLevel.
            if (!MySettings.Debug || level < MySettings.LogPrintLevel) return;
            Send(logObject, text, false);
        }
        /// <summary>
        /// When print is true, the message is also shown in-game as a notification and a subtitle.
        /// </summary>
        public static void Write(bool print, Level level, object logObject, object text)
        {
            if (!MySettings.Debug || level < MySettings.LogPrintLevel) return;
            Send(logObject, text, print);
        }
        /// <summary>
        /// Formatting happens only after the gate, so filtered calls cost no String.Format.
        /// </summary>
        public static void Write(bool print, Level level, object logObject, string format, object arg1)
        {
            if (!MySettings.Debug || level < MySettings.LogPrintLevel) return;
            string message = String.Format(format, arg1);
            Send(logObject, message, print);
        }
        public static void Write(bool print, Level level, object logObject, string format, object arg1, object arg2)
        {
            if (!MySettings.Debug || level < MySettings.LogPrintLevel) return;
            string message = String.Format(format, arg1, arg2);
            Send(logObject, message, print);
        }
        public static void Write(bool print, Level level, object logObject, string format, params object[] args)
        {
            if (!MySettings.Debug || level < MySettings.LogPrintLevel) return;
            // With no arguments the format is used verbatim, so a message containing literal
            // braces does not throw a FormatException.
            string message = (args.Length == 0) ? format : String.Format(format, args);
            Send(logObject, message, print);
        }

        #region Private Variables
        /// <summary>
        /// Opened in append mode when the type is first used, so the log keeps growing across runs
        /// until DeleteLog replaces it.
        /// </summary>
        private static StreamWriter w = new StreamWriter("SixStarResponse.log", true);
        /// <summary>
        /// Seeded with "Null", so a first message whose text is exactly "Null" is suppressed.
        /// </summary>
        private static object _lastmsg = "Null";
        /// <summary>
        /// Trace with the value 1: the first write leaves linecount at 1 without flushing; every
        /// later write finds linecount at 1, flushes, resets to 0 and increments back to 1, so from
        /// the second line on each line is flushed at once.
        /// </summary>
        const int flushInterval = 1; // Useful if you need detailed log for crashes
        static int linecount = 0;
        #endregion

        #region Notification & Subtitle Handler
        /// <summary>
        /// Sends the same text to both the notification feed and the subtitle area.
        /// </summary>
        private static void PrintText(string text)
        {
            GTA.UI.Notification.Show(text);
            GTA.UI.Screen.ShowSubtitle(text);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Compares last message to new one and avoids repeating it, optionally prints notification
        /// </summary>
        /// <param name="src"></param>
        /// <param name="message"></param>
        /// <param name="print"></param>
        private static void Send(object src, object message, bool print)
        {
            // Duplicates are detected by text alone, so the same text from a different source or
            // with a different print flag is also dropped.
            if (message.ToString() == _lastmsg.ToString()) return;
            // Recorded even when nothing is printed, so a repeat is suppressed in the file and on
            // screen alike.
            _lastmsg = message;
            if (print)
                PrintText(message.ToString());
            write(src, message);
        }

        /// <summary>
        /// Writes log to txt file
        /// </summary>
        private static void write(object header, object text)
        {
            // Switches the calling thread to the invariant culture so timestamps and numbers in
            // the log format the same on every machine; the change stays on the thread after
            // logging.
            if (System.Threading.Thread.CurrentThread.CurrentCulture != CultureInfo.InvariantCulture)
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                System.Threading.Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            }
            // Checked again because write is reached only through Send, but the file must stay
            // untouched whenever Debug is off.
            if (!MySettings.Debug) return;
            // Timestamped lines use UTC, for example "[<utc time>] - <Source>: text"; a null text
            // writes an empty line.
            if (text != null)
                w.WriteLine(MySettings.DebugTimeStamps ? String.Format("[{0}] - <{1}>: {2}", DateTime.UtcNow, header, text) : String.Format("<{0}>: {1}", header, text));
            else
                w.WriteLine();

            if (linecount >= flushInterval)
            {
                w.Flush();
                linecount = 0;
            }
            linecount++;
        }

        /// <summary>
        /// Closes the current writer, deletes the file while ignoring any failure, and reopens a
        /// writer in append mode, which starts an empty file if the delete succeeded.
        /// </summary>
        internal static void DeleteLog()
        {
            w.Close();
            try { File.Delete("SixStarResponse.log"); }
            catch { }
            w = new StreamWriter("SixStarResponse.log", true);
        }
        #endregion
    }
    /// <summary>
    /// Holds the script's settings as static fields; the values here are defaults until ReadCfg
    /// overwrites them.
    /// </summary>
    public static class MySettings
    {
        #region Public Variables
        /// <summary>
        /// Set by GetCfg; ReadCfg blocks until it is true.
        /// </summary>
        public static bool isLoaded = false;

        public static Keys ZoneName = Keys.F7;
        public static Keys WantedToggle = Keys.F8;
        public static Keys SpawnJet = Keys.F9;
        public static Keys SpawnTank = Keys.F10;
        public static Keys SpawnSavage = Keys.F11;
        
        public static Keys Disable = Keys.F9;
        public static string DisableModifier = "Control";

        /// <summary>
        /// Both the getter and the setter push the stored value to Game.ShowsPoliceBlipsOnRadar, so
        /// every read also reapplies the game setting.
        /// </summary>
        public static bool ShowBlips
        {
            get
            {
                Game.ShowsPoliceBlipsOnRadar = _showBlips;
                return _showBlips;
            }
            set
            {
                _showBlips = value;
                Game.ShowsPoliceBlipsOnRadar = _showBlips;
            }
        }

        public static bool InitialSpawn = true;

        //Advanced settings
        public static bool DebugTimeStamps = false;
        public static bool DebugStopwatch = false;
        public static bool OverwriteLogEachRun = false;

        public static bool Debug = true;
        public static bool DebugNatives = true;
        public static Log.Level LogPrintLevel = Log.Level.DEBUG;

        public static float SubHeadingOffset = 0f;
        #endregion

        #region Private Variables
        private static bool _showBlips = true;
        private static Ini.IniFile _cfg;
        #endregion

        #region Script Settings
        /// <summary>
        /// Buffers setup messages as plain strings instead of writing them to the log directly.
        /// </summary>
        public static List<string> WriteTemp = new List<string>();

        public static void GetCfg()
        {
            WriteTemp.Add("");
            WriteTemp.Add("-------------------------");
            //read the config file
            ReadXML.CfgDir = Path.Combine(Environment.CurrentDirectory, @"scripts\SixStarResponse");
            WriteTemp.Add("Config directory: " + ReadXML.CfgDir);
            string cfgFile = String.Empty;
            // Only the first matching file is used; the break stops after one.
            foreach (string configFiles in Directory.GetFiles(ReadXML.CfgDir, @"SixStarResponse*.ini", SearchOption.TopDirectoryOnly))
            {
                WriteTemp.Add("Found configuration file: " + configFiles);
                cfgFile = configFiles;
                break;
            }
            // When no file is found, cfgFile stays empty and the IniFile below is still built from
            // it, so later reads fall back to their defaults.
            if (string.IsNullOrEmpty(cfgFile) || !File.Exists(cfgFile)) WriteTemp.Add("No configuration file was found!");
            _cfg = new Ini.IniFile(cfgFile);
            isLoaded = true;
        }

        public static void ReadCfg()
        {
            // Spins with Sleep(0), yielding the thread, until GetCfg has finished.
            while (!isLoaded) { System.Threading.Thread.Sleep(0); }
            Debug = _cfg.getBool("Debug", "Debug", true);
            OverwriteLogEachRun = _cfg.getBool("Debug", "OverwriteLogEachRun", false);
            // With Debug off, the debug-only fields and keys keep their default values.
            if (Debug)
            {
                DebugNatives = _cfg.getBool("Debug", "DebugNatives", true);
                DebugTimeStamps = _cfg.getBool("Debug", "DebugTimeStamps", false);
                DebugStopwatch = _cfg.getBool("Debug", "DebugStopwatch", false);
                ZoneName = _cfg.getKey("Debug", "ZoneName", Keys.F7);
                WantedToggle = _cfg.getKey("Debug", "WantedToggle", Keys.F8);
                // The parse ignores case, so "warn" gives WARN; any unrecognised name falls back
                // to DEBUG.
                LogPrintLevel = Enum.TryParse(_cfg.getString("Debug", "LogPrintLevel", "DEBUG"), true, out Log.Level level) ? level : Log.Level.DEBUG;
            }
            // Indexed by wanted level in stars, so the array must hold at least seven entries;
            // zero stars allows no vehicles.
            Storage.GlobalMaxVehicles[0] = 0;
            Storage.GlobalMaxVehicles[1] = _cfg.getInt("Settings", "MaxResponse_1Star", 2);
            Storage.GlobalMaxVehicles[2] = _cfg.getInt("Settings", "MaxResponse_2Star", 3);
            Storage.GlobalMaxVehicles[3] = _cfg.getInt("Settings", "MaxResponse_3Star", 5);
            Storage.GlobalMaxVehicles[4] = _cfg.getInt("Settings", "MaxResponse_4Star", 7);
            Storage.GlobalMaxVehicles[5] = _cfg.getInt("Settings", "MaxResponse_5Star", 10);
            Storage.GlobalMaxVehicles[6] = _cfg.getInt("Settings", "MaxResponse_6Star", 15);
            Incident.DriveByWantedLevel = _cfg.getInt("Settings", "DrivebyWantedLevel", 3);
            SixStarResponse.SixStarPedsKilledThreshold = _cfg.getInt("Settings", "SixStarPedsKilledThreshold", 60);
            SixStarResponse.CoolDownInterval = _cfg.getInt("Settings", "ZoneChangeDelay", 7);
            SixStarResponse.ShowBlipHeading = _cfg.getBool("Settings", "ShowBlipHeading", false);
            IncidentManager.Enabled = _cfg.getBool("Settings", "AmbientBackup", true);
            Disable = _cfg.getKey("Settings", "Disable", Keys.F9);
            DisableModifier = _cfg.getString("Settings", "DisableModifier", "Control");
            CultureInfo.CurrentCulture.TextInfo.ToTitleCase(DisableModifier.ToLower());
            // Assigning through the property also applies the value to the game immediately.
            ShowBlips = _cfg.getBool("Settings", "ShowPoliceBlips", true);
            WriteTemp.Add("Main Script settings successfully loaded from INI");
        }
        #endregion
    }
}
