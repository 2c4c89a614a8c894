// The start: does the host's part (the mod loader's and the game's) around the plug-in, and prints
// what the plug-in does. It runs against the stand-ins in stubs/.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using CompanyConveyor;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Host
{
    /// <summary>
    /// Shared by the set-up steps and Main. SetUpGame fills Round and Terminal, SetUpCompany fills
    /// Ship, and SetUpCrew fills Net and Player, so the steps must run in that order before
    /// anything reads these.
    /// </summary>
    public static StartOfRound Round;
    public static Terminal Terminal;
    public static Transform Ship;
    public static NetworkManager Net;
    public static PlayerControllerB Player;

    // As the loader does: the plug-in is a component on the loader's manager object.
    public static void LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    // What the game holds: the round, and a terminal whose keywords have the "buy" verb.
    public static void SetUpGame(int credits)
    {
        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        var terminal = new GameObject("Terminal");
        terminal.SetActive(false); // the scene's values are in place before it wakes
        Terminal = terminal.AddComponent<Terminal>();
        // The verb starts with an empty noun list, so Buy and Main only find nouns that other code
        // pairs with it afterwards.
        Terminal.terminalNodes.allKeywords = new[] { new TerminalKeyword { word = "buy", compatibleNouns = Array.Empty<CompatibleNoun>() } };
        Terminal.groupCredits = credits;
        terminal.SetActive(true);
    }

    // What the game's terminal does with "buy <noun>": the node that the verb pairs with the noun, paid from the credits.
    public static string Buy(string input)
    {
        var words = input.Split(' ');
        // The input must start with a defined verb and hold a second word. An unknown verb makes
        // First throw and a single word makes words[1] throw, while an unknown noun only returns
        // the message below.
        var verb = Terminal.terminalNodes.allKeywords.First(k => k.word == words[0]);
        var node = verb.compatibleNouns.FirstOrDefault(c => c.noun.word == words[1])?.result;
        if (node == null) return $"nothing is called {words[1]}";
        // Worked case: with 200 credits against a cost of 250, this returns "250 credits needed,
        // 200 held: nothing bought" and leaves the credits and the unlockable untouched.
        if (Terminal.groupCredits < node.itemCost) return $"{node.itemCost} credits needed, {Terminal.groupCredits} held: nothing bought";
        Terminal.groupCredits -= node.itemCost;
        // shipUnlockableID indexes the round's unlockables list. Buy changes nothing beyond the
        // credits and this flag, so Main runs a frame before it looks for a belt.
        var item = Round.unlockablesList.unlockables[node.shipUnlockableID];
        item.hasBeenUnlockedByPlayer = true;
        return $"bought {item.unlockableName} for {node.itemCost}, {Terminal.groupCredits} credits left";
    }

    public static void Frames(int count)
    {
        // Each frame is 1/60 s of game time, so 60 frames make one second and 120 make two, as
        // Main's messages say.
        for (var i = 0; i < count; i++) Time.Frame(1f / 60f);
    }

    // The Company: the ship landed, with its light switch wired as the game's scene wires it, and a floor.
    public static void SetUpCompany()
    {
        // The level, the loaded scene and the phase flags together describe a landed ship at the
        // Company; later checks in Main flip these same flags.
        Round.currentLevel = new SelectableLevel { sceneName = "CompanyBuilding" };
        SceneManager.LoadScene("CompanyBuilding");
        Round.inShipPhase = false;
        Round.shipHasLanded = true;
        Ship = Round.elevatorTransform = new GameObject("HangarShip").transform;
        Ship.position = new Vector3(3f, 0.5f, -6f);
        // Each part sits at the ship's local (-2, 1.5, -5 + z). With the ship at (3, 0.5, -6) and
        // unrotated, the panel is at world (1, 2, -11), and the button and switch are at z -11.03.
        ShipPart("LightSwitchPanel", new Vector3(0.3f, 0.4f, 0.04f), 0f);
        ShipPart("LightSwitchButton", new Vector3(0.08f, 0.08f, 0.03f), -0.03f);
        var trigger = ShipPart("LightSwitch", new Vector3(0.1f, 0.1f, 0.1f), -0.03f).AddComponent<InteractTrigger>();
        trigger.hoverTip = "Switch lights : [LMB]";
        var lights = new GameObject("ShipLights").AddComponent<ShipLights>();
        lights.transform.SetParent(Ship, false);
        // The listener's target is the ShipLights component, so GetPersistentTarget(0) on the
        // switch's event returns the lights; invoking the event prints the message.
        trigger.onInteract.AddPersistentListener(lights, _ => Console.WriteLine("The ship's lights switch."));
        // A 40 by 1 by 40 slab centred at (-12, -3.5, -15): its top is at y -3, and it spans x -32
        // to 8 and z -35 to 5.
        var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.transform.position = new Vector3(-12f, -3.5f, -15f);
        floor.transform.localScale = new Vector3(40f, 1f, 40f);
    }

    static GameObject ShipPart(string name, Vector3 scale, float z)
    {
        var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        // The part is parented without keeping its world position, so the local position set next
        // is relative to the ship and moves with it.
        part.transform.SetParent(Ship, false);
        part.transform.localPosition = new Vector3(-2f, 1.5f, -5f + z);
        part.transform.localScale = scale;
        return part;
    }

    // The crew: the game started as host, the local player, and items lying about.
    public static void SetUpCrew()
    {
        Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // The host is started before the player exists; Main later reads this manager's
        // CustomMessagingManager to see what a switch use sent.
        Net.StartHost();
        var player = new GameObject("Player");
        Player = Round.localPlayerController = player.AddComponent<PlayerControllerB>();
        Player.thisController = player.AddComponent<CharacterController>();
        Player.isPlayerControlled = true;
    }

    public static GrabbableObject AddItem(string name, Vector3 position)
    {
        var item = new GameObject(name).AddComponent<GrabbableObject>();
        item.itemProperties = new Item { verticalOffset = 0.1f };
        item.transform.position = position;
        return item;
    }

    /// <summary>
    /// These properties are read fresh on every access, so each print shows the current scene. Belt
    /// is null, and false as a bool, while no active object has that name.
    /// </summary>
    public static string ConfigFile => Path.Combine(Paths.ConfigPath, "companyconveyor.cfg");
    public static UnlockableItem Upgrade => Round.unlockablesList.unlockables.Single(u => u.unlockableName == "Conveyor Belt");
    public static GameObject Belt => GameObject.Find("CompanyConveyor");
    /// <summary>
    /// Single throws unless exactly one InteractTrigger is under the belt, so each read also checks
    /// that only one switch exists.
    /// </summary>
    public static InteractTrigger BeltSwitch => Belt.GetComponentsInChildren<InteractTrigger>().Single();
    public static Material BedMaterial => Belt.GetComponentsInChildren<MeshRenderer>().First(r => r.name == "Strip").sharedMaterial;
    public static Vector2 StripeOffset => BedMaterial.GetTextureOffset("_BaseColorMap");
    public static Vector3 BedCenter => BeltParts("Strip")[0].GetComponent<Renderer>().bounds.center;
    /// <summary>
    /// Only direct children of the belt count, so same-named objects deeper down are left out.
    /// </summary>
    public static Transform[] BeltParts(string name) => Belt.GetComponentsInChildren<Transform>().Where(t => t.parent == Belt.transform && t.name == name).ToArray();
    public static AudioSource[] Hums => BeltParts("Hum").Select(h => h.GetComponent<AudioSource>()).ToArray();

    static void Main()
    {
        Console.WriteLine("Plug-in load");
        LoadPlugin();
        Console.WriteLine($"  {ConfigFile}:");
        // Prints only the lines holding an equals sign, the key = value settings.
        foreach (var line in File.ReadAllLines(ConfigFile).Where(l => l.Contains('='))) Console.WriteLine("    " + line);
        // Lists the methods whose Harmony patch owners include "companyconveyor", shown as type
        // and method name.
        Console.WriteLine("  patched: " + string.Join(", ", Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("companyconveyor")).Select(m => m.DeclaringType.Name + "." + m.Name)));
        SetUpGame(credits: 200);
        // First throws if the buy verb has no conveyor-belt noun, so loading the plug-in and
        // setting up the game must have paired one by now.
        var node = Terminal.terminalNodes.allKeywords.First(k => k.word == "buy").compatibleNouns.First(c => c.noun.word == "conveyor-belt").result;
        Console.WriteLine($"  unlockable #{node.shipUnlockableID}: {Upgrade.unlockableName}, type {Upgrade.unlockableType}, at most {Upgrade.maxNumber}; \"buy conveyor-belt\" costs {node.itemCost}");

        Console.WriteLine("Terminal alias");
        SetUpCompany();
        // One frame runs each live behaviour's Start and then its Update, so any changes they make
        // to the terminal show in the lists printed next.
        Frames(1);
        Console.WriteLine("  keywords: " + string.Join(", ", Terminal.terminalNodes.allKeywords.Select(k => k.word)));
        Console.WriteLine("  buy pairs: " + string.Join(", ", Terminal.terminalNodes.allKeywords.First(k => k.word == "buy").compatibleNouns.Select(c => $"{c.noun.word} -> node costing {c.result.itemCost}")));

        Console.WriteLine("The belt at the Company");
        Console.WriteLine($"  before the purchase: {(Belt ? "built" : "nothing built")}");
        Console.WriteLine("  buy conveyor: " + Buy("buy conveyor"));
        // Raises the credits from 200 to 350 between the two tries, so their results show the
        // credit check at work.
        Terminal.groupCredits += 150;
        Console.WriteLine("  buy conveyor: " + Buy("buy conveyor"));
        Frames(1);
        Console.WriteLine($"  built: {BeltParts("Strip").Length} strips (bed and two rails), {BeltParts("Cube").Length} legs " +
                          $"{BeltParts("Cube").Min(l => l.localScale.y):F2} to {BeltParts("Cube").Max(l => l.localScale.y):F2} m long, {Hums.Count(h => h.isPlaying)} hums playing, " +
                          $"a post, and a switch: \"{BeltSwitch.hoverTip}\"");
        // Sampled before 60 frames of 1/60 s each, so the two values show how far the stripes'
        // offset moves in one second.
        var offset = StripeOffset;
        Frames(60);
        Console.WriteLine($"  stripes' offset {offset} -> {StripeOffset} in one second");

        Console.WriteLine("The landed position");
        Console.WriteLine("  " + File.ReadAllLines(ConfigFile).First(l => l.StartsWith("LandedShip")));
        var bed = BedCenter;
        // Switches to the ship phase for one frame to show whether the belt outlives it, then sets
        // the flags back for the arrival check.
        Round.inShipPhase = true;
        Frames(1);
        Console.WriteLine($"  back in the ship phase: {(Belt ? "still built" : "gone")}");
        Round.inShipPhase = false;
        Round.shipHasLanded = false;
        // Clearing shipHasLanded and raising the ship 30 m for one frame shows where the bed sits
        // while arriving, compared with where it sat when landed. Both are restored afterwards.
        Ship.position += Vector3.up * 30f;
        Frames(1);
        Console.WriteLine($"  arriving, ship in the air at {Ship.position}: bed at {BedCenter}, landed it was at {bed}");
        Ship.position -= Vector3.up * 30f;
        Round.shipHasLanded = true;

        Console.WriteLine("Riding");
        SetUpCrew();
        Player.transform.position = new Vector3(-7.58f, -2.2f, -9f);
        // Items are placed in world space at y -2.1, which is 0.9 above the floor's top at -3.
        GrabbableObject[] items =
        {
            AddItem("item on the belt", new Vector3(-7.4f, -2.1f, -10f)),
            AddItem("item by the corner", new Vector3(-7.59f, -2.1f, -16f)),
            AddItem("item by the end", new Vector3(-21.8f, -2.1f, -25.8f)),
            AddItem("item off the belt", new Vector3(-4f, -2.1f, -10f)),
        };
        // Append<Component> joins the items and the player into one sequence. An item whose
        // fallTime is under 1 also shows its targetFloorPosition.
        void Show() { foreach (var o in items.Append<Component>(Player)) Console.WriteLine($"    {o.name} at {o.transform.position}" + (o is GrabbableObject { fallTime: < 1f } g ? $", falling to {g.targetFloorPosition}" : "")); }
        Show();
        Frames(120);
        Console.WriteLine("  after two seconds:");
        Show();

        Console.WriteLine("The switch");
        // Uses the belt's switch as the local player. Last then takes the newest message the host
        // sent, and throws if none was sent.
        BeltSwitch.onInteract.Invoke(Player);
        var sent = Net.CustomMessagingManager.sent.Last();
        Frames(60);
        // The click is counted from the one-shot clips recorded on the Switch part's AudioSource.
        Console.WriteLine($"  used on the host: sent {sent.name} ({sent.data[0]}) to all; {Hums.Count(h => h.isPlaying)} hums playing, {BeltParts("Switch")[0].GetComponent<AudioSource>().playedOneShots.Count} click; a second later:");
        Show();
        // A second use of the same switch, to compare with the first.
        BeltSwitch.onInteract.Invoke(Player);
        Frames(60);
        Console.WriteLine($"  used again: {Hums.Count(h => h.isPlaying)} hums playing; a second later:");
        Show();
    }
}
