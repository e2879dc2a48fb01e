// Stand-in for the host's BepInEx (not the real BepInEx): the plug-in base class, its attributes and
// the paths the loader sets. The example and the tests play the loader.
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;
    }

    /// <summary>The folders BepInEx works in; the loader sets them before plug-ins wake.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = "BepInEx";
        public static string ConfigPath { get; set; } = System.IO.Path.Combine("BepInEx", "config");
    }

    /// <summary>What the loader knows of a plug-in.</summary>
    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;
        private PluginInfo _info;

        private BepInPlugin Meta => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));

        public ConfigFile Config => _config ??= new ConfigFile(
            System.IO.Path.Combine(Paths.ConfigPath, Meta.GUID + ".cfg"), true);
        public ManualLogSource Logger => _logger ??= new ManualLogSource(Meta.Name);
        public PluginInfo Info => _info ??= new PluginInfo
            { Metadata = Meta, Instance = this, Location = GetType().Assembly.Location };
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loader's list of plug-ins: here only the ones created through <see cref="Load{T}"/>.</summary>
    public static class Chainloader
    {
        public static readonly System.Collections.Generic.Dictionary<string, PluginInfo> PluginInfos = new();

        /// <summary>Creates the plug-in as BepInEx's loader does: a GameObject that lives on, and the component on it.</summary>
        public static T Load<T>() where T : BaseUnityPlugin
        {
            var host = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(host);
            var plugin = host.AddComponent<T>();
            PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin;
        }
    }
}
