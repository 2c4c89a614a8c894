/*
 * Exercises riding and switching on a built belt: resting items and the local player are carried
 * along the path, guarded items stay put, the switch's on/off state travels through the host as
 * named messages, and Belt.FindSegment decides which point counts as on which segment. Items are
 * only picked up by a once-a-second scan, so tests run enough frames before checking.
 */
using System;
using System.Linq;
using CompanyConveyor;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The belt runs from (-7.57, -2.2, -7.97) to (-7.59, -2.2, -16.71), then to (-22.65, -2.2, -26.33).
public class RidingTests
{
    /// <summary>
    /// On the first leg, about 0.1 above the belt height of -2.2.
    /// </summary>
    static readonly Vector3 OnBelt = new(-7.58f, -2.1f, -9f);

    /// <summary>
    /// Fires the switch's interact event as the host's own player.
    /// </summary>
    static void Use() => Host.BeltSwitch.onInteract.Invoke(Host.Player);

    [Fact]
    public void RestingItemsRideHandOnAtTheCornerAndDropPastTheEnd()
    {
        World.AtCompany();
        // Starts 0.28 off the centre line to show the sideways pull.
        var along = Host.AddItem("along", OnBelt + new Vector3(0.28f, 0f, 0f));
        var corner = Host.AddItem("corner", new Vector3(-7.59f, -2.1f, -16.3f));
        var end = Host.AddItem("end", new Vector3(-21.8f, -2.1f, -25.8f));
        Host.Frames(90); // the scene is searched for items once a second
        var from = along.transform.position;
        Host.Frames(30);
        // Thirty frames is half a second, and the first leg runs toward -z.
        Assert.Equal(-Plugin.Speed.Value / 2f, along.transform.position.z - from.z, 0.01f);
        Assert.InRange(along.transform.position.x, -7.65f, -7.5f); // pulled in to the centre line
        // Started just before the first corner at z -16.71, so it has been handed to the second
        // leg, which heads toward -x.
        Assert.InRange(corner.transform.position.x, -12f, -8f);
        Assert.Equal(0f, end.fallTime);
        Assert.Equal(-2.9f, end.targetFloorPosition.y, 0.01f); // on the floor at -3
        // The last segment's direction is end minus corner, (-22.65 + 7.59, -26.33 + 16.71) =
        // (-15.06, -9.62); the item is placed 1.05 past the end along it and 0.2 up.
        Assert.Equal(new Vector3(-22.65f, -2.2f, -26.33f) + new Vector3(-15.06f, 0f, -9.62f).normalized * 1.05f + Vector3.up * 0.2f,
                     end.transform.position);
        foreach (var item in new[] { along, corner, end }) UnityEngine.Object.Destroy(item.gameObject);
    }

    [Fact]
    public void HeldPocketedEnemyHeldFallingAndOffBeltItemsStay()
    {
        World.AtCompany();
        // Four items get one guard flag each, and a fifth lies at x -4, about 3.6 from the centre
        // line.
        var items = Enumerable.Range(0, 4).Select(i => Host.AddItem("guarded", OnBelt)).Append(Host.AddItem("off", new Vector3(-4f, -2.1f, -9f))).ToArray();
        items[0].isHeld = items[1].isPocketed = items[2].isHeldByEnemy = true;
        items[3].fallTime = 0.5f;
        var from = items.Select(i => i.transform.position).ToArray();
        Host.Frames(90);
        Assert.Equal(from, items.Select(i => i.transform.position));
        foreach (var item in items) UnityEngine.Object.Destroy(item.gameObject);
    }

    [Fact]
    public void LocalPlayerOnTheBeltRidesUnlessUnableOrOffIt()
    {
        World.AtCompany();
        var p = Host.Player;
        // Lowered 0.1 so the player stands on the belt surface at -2.2.
        var standing = OnBelt + Vector3.down * 0.1f;
        // Places the player, runs half a second and returns how far it was carried.
        Vector3 Ride(Vector3 at) { p.transform.position = at; Host.Frames(30); return p.transform.position - at; }
        Assert.Equal(-Plugin.Speed.Value / 2f, Ride(standing).z, 0.01f);
        Assert.Equal(Vector3.zero, Ride(standing + Vector3.up * 0.4f));
        // isPlayerControlled is inverted, so set(true) always means the player can't ride.
        foreach (Action<bool> set in new Action<bool>[] { v => p.isPlayerDead = v, v => p.isClimbingLadder = v, v => p.inSpecialInteractAnimation = v, v => p.isPlayerControlled = !v })
        {
            set(true);
            Assert.Equal(Vector3.zero, Ride(standing));
            set(false);
        }
        p.transform.position = Vector3.zero;
    }

