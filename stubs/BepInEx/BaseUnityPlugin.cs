/*
 * Stand-in for the BepInEx loader's plugin side: the [BepInPlugin] attribute, BaseUnityPlugin with
 * its Logger, Config (BepInEx/config/<GUID>.cfg under the working folder) and Info.Metadata, the log
 * source, and HarmonyX's Harmony.UnpatchSelf, which the loader ships and Lib.Harmony lacks.
 */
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

    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata)
        {
            Metadata = metadata;
        }

        public BepInPlugin Metadata { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo(metadata);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }

        public LogLevel Level { get; }

        public ManualLogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName}] {Data}";
    }

    /// <summary>
    /// Every log line goes to the console and to each listener.
    /// </summary>
    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            LogEventArgs args = new LogEventArgs(data, level, this);
            // This stub writes every line straight to the console before calling the listeners; in
            // BepInEx, a source raises an event that Logger routes to its listeners, and console
            // output is one of those listeners.
            Console.WriteLine(args.ToString());
            foreach (ILogListener listener in new List<ILogListener>(Logger.Listeners))
            {
                listener.LogEvent(this, args);
            }
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// HarmonyX's UnpatchSelf: removes every patch made under this instance's id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
