/*
 * Routes native calls through ScriptHookVDotNet's Function.Call. When MySettings.DebugNatives is
 * on, each call is first logged with its hash and arguments. The generic overload returns the
 * native's result.
 */
using FastLinqLibrary = System.Linq.FastLinqExtensions;
using GTA;
using GTA.Native;


public static class Native
{
    public static T Call<T>(Hash hash, params InputArgument[] inputargs)
    {
        if (MySettings.DebugNatives)
        {
            string argstring = "";
            foreach (var arg in inputargs)
                argstring += (arg != null ? arg.ToString() : "NULL") + ", ";

            Log.Write("Native Caller", hash + "(" + argstring + ")");
        }

        return Function.Call<T>(hash, inputargs);
    }

    public static void Call(Hash hash, params InputArgument[] inputargs)
    {
        if (MySettings.DebugNatives)
        {
            string argstring = "";
            foreach (var arg in inputargs)
                argstring += (arg != null ? arg.ToString() : "NULL") + ", ";

            Log.Write("Native Caller", hash + "(" + argstring + ")");
        }

        Function.Call(hash, inputargs);
    }
}
