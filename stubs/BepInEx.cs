// Stand-in for the mod loader (BepInEx, BepInEx.Configuration) and its library LethalLib (LethalLib.Modules).
// Only the members that src/ and the example call. LethalLib's hooks on the game are made with Harmony.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) => GUID = guid;
        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public static class Paths
    {
        // The loader's config folder, under the game's folder (here: the working folder).
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // The plug-in's entries live in a file named after its GUID.
        protected BaseUnityPlugin() =>
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    // Sections of "key = value" lines, each under its description as a "#" comment.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string section, string key), string> inFile = new();
        readonly List<(string section, string key, string description, Func<object> value)> entries = new();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is var eq and > 0) inFile[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }

        // A value already in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = inFile.TryGetValue((section, key), out var text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            var entry = new ConfigEntry<T>(value, Save);
            entries.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, entries.GroupBy(e => e.section).SelectMany(g => g.SelectMany(e =>
                new[] { "", "# " + e.description, $"{e.key} = {Convert.ToString(e.value(), CultureInfo.InvariantCulture)}" }).Prepend($"[{g.Key}]")));
        }
    }

    public sealed class ConfigEntry<T>
    {
        readonly Action save;
        T value;
        internal ConfigEntry(T value, Action save) { this.value = value; this.save = save; }

        // Setting a value writes the file.
        public T Value { get => value; set { this.value = value; save(); } }
    }
}

namespace LethalLib.Modules
{
    public enum StoreType { ShipUpgrade }

    public static class Unlockables
    {
        static readonly List<(UnlockableItem item, int price)> registered = new();

        // Registered items join the game's unlockables when StartOfRound wakes, and its store when the Terminal wakes.
        static Unlockables()
        {
            var harmony = new Harmony("lethallib.stand-in");
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Awake"), postfix: new HarmonyMethod(typeof(Unlockables), nameof(JoinUnlockables)));
            harmony.Patch(AccessTools.Method(typeof(Terminal), "Awake"), postfix: new HarmonyMethod(typeof(Unlockables), nameof(JoinStore)));
        }

        public static void RegisterUnlockable(UnlockableItem unlockable, int price, StoreType storeType) => registered.Add((unlockable, price));

        static void JoinUnlockables(StartOfRound __instance)
        {
            foreach (var (item, _) in registered)
                if (!__instance.unlockablesList.unlockables.Contains(item)) __instance.unlockablesList.unlockables.Add(item);
        }

        // The store keyword is the name in lower case with '-' for spaces, paired under "buy" with a node that costs the price.
        static void JoinStore(Terminal __instance)
        {
            var list = UnityEngine.Object.FindObjectOfType<StartOfRound>().unlockablesList.unlockables;
            var nodes = __instance.terminalNodes;
            var buy = nodes.allKeywords.First(k => k.word == "buy");
            foreach (var (item, price) in registered)
            {
                var keyword = new TerminalKeyword { word = item.unlockableName.ToLowerInvariant().Replace(' ', '-') };
                keyword.name = keyword.word;
                var node = new TerminalNode { itemCost = price, shipUnlockableID = list.IndexOf(item) };
                buy.compatibleNouns = (buy.compatibleNouns ?? Array.Empty<CompatibleNoun>()).Append(new CompatibleNoun(keyword, node)).ToArray();
                nodes.allKeywords = nodes.allKeywords.Append(keyword).ToArray();
            }
        }
    }
}
