/*
 * Static, stateless helpers: two send a string to the game through a fixed chain of native calls,
 * one with an icon and title, and one builds a HashSet sized through SetCapacity before returning
 * it.
 */
using GTA.Native;
using System.Collections.Generic;

namespace SixStar
{
    public class SharedMethods
    {
        public static void ShowMessage(string message, string icon, string title, string subtitle = "")
        {
            // Load the icon's texture dictionary if not already loaded
            if (!Function.Call<bool>((Hash)0x0145F696AAAAD2E4, icon))
            {
                Function.Call((Hash)0xDFA2EF8E04127DD5, icon, true);
            }

            // Show the message with the specified icon and title
            Function.Call((Hash)0x202709f4c58a0424, "STRING");
            Function.Call((Hash)0x6c188be134e074aa, message);
            Function.Call((Hash)0x1CCD9A37359072CF, icon, icon, true, 0, title, subtitle);
        }
        public static void ShowHelpText(string text)
        {
            // This follows the same three-step pattern as ShowMessage, but it is opened by a
            // different native and takes no icon or title.
            Function.Call((Hash)0x8509b634fbe7da11, "STRING");
            Function.Call((Hash)0x6c188be134e074aa, text);
            Function.Call((Hash)0x238ffe5c7b0498a6, 0, 0, 0, -1);
        }

        public static HashSet<T> GetHashSetWithCapacity<T>(int capacity)
        {
            HashSet<T> HashSet = new HashSet<T>();
            HashSet.SetCapacity(capacity);

            return HashSet;
        }
    }
}
