/*
 * Does the game's part for the tests, once a run: loads module/ through the stand-in's module
 * loading before any test touches the mod, and points the tests' own references to CysaLix at
 * that same loaded DLL. xunit reads the test classes before this runs, so no CysaLix type may
 * stand in their fields or method signatures.
 */
using System;
using System.IO;
using System.Reflection;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.TwoDimension;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CysaLix.Tests
{
    public abstract class Game
    {
        protected static readonly string Module = FindModule();

        static Game()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => new AssemblyName(e.Name).Name == "CysaLix"
                ? Assembly.LoadFrom(Path.Combine(Module, "bin", "Win64_Shipping_Client", "CysaLix.dll")) : null;
            UIResourceManager.SpriteData = new SpriteData();
            UIResourceManager.ResourceContext = new TwoDimensionEngineResourceContext();
            UIResourceManager.ResourceDepot = new ResourceDepot();
            ModuleLoader.LoadModule(Module);
        }

        private static string FindModule()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "module", "SubModule.xml"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, "module");
        }
    }
}