    [Fact]
    public void SwitchFlipsOnTheHostAndAClientAsksTheHost()
    {
        World.AtCompany();
        Host.Net.StartHost();
        var host = Host.Net.CustomMessagingManager;
        // Each click of the switch is one played one-shot, so this count tracks how many times the
        // state changed.
        var clicks = Host.BeltParts("Switch")[0].GetComponent<AudioSource>().playedOneShots;
        var item = Host.AddItem("item", OnBelt);
        // 61 frames let the once-a-second scan find the item.
        Host.Frames(61);
        bool Running() => Host.Hums.All(h => h.isPlaying);

        Use();
        // On the host, a click broadcasts State to everyone (no recipient) with 0 for off.
        Assert.Equal(("CompanyConveyor.State", (ulong?)null, (byte)0), (host.sent.Last().name, host.sent.Last().to, host.sent.Last().data[0]));
        var (at, offset) = (item.transform.position, Host.StripeOffset.y);
        Host.Frames(30);
        Assert.Equal((at, offset, false, 1), (item.transform.position, Host.StripeOffset.y, Host.Hums.Any(h => h.isPlaying), clicks.Count));
        Use();
        Host.Frames(30);
        Assert.True(Running() && !item.transform.position.Equals(at) && Host.StripeOffset.y > offset && clicks.Count == 2);

        // A client's click sends Toggle to the server, id 0, instead of changing anything itself.
        var client = new GameObject("Client").AddComponent<NetworkManager>();
        client.StartClient();
        Host.Frames(1);
        Use();
        Host.Frames(1);
        Assert.Equal(("CompanyConveyor.Toggle", (ulong?)0UL), (client.CustomMessagingManager.sent.Last().name, client.CustomMessagingManager.sent.Last().to));
        // A State equal to the current one (already on) plays no click.
        client.CustomMessagingManager.Receive("CompanyConveyor.State", 0, new byte[] { 1 });
        Assert.True(Running() && clicks.Count == 2);
        client.CustomMessagingManager.Receive("CompanyConveyor.State", 0, new byte[] { 0 });
        Host.Frames(1);
        Assert.False(Host.Hums.Any(h => h.isPlaying) || clicks.Count != 3);

        // Restarting the host clears its sent list, so the only message after the Toggle is the
        // new on state.
        Host.Net.StartHost();
        Host.Frames(1);
        Host.Net.CustomMessagingManager.Receive("CompanyConveyor.Toggle", 1, Array.Empty<byte>());
        Host.Frames(1);
        Assert.True(Running() && Host.Net.CustomMessagingManager.sent.Single().data[0] == 1);

        Use();
        World.AtCompany(); // leaving resets it to on
        Assert.True(Running());
        UnityEngine.Object.Destroy(item.gameObject);
        UnityEngine.Object.Destroy(client.gameObject);
    }

    [Fact]
    public void FindSegmentStretchesTheSpanByHalfWidthKeepsTheHeightWindowAndPrefersTheLaterSegment()
    {
        Vector3[] path = { new(0, 0, 0), new(0, 0, 10), new(10, 0, 10) };
        bool On(float x, float y, float z) => Belt.FindSegment(path, new Vector3(x, y, z), 0.75f, out _, out _);
        // Half width 0.75 stretches the span both along and across: -0.7 before the start counts,
        // -0.8 doesn't; 0.7 to the side counts, 0.8 doesn't.
        Assert.Equal(new[] { true, false, true, false }, new[] { On(0, 0, -0.7f), On(0, 0, -0.8f), On(0.7f, 0, 5), On(0.8f, 0, 5) });
        // The height window runs from 0.3 below to 1.2 above the path.
        Assert.Equal(new[] { true, false, true, false }, new[] { On(0, -0.29f, 5), On(0, -0.31f, 5), On(0, 1.19f, 5), On(0, 1.21f, 5) });
        // (0, 0, 10) ends segment 0 and starts segment 1; the later one wins, at t 0.
        Belt.FindSegment(path, new Vector3(0, 0, 10), 0.75f, out var seg, out var t);
        Assert.Equal((1, 0f), (seg, t));
    }
}
