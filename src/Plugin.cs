using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GraveFramework
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.raltara.graveframework";
        public const string PluginName = "GraveFramework";
        public const string PluginVersion = "1.1.0";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            // PatchAll applies every [HarmonyPatch] class in this assembly, including the catalog
            // and quota injectors.
            new Harmony(PluginGuid).PatchAll();
            Log.LogInfo("Harmony patches applied — content injectors (structures/mods/boosters/anomalies/quotas) active.");
            Log.LogInfo("Press RELOAD MODS on the main menu's Mods page to hot-reload mod content (structures/mods/boosters/anomalies/quotas/parts) without restarting.");
        }

        float _firstUpdateTime;
        bool _firstUpdateTimeSet;
        bool _bootReportPrinted;
        const float BootReportDelaySecs = 2f;

        // Emits the load report once, a short delay after boot.
        void Update()
        {
            // The start time is taken on the first Update rather than in Awake.
            // realtimeSinceStartup ignores timeScale, so the report appears about 2 s after the
            // first frame even if the game is paused.
            if (!_firstUpdateTimeSet) { _firstUpdateTimeSet = true; _firstUpdateTime = Time.realtimeSinceStartup; }
            if (_bootReportPrinted) return;
            if (Time.realtimeSinceStartup - _firstUpdateTime < BootReportDelaySecs) return;

            _bootReportPrinted = true;
            Log.LogInfo(LoadReport.BuildReportText());
        }

        // Prefixes of assembly simple-names that are never mods — skipping
        // them spares the whole-type scan.
        static readonly string[] ReloadScanSkipPrefixes = new[]
        {
            "System", "Mono", "Unity", "mscorlib", "netstandard", "BepInEx", "0Harmony",
            "Newtonsoft", "Assembly-CSharp",
        };

        /// <summary>
        /// Built once on first use and never cleared, so assemblies loaded after the first reload
        /// are never scanned.
        /// </summary>
        static List<(string, MethodInfo)> _reloadMethods;
        static List<(string, MethodInfo)> ReloadMethods
        {
            get
            {
                if (_reloadMethods != null) return _reloadMethods;

                // (className, assemblyQualifiedName, method) — the qualified
                // name is the tie-break sort key for same-named classes.
                var all = new List<(string, string, MethodInfo)>();
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var asmName = asm.GetName().Name ?? "";
                    // Dynamic assemblies are skipped, and the name filter is case-insensitive, so
                    // "Unity" also excludes every assembly whose name begins with it.
                    if (asm.IsDynamic || ReloadScanSkipPrefixes.Any(p => asmName.StartsWith(p, StringComparison.OrdinalIgnoreCase))) continue;

                    Type[] types;
                    // When some types fail to load, the ones that did load are still scanned.
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    catch (Exception e)
                    {
                        Log.LogWarning($"Hot-reload scan: skipping assembly '{asmName}', could not list its types: {e.Message}");
                        continue;
                    }

                    // Open generic types are skipped because their static methods can't be
                    // invoked.
                    foreach (var t in types.Where(t => !t.ContainsGenericParameters))
                    {
                        // Declared-only — not inherited: each class that wants
                        // to be hot-reloadable brings its own Reload().
                        var m = t.GetMethod("Reload",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly,
                            null, Type.EmptyTypes, null);
                        // Any type in a scanned assembly with a parameterless static Reload is
                        // picked up, whatever its purpose.
                        if (m != null) all.Add((t.Name, t.AssemblyQualifiedName ?? t.FullName ?? t.Name, m));
                    }
                }

                // Deterministic order: name, then the fully-qualified type
                // name (unique even when two assemblies declare the same
                // simple class name).
                _reloadMethods = all.OrderBy(x => x.Item1, StringComparer.Ordinal)
                    .ThenBy(x => x.Item2, StringComparer.Ordinal)
                    .Select(x => (x.Item1, x.Item3)).ToList();
                Log.LogInfo($"Hot-reload targets: {string.Join(", ", _reloadMethods.Select(x => x.Item2.DeclaringType?.Assembly.GetName().Name + ":" + x.Item1))}");
                return _reloadMethods;
            }
        }

        /// <summary>
        /// Discovery is refreshed before the injectors run so they scan the current mod list. The
        /// report is reset so it reflects only this run.
        /// </summary>
        public static void ReloadAll()
        {
            Log.LogInfo("=== Hot-reload requested ===");
            ModDiscovery.Refresh();
            LoadReport.Reset();
            // Each call is wrapped in its own try/catch: one injector's
            // failure must never stop the next.
            foreach (var (name, m) in ReloadMethods)
            {
                TryReload(name, () =>
                {
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException tie) when (tie.InnerException != null)
                    {
                        // Unwrap so TryReload logs the real exception; capture
                        // preserves the original stack trace through the rethrow.
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                    }
                });
            }
            Log.LogInfo("=== Hot-reload complete === (note: new languages/weapon-mechanic handlers need a restart, not hot-reloadable)");
            Log.LogInfo(LoadReport.BuildReportText());
        }

        static void TryReload(string name, Action reload)
        {
            try { reload(); }
            catch (Exception e) { Log.LogError($"Hot-reload of '{name}' failed: {e}"); }
        }
    }
}
