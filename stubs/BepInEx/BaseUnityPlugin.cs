// Stand-in for BepInEx's plug-in base class, plug-in attribute, paths and chain-loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    // Logger and Config are made on first use from the class's [BepInPlugin], so they exist
    // before the subclass's Awake reads them.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        ManualLogSource _logger;
        ConfigFile _config;

        BepInPlugin Meta => GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin]");
        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Meta.Name);
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Meta.GUID + ".cfg"), true);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // One GameObject per [BepInPlugin] class of the assembly, with the plug-in added to it.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly asm)
        {
            var log = new ManualLogSource("BepInEx");
            var list = new List<BaseUnityPlugin>();
            foreach (Type t in asm.GetTypes())
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                list.Add((BaseUnityPlugin)new GameObject(meta.GUID).AddComponent(t));
            }
            return list;
        }
    }
}
