/*
 * Checks the perimeter features tied to dropped items and wards on a chain of torches. An item
 * dropped near a torch linked to a workbench is kept. With ExtendWardsToPerimeter, a ward's
 * protection, permitted players and on/off toggle reach across the whole linked perimeter. Chain
 * lays out the scene, and Ward places a guard stone with a creator, state and permitted list; the
 * local player has ID 1, so wards created by 1 are the player's own.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace LinkedLightsCraft.Tests;

public class WardDropTests
{
    // Workbench at 0, torches every 20 m to 100; a torch at 200 linked to a forge; local player 1.
    static World Chain()
    {
        var w = new World();
        w.Workbench();
        foreach (float x in new[] { 20f, 40f, 60f, 80f, 100f, 200f })
            w.Torch(x);
        // The torch at 200 and the forge at 215 form a separate group with no workbench.
        w.Spawn<CraftingStation>("forge", 215f).m_name = "$piece_forge";
        w.LocalPlayer(90f, 0f);
        return w;
    }

    static PrivateArea Ward(World w, float x, long creator, bool enabled = true, params long[] permitted)
    {
        var ward = w.Spawn<PrivateArea>("guard_stone", x);
        ward.GetComponent<Piece>().SetCreator(creator);
        ward.SetEnabled(enabled);
        // Each permitted ID gets the name "p" + ID, so permitted lists can be compared as a
        // dictionary.
        ward.SetPermittedPlayers(permitted.Select(p => new KeyValuePair<long, string>(p, "p" + p)).ToList());
        return ward;
    }

    static void Extend(bool on) => LinkedLightsPlugin.ExtendWardsToPerimeterEntry.Value = on;

    static ItemDrop DropAndTime(World w, float x)
    {
        ItemDrop drop = ItemDrop.DropItem(w.Wood.m_itemData, 1, new Vector3(x, 0f, 0f), Quaternion.identity);
        // TimedDestruction either keeps the drop or destroys it; the tests compare with != null
        // and == null because Unity reports a destroyed object as null.
        drop.TimedDestruction();
        return drop;
    }

    [Fact]
    public void ItemInATorchCircleLinkedToTheWorkbenchStays()
    {
        using World w = Chain();
        // x=105 lies beside the torch at 100, at the far end of the chain from the workbench.
        Assert.True(DropAndTime(w, 105f) != null);
    }

    [Theory]
    [InlineData(130f, true)]  // outside every circle
    [InlineData(200f, true)]  // forge, no workbench
    [InlineData(105f, false)]
    public void ItemElsewhereOrWithPreventItemDespawnOffGoes(float x, bool prevent)
    {
        using World w = Chain();
        LinkedLightsPlugin.PreventItemDespawnEntry.Value = prevent;
        Assert.True(DropAndTime(w, x) == null);
    }

    [Fact]
    public void ForeignWardInThePerimeterDeniesAFarPointAndFlashes()
    {
        using World w = Chain();
        PrivateArea ward = Ward(w, 0f, 2L);
        Extend(true);
        // The foreign ward at 0 is 90 m away, yet a point inside the same perimeter is denied,
        // with one flash and the private-zone message.
        Assert.False(PrivateArea.CheckAccess(new Vector3(90f, 0f, 0f), 0f, true, false));
        Assert.Equal(1, ward.m_flashCount);
        Assert.Equal("$msg_privatezone", Player.m_localPlayer.m_lastMessage);
    }

    [Theory]
    [InlineData(false, true, false, 90f)] // setting off
    [InlineData(true, false, false, 90f)] // foreign ward disabled
    [InlineData(true, true, true, 90f)]   // own ward covers the point
    [InlineData(true, true, false, 200f)] // another perimeter
    public void CheckAccessKeepsTheGamesGrant(bool extend, bool enabled, bool mine, float x)
    {
        using World w = Chain();
        PrivateArea ward = Ward(w, 0f, 2L, enabled);
        if (mine)
            Ward(w, 100f, 1L);
        Extend(extend);
        // In each case the access the game grants stands, and the foreign ward doesn't flash.
        Assert.True(PrivateArea.CheckAccess(new Vector3(x, 0f, 0f), 0f, true, false));
        Assert.Equal(0, ward.m_flashCount);
    }

    static PrivateArea SetUpNewWard(World w, float x, bool permitsMe, long owner = 1L)
    {
        // The group ward at 0, created by 2, permits player 3 and, when permitsMe, the local
        // player 1; the new ward at x starts disabled, created by 1, with its ZDO owned by owner.
        Ward(w, 0f, 2L, true, permitsMe ? new[] { 3L, 1L } : new[] { 3L }).Setup("p2");
        Extend(true);
        PrivateArea ward = Ward(w, x, 1L, false);
        ward.GetComponent<ZNetView>().GetZDO().SetOwner(owner);
        ward.Setup("p1");
        return ward;
    }

    [Fact]
    public void NewWardTakesTheGroupsPlayersAndState()
    {
        using World w = Chain();
        PrivateArea ward = SetUpNewWard(w, 90f, true);
        Assert.True(ward.IsEnabled());
        // The new ward copies the enabled state and the permitted players plus the group ward's
        // creator p2, while its own creator 1 is left off the list.
        Assert.Equal(new Dictionary<long, string> { [3L] = "p3", [2L] = "p2" }, ward.GetPermittedPlayers());
    }

    [Theory]
    [InlineData(90f, false, 1L)]  // no accessible ward
    [InlineData(200f, true, 1L)]  // another perimeter
    [InlineData(90f, true, 2L)]   // owned elsewhere
    public void NewWardWithoutAnAccessibleWardOfItsPerimeterIsLeft(float x, bool permitsMe, long owner)
    {
        using World w = Chain();
        PrivateArea ward = SetUpNewWard(w, x, permitsMe, owner);
        Assert.False(ward.IsEnabled());
        // In each case nothing is copied: the ward stays disabled with an empty list.
        Assert.Empty(ward.GetPermittedPlayers());
    }

    [Fact]
    public void ToggleSpreadsToTheWardsOfThePerimeterThePlayerManages()
    {
        using World w = Chain();
        PrivateArea a = Ward(w, 0f, 1L, false), owned = Ward(w, 40f, 2L, false, 1L);
        PrivateArea b = Ward(w, 60f, 1L, false), c = Ward(w, 100f, 1L, false);
        // Wards owned by peers 2 and 3: their ToggleEnabled runs later on that peer, outside this
        // toggle's propagation.
        var network = new Queue<System.Action>();
        // b and c are created by 1 but owned by peers 2 and 3, so their toggles go out as RPCs,
        // which are queued here.
        foreach (var (ward, owner) in new[] { (b, 2L), (c, 3L) })
        {
            ward.GetComponent<ZNetView>().GetZDO().SetOwner(owner);
            ward.GetComponent<ZNetView>().Register<long>("ToggleEnabled", (uid, player) => network.Enqueue(() => ward.RPC_ToggleEnabled(uid, player)));
        }
        Extend(true);
        // Toggling a as player 1 also reaches owned (created by 2, permits 1), and reaches the
        // remote b and c once the queued calls run.
        a.RPC_ToggleEnabled(1L, 1L);
        while (network.Count > 0)
            network.Dequeue()();
        Assert.True(a.IsEnabled() && owned.IsEnabled() && b.IsEnabled() && c.IsEnabled());
    }

    [Theory]
    [InlineData(80f, 2L, 1L)]  // not the player's to manage
    [InlineData(200f, 1L, 1L)] // another perimeter
    [InlineData(40f, 3L, 3L)]  // the toggle itself refused
    public void ToggleDoesNotReachOtherWards(float x, long creator, long player)
    {
        using World w = Chain();
        PrivateArea a = Ward(w, 0f, 1L, false), other = Ward(w, x, creator, false);
        Extend(true);
        // a is enabled only when player 1 asks; the other ward stays off in every case.
        a.RPC_ToggleEnabled(1L, player);
        Assert.Equal(player == 1L, a.IsEnabled());
        Assert.False(other.IsEnabled());
    }
}
