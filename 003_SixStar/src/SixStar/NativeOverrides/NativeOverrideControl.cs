/*
 * Hooks selected game natives so that calls from configured scripts can have their arguments
 * rewritten, be repeated, or be logged around the original native. Setup first creates the
 * replacer objects. It then loads each configured script's replacement tables into them and into
 * the auxiliary native library. Each NativeReplacer hooks one native address in its constructor;
 * its HookFunc identifies the calling script by name hash and, when that script is registered and
 * the replacer is enabled, runs PreCallModifications, the original native, then
 * PostCallModifications. Dictionary replacers swap hashes for weighted random picks,
 * MultiCallReplacer calls the native once per replacement and combines boolean results, and
 * NativeLogger records raw arguments and return values. A static list of successfully hooked
 * replacers backs the timing statistics.
 */
using EasyHook;
using GTA;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace SixStar.NativeOverrides
{
    public partial class NativeOverrideControl
    {
        // Auxiliary calls (Reimplemented here for thread safety)
        [DllImport("RDE_Auxiliary.asi")]
        protected static extern void ClearGetEntityModelScripts();
        /// <summary>
        /// Passes one script, source and target triple of 32-bit hashes to the auxiliary library;
        /// Setup feeds it from each set's GetEntityModel map.
        /// </summary>
        [DllImport("RDE_Auxiliary.asi")]
        protected static extern void AddGetEntityModelEntry(int script, int from, int to);

        /// <summary>
        /// Receives a pointer to count model hashes, so the caller must keep that memory fixed for
        /// the duration of the call.
        /// </summary>
        [DllImport("RDE_Auxiliary.asi")]
        protected static extern unsafe void AddModelManagementEntry(int script, int from, int count, int* to);
        [DllImport("RDE_Auxiliary.asi")]
        protected static extern void ClearModelManagementEntries();

        [DllImport("RDE_Auxiliary.asi")]
        protected static extern unsafe void AddIsEntityModelEntry(int script, int from, int count, int* to);
        [DllImport("RDE_Auxiliary.asi")]
        protected static extern void ClearIsEntityModelEntries();

        /// <summary>
        /// Shared random source for texture picks when a configured texture index is negative.
        /// </summary>
        private static readonly Random RNG = new Random();

        /// <summary>
        /// Zeroes the counters of every replacer in nativeReplacers; replacers whose native address
        /// was not found were never added and are skipped.
        /// </summary>
        public static void StartTiming()
        {
            Log.Write(true, Log.Level.SPECIAL, "NativeOverride", "Start timing, {0} replacers", nativeReplacers.Count);
            foreach (NativeReplacer r in nativeReplacers)
            {
                r.ResetTimer();
            }
        }
        /// <summary>
        /// Logs one line per hooked replacer with its accumulated totals; the counters only grow
        /// while timeCalls is true.
        /// </summary>
        public static void StopTiming()
        {

            Log.Write(true, Log.Level.SPECIAL, "NativeOverride", "Stop timing, {0} replacers", nativeReplacers.Count);
            foreach (NativeReplacer r in nativeReplacers)
            {
                r.PrintTimer();
            }
        }

        // DECLARATIONS OF NATIVE REPLACERS AND LOGGERS
        public static NativeHashReplacer CreateVehicle = null;
        public static CreatePedReplacer CreatePed = null;
        public static NativeHashReplacer RegisterEntityForCutscene = null;
        public static NativeHashReplacer GiveWeaponToPed = null;
        public static NativeHashReplacer SetCurrentPedWeapon = null;
        public static SetPedComponentReplacer SetPedComponent = null;
        public static CreatePedInVehicleReplacer CreatePedInVehicle = null;

        // Used to check if a cutscene script had loaded (it doesn't work at all)
        public static NativeLogger HasCutsceneLoaded = null;

        /// <summary>
        /// Filled by the NativeReplacer constructor, and only for replacers whose hook was
        /// installed.
        /// </summary>
        public static List<NativeReplacer> nativeReplacers = new List<NativeReplacer>();

        /// <summary>
        /// Order matters: InputArgument access is prepared first, every replacer is created next,
        /// and only then are script tables registered, since RegisterScript needs the replacer
        /// objects to exist.
        /// </summary>
        public static void Setup()
        {
            // This is required to allow interop of the native StartScriptFireReplacer from cpp (i.e. InputArgument)
            NativeReplacer.Setup();

            // Setting native replacers and loggers
            CreateVehicle = new NativeHashReplacer(Hash.CREATE_VEHICLE, 0, "CREATE_VEHICLE");
            CreatePed = new CreatePedReplacer("CREATE_PED");
            // No ScalingRandomPedReplacer because the native cannot be hooked
            RegisterEntityForCutscene = new NativeHashReplacer(Hash.REGISTER_ENTITY_FOR_CUTSCENE, 3, "REGISTER_ENTITY_FOR_CUTSCENE");
            // The number after the hash is the zero-based argument slot holding the hash to
            // replace, so 0 for CREATE_VEHICLE is the first argument and 1 here is the second,
            // read at byte offset 8.
            GiveWeaponToPed = new NativeHashReplacer(Hash.GIVE_WEAPON_TO_PED, 1, "GIVE_WEAPON_TO_PED");
            // No ScalingRandomAmmoReplacer because the native cannot be hooked
            SetCurrentPedWeapon = new NativeHashReplacer(Hash.SET_CURRENT_PED_WEAPON, 1, "SET_CURRENT_PED_WEAPON");
            CreatePedInVehicle = new CreatePedInVehicleReplacer("CREATE_PED_INSIDE_VEHICLE");
            SetPedComponent = new SetPedComponentReplacer("SET_PED_COMPONENT_VARIATION");

            // An empty table is skipped, so no entry is created for that script, HookScript stays
            // false for it, and its calls reach the native untouched.
            foreach (Objects.ScriptReplacementSet r in Objects.Storage.ScriptReplacementSets)
            {
                // Load replacements
                if (r.CreateVehicle.Count > 0)
                {
                    CreateVehicle.RegisterScript(r.ScriptName, r.CreateVehicle);
                }
                if (r.CreatePed.Count > 0)
                {
                    CreatePed.RegisterScript(r.ScriptName, r.CreatePed);
                }
                if (r.CreatePedInVehicle.Count > 0)
                {
                    CreatePedInVehicle.RegisterScript(r.ScriptName, r.CreatePedInVehicle);
                }
                if (r.SetPedComponentVar.Count > 0)
                {
                    SetPedComponent.RegisterScript(r.ScriptName, r.SetPedComponentVar);
                }
                if (r.GiveWeaponToPed.Count > 0)
                {
                    GiveWeaponToPed.RegisterScript(r.ScriptName, r.GiveWeaponToPed);
                }

                // Ped randomization
                if (r.IsVehicleModel.Count > 0)
                {
                    // Only the model names of each weighted list are passed on; the weights are
                    // not used for these entries.
                    foreach (KeyValuePair<string, WeightedList<string>> m in r.IsVehicleModel)
                    {
                        NativeAddIsEntityModelEntry(r.ScriptName, m.Key, m.Value.List);
                    }
                }

                if (r.GetEntityModel.Count > 0)
                {
                    foreach (KeyValuePair<string, string> m in r.GetEntityModel)
                    {
                        // Script, source and target names are all hashed here, so the auxiliary
                        // library only ever sees 32-bit hashes.
                        AddGetEntityModelEntry(r.ScriptName.ToHash(), m.Key.ToHash(), m.Value.ToHash());
                    }
                }

                if (r.ModelManagement.Count > 0)
                {
                    foreach (KeyValuePair<string, WeightedList<string>> m in r.ModelManagement)
                    {
                        NativeAddModelManagementEntry(r.ScriptName, m.Key, m.Value.List);
                    }
                }

                if (r.SetCurrentPedWeapon.Count > 0)
                {
                    SetCurrentPedWeapon.RegisterScript(r.ScriptName, r.SetCurrentPedWeapon);
                }

                if (r.RegisterEntityForCutscene.Count > 0)
                {
                    RegisterEntityForCutscene.RegisterScript(r.ScriptName, r.RegisterEntityForCutscene);
                }
            }
        }

        public abstract partial class NativeReplacer
        {
            /// <summary>
            /// Matches the native handler signature: one pointer to the call context, from which
            /// GetRet and GetArgs read.
            /// </summary>
            public delegate void NativeDelegate(IntPtr args);

            /// <summary>
            /// Stays null when the native address could not be resolved; Enabled then stays false
            /// too.
            /// </summary>
            protected LocalHook hook = null;
            /// <summary>
            /// Calls the native through the hook's bypass address, so calling it from HookFunc does
            /// not re-enter the hook.
            /// </summary>
            protected NativeDelegate origFunc = null;
            /// <summary>
            /// Checked on every intercepted call; turning it off makes HookFunc pass calls straight
            /// through while the hook stays installed.
            /// </summary>
            public bool Enabled { get; set; }
            protected readonly string Name;
            /// <summary>
            /// Timing totals, increased only when timeCalls is true and cleared by ResetTimer.
            /// </summary>
            protected long elapsedMilliseconds = 0;
            protected long numCalls = 0;

            // Auxiliary calls (Reimplemented here for thread safety)
            [DllImport("RDE_Auxiliary.asi", EntryPoint = "GetNativeAddress")]
            protected static extern IntPtr GetNativeAddress(ulong hash);
            // Warning: The pointer might change, store the current value and compare the two to see if it changed
            [DllImport("RDE_Auxiliary.asi", EntryPoint = "GetActiveThread")]
            protected static extern long GetActiveThread();

            /// <summary>
            /// The constructor passes this result, not the requested hash, to GetNativeAddress and
            /// RegisterHook.
            /// </summary>
            [DllImport("RDE_Auxiliary.asi", EntryPoint = "TranslateHash")]
            protected static extern ulong TranslateHash(ulong hash);

            /// <summary>
            /// Decides per call, from the calling script's name hash, whether PreCallModifications
            /// and PostCallModifications run.
            /// </summary>
            protected abstract bool HookScript(int scrHash);


            /// <summary>
            /// Asks the game for the name hash of the script on the current thread; HookFunc and
            /// MultiCallReplacer call it only after GetActiveThread returned non-zero.
            /// </summary>
            protected static int GetScriptNameHash()
            {
                return (int)DirectInvokeNative((ulong)Hash.GET_HASH_OF_THIS_SCRIPT_NAME);
            }

            /// <summary>
            /// The call context begins with a pointer to the return value slot, at offset 0.
            /// </summary>
            protected static IntPtr GetRet(IntPtr nativeArgs)
            {
                return Marshal.ReadIntPtr(nativeArgs);
            }

            /// <summary>
            /// The argument array pointer is the third 8-byte field of the call context, at offset
            /// 16; each argument then fills an 8-byte slot.
            /// </summary>
            protected static IntPtr GetArgs(IntPtr nativeArgs)
            {
                return Marshal.ReadIntPtr(nativeArgs, 8 * 2);
            }

            /// <summary>
            /// Bypass addresses keyed by translated native hash, shared by all replacers.
            /// </summary>
            protected static Dictionary<ulong, IntPtr> BypassAddresses = new Dictionary<ulong, IntPtr>();
            protected static Dictionary<ulong, NativeDelegate> NativeDelegates = new Dictionary<ulong, NativeDelegate>();

            /// <summary>
            /// The first registration for a hash is kept; a second one for the same hash leaves the
            /// dictionary unchanged and returns false.
            /// </summary>
            protected static bool RegisterHook(ulong hash, IntPtr bypassAddress)
            {
                if (BypassAddresses.ContainsKey(hash))
                {
                    return false;
                }
                BypassAddresses[hash] = bypassAddress;
                return true;
            }

            /// <summary>
            /// Gates all Stopwatch use in HookFunc; when false, sw stays null and no counters
            /// change.
            /// </summary>
            protected static readonly bool timeCalls = false;

            /// <summary>
            /// Lets callers pass a Hash enum value by forwarding to the ulong overload.
            /// </summary>
            protected static ulong DirectInvokeNative(Hash NativeHash, params InputArgument[] inputArguments)
            {
                return DirectInvokeNative((ulong)NativeHash, inputArguments);
            }

            public NativeReplacer(Hash hash, string Name = "")
                : this((ulong)hash, Name)
            {
            }

            /// <summary>
            /// Installs the hook during construction, so creating a replacer affects every call to
            /// that native even before any script is registered.
            /// </summary>
            public NativeReplacer(ulong hash, string Name = "")
            {
                this.Name = Name;
                Enabled = false;
                ulong actHash = TranslateHash(hash);
                IntPtr nativeAddress = GetNativeAddress(actHash);

                // Logs the requested hash, translated hash and resolved address in hex.
                Log.Write(false, Log.Level.INFO, Name, "{0} -> {1}: {2}", hash.ToString("X"), actHash.ToString("X"), nativeAddress.ToString("X"));

                // An unresolved native leaves this replacer inert: no hook, Enabled false, and no
                // entry in nativeReplacers.
                if (nativeAddress == IntPtr.Zero)
                {
                    return;
                }

                hook = LocalHook.Create(nativeAddress, new NativeDelegate(HookFunc), null);
                // An exclusive ACL with an empty thread list activates the hook on all threads.
                hook.ThreadACL.SetExclusiveACL(new int[] { });
                // The bypass address runs the original native, so every path through HookFunc ends
                // up calling origFunc.
                origFunc = (NativeDelegate)Marshal.GetDelegateForFunctionPointer(hook.HookBypassAddress, typeof(NativeDelegate));
                RegisterHook(actHash, hook.HookBypassAddress);

                // Enabled is set only after origFunc exists, and only replacers that reach here
                // are timed.
                Enabled = true;
                nativeReplacers.Add(this);

            }

            /// <summary>
            /// Runs before the original native, so argument slots written here are what the native
            /// reads.
            /// </summary>
            protected virtual void PreCallModifications(int ScriptHash, IntPtr argset) { }

            /// <summary>
            /// Runs after the native, so the return value slot already holds its result.
            /// </summary>
            protected virtual void PostCallModifications(int ScriptHash, IntPtr argset) { }

            public void ResetTimer()
            {
                elapsedMilliseconds = 0;
                numCalls = 0;
            }
            public void PrintTimer()
            {

                // Columns are the name padded to 35, total milliseconds and call count padded to
                // 7, and the mean per call with five decimals; 120 ms over 40 calls prints
                // 3.00000.
                Log.Write(false, Log.Level.SPECIAL, "NativeOverride", "{0,-35}{1,7}{2,7}{3,9:#.00000}", Name, elapsedMilliseconds, numCalls,
                    ((double)elapsedMilliseconds) / numCalls);
            }

            // The actual interop needs to be in a Stdcall or it won't be picked up by the C# hook
            protected virtual void HookFunc(IntPtr argset)
            {
                Stopwatch sw = null;
                if (timeCalls)
                {
                    sw = Stopwatch.StartNew();
                }
                if (GetActiveThread() == 0)
                {
                    // If the thread is null it means there is no active script, which could be caused by scripts starting from cpp code (when not using the singleton scriptdomain)
                    Log.Write(false, Log.Level.DEBUG, Name, "Thread is null, probably coming from a hook");
                    // So we simply call the native
                    origFunc(argset);
                    // The pass-through path still records its timing before returning.
                    if (timeCalls)
                    {
                        sw.Stop();
                        numCalls++;
                        elapsedMilliseconds += sw.ElapsedMilliseconds;
                    }
                    return;
                }
                int ScriptHash = GetScriptNameHash();
                Log.Write(false, Log.Level.VERBOSE, Name, "Call from: {0}", ScriptHash.ToString("X"));
                // Enabled is tested first, so a disabled replacer skips the HookScript lookup.
                if (Enabled && HookScript(ScriptHash))
                {
                    // if the native replacer is enabled and the script name corresponds to one of the replacements
                    Log.Write(false, Log.Level.VERBOSE, Name, "Enabled, replacing");
                    // Pre, original, post must keep this order: argument changes reach the native
                    // only if written before it runs, and results exist only after it.
                    PreCallModifications(ScriptHash, argset);
                    origFunc(argset);
                    PostCallModifications(ScriptHash, argset);
                }
                else
                {
                    // Unregistered scripts and disabled replacers reach the native with their
                    // arguments untouched.
                    origFunc(argset);
                }
                if (timeCalls)
                {
                    sw.Stop();
                    numCalls++;
                    elapsedMilliseconds += sw.ElapsedMilliseconds;
                }
            }

            /// <summary>
            /// Applies a spawn description in a fixed order: fixed components, random components,
            /// component restrictions, generic random props, fixed props, random props, then prop
            /// restrictions. Restrictions test the drawable the ped has after the earlier steps, so
            /// reordering changes which rules fire.
            /// </summary>
            protected internal static void ApplyPedSpawnInfo(Ped ped, Objects.PedSpawnInfo pinfo)
            {
                foreach (KeyValuePair<PedComponentType, Objects.PedComponentInfo> c in pinfo.PedComponents)
                {
                    ApplyPedComponentInfo(ped, c.Key, c.Value);
                }
                foreach (Objects.PedSpawnInfo.RandomPedComponent c in pinfo.RandomPedComponents)
                {
                    // One entry is drawn from the set, and that entry's own component type is
                    // used, which may differ between entries.
                    KeyValuePair<PedComponentType, Objects.PedComponentInfo> info = c.RandomComponents.RandomElement();
                    ApplyPedComponentInfo(ped, info.Key, info.Value);
                }
                foreach (Objects.PedSpawnInfo.RestrictPedComponent r in pinfo.RestrictPedComponents)
                {
                    foreach (KeyValuePair<PedComponentType, Objects.PedComponentInfo> c in r.RestrictedComponents)
                    {
                        // A restriction fires when the ped's current drawable in that slot equals
                        // the listed one; each matching entry triggers its own replacement pick,
                        // so two matches apply two picks.
                        if (c.Value.Drawable == GetPedComponentDrawable(ped, c.Key))
                        {
                            KeyValuePair<PedComponentType, Objects.PedComponentInfo> info = r.ReplaceWithComponents.RandomElement();
                            ApplyPedComponentInfo(ped, info.Key, info.Value);
                        }
                    }
                }
                // Game-random props are applied first, and the configured props are applied after
                // them.
                if (pinfo.GenericRandomProps)
                {
                    RandomizePedProps(ped);
                }
                foreach (KeyValuePair<PedPropAnchorPoint, Objects.PedPropInfo> p in pinfo.PedProps)
                {
                    ApplyPedPropInfo(ped, p.Key, p.Value);
                }
                foreach (Objects.PedSpawnInfo.RandomPedProp p in pinfo.RandomPedProps)
                {
                    KeyValuePair<PedPropAnchorPoint, Objects.PedPropInfo> info = p.RandomProps.RandomElement();
                    ApplyPedPropInfo(ped, info.Key, info.Value);
                }
                foreach (Objects.PedSpawnInfo.RestrictPedProp r in pinfo.RestrictPedProps)
                {
                    foreach (KeyValuePair<PedPropAnchorPoint, Objects.PedPropInfo> p in r.RestrictedProps)
                    {
                        // Same matching rule as components, but compared with the prop index at
                        // that anchor.
                        if (p.Value.Drawable == GetPedPropDrawable(ped, p.Key))
                        {
                            KeyValuePair<PedPropAnchorPoint, Objects.PedPropInfo> info = r.ReplaceWithProps.RandomElement();
                            ApplyPedPropInfo(ped, info.Key, info.Value);
                        }
                    }
                }
            }

            // Wrappers for common ped functions
            private static int GetPedComponentDrawable(Ped ped, PedComponentType comp)
            {
                // Returns the drawable the ped currently has in that component slot; used by
                // restriction checks and RemoveIf.
                return (int)DirectInvokeNative(Hash.GET_PED_DRAWABLE_VARIATION, ped, comp);
            }

            private static int GetPedComponentTextureCount(Ped ped, PedComponentType comp, int drawable)
            {
                // Bounds the random texture pick in ApplyPedComponentInfo.
                return (int)DirectInvokeNative(Hash.GET_NUMBER_OF_PED_TEXTURE_VARIATIONS, ped, comp, drawable);
            }

            private static int GetPedPropDrawable(Ped ped, PedPropAnchorPoint anchor)
            {
                return (int)DirectInvokeNative(Hash.GET_PED_PROP_INDEX, ped, anchor);
            }

            private static int GetPedPropTextureCount(Ped ped, PedPropAnchorPoint anchor, int drawable)
            {
                return (int)DirectInvokeNative(Hash.GET_NUMBER_OF_PED_PROP_TEXTURE_VARIATIONS, ped, anchor, drawable);
            }
            private static void RandomizePedProps(Ped ped)
            {
                DirectInvokeNative(Hash.SET_PED_RANDOM_PROPS, ped);
            }
            private static void ClearPedProp(Ped ped, PedPropAnchorPoint anchor)
            {
                DirectInvokeNative(Hash.CLEAR_PED_PROP, ped, anchor);
            }

            internal static void ApplyPedComponentInfo(Ped ped, PedComponentType type, Objects.PedComponentInfo info)
            {
                int texture = info.Texture;
                // A negative configured texture means a random one: with 4 textures RNG.Next(4)
                // gives 0 to 3, and with 0 textures Random.Next returns 0.
                if (texture < 0)
                {
                    texture = RNG.Next(GetPedComponentTextureCount(ped, type, info.Drawable));
                }
                DirectInvokeNative(Hash.SET_PED_COMPONENT_VARIATION, ped, type, info.Drawable, texture);
            }

            internal static void ApplyPedPropInfo(Ped ped, PedPropAnchorPoint anchor, Objects.PedPropInfo info)
            {
                // A negative drawable with a RemoveIf condition makes the entry a conditional
                // removal: the prop is cleared only if component Item1 currently has drawable
                // Item2, and no prop is set either way.
                if (info.RemoveIf.HasValue && info.Drawable < 0)
                {
                    if (info.RemoveIf.Value.Item2 == GetPedComponentDrawable(ped, info.RemoveIf.Value.Item1))
                    {
                        ClearPedProp(ped, anchor);
                    }
                    return;
                }
                int texture = info.Texture;
                // Texture is chosen from the count for the configured prop drawable, as for
                // components.
                if (texture < 0)
                {
                    texture = RNG.Next(GetPedPropTextureCount(ped, anchor, info.Drawable));
                }
                DirectInvokeNative(Hash.SET_PED_PROP_INDEX, ped, anchor, info.Drawable, texture);
            }


            // This extracts int from InputArguments (which don't have a == operator)
            private static Func<InputArgument, ulong> GetInputArgData = null;
            /// <summary>
            /// Compiles the accessor on the first call only and reuses it on later calls.
            /// </summary>
            internal static void Setup()
            {
                if (GetInputArgData == null)
                {
                    // Reads InputArgument's non-public _data field through a compiled lambda, so
                    // each later read avoids reflection.
                    FieldInfo info = typeof(InputArgument).GetField("_data", BindingFlags.Instance | BindingFlags.NonPublic);
                    ParameterExpression iArg = Expression.Parameter(typeof(InputArgument));
                    GetInputArgData = Expression.Lambda<Func<InputArgument, ulong>>(Expression.Field(iArg, info),
                        iArg).Compile();
                }
            }
        }

        /// <summary>
        /// Holds per-script tables: a script name hash maps to a table from a source value of type
        /// T1 to a weighted list of T2 candidates.
        /// </summary>
        public abstract class NativeDictReplacer<T1, T2> : NativeReplacer
        {
            protected Dictionary<int, Dictionary<T1, WeightedList<T2>>> Scripts;

            public NativeDictReplacer(Hash hash, string Name = "")
                : this((ulong)hash, Name)
            {
            }

            public NativeDictReplacer(ulong hash, string Name = "")
                : base(hash, Name)
            {
                Scripts = new Dictionary<int, Dictionary<T1, WeightedList<T2>>>();
            }

            /// <summary>
            /// Registering the same script again replaces its earlier table rather than merging
            /// with it.
            /// </summary>
            public virtual void RegisterScript(string scriptName, Dictionary<T1, WeightedList<T2>> replacements)
            {
                Log.Write(false, Log.Level.INFO, Name, "Registered script {0}", scriptName);
                int ScriptHash = scriptName.ToHash();
                Scripts[ScriptHash] = replacements;
            }

            /// <summary>
            /// Removing a script that was never registered does nothing.
            /// </summary>
            public virtual void ClearScript(string scriptName)
            {
                int ScriptHash = scriptName.ToHash();
                Scripts.Remove(ScriptHash);
            }

            /// <summary>
            /// A script is hooked exactly when it has a table, even an empty one.
            /// </summary>
            protected override bool HookScript(int scrHash)
            {
                return Scripts.ContainsKey(scrHash);
            }
        }

        public delegate void NativeDelegate(IntPtr args);
    }

    /// <summary>
    /// Logs the raw argument slots and the return value of calls made by registered scripts,
    /// without changing them.
    /// </summary>
    public class NativeLogger : NativeOverrideControl.NativeReplacer
    {
        readonly int numArgs;
        readonly HashSet<int> ScriptsUsed;
        /// <summary>
        /// Set in PreCallModifications and read in PostCallModifications of the same call.
        /// </summary>
        string argStr;
        public NativeLogger(Hash hash, int argNum, string Name = "")
            : this((ulong)hash, argNum, Name)
        {
        }

        public NativeLogger(ulong hash, int argNum, string Name = "")
            : base(hash, Name)
        {
            ScriptsUsed = new HashSet<int>();
            // The constructor argument counts 8-byte argument slots; it is stored as a slot count.
            // For example 3 gives 3, and the loop over it reads 3 slots.
            numArgs = argNum;
        }

        /// <summary>
        /// A script's calls are logged only after it is registered here.
        /// </summary>
        public void RegisterScript(string scriptName)
        {
            int ScriptHash = scriptName.ToHash();
            ScriptsUsed.Add(ScriptHash);
        }

        protected override bool HookScript(int scrHash)
        {
            return ScriptsUsed.Contains(scrHash);
        }

        protected override void PreCallModifications(int ScriptHash, IntPtr argSet)
        {
            // Built locally and copied into the field only once complete.
            string argStr = "";
            IntPtr argOverflow = GetArgs(argSet);
            for (int i = 0; i < numArgs; ++i)
            {
                // Each slot is read as a full 64-bit value in hex followed by a space; two slots
                // holding 5 and 26 give "5 1A => " once the arrow is appended.
                argStr += Marshal.ReadInt64(argOverflow, i * 8).ToString("X") + " ";
            }
            this.argStr = argStr + "=> ";
        }

        protected override void PostCallModifications(int ScriptHash, IntPtr argSet)
        {
            string ret = "NULL";
            // A null return pointer is logged as NULL instead of being dereferenced.
            if (GetRet(argSet) != IntPtr.Zero)
            {
                ret = Marshal.ReadInt64(GetRet(argSet)).ToString("X");
            }
            // Writes one line per call: script hash in hex, the argument slots, the arrow, then
            // the return value.
            Log.Write(
                            false,
                            Log.Level.SPECIAL,
                            Name,
                            string.Format("{0:X}: {1}{2}",
                            ScriptHash,
                            argStr,
                            ret));
        }
    }

    /// <summary>
    /// Swaps a hash argument at a fixed slot for a weighted random pick, for scripts registered
    /// with name-keyed tables.
    /// </summary>
    public class NativeHashReplacer : NativeOverrideControl.NativeDictReplacer<int, int>
    {
        /// <summary>
        /// Byte offset into the argument array: slot index times 8, so slot 3 gives 24.
        /// </summary>
        protected readonly int offset;

        /// <summary>
        /// Converts names to hashes and pairs each value with the weight at the same index, so
        /// Weights must be at least as long as List; keys that hash to the same value overwrite
        /// each other.
        /// </summary>
        public void RegisterScript(string scriptName, Dictionary<string, WeightedList<string>> replacements)
        {
            Dictionary<int, WeightedList<int>> hashReps = new Dictionary<int, WeightedList<int>>();
            foreach (KeyValuePair<string, WeightedList<string>> kv in replacements)
            {
                WeightedList<int> list = new WeightedList<int>();
                List<string> vals = kv.Value.List;
                List<int> weights = kv.Value.Weights;

                for (int i = 0; i < vals.Count; ++i)
                {
                    list.Add(vals[i].ToHash(), weights[i]);
                }
                hashReps[kv.Key.ToHash()] = list;
            }
            // Resolves to the inherited hash-keyed overload, which stores the converted table.
            RegisterScript(scriptName, hashReps);

        }

        public NativeHashReplacer(Hash hash, int argNum, string Name = "")
            : this((ulong)hash, argNum, Name)
        {
        }

        public NativeHashReplacer(ulong hash, int argNum, string Name = "")
            : base(hash, Name)
        {
            offset = argNum * 8;
        }

        protected override void PreCallModifications(int ScriptHash, IntPtr argset)
        {
            if (Scripts.ContainsKey(ScriptHash))
            {
                // If the entry is a modelname (there are not that many ways to get models), this replaces it
                Dictionary<int, WeightedList<int>> replacements = Scripts[ScriptHash];
                IntPtr argOverflow = GetArgs(argset);
                // Only 4 bytes are read and later written at the slot, so the other half of the
                // 8-byte slot keeps what the script passed.
                int target_model = Marshal.ReadInt32(argOverflow, offset);

                Log.Write(false, Log.Level.DEBUG, Name, string.Format("From: {0:X}", target_model));
                // Source values without an entry pass through unchanged.
                if (replacements.ContainsKey(target_model))
                {
                    int model = replacements[target_model].GetRandomElement();
                    Log.Write(false, Log.Level.DEBUG, Name, string.Format("To: ${0:X}", model));
                    // The replacement model is requested for streaming before the native runs with
                    // it.
                    StreamingController.SafeRequest((GTA.IScriptStreamingResource)new GTA.Model(model));
                    Marshal.WriteInt32(argOverflow, offset, model);
                }
            }
        }
    }

    /// <summary>
    /// Instead of one swap, runs the native once per replacement listed for the source value and
    /// can fold the boolean results into one.
    /// </summary>
    public class MultiCallReplacer : NativeHashReplacer
    {
        public enum CombinationType
        {
            AndResults,
            OrResults,
            NoResult
        }
        protected readonly CombinationType combination;
        public MultiCallReplacer(Hash hash, int argNum, CombinationType combination = CombinationType.NoResult, string Name = "")
            : this((ulong)hash, argNum, combination, Name)
        {
        }

        public MultiCallReplacer(ulong hash, int argNum, CombinationType combination = CombinationType.NoResult, string Name = "")
            : base(hash, argNum, Name)
        {
            this.combination = combination;
        }

        /// <summary>
        /// Replaces the base HookFunc entirely, so PreCallModifications and PostCallModifications
        /// are not run on this path.
        /// </summary>
        protected override void HookFunc(IntPtr argset)
        {
            Stopwatch sw = null;
            if (timeCalls)
            {
                sw = Stopwatch.StartNew();
            }
            if (GetActiveThread() == 0)
            {
                // If the thread is null it means there is no active script, which could be caused by scripts starting from cpp code (when not using the singleton scriptdomain)
                Log.Write(false, Log.Level.DEBUG, Name, "Thread is null, probably coming from a hook");
                // So we simply call the native
                origFunc(argset);
                if (timeCalls)
                {
                    sw.Stop();
                    numCalls++;
                    elapsedMilliseconds += sw.ElapsedMilliseconds;
                }
                return;
            }
            int ScriptHash = GetScriptNameHash();
            Log.Write(false, Log.Level.VERBOSE, Name, string.Format("Call from: {0:X}", ScriptHash));
            // Uses the table lookup directly in place of HookScript.
            if (Enabled && Scripts.ContainsKey(ScriptHash))
            {
                // if the native replacer is enabled and the script name corresponds to one of the replacements
                Log.Write(false, Log.Level.VERBOSE, Name, "Enabled, replacing");
                // If the entry is a modelname (there are not that many ways to get models), this replaces it
                Dictionary<int, WeightedList<int>> replacements = Scripts[ScriptHash];
                IntPtr argOverflow = GetArgs(argset);
                int target_model = Marshal.ReadInt32(argOverflow, offset);

                Log.Write(false, Log.Level.VERBOSE, Name, string.Format("From: {0:X}", target_model));
                if (replacements.ContainsKey(target_model))
                {
                    // Every listed model is used in list order, and the weights are ignored.
                    List<int> allReplacements = replacements[target_model].List;
                    bool result = false;
                    // Starting values are the identity of each fold, true for AND and false for
                    // OR; with an empty list these are what gets written back.
                    if (combination == CombinationType.AndResults)
                    {
                        result = true;
                    }
                    foreach (int model in allReplacements)
                    {
                        // After the loop the argument slot still holds the last model written.
                        Marshal.WriteInt32(argOverflow, offset, model);
                        origFunc(argset);
                        if (combination != CombinationType.NoResult)
                        {
                            // Only the first byte of the return value is read as the result; true
                            // then false gives false for AndResults and true for OrResults.
                            bool nativeResult = Marshal.ReadByte(GetRet(argset)) != 0;
                            if (combination == CombinationType.AndResults)
                            {
                                result &= nativeResult;
                            }
                            else if (combination == CombinationType.OrResults)
                            {
                                result |= nativeResult;
                            }
                        }
                    }
                    // For NoResult the return slot keeps whatever the last call wrote.
                    if (combination != CombinationType.NoResult)
                    {
                        byte resultByte = 0;
                        if (result)
                        {
                            resultByte = 1;
                        }
                        // Overwrites the first byte of the return value with the combined result,
                        // 1 or 0.
                        Marshal.WriteByte(GetRet(argset), resultByte);
                    }
                }
                else
                {
                    // Source values without an entry run the native once, unchanged.
                    origFunc(argset);
                }
            }
            else
            {
                origFunc(argset);
            }
            if (timeCalls)
            {
                sw.Stop();
                numCalls++;
                elapsedMilliseconds += sw.ElapsedMilliseconds;
            }
        }
    }




}
