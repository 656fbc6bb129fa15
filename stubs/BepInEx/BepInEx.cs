// Stand-in for BepInEx 5 (BepInEx.dll): plug-in attributes, BaseUnityPlugin, the chainloader that
// loads plug-in assemblies and creates their components, logging, and the .cfg configuration file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// The constructor that takes a minimum version is missing in this stub, and nothing here
        /// checks a dependency's version; BepInEx has that overload and skips a plug-in whose
        /// dependency is older than the version it asks for.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type Type;
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = string.Empty;
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>Sets the BepInEx folder the game runs with and makes its config and plugins folders.</summary>
        public static void SetRoot(string root)
        {
            BepInExRootPath = root;
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in type without a BepInPlugin attribute still gets an instance in this stub,
            // with names taken from its type; BepInEx throws an InvalidOperationException for such
            // a class.
            var attribute = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.Values.FirstOrDefault(p => p.Type == GetType()) ?? new PluginInfo
            {
                Metadata = attribute, Location = GetType().Assembly.Location, Type = GetType()
            };
            Logger = BepInEx.Logging.Logger.CreateLogSource(attribute?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (attribute?.GUID ?? GetType().Name) + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        /// <summary>Loads every plug-in DLL in BepInEx's plugins folder (and below), dependencies first.</summary>
        public static void Start() =>
            LoadPlugins(Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories));

        /// <summary>Reads each assembly's BepInPlugin types, orders them by their dependencies, and
        /// creates each on the manager object; one missing a hard dependency is skipped.</summary>
        public static void LoadPlugins(params string[] assemblyPaths)
        {
            var found = new List<PluginInfo>();
            foreach (string path in assemblyPaths)
            {
                Assembly asm;
                try
                {
                    // An assembly the game already loaded is used as it is, not loaded twice.
                    var name = AssemblyName.GetAssemblyName(path);
                    asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), name))
                          ?? Assembly.LoadFrom(path);
                }
                catch (BadImageFormatException) { continue; }
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    found.Add(new PluginInfo
                    {
                        Metadata = meta, Location = path, Type = type,
                        Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray()
                    });
                }
            }
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var loading = new HashSet<string>();
            void Load(PluginInfo info)
            {
                string guid = info.Metadata.GUID;
                if (PluginInfos.ContainsKey(guid) || !loading.Add(guid)) return;
                foreach (var dep in info.Dependencies)
                {
                    var other = found.FirstOrDefault(p => p.Metadata.GUID == dep.DependencyGUID);
                    if (other != null) Load(other);
                    if ((dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(dep.DependencyGUID))
                    {
                        Log.LogError($"Could not load [{info}] because it has missing dependencies: {dep.DependencyGUID}");
                        return;
                    }
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type); }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError($"Error loading [{info}]: {e.InnerException ?? e}");
                }
            }
            foreach (var info in found) Load(info);
        }

        /// <summary>Forgets every loaded plug-in, for a new start.</summary>
        public static void Reset()
        {
            PluginInfos.Clear();
            if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
            ManagerObject = null;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels exist in this stub; BepInEx also has None, Fatal, Message, Debug and All.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public static class Logger
    {
        /// <summary>Every line logged, in order, as printed.</summary>
        public static List<string> Lines { get; } = new();
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // Each line goes straight to the console and to Lines in this stub; BepInEx passes log
            // events to its registered listeners, such as the console and the log file.
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Logger.Lines) Logger.Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
