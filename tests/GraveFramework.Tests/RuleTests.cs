/*
 * Tests the rules the plug-in's jobs rely on, each against the shared boot in the "game"
 * collection. Every test writes, moves or deletes mod folders under the plugins directory,
 * triggers discovery or a full reload, and checks the result or the captured log. Its finally
 * always undoes the disk changes and refreshes or reloads again, so the next test starts from the
 * boot content. The two static classes at the end are found as reload targets and show that one
 * target's failure doesn't stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GraveyardOrbit;
using UnityEngine.UIElements;
using Xunit;

namespace GraveFramework.Tests
{
    /// <summary>The rules the jobs rest on: discovery, ScanFolder's outcomes, hot reload's isolation.</summary>
    [Collection("game")]
    public class RuleTests
    {
        /// <summary>
        /// Drains the log so each test checks only its own output.
        /// </summary>
        public RuleTests(Game game) => Game.TakeLog();

        [Fact]
        public void Discovery_keeps_a_broken_manifest_drops_a_folder_with_nothing_and_warns_of_duplicate_ids()
        {
            // Broken has an unreadable manifest, Nothing has only a text file, and basemod differs
            // from BaseMod only in case.
            Game.Write("Broken", "manifest.json", "{ not json");
            Game.Write("Nothing", "readme.txt", "no content here");
            Game.Write("basemod", "content/structures/s.json", "{}");
            try
            {
                var mods = ModDiscovery.Refresh();
                // Ids are lower-cased before the compare, so both casings of basemod count as the
                // same.
                Assert.Equal(new[] { "alphamod", "basemod", "basemod", "broken" }, mods.Select(m => m.Id.ToLowerInvariant()));
                var broken = mods.Single(m => m.Id == "Broken");
                Assert.Equal(("", "", ""), (broken.Name, broken.Version, broken.Description));
                Assert.Empty(broken.Dependencies);
                string log = Game.TakeLog();
                Assert.Contains("bad manifest", log);
                // (?i:) lets the warning name the id in either case.
                Assert.Matches("mod id '(?i:basemod)' is used by more than one folder", log);
            }
            finally
            {
                Game.Delete("Broken");
                Game.Delete("Nothing");
                Game.Delete("basemod");
                // Discovery is refreshed again so it no longer lists the deleted folders.
                ModDiscovery.Refresh();
            }
        }

        [Fact]
        public void Mods_page_without_mods_shows_the_empty_message()
        {
            // Both mod folders move into aside, and the test expects aside itself not to count as
            // a mod.
            string aside = Path.Combine(Game.PluginsDir, "aside");
            foreach (string mod in new[] { "AlphaMod", "BaseMod" })
                Directory.Move(Path.Combine(Game.PluginsDir, mod), Path.Combine(Directory.CreateDirectory(aside).FullName, mod));
            try
            {
                ModDiscovery.Refresh();
                var menu = new MainMenuController();
                menu.Show();
                var key = menu.Root.Q<Button>("GraveFramework_ModsBtn");
                Assert.Equal("MODS (0)", key.text);
                key.Click();
                Assert.Contains("No mods found in BepInEx/plugins.", JobTests.Texts(menu.Root));
            }
            finally
            {
                foreach (string mod in new[] { "AlphaMod", "BaseMod" })
                    Directory.Move(Path.Combine(aside, mod), Path.Combine(Game.PluginsDir, mod));
                // A non-recursive delete, so aside must already be empty here.
                Directory.Delete(aside);
                ModDiscovery.Refresh();
            }
        }

        [Fact]
        public void Each_file_outcome_lands_in_the_report()
        {
            // Each file aims at one outcome: no id, a game id, an id shared with RuleB, and JSON
            // that fails to parse.
            Game.Write("RuleA", "content/boosters/noid.json", @"{""name"": ""Nameless""}");
            Game.Write("RuleA", "content/boosters/own.json", @"{""id"": ""overclock""}");
            Game.Write("RuleA", "content/boosters/shared.json", @"{""id"": ""shared""}");
            Game.Write("RuleA", "content/boosters/broken.json", @"{""id"": ");
            // RuleB sorts after RuleA, so RuleA claims shared first and RuleB's copy is the one
            // rejected.
            Game.Write("RuleB", "content/boosters/shared.json", @"{""id"": ""shared"", ""rarity"": ""gold""}");
            Game.Write("RuleB", "content/quotas/goal.json", @"{""id"": ""bad_goal"", ""goal"": ""Dance""}");
            Game.Write("RuleB", "content/mods/noname.json", @"{""id"": ""nameless_mod"", ""row"": 1, ""col"": 1}");
            try
            {
                Plugin.ReloadAll();
                string log = Game.TakeLog();
                // RuleA: one injected (shared), one skipped (overclock), two rejected (noid and
                // broken).
                Assert.Contains("boosters: RuleA injected=1 skipped=1 rejected=2", log);
                Assert.Contains("boosters: RuleB injected=0 skipped=0 rejected=1", log);
                Assert.Contains("boosters: RuleA 'noid.json' rejected: no 'id'", log);
                Assert.Contains("boosters: RuleA 'overclock' skipped: already exists in the game catalog", log);
                Assert.Contains("boosters: RuleA 'broken.json' rejected: load error:", log);
                Assert.Contains("boosters: RuleB 'shared' rejected: id collision: mod 'RuleB' declares 'shared', already claimed by mod 'RuleA'", log);
                Assert.Contains("quotas: RuleB 'bad_goal' rejected: failed validation", log);
                Assert.Contains("NewMods: 'nameless_mod' invalid (no name)", log);
                Assert.Contains("mods: RuleB 'nameless_mod' rejected: failed validation", log);
                Assert.DoesNotContain(QuotaCatalog.All, q => q.id == "bad_goal");
                // The game's own overclock stays exactly once, not replaced or doubled.
                Assert.Single(Game.Private<List<BoosterDef>>(typeof(BoosterCatalog), "_all"), b => b.id == "overclock");
            }
            finally
            {
                Game.Delete("RuleA");
                Game.Delete("RuleB");
                // Reloads after deleting the folders so the catalogs drop the test content.
                Plugin.ReloadAll();
            }
        }

        [Fact]
        public void A_failing_Reload_does_not_stop_the_next()
        {
            // Calls is static and other reloads bump it too, so the test compares against the
            // count before.
            int before = ZzzCountingReload.Calls;
            Plugin.ReloadAll();
            Assert.Contains("Hot-reload of 'AaaFailingReload' failed", Game.TakeLog());
            Assert.Equal(before + 1, ZzzCountingReload.Calls);
            // The content reload still took effect despite the failing target.
            Assert.Contains(QuotaCatalog.All, q => q.id == "base_quota");
        }
    }

    // Hot-reload targets of the test assembly; by name, the failing one runs before all others.
    static class AaaFailingReload
    {
        /// <summary>
        /// Throws on every call; ReloadAll reaches this private method by its name.
        /// </summary>
        static void Reload() => throw new InvalidOperationException("broken on purpose");
    }

    static class ZzzCountingReload
    {
        /// <summary>
        /// Public so the test can read how many times Reload has run.
        /// </summary>
        public static int Calls;

        /// <summary>
        /// Each reload adds one.
        /// </summary>
        static void Reload() => Calls++;
    }
}
