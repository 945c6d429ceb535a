/*
 * Finds mod folders under the BepInEx plugins directory and describes each as a DiscoveredMod,
 * cached in Current until Refresh rescans. A subfolder counts as a mod if it has a manifest.json
 * or any content/<type> folder named in ContentTypes. The list is sorted by id and then path, and
 * this order decides which mod keeps a contested content id in ContentInjector.ScanFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GraveFramework
{
    internal static class ModDiscovery
    {
        private static List<DiscoveredMod> _current;

        /// <summary>
        /// Scans lazily on first access. Later reads return the cached list until Refresh replaces
        /// it.
        /// </summary>
        public static IReadOnlyList<DiscoveredMod> Current => _current ?? Refresh();

        public static IReadOnlyList<DiscoveredMod> Refresh()
        {
            _current = Scan();
            return _current;
        }
        
        public static List<DiscoveredMod> Scan()
        {
            var mods = new List<DiscoveredMod>();

            string plugins = FindPluginsDir();
            if (plugins == null || !Directory.Exists(plugins))
            {
                Plugin.Log.LogError("ModDiscovery: could not locate the BepInEx plugins folder (from '"
                                    + System.Reflection.Assembly.GetExecutingAssembly().Location + "').");
                return mods;
            }

            string[] dirs = Directory.GetDirectories(plugins);
            for (int i = 0; i < dirs.Length; i++)
            {
                string dir = dirs[i];
                // A failure in one folder is logged and that folder left out, so the other mods
                // still load.
                try
                {
                    DiscoveredMod m = TryRead(dir);
                    if (m != null)
                        mods.Add(m);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("ModDiscovery: failed to read mod folder '" + dir + "': " + e);
                }
            }

            // Case-insensitive id order with RootDir as tie-break gives a stable order between
            // runs, even for duplicate ids.
            mods.Sort((a, b) =>
            {
                int c = string.Compare(a.Id, b.Id, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(a.RootDir, b.RootDir, StringComparison.OrdinalIgnoreCase);
            });

            // Duplicate ids are only warned about and both folders are kept. Their content is then
            // rejected by ScanFolder's claimed-id check.
            var dupIds = mods.GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
                             .Where(g => g.Count() > 1);
            foreach (var g in dupIds)
                Plugin.Log.LogWarning("ModDiscovery: mod id '" + g.Key
                                      + "' is used by more than one folder (" + string.Join(", ",
                                          g.Select(m => m.RootDir)) + "); their content will collide.");

            return mods;
        }

        private static DiscoveredMod TryRead(string dir)
        {
            // The folder name is the mod id; the manifest cannot override it.
            string id = Path.GetFileName(dir);
            string manifestPath = Path.Combine(dir, "manifest.json");

            ModManifest manifest = null;
            if (File.Exists(manifestPath))
            {
                try
                {
                    manifest = ModManifest.Load(manifestPath);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("ModDiscovery: bad manifest '" + manifestPath + "' for mod '" + id
                                        + "', ignoring its fields: " + e.Message);
                    // With an unreadable manifest the folder still counts as a mod, with empty
                    // metadata.
                    manifest = new ModManifest();
                }
            }
            else if (!ContentTypes.Any(t => Directory.Exists(Path.Combine(dir, "content", t))))
            {
                return null;
            }

            return new DiscoveredMod
            {
                Id = id,
                Name = manifest?.Name ?? "",
                Version = manifest?.VersionNumber ?? "",
                WebsiteUrl = manifest?.WebsiteUrl ?? "",
                Description = manifest?.Description ?? "",
                Dependencies = manifest?.Dependencies ?? new string[0],
                RootDir = Path.GetFullPath(dir)
            };
        }

        /// <summary>
        /// Walks up from the running DLL's folder to the nearest ancestor named "plugins", ignoring
        /// case. For example, .../BepInEx/plugins/GraveFramework/x.dll yields .../BepInEx/plugins.
        /// If no such ancestor exists, it falls back to the DLL folder's parent.
        /// </summary>
        private static string FindPluginsDir()
        {
            string dllDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var d = new DirectoryInfo(dllDir);
            while (d != null)
            {
                if (string.Equals(d.Name, "plugins", StringComparison.OrdinalIgnoreCase))
                    return d.FullName;
                d = d.Parent;
            }
            return Directory.GetParent(dllDir)?.FullName;
        }

        /// <summary>
        /// Serves both as the set of content folders that mark a folder as a mod and as the section
        /// order in LoadReport.
        /// </summary>
        public static readonly string[] ContentTypes =
            { "structures", "mods", "boosters", "anomalies", "quotas" };
    }

    internal sealed class DiscoveredMod
    {
        public string Id;
        public string Name;
        public string Version;
        public string WebsiteUrl;
        public string Description;
        public string[] Dependencies;
        public string RootDir;
    }

    internal sealed class ModManifest
    {
        public string Name;
        public string VersionNumber;
        public string WebsiteUrl;
        public string Description;
        public string[] Dependencies = new string[0];

        /// <summary>
        /// Returns null when the file is missing and throws on malformed JSON. Blank dependency
        /// entries are dropped, and without a dependencies array the default empty array stays.
        /// </summary>
        public static ModManifest Load(string manifestPath)
        {
            if (!File.Exists(manifestPath))
                return null;
            JObject o = JObject.Parse(File.ReadAllText(manifestPath));
            var m = new ModManifest
            {
                Name = (string)o["name"],
                VersionNumber = (string)o["version_number"],
                WebsiteUrl = (string)o["website_url"],
                Description = (string)o["description"]
            };
            if (o["dependencies"] is JArray deps)
                m.Dependencies = deps.Select(d => (string)d).Where(d => !string.IsNullOrWhiteSpace(d)).ToArray();
            return m;
        }
    }
}
