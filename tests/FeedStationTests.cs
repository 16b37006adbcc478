/*
 * Drives the plugin's feed-station behaviour through the game's own interaction entry points: a
 * smelter, fire, cooking station or turret used by a player with an empty inventory is supplied
 * from chests around a linked light. Each test builds the scene with Base, then calls Interact,
 * OnAddFuel or OnAddOre, and compares the station's ZDO values with what left the chests. Holding
 * LeftShift acts as the fill key and stays held until the next World resets it. The closing
 * assertion in most tests shows that pulled items never end up in the player's inventory.
 */
using UnityEngine;
using Xunit;

namespace LinkedLightsCraft.Tests;

public class FeedStationTests
{
    // Workbench, a torch linking out to 30 m, a chest by it, the player carrying nothing.
    static Player Base(World w, out Container chest, params ItemDrop.ItemData[] inChest)
    {
        w.Workbench();
        w.Torch(25f);
        // The chest sits at (28, 2) and the player at (27, 0), about a metre apart near the torch;
        // tests hand it the stacks to pull from.
        chest = w.Chest(28f, 2f, inChest);
        return w.LocalPlayer(27f, 0f);
    }

    static Smelter Smelter(World w, ItemDrop coal, ItemDrop ore, float fuel = 0f)
    {
        Smelter s = w.Spawn<Smelter>("smelter", 30f);
        s.m_fuelItem = coal;
        // Converting ore to itself is enough for the smelter to accept ore into its queue; the
        // tests only count the queue, never the output.
        s.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = ore });
        // Starting fuel goes straight into the ZDO; the refusal test passes 20, the amount the
        // fill-key theory shows a smelter takes from empty.
        s.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, fuel);
        return s;
    }

    static ItemDrop Coal => World.Item("Coal", "$item_coal");
    static ItemDrop Ore => World.Item("CopperOre", "$item_copperore");

    [Fact]
    public void SmelterTakesFuelAndOreFromALinkedChest()
    {
        using var w = new World();
        ItemDrop coal = Coal, ore = Ore;
        Player p = Base(w, out Container chest, World.Stack(coal, 5), World.Stack(ore, 5));
        Smelter s = Smelter(w, coal, ore);

        // One press with no fill key moves exactly one coal and one ore: fuel 0 → 1, queue 0 → 1,
        // and each chest stack 5 → 4.
        Assert.True(s.OnAddFuel(null, p, null));
        Assert.True(s.OnAddOre(null, p, null));
        Assert.Equal((1f, 1), (s.GetFuel(), s.GetQueueSize()));
        Assert.Equal((4, 4), (World.Count(chest.GetInventory(), coal), World.Count(chest.GetInventory(), ore)));
        Assert.Empty(p.GetInventory().GetAllItems());
    }

    [Fact]
    public void FireTakesOneFuelFromAChestAndTheFillKeyFillsIt()
    {
        using var w = new World();
        Player p = Base(w, out Container chest, World.Stack(w.Wood, 20));
        Fireplace fire = w.Torch(30f, 0f, 5f);

        // A plain interact adds a single wood, 5 → 6.
        Assert.True(fire.Interact(p, false, false));
        Assert.Equal(6f, fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel));
        // With LeftShift held, the next interact tops the fire up to 10 and takes 4 more wood, so
        // the chest goes 20 − 1 − 4 = 15.
        Input.SetKey(KeyCode.LeftShift, true);
        fire.Interact(p, false, false);
        Assert.Equal(10f, fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel));
        Assert.Equal(15, World.Count(chest.GetInventory(), w.Wood));
        Assert.Empty(p.GetInventory().GetAllItems());
    }

    [Fact]
    public void CookingStationTakesARawItemFromAChest()
    {
        using var w = new World();
        ItemDrop meat = World.Item("RawMeat", "$item_meat_raw");
        Player p = Base(w, out Container chest, World.Stack(meat, 5));
        CookingStation c = w.Spawn<CookingStation>("piece_cookingstation", 30f);
        c.m_conversion.Add(new CookingStation.ItemConversion { m_from = meat, m_to = meat });

        Assert.True(c.Interact(p, false, false));
        // The slot stores the drop prefab's name, which World.Item sets to the GameObject name
        // "RawMeat".
        Assert.Equal("RawMeat", c.GetComponent<ZNetView>().GetZDO().GetString("slot0"));
        Assert.Equal(4, World.Count(chest.GetInventory(), meat));
        Assert.Empty(p.GetInventory().GetAllItems());
    }

    static Turret Turret(World w, params ItemDrop[] ammo)
    {
        Turret t = w.Spawn<Turret>("piece_turret", 30f);
        foreach (ItemDrop a in ammo)
            t.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = a });
        return t;
    }

    [Fact]
    public void TurretLoadsOneAmmoFromAChestAndTheFillKeyFillsIt()
    {
        using var w = new World();
        ItemDrop bolt = World.Item("BoltWood", "$item_bolt_wood");
        Player p = Base(w, out Container chest, World.Stack(bolt, 50));
        Turret t = Turret(w, bolt);

        // The first interact loads one bolt; with the fill key the turret fills to 40, so the
        // chest keeps 50 − 40 = 10.
        Assert.True(t.Interact(p, false, false));
        Assert.Equal(1, t.GetAmmo());
        Input.SetKey(KeyCode.LeftShift, true);
        t.Interact(p, false, false);
        Assert.Equal((40, "BoltWood"), (t.GetAmmo(), t.GetAmmoType()));
        Assert.Equal(10, World.Count(chest.GetInventory(), bolt));
        Assert.Empty(p.GetInventory().GetAllItems());
    }

    [Fact]
    public void LoadedTurretTakesOnlyItsLoadedAmmo()
    {
        using var w = new World();
        ItemDrop wood = World.Item("BoltWood", "$item_bolt_wood"), bone = World.Item("BoltBone", "$item_bolt_bone");
        Player p = Base(w, out Container chest, World.Stack(wood, 10), World.Stack(bone, 2));
        Turret t = Turret(w, wood, bone);
        // Preloads 3 bone bolts through the raw ZDO keys; the later total of 5 shows GetAmmo and
        // GetAmmoType read them.
        t.GetComponent<ZNetView>().GetZDO().Set("ammo", 3);
        t.GetComponent<ZNetView>().GetZDO().Set("ammoType", "BoltBone");
        Input.SetKey(KeyCode.LeftShift, true);

        // The fill key takes only the loaded type: both bone bolts go in (3 + 2 = 5) and the 10
        // wood bolts stay in the chest.
        Assert.True(t.Interact(p, false, false));
        Assert.Equal((5, "BoltBone"), (t.GetAmmo(), t.GetAmmoType()));
        Assert.Equal((10, 0), (World.Count(chest.GetInventory(), wood), World.Count(chest.GetInventory(), bone)));
        Assert.Empty(p.GetInventory().GetAllItems());
    }

    [Theory]
    [InlineData(false, 30, 20)]
    [InlineData(false, 9, 9)]
    [InlineData(true, 30, 10)]
    [InlineData(true, 9, 9)]
    public void FillKeyFillsASmelterToItsFreeSlotsOrUntilTheChestsRunOut(bool ore, int inChests, int fed)
    {
        using var w = new World();
        ItemDrop item = ore ? Ore : Coal;
        // The items are split over two chests, inChests − 4 beside the player and 4 in the one at
        // x=22, so a fill that drains both must pull from each.
        Player p = Base(w, out Container chest, World.Stack(item, inChests - 4));
        Container far = w.Chest(22f, 0f, World.Stack(item, 4));
        Smelter s = Smelter(w, item, item);
        Input.SetKey(KeyCode.LeftShift, true);

        Assert.True(ore ? s.OnAddOre(null, p, null) : s.OnAddFuel(null, p, null));
        // With 30 on hand, coal stops at 20 fuel and ore at 10 queued; with 9, both chests empty
        // out. For ore with 30: 26 + 4 = 30, 10 fed, 20 left between the two chests.
        Assert.Equal(fed, ore ? s.GetQueueSize() : (int)s.GetFuel());
        Assert.Equal(inChests - fed, World.Count(chest.GetInventory(), item) + World.Count(far.GetInventory(), item));
        Assert.Empty(p.GetInventory().GetAllItems());
    }

    [Fact]
    public void FullSmelterRefusesAndTheChestKeepsTheItem()
    {
        using var w = new World();
        ItemDrop coal = Coal;
        Player p = Base(w, out Container chest, World.Stack(coal, 5));
        Smelter s = Smelter(w, coal, Ore, 20f);

        // At 20 fuel the smelter is full: the call returns false and no coal leaves the chest.
        Assert.False(s.OnAddFuel(null, p, null));
        Assert.Equal(20f, s.GetFuel());
        Assert.Equal(5, World.Count(chest.GetInventory(), coal));
        Assert.Empty(p.GetInventory().GetAllItems());
    }

    [Fact]
    public void CarriedItemIsUsedAndNothingIsStaged()
    {
        using var w = new World();
        ItemDrop coal = Coal;
        Player p = Base(w, out Container chest, World.Stack(coal, 5));
        // A single carried coal is fed first; even with the fill key held, nothing is then pulled,
        // so the chest keeps all 5 and the player ends empty.
        p.GetInventory().AddItem(World.Stack(coal, 1));
        Smelter s = Smelter(w, coal, Ore);
        Input.SetKey(KeyCode.LeftShift, true);

        Assert.True(s.OnAddFuel(null, p, null));
        Assert.Equal(1f, s.GetFuel());
        Assert.Equal(5, World.Count(chest.GetInventory(), coal));
        Assert.Empty(p.GetInventory().GetAllItems());
    }

    [Theory]
    [InlineData("AllowFeedStations")]
    [InlineData("PullFromPerimeterChests")]
    [InlineData("DisablePullKey")]
    public void NothingIsPulledWhenSwitchedOff(string off)
    {
        using var w = new World();
        Player p = Base(w, out Container chest, World.Stack(w.Wood, 5));
        Fireplace fire = w.Torch(30f, 0f, 5f);
        // Three ways to switch pulling off: either config entry set to false, or LeftAlt held
        // during the interact.
        if (off == "DisablePullKey")
            Input.SetKey(KeyCode.LeftAlt, true);
        else
            (off == "AllowFeedStations" ? LinkedLightsPlugin.AllowFeedStationsEntry : LinkedLightsPlugin.PullFromPerimeterChestsEntry).Value = false;

        // With nothing carried and no pull, the interact fails, and fuel and chest both stay at 5.
        Assert.False(fire.Interact(p, false, false));
        Assert.Equal(5f, fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel));
        Assert.Equal(5, World.Count(chest.GetInventory(), w.Wood));
    }
}
