/*
 * Checks what loading the plugin sets up: config entries bound with their defaults, the upgrade
 * added to the unlockables and the store's buy keyword, Harmony patches owned by
 * "companyconveyor", and the "conveyor" alias that the Terminal.Start patch adds. xUnit builds a
 * new instance for each test, so the constructor reloads the world before every one.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using CompanyConveyor;
using HarmonyLib;
using Xunit;

public class PluginTests
{
    public PluginTests() => World.Load();

    static TerminalKeyword[] Keywords => Host.Terminal.terminalNodes.allKeywords;
    /// <summary>
    /// Throws if the terminal has no "buy" keyword; otherwise returns every buy pairing whose noun
    /// matches, so callers can assert there is exactly one.
    /// </summary>
    static CompatibleNoun[] BuyPairs(string noun) => Keywords.First(k => k.word == "buy").compatibleNouns.Where(c => c.noun.word == noun).ToArray();
    /// <summary>
    /// Start isn't public, so it is called through reflection to rerun the patched method.
    /// </summary>
    static void Start(Terminal t) => AccessTools.Method(typeof(Terminal), "Start").Invoke(t, null);

    [Fact]
    public void LoadBindsConfigRegistersTheUpgradeAndPatches()
    {
        Assert.Equal(2.75f, Plugin.Speed.Value);
        Assert.Contains("Speed = 2.75", World.ConfigAtLoad);
        Assert.Contains("LandedShip = 1,0,0,0,0,1,0,0,0,0,1,0,1.27146339,0.278438568,-7.5,1", World.ConfigAtLoad);
        Assert.Equal((1, 1), (Host.Upgrade.unlockableType, Host.Upgrade.maxNumber));
        var node = BuyPairs("conveyor-belt").Single().result;
        Assert.Equal(249, node.itemCost);
        // The store node's shipUnlockableID must index this same upgrade object in the round's
        // unlockables list.
        Assert.Same(Host.Upgrade, Host.Round.unlockablesList.unlockables[node.shipUnlockableID]);
        foreach (var patched in new[] { AccessTools.Method(typeof(StartOfRound), "Update"), AccessTools.Method(typeof(Terminal), "Start") })
            Assert.Contains("companyconveyor", Harmony.GetPatchInfo(patched).Owners);
    }

    [Fact]
    public void SpeedEditedInTheFileIsReadAtTheNextLoad()
    {
        // A fresh temporary directory holds a config file preset to Speed 4, and the test assembly
        // is run there as a separate process, so the value can only come from the file read at
        // startup.
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "companyconveyor.cfg"), "[Belt]\nSpeed = 4\n");
        var start = new ProcessStartInfo("dotnet", typeof(Host).Assembly.Location) { WorkingDirectory = dir, RedirectStandardOutput = true };
        using var example = Process.Start(start);
        // Output is read to the end before waiting, so the child can't block on a full output
        // buffer.
        var output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        Assert.Contains("Speed = 4", output);
        Assert.Matches(@"-> \(0\.00, 8\.\d\d\) in one second", output); // stripes at 4 / 0.5 per second
    }

    [Fact]
    public void AliasPairsConveyorOnceWhereverConveyorBeltIsPaired()
    {
        Start(Host.Terminal); // a second Start adds nothing
        // Only one "conveyor" keyword after the second Start, and "conveyor-belt" is still there
        // beside it.
        Assert.Single(Keywords, k => k.word == "conveyor");
        Assert.Contains(Keywords, k => k.word == "conveyor-belt");
        // Both nouns must lead to the very same store node.
        Assert.Same(BuyPairs("conveyor-belt").Single().result, BuyPairs("conveyor").Single().result);
    }

    [Fact]
    public void TerminalWithoutTheStoreKeywordGetsNoAlias()
    {
        var go = new UnityEngine.GameObject("Other terminal");
        // The object is made inactive before the component is added, so Start runs only through
        // the explicit call below.
        go.SetActive(false);
        var terminal = go.AddComponent<Terminal>();
        terminal.terminalNodes.allKeywords = new[] { new TerminalKeyword { word = "buy", compatibleNouns = new CompatibleNoun[0] } };
        Start(terminal);
        // With no "conveyor-belt" pairing, the keyword list stays exactly as given.
        Assert.Equal(new[] { "buy" }, terminal.terminalNodes.allKeywords.Select(k => k.word));
        UnityEngine.Object.Destroy(go);
    }
}
