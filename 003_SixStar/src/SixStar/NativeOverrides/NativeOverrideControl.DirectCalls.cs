using GTA.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SixStar.NativeOverrides
{
    public partial class NativeOverrideControl
    {
        /// <summary>
        /// Hands the auxiliary plugin the models that the script's IS_VEHICLE_MODEL checks against
        /// the given model should also accept, all by name hash.
        /// </summary>
        private static unsafe void NativeAddIsEntityModelEntry(string script, string from, List<string> to)
        {
            int[] toHashes = to.Select(model => model.ToHash()).ToArray();
            fixed (int* pTo = toHashes)
            {
                AddIsEntityModelEntry(script.ToHash(), from.ToHash(), toHashes.Length, pTo);
            }
        }

        /// <summary>
        /// Hands the auxiliary plugin the models the script should manage (request, check, release)
        /// in place of the given model, all by name hash.
        /// </summary>
        private static unsafe void NativeAddModelManagementEntry(string script, string from, List<string> to)
        {
            int[] toHashes = to.Select(model => model.ToHash()).ToArray();
            fixed (int* pTo = toHashes)
            {
                AddModelManagementEntry(script.ToHash(), from.ToHash(), toHashes.Length, pTo);
            }
        }

        public abstract partial class NativeReplacer
        {
            /// <summary>
            /// Size of the native call context: the return pointer at 0, the argument count at 8,
            /// the argument pointer at 16 and the data count at 24, then room for vector results.
            /// </summary>
            private const int NativeContextSize = 0xE0;

            /// <summary>
            /// Calls the game's handler for the native directly, without the script host, so it
            /// may run on the game's threads inside a hook. A native this control has hooked is
            /// called through its bypass, so the call does not come back into the hook. Returns the
            /// first 8 bytes of the result. When the handler cannot be found the call goes through
            /// the script host instead.
            /// </summary>
            protected static unsafe ulong DirectInvokeNative(ulong NativeHash, params InputArgument[] inputArguments)
            {
                inputArguments = inputArguments ?? new InputArgument[0];

                ulong actHash = TranslateHash(NativeHash);
                NativeDelegate handler = GetNativeHandler(actHash);
                if (handler == null)
                {
                    return Function.Call<ulong>((Hash)NativeHash, inputArguments);
                }

                if (GetInputArgData == null)
                {
                    Setup();
                }

                ulong* result = stackalloc ulong[3];
                ulong* args = stackalloc ulong[Math.Max(inputArguments.Length, 1)];
                byte* context = stackalloc byte[NativeContextSize];

                for (int i = 0; i < inputArguments.Length; i++)
                {
                    args[i] = inputArguments[i] == null ? 0UL : GetInputArgData(inputArguments[i]);
                }

                *(ulong**)context = result;
                *(int*)(context + 8) = inputArguments.Length;
                *(ulong**)(context + 16) = args;
                *(int*)(context + 24) = 0;

                handler((IntPtr)context);

                return *result;
            }

            /// <summary>
            /// The callable handler for a translated hash: the bypass of a hooked native, otherwise
            /// the game's own handler. Null when the game has none. Delegates are kept by address.
            /// </summary>
            private static NativeDelegate GetNativeHandler(ulong actHash)
            {
                if (!BypassAddresses.TryGetValue(actHash, out IntPtr address))
                {
                    address = GetNativeAddress(actHash);
                }

                if (address == IntPtr.Zero)
                {
                    return null;
                }

                lock (NativeDelegates)
                {
                    ulong key = unchecked((ulong)address.ToInt64());
                    if (!NativeDelegates.TryGetValue(key, out NativeDelegate handler))
                    {
                        handler = Marshal.GetDelegateForFunctionPointer<NativeDelegate>(address);
                        NativeDelegates[key] = handler;
                    }
                    return handler;
                }
            }
        }
    }
}
