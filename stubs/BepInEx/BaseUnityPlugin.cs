// Stand-in for the host's BepInEx plug-in base: only what src/ calls, plus what a host needs to load it.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }

        public override string ToString() => Metadata != null ? $"{Metadata.Name} {Metadata.Version}" : base.ToString();
    }

    public static class Paths
    {
        private static string s_configPath;

        // Settable so a host or a test can point the config folder elsewhere.
        public static string ConfigPath
        {
            // BepInEx sets its ConfigPath during its own startup and offers no public setter. This
            // stub instead falls back to BepInEx/config under the working directory and accepts
            // any value set.
            get => s_configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => s_configPath = value;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + ": it has no BepInPlugin attribute.");
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
