// Stand-in for BepInEx: the plug-in base class and attributes, the paths and the log sources.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public static class Paths
    {
        // The start sets this to its data folder before it adds any plug-in.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;

        public BepInPlugin Info
        {
            get { return (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)) ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0"); }
        }

        public ConfigFile Config
        {
            get { return _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true, Info); }
        }

        public ManualLogSource Logger
        {
            get { return _logger ??= BepInEx.Logging.Logger.CreateLogSource(Info.Name); }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels exist here; BepInEx's LogLevel is a flags enum that also has None, Fatal,
    /// Message, Debug and All.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            // Writes straight to the console in this stub, while BepInEx's ManualLogSource raises
            // a log event for its listeners to write out.
            Console.Out.WriteLine("[" + level.ToString().PadRight(7) + ": " + SourceName + "] " + data);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
