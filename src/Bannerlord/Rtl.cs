/*
 * The transpiler half of Rtl: hooks OnLine into the methods that place a text's lines, so each line
 * is put in visual order before its tokens are placed.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CysaLix.Bannerlord
{
    internal static partial class Rtl
    {
        /// <summary>
        /// After every call to TextOutput.GetLine, the returned line goes through OnLine and is cast
        /// back to the line type. Every other instruction is passed on unchanged.
        /// </summary>
        internal static IEnumerable<CodeInstruction> InsertHook(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getLine = GetLineM;
            MethodInfo onLine = AccessTools.Method(typeof(Rtl), nameof(OnLine));
            foreach (CodeInstruction ci in instructions)
            {
                yield return ci;
                if (!ci.Calls(getLine)) continue;
                yield return new CodeInstruction(OpCodes.Call, onLine);
                yield return new CodeInstruction(OpCodes.Castclass, LineType);
            }
        }
    }
}
