/*
 * Swaps the ped model that a registered script passes to the in-vehicle ped creation native, then
 * applies the chosen spawn settings to the ped it creates. RegisterScript turns config names into
 * hashed keys and weighted lists of PedSpawnInfo. PreCallModifications picks a replacement,
 * rewrites the model argument and stores the pick in justSpawned. PostCallModifications reads and
 * clears that field and applies the pick to the returned ped. The two hooks must run as a pair
 * around each native call, because they share that single field.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;
using System.Runtime.InteropServices;
using static SixStar.NativeOverrides.NativeOverrideControl;
using SixStar.Objects;
using static SixStar.Objects.Storage;

namespace SixStar.NativeOverrides
{
    public class CreatePedInVehicleReplacer : NativeDictReplacer<(int pedType, int vehType), PedSpawnInfo>
    {
        public void RegisterScript(string scriptName, Dictionary<(string pedType, string vehType), WeightedList<string>> replacements)
        {
            Dictionary<(int pedType, int vehType), WeightedList<PedSpawnInfo>> castRep = new Dictionary<(int pedType, int vehType), WeightedList<PedSpawnInfo>>();
            foreach (var kvp in replacements)
            {
                WeightedList<PedSpawnInfo> psiWL = new WeightedList<PedSpawnInfo>();
                List<string> pedSIL = kvp.Value.List;
                List<int> wL = kvp.Value.Weights;
                for (int i = 0; i < pedSIL.Count; i++)
                {
                    // Each name is looked up lower-cased, and its weight is read from Weights at
                    // the same index. Names with no PedSpawnInfo are skipped with a warning, so a
                    // list can end up shorter than configured, or empty.
                    if (PedSpawnInfoDictionary.TryGetValue(pedSIL[i].ToLowerInvariant(), out PedSpawnInfo val))
                        psiWL.Add(val, wL[i]);
                    else
                        Log.Write(false, Log.Level.WARN, Name, "Script " + scriptName + " PedSpawnInfo " + pedSIL[i] + " is not defined!");
                }

                // An empty vehType string stays 0, and PreCallModifications uses 0 as the
                // any-vehicle fallback key; e.g. ("a", "") is stored as (hash of a, 0).
                int vType = 0;
                if (kvp.Key.vehType != "")
                    vType = kvp.Key.vehType.ToHash();

                castRep[(kvp.Key.pedType.ToHash(), vType)] = psiWL;
            }
            RegisterScript(scriptName, castRep);
        }

        public CreatePedInVehicleReplacer(string Name = "CREATE_PED_INSIDE_VEHICLE")
            : base((Hash)0x7DD959874C1FD534, Name)
        {
        }

        protected override void PreCallModifications(int ScriptHash, IntPtr argset)
        {
            IntPtr Args = GetArgs(argset);

            if (Scripts.ContainsKey(ScriptHash))
            {
                Dictionary<(int pedType, int vehType), WeightedList<PedSpawnInfo>> ScriptReplacements = Scripts[ScriptHash];

                // Arguments are read at 8-byte steps: the model hash is the int at byte 16, and
                // the vehicle handle is at byte 0, whose model is then read directly from memory.
                int From = Marshal.ReadInt32(Args, 16);
                int vehicleModel = Memory.DirectlyGetEntityModel(Entity.FromHandle(Marshal.ReadInt32(Args)));
                Log.Write(false, Log.Level.DEBUG, Name, String.Format("From: {0:X} in {1:X}", From, vehicleModel));
                if (ScriptReplacements.ContainsKey((From, vehicleModel)))
                {
                    justSpawned = ScriptReplacements[(From, vehicleModel)].GetRandomElement();
                    Log.Write(false, Log.Level.DEBUG, Name, "To: " + justSpawned?.Tag);
                    StreamingController.SafeRequest(justSpawned.Value.Model);
                    Marshal.WriteInt32(Args, 16, justSpawned.Value.Model.Hash);
                }
                else if (ScriptReplacements.ContainsKey((From, 0)))
                {
                    justSpawned = ScriptReplacements[(From, 0)].GetRandomElement();
                    Log.Write(false, Log.Level.DEBUG, Name, "To: " + justSpawned?.Tag);
                    StreamingController.SafeRequest(justSpawned.Value.Model);
                    Marshal.WriteInt32(Args, 16, justSpawned.Value.Model.Hash);
                }
            }
        }

        PedSpawnInfo? justSpawned = null;
        protected override void PostCallModifications(int ScriptHash, IntPtr argset)
        {
            if (!justSpawned.HasValue)
                return;
            PedSpawnInfo psiVal = justSpawned.Value;
            // Cleared before the checks below, so a zero or missing return never lets this pick
            // carry over into a later call.
            justSpawned = null;
            if (GetRet(argset) != IntPtr.Zero && Marshal.ReadInt32(GetRet(argset)) != 0)
            {
                Ped justSpawn = Entity.FromHandle(Marshal.ReadInt32(GetRet(argset))) as Ped;

                // returns whether or not entity exists.
                if ((NativeOverrideControl.NativeReplacer.DirectInvokeNative((Hash)0x7239B21A38F536BA, justSpawn) & 1) == 0)
                    return;

                NativeOverrideControl.NativeReplacer.ApplyPedSpawnInfo(justSpawn, psiVal);
            }
        }
    }
}
