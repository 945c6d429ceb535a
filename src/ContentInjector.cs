/*
 * Loads modded content from JSON into the game's anomaly, booster and mod catalogs, reports how
 * each file fared, and adds a main-menu page listing the discovered mods. Harmony postfixes on
 * each catalog's EnsureLoaded call ScanFolder over ModDiscovery.Current. ScanFolder parses each
 * file, checks its id, builds a def through a per-catalog callback and hands it to an onAdd
 * callback that writes into the catalog's private collections through reflection. Each patch keeps
 * an InjectedTracker, so injection runs once per tracker and Reload can strip exactly the injected
 * ids before scanning again. Every file's outcome goes to LoadReport, whose BuildReportText turns
 * it into a summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveFramework
{
    internal static class ContentInjector
    {
        /// <summary>
        /// Walks the mods in the given order and reads every *.json under
        /// &lt;RootDir&gt;/content/&lt;folderName&gt;, except names ending in skipSuffix (matched
        /// case-insensitively). For each file it requires an id, rejects an id that an earlier mod
        /// in this call already injected, and skips ids for which alreadyExists returns true. It
        /// then calls build; a null def counts as rejected. Only a def that passes all checks
        /// reaches onAdd. Exactly one LoadReport entry is recorded per file that is not skipped by
        /// suffix, and any exception is logged and recorded as rejected, so one bad file never
        /// stops the scan.
        /// </summary>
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
            // Maps each id injected in this call to the mod that added it. Because ModDiscovery
            // sorts mods by id, the first mod in that order keeps a contested id. A repeat of an
            // id within the same mod passes this check, and is then caught by alreadyExists only
            // if onAdd makes that id visible to it.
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
                    if (skipSuffix != null && path.EndsWith(skipSuffix, StringComparison.OrdinalIgnoreCase))
                        continue;
                    string id = null;
                    try
                    {
                        JObject o = JObject.Parse(File.ReadAllText(path));
                        // A missing "id" casts to null and is rejected just below. A non-string
                        // value such as an object throws and is reported through the catch as a
                        // load error.
                        id = (string)o["id"];
                        if (string.IsNullOrEmpty(id))
                        {
                            Plugin.Log.LogError(tag + ": '" + path + "' has no 'id', skipping.");
                            LoadReport.Record(mod.Id, folderName, LoadOutcome.Rejected,
                                Path.GetFileName(path), "no 'id'");
                            continue;
                        }
                        string claimedBy;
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
                        TDef def = build(o, path);
                        if (def == null)
                        {
                            LoadReport.Record(mod.Id, folderName, LoadOutcome.Rejected, id,
                                "failed validation (see log above)");
                            continue;
                        }
                        onAdd(def, id);
                        // Recorded only after onAdd returns, so an exception inside onAdd leaves
                        // the id unclaimed and reports the file as rejected.
                        claimedIds[id] = mod.Id;
                        LoadReport.Record(mod.Id, folderName, LoadOutcome.Injected, id, null);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError(tag + ": failed to load '" + path + "': " + e);
                        LoadReport.Record(mod.Id, folderName, LoadOutcome.Rejected,
                            id ?? Path.GetFileName(path), "load error: " + e.Message);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Remembers the ids one patch has injected and guards its first injection. RunOnce works only
    /// until its first call, while Reload can run any number of times.
    /// </summary>
    internal sealed class InjectedTracker
    {
        private readonly HashSet<string> _ids = new HashSet<string>();
        private bool _done;

        public void Add(string id) => _ids.Add(id);
        public bool Contains(string id) => _ids.Contains(id);

        public void RunOnce(Action apply)
        {
            if (_done)
                return;
            // Set before apply runs, so an apply that throws is not retried by a later RunOnce.
            _done = true;
            apply();
        }

        /// <summary>
        /// Hands the recorded ids to remove, clears them, then calls apply, which is expected to
        /// re-add ids through Add. With nothing recorded, remove is not called at all. Reload does
        /// not check or set the RunOnce guard.
        /// </summary>
        public void Reload(Action<IReadOnlyCollection<string>> remove, Action apply)
        {
            if (_ids.Count > 0)
            {
                remove(_ids);
                _ids.Clear();
            }
            apply();
        }
    }

    internal enum LoadOutcome { Injected, Skipped, Rejected }

    /// <summary>
    /// Static list of per-file load outcomes that persists until Reset is called, so entries from
    /// every scan since then are included in the report.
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

        /// <summary>
        /// The report lists every discovered mod first, then per-type and per-mod outcome counts,
        /// then one line for each entry that was not injected. With no entries it stops after the
        /// mod list.
        /// </summary>
        public static string BuildReportText()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== Content load report ===");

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

            // Known types that have entries come first, in ContentTypes order, then any other
            // recorded types in ordinal order. For example, entries for "quotas", "boosters" and
            // "extra" are listed as boosters, quotas, extra.
            IEnumerable<string> typeOrder = ModDiscovery.ContentTypes
                .Where(t => Entries.Any(e => e.ContentType == t))
                .Concat(Entries.Select(e => e.ContentType).Distinct()
                    .Where(t => !ModDiscovery.ContentTypes.Contains(t))
                    .OrderBy(t => t, StringComparer.Ordinal));

            sb.AppendLine("Content:");
            foreach (string type in typeOrder)
            {
                // Within a type, one line per mod, sorted by id ignoring case. For example, three
                // booster entries from one mod with outcomes Injected, Injected and Rejected print
                // injected=2 skipped=0 rejected=1.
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
                foreach (var e in problems)
                    sb.AppendLine("  " + e.ContentType + ": " + e.ModId + " '" + e.Id + "' "
                                  + e.Outcome.ToString().ToLowerInvariant() + ": " + Dash(e.Reason));
            }
            // TrimEnd drops the newline that AppendLine leaves after the last line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Prints "-" for null, empty or whitespace values so the columns stay readable.
        /// </summary>
        private static string Dash(string s) => string.IsNullOrWhiteSpace(s) ? "-" : s;
    }

    [HarmonyPatch(typeof(GraveyardOrbit.AnomalyCatalog), "EnsureLoaded")]
    internal static class AnomaliesInjectPatch
    {
        /// <summary>
        /// Reflection handles on the catalog's private static list and dictionary. Both are read
        /// with GetValue(null), so the fields must be static.
        /// </summary>
        private static readonly System.Reflection.FieldInfo AllField =
            AccessTools.Field(typeof(GraveyardOrbit.AnomalyCatalog), "_all");
        private static readonly System.Reflection.FieldInfo ByIdField =
            AccessTools.Field(typeof(GraveyardOrbit.AnomalyCatalog), "_byId");
        /// <summary>
        /// Internal rather than private because FireAnomalyAliasPatch uses it to tell injected
        /// anomalies apart from built-in ones.
        /// </summary>
        internal static readonly InjectedTracker Tracker = new InjectedTracker();

        private static void Postfix() => Tracker.RunOnce(Apply);

        /// <summary>
        /// Removes injected ids from the list, the dictionary and AnomalyCatalog.Implemented, which
        /// are the three places Apply adds them to, before scanning again.
        /// </summary>
        public static void Reload() => Tracker.Reload(ids =>
        {
            var all = (List<GraveyardOrbit.AnomalyDef>)AllField.GetValue(null);
            var byId = (Dictionary<string, GraveyardOrbit.AnomalyDef>)ByIdField.GetValue(null);
            all.RemoveAll(a => ids.Contains(a.id));
            foreach (string id in ids)
            {
                byId.Remove(id);
                GraveyardOrbit.AnomalyCatalog.Implemented.Remove(id);
            }
        }, Apply);

        private static void Apply()
        {
            var all = (List<GraveyardOrbit.AnomalyDef>)AllField.GetValue(null);
            var byId = (Dictionary<string, GraveyardOrbit.AnomalyDef>)ByIdField.GetValue(null);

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
        /// Never returns null, so anomalies are never rejected for failed validation. chargeSecs
        /// defaults to 75 and effectSecs to 0. A value that cannot convert throws, and ScanFolder
        /// records that as a load error. A "params" value that is not an object leaves p null.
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
        /// Ids the tracker doesn't know return true so the original FireAnomaly runs. Injected ids
        /// skip the original and set __result themselves: false if there is no game state or def,
        /// otherwise true after calling TriggerWarCry with the def's effect duration and its
        /// "damage" and "rate" params, with 5 and 2 passed as fallbacks.
        /// </summary>
        private static bool Prefix(string id, ref bool __result)
        {
            if (!AnomaliesInjectPatch.Tracker.Contains(id))
                return true;
            var gs = GraveyardOrbit.GameState.I;
            var def = GraveyardOrbit.AnomalyCatalog.Get(id);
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
        /// <summary>
        /// Private here, unlike the anomaly tracker, because nothing outside this patch checks
        /// booster ids.
        /// </summary>
        private static readonly InjectedTracker Tracker = new InjectedTracker();

        private static void Postfix() => Tracker.RunOnce(Apply);

        /// <summary>
        /// Boosters live only in the list, so removal is a single RemoveAll over the injected ids.
        /// </summary>
        public static void Reload() => Tracker.Reload(ids =>
        {
            var all = (List<GraveyardOrbit.BoosterDef>)AllField.GetValue(null);
            all.RemoveAll(b => ids.Contains(b.id));
        }, Apply);

        private static void Apply()
        {
            var all = (List<GraveyardOrbit.BoosterDef>)AllField.GetValue(null);
            ContentInjector.ScanFolder("NewBoosters", ModDiscovery.Current,
                "boosters",
                id => all.Any(b => b.id == id),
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
            // Matching is case-sensitive: "gold" and "rare" map to their tiers, and any other
            // value, including "Gold" or a missing key, becomes Common.
            string rarity = (string)o["rarity"];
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
            // Each stats property is cast to float, so a non-numeric value throws and the whole
            // file is recorded as a load error. A later key with the same name overwrites an
            // earlier one.
            var stats = o["stats"] as JObject;
            if (stats != null)
                foreach (var prop in stats.Properties())
                    def.stats[prop.Name] = (float)prop.Value;
            return def;
        }
    }

    [HarmonyPatch(typeof(GraveyardOrbit.ModCatalog), "EnsureLoaded")]
    internal static class ModsInjectPatch
    {
        static readonly System.Reflection.FieldInfo AllField =
            AccessTools.Field(typeof(GraveyardOrbit.ModCatalog), "_all");
        static readonly System.Reflection.FieldInfo ByIdField =
            AccessTools.Field(typeof(GraveyardOrbit.ModCatalog), "_byId");
        /// <summary>
        /// Per-def check, invoked from BuildFromJson. It returns an error string, or null when the
        /// def is acceptable.
        /// </summary>
        static readonly System.Reflection.MethodInfo ValidateMethod =
            AccessTools.Method(typeof(GraveyardOrbit.ModCatalog), "Validate");
        // Whole-catalog validation, run after new defs have been added.
        static readonly System.Reflection.MethodInfo ValidateGraphMethod =
            AccessTools.Method(typeof(GraveyardOrbit.ModCatalog), "ValidateGraph");

        // Re-injectable: hot-reload strips these defs and re-runs Apply.
        static readonly InjectedTracker Tracker = new InjectedTracker();

        /// <summary>
        /// Injection goes through the tracker because onAdd records each id with Tracker.Add,
        /// and Reload uses those ids to strip exactly what was injected.
        /// </summary>
        static void Postfix() => Tracker.RunOnce(Apply);

        /// <summary>
        /// RemoveInjected does not re-run ValidateGraph itself. Apply runs it again only if the
        /// rescan adds at least one def.
        /// </summary>
        public static void Reload() => Tracker.Reload(RemoveInjected, Apply);

        static void RemoveInjected(IReadOnlyCollection<string> ids)
        {
            var all = (List<GraveyardOrbit.ModCatalog.ModDef>)AllField.GetValue(null);
            var byId = (Dictionary<string, GraveyardOrbit.ModCatalog.ModDef>)ByIdField.GetValue(null);
            all.RemoveAll(d => ids.Contains(d.id));
            foreach (var id in ids) byId.Remove(id);
        }

        static void Apply()
        {
            var all = (List<GraveyardOrbit.ModCatalog.ModDef>)AllField.GetValue(null);
            var byId = (Dictionary<string, GraveyardOrbit.ModCatalog.ModDef>)ByIdField.GetValue(null);
            // Captured and set by onAdd so the graph is validated once, after the whole folder is
            // scanned, and not for each def.
            bool added = false;

            ContentInjector.ScanFolder<GraveyardOrbit.ModCatalog.ModDef>(
                tag: "NewMods", mods: ModDiscovery.Current, folderName: "mods",
                alreadyExists: byId.ContainsKey,
                build: BuildFromJson,
                onAdd: (def, id) =>
                {
                    all.Add(def);
                    byId[id] = def;
                    Tracker.Add(id);
                    added = true;
                    Plugin.Log.LogInfo(string.Format(
                        "NewMods: injected '{0}' (arm={1}, kind={2}, row={3}, col={4}).",
                        id, def.arm, def.kind, def.row, def.col));
                });

            if (added)
                ValidateGraphMethod.Invoke(null, null);
        }

        /// <summary>
        /// col and row default to -1, and tier is derived from row through TierOfRow. fits and
        /// parents are set only when present as arrays. String params go to sparam and numeric
        /// params to param. Booleans, arrays and objects are dropped. The def is returned only when
        /// Validate yields null; otherwise null marks it rejected in ScanFolder.
        /// </summary>
        static GraveyardOrbit.ModCatalog.ModDef BuildFromJson(JObject o, string file)
        {
            var d = new GraveyardOrbit.ModCatalog.ModDef
            {
                id = (string)o["id"],
                name = (string)o["name"],
                arm = (string)o["arm"],
                kind = (string)o["kind"],
                legacy = (string)o["legacy"],
                blurb = (string)o["blurb"] ?? "",
                perCopy = (string)o["perCopy"] ?? "",
                glyph = (string)o["glyph"],
                col = (int?)o["col"] ?? -1,
                row = (int?)o["row"] ?? -1
            };
            d.tier = GraveyardOrbit.ModCatalog.TierOfRow(d.row);

            if (o["fits"] is JArray fits)
            {
                d.fits = new string[fits.Count];
                for (int i = 0; i < fits.Count; i++) d.fits[i] = (string)fits[i];
            }
            if (o["parents"] is JArray parents)
            {
                d.parents = new string[parents.Count];
                for (int i = 0; i < parents.Count; i++) d.parents[i] = (string)parents[i];
            }
            if (o["price"] is JObject price)
            {
                foreach (var p in price.Properties()) d.price[p.Name] = (int)p.Value;
            }
            if (o["params"] is JObject prms)
            {
                foreach (var p in prms.Properties())
                {
                    if (p.Value.Type == JTokenType.String) d.sparam[p.Name] = (string)p.Value;
                    else if (p.Value.Type == JTokenType.Integer || p.Value.Type == JTokenType.Float)
                        d.param[p.Name] = (float)p.Value;
                }
            }

            var err = (string)ValidateMethod.Invoke(null, new object[] { d });
            if (err != null)
            {
                Plugin.Log.LogError("NewMods: '" + d.id + "' invalid (" + err + "), skipping (" + file + ").");
                return null;
            }
            return d;
        }
    }

    // Mods main-menu page: an entry button on MainMenuController opens a panel
    // listing every discovered BepInEx plugin (name / version / description /
    // dependencies), built with the game's MetaUi/ModalKit UI kit.
    [HarmonyPatch(typeof(GraveyardOrbit.MainMenuController), "Show")]
    internal static class ModsMenuPatch
    {
        const string ButtonName = "GraveFramework_ModsBtn";
        const string ModalName = "GraveFramework_ModsModal";

        /// <summary>
        /// Looked up through Loc on every access, so the labels follow the current language.
        /// </summary>
        static string ReloadedLabel => GraveyardOrbit.Loc.T("graveframework.mods_menu.reloaded", "RELOADED");
        static string ReloadLabel => GraveyardOrbit.Loc.T("graveframework.mods_menu.reload_button", "RELOAD MODS");

        static void Postfix(GraveyardOrbit.MainMenuController __instance)
        {
            var root = __instance.Root;
            if (root == null) return;
            // Falls back to the root when no "MenuRoot" element exists.
            var host = root.Q<VisualElement>("MenuRoot") ?? root;

            // The count in the label is taken once, when the menu is shown. The reload handler in
            // OpenPanel updates it afterwards.
            var key = GraveyardOrbit.UI.MetaUi.Key(
                GraveyardOrbit.Loc.F("graveframework.mods_menu.button", "MODS ({count})", ("count", ModDiscovery.Current.Count)),
                () => OpenPanel(root), 170f, GraveyardOrbit.UI.MetaUi.Blue);
            key.name = ButtonName;
            key.style.position = Position.Absolute;
            key.style.top = 40f;
            key.style.right = 40f;
            host.Add(key);
        }

        static void OpenPanel(VisualElement root)
        {
            // The modal is found by name, so a second click while it is open does nothing. Close
            // removes it, and the panel can then be opened again.
            if (root.Q<VisualElement>(ModalName) != null) return;

            var pal = new GraveyardOrbit.UI.ModalKit.Palette(GraveyardOrbit.UI.MetaUi.Blue);
            var dim = new VisualElement { name = ModalName };
            dim.style.position = Position.Absolute;
            dim.style.left = 0; dim.style.top = 0; dim.style.right = 0; dim.style.bottom = 0;
            dim.style.alignItems = Align.Center;
            dim.style.justifyContent = Justify.Center;
            // Full-screen overlay with 70% black that centres the card and covers the menu behind
            // it.
            dim.style.backgroundColor = new Color(0f, 0f, 0f, 0.70f);

            const float PanelW = 820f;
            var card = GraveyardOrbit.UI.ModalKit.DoorCard(
                PanelW, pal, GraveyardOrbit.Loc.T("graveframework.mods_menu.title", "Installed Mods"),
                34f, out var body, out var keyrow);

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.style.maxHeight = 560f;
            body.Add(scroll);

            // Rebuilds the list from ModDiscovery.Current each time it runs, so calling it after a
            // reload shows the rescanned mods.
            void Refresh()
            {
                scroll.Clear();
                var mods = ModDiscovery.Current;
                if (mods.Count == 0)
                {
                    scroll.Add(GraveyardOrbit.UI.ModalKit.Copy(
                        GraveyardOrbit.Loc.T("graveframework.mods_menu.empty", "No mods found in BepInEx/plugins."),
                        18f, false, 0.88f));
                    return;
                }
                foreach (var mod in mods) scroll.Add(ModRow(mod, pal.accent));
            }
            Refresh();
            GraveyardOrbit.UI.MetaUi.AccentScroll(scroll,
                new Color(1f, 1f, 1f, 0.06f),
                GraveyardOrbit.UI.ModalKit.Over(pal.accent, 0.45f),
                GraveyardOrbit.UI.ModalKit.Over(pal.accent, 0.75f));

            // Declared first and then assigned so the click lambda can refer to its own button to
            // change the label.
            VisualElement reloadKey = null;
            reloadKey = GraveyardOrbit.UI.ModalKit.DoorKey(
                ReloadLabel,
                () =>
                {
                    Plugin.ReloadAll();
                    Refresh();

                    // Keep the entry button's "MODS (n)" count current too —
                    // it was baked at open time.
                    var entryBtn = root.Q<VisualElement>(ButtonName)?.Q<Button>();
                    if (entryBtn != null)
                        entryBtn.text = GraveyardOrbit.Loc.F(
                            "graveframework.mods_menu.button", "MODS ({count})",
                            ("count", ModDiscovery.Current.Count));

                    var label = reloadKey?.Q<Label>("modal-key-label");
                    if (label != null)
                    {
                        label.text = ReloadedLabel;
                        // ExecuteLater takes milliseconds, so the label shows the "reloaded" text
                        // for about 1.2 seconds before going back.
                        reloadKey.schedule.Execute(() => label.text = ReloadLabel).ExecuteLater(1200);
                    }
                }, pal);
            reloadKey.style.marginRight = GraveyardOrbit.UI.ModalKit.S(16f);
            keyrow.Add(reloadKey);
            keyrow.Add(GraveyardOrbit.UI.ModalKit.DoorKey(GraveyardOrbit.Loc.T("common.words.close", "CLOSE"), () => dim.RemoveFromHierarchy(), pal, primary: true));

            dim.Add(card);
            dim.AddToClassList("pad-modal");
            // Gamepad back and the close key both remove the overlay, which lets OpenPanel's name
            // check allow the panel to open again.
            GraveyardOrbit.UI.PadNav.SetModalBack(dim, () => dim.RemoveFromHierarchy());
            root.Add(dim);
            GraveyardOrbit.UI.UiSfx.Wire(dim);
        }

        static VisualElement ModRow(DiscoveredMod mod, Color accent)
        {
            // The row receives pointer events for the hover repaint, which switches the slab
            // between 0.45 and 0.85, while its header ignores picking.
            var row = new VisualElement { pickingMode = PickingMode.Position };
            row.style.marginBottom = 10f;
            row.style.paddingLeft = row.style.paddingRight = 22f;
            row.style.paddingTop = row.style.paddingBottom = 14f;
            var frame = GraveyardOrbit.UI.MetaUi.Slab(row, accent, false, 13f, 2f);
            GraveyardOrbit.UI.MetaUi.PaintSlab(frame, accent, false, 0.45f);
            row.RegisterCallback<PointerEnterEvent>(_ => GraveyardOrbit.UI.MetaUi.PaintSlab(frame, accent, false, 0.85f));
            row.RegisterCallback<PointerLeaveEvent>(_ => GraveyardOrbit.UI.MetaUi.PaintSlab(frame, accent, false, 0.45f));
            GraveyardOrbit.UI.MetaUi.Lift(row);

            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.style.flexDirection = FlexDirection.Row;
            head.style.justifyContent = Justify.SpaceBetween;
            // Uses the folder id when the manifest gives no name.
            string title = string.IsNullOrWhiteSpace(mod.Name) ? mod.Id : mod.Name;
            head.Add(GraveyardOrbit.UI.MetaUi.Text(title.ToUpperInvariant(), GraveyardOrbit.UI.MetaUi.Face.Display, 22f, GraveyardOrbit.UI.MetaUi.TextTone(accent), 2f));
            if (!string.IsNullOrWhiteSpace(mod.Version))
                head.Add(GraveyardOrbit.UI.MetaUi.Text(GraveyardOrbit.Loc.F("graveframework.mods_menu.version", "v{version}", ("version", mod.Version)), GraveyardOrbit.UI.MetaUi.Face.Body, 16f, GraveyardOrbit.UI.MetaUi.Fade(GraveyardOrbit.UI.MetaUi.Ink, 0.6f)));
            row.Add(head);

            if (!string.IsNullOrWhiteSpace(mod.Description))
                row.Add(GraveyardOrbit.UI.ModalKit.Copy(mod.Description, 16f, false, 0.80f));

            if (mod.Dependencies != null && mod.Dependencies.Length > 0)
                row.Add(GraveyardOrbit.UI.MetaUi.Text(GraveyardOrbit.Loc.F("graveframework.mods_menu.requires", "Requires: {deps}", ("deps", string.Join(", ", mod.Dependencies))), GraveyardOrbit.UI.MetaUi.Face.Body, 14f, GraveyardOrbit.UI.MetaUi.Fade(GraveyardOrbit.UI.MetaUi.Ink, 0.5f), italic: true));

            return row;
        }
    }
}
