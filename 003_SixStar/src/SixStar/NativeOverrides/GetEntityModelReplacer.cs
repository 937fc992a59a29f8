/*
 * Makes the model-query native return a different model hash for scripts that have a registered
 * mapping. HookScript selects only registered scripts. PostCallModifications rewrites the native's
 * return value after it runs and leaves unmapped models as they were.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static SixStar.NativeOverrides.NativeOverrideControl;
using GTA.Native;
using GTA;
using SixStar;
using SixStar.Enums;
using SixStar.Objects;

namespace SixStar.NativeOverrides
{
    public class GetEntityModelReplacer : NativeReplacer
    {
        protected Dictionary<int, Dictionary<int, int>> Scripts = new Dictionary<int, Dictionary<int, int>>();

        public GetEntityModelReplacer(string Name = "GET_ENTITY_MODEL")
            : base((Hash)0x9F47B058362C84B5, Name)
        {
        }

        protected override bool HookScript(int scrHash)
        {
            return Scripts.ContainsKey(scrHash);
        }

        public void RegisterScript(string ScriptName, Dictionary<int, int> replacements)
        {
            // Each call replaces the script's whole mapping rather than merging into it.
            Scripts[ScriptName.ToHash()] = replacements;
        }

        public void RegisterScript(string ScriptName, Dictionary<string, string> replacements)
        {
            Dictionary<int, int> castRep = new Dictionary<int, int>();
            foreach (var kvp in replacements)
            {
                // Both sides are hashed, so {"a": "b"} makes a returned hash of a read as the hash
                // of b.
                castRep[kvp.Key.ToHash()] = kvp.Value.ToHash();
            }
            RegisterScript(ScriptName, castRep);
        }

        protected override void PostCallModifications(int ScriptHash, IntPtr argset)
        {
            if (Scripts.ContainsKey(ScriptHash))
            {
                Dictionary<int, int> ScriptReplacements = Scripts[ScriptHash];

                // The return value is read and written through GetRet as a 32-bit int.
                int Model = Marshal.ReadInt32(GetRet(argset));

                if (ScriptReplacements.TryGetValue(Model, out int NewModel))
                    Marshal.WriteInt32(GetRet(argset), NewModel);
            }
        }
    }
}
