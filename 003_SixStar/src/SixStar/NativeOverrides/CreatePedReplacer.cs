/*
 * Replaces the model hash that registered scripts pass to the ped creation native, and applies the
 * chosen PedSpawnInfo to the ped that comes back. RegisterScript hashes each config model name and
 * builds a weighted list of known spawn infos. PreCallModifications draws one, overwrites the
 * model argument and keeps the pick in justSpawned. PostCallModifications consumes and clears that
 * field, and applies it only when the native returned a nonzero handle for an existing entity.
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
    public class CreatePedReplacer : NativeDictReplacer<int, PedSpawnInfo>
    {
        /// <summary>
        /// Byte position of the model hash in the argument block; the constructor sets it to 8, the
        /// second 8-byte slot.
        /// </summary>
        protected readonly int offset;

        public void RegisterScript(string scriptName, Dictionary<string, WeightedList<string>> replacements)
        {
            Dictionary<int, WeightedList<PedSpawnInfo>> castRep = new Dictionary<int, WeightedList<PedSpawnInfo>>();
            foreach (var kvp in replacements)
            {
                WeightedList<PedSpawnInfo> psiWL = new WeightedList<PedSpawnInfo>();
                List<string> pedSIL = kvp.Value.List;
                List<int> wL = kvp.Value.Weights;
                for (int i = 0; i < pedSIL.Count; i++)
                {
                    // Unknown names are skipped with a warning, and each weight is taken from the
                    // same index as its name.
                    if (PedSpawnInfoDictionary.TryGetValue(pedSIL[i].ToLowerInvariant(), out PedSpawnInfo val))
                        psiWL.Add(val, wL[i]);
                    else
                        Log.Write(false, Log.Level.WARN, Name, "Script " + scriptName + " PedSpawnInfo " + pedSIL[i] + " is not defined!");
                }
                castRep[kvp.Key.ToHash()] = psiWL;
            }
            RegisterScript(scriptName, castRep);
        }

        public CreatePedReplacer(string Name = "CREATE_PED")
            : base((Hash)0xD49F9B0955C367DE, Name)
        {
            offset = 8;
        }

        protected override void PreCallModifications(int ScriptHash, IntPtr argset)
        {
            IntPtr Args = GetArgs(argset);

            if (Scripts.ContainsKey(ScriptHash))
            {
                Dictionary<int, WeightedList<PedSpawnInfo>> ScriptReplacements = Scripts[ScriptHash];

                int From = Marshal.ReadInt32(Args, offset);
                Log.Write(false, Log.Level.DEBUG, Name, String.Format("From: {0:X}", From));
                // Lookup is by the exact model hash only; a model with no entry passes through
                // unchanged, and justSpawned stays null.
                if (ScriptReplacements.ContainsKey(From))
                {
                    justSpawned = ScriptReplacements[From].GetRandomElement();
                    Log.Write(false, Log.Level.DEBUG, Name, "To: " + justSpawned?.Tag);
                    StreamingController.SafeRequest(justSpawned.Value.Model);
                    // The replacement is requested from StreamingController before its hash is
                    // written over the original, so the native is then called with the new model.
                    Marshal.WriteInt32(Args, offset, justSpawned.Value.Model.Hash);
                }
            }
        }

        PedSpawnInfo? justSpawned = null;
        protected override void PostCallModifications(int ScriptHash, IntPtr argset)
        {
            if (!justSpawned.HasValue)
                return;
            PedSpawnInfo psiVal = justSpawned.Value;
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
