#region

using System;
using System.IO;

#endregion

/// <summary>
///     A simple class designed to encapsulate writing messages to a log file
/// </summary>
public static class Logging
{
    /// <summary>
    /// The file is opened in append mode when the class is first touched, relative to the process's
    /// current directory, and it is never closed.
    /// </summary>
    private static StreamWriter _write = new StreamWriter("ParkedCarReplacement.log", true);

    private static int _linecount;

    /// <summary>
    /// Together with the check below, a flush happens on every call except the very first one, when
    /// _linecount starts at 0.
    /// </summary>
    private const int FlushInterval = 1;

    public static bool Debug = false;

    public static bool DebugTimestamps = false;
    private static object _lastmsg = String.Empty;


    /// <summary>
    /// time is ignored; text is shown both as a notification and as a subtitle.
    /// </summary>
    private static void PrintText(string text, int time)
    {
        GTA.UI.Notification.Show(text);
        GTA.UI.Screen.ShowSubtitle(text);
    }

    /// <summary>
    ///     Print an error
    /// </summary>
    /// <param name="source"></param>
    /// <param name="format"></param>
    /// <param name="arg1"></param>
    public static void Error(string source, string format, object arg1)
    {
        // When Debug is off, errors are dropped completely, including the ones that happen during
        // config loading before Debug has been read.
        if (!Debug)
        {
            return;
        }
        var text = string.Format(format, arg1);

        Send(source, text, true);
    }


    /// <summary>
    ///     Print a message with a prefix - formatted like {0}
    /// </summary>
    public static void Write(bool print, string source, string format, object arg1)
    {
        if (!Debug)
        {
            return;
        }
        var text = string.Format(format, arg1);

        Send(source, text, print);
    }


    /// <summary>
    ///     Print a message with a prefix - formatted like {0},{1}
    /// </summary>
    public static void Write(bool print, string source, string format, object arg1, object arg2)
    {
        if (!Debug)
        {
            return;
        }
        var text = string.Format(format, arg1, arg2);

        Send(source, text, print);
    }


    /// <summary>
    ///     Print a message with a prefix - formatted like {0},{1},{2} etc
    /// </summary>
    public static void Write(bool print, string source, string format, params object[] args)
    {
        if (!Debug)
        {
            return;
        }
        // With no arguments the format string is written as is, so braces in it do not cause a
        // FormatException.
        var text = args.Length == 0 ? format : string.Format(format, args);

        Send(source, text, print);
    }


    /// <summary>
    ///     Send a new message to the log
    /// </summary>
    /// <param name="src">Source of the message, e.g. the class where it happened</param>
    /// <param name="message">Error message</param>
    private static void Send(string src, object message, bool print)
    {
        // Don't send the same message that was sent last time.
        if (message.ToString() == _lastmsg.ToString())
        {
            // Only consecutive duplicates are suppressed; a message that repeats after a different
            // one is logged again.
            return;
        }

        //Save the message for comparison later
        _lastmsg = message;

        // Print the message to the operator, if required.
        if (print)
        {
            // Print the message to the operator.
            PrintText(message.ToString(), 1);
        }

        WriteNow(src, message);
    }


    /// <summary>
    ///     Writes a line to the current log output stream
    /// </summary>
    /// <param name="header">Message Header element</param>
    /// <param name="text">The text to write</param>
    private static void WriteNow(string header, object text)
    {
        // Checked again because Send can be reached from any public entry, each of which already
        // checks Debug.
        if (!Debug)
        {
            return;
        }

        if (text != null)
        {
            _write.WriteLine(DebugTimestamps
                ? $"[{DateTime.UtcNow}] - <{header}>: {text}"
                : $"<{header}>: {text}");
        }
        else
        {
            _write.WriteLine();
        }

        if (_linecount >= FlushInterval)
        {
            _write.Flush();
            _linecount = 0;
        }

        _linecount++;
    }
}
