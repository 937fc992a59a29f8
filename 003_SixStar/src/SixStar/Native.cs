/*
 * Wraps native calls so that, when DebugNatives is on, each call is logged with its hash and
 * arguments before it runs. One overload returns the native's result and the other returns
 * nothing.
 */
using GTA.Native;

namespace SixStar
{
    public static class Native
    {
        public static T Call<T>(Hash hash, params InputArgument[] inputArgs)
        {
            if (MySettings.DebugNatives)
            {
                var nativeInputString = "";
                foreach (var i in inputArgs)
                    nativeInputString += i != null ? i + ", " : "NULL, ";
                Log.Write(Log.Level.VERBOSE, "NativeCaller", hash + "(" + nativeInputString + ")");
            }
            return GTA.Native.Function.Call<T>(hash, inputArgs);
        }

        public static void Call(Hash hash, params InputArgument[] inputArgs)
        {
            if (MySettings.DebugNatives)
            {
                var nativeInputString = "";
                foreach (var i in inputArgs)
                    nativeInputString += i != null ? i + ", " : "NULL, ";
                Log.Write(Log.Level.VERBOSE, "NativeCaller", hash + "(" + nativeInputString + ")");
            }
            GTA.Native.Function.Call(hash, inputArgs);
        }
    }
}
