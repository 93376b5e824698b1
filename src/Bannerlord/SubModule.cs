/*
 * Connects the shaper to the game's text pipeline through Harmony. Module load resolves the module
 * folder, reads CysaLix.ini into Cfg, opens the log and applies every patch in the assembly, and
 * the patches then read Cfg and ModulePath as shared state. Text values are shaped when they are
 * set. Each line's token list is reordered through Rtl.OnLine while meshes are built, and
 * left-aligned Arabic text is right-aligned only for that rebuild. Word breaking is off while
 * Arabic text updates its mesh, and sheets for the font category are read from the module's PNG
 * files instead of by the game's loader.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CysaLix.Core;
using HarmonyLib;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.TwoDimension;
using Color = TaleWorlds.Library.Color;
using Rectangle = System.Drawing.Rectangle;

namespace CysaLix.Bannerlord
{
    public class SubModule : MBSubModuleBase
    {
        public const string ModuleId = "CysaLix";
        /// <summary>
        /// This is the sprite category EnsureFontsLoaded looks up; LoadTexturePatch matches the
        /// same text inside texture names.
        /// </summary>
        internal const string FontCategory = "arpc_fonts";
        /// <summary>
        /// _shown limits the credit messages to the first initial-screen setup of a session.
        /// _categoryLoaded stops repeat loads once a load has succeeded.
        /// </summary>
        private static bool _shown;
        private static bool _categoryLoaded;
        /// <summary>
        /// Both are set once in OnSubModuleLoad. Patches build file paths from ModulePath and treat
        /// a null Cfg as default settings.
        /// </summary>
        internal static string ModulePath;
        internal static Config Cfg;

        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
            try
            {
                // assembly is at <module>/bin/Win64_Shipping_Client/*.dll
                ModulePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(SubModule).Assembly.Location), "..", ".."));
                // Config and log are set up before patching so the patches see the user's settings
                // from their first call. Log.Write calls made before Log.Init write nothing.
                Cfg = Config.Load(Path.Combine(ModulePath, "CysaLix.ini"));
                Log.Init(Path.Combine(ModulePath, "CysaLix.log"));
                Log.Write("CysaLix loading, module path " + ModulePath);
                // Applies every [HarmonyPatch] class in this assembly. If this throws, the font
                // load below is skipped and the error is logged.
                new Harmony("com.cysalix.bannerlord").PatchAll(typeof(SubModule).Assembly);
                Log.Write("patches applied");
                // The sprite data may not know the category this early, in which case the call
                // only logs and OnBeforeInitialModuleScreenSetAsRoot retries.
                EnsureFontsLoaded();
            }
            catch (Exception e)
            {
                Log.Write("load error: " + e);
            }
        }

        protected override void OnBeforeInitialModuleScreenSetAsRoot()
        {
            base.OnBeforeInitialModuleScreenSetAsRoot();
            // Retries the font load; this does nothing once the category has loaded.
            EnsureFontsLoaded();
            if (_shown) return;
            _shown = true;
            try
            {
                // The credit messages appear only when the active text language is Arabic.
                if (MBTextManager.ActiveTextLanguage == "Arabic")
                {
                    InformationManager.DisplayMessage(new InformationMessage("تعريب «استوديو النخيل» — بالفصحى ومُراجَع داخل اللعبة", Color.FromUint(0xff7cd67c)));
                    InformationManager.DisplayMessage(new InformationMessage("شكر خاص لفريق «الواحة» على الترجمة الأساسية", Color.FromUint(0xfff0b060)));
                }
            }
            catch (Exception e)
            {
                Log.Write("message error: " + e);
            }
        }

        // Loads the font sprite category once the sprite data knows it.
        internal static void EnsureFontsLoaded()
        {
            // A failed lookup or an exception leaves _categoryLoaded false, so the next call tries
            // again.
            if (_categoryLoaded) return;
            try
            {
                SpriteCategory cat;
                SpriteData sd = UIResourceManager.SpriteData;
                if (sd != null && sd.SpriteCategories.TryGetValue(FontCategory, out cat))
                {
                    cat.Load(UIResourceManager.ResourceContext, UIResourceManager.ResourceDepot);
                    _categoryLoaded = true;
                    Log.Write("font sprite category loaded, sheets: " + cat.SpriteSheets.Count);
                }
                else
                {
                    Log.Write("font sprite category not found yet");
                }
            }
            catch (Exception e)
            {
                Log.Write("font load error: " + e);
            }
        }
    }

    // Minimal INI reader (key=value per line, # comments).
    internal class Config
    {
        /// <summary>
        /// These defaults apply when the file or a key is missing. Gamma 1 leaves font pixels
        /// unchanged, and alignment and reordering are both on.
        /// </summary>
        public float Gamma = 1f;
        public bool AlignRight = true;
        public bool Reorder = true;

        /// <summary>
        /// Lines are trimmed, and those starting with '#' or lacking '=' are skipped. Keys split at
        /// the first '=', are case-insensitive, and a later line for the same key wins. Booleans
        /// are true only for '1' or 'true' in any case, so 'yes' turns an option off. On a read
        /// error the values parsed so far are returned.
        /// </summary>
        public static Config Load(string path)
        {
            Config c = new Config();
            try
            {
                if (!File.Exists(path)) return c;
                foreach (string line in File.ReadAllLines(path))
                {
                    string l = line.Trim();
                    if (l.StartsWith("#") || !l.Contains("=")) continue;
                    string k = l.Substring(0, l.IndexOf('=')).Trim().ToLowerInvariant();
                    string v = l.Substring(l.IndexOf('=') + 1).Trim();
                    // A gamma that doesn't parse keeps the value before it.
                    if (k == "gamma") { if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float g)) c.Gamma = g; }
                    else if (k == "alignright") c.AlignRight = v == "1" || v.ToLowerInvariant() == "true";
                    else if (k == "reorder") c.Reorder = v == "1" || v.ToLowerInvariant() == "true";
                }
            }
            catch { }
            return c;
        }
    }

    internal static class Log
    {
        private static string _path;
        /// <summary>
        /// Init truncates the file and writes the start time as its first line. Write appends one
        /// line, does nothing before Init, and both swallow I/O errors.
        /// </summary>
        public static void Init(string p) { _path = p; try { File.WriteAllText(p, DateTime.Now + "\n"); } catch { } }
        public static void Write(string s) { try { if (_path != null) File.AppendAllText(_path, s + "\n"); } catch { } }
    }

    // Loads the font sprite sheets straight from the module's PNG files,
    // optionally applying a gamma curve to every byte.
    #region LoadTexturePatch

    [HarmonyPatch]
    internal static class LoadTexturePatch
    {
        static MethodBase TargetMethod()
        {
            // The target is an explicit interface implementation, so it is found by its
            // interface-qualified name.
            return AccessTools.Method(typeof(TwoDimensionEngineResourceContext), "TaleWorlds.TwoDimension.ITwoDimensionResourceContext.LoadTexture");
        }

        private static bool Prefix(string name, ref Texture __result)
        {
            // Returning true lets the game's own loader run. Only names containing the font
            // category, matched without case, are taken over.
            if (name == null || name.IndexOf(SubModule.FontCategory, StringComparison.OrdinalIgnoreCase) < 0) return true;
            try
            {
                string[] seg = name.Split('\\');
                // The last backslash segment names the file: a name ending in \sheet_1 loads
                // GUI/SpriteSheets/sheet_1.png under the module folder.
                string file = Path.Combine(SubModule.ModulePath, "GUI", "SpriteSheets", seg[seg.Length - 1] + ".png");
                byte[] bytes;
                int W, H;
                using (Bitmap bmp = new Bitmap(file))
                {
                    W = bmp.Width; H = bmp.Height;
                    // Locking as 32-bit ARGB converts any source format to 4 bytes per pixel, so
                    // rows carry no padding and W*H*4 bytes copy in one block. The copy is taken
                    // before UnlockBits, and the Bitmap is disposed afterwards.
                    BitmapData bd = bmp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    bytes = new byte[W * H * 4];
                    Marshal.Copy(bd.Scan0, bytes, 0, bytes.Length);
                    bmp.UnlockBits(bd);
                }
                float gamma = SubModule.Cfg != null ? SubModule.Cfg.Gamma : 1f;
                // A gamma within 0.001 of 1 counts as 1 and skips the pass.
                if (Math.Abs(gamma - 1f) > 0.001f)
                {
                    byte[] lut = new byte[256];
                    // The 256-entry table computes each mapping once. With gamma 2, byte 128
                    // becomes round(255 * (128/255)^2) = round(64.25) = 64, while 0 and 255 stay
                    // fixed. Alpha bytes are mapped as well.
                    for (int i = 0; i < 256; i++) lut[i] = (byte)Math.Round(255.0 * Math.Pow(i / 255.0, gamma));
                    for (int i = 0; i < bytes.Length; i++) bytes[i] = lut[bytes[i]];
                }
                TaleWorlds.Engine.Texture eng = TaleWorlds.Engine.Texture.CreateFromByteArray(bytes, W, H);
                eng.SetTextureAsAlwaysValid();
                // The engine texture is wrapped into the TwoDimension Texture type that __result
                // requires. Returning false skips the original loader.
                __result = new Texture(new EngineTexture(eng));
                Log.Write("loaded sheet " + file + " " + W + "x" + H);
                return false;
            }
            catch (Exception e)
            {
                Log.Write("sheet load error " + name + ": " + e);
                // On any error the original loader runs instead, so a missing or unreadable PNG
                // falls back to the game's behaviour.
                return true;
            }
        }
    }
    #endregion

    // Shape Arabic text to positional forms when it is set.
    #region Binding shaping

    [HarmonyPatch(typeof(Text), "set_Value")]
    internal static class TextValuePatch
    {
        private static void Prefix(ref string value)
        {
            // Plain Text is shaped without tag detection, so every '<' is treated as text.
            if (value != null) value = ArabicShaper.Shape(value);
        }
    }
    #endregion

    #region RichText avoidance

    [HarmonyPatch(typeof(RichText), "set_Value")]
    internal static class RichTextValuePatch
    {
        private static void Prefix(RichText __instance, ref string value)
        {
            // Editable text keeps the letters as typed. Other rich text is shaped with its markup
            // tags copied unchanged.
            if (value == null || __instance is EditableText) return;
            value = ArabicShaper.Shape(value, true);
        }
    }
    #endregion

    #region Reorder and mirror

    internal static partial class Rtl
    {
        /// <summary>
        /// Set by RichTextPositionPatch around the positioning of editable text. Because it is per
        /// thread, a value set on one thread does not affect OnLine on another.
        /// </summary>
        [ThreadStatic]
        internal static bool Skip;
        internal static MethodInfo GetLineM { get { return AccessTools.Method(TextOutputT, "GetLine"); } }
        internal static Type LineType { get { return TextLineOutputT; } }
        private static readonly Type TextLineOutputT = AccessTools.TypeByName("TaleWorlds.TwoDimension.TextLineOutput");
        private static readonly Type TextOutputT = AccessTools.TypeByName("TaleWorlds.TwoDimension.TextOutput");
        private static readonly Type TextTokenOutputT = AccessTools.TypeByName("TaleWorlds.TwoDimension.TextTokenOutput");
        private static readonly FieldInfo TokensF = AccessTools.Field(TextLineOutputT, "_tokens");
        private static readonly PropertyInfo TokenP = AccessTools.Property(TextTokenOutputT, "Token");
        /// <summary>
        /// Remembers, by reference, the line objects already handled. A second call on the same
        /// line would permute its already visual tokens again. Weak keys let collected lines drop
        /// out of the table.
        /// </summary>
        private static readonly ConditionalWeakTable<object, object> Done = new ConditionalWeakTable<object, object>();
        private static readonly object Mark = new object();

        public static object OnLine(object line)
        {
            try
            {
                // Returns the line unchanged when Skip is set or reordering is off; a null Cfg
                // counts as on.
                if (line == null || Skip || !(SubModule.Cfg == null || SubModule.Cfg.Reorder)) return line;
                if (Done.TryGetValue(line, out _)) return line;
                // The line is marked before any other check, so lines rejected below are never
                // examined again.
                Done.Add(line, Mark);
                IList tokens = TokensF.GetValue(line) as IList;
                if (tokens == null || tokens.Count < 2) return line;
                List<char> chars = new List<char>(tokens.Count);
                bool any = false;
                foreach (object o in tokens)
                {
                    TextToken tok = TokenP.GetValue(o) as TextToken;
                    char ch;
                    // Character tokens give their own char, and empty-character and
                    // non-breaking-space tokens become ' '. Any other token becomes '\0', which
                    // VisualOrder treats as neutral.
                    if (tok != null && tok.Type == TextToken.TokenType.Character) ch = tok.Token;
                    else ch = tok != null && (tok.Type == TextToken.TokenType.EmptyCharacter || tok.Type == TextToken.TokenType.NonBreakingSpace) ? ' ' : '\0';
                    if (ArabicShaper.IsArabicAny(ch)) any = true;
                    chars.Add(ch);
                }
                if (!any) return line;
                int total = tokens.Count, trail = 0;
                // Trailing newline tokens are counted off the end and stay in place, so only the
                // first pre tokens are reordered. For example, 5 tokens ending in one newline give
                // pre = 4.
                while (trail < total) { TextToken tok = TokenP.GetValue(tokens[total - 1 - trail]) as TextToken; if (tok == null || tok.Type != TextToken.TokenType.NewLine) break; trail++; }
                int pre = total - trail;
                int[] ord = ArabicShaper.VisualOrder(chars.GetRange(0, pre));
                object[] snap = new object[total];
                // The list is overwritten in place, so tokens[i] must take the token that was at
                // logical index ord[i] from the snapshot, not from the live list.
                tokens.CopyTo(snap, 0);
                for (int i = 0; i < pre; i++) tokens[i] = snap[ord[i]];
            }
            catch (Exception e) { Log.Write("reorder error: " + e.Message); }
            return line;
        }
    }
    #endregion

    // Hooks line reordering into the mesh rebuild and right-aligns
    // left-aligned Arabic text while it runs.
    [HarmonyPatch(typeof(Text), "RecalculateTextMesh")]
    internal static class TextMeshPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { return Rtl.InsertHook(instructions); }
        private static readonly FieldInfo AlignF = AccessTools.Field(typeof(Text), "_horizontalAlignment");
        private static readonly FieldInfo TextF = AccessTools.Field(typeof(Text), "_text");

        /// <summary>
        /// __state carries the original alignment to Postfix and stays null unless it was switched,
        /// so Postfix restores only what it changed. Only Left alignment on text containing Arabic
        /// is switched; centred or right-aligned text is left alone.
        /// </summary>
        private static void Prefix(Text __instance, out object __state)
        {
            __state = null;
            if (!(SubModule.Cfg == null || SubModule.Cfg.AlignRight)) return;
            TextHorizontalAlignment a = (TextHorizontalAlignment)AlignF.GetValue(__instance);
            if (a != TextHorizontalAlignment.Left || !ArabicShaper.HasArabic(TextF.GetValue(__instance) as string)) return;
            __state = a;
            AlignF.SetValue(__instance, TextHorizontalAlignment.Right);
        }

        private static void Postfix(Text __instance, object __state)
        {
            if (__state == null) return;
            AlignF.SetValue(__instance, __state);
        }
    }

    // The same for rich text; editable text is left in logical order unless
    // it already holds presentation forms.
    [HarmonyPatch(typeof(RichText), "PositionTokensInTextOutput")]
    internal static class RichTextPositionPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { return Rtl.InsertHook(instructions); }
        private static readonly FieldInfo AlignF = AccessTools.Field(typeof(RichText), "_horizontalAlignment");
        private static readonly FieldInfo TextF = AccessTools.Field(typeof(RichText), "_text");

        private static void Prefix(RichText __instance, out object __state)
        {
            __state = null;
            bool editable = __instance is EditableText;
            bool forms = editable && ArabicShaper.HasPresentationForms(TextF.GetValue(__instance) as string);
            // Skip is written on every call, even when right alignment is off, so editable text in
            // base letters is never reordered. Postfix clears it, and the next Prefix overwrites
            // it in any case.
            Rtl.Skip = editable && !forms;
            if (!(SubModule.Cfg == null || SubModule.Cfg.AlignRight) || Rtl.Skip) return;
            TextHorizontalAlignment a = (TextHorizontalAlignment)AlignF.GetValue(__instance);
            if (a != TextHorizontalAlignment.Left || !ArabicShaper.HasArabic(TextF.GetValue(__instance) as string)) return;
            __state = a;
            AlignF.SetValue(__instance, TextHorizontalAlignment.Right);
        }

        private static void Postfix(RichText __instance, object __state)
        {
            Rtl.Skip = false;
            if (__state == null) return;
            AlignF.SetValue(__instance, __state);
        }
    }

    [HarmonyPatch(typeof(Text), "UpdateMesh")]
    internal static class TextNoBreakPatch
    {
        private static readonly FieldInfo BreakF = AccessTools.Field(typeof(Text), "_canBreakWords");
        private static readonly FieldInfo ResizeF = AccessTools.Field(typeof(Text), "_resizeTextOnOverflow");
        private static readonly FieldInfo TextF = AccessTools.Field(typeof(Text), "_text");

        // Arabic words are kept whole while the mesh is updated.
        private static void Prefix(Text __instance, out bool[] __state)
        {
            // The word-breaking and resize flags are saved as a pair before word breaking is
            // turned off. Postfix writes both back, and does nothing when the text held no Arabic.
            __state = null;
            if (!ArabicShaper.HasArabic(TextF.GetValue(__instance) as string)) return;
            __state = new[] { (bool)BreakF.GetValue(__instance), (bool)ResizeF.GetValue(__instance) };
            BreakF.SetValue(__instance, false);
        }

        private static void Postfix(Text __instance, bool[] __state)
        {
            if (__state == null) return;
            BreakF.SetValue(__instance, __state[0]);
            ResizeF.SetValue(__instance, __state[1]);
        }
    }
}
