// Stand-in for the BepInEx mod loader (not available here): the plug-in base class and the plug-in attributes.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Names a plug-in: its id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    /// <summary>Declares that a plug-in needs another one (recorded only: this loader loads one plug-in).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    /// <summary>What the loader knows of a loaded plug-in.</summary>
    public class PluginInfo
    {
        /// <summary>Full path of the plug-in's assembly file.</summary>
        public string Location { get; internal set; }
    }

    /// <summary>
    /// Base class of a plug-in. The constructor reads the subclass's [BepInPlugin] and sets up
    /// Info, Logger (named after the plug-in) and Config (Paths.ConfigPath/&lt;GUID&gt;.cfg).
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
            {
                throw new InvalidOperationException("Plug-in type " + type.FullName + " has no [BepInPlugin] attribute.");
            }

            Info = new PluginInfo { Location = type.Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
