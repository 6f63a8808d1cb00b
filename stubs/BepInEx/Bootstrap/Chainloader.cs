// Stand-in for the BepInEx loader: finds the plug-ins in the assemblies it is given and loads them in dependency order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>The loaded plug-ins by GUID; a plug-in's info is there before its Awake runs.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The object every plug-in is a component of.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Stand-in only: starts afresh and loads every plug-in of the given assemblies, each
        /// present dependency (hard or soft) first. A plug-in whose hard dependency is missing, or
        /// was not loaded, is skipped with a log line saying why.
        /// </summary>
        public static void Start(params string[] assemblyPaths)
        {
            PluginInfos.Clear();
            ManagerObject = new GameObject("BepInEx_Manager");

            // The game's loader pack marks the game as modded (the game then grants no achievements)
            // before any plug-in's Awake runs; the game is reached by name, as the loader does not
            // reference it.
            Type.GetType("Game, assembly_valheim")?.GetField("isModded", BindingFlags.Public | BindingFlags.Static)
                ?.SetValue(null, true);

            var found = new List<PluginInfo>();
            foreach (string path in assemblyPaths)
            {
                Assembly assembly = Load(path);
                if (assembly != null)
                    found.AddRange(FindPlugins(assembly, Path.GetFullPath(path)));
            }

            // One plug-in per GUID: the first found wins.
            var unique = new List<PluginInfo>();
            var byGuid = new Dictionary<string, PluginInfo>();
            foreach (PluginInfo plugin in found)
            {
                if (byGuid.TryGetValue(plugin.Metadata.GUID, out PluginInfo first))
                {
                    Log.LogWarning($"Skipping [{plugin}] from {plugin.Location}: {first.Location} has a plug-in with the GUID {plugin.Metadata.GUID} too");
                    continue;
                }
                byGuid.Add(plugin.Metadata.GUID, plugin);
                unique.Add(plugin);
            }

            var loaded = new HashSet<string>();
            foreach (PluginInfo plugin in Order(unique, byGuid, out HashSet<PluginInfo> inCycle))
            {
                if (inCycle.Contains(plugin))
                {
                    Log.LogError($"Skipping [{plugin}]: its dependencies lead back to it");
                    continue;
                }
                BepInDependency missing = plugin.Dependencies.FirstOrDefault(d => IsHard(d) && !loaded.Contains(d.DependencyGUID));
                if (missing != null)
                {
                    string why = byGuid.ContainsKey(missing.DependencyGUID) ? "was not loaded" : "is missing";
                    Log.LogError($"Skipping [{plugin}]: it needs {missing.DependencyGUID}, which {why}");
                    continue;
                }

                Log.LogInfo($"Loading [{plugin}]");
                PluginInfos[plugin.Metadata.GUID] = plugin;
                try
                {
                    plugin.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(plugin.Type);
                    loaded.Add(plugin.Metadata.GUID);
                }
                catch (Exception e)
                {
                    // As a loader does: the failure is logged, the plug-in is dropped and the others still load.
                    if (e is TargetInvocationException && e.InnerException != null)
                        e = e.InnerException;
                    PluginInfos.Remove(plugin.Metadata.GUID);
                    plugin.Instance = null;
                    Log.LogError($"Error loading [{plugin}]: {e}");
                }
            }
            Log.LogInfo($"{loaded.Count} plug-in(s) loaded");
        }

        /// <summary>An assembly of that name already in this process is used as it is, not loaded a second time.</summary>
        private static Assembly Load(string path)
        {
            try
            {
                string name = AssemblyName.GetAssemblyName(path).Name;
                return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                    ?? Assembly.LoadFrom(path);
            }
            catch (Exception e)
            {
                Log.LogError($"Could not load {path}: {e.Message}");
                return null;
            }
        }

        /// <summary>Every BaseUnityPlugin type that carries [BepInPlugin]; no other type.</summary>
        private static IEnumerable<PluginInfo> FindPlugins(Assembly assembly, string location)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }

            foreach (Type type in types)
            {
                if (!type.IsClass || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    continue;
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>(false);
                if (metadata == null)
                    continue;
                if (string.IsNullOrEmpty(metadata.GUID) || metadata.Version == null)
                {
                    Log.LogWarning($"Skipping {type.FullName}: its [BepInPlugin] needs a GUID and a dotted numeric version");
                    continue;
                }
                yield return new PluginInfo(type, metadata, type.GetCustomAttributes<BepInDependency>(false).ToArray(), location);
            }
        }

        private static bool IsHard(BepInDependency dependency)
        {
            return (dependency.Flags & BepInDependency.DependencyFlags.SoftDependency) == 0;
        }

        /// <summary>
        /// The plug-ins in the order found, except that each comes after every present plug-in it
        /// depends on. Those whose dependencies lead back to themselves are collected in inCycle.
        /// </summary>
        private static List<PluginInfo> Order(List<PluginInfo> plugins, Dictionary<string, PluginInfo> byGuid,
            out HashSet<PluginInfo> inCycle)
        {
            var ordered = new List<PluginInfo>();
            var done = new HashSet<PluginInfo>();
            var path = new List<PluginInfo>();
            var cycle = new HashSet<PluginInfo>();

            void Visit(PluginInfo plugin)
            {
                if (done.Contains(plugin))
                    return;
                int onPath = path.IndexOf(plugin);
                if (onPath >= 0)
                {
                    cycle.UnionWith(path.Skip(onPath));
                    return;
                }
                path.Add(plugin);
                foreach (BepInDependency dependency in plugin.Dependencies)
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out PluginInfo first))
                        Visit(first);
                path.RemoveAt(path.Count - 1);
                done.Add(plugin);
                ordered.Add(plugin);
            }

            foreach (PluginInfo plugin in plugins)
                Visit(plugin);
            inCycle = cycle;
            return ordered;
        }
    }
}
