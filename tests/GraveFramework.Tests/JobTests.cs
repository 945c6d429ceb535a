using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using HarmonyLib;
using UnityEngine.UIElements;
using Xunit;

namespace GraveFramework.Tests
{
    /// <summary>One test a job of the plug-in, run through its patches on the game stand-in.</summary>
    [Collection("game")]
    public class JobTests
    {
        /// <summary>
        /// Supplies the boot snapshot and boot log shared by the whole collection.
        /// </summary>
        readonly Game _game;

        public JobTests(Game game)
        {
            _game = game;
            // Draining here means each test sees only the log it produces itself.
            Game.TakeLog();
        }

        [Fact]
        public void Awake_sets_the_log_and_applies_every_patch()
        {
            Assert.NotNull(Plugin.Log);
            // Keeps only the methods with a patch owned by the plug-in's GUID, named Type.Method
            // and sorted, so patch order doesn't matter.
            var patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid))
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
            Assert.Equal(new[] { "AnomalyCatalog.EnsureLoaded", "BoosterCatalog.EnsureLoaded", "GameConfig.Load",
                "MainMenuController.Show", "MiningSortie.FireAnomaly", "ModCatalog.EnsureLoaded" }, patched);
        }

        [Fact]
        public void Discovery_reads_the_manifest_and_sorts_mods_by_id()
        {
            var mods = ModDiscovery.Current;
            // Ids come out sorted, so mods[1] is BaseMod.
            Assert.Equal(new[] { "AlphaMod", "BaseMod" }, mods.Select(m => m.Id));
            var mod = mods[1];
            Assert.Equal(("Base Mod", "1.0.0", "https://example.org/base", "Test content."), (mod.Name, mod.Version, mod.WebsiteUrl, mod.Description));
            // The blank " " entry from the manifest is dropped.
            Assert.Equal(new[] { "Lib-1.0.0" }, mod.Dependencies);
            Assert.Equal(Path.Combine(Game.PluginsDir, "BaseMod"), mod.RootDir);
            // AlphaMod has no manifest, so its name is empty.
            Assert.Equal("", mods[0].Name);
        }

        [Fact]
        public void Boot_report_is_logged_once_two_seconds_after_the_first_Update()
        {
            // A fresh plug-in, so the timer starts at this instance's first Update.
            var plugin = new Plugin();
            Game.Update(plugin);
            Assert.DoesNotContain("load report", Game.TakeLog());
            // 2.1 s is just past the two seconds the report waits for.
            Thread.Sleep(2100);
            Game.Update(plugin);
            Game.Update(plugin);
            string log = Game.TakeLog();
            // Splitting on the heading and dropping the first piece leaves one piece per report,
            // so exactly one means the later Updates did not log it again.
            Assert.Single(log.Split("=== Content load report ===")[1..]);
            // The count of 2 is AlphaMod and BaseMod; the Content lines are the non-blank lines
            // after "Content:".
            Assert.Contains("Discovered mods (2):", log);
            // Sections follow the content types' order, whatever order the injectors ran in.
            Assert.Equal(new[] { "mods: BaseMod injected=1 skipped=0 rejected=0", "boosters: AlphaMod injected=2 skipped=0 rejected=0",
                    "boosters: BaseMod injected=1 skipped=0 rejected=0", "anomalies: BaseMod injected=1 skipped=0 rejected=0",
                    "quotas: BaseMod injected=1 skipped=0 rejected=0" },
                log.Split('\n').Select(l => l.Trim()).SkipWhile(l => l != "Content:").Skip(1).Where(l => l != ""));
        }

        [Fact]
        public void Quotas_are_appended_after_GameConfig_Load()
        {
            // The game's two quotas keep their place and the mod quota is appended after them.
            Assert.Equal(new[] { "mine_ore", "clear_wrecks", "base_quota" }, _game.BootIds["quotas"]);
            var q = QuotaCatalog.All.Single(x => x.id == "base_quota");
            // The JSON gives no text, so text equals the id; the goal string "Survive" maps to
            // QuotaGoal.Survive.
            Assert.Equal((QuotaGoal.Survive, 3, 50, "base_quota", "ice", "core", 2, true),
                (q.goal, q.target, q.reward, q.text, q.materialId, q.rewardMeta, q.rewardMetaCount, q.rewardRoll));
        }

        [Fact]
        public void Anomalies_join_all_three_stores_after_EnsureLoaded()
        {
            foreach (string store in new[] { "anomalies", "anomaliesById", "implemented" })
                Assert.Contains("base_anomaly", _game.BootIds[store]);
            var a = AnomalyCatalog.Get("base_anomaly");
            // a.json sets no charge time, yet 75 is expected, so a default applies; the 6 comes
            // from effectSecs in the file.
            Assert.Equal(("Base Pulse", 75f, 6f), (a.name, a.chargeSecs, a.effectSecs));
        }

        [Fact]
        public void Firing_a_custom_anomaly_plays_the_war_cry_and_the_games_own_reach_the_game()
        {
            var sortie = new MiningSortie();
            Assert.True(sortie.FireAnomaly("base_anomaly"));
            // The line carries effectSecs 6 and the params damage 9 and rate 1.5 from a.json.
            Assert.Contains("[Game] TriggerWarCry: 6s, damage 9, rate 1.5.", Game.TakeLog());
            // solar_flare is the game's own anomaly, so its own handler runs and the war cry does
            // not.
            Assert.True(sortie.FireAnomaly("solar_flare"));
            string log = Game.TakeLog();
            Assert.Contains("[Game] Solar flare", log);
            Assert.DoesNotContain("TriggerWarCry", log);
            Assert.False(sortie.FireAnomaly("no_such_anomaly"));
        }

        [Fact]
        public void Boosters_get_their_rarity_and_stats()
        {
            // Only the game's first two boosters are compared in place; the mod boosters are
            // sorted first, so their order doesn't matter.
            Assert.Equal(new[] { "overclock", "golden_hull", "alpha_rare", "alpha_upper", "base_booster" },
                _game.BootIds["boosters"].Take(2).Concat(_game.BootIds["boosters"].Skip(2).OrderBy(id => id)));
            var all = Game.Private<List<BoosterDef>>(typeof(BoosterCatalog), "_all").ToDictionary(b => b.id);
            Assert.Equal(BoosterRarity.Gold, all["base_booster"].rarity);
            Assert.Equal(new Dictionary<string, float> { ["armor"] = 2f, ["speed"] = 0.5f }, all["base_booster"].stats);
            // Only the exact lower-case names count; anything else is Common.
            Assert.Equal(BoosterRarity.Rare, all["alpha_rare"].rarity);
            Assert.Equal(BoosterRarity.Common, all["alpha_upper"].rarity);
        }

        [Fact]
        public void Mods_are_validated_added_to_both_stores_and_the_graph_checked_once()
        {
            Assert.Contains("base_mod", _game.BootIds["mods"]);
            Assert.Contains("base_mod", _game.BootIds["modsById"]);
            // The graph check's line appears exactly once in the whole boot log.
            Assert.Single(_game.BootLog.Split("[Game] ModCatalog graph: 3 mods, 0 problem(s).")[1..]);
            var d = Game.Private<Dictionary<string, ModCatalog.ModDef>>(typeof(ModCatalog), "_byId")["base_mod"];
            // The JSON gives no blurb, so it is ""; the tier is taken from row 3 through
            // TierOfRow.
            Assert.Equal((ModCatalog.TierOfRow(3), "", 5), (d.tier, d.blurb, d.price["ore"]));
            Assert.Equal(new[] { "drill_head" }, d.parents);
            // Numbers go to param, strings to sparam, anything else is dropped.
            Assert.Equal(new Dictionary<string, float> { ["dmg"] = 3f }, d.param);
            Assert.Equal(new Dictionary<string, string> { ["element"] = "ice" }, d.sparam);
        }

        [Fact]
        public void Mods_page_lists_the_mods_and_closes_by_CLOSE_and_by_back()
        {
            var menu = new MainMenuController();
            menu.Show();
            // The key button is expected inside MenuRoot.
            var key = menu.Root.Q<VisualElement>("MenuRoot").Q<Button>("GraveFramework_ModsBtn");
            // The 2 is the count of discovered mods.
            Assert.Equal("MODS (2)", key.text);

            key.Click();
            var texts = Texts(menu.Root);
            Assert.Contains("Installed Mods", texts);
            // With no manifest name, AlphaMod shows its id in capitals; the slice ends at the
            // RELOAD MODS button.
            Assert.Equal(new[] { "ALPHAMOD", "BASE MOD", "v1.0.0", "Test content.", "Requires: Lib-1.0.0" },
                texts.SkipWhile(t => t != "ALPHAMOD").TakeWhile(t => t != "RELOAD MODS"));
            // A second click while the page is open leaves still just one page.
            key.Click();
            Assert.Single(Texts(menu.Root), t => t == "Installed Mods");

            // CLOSE removes the modal; it is then reopened to check that PadNav.Back closes it as
            // well.
            Click(menu.Root, "CLOSE");
            Assert.Null(menu.Root.Q<VisualElement>("GraveFramework_ModsModal"));
            key.Click();
            PadNav.Back();
            Assert.Null(menu.Root.Q<VisualElement>("GraveFramework_ModsModal"));
        }

        [Fact]
        public void Reload_reads_the_mods_again_from_disk_and_refreshes_the_page()
        {
            var menu = new MainMenuController();
            menu.Show();
            var key = menu.Root.Q<Button>("GraveFramework_ModsBtn");
            key.Click();
            // One mod file is changed and a new mod with a manifest and a quota is added, both
            // before the reload.
            Game.Write("BaseMod", "content/boosters/b.json", @"{""id"": ""base_booster"", ""rarity"": ""rare""}");
            Game.Write("LateMod", "manifest.json", @"{""name"": ""Late Mod""}");
            Game.Write("LateMod", "content/quotas/late.json", @"{""id"": ""late_quota"", ""goal"": ""Earn""}");
            try
            {
                // Everything after the disk edits sits in try, so finally restores the files and
                // reloads even when an assert fails.
                Click(menu.Root, "RELOAD MODS");
                Assert.Equal(BoosterRarity.Rare, Game.Private<List<BoosterDef>>(typeof(BoosterCatalog), "_all").Single(b => b.id == "base_booster").rarity);
                Assert.Equal(new[] { "mine_ore", "clear_wrecks", "base_quota", "late_quota" }, QuotaCatalog.All.Select(q => q.id));
                // The reload must not add a second copy of the unchanged anomaly.
                Assert.Single(Game.Private<List<AnomalyDef>>(typeof(AnomalyCatalog), "_all"), a => a.id == "base_anomaly");
                string log = Game.TakeLog();
                // A fresh load report must follow the hot-reload line.
                Assert.Contains("=== Content load report ===", log.Substring(log.IndexOf("=== Hot-reload complete ===")));
                Assert.Contains("Discovered mods (3):", log);

                Assert.Equal("MODS (3)", key.text);
                Assert.Contains("LATE MOD", Texts(menu.Root));
                // The button reads RELOADED right after the reload, then goes back to RELOAD MODS
                // once its scheduled item is due, which is why the test sleeps 1.3 s and then
                // calls RunDue.
                Assert.Contains("RELOADED", Texts(menu.Root));
                Thread.Sleep(1300);
                Scheduler.RunDue();
                Assert.Contains("RELOAD MODS", Texts(menu.Root));
            }
            finally
            {
                Game.Delete("LateMod");
                Game.Write("BaseMod", "content/boosters/b.json", Game.BaseBooster);
                // Reloads from the restored files so later tests see the boot content again.
                Plugin.ReloadAll();
            }
        }

        /// <summary>
        /// Collects texts in pre-order: a Label's text, even when null, and a Button's own text
        /// only when set; a Button's inner Label is added on the recursion.
        /// </summary>
        internal static List<string> Texts(VisualElement e)
        {
            var texts = new List<string>();
            if (e is Label label) texts.Add(label.text);
            if (e is Button button && button.text != null) texts.Add(button.text);
            foreach (var child in e.Children()) texts.AddRange(Texts(child));
            return texts;
        }

        /// <summary>
        /// A button's own text or its inner Label's text must match; First throws when nothing
        /// matches.
        /// </summary>
        static void Click(VisualElement root, string text) => Buttons(root).First(b => (b.text ?? b.Q<Label>()?.text) == text).Click();

        static IEnumerable<Button> Buttons(VisualElement e) =>
            (e is Button b ? new[] { b } : new Button[0]).Concat(e.Children().SelectMany(Buttons));
    }
}
