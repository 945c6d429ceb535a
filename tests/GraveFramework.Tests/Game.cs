/*
 * Sets up the shared boot the tests run against. Mod folders are written into the plug-in's real
 * plugins directory, then the plug-in is woken and the game's loads run in the host's order. The
 * console is captured from the start, and the ids of every store are snapshotted right after boot.
 * Test classes in the "game" collection get this one instance, read its boot snapshot, and drain
 * the captured log through TakeLog. Dispose removes the two mod folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GraveFramework;
using GraveyardOrbit;
using Xunit;

namespace GraveFramework.Tests
{
    /// <summary>
    /// Every class in this collection shares one Game and runs serially, because they all share
    /// static game state and one captured console.
    /// </summary>
    [CollectionDefinition("game", DisableParallelization = true)]
    public class GameCollection : ICollectionFixture<Game> { }

    /// <summary>
    /// Boots once as the host does: mod folders on disk, the plug-in created and woken by the loader,
    /// then the game's patched loads. Console output (the plug-in's log and the game's) is captured.
    /// </summary>
    public sealed class Game : IDisposable
    {
        /// <summary>
        /// Found by calling ModDiscovery's private FindPluginsDir, so the tests write exactly where
        /// discovery looks.
        /// </summary>
        public static readonly string PluginsDir = (string)typeof(ModDiscovery)
            .GetMethod("FindPluginsDir", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        /// <summary>
        /// Holds all console output once the constructor redirects to it; TakeLog drains it.
        /// </summary>
        static readonly StringWriter Out = new StringWriter();
        /// <summary>
        /// Public so a test that rewrites b.json can put this content back.
        /// </summary>
        public const string BaseBooster = @"{""id"": ""base_booster"", ""rarity"": ""gold"", ""stats"": {""armor"": 2, ""speed"": 0.5}}";

        public readonly string BootLog;
        public readonly Dictionary<string, string[]> BootIds;

        public Game()
        {
            // The redirect comes first so the plug-in's log from Awake is captured too.
            Console.SetOut(Out);
            // The blank dependency entry is there on purpose: JobTests expects only "Lib-1.0.0" to
            // survive.
            Write("BaseMod", "manifest.json", @"{""name"": ""Base Mod"", ""version_number"": ""1.0.0"", ""website_url"": ""https://example.org/base"",
                ""description"": ""Test content."", ""dependencies"": [""Lib-1.0.0"", "" ""]}");
            Write("BaseMod", "content/quotas/q.json", @"{""id"": ""base_quota"", ""goal"": ""Survive"", ""target"": 3, ""reward"": 50,
                ""material_id"": ""ice"", ""reward_meta"": ""core"", ""reward_meta_count"": 2, ""reward_roll"": true}");
            Write("BaseMod", "content/anomalies/a.json", @"{""id"": ""base_anomaly"", ""name"": ""Base Pulse"", ""effectSecs"": 6,
                ""params"": {""damage"": 9, ""rate"": 1.5}}");
            Write("BaseMod", "content/boosters/b.json", BaseBooster);
            Write("BaseMod", "content/mods/m.json", @"{""id"": ""base_mod"", ""name"": ""Base Cutter"", ""row"": 3, ""col"": 1, ""parents"": [""drill_head""],
                ""price"": {""ore"": 5}, ""params"": {""dmg"": 3, ""element"": ""ice"", ""on"": true}}");
            // AlphaMod has no manifest; its two boosters test rarity matching, "rare" against
            // "Gold".
            Write("AlphaMod", "content/boosters/rare.json", @"{""id"": ""alpha_rare"", ""rarity"": ""rare""}");
            Write("AlphaMod", "content/boosters/upper.json", @"{""id"": ""alpha_upper"", ""rarity"": ""Gold""}");

            // Woken before the game's loads, the same order the host uses.
            Wake(new Plugin());
            GameConfig.Load();
            AnomalyCatalog.EnsureLoaded();
            BoosterCatalog.EnsureLoaded();
            ModCatalog.EnsureLoaded();
            new GameState();
            BootLog = TakeLog();
            // A snapshot taken at boot; later reloads in tests change the live stores but not this
            // dictionary.
            BootIds = new Dictionary<string, string[]>
            {
                ["quotas"] = QuotaCatalog.All.Select(q => q.id).ToArray(),
                ["anomalies"] = Private<List<AnomalyDef>>(typeof(AnomalyCatalog), "_all").Select(a => a.id).ToArray(),
                ["anomaliesById"] = Private<Dictionary<string, AnomalyDef>>(typeof(AnomalyCatalog), "_byId").Keys.ToArray(),
                ["implemented"] = AnomalyCatalog.Implemented.ToArray(),
                ["boosters"] = Private<List<BoosterDef>>(typeof(BoosterCatalog), "_all").Select(b => b.id).ToArray(),
                ["mods"] = Private<List<ModCatalog.ModDef>>(typeof(ModCatalog), "_all").Select(m => m.id).ToArray(),
                ["modsById"] = Private<Dictionary<string, ModCatalog.ModDef>>(typeof(ModCatalog), "_byId").Keys.ToArray(),
            };
        }

        /// <summary>What the loader does with a plug-in: calls its private Awake.</summary>
        public static void Wake(Plugin plugin) => Call(plugin, "Awake");

        /// <summary>What the engine does each frame.</summary>
        public static void Update(Plugin plugin) => Call(plugin, "Update");

        static void Call(Plugin plugin, string method) =>
            typeof(Plugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

        /// <summary>
        /// Reads a private static field by name; the cast must match the field's real type.
        /// </summary>
        public static T Private<T>(Type type, string field) =>
            (T)type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>Writes a file of the mod folder of that name under BepInEx/plugins.</summary>
        public static void Write(string mod, string path, string text)
        {
            string file = Path.Combine(PluginsDir, mod, path);
            // Creates any nested folders of path, such as content/boosters, before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        public static void Delete(string mod) => Directory.Delete(Path.Combine(PluginsDir, mod), true);

        /// <summary>The console output since the last call.</summary>
        public static string TakeLog()
        {
            string text = Out.ToString();
            // Clearing after reading makes each call return only what was written since the
            // previous one.
            Out.GetStringBuilder().Clear();
            return text;
        }

        /// <summary>
        /// Only the folders written here are removed; the console stays redirected.
        /// </summary>
        public void Dispose()
        {
            Delete("BaseMod");
            Delete("AlphaMod");
        }
    }
}
