/*
 * Replaces the game's vehicle-set lookup with sets registered from managed code. Hook finds the
 * game routine by byte pattern and detours it to GetVehicleSetOverride. That method asks the
 * current controller first and falls back to the original routine when the controller returns a
 * zero pointer. A controller keeps each registered set as an 80-byte native block whose pointer
 * goes straight back to the game, and it maps incoming set hashes to string keys through a
 * caller-supplied callback. Before returning a set it requests the set's models and passes the key
 * hash and pilot to two native helpers; vscLock guards the singleton and the set table across
 * these paths.
 */
using GTA;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SixStar
{
    public class VehicleSetController : IDisposable
    {
        // How long to remember the latest valid spawn point
        private static readonly long GracePeriod = 0;

        /// <summary>
        /// Maps the game's requested set hash to a registered key; returning null leaves the
        /// request to the game's own routine.
        /// </summary>
        public delegate string GetVehicleSetKey(int setHash);

        private bool disposedValue;
        private readonly GetVehicleSetKey getKeyFunc;

        #region HOOKING

        private const string Pattern = "8b f9 44 8b d8 0f 95 c3 45 33 c0 85 c0";
        /// <summary>
        /// The function entry is taken to lie 40 bytes before the pattern match.
        /// </summary>
        private const int PatternOffset = -40;

        private static EasyHook.LocalHook hook = null;

        /// <summary>
        /// Delegate over the entry address of the game routine, used by GetVehicleSetOverride as
        /// the fallback.
        /// </summary>
        private static GetVehicleSetFunc origGetSetFunc = null;

        /// <summary>
        /// Tells the native helper the hash of the key of the set just handed to the game.
        /// </summary>
        [DllImport("RDE_Auxiliary.asi")]
        private static extern void SetLastVehicleSetHash(int hash);
        
        [DllImport("RDE_Auxiliary.asi")]
        private static extern uint SetNextHelicopterPilot(int hash);
        #endregion HOOKING

        #region SINGLETON

        private static readonly object vscLock = new object();
        /// <summary>
        /// Only one controller answers hooked lookups at a time; the getter reads without the lock,
        /// while GetVehicleSetOverride reads it while holding vscLock.
        /// </summary>
        private static VehicleSetController currentController = null;

        public static VehicleSetController CurrentController 
        { 
            get => currentController; 
            set
            {
                lock (vscLock)
                {
                    currentController = value;
                }
            }
        }
        #endregion SINGLETON

        /// <summary>
        /// Native list layout: pointer to an int array of model hashes at offset 0, then 16-bit
        /// count and capacity at 8 and 10. For three models the constructor allocates a 12-byte
        /// unmanaged buffer and sets both counts to 3; the controller frees that buffer in
        /// RegisterVehicleSet or Dispose.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        private struct HashList
        {
            [FieldOffset(0)]
            public IntPtr Hashes;
            [FieldOffset(8)]
            public short Length;
            [FieldOffset(10)]
            public short MaxLength;

            public HashList(Model[] models)
            {
                // A null model array yields an empty list with a zero pointer, which is what Clips
                // always gets.
                if (models == null)
                {
                    Hashes = IntPtr.Zero;
                    Length = 0;
                    MaxLength = 0;
                    return;
                }
                Length = (short)models.Length;
                MaxLength = (short)models.Length;

                int[] moox = new int[Length];
                for(var i = 0; i < Length; i++)
                {
                    moox[i] = models[i].Hash;
                }
                Hashes = Marshal.AllocHGlobal(moox.Length * Marshal.SizeOf(typeof(int)));
                Marshal.Copy(moox, 0, Hashes, moox.Length);
            }

            /// <summary>
            /// Reads each hash at byte offset 4*i and requests it. Because of the &amp;&amp;
            /// short-circuit, once one request returns false the later models are not requested in
            /// this call; the result is true only when every request returned true.
            /// </summary>
            public static bool RequestAllModels(HashList list)
            {
                bool allSet = true;
                for (var i = 0; i < list.Length; i++)
                {
                    var moox = Marshal.ReadInt32(list.Hashes, 4 * i);
                    allSet = allSet && StreamingController.Request(new Model(moox));
                }
                return allSet;
            }
        }

        /// <summary>
        /// Native set layout: two ints, a one-byte flag at 8, the pilot model hash at 12, then four
        /// 16-byte HashLists. The game receives pointers to blocks in this layout.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 80)]
        private struct VehicleSet
        {
            #region MEMBERS
            [FieldOffset(0)]
            private readonly int ZoneType;
            [FieldOffset(4)]
            private readonly int NetGameType;
            [FieldOffset(8), MarshalAs(UnmanagedType.U1)]
            public bool IsMutuallyExclusive;
            [FieldOffset(12)]
            public int Pilot;
            [FieldOffset(16)]
            public HashList Vehicles;
            [FieldOffset(32)]
            public HashList Peds;
            [FieldOffset(48)]
            public HashList Objects;
            [FieldOffset(64)]
            public HashList Clips;
            #endregion

            /// <summary>
            /// ZoneType and NetGameType are fixed at 0 and 2 for every set; a default pilot model
            /// gives hash 0, which RequestAllModels treats as no pilot.
            /// </summary>
            public VehicleSet(Model[] vehicles = null, Model[] peds = null, Model[] objects = null, Model pilot = new Model())
            {
                ZoneType = 0;
                NetGameType = 2;
                Pilot = pilot.Hash;
                Vehicles = new HashList(vehicles);
                Peds = new HashList(peds);
                Objects = new HashList(objects);
                Clips = new HashList(null);
                IsMutuallyExclusive = false;
            }

            /// <summary>
            /// Requests in the order vehicles, peds, objects, pilot, and stops requesting as soon
            /// as one part reports not ready.
            /// </summary>
            public static bool RequestAllModels(VehicleSet set)
            {
                bool allSet = true;
                allSet = allSet && HashList.RequestAllModels(set.Vehicles);
                allSet = allSet && HashList.RequestAllModels(set.Peds);
                allSet = allSet && HashList.RequestAllModels(set.Objects);
                if (set.Pilot != 0)
                    allSet = allSet && StreamingController.Request(new Model(set.Pilot));
                return allSet;
            }
        }


        #region SETSCONTROLLER
        /// <summary>
        /// Key to unmanaged set block; the pointer for a key stays the same across re-registration,
        /// so a pointer already given to the game keeps pointing at the current set.
        /// </summary>
        private readonly Dictionary<string, IntPtr> vehicleSets = new Dictionary<string, IntPtr>();

        /// <summary>
        /// Reverse map from ToHash of a key to the key, filled on registration for
        /// GetVehicleSetNameFromHash.
        /// </summary>
        private readonly Dictionary<int, string> joaatToString = new Dictionary<int, string>();

        // Remember the latest non-null vehicle set per setHash key and when it was set. To be returned for a grace period.
        private readonly Dictionary<int, (IntPtr pSet, int hash, long time)> lastGoodSpawn = new Dictionary<int, (IntPtr, int, long)>();

        private readonly Stopwatch timer = new Stopwatch();


        public VehicleSetController(GetVehicleSetKey getKeyCallback)
        {
            getKeyFunc = getKeyCallback;
            timer.Start();
        }

        /// <summary>
        /// Adds or replaces the set under key; every path that completes returns true.
        /// </summary>
        public bool RegisterVehicleSet(string key, Model[] vehicles = null, Model[] peds = null, Model[] objects = null, Model pilot = new Model())
        {
            joaatToString[key.ToHash()] = key;

            var newSet = new VehicleSet(vehicles, peds, objects, pilot);
            if (vehicleSets.ContainsKey(key))
            {
                var pSet = vehicleSets[key];

                // Re-registration reuses the existing block: the old hash arrays are freed and the
                // new struct is written over it. The lock keeps a hooked lookup from reading the
                // block between the free and the overwrite.
                lock (vscLock)
                {
                    var oldSet = Marshal.PtrToStructure<VehicleSet>(pSet);
                    Marshal.FreeHGlobal(oldSet.Vehicles.Hashes);
                    Marshal.FreeHGlobal(oldSet.Peds.Hashes);
                    Marshal.FreeHGlobal(oldSet.Objects.Hashes);
                    Marshal.StructureToPtr(newSet, pSet, true);
                }
            }
            else
            {
                // New keys get a fresh 80-byte block; false because there is no old content to
                // release.
                var pSet = Marshal.AllocHGlobal(Marshal.SizeOf(newSet));
                Marshal.StructureToPtr(newSet, pSet, false);
                lock (vscLock)
                {
                    vehicleSets.Add(key, pSet);
                }
            }
            // Logs only the first model of each list, in hex, or NULL when the list is absent or
            // empty.
            Log.Write(false, Log.Level.DEBUG, "VehicleSetController", "Registered set {0} including vehicle {1}, ped {2}, object {3}",
                key,
                vehicles == null || vehicles.Length == 0 ? "NULL" : vehicles[0].Hash.ToString("X"),
                peds == null || peds.Length == 0 ? "NULL" : peds[0].Hash.ToString("X"),
                objects == null || objects.Length == 0 ? "NULL" : objects[0].Hash.ToString("X")
            );
            return true;
        }

        public string GetVehicleSetNameFromHash(int hash)
        {
            if (joaatToString.TryGetValue(hash, out var result))
                return result;
            return null;
        }
        
        /// <summary>
        /// If the pattern is not found this returns without hooking, and the game keeps its own
        /// lookup.
        /// </summary>
        public static void Hook()
        {
            IntPtr addrOrigGetSetFunc = Memory.FindPattern(Pattern);
            if (addrOrigGetSetFunc == IntPtr.Zero)
                return;

            // Shift address as patterns are sometimes inside functions
            addrOrigGetSetFunc += PatternOffset;
            Log.Write(false, Log.Level.DEBUG, "Hook", addrOrigGetSetFunc.ToString("X"));
            // The delegate is made from the entry address before the detour is installed, and
            // GetVehicleSetOverride calls it as the fallback.
            origGetSetFunc = Marshal.GetDelegateForFunctionPointer<GetVehicleSetFunc>(addrOrigGetSetFunc);
            hook = EasyHook.LocalHook.Create(addrOrigGetSetFunc, new GetVehicleSetFunc(GetVehicleSetOverride), null);
            // With EasyHook, an empty exclusive ACL excludes no thread, so the detour applies on
            // every thread.
            hook.ThreadACL.SetExclusiveACL(new int[] { });
        }

        public static void Unhook()
        {
            // Clearing the singleton first sends later hooked calls to the original routine before
            // the controller frees its blocks.
            var controller = CurrentController;
            CurrentController = null;
            controller?.Dispose();

            hook?.Dispose();
            hook = null;
        }

        /// <summary>
        /// Callback maps setHash to a key, and the key maps to a block; any missing link returns
        /// zero, which the override turns into a call to the game's routine. If the callback maps
        /// setHash to "heli" and "heli" is registered, that block is returned even while its models
        /// are still streaming in.
        /// </summary>
        private IntPtr GetVehicleSet(int setHash)
        {
            if (getKeyFunc == null)
                return IntPtr.Zero;
            var setKey = getKeyFunc(setHash);
            if (setKey == null)
                return IntPtr.Zero;
            Log.Write(false, Log.Level.VERBOSE, "VehicleSetController", "Responding {0} for request {1}", setKey, setHash.ToString("X"));
            if (!vehicleSets.ContainsKey(setKey))
            {
                Log.Write(false, Log.Level.WARN, "VehicleSetController", "Tag {0} not found!", setKey);
                return IntPtr.Zero;
            }
            var set = vehicleSets[setKey];
            if (set != IntPtr.Zero)
            {
                var hSetKey = setKey.ToHash();
                // Reports the key's hash, not the incoming setHash.
                SetLastVehicleSetHash(hSetKey);
                // Copies the block into a managed struct so the model lists are read from native
                // memory.
                var setComplete = VehicleSet.RequestAllModels(Marshal.PtrToStructure<VehicleSet>(set));
                if (!setComplete)
                    Log.Write(false, Log.Level.VERBOSE, "VehicleSetController", "Models not yet loaded: {1} for request {0} at time {2}", setHash.ToString("X"), setKey, timer.ElapsedMilliseconds);

                // If the set is complete (the models are all loaded), retrurn it 
                // but also remember it in case it needs to be returned again within the defined grace period
                if (GracePeriod > 0)
                {
                    if (setComplete)
                        lastGoodSpawn[setHash] = (set, hSetKey, timer.ElapsedMilliseconds);

                    // If it's not complete, look for the last time the set was complete from the same setHash
                    // and return that if it isn't too late
                    else if (lastGoodSpawn.ContainsKey(setHash))
                    {
                        (var lastGoodSet, var lastGoodHSetKey, var lastGoodTime) = lastGoodSpawn[setHash];

                        // The window here is 5000 ms on the controller's Stopwatch; an expired
                        // entry is removed, so the current set is returned.
                        if (timer.ElapsedMilliseconds - lastGoodTime < 5000)
                        {
                            SetLastVehicleSetHash(lastGoodHSetKey);
                            set = lastGoodSet;
                        }
                        else
                            lastGoodSpawn.Remove(setHash);
                    }
                }

                // Reads the pilot from whichever block is returned, so a remembered set also
                // supplies its own pilot.
                SetNextHelicopterPilot(Marshal.PtrToStructure<VehicleSet>(set).Pilot);
            }
            return set;
        }

        private delegate IntPtr GetVehicleSetFunc(int setHash);

        /// <summary>
        /// Detour target. It holds vscLock for the whole managed lookup, so registration and
        /// disposal wait until the lookup finishes; the original routine is called after the lock
        /// is released.
        /// </summary>
        private static IntPtr GetVehicleSetOverride(int setHash)
        {
            IntPtr set = IntPtr.Zero;
            lock(vscLock)
            {
                if (CurrentController != null)
                    set = CurrentController.GetVehicleSet(setHash);
            }
            if (set == IntPtr.Zero && origGetSetFunc != null)
                set = origGetSetFunc(setHash);
            return set;
        }

        #region BLURGH
        /// <summary>
        /// Frees each block's three hash arrays before the block itself, because their pointers are
        /// read from the block. The table is cleared only on explicit Dispose; the finalizer path
        /// frees the memory but leaves the dictionary as it is.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                lock (vscLock)
                {
                    foreach (var set in vehicleSets.Values)
                    {
                        var vSet = Marshal.PtrToStructure<VehicleSet>(set);
                        Marshal.FreeHGlobal(vSet.Vehicles.Hashes);
                        Marshal.FreeHGlobal(vSet.Peds.Hashes);
                        Marshal.FreeHGlobal(vSet.Objects.Hashes);
                        Marshal.DestroyStructure<VehicleSet>(set);
                        Marshal.FreeHGlobal(set);
                    }
                    if (disposing)
                        vehicleSets.Clear();
                }
                disposedValue = true;
            }
        }

        ~VehicleSetController()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    #endregion SETSCONTROLLER

}
