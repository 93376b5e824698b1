/*
 * Declares the three-member Dir enum in the CysaLix.Core namespace.
 */
using TaleWorlds.Library;
using TaleWorlds.TwoDimension;
using TaleWorlds.GauntletUI.BaseTypes;
using CysaLix.Core;
using HarmonyLib;
namespace CysaLix.Core {
    public enum Dir { R, L, N }
}
