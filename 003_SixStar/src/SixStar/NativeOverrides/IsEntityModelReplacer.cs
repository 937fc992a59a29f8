/*
 * Makes a model-check native succeed for entities whose real model is an allowed substitute for
 * the model a registered script asks about. SelectType maps entity type 1 or 2 to the native to
 * hook, and RegisterScript hashes model names into lists. PreCallModifications rewrites the
 * queried model argument before the native runs. PostCallModifications only logs the result, and
 * only when the pre-call step rewrote something.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using System.Runtime.InteropServices;
using static SixStar.NativeOverrides.NativeOverrideControl;
using SixStar.Enums;
using GTA.Native;
using SixStar.Objects;

namespace SixStar.NativeOverrides
{
    public class IsEntityModelReplacer : NativeDictReplacer<int, int>
    {
        protected static Hash SelectType(int EntityType)
        {
            switch (EntityType)
            {
                // Only types 1 and 2 are accepted; any other value throws
                // ArgumentOutOfRangeException during construction. The chosen hash's ToString()
                // also becomes Name.
                case 1:
                    return (Hash)0xC9D55B1A358A5BF7;

                case 2:
                    return (Hash)0x423E8DE37D934D89;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public IsEntityModelReplacer(int EntityType)
            : this(SelectType(EntityType), SelectType(EntityType).ToString())
        {
        }

        public IsEntityModelReplacer(Hash method, string Name)
            : base(method, Name)
        {
        }

        public void RegisterScript(string ScriptName, Dictionary<string, WeightedList<string>> replacements)
        {
            Dictionary<int, WeightedList<int>> castRep = new Dictionary<int, WeightedList<int>>();
            foreach (var kvp in replacements)
            {
                WeightedList<int> sPedL = new WeightedList<int>();
                List<string> sPedN = kvp.Value.List;
                List<int> sPedW = kvp.Value.Weights;
                for (int i = 0; i < sPedN.Count; i++)
                {
                    sPedL.Add(sPedN[i].ToHash(), sPedW[i]);
                }
                castRep[kvp.Key.ToHash()] = sPedL;
            }
            RegisterScript(ScriptName ,castRep);
        }

        /// <summary>
        /// Set by PreCallModifications when it rewrites an argument, and cleared by
        /// PostCallModifications after logging the returned byte.
        /// </summary>
        bool logOut = false;

        protected override void PreCallModifications(int ScriptHash, IntPtr argset)
        {
            if (Scripts.TryGetValue(ScriptHash, out Dictionary<int, WeightedList<int>> ScriptReplacements))
            {
                int ModelTest = Marshal.ReadInt32(GetArgs(argset), 8);

                if (ScriptReplacements.TryGetValue(ModelTest, out WeightedList<int> SwapList))
                {
                    Log.Write(false, Log.Level.VERBOSE, Name, String.Format("Testing for {0:X}", ModelTest));
                    int TruthModel = Memory.DirectlyGetEntityModel(Entity.FromHandle(Marshal.ReadInt32(GetArgs(argset))));
                    Log.Write(false, Log.Level.VERBOSE, Name, String.Format("Entity is {0:X}", TruthModel));

                    // Weights are ignored here; only membership counts. E.g. with "a" -> ["b"], a
                    // query for hash of a on an entity whose model is hash of b gets its argument
                    // rewritten to hash of b, so the entity matches its own model.
                    if (SwapList.List.Contains(TruthModel))
                    {
                        Marshal.WriteInt32(GetArgs(argset), 8, TruthModel);
                        Log.Write(false, Log.Level.VERBOSE, Name, "Overwriting");
                        logOut = true;
                    }
                }
            }
        }

        protected override void PostCallModifications(int ScriptHash, IntPtr argset)
        {
            if (logOut)
            {
                logOut = false;
                Log.Write(false, Log.Level.VERBOSE, Name, "Result: " + Marshal.ReadByte(GetRet(argset)));
            }
        }
    }
}
