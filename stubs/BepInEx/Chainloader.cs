// Stand-in for BepInEx.Bootstrap's Chainloader and PluginInfo: loads the [BepInPlugin] types of given assemblies.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Compared with [BepInProcess]; the host may set it.</summary>
        public static string ProcessName = Process.GetCurrentProcess().ProcessName;

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static GameObject _manager;

        /// <summary>
        /// Finds the plug-in types of the assemblies, skips those made for another process, loads
        /// each one after its dependencies (a missing hard dependency skips it) as a component of
        /// one manager GameObject, and returns the new instances in load order.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(params Assembly[] assemblies)
        {
            var pending = new List<Type>();
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || Meta(type) == null) continue;
                    if (RunsInThisProcess(type)) pending.Add(type);
                    else Log.LogInfo("Skipping [" + Meta(type).Name + "]: made for another process");
                }
            }

            var loaded = new List<BaseUnityPlugin>();
            bool progress = true;
            while (progress)
            {
                progress = false;
                foreach (Type type in pending.ToArray())
                {
                    if (!DependenciesLoaded(type, pending)) continue;
                    pending.Remove(type);
                    progress = true;
                    BaseUnityPlugin plugin = Load(type);
                    if (plugin != null) loaded.Add(plugin);
                }
            }
            foreach (Type type in pending)
                Log.LogError("Skipping [" + Meta(type).Name + "]: missing dependency");
            return loaded;
        }

        private static BepInPlugin Meta(Type type) => type.GetCustomAttribute<BepInPlugin>();

        private static bool RunsInThisProcess(Type type)
        {
            BepInProcess[] processes = type.GetCustomAttributes<BepInProcess>().ToArray();
            return processes.Length == 0 || processes.Any(p => string.Equals(
                Path.GetFileNameWithoutExtension(p.ProcessName), Path.GetFileNameWithoutExtension(ProcessName),
                StringComparison.OrdinalIgnoreCase));
        }

        // A soft dependency only waits while that plug-in is still pending.
        private static bool DependenciesLoaded(Type type, List<Type> pending)
        {
            foreach (BepInDependency dep in type.GetCustomAttributes<BepInDependency>())
            {
                if (IsLoaded(dep.DependencyGUID)) continue;
                if ((dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0) return false;
                if (pending.Any(t => t != type && Meta(t).GUID == dep.DependencyGUID)) return false;
            }
            return true;
        }

        // Fake null: a plug-in destroyed with its object no longer counts as loaded.
        private static bool IsLoaded(string guid) => PluginInfos.TryGetValue(guid, out PluginInfo info) && info.Instance != null;

        private static BaseUnityPlugin Load(Type type)
        {
            BepInPlugin meta = Meta(type);
            if (IsLoaded(meta.GUID))
            {
                Log.LogWarning("Skipping [" + meta.Name + "]: already loaded");
                return null;
            }
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            var info = new PluginInfo();
            PluginInfos[meta.GUID] = info;
            try
            {
                info.Instance = (BaseUnityPlugin)_manager.AddComponent(type);
                return info.Instance;
            }
            catch (Exception e)
            {
                PluginInfos.Remove(meta.GUID);
                Log.LogError("Error loading [" + meta.Name + "]: " + e);
                return null;
            }
        }
    }
}
