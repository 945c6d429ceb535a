/*
 * Adds quota definitions built from JSON files in each mod's "quotas" folder to QuotaCatalog.All
 * after GameConfig.Load runs, recording each added id in a tracker. Reload passes the tracker a
 * removal of those ids from the catalog along with Apply, so Plugin.ReloadAll can refresh quotas
 * without duplicates.
 */
using System;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;

namespace GraveFramework
{
    [HarmonyPatch(typeof(GraveyardOrbit.GameConfig), "Load")]
    internal static class QuotasInjectPatch
    {
        // Re-injectable: hot-reload strips these defs and re-runs Apply.
        static readonly InjectedTracker Tracker = new InjectedTracker();

        static void Postfix() => Tracker.RunOnce(Apply);

        /// <summary>
        /// Plugin's reflection scan picks this up because it is a static, parameterless Reload
        /// declared on this class.
        /// </summary>
        public static void Reload() => Tracker.Reload(ids => GraveyardOrbit.QuotaCatalog.All.RemoveAll(q => ids.Contains(q.id)), Apply);

        static void Apply()
        {
            ContentInjector.ScanFolder<GraveyardOrbit.QuotaDef>(
                tag: "NewQuotas", mods: ModDiscovery.Current, folderName: "quotas",
                alreadyExists: id => GraveyardOrbit.QuotaCatalog.All.Any(q => q.id == id),
                build: BuildFromJson,
                onAdd: (def, id) =>
                {
                    GraveyardOrbit.QuotaCatalog.All.Add(def);
                    Tracker.Add(id);
                    Plugin.Log.LogInfo($"NewQuotas: injected '{id}' (goal={def.goal}, target={def.target}, reward={def.reward}).");
                });
        }

        static GraveyardOrbit.QuotaDef BuildFromJson(JObject o, string file)
        {
            string id = (string)o["id"];
            string goal = (string)o["goal"];

            // A missing goal gives null, which fails to parse, so the file is skipped like an
            // unknown name.
            if (!Enum.TryParse(goal, out GraveyardOrbit.QuotaGoal g))
            {
                Plugin.Log.LogError($"NewQuotas: '{id}' has unknown goal '{goal}', skipping.");
                return null;
            }

            // Absent numeric fields become 0, reward_roll becomes false, and text falls back to
            // the id.
            return new GraveyardOrbit.QuotaDef
            {
                id = id,
                goal = g,
                target = (int?)o["target"] ?? 0,
                reward = (int?)o["reward"] ?? 0,
                text = (string)o["text"] ?? id,
                materialId = (string)o["material_id"],
                family = (string)o["family"],
                rewardMeta = (string)o["reward_meta"],
                rewardMetaCount = (int?)o["reward_meta_count"] ?? 0,
                rewardRoll = (bool?)o["reward_roll"] ?? false
            };
        }
    }
}
