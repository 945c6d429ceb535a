// Example host: plays the part of BepInEx and of the game, which can't be had here. It loads every
// plug-in under BepInEx/plugins in its output folder, boots the game stand-in, then runs the commands
// read from standard input, one a line, each followed by a frame, until the input ends.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using UnityEngine;
using UnityEngine.UIElements;

static class Program
{
    /// <summary>
    /// Filled by LoadPlugins in the order the DLLs and types are found; Frame calls Update on them
    /// in that same order.
    /// </summary>
    static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
    /// <summary>
    /// The one menu shown at boot; tree and click both read its Root, so they see whatever that
    /// menu currently holds.
    /// </summary>
    static readonly MainMenuController Menu = new MainMenuController();

    static void Main()
    {
        // Plug-ins are created and woken before GameConfig.Load and the catalogs run, so whatever
        // they set up in Awake is already in place for those loads.
        LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"));
        GameConfig.Load();
        AnomalyCatalog.EnsureLoaded();
        BoosterCatalog.EnsureLoaded();
        ModCatalog.EnsureLoaded();
        new GameState();
        Menu.Show();
        // One frame runs before any input is read, so each plug-in's first Update and any items
        // already due run at boot.
        Frame();
        Console.WriteLine("[Host] ready: tree | click <text> | back | fire <id> | ids | wait <seconds>");
        // A frame follows every line read, even a blank one, and the loop ends only when ReadLine
        // returns null at the end of input.
        for (string line; (line = Console.ReadLine()) != null; Frame())
            Run(line.Trim());
    }

    /// <summary>As BepInEx does: each BaseUnityPlugin marked [BepInPlugin] in a DLL under plugins is created and woken.</summary>
    static void LoadPlugins(string pluginsDir)
    {
        // Subfolders are searched too, and only concrete subclasses of BaseUnityPlugin are
        // considered.
        foreach (string dll in Directory.GetFiles(pluginsDir, "*.dll", SearchOption.AllDirectories))
            foreach (Type type in Assembly.LoadFrom(dll).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                // A plug-in type without the attribute is passed over and never created.
                if (info == null) continue;
                Console.WriteLine($"[Host] loading {info.Name} {info.Version} ({info.GUID})");
                // Activator.CreateInstance(Type) needs a parameterless constructor on the type.
                var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
                Plugins.Add(plugin);
                // Each plug-in is woken as soon as it is created, before the next type is looked
                // at.
                Call(plugin, "Awake");
            }
    }

    /// <summary>
    /// Finds the method by name, public or not; when it is absent the ?. skips the call, so a
    /// plug-in with no Update costs nothing.
    /// </summary>
    static void Call(object target, string method) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);

    /// <summary>One frame: every plug-in's Update, then the UI's scheduled items that are due.</summary>
    static void Frame()
    {
        foreach (var plugin in Plugins) Call(plugin, "Update");
        Scheduler.RunDue();
    }

    static void Run(string line)
    {
        // Splits at the first space: "click BASE MOD" gives command "click" and arg "BASE MOD",
        // while "tree" gives arg "".
        int space = line.IndexOf(' ');
        string command = space < 0 ? line : line.Substring(0, space);
        string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
        switch (command)
        {
            case "":
                break;
            case "tree":
                Print(Menu.Root, 0);
                break;
            case "click":
                // Takes the first button in pre-order whose text equals arg exactly, with case
                // counting.
                var button = Elements(Menu.Root).OfType<Button>().FirstOrDefault(b => TextOf(b) == arg);
                if (button == null) Console.WriteLine($"[Host] no button '{arg}'");
                else button.Click();
                break;
            case "back":
                PadNav.Back();
                break;
            case "fire":
                // A new MiningSortie is made for every fire, and its bool result is printed.
                Console.WriteLine($"[Host] FireAnomaly('{arg}') = {new MiningSortie().FireAnomaly(arg)}");
                break;
            case "ids":
                Console.WriteLine("[Host] quotas: " + string.Join(", ", QuotaCatalog.All.Select(q => q.id)));
                Console.WriteLine("[Host] anomalies: " + Ids(typeof(AnomalyCatalog)));
                Console.WriteLine("[Host] boosters: " + Ids(typeof(BoosterCatalog)));
                Console.WriteLine("[Host] mods: " + Ids(typeof(ModCatalog)));
                break;
            case "wait":
                // The invariant culture makes "1.5" read with a dot; frames then repeat about
                // every 16 ms, so "wait 1" runs roughly 60 of them.
                float until = Time.realtimeSinceStartup + float.Parse(arg, CultureInfo.InvariantCulture);
                while (Time.realtimeSinceStartup < until)
                {
                    Frame();
                    Thread.Sleep(16);
                }
                break;
            default:
                Console.WriteLine($"[Host] unknown command '{command}'");
                break;
        }
    }

    /// <summary>The ids in a catalog's private _all list, read as the plug-in reads them.</summary>
    static string Ids(Type catalog)
    {
        // Reads the catalog's private static _all list, then the public id field of each entry.
        var all = (IEnumerable)catalog.GetField("_all", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        return string.Join(", ", all.Cast<object>().Select(d => d.GetType().GetField("id").GetValue(d)));
    }

    /// <summary>
    /// Pre-order: the element first, then each child's whole subtree in turn.
    /// </summary>
    static IEnumerable<VisualElement> Elements(VisualElement e) => new[] { e }.Concat(e.Children().SelectMany(Elements));

    /// <summary>
    /// Uses a Button's own text, or, when that is null, the text of the first Label found under it.
    /// </summary>
    static string TextOf(VisualElement e) =>
        e is Label label ? label.text : e is Button button ? button.text ?? button.Q<Label>()?.text : null;

    static void Print(VisualElement e, int depth)
    {
        // Unlike TextOf, a Button's inner Label is not used here; that label is printed on its own
        // line anyway.
        string text = e is Label label ? label.text : (e as Button)?.text;
        // Indents by two spaces per level of depth.
        Console.WriteLine(new string(' ', 2 * depth) + e.GetType().Name
                          + (e.name != null ? " #" + e.name : "") + (text != null ? $" \"{text}\"" : ""));
        foreach (var child in e.Children()) Print(child, depth + 1);
    }
}
