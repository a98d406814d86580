// Stand-in for the BepInEx mod loader, written from this plug-in's calls; not the real loader.
// The program that loads a plug-in sets the paths (Paths.SetRoot) and adds the plug-in to a
// GameObject; the plug-in's constructor then takes its Info, Logger and Config and registers itself.

using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null) throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin] attribute.");
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            // A plug-in created again under the same GUID replaces the earlier record.
            Chainloader.PluginInfos[metadata.GUID] = Info;
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new System.Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        static Paths() { SetRoot(Directory.GetCurrentDirectory()); }

        public static string GameRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        // Driver: the loading program sets the game root; config lives in <root>/BepInEx/config.
        public static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            ConfigPath = Path.Combine(GameRootPath, "BepInEx", "config");
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // GUID -> loaded plug-in; filled by BaseUnityPlugin's constructor.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
