/*
 * Runs this process first as a server and then, through ToClient, as a client to test how the
 * plugin shares its settings over the routed RPC. ZRoutedRpc records every call in m_sent, Deliver
 * hands a package to a handler as if it came from a given peer, and PlayerLoop.Run advances time.
 * Bench40 is the probe: with the torch at 30 and radius 12 the workbench search at 40 succeeds,
 * while at radius 5 it fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace LinkedLightsCraft.Tests;

public class SyncTests
{
    const string Rpc = "LinkedLights_SyncConfig";

    static World Server(out ZNet net)
    {
        var w = new World();
        w.Workbench();
        w.Torch(30f);
        net = new GameObject("ZNet").AddComponent<ZNet>();
        return w;
    }

    static ZPackage Uid(long uid) => new ZPackage(BitConverter.GetBytes(uid));

    static CraftingStation Bench40() => CraftingStation.HaveBuildStationInRange("$piece_workbench", new Vector3(40f, 0f, 0f));

    // The server's package for radius 5; this process then acts as a client of peer 9.
    static ZPackage ToClient()
    {
        LinkedLightsPlugin.LightBuildRadiusEntry.Value = 5f;
        // Setting the radius to 5 makes the server broadcast; that package is taken from m_sent
        // before the local value returns to 12, so the package carries 5 while the local config
        // holds 12.
        var pkg = (ZPackage)ZRoutedRpc.instance.m_sent.Last().parameters[0];
        LinkedLightsPlugin.LightBuildRadiusEntry.Value = 12f;
        ZNet.m_isServer = false;
        // Peer 9 is then treated as the server, and its packages are the ones the client accepts.
        ZRoutedRpc.instance.m_serverPeerID = 9L;
        return pkg;
    }

    [Fact]
    public void ServerSendsSettingsToNewPeerAndOnChangeAndClientUsesThem()
    {
        using World w = Server(out ZNet net);
        var sent = ZRoutedRpc.instance.m_sent;
        net.RPC_PeerInfo(new ZRpc(), Uid(7L));
        // The send to a new peer is delayed: nothing has gone out after 1.9 s, and one call to
        // peer 7 has gone by 2.1 s.
        PlayerLoop.Run(1.9f);
        Assert.Empty(sent);
        PlayerLoop.Run(0.2f);
        Assert.Equal((7L, Rpc), (sent[0].target, sent[0].method));

        ZPackage pkg = ToClient();
        // The change made inside ToClient went out as the second call, addressed to target 0.
        Assert.Equal((0L, Rpc), (sent[1].target, sent[1].method));
        Assert.NotNull(Bench40());
        // Delivered from the server, radius 5 applies and the search at 40 fails; turning sync off
        // afterwards falls back to the local 12.
        ZRoutedRpc.instance.Deliver(9L, Rpc, pkg);
        Assert.Null(Bench40());
        LinkedLightsPlugin.EnableServerConfigSyncEntry.Value = false;
        Assert.NotNull(Bench40());
    }

    [Theory]
    [InlineData(8L, 0)]
    [InlineData(9L, 10)]
    public void ClientIgnoresPackageFromOtherSenderOrTruncated(long sender, int cut)
    {
        using World w = Server(out _);
        // A package from a sender other than 9, or the same package with its last 10 bytes cut, is
        // ignored; with cut 0 the range keeps the whole array.
        byte[] data = ToClient().GetArray();
        ZRoutedRpc.instance.Deliver(sender, Rpc, new ZPackage(data[..^cut]));
        Assert.False(ServerConfigSync.HasServerConfig);
        Assert.NotNull(Bench40());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ServerSendsNothingWhenPeerLeftOrSyncOff(bool peerLeaves)
    {
        using World w = Server(out ZNet net);
        net.RPC_PeerInfo(new ZRpc(), Uid(7L));
        // If the peer is gone by the time the delay ends, or sync is off, neither the peer's send
        // nor the change broadcast happens within 3 s.
        if (peerLeaves)
            net.m_peers.Clear();
        else
        {
            LinkedLightsPlugin.EnableServerConfigSyncEntry.Value = false;
            LinkedLightsPlugin.LightBuildRadiusEntry.Value = 5f;
        }
        PlayerLoop.Run(3f);
        Assert.Empty(ZRoutedRpc.instance.m_sent);
    }

    [Fact]
    public void PullFromChestOwnedElsewhereIsTakenLocallyAndByTheOwner()
    {
        using World w = Server(out _);
        new GameObject("ZNetScene").AddComponent<ZNetScene>();
        Container chest = w.Chest(5f, 0f, World.Stack(w.Wood, 10));
        ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
        // Peer 5 owns the chest, not this process.
        zdo.SetOwner(5L);
        Player player = w.LocalPlayer(2f, 0f);
        var piece = new GameObject("piece").AddComponent<Piece>();
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = w.Wood, m_amount = 4 } };

        Assert.True(player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        // Building takes 4 of the 10 wood from the chest here, 10 → 6, and sends one
        // RemoveFromChest call to peer 5.
        player.ConsumeResources(piece.m_resources, 0);
        Assert.Equal(6, World.Count(chest.GetInventory(), w.Wood));
        var call = ZRoutedRpc.instance.m_sent.Single();
        Assert.Equal((5L, "LinkedLights_RemoveFromChest"), (call.target, call.method));

        chest.GetInventory().AddItem(World.Stack(w.Wood, 4));
        zdo.SetOwner(7L);
        // The chest is topped back to 10 and handed to peer 7; the call arriving here is forwarded
        // to the current owner instead of being applied.
        ZRoutedRpc.instance.Deliver(2L, call.method, call.parameters);
        Assert.Equal((7L, call.method), (ZRoutedRpc.instance.m_sent.Last().target, ZRoutedRpc.instance.m_sent.Last().method));
        zdo.SetOwner(ZNet.GetUID());
        chest.SetInUse(true); // the owner has it open
        // Once this process owns the chest, the forwarded call removes the 4 wood, 10 → 6, even
        // while the chest is in use.
        ZRoutedRpc.instance.Deliver(7L, call.method, ZRoutedRpc.instance.m_sent.Last().parameters);
        Assert.Equal(6, World.Count(chest.GetInventory(), w.Wood));
    }

    [Fact]
    public void EditedConfigReloadsOnceAfterQuietAndBroadcasts()
    {
        using World w = Server(out _);
        var sent = ZRoutedRpc.instance.m_sent;
        Assert.NotNull(Bench40());
        var clock = Stopwatch.StartNew();
        // Removing the torch prefab's name from the config text means that after reload the torch
        // at 30 no longer links, and Bench40 fails.
        File.WriteAllText(w.ConfigFile, File.ReadAllText(w.ConfigFile).Replace("piece_groundtorch_wood,", ""));
        while (sent.Count == 0 && clock.ElapsedMilliseconds < 5000)
        {
            Thread.Sleep(20);
            PlayerLoop.Run(0.05f);
        }
        // The reload waits for a quiet spell, so the first broadcast comes no sooner than 350 ms
        // after the write.
        Assert.InRange(clock.ElapsedMilliseconds, 350, 5000);
        // Another half second and another frame must not bring a second send.
        Thread.Sleep(500);
        PlayerLoop.Run(0.05f);
        Assert.Equal(0L, sent.Single().target);
        Assert.Null(Bench40());
    }

    [Fact]
    public void LogoutClearsStateAndUnloadRemovesPatches()
    {
        using World w = Server(out ZNet net);
        var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        gui.Show(w.Chest(5f, 0f));
        GameObject button = gui.m_container.Find("LinkedLights_PerimeterToggleBtn").gameObject;
        Assert.True(button.activeSelf);
        ZRoutedRpc.instance.Deliver(9L, Rpc, ToClient());
        Assert.True(ServerConfigSync.HasServerConfig);

        // Destroying ZNet counts as logout: server settings, tracked containers and lights are
        // cleared, and the chest button is hidden.
        UnityEngine.Object.Destroy(net.gameObject);
        Assert.False(ServerConfigSync.HasServerConfig);
        Assert.Empty(LinkedLightsPlugin.ActiveContainers);
        Assert.Empty(LinkedLightsPlugin.ActiveLights);
        Assert.False(button.activeSelf);
        // The patches remain, so a torch spawned now is tracked again and Bench40 succeeds; after
        // the plugin object is destroyed, a new torch no longer reaches the bench.
        w.Torch(30f);
        Assert.NotNull(Bench40());

        UnityEngine.Object.Destroy(w.Plugin.gameObject);
        w.Torch(30f);
        Assert.Null(Bench40());
    }
}
