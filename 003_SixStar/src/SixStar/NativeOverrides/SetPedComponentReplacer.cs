/*
 * Rewrites the drawable, texture and palette arguments of the ped component variation native for
 * registered scripts. The lookup key is the ped's actual model plus the component, drawable and
 * texture the script asked for. RegisterScript parses text config into these integer keys and
 * value triples. PreCallModifications looks up the current call and replays the native for every
 * listed replacement. Config weights play no part: every parsed value gets weight 1, and all of
 * them are applied in list order.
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
    public class SetPedComponentReplacer : NativeDictReplacer<(int pedHash, int component, int drawableVar, int textureVar), (int newDrawable, int newTexture, int newPalette)>
    {
        public SetPedComponentReplacer(string Name = "SET_PED_COMPONENT_VARIATION")
            : base((Hash)0x262B14F48D29DE80, Name)
        {
        }

        protected override void PreCallModifications(int ScriptHash, IntPtr argset)
        {
            if (Scripts.TryGetValue(ScriptHash, out Dictionary<(int pedHash, int component, int drawableVar, int textureVar), WeightedList<(int newDrawable, int newTexture, int newPalette)>> ScriptReplacements))
            {
                // The ped handle in the first slot is resolved to its model in memory; component,
                // drawable and texture are the ints at bytes 8, 16 and 24.
                int hashInQuestion = Memory.DirectlyGetEntityModel(Entity.FromHandle(Marshal.ReadInt32(GetArgs(argset))));
                int ComponentInQuestion = Marshal.ReadInt32(GetArgs(argset), 8);
                int drawableVarInQuestion = Marshal.ReadInt32(GetArgs(argset), 16);
                int textureVarInQuestion = Marshal.ReadInt32(GetArgs(argset), 24);

                if (ScriptReplacements.TryGetValue((hashInQuestion, ComponentInQuestion, drawableVarInQuestion, textureVarInQuestion), out WeightedList<(int newDrawable, int newTexture, int newPalette)> firstSwapList))
                {
                    // The original native is called once per entry with that entry's values. The
                    // last entry therefore wins, and the argument block still holds its values
                    // when this method returns.
                    foreach(var singleToSwap in firstSwapList.List)
                    {
                        int drawableToSwap = singleToSwap.newDrawable;
                        int textureToSwap = singleToSwap.newTexture;
                        int paletteToSwap = singleToSwap.newPalette;

                        Marshal.WriteInt32(GetArgs(argset), 16, drawableToSwap);
                        Marshal.WriteInt32(GetArgs(argset), 24, textureToSwap);
                        Marshal.WriteInt32(GetArgs(argset), 32, paletteToSwap);
                        origFunc(argset);
                    }
                }
            }
        }

        public void RegisterScript(string ScriptName, Dictionary<(string pedChunk, string component), WeightedList<string>> replacements)
        {
            Dictionary<(int pedHash, int component, int drawableVar, int textureVar), WeightedList<(int newDrawable, int newTexture, int newPalette)>> nRep = new Dictionary<(int pedHash, int component, int drawableVar, int textureVar), WeightedList<(int newDrawable, int newTexture, int newPalette)>>();
            foreach (var outerL in replacements)
            {
                WeightedList<(int newDrawable, int newTexture, int newPalette)> newWL = new WeightedList<(int newDrawable, int newTexture, int newPalette)>();
                List<string> newSS = outerL.Value.List;
                (int pedHash, int component, int drawableVar, int textureVar) ok = (0, 0, 0, 0);
                // The key's component string is the ped name and becomes pedHash, while pedChunk
                // must be three integers "component,drawable,texture"; e.g. ("3,0,1", "x") becomes
                // (hash of x, 3, 0, 1).
                ok.pedHash = outerL.Key.component.ToHash();
                var split = outerL.Key.pedChunk.Split(',');
                if (split.Length != 3)
                {
                    Log.Write(false, Log.Level.WARN, Name, "Entry \"" + outerL.Key.pedChunk + "\" for ped " + outerL.Key.component + " in script " + ScriptName + " is malformed");
                    continue;
                }
                // A key with the wrong count or non-integer parts is skipped whole with a warning,
                // and none of its values are registered.
                if(!Int32.TryParse(split[0], out ok.component) || !Int32.TryParse(split[1], out ok.drawableVar) || !Int32.TryParse(split[2], out ok.textureVar))
                {
                    Log.Write(false, Log.Level.WARN, Name, "Entry \"" + outerL.Key.pedChunk + "\" for ped " + outerL.Key.component + " in script " + ScriptName + " is malformed");
                    continue;
                }
                foreach(string t in newSS)
                {
                    // Each value is "drawable,texture,palette", e.g. "5,2,0" gives (5, 2, 0). A
                    // malformed value is skipped on its own, so a key can be stored with an empty
                    // list.
                    split = t.Split(',');
                    (int newDrawable, int newTexture, int newPalette) popN = (0, 0, 0);
                    if(split.Length !=3)
                    {
                        Log.Write(false, Log.Level.WARN, Name, "Entry \"" + t + "\" for ped " + outerL.Key.component + " in script " + ScriptName + " is malformed");
                        continue;
                    }
                    if(!Int32.TryParse(split[0], out popN.newDrawable) || !Int32.TryParse(split[1], out popN.newTexture) || !Int32.TryParse(split[2], out popN.newPalette))
                    {
                        Log.Write(false, Log.Level.WARN, Name, "Entry \"" + t + "\" for ped " + outerL.Key.component + " in script " + ScriptName + " is malformed");
                        continue;
                    }
                    // Weight is fixed at 1 because PreCallModifications applies every entry rather
                    // than drawing one.
                    newWL.Add(popN, 1);
                }
                nRep[ok] = newWL;
            }
            RegisterScript(ScriptName, nRep);
        }
    }
}
