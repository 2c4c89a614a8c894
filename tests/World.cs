using System;
using System.IO;
using BepInEx;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in loads once per process, as in the game: every test shares the world that the example's own code sets up.
static class World
{
    public static readonly string ConfigAtLoad;

    static World()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "conveyor-tests-" + Guid.NewGuid());
        Host.LoadPlugin();
        ConfigAtLoad = Config;
        Host.SetUpGame(credits: 0);
        Host.SetUpCompany();
        Host.SetUpCrew();
        Host.Frames(1);
    }

    public static void Load() { } // the first call runs the static constructor

    public static string Config => File.ReadAllText(Host.ConfigFile);

    // Back in the ship phase, which removes the belt and turns it on.
    public static void Leave()
    {
        Host.Round.inShipPhase = true;
        Host.Frames(1);
    }

    // The belt bought, the ship landed at the Company, and a frame to build the belt afresh.
    public static void AtCompany()
    {
        Leave();
        Host.Upgrade.hasBeenUnlockedByPlayer = true;
        Host.Round.currentLevel.sceneName = "CompanyBuilding";
        SceneManager.LoadScene("CompanyBuilding");
        Host.Round.inShipPhase = false;
        Host.Round.shipHasLanded = true;
        Host.Frames(1);
    }
}
