using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using HarmonyLib;

namespace GraveFramework
{
    /// <summary>
    /// Loads one content type from every discovered mod's content/&lt;folderName&gt; folder. Each
    /// file that gets past the skipSuffix check adds one LoadReport entry.
    /// </summary>
    internal static class ContentInjector
    {
        public static void ScanFolder<TDef>(
            string tag,
            IEnumerable<DiscoveredMod> mods,
            string folderName,
            Func<string, bool> alreadyExists,
            Func<JObject, string, TDef> build,
            Action<TDef, string> onAdd,
            string skipSuffix = null)
            where TDef : class
        {
            // claimedIds lives for one call, so ids only clash within one content type. Both
            // callers pass ModDiscovery.Current, which is sorted by mod id, so the first mod in
            // that order keeps a contested id.
            var claimedIds = new Dictionary<string, string>();
            foreach (DiscoveredMod mod in mods)
            {
                string dir = Path.Combine(mod.RootDir, "content", folderName);
                if (!Directory.Exists(dir))
                    continue;
                string[] files = Directory.GetFiles(dir, "*.json");
                for (int i = 0; i < files.Length; i++)
                {
                    string path = files[i];
                    // Matching files are dropped silently, with no log line and no report entry.
                    if (skipSuffix != null && path.EndsWith(skipSuffix, StringComparison.OrdinalIgnoreCase))
                        continue;
                    string id = null;
                    try
                    {
                        JObject o = JObject.Parse(File.ReadAllText(path));
                        id = (string)o["id"];
                        if (string.IsNullOrEmpty(id))
                        {
                            Plugin.Log.LogError(tag + ": '" + path + "' has no 'id', skipping.");
                            LoadReport.Record(mod.Id, folderName, LoadOutcome.Rejected,
                                Path.GetFileName(path), "no 'id'");
                            continue;
                        }
                        string claimedBy;
                        // A second file of the same mod with a repeated id passes this check. It
                        // is then caught by alreadyExists, because the first copy is already in
                        // the catalog, so it is reported as Skipped rather than Rejected.
                        if (claimedIds.TryGetValue(id, out claimedBy) && claimedBy != mod.Id)
                        {
                            string reason = "id collision: mod '" + mod.Id + "' declares '" + id
                                            + "', already claimed by mod '" + claimedBy + "'";
                            Plugin.Log.LogError(tag + ": " + reason + ", skipping (" + path + ").");
                            LoadReport.Record(mod.Id, folderName, LoadOutcome.Rejected, id, reason);
                            continue;
                        }
                        if (alreadyExists(id))
                        {
                            Plugin.Log.LogError(tag + ": '" + id + "' already exists, skipping (" + path + ").");
                            LoadReport.Record(mod.Id, folderName, LoadOutcome.Skipped, id,
                                "already exists in the game catalog");
                            continue;
                        }
                        // A null result means the builder rejected the file; the builder is
                        // expected to have logged why.
                        TDef def = build(o, path);
                        if (def == null)
                        {
                            LoadReport.Record(mod.Id, folderName, LoadOutcome.Rejected, id,
                                "failed validation (see log above)");
                            continue;
                        }
                        onAdd(def, id);
                        // The id is claimed only after a successful add, so a file that fails to
                        // build or throws leaves it open for a later mod.
                        claimedIds[id] = mod.Id;
                        LoadReport.Record(mod.Id, folderName, LoadOutcome.Injected, id, null);
                    }
                    catch (Exception e)
                    {
                        // id is set once parsing got that far, so the report names the id when
                        // known and the file name otherwise.
                        Plugin.Log.LogError(tag + ": failed to load '" + path + "': " + e);
                        LoadReport.Record(mod.Id, folderName, LoadOutcome.Rejected,
                            id ?? Path.GetFileName(path), "load error: " + e.Message);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Remembers which ids were injected into one catalog, so they can be told apart from the
    /// game's own entries and removed again on reload.
    /// </summary>
    internal sealed class InjectedTracker
    {
        private readonly HashSet<string> _ids = new HashSet<string>();
        private bool _done;

        public void Add(string id) => _ids.Add(id);
        public bool Contains(string id) => _ids.Contains(id);

        public void RunOnce(Action apply)
        {
            // _done is set before apply runs, so neither a throw nor a re-entrant EnsureLoaded
            // call injects twice.
            if (_done)
                return;
            _done = true;
            apply();
        }

        /// <summary>
        /// Unlike RunOnce this ignores _done and always applies again. remove must drop every
        /// tracked id from the catalog first, or alreadyExists would skip them all on the re-scan.
        /// </summary>
        public void Reload(Action<IReadOnlyCollection<string>> remove, Action apply)
        {
            if (_ids.Count > 0)
            {
                // remove gets the live set, which is cleared as soon as it returns, so it must not
                // keep the reference.
                remove(_ids);
                _ids.Clear();
            }
            apply();
        }
    }

    internal enum LoadOutcome { Injected, Skipped, Rejected }

    /// <summary>
    /// Collects outcomes across all ScanFolder calls; entries build up until Reset is called.
    /// </summary>
    internal static class LoadReport
    {
        private sealed class Entry
        {
            public string ModId;
            public string ContentType;
            public LoadOutcome Outcome;
            public string Id;
            public string Reason;
        }

        private static readonly List<Entry> Entries = new List<Entry>();

        public static void Reset() => Entries.Clear();

        public static void Record(string modId, string contentType, LoadOutcome outcome,
            string id, string reason = null)
        {
            Entries.Add(new Entry
            {
                ModId = modId,
                ContentType = contentType,
                Outcome = outcome,
                Id = id,
                Reason = reason
            });
        }

        public static string BuildReportText()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== Content load report ===");

            // Reading Current scans the plugins folder if no scan has been done yet.
            var mods = ModDiscovery.Current;
            sb.AppendLine("Discovered mods (" + mods.Count + "):");
            foreach (var m in mods)
            {
                string deps = (m.Dependencies != null && m.Dependencies.Length > 0)
                    ? string.Join(", ", m.Dependencies) : null;
                sb.AppendLine("  " + Dash(m.Id) + "  name=" + Dash(m.Name)
                              + "  version=" + Dash(m.Version)
                              + "  dependencies=" + Dash(deps)
                              + "  (" + m.RootDir + ")");
            }

            if (Entries.Count == 0)
            {
                sb.Append("No content files processed yet.");
                return sb.ToString();
            }

            // Known types keep their ContentTypes order and appear only if they have entries; any
            // other type follows in ordinal order. For example, entries for "anomalies" and
            // "boosters" print boosters first.
            IEnumerable<string> typeOrder = ModDiscovery.ContentTypes
                .Where(t => Entries.Any(e => e.ContentType == t))
                .Concat(Entries.Select(e => e.ContentType).Distinct()
                    .Where(t => !ModDiscovery.ContentTypes.Contains(t))
                    .OrderBy(t => t, StringComparer.Ordinal));

            sb.AppendLine("Content:");
            foreach (string type in typeOrder)
            {
                foreach (var g in Entries.Where(e => e.ContentType == type)
                                         .GroupBy(e => e.ModId)
                                         .OrderBy(grp => grp.Key, StringComparer.OrdinalIgnoreCase))
                {
                    sb.AppendLine("  " + type + ": " + g.Key
                                  + " injected=" + g.Count(e => e.Outcome == LoadOutcome.Injected)
                                  + " skipped="  + g.Count(e => e.Outcome == LoadOutcome.Skipped)
                                  + " rejected=" + g.Count(e => e.Outcome == LoadOutcome.Rejected));
                }
            }

            var problems = Entries.Where(e => e.Outcome != LoadOutcome.Injected).ToList();
            if (problems.Count > 0)
            {
                sb.AppendLine("Not loaded:");
                // Example line: "  boosters: somemod 'drill' skipped: already exists in the game
                // catalog".
                foreach (var e in problems)
                    sb.AppendLine("  " + e.ContentType + ": " + e.ModId + " '" + e.Id + "' "
                                  + e.Outcome.ToString().ToLowerInvariant() + ": " + Dash(e.Reason));
            }
            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private static string Dash(string s) => string.IsNullOrWhiteSpace(s) ? "-" : s;
    }

    [HarmonyPatch(typeof(GraveyardOrbit.AnomalyCatalog), "EnsureLoaded")]
    internal static class AnomaliesInjectPatch
    {
        /// <summary>
        /// The catalog keeps its entries in static fields, hence GetValue(null). _all and _byId
        /// must always be edited together.
        /// </summary>
        private static readonly System.Reflection.FieldInfo AllField =
            AccessTools.Field(typeof(GraveyardOrbit.AnomalyCatalog), "_all");
        private static readonly System.Reflection.FieldInfo ByIdField =
            AccessTools.Field(typeof(GraveyardOrbit.AnomalyCatalog), "_byId");
        /// <summary>
        /// Internal so FireAnomalyAliasPatch can tell injected ids from the game's own.
        /// </summary>
        internal static readonly InjectedTracker Tracker = new InjectedTracker();

        /// <summary>
        /// EnsureLoaded may run many times; injection happens only after the first.
        /// </summary>
        private static void Postfix() => Tracker.RunOnce(Apply);

        public static void Reload() => Tracker.Reload(ids =>
        {
            var all = (System.Collections.Generic.List<GraveyardOrbit.AnomalyDef>)AllField.GetValue(null);
            var byId = (System.Collections.Generic.Dictionary<string, GraveyardOrbit.AnomalyDef>)ByIdField.GetValue(null);
            // All three stores are cleared. An id left in _byId would make Apply skip it as
            // already existing.
            all.RemoveAll(a => ids.Contains(a.id));
            foreach (string id in ids)
            {
                byId.Remove(id);
                GraveyardOrbit.AnomalyCatalog.Implemented.Remove(id);
            }
        }, Apply);

        private static void Apply()
        {
            var all = (System.Collections.Generic.List<GraveyardOrbit.AnomalyDef>)AllField.GetValue(null);
            var byId = (System.Collections.Generic.Dictionary<string, GraveyardOrbit.AnomalyDef>)ByIdField.GetValue(null);

            // alreadyExists checks _byId, so an id that matches a built-in anomaly is Skipped.
            ContentInjector.ScanFolder("NewAnomalies", ModDiscovery.Current,
                "anomalies", byId.ContainsKey, BuildFromJson, (def, id) =>
                {
                    all.Add(def);
                    byId[id] = def;
                    Tracker.Add(id);
                    GraveyardOrbit.AnomalyCatalog.Implemented.Add(id);
                    Plugin.Log.LogInfo(string.Format(
                        "NewAnomalies: injected '{0}' (band={1}, charge={2}s, effect={3}s).",
                        id, def.band, def.chargeSecs, def.effectSecs));
                });
        }

        /// <summary>
        /// Never returns null. A chargeSecs or effectSecs value that cannot be read as a number
        /// throws, and ScanFolder records the file as Rejected. Missing values default to 75 and 0
        /// seconds; an absent or non-object "params" gives null.
        /// </summary>
        private static GraveyardOrbit.AnomalyDef BuildFromJson(JObject o, string file)
        {
            return new GraveyardOrbit.AnomalyDef
            {
                id        = (string)o["id"],
                name      = (string)o["name"],
                band      = (string)o["band"],
                blurb     = (string)o["blurb"],
                chargeSecs = (float?)o["chargeSecs"] ?? 75f,
                effectSecs = (float?)o["effectSecs"] ?? 0f,
                p         = o["params"] as JObject
            };
        }
    }

    [HarmonyPatch(typeof(GraveyardOrbit.MiningSortie), "FireAnomaly")]
    internal static class FireAnomalyAliasPatch
    {
        /// <summary>
        /// Ids not injected here fall through to the game's FireAnomaly. Injected ones never reach
        /// it and are played through TriggerWarCry with the anomaly's effectSecs.
        /// </summary>
        private static bool Prefix(string id, ref bool __result)
        {
            if (!AnomaliesInjectPatch.Tracker.Contains(id))
                return true;
            var gs = GraveyardOrbit.GameState.I;
            var def = GraveyardOrbit.AnomalyCatalog.Get(id);
            // Without game state or a catalog entry the call reports failure, and the original is
            // still skipped.
            if (gs == null || def == null)
            {
                __result = false;
                return false;
            }
            float damage = def.P("damage", 5f);
            float rate   = def.P("rate", 2f);
            gs.TriggerWarCry(def.effectSecs, damage, rate);
            Plugin.Log.LogInfo(string.Format(
                "NewAnomalies: fired custom anomaly '{0}' via TriggerWarCry alias (effect={1}s, damage={2}, rate={3}).",
                id, def.effectSecs, damage, rate));
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(GraveyardOrbit.BoosterCatalog), "EnsureLoaded")]
    internal static class BoostersInjectPatch
    {
        private static readonly System.Reflection.FieldInfo AllField =
            AccessTools.Field(typeof(GraveyardOrbit.BoosterCatalog), "_all");
        private static readonly InjectedTracker Tracker = new InjectedTracker();

        private static void Postfix() => Tracker.RunOnce(Apply);

        /// <summary>
        /// Boosters are held only in _all, so removing them there is enough for Apply to add them
        /// again.
        /// </summary>
        public static void Reload() => Tracker.Reload(ids =>
        {
            var all = (System.Collections.Generic.List<GraveyardOrbit.BoosterDef>)AllField.GetValue(null);
            all.RemoveAll(b => ids.Contains(b.id));
        }, Apply);

        private static void Apply()
        {
            var all = (System.Collections.Generic.List<GraveyardOrbit.BoosterDef>)AllField.GetValue(null);
            // The existence check compares ids ordinally and case-sensitively against every
            // booster in _all.
            ContentInjector.ScanFolder("NewBoosters", ModDiscovery.Current,
                "boosters",
                id => System.Linq.Enumerable.Any(all, b => b.id == id),
                BuildFromJson,
                (def, id) =>
                {
                    all.Add(def);
                    Tracker.Add(id);
                    Plugin.Log.LogInfo(string.Format("NewBoosters: injected '{0}' (rarity={1}, stats={2}).",
                        id, def.rarity, string.Join(",", def.stats.Keys)));
                });
        }

        private static GraveyardOrbit.BoosterDef BuildFromJson(JObject o, string file)
        {
            string rarity = (string)o["rarity"];
            // Only the exact lower-case strings "gold" and "rare" are recognised. Anything else,
            // including a missing rarity or "Gold", becomes Common.
            var rarityEnum = rarity == "gold" ? GraveyardOrbit.BoosterRarity.Gold
                : rarity == "rare" ? GraveyardOrbit.BoosterRarity.Rare
                : GraveyardOrbit.BoosterRarity.Common;
            var def = new GraveyardOrbit.BoosterDef
            {
                id = (string)o["id"],
                name = (string)o["name"],
                group = (string)o["group"],
                rarity = rarityEnum
            };
            // A missing or non-object "stats" adds nothing. A value that cannot be cast to float
            // throws and rejects the whole file.
            var stats = o["stats"] as JObject;
            if (stats != null)
                foreach (var prop in stats.Properties())
                    def.stats[prop.Name] = (float)prop.Value;
            return def;
        }
    }
}
