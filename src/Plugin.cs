using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;

namespace CompanyConveyor;

// CompanyConveyor - a belt you BUY for your ship.
//   The Company sells it once, for credits, from the terminal, as a single ship unlock.
//   The belt itself is driven every frame from StartOfRound.
[BepInPlugin("companyconveyor", "CompanyConveyor", "1.0.0")]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    internal const string UpgradeName = "Conveyor Belt";
    internal static ConfigEntry<float> Speed;
    internal static ConfigEntry<string> LandedShip;

    void Awake()
    {
        Speed = Config.Bind("Belt", "Speed", 2.75f,
            "Belt speed in meters per second. Every player should use the same value.");
        LandedShip = Config.Bind("Belt", "LandedShip", "1,0,0,0,0,1,0,0,0,0,1,0,1.27146339,0.278438568,-7.5,1", "Saved automatically: where the ship sits once landed at the Company, so the belt can appear before landing.");
        Unlockables.RegisterUnlockable(new UnlockableItem
        {
            unlockableName = UpgradeName, unlockableType = 1,           // a one-time ship upgrade
            spawnPrefab = false, alwaysInStock = true,                  // no in-world object; stays in the store
            IsPlaceable = false, canBeStored = false, maxNumber = 1,    // BUY it and that's the whole deal
        }, price: 249,
           storeType: StoreType.ShipUpgrade);                           // from the terminal, among the ship upgrades
        new Harmony("companyconveyor").PatchAll();
    }
}

[HarmonyPatch(typeof(StartOfRound), "Update")]
static class StartOfRoundPatch
{
    /// <summary>
    /// Runs after the game's own Update, every frame.
    /// </summary>
    static void Postfix(StartOfRound __instance) => Belt.Tick(__instance);
}

// Adds "conveyor" as a shorter keyword for "conveyor-belt", accepted wherever a verb accepts the original.
[HarmonyPatch(typeof(Terminal), "Start")]
static class TerminalAliasPatch
{
    static void Postfix(Terminal __instance)
    {
        var keywords = __instance.terminalNodes.allKeywords;
        TerminalKeyword original = System.Linq.Enumerable.FirstOrDefault(keywords, k => k.word == "conveyor-belt");
        // Nothing happens if the store keyword is absent. An existing "conveyor" also stops it, so
        // a repeated Start never adds a duplicate keyword or duplicate pairings.
        if (original == null || System.Linq.Enumerable.Any(keywords, k => k.word == "conveyor")) return;
        // A copy of the original, so it keeps every setting except its word.
        TerminalKeyword alias = UnityEngine.Object.Instantiate(original);
        alias.word = alias.name = "conveyor";
        // Matching pairs are collected with ToList before the array is replaced, so each pairing
        // that names the original gains exactly one alias pairing with the same result node, and
        // the new pairings are never rescanned.
        foreach (TerminalKeyword node in System.Linq.Enumerable.Where(keywords, k => k.compatibleNouns != null))
            foreach (CompatibleNoun pair in System.Linq.Enumerable.ToList(
                         System.Linq.Enumerable.Where(node.compatibleNouns, c => c.noun == original)))
                node.compatibleNouns = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Append(node.compatibleNouns, new CompatibleNoun(alias, pair.result)));
        __instance.terminalNodes.allKeywords = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Append(keywords, alias));
    }
}
