using System;
using System.Collections.Generic;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveFramework
{
    /// <summary>
    /// Runs after the game's EnsureLoaded, so mod defs are appended to a catalog that already holds
    /// its own content.
    /// </summary>
    [HarmonyPatch(typeof(GraveyardOrbit.ModCatalog), "EnsureLoaded")]
    internal static class ModsInjectPatch
    {
        /// <summary>
        /// These are private static fields, which is why GetValue is passed null. If the game
        /// renames one, AccessTools yields null and every later GetValue throws.
        /// </summary>
        static readonly System.Reflection.FieldInfo AllField =
            AccessTools.Field(typeof(GraveyardOrbit.ModCatalog), "_all");
        static readonly System.Reflection.FieldInfo ByIdField =
            AccessTools.Field(typeof(GraveyardOrbit.ModCatalog), "_byId");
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

        public static void Reload() => Tracker.Reload(RemoveInjected, Apply);

        /// <summary>
        /// The list and the dictionary must be pruned together. Otherwise byId.ContainsKey, used as
        /// the exists test in Apply, would disagree with the list on the next injection.
        /// </summary>
        static void RemoveInjected(IReadOnlyCollection<string> ids)
        {
            var all = (List<GraveyardOrbit.ModCatalog.ModDef>)AllField.GetValue(null);
            var byId = (Dictionary<string, GraveyardOrbit.ModCatalog.ModDef>)ByIdField.GetValue(null);
            all.RemoveAll(d => System.Linq.Enumerable.Contains(ids, d.id));
            foreach (var id in ids) byId.Remove(id);
        }

        /// <summary>
        /// Every def read from the mod JSON files goes through BuildFromJson; a null result is
        /// skipped. Each surviving def is added to both _all and _byId and recorded for reload.
        /// </summary>
        static void Apply()
        {
            var all = (List<GraveyardOrbit.ModCatalog.ModDef>)AllField.GetValue(null);
            var byId = (Dictionary<string, GraveyardOrbit.ModCatalog.ModDef>)ByIdField.GetValue(null);
            bool added = false;

            ContentInjector.ScanFolder<GraveyardOrbit.ModCatalog.ModDef>(
                tag: "NewMods", mods: ModDiscovery.Current, folderName: "mods",
                alreadyExists: byId.ContainsKey,
                build: BuildFromJson,
                onAdd: (def, id) =>
                {
                    all.Add(def);
                    // The indexer overwrites rather than throwing, so _byId always ends up holding
                    // the same def object that was just appended to _all.
                    byId[id] = def;
                    Tracker.Add(id);
                    added = true;
                    Plugin.Log.LogInfo(string.Format(
                        "NewMods: injected '{0}' (arm={1}, kind={2}, row={3}, col={4}).",
                        id, def.arm, def.kind, def.row, def.col));
                });

            // The whole-graph check runs once after all adds, so references between new defs are
            // checked with all of them present. It is skipped entirely when nothing was added.
            if (added)
                ValidateGraphMethod.Invoke(null, null);
        }

        /// <summary>
        /// Missing keys fall back as follows: blurb and perCopy become "", col and row become -1,
        /// and other strings stay null. Validate decides whether that is acceptable.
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
            // Tier is always derived from row, never read from JSON, so a missing row passes -1
            // here.
            d.tier = GraveyardOrbit.ModCatalog.TierOfRow(d.row);

            // fits and parents are replaced only when the JSON gives an array. Otherwise the def
            // keeps whatever ModDef starts with.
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
                // The (int) cast throws on a value that can't convert, and that exception leaves
                // BuildFromJson instead of returning null.
                foreach (var p in price.Properties()) d.price[p.Name] = (int)p.Value;
            }
            if (o["params"] is JObject prms)
            {
                foreach (var p in prms.Properties())
                {
                    // Strings go to sparam and numbers go to param as float; booleans, nulls,
                    // arrays and objects are dropped. For example, "dmg": 3 becomes param["dmg"] =
                    // 3f.
                    if (p.Value.Type == JTokenType.String) d.sparam[p.Name] = (string)p.Value;
                    else if (p.Value.Type == JTokenType.Integer || p.Value.Type == JTokenType.Float)
                        d.param[p.Name] = (float)p.Value;
                }
            }

            // Validate returns an error string, or null when the def is acceptable. A rejected def
            // is logged with its file and left out.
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

        static string ReloadedLabel => GraveyardOrbit.Loc.T("graveframework.mods_menu.reloaded", "RELOADED");
        static string ReloadLabel => GraveyardOrbit.Loc.T("graveframework.mods_menu.reload_button", "RELOAD MODS");

        /// <summary>
        /// Without a MenuRoot element, the button is attached to the root itself.
        /// </summary>
        static void Postfix(GraveyardOrbit.MainMenuController __instance)
        {
            var root = __instance.Root;
            if (root == null) return;
            var host = root.Q<VisualElement>("MenuRoot") ?? root;

            // The count is fixed when Show runs; the reload handler below rewrites it.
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
            // and back remove it, which allows reopening.
            if (root.Q<VisualElement>(ModalName) != null) return;

            var pal = new GraveyardOrbit.UI.ModalKit.Palette(GraveyardOrbit.UI.MetaUi.Blue);
            var dim = new VisualElement { name = ModalName };
            dim.style.position = Position.Absolute;
            dim.style.left = 0; dim.style.top = 0; dim.style.right = 0; dim.style.bottom = 0;
            dim.style.alignItems = Align.Center;
            dim.style.justifyContent = Justify.Center;
            dim.style.backgroundColor = new Color(0f, 0f, 0f, 0.70f);

            const float PanelW = 820f;
            var card = GraveyardOrbit.UI.ModalKit.DoorCard(
                PanelW, pal, GraveyardOrbit.Loc.T("graveframework.mods_menu.title", "Installed Mods"),
                34f, out var body, out var keyrow);

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.style.maxHeight = 560f;
            body.Add(scroll);

            // Rebuilds the list from the current discovery result. It runs on open and again after
            // every reload.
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

            // Declared before assignment so the click handler can reach its own key's label.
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
                        // The label reverts 1200 ms later.
                        reloadKey.schedule.Execute(() => label.text = ReloadLabel).ExecuteLater(1200);
                    }
                }, pal);
            reloadKey.style.marginRight = GraveyardOrbit.UI.ModalKit.S(16f);
            keyrow.Add(reloadKey);
            keyrow.Add(GraveyardOrbit.UI.ModalKit.DoorKey(GraveyardOrbit.Loc.T("common.words.close", "CLOSE"), () => dim.RemoveFromHierarchy(), pal, primary: true));

            dim.Add(card);
            dim.AddToClassList("pad-modal");
            // Wires the controller back action to close the modal the same way CLOSE does.
            GraveyardOrbit.UI.PadNav.SetModalBack(dim, () => dim.RemoveFromHierarchy());
            root.Add(dim);
            GraveyardOrbit.UI.UiSfx.Wire(dim);
        }

        /// <summary>
        /// The title falls back to the id when the name is blank. The version, description and
        /// dependency lines are omitted when empty.
        /// </summary>
        static VisualElement ModRow(DiscoveredMod mod, Color accent)
        {
            // Position picking lets the row receive hover events, which repaint the frame between
            // 0.45 and 0.85. The head below ignores picking.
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
