// Stand-in for the BepInEx loader: the plugin attribute, the plugin base class with its settings
// file, and the loader's part of creating a plugin and starting it as Unity does.
using BepInEx.Configuration;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>Only the GUID is used here: it names the settings file.</summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
        }

        public string GUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), false);
        }

        public ConfigFile Config { get; }
    }

    public static class PluginLoader
    {
        /// <summary>Creates the plugin, then calls its Awake by name, as Unity does.</summary>
        public static T Load<T>() where T : BaseUnityPlugin, new()
        {
            var plugin = new T();
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(plugin, null);
            return plugin;
        }
    }
}
