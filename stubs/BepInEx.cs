// Stand-in for the mod loader (BepInEx): the plugin base class, its attribute, its logger and the
// table of loaded plugins. The host (example/) does the loading itself.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    public class PluginInfo
    {
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(meta != null ? meta.Name : GetType().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName)
        {
            m_sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + m_sourceName + "] " + data);

        public void LogWarning(object data) => Console.WriteLine("[Warning:" + m_sourceName + "] " + data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Keyed by plugin GUID.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
