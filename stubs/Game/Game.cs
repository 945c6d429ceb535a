// Stand-in for the game (namespace GraveyardOrbit), which can't be had here: its config load, its
// catalogs with a few built-in entries of their own, a mining sortie that fires anomalies, the game
// state and the main menu. Only the members the plug-in and the example host use; effects are logged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

namespace GraveyardOrbit
{
    public static class GameConfig
    {
        /// <summary>Loads the game's configuration, its quotas among it.</summary>
        public static void Load()
        {
            if (QuotaCatalog.All.Count > 0) return;
            QuotaCatalog.All.Add(new QuotaDef { id = "mine_ore", goal = QuotaGoal.Mine, target = 40, reward = 100, text = "Mine 40 ore", materialId = "ore" });
            QuotaCatalog.All.Add(new QuotaDef { id = "clear_wrecks", goal = QuotaGoal.Destroy, target = 5, reward = 150, text = "Break up 5 wrecks" });
        }
    }

    public enum QuotaGoal { Mine, Destroy, Survive, Earn }

    public class QuotaDef
    {
        public string id, text, materialId, family, rewardMeta;
        public QuotaGoal goal;
        public int target, reward, rewardMetaCount;
        public bool rewardRoll;
    }

    public static class QuotaCatalog
    {
        public static readonly List<QuotaDef> All = new List<QuotaDef>();
    }

    public class AnomalyDef
    {
        public string id, name, band, blurb;
        public float chargeSecs, effectSecs;
        public JObject p;

        /// <summary>The numeric parameter named key, or def when there is none.</summary>
        public float P(string key, float def) => (float?)p?[key] ?? def;
    }

    public static class AnomalyCatalog
    {
        static readonly List<AnomalyDef> _all = new List<AnomalyDef>();
        static readonly Dictionary<string, AnomalyDef> _byId = new Dictionary<string, AnomalyDef>();
        static bool _loaded;

        /// <summary>Ids whose effect the game can play.</summary>
        public static readonly HashSet<string> Implemented = new HashSet<string>();

        public static AnomalyDef Get(string id)
        {
            EnsureLoaded();
            return id != null && _byId.TryGetValue(id, out var def) ? def : null;
        }

        public static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            foreach (var def in new[]
            {
                new AnomalyDef { id = "solar_flare", name = "Solar Flare", band = "outer", chargeSecs = 60f, effectSecs = 8f },
                new AnomalyDef { id = "ion_storm", name = "Ion Storm", band = "inner", chargeSecs = 90f, effectSecs = 12f },
            })
            {
                _all.Add(def);
                _byId[def.id] = def;
                Implemented.Add(def.id);
            }
        }
    }

    public class MiningSortie
    {
        /// <summary>Plays one of the game's own anomalies; false for an id it has no effect for.</summary>
        public bool FireAnomaly(string id)
        {
            switch (id)
            {
                case "solar_flare":
                    Console.WriteLine("[Game] Solar flare: shields drained.");
                    return true;
                case "ion_storm":
                    Console.WriteLine("[Game] Ion storm: scanners jammed.");
                    return true;
                default:
                    return false;
            }
        }
    }

    public class GameState
    {
        public static GameState I { get; private set; }

        public GameState() { I = this; }

        public void TriggerWarCry(float effectSecs, float damage, float rate) =>
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "[Game] TriggerWarCry: {0}s, damage {1}, rate {2}.", effectSecs, damage, rate));
    }

    public enum BoosterRarity { Common, Rare, Gold }

    public class BoosterDef
    {
        public string id, name, group;
        public BoosterRarity rarity;
        public Dictionary<string, float> stats = new Dictionary<string, float>();
    }

    public static class BoosterCatalog
    {
        static readonly List<BoosterDef> _all = new List<BoosterDef>();

        public static void EnsureLoaded()
        {
            if (_all.Count > 0) return;
            _all.Add(new BoosterDef { id = "overclock", name = "Overclock", group = "drill", stats = { ["drillSpeed"] = 0.2f } });
            _all.Add(new BoosterDef { id = "golden_hull", name = "Golden Hull", group = "hull", rarity = BoosterRarity.Gold, stats = { ["armor"] = 3f } });
        }
    }

    public static class ModCatalog
    {
        public class ModDef
        {
            public string id, name, arm, kind, legacy, blurb, perCopy, glyph;
            public int col, row, tier;
            public string[] fits = new string[0];
            public string[] parents = new string[0];
            public Dictionary<string, int> price = new Dictionary<string, int>();
            public Dictionary<string, float> param = new Dictionary<string, float>();
            public Dictionary<string, string> sparam = new Dictionary<string, string>();
        }

        static readonly List<ModDef> _all = new List<ModDef>();
        static readonly Dictionary<string, ModDef> _byId = new Dictionary<string, ModDef>();

        public static int TierOfRow(int row) => row < 0 ? 0 : row / 2 + 1;

        public static void EnsureLoaded()
        {
            if (_all.Count > 0) return;
            foreach (var d in new[]
            {
                new ModDef { id = "core_frame", name = "Core Frame", arm = "core", kind = "frame", row = 0, col = 0 },
                new ModDef { id = "drill_head", name = "Drill Head", arm = "drill", kind = "tool", row = 1, col = 0, parents = new[] { "core_frame" } },
            })
            {
                d.tier = TierOfRow(d.row);
                _all.Add(d);
                _byId[d.id] = d;
            }
        }

        /// <summary>Why the def can't go into the catalog, or null when it can.</summary>
        static string Validate(ModDef d)
        {
            if (string.IsNullOrWhiteSpace(d.name)) return "no name";
            if (d.row < 0 || d.col < 0) return "no grid position";
            return null;
        }

        /// <summary>Checks the whole upgrade graph: every parent must be a mod in the catalog.</summary>
        static void ValidateGraph()
        {
            var problems = _all.SelectMany(d => d.parents.Where(p => !_byId.ContainsKey(p))
                .Select(p => "'" + d.id + "' needs unknown parent '" + p + "'")).ToList();
            Console.WriteLine("[Game] ModCatalog graph: " + _all.Count + " mods, " + problems.Count + " problem(s).");
            foreach (var problem in problems) Console.WriteLine("[Game]   " + problem);
        }
    }

    public class MainMenuController
    {
        public VisualElement Root { get; private set; }

        /// <summary>Builds the main menu afresh.</summary>
        public void Show()
        {
            Root = new VisualElement { name = "MainMenu" };
            var menu = new VisualElement { name = "MenuRoot" };
            menu.Add(UI.MetaUi.Key(Loc.T("menu.play", "PLAY"), () => Console.WriteLine("[Game] PLAY: a sortie would start here."), 170f, UI.MetaUi.Blue));
            Root.Add(menu);
        }
    }

    public static class Loc
    {
        /// <summary>The text for key in the current language; no language tables ship here, so the fallback.</summary>
        public static string T(string key, string fallback) => fallback;

        /// <summary>T, with each {name} filled in from args.</summary>
        public static string F(string key, string fallback, params (string name, object value)[] args)
        {
            string text = T(key, fallback);
            foreach (var (name, value) in args)
                text = text.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.InvariantCulture));
            return text;
        }
    }
}
