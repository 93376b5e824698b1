/*
 * Three Harmony patches adapt Gauntlet UI text for Arabic. Non-editable rich text containing
 * Arabic has word breaking turned off only while its output is calculated, with the prior flag
 * carried through __state and restored afterward. Search placeholders are shaped before being
 * stored, and tooltip rows are adjusted after each update.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.Localization;
using TaleWorlds.TwoDimension;
using TaleWorlds.GauntletUI;
using TaleWorlds.GauntletUI.BaseTypes;
using TaleWorlds.GauntletUI.Layout;
using TaleWorlds.MountAndBlade.GauntletUI.Widgets.Information;
using CysaLix.Core;

namespace CysaLix.Bannerlord {

    [HarmonyPatch(typeof(RichText), "CalculateTextOutput")]
    internal static class RichTextNoBreakPatch {
        private static readonly FieldInfo BreakF = AccessTools.Field(typeof(RichText), "_canBreakWords");
        private static readonly FieldInfo TextF = AccessTools.Field(typeof(RichText), "_text");

        /// <summary>
        /// A null __state tells the postfix that nothing was changed, so it restores the flag only
        /// after the prefix saved one.
        /// </summary>
        private static void Prefix(RichText __instance, out object __state) {
            __state = null;
            if (__instance is EditableText) return;
            if (!ArabicShaper.HasArabic(TextF.GetValue(__instance) as string)) return;
            // Saves the current flag so the postfix can put it back.
            __state = BreakF.GetValue(__instance);
            BreakF.SetValue(__instance, false);
        }
        private static void Postfix(RichText __instance, object __state) {
            if (__state != null) BreakF.SetValue(__instance, __state);
        }
    }

    [HarmonyPatch(typeof(EditableTextWidget), "set_DefaultSearchText")]
    internal static class SearchPlaceholderPatch {
        /// <summary>
        /// Runs before the setter, so the widget stores the shaped string.
        /// </summary>
        private static void Prefix(ref string value) { if (value != null) value = ArabicShaper.Shape(value); }
    }

    [HarmonyPatch(typeof(TooltipPropertyWidget), "OnUpdate")]
    internal static class TooltipRtlPatch {
        private static void Postfix(TooltipPropertyWidget __instance) {
            try {
                // Exact string match, so only the name Arabic triggers changes.
                if (MBTextManager.ActiveTextLanguage != "Arabic") return;
                ListPanel valueBackground = __instance.ValueBackgroundSpriteWidget;
                if (valueBackground != null && valueBackground.StackLayout.LayoutMethod != LayoutMethod.HorizontalRightToLeft)
                    valueBackground.StackLayout.LayoutMethod = LayoutMethod.HorizontalRightToLeft;
                Widget definitionContainer = __instance.DefinitionLabelContainer;
                // Raises the margin to at least 14 but never lowers it: 10 becomes 14, 20 stays.
                if (definitionContainer != null && definitionContainer.MarginLeft < 14f)
                    definitionContainer.MarginLeft = 14f;
                RichTextWidget valueLabel = __instance.ValueLabel;
                if (valueLabel != null && valueLabel.HorizontalAlignment == HorizontalAlignment.Left)
                    valueLabel.HorizontalAlignment = HorizontalAlignment.Center;
            } catch (Exception ex) {
                // Errors are logged and not rethrown.
                Log.Write("tooltip rtl error: " + ex.Message);
            }
        }
    }
}
