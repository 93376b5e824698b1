/*
 * The start: does the game's part of loading the module and drives the UI types with the texts
 * given, printing what they show.
 * example [--language Arabic] [--width 24] [--align Left|Center|Right] TEXT...
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.GauntletUI;
using TaleWorlds.GauntletUI.BaseTypes;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.GauntletUI.Widgets.Information;
using TaleWorlds.TwoDimension;

/// <summary>
/// Each option takes the next argument as its value and skips past it. An option given last with no
/// value, and any other word, becomes one of the texts, so "--align center Hi" sets Center (the
/// parse ignores case) and leaves the single text "Hi". A width that is not a number, or an unknown
/// alignment, throws out of Main.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        int width = 24;
        TextHorizontalAlignment align = TextHorizontalAlignment.Left;
        List<string> texts = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--language" && i + 1 < args.Length) MBTextManager.ActiveTextLanguage = args[++i];
            else if (args[i] == "--width" && i + 1 < args.Length) width = int.Parse(args[++i]);
            else if (args[i] == "--align" && i + 1 < args.Length) align = (TextHorizontalAlignment)Enum.Parse(typeof(TextHorizontalAlignment), args[++i], true);
            else texts.Add(args[i]);
        }
        // Climbs from the program's folder one parent at a time until a folder holds
        // module/SubModule.xml. The trailing slash is trimmed first so that GetDirectoryName drops
        // a whole folder, not just the slash.
        string module = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(module, "module", "SubModule.xml"))) module = Path.GetDirectoryName(module.TrimEnd('/'));
        module = Path.Combine(module, "module");

        // The game's start: the sprite data doesn't know the font category yet.
        UIResourceManager.SpriteData = new SpriteData();
        // These statics are filled before LoadModule, as the tests' Game also does, so they
        // already exist when the submodule's OnSubModuleLoad runs.
        UIResourceManager.ResourceContext = new TwoDimensionEngineResourceContext();
        UIResourceManager.ResourceDepot = new ResourceDepot();
        ModuleLoader.LoadModule(module);
        SpriteCategory fonts = new SpriteCategory();
        // Each arpc_fonts PNG in the module becomes one sheet name in the game's backslash form,
        // sorted by path. For example, arpc_fonts_1.png gives
        // "SpriteSheets\arpc_fonts\arpc_fonts_1".
        foreach (string png in Directory.GetFiles(Path.Combine(module, "GUI", "SpriteSheets"), "arpc_fonts*.png").OrderBy(p => p))
            fonts.SheetNames.Add("SpriteSheets\\arpc_fonts\\" + Path.GetFileNameWithoutExtension(png));
        UIResourceManager.SpriteData.SpriteCategories["arpc_fonts"] = fonts;
        // Runs OnBeforeInitialModuleScreenSetAsRoot on each loaded submodule. This is the point at
        // which the tests expect a category registered after LoadModule to get its sheets.
        ModuleLoader.SetInitialModuleScreenAsRoot();

        Console.WriteLine("language: " + MBTextManager.ActiveTextLanguage + ", width " + width + ", align " + align);
        foreach (string t in texts)
        {
            Console.WriteLine("== " + t);
            // Width and alignment are set before Value, and UpdateMesh runs last, so the layout
            // sees all three.
            Text text = new Text { Width = width, HorizontalAlignment = align };
            text.Value = t;
            text.UpdateMesh();
            // The alignment is read back after the layout, so the printout shows whether it ended
            // as it was given.
            Show("Text", text.Value, text.Lines, text.HorizontalAlignment, width);
            // In the stub, EditableText is a RichText, so both go through the same set, update and
            // print steps; the tests expect the editable one to stay as typed.
            foreach (RichText rich in new[] { new RichText(), new EditableText() })
            {
                rich.Width = width;
                rich.HorizontalAlignment = align;
                rich.Value = t;
                rich.Update();
                Show(rich.GetType().Name, rich.Value, rich.Lines, rich.HorizontalAlignment, width);
            }
            EditableTextWidget search = new EditableTextWidget();
            search.DefaultSearchText = t;
            Console.WriteLine("search placeholder: " + search.DefaultSearchText);
        }

        // This is the same row the tests build. With Arabic active they expect a right-to-left
        // stack, a margin of 14 instead of 10 and a centred value label. Update runs OnUpdate
        // once, as one frame would.
        TooltipPropertyWidget row = new TooltipPropertyWidget { ValueBackgroundSpriteWidget = new ListPanel(), DefinitionLabelContainer = new Widget { MarginLeft = 10 }, ValueLabel = new RichTextWidget() };
        row.Update(0.016f);
        Console.WriteLine("tooltip row: " + row.ValueBackgroundSpriteWidget.StackLayout.LayoutMethod + ", definition margin " + row.DefinitionLabelContainer.MarginLeft + ", value label " + row.ValueLabel.HorizontalAlignment);
        // These sheets were filled by the category load above. The stub's own loader gives
        // textures that carry only a Name, so a null Name marks one made from the module's PNG. At
        // most four bytes are printed, fewer if the data is shorter.
        foreach (TaleWorlds.TwoDimension.Texture sheet in fonts.SpriteSheets)
        {
            TaleWorlds.Engine.Texture tex = sheet.PlatformTexture.Texture;
            Console.WriteLine("sheet " + (tex.Name ?? "from the module") + ": " + tex.Width + "x" + tex.Height + (tex.Data == null ? ", no bytes" : ", first bytes " + BitConverter.ToString(tex.Data, 0, Math.Min(4, tex.Data.Length))));
        }
        // The stub keeps every displayed message in Shown; each colour prints as eight hex digits
        // of its ARGB value.
        foreach (InformationMessage m in InformationManager.Shown) Console.WriteLine("message (" + m.Color.Argb.ToString("x8") + "): " + m.Information);
        Console.WriteLine("CysaLix.log:");
        // ReadAllText throws if the log file is missing from the module folder.
        Console.Write(File.ReadAllText(Path.Combine(module, "CysaLix.log")));
        return 0;
    }

    /// <summary>
    /// Each placed line sits between bars, padded to the width. PadRight never cuts, so an
    /// overflowing word shows past the right bar.
    /// </summary>
    private static void Show(string kind, string value, List<string> lines, TextHorizontalAlignment align, int width)
    {
        Console.WriteLine(kind + " value: " + value);
        foreach (string line in lines) Console.WriteLine("  |" + line.PadRight(width) + "|");
        Console.WriteLine("  alignment after: " + align);
    }
}
