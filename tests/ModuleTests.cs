/*
 * Tests the module as a whole against the one copy that Game loads: the submodule it creates, the
 * settings file, the log, the loading of font sheets and the credit messages. The loaded module
 * and several statics are shared between tests. Tests that change ModulePath, Cfg, the log's path
 * or the active language set them back afterwards, and the tests rely on running one at a time.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using CysaLix.Bannerlord;
using HarmonyLib;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.TwoDimension;
using Xunit;

namespace CysaLix.Tests
{
    public class ModuleTests : Game
    {
        /// <summary>
        /// The stub implements LoadTexture explicitly, so it can only be called through the
        /// interface.
        /// </summary>
        private static ITwoDimensionResourceContext Context { get { return UIResourceManager.ResourceContext; } }

        [Fact]
        public void LoadsTheModuleAppliesThePatchesAndLogsIt()
        {
            Assert.IsType<SubModule>(ModuleLoader.SubModules.Single());
            string[] log = File.ReadAllLines(Path.Combine(Module, "CysaLix.log"));
            // Skip(1) passes over the first line, which is the start time that Init writes; the
            // next three lines are the load's events.
            Assert.Equal(new[] { "CysaLix loading, module path " + Module, "patches applied", "font sprite category not found yet" }, log.Skip(1).Take(3));
        }

        [Fact]
        public void SettingsKeepTheirDefaultsUnlessALineGivesAUsableValue()
        {
            string ini = Path.GetTempFileName();
            Config missing = Config.Load(ini + ".missing");
            // A missing file gives the defaults: Gamma 1, AlignRight and Reorder true.
            Assert.Equal((1f, true, true), (missing.Gamma, missing.AlignRight, missing.Reorder));
            File.WriteAllLines(ini, new[] { "# gamma=3", "GAMMA = 2.5", "gamma=1,2", "alignright=yes", "reorder=0", "reorder=TRUE" });
            Config c = Config.Load(ini);
            // Gamma comes out as 2.5 from the line in capitals with spaces round the sign, and the
            // later "gamma=1,2" doesn't replace it. Reorder ends true from the last of its two
            // lines.
            Assert.Equal((2.5f, false, true), (c.Gamma, c.AlignRight, c.Reorder));
        }

        [Fact]
        public void LogWritesNothingBeforeInitThenTheStartTimeAndOneLinePerEvent()
        {
            FieldInfo path = AccessTools.Field(typeof(Log), "_path");
            object saved = path.GetValue(null);
            string file = Path.GetTempFileName();
            try
            {
                // A null _path stands for the state before Init, so "before" must not reach any
                // file. The old path is restored in finally so later logging still goes to the
                // module's log.
                path.SetValue(null, null);
                Log.Write("before");
                Log.Init(file);
                Log.Write("event");
                string[] lines = File.ReadAllLines(file);
                Assert.Equal(2, lines.Length);
                Assert.True(DateTime.TryParse(lines[0], out _));
                Assert.Equal("event", lines[1]);
            }
            finally { path.SetValue(null, saved); }
        }

        [Fact]
        public void FontCategoryLoadsOnceTheSpriteDataKnowsItAndNeverTwice()
        {
            SpriteCategory fonts = new SpriteCategory();
            fonts.SheetNames.Add("SpriteSheets\\arpc_fonts\\arpc_fonts_1");
            UIResourceManager.SpriteData.SpriteCategories["arpc_fonts"] = fonts;
            ModuleLoader.SetInitialModuleScreenAsRoot();
            // The stub's loader leaves Width at 0, so a width of 8 shows the sheet came from the
            // module's PNG.
            Assert.Equal(8, fonts.SpriteSheets.Single().PlatformTexture.Texture.Width);
            fonts.SpriteSheets.Clear();
            // With the sheets cleared, a second call must not load them again.
            ModuleLoader.SetInitialModuleScreenAsRoot();
            Assert.Empty(fonts.SpriteSheets);
        }

        [Fact]
        public void FontSheetsLoadFromTheModulesPngThroughTheGammaCurve()
        {
            string saved = SubModule.ModulePath;
            Config cfg = SubModule.Cfg;
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "GUI", "SpriteSheets"));
            using (Bitmap bmp = new Bitmap(1, 1))
            {
                // Read back as blue, green, red, alpha, the expected bytes put red 128 through
                // gamma 2: (128/255)² × 255 ≈ 64.3, which gives 64. The values 0 and 255 are
                // unchanged by the curve.
                bmp.SetPixel(0, 0, System.Drawing.Color.FromArgb(255, 128, 0, 255));
                bmp.Save(Path.Combine(dir, "GUI", "SpriteSheets", "arpc_fonts_2.png"), ImageFormat.Png);
            }
            try
            {
                SubModule.ModulePath = dir;
                SubModule.Cfg = new Config { Gamma = 2f };
                // The folder part is in capitals, so the font category is matched regardless of
                // case. The PNG is found under the temporary ModulePath.
                Assert.Equal(new byte[] { 255, 0, 64, 255 }, Context.LoadTexture(null, "SpriteSheets\\ARPC_FONTS\\arpc_fonts_2").PlatformTexture.Texture.Data);
            }
            finally
            {
                SubModule.ModulePath = saved;
                SubModule.Cfg = cfg;
            }
        }

        [Fact]
        public void SheetsOutsideTheFontCategoryOrWithoutAPngGoToTheGamesLoader()
        {
            // Only the stub's loader sets Name, so getting the name back shows that each call fell
            // through to it.
            Assert.Equal("SpriteSheets\\ui\\ui_1", Context.LoadTexture(null, "SpriteSheets\\ui\\ui_1").PlatformTexture.Texture.Name);
            Assert.Equal("SpriteSheets\\arpc_fonts\\arpc_fonts_9", Context.LoadTexture(null, "SpriteSheets\\arpc_fonts\\arpc_fonts_9").PlatformTexture.Texture.Name);
        }

        [Fact]
        public void CreditsShowOnceAndOnlyInArabic()
        {
            FieldInfo shown = AccessTools.Field(typeof(SubModule), "_shown");
            InformationManager.Shown.Clear();
            // Resetting _shown before each run stands for a fresh start. English adds nothing, the
            // first Arabic call adds the two coloured messages, and the second adds none because
            // _shown is then set.
            shown.SetValue(null, false);
            MBTextManager.ActiveTextLanguage = "English";
            ModuleLoader.SetInitialModuleScreenAsRoot();
            shown.SetValue(null, false);
            MBTextManager.ActiveTextLanguage = "Arabic";
            ModuleLoader.SetInitialModuleScreenAsRoot();
            ModuleLoader.SetInitialModuleScreenAsRoot();
            // The language is put back so later tests start in English.
            MBTextManager.ActiveTextLanguage = "English";
            Assert.Equal(new uint[] { 0xff7cd67c, 0xfff0b060 }, InformationManager.Shown.Select(m => m.Color.Argb));
        }
    }
}
