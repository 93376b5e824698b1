/*
 * Stand-in for the game (not the game's code): the submodule base class and the game's side of
 * loading a module. LoadModule reads the folder's SubModule.xml, loads each named DLL from
 * bin/Win64_Shipping_Client, creates the named class and calls OnSubModuleLoad;
 * SetInitialModuleScreenAsRoot later calls OnBeforeInitialModuleScreenSetAsRoot on each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad()
        {
        }

        protected internal virtual void OnBeforeInitialModuleScreenSetAsRoot()
        {
        }
    }

    public static class ModuleLoader
    {
        public static readonly List<MBSubModuleBase> SubModules = new List<MBSubModuleBase>();

        public static void LoadModule(string moduleFolder)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(moduleFolder, "SubModule.xml"));
            foreach (XmlElement sub in doc.SelectNodes("/Module/SubModules/SubModule"))
            {
                string dll = Path.Combine(moduleFolder, "bin", "Win64_Shipping_Client", sub["DLLName"].GetAttribute("value"));
                Type type = Assembly.LoadFrom(dll).GetType(sub["SubModuleClassType"].GetAttribute("value"), true);
                MBSubModuleBase subModule = (MBSubModuleBase)Activator.CreateInstance(type);
                SubModules.Add(subModule);
                subModule.OnSubModuleLoad();
            }
        }

        public static void SetInitialModuleScreenAsRoot()
        {
            foreach (MBSubModuleBase subModule in SubModules) subModule.OnBeforeInitialModuleScreenSetAsRoot();
        }
    }
}
