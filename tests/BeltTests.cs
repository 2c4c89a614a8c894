/*
 * Covers the belt's lifecycle: buying it at the terminal, building it only while every gate
 * condition holds, tearing it down on leaving, and saving the landed ship's transform once per
 * visit. Each test starts from World.AtCompany and advances with Host.Frames, so a check after a
 * frame sees what the per-frame update built or removed.
 */
using System;
using System.Linq;
using CompanyConveyor;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class BeltTests
{
    /// <summary>
    /// Sixteen comma-separated fields; the thirteenth to fifteenth hold the position given in the
    /// comment.
    /// </summary>
    const string Landed = "1,0,0,0,0,1,0,0,0,0,1,0,3,0.5,-6,1"; // the example's ship at (3, 0.5, -6)

    [Fact]
    public void BoughtBeltIsBuiltAtTheCompanyAndRemovedOnLeaving()
    {
        World.AtCompany();
        Host.Upgrade.hasBeenUnlockedByPlayer = false;
        Host.Frames(1);
        Assert.False(Host.Belt);
        // 248 is one short of the 249 price, so this purchase is refused and leaves the credits
        // unchanged.
        Host.Terminal.groupCredits = 248;
        Host.Buy("buy conveyor");
        Assert.Equal((false, 248), (Host.Upgrade.hasBeenUnlockedByPlayer, Host.Terminal.groupCredits));
        // With 300 credits the purchase succeeds, leaving 300 - 249 = 51.
        Host.Terminal.groupCredits = 300;
        Host.Buy("buy conveyor");
        Assert.Equal((true, 51), (Host.Upgrade.hasBeenUnlockedByPlayer, Host.Terminal.groupCredits));

        Host.Frames(1);
        // These counts pin down how many strips, legs and switch cylinders one build makes.
        Assert.Equal(3, Host.BeltParts("Strip").Length);
        Assert.Equal(38, Host.BeltParts("Cube").Length);
        Assert.All(Host.BeltParts("Cube"), leg => Assert.Equal(0.7f, leg.localScale.y, 0.02f)); // bed bottom -2.3 to the floor at -3
        Assert.Single(Host.BeltParts("Cylinder"));
        Assert.Equal(2, Host.Hums.Count(h => h.isPlaying && h.loop));
        Assert.Equal("Switch conveyor belt : [LMB]", Host.BeltSwitch.hoverTip);
        var offset = Host.StripeOffset.y;
        // Sixty frames make one second here, so the stripes should move by Speed / 0.5 texture
        // units.
        Host.Frames(60);
        Assert.Equal(Plugin.Speed.Value / 0.5f, Host.StripeOffset.y - offset, 0.01f);

        World.Leave();
        Assert.False(Host.Belt);
    }

    [Fact]
    public void NothingIsBuiltOffTheGate()
    {
        // Each action breaks exactly one gate condition: the upgrade isn't owned, the level isn't
        // the company, the company scene is gone, or the ship is in orbit.
        Action[] offGate =
        {
            () => Host.Upgrade.hasBeenUnlockedByPlayer = false,
            () => Host.Round.currentLevel.sceneName = "Experimentation",
            () => SceneManager.UnloadSceneAsync("CompanyBuilding"),
            () => Host.Round.inShipPhase = true,
        };
        foreach (var spoil in offGate)
        {
            // The scene is rebuilt before each spoil, so every check starts from a standing belt.
            World.AtCompany();
            Assert.True(Host.Belt);
            spoil();
            Host.Frames(1);
            Assert.False(Host.Belt);
        }
    }

    [Fact]
    public void LandedShipIsSavedOnceAVisitAndBuildsTheBeltWhileNotLanded()
    {
        World.AtCompany();
        Assert.Equal(Landed, Plugin.LandedShip.Value);
        Assert.Contains("LandedShip = " + Landed, World.Config);
        var bed = Host.BedCenter;
        // Moving the ship while it is still landed must not overwrite the transform already saved
        // this visit.
        Host.Ship.position += Vector3.up;
        Host.Frames(1);
        Assert.Equal(Landed, Plugin.LandedShip.Value);

        World.Leave();
        Host.Round.inShipPhase = Host.Round.shipHasLanded = false;
        // With the ship neither landed nor in orbit and moved 30 units up, the belt is still built
        // from the saved transform, so its bed centre doesn't move.
        Host.Ship.position += Vector3.up * 30f;
        Host.Frames(1);
        Assert.Equal(bed.ToString(), Host.BedCenter.ToString());
        // Net -1 undoes both the earlier +1 and the +30 shifts.
        Host.Ship.position -= Vector3.up * 31f;
    }

    [Fact]
    public void SavedTransformWithout16FieldsBuildsNothingUntilOneIsKnown()
    {
        World.AtCompany();
        World.Leave();
        Host.Round.inShipPhase = Host.Round.shipHasLanded = false;
        // Three fields instead of sixteen, so the saved transform is unusable and no belt appears.
        Plugin.LandedShip.Value = "1,0,0";
        Host.Frames(3);
        Assert.False(Host.Belt);
        Plugin.LandedShip.Value = Landed;
        Host.Frames(1);
        Assert.True(Host.Belt);
    }
}
