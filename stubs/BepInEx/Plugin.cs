// Stand-in for BepInEx 5: BaseUnityPlugin, the plug-in attributes, PluginInfo, Paths and the chain-loader registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; protected set; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType) =>
            (BepInPlugin)pluginType.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();

        public static BepInPlugin GetMetadata(object plugin) => GetMetadata(plugin.GetType());

        public static T[] GetAttributes<T>(Type pluginType) where T : Attribute =>
            (T[])pluginType.GetCustomAttributes(typeof(T), true);
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInProcess> Processes { get; internal set; } = Array.Empty<BepInProcess>();
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    /// <summary>
    /// The base class of a plug-in. Its constructor (which runs before Awake) reads the BepInPlugin
    /// attribute and sets up <see cref="Info"/>, <see cref="Logger"/> and <see cref="Config"/>
    /// (<c>Paths.ConfigPath/&lt;GUID&gt;.cfg</c>).
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = MetadataHelper.GetMetadata(this);
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var known) && known.Instance == null)
                Info = known;
            else
                Info = new PluginInfo
                {
                    Metadata = metadata,
                    Processes = MetadataHelper.GetAttributes<BepInProcess>(GetType()),
                    Location = GetType().Assembly.Location,
                    TypeName = GetType().FullName
                };
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }

    /// <summary>
    /// BepInEx folders. Until <see cref="SetRoot"/> is called the game root is the current directory.
    /// </summary>
    public static class Paths
    {
        static string root;

        public static string GameRootPath => root ?? Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>Host API: use <paramref name="gameRoot"/> as the game folder and create BepInEx/config and BepInEx/plugins.</summary>
        public static void SetRoot(string gameRoot)
        {
            root = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loaded plug-ins. The host registers each plug-in as the real chain-loader would.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<string> DependencyErrors { get; } = new List<string>();
        public static GameObject ManagerObject { get; set; }

        /// <summary>Host API: record a created plug-in under its GUID (replacing an older record).</summary>
        public static PluginInfo Register(BaseUnityPlugin plugin)
        {
            if (plugin == null) throw new ArgumentNullException(nameof(plugin));
            var info = plugin.Info;
            PluginInfos[info.Metadata.GUID] = info;
            return info;
        }

        /// <summary>Host API: register a plug-in that has no instance (e.g. another mod's metadata).</summary>
        public static PluginInfo Register(string guid, string name, string version, string location = null)
        {
            var info = new PluginInfo { Metadata = new BepInPlugin(guid, name, version), Location = location };
            PluginInfos[guid] = info;
            return info;
        }

        /// <summary>Host API: forget every registered plug-in.</summary>
        public static void Reset()
        {
            PluginInfos.Clear();
            DependencyErrors.Clear();
            ManagerObject = null;
        }
    }
}
