/*
 * Tests how the plugin extends the workbench's build range along a chain of lit torches and lets
 * building and crafting draw on chests within that chain. Each test lays the same line of bench,
 * torches and player through the World helper, sets the plugin's static config entries, then calls
 * the game's own requirement, consumption and crafting methods and asserts the counts left in the
 * player's inventory and the chests. Chests at 48 and 30 sit inside torch circles, so they count
 * as linked. The World is disposed after every test.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static LinkedLightsCraft.LinkedLightsPlugin;

namespace LinkedLightsCraft.Tests;

public sealed class BuildCraftTests : IDisposable
{
    readonly World w = new();
    readonly ItemDrop stone = World.Item("Stone", "$item_stone"), club = World.Item("Club", "$item_club");
    /// <summary>
    /// The player's spot, beyond the bench's own range of 20 but inside the torch at 45's circle.
    /// </summary>
    static readonly Vector3 Far = new(50f, 0f, 0f);
    CraftingStation bench;
    Player p;

    public void Dispose() => w.Dispose();

    // bench at 0 (build range 20), torches at 25 and 45 (radius 12), player at 50
    void Lay(int carried, float fuel = 5f)
    {
        bench = w.Workbench();
        w.Torch(25f, 0f, fuel);
        w.Torch(45f);
        p = w.LocalPlayer(50f, 0f, World.Stack(w.Wood, carried));
    }

    /// <summary>
    /// A requirement of n of an item.
    /// </summary>
    static Piece.Requirement Req(ItemDrop d, int n) => new() { m_resItem = d, m_amount = n };
    int Wood(Container c) => World.Count(c.GetInventory(), w.Wood);
    int Has(ItemDrop d) => World.Count(p.GetInventory(), d);
    Container Chest(float x, int wood) => w.Chest(x, 0f, World.Stack(w.Wood, wood));

    /// <summary>
    /// A piece needing the given wood, tied to the laid bench, so the bench's range decides whether
    /// it can be built.
    /// </summary>
    Piece WoodPiece(int wood)
    {
        Piece piece = new GameObject("piece_wall").AddComponent<Piece>();
        piece.m_resources = new[] { Req(w.Wood, wood) };
        piece.m_craftingStation = bench;
        return piece;
    }

    /// <summary>
    /// An InventoryGui whose selected recipe makes a club from the given requirements; oneOf sets
    /// m_requireOnlyOneIngredient.
    /// </summary>
    InventoryGui Gui(bool oneOf, params Piece.Requirement[] reqs)
    {
        InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        gui.m_craftRecipe = new Recipe { m_item = club, m_resources = reqs, m_requireOnlyOneIngredient = oneOf };
        return gui;
    }

    [Fact]
    public void BuildRangeReachesAlongTheTorchChain()
    {
        Lay(0);
        Assert.Same(bench, CraftingStation.HaveBuildStationInRange("$piece_workbench", Far));
    }

    /// <summary>
    /// With overlap on, the torches at 25 and 45 are 20 apart: radius 9 gives 9 + 9 = 18 and the
    /// chain breaks, while radius 12 gives 24 and it holds. Fuel 0 with RequireLit leaves the torch
    /// at 25 unlit.
    /// </summary>
    [Theory]
    [InlineData(false, 12f, 5f, "", true, false)] // centre mode: bench-torch gap
    [InlineData(false, 25f, 5f, "", true, true)]
    [InlineData(true, 9f, 5f, "", true, false)]   // chain broken
    [InlineData(true, 12f, 0f, "", true, false)]  // unlit
    [InlineData(true, 12f, 5f, "piece_walltorch", true, false)]
    [InlineData(true, 12f, 5f, "", false, false)] // plugin off
    public void WhichLightsLinkTheBench(bool overlap, float radius, float fuel, string allowed, bool on, bool found)
    {
        Lay(0, fuel);
        AllowedLightPrefabsEntry.Value = allowed;
        LinkOverlappingCirclesEntry.Value = overlap;
        LightBuildRadiusEntry.Value = radius;
        RequireLitEntry.Value = true;
        ModEnabledEntry.Value = on;
        Assert.Equal(found, CraftingStation.HaveBuildStationInRange("$piece_workbench", Far) == bench);
    }

    /// <summary>
    /// The player carries 3 of 10 wood, a shortfall of 7: the chest at 48 is nearer and gives all
    /// 4, then the chest at 30 gives 3 of its 10, leaving 0, 0 and 7.
    /// </summary>
    [Fact]
    public void BuildingTakesTheShortfallFromLinkedChestsNearestFirst()
    {
        Lay(3);
        Container near = Chest(48f, 4), far = Chest(30f, 10);
        Piece piece = WoodPiece(10);
        Assert.True(p.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        p.ConsumeResources(piece.m_resources, 0, -1, 1);
        Assert.Equal((0, 0, 7), (Has(w.Wood), Wood(near), Wood(far)));
    }

    /// <summary>
    /// The player carries 3 of 10 wood and the chest holds 10, so true means the chest's wood was
    /// counted; of these cases, only the forge placed out of range at 500 with the NoWorkbench key
    /// set gives true.
    /// </summary>
    [Theory]
    [InlineData("mode", false)]
    [InlineData("cheat", false)]
    [InlineData("nocost", false)]
    [InlineData("forge", false)]
    [InlineData("forge+noworkbench", true)]
    [InlineData("dlc", false)]
    public void BuildLeavesVanillasAnswerWhereChestsDoNotApply(string c, bool ok)
    {
        Lay(3);
        Chest(48f, 10);
        Piece piece = WoodPiece(10);
        var mode = c == "mode" ? Player.RequirementMode.IsKnown : Player.RequirementMode.CanBuild;
        p.m_noPlacementCost = c == "cheat";
        if (c == "nocost" || c.EndsWith("noworkbench"))
            new GameObject("ZoneSystem").AddComponent<ZoneSystem>().SetGlobalKey(c == "nocost" ? GlobalKeys.NoCraftCost : GlobalKeys.NoWorkbench);
        if (c.StartsWith("forge"))
        {
            piece.m_craftingStation = w.Spawn<CraftingStation>("forge", 500f);
            piece.m_craftingStation.m_name = "$piece_forge";
        }
        if (c == "dlc")
        {
            new GameObject("DLCMan").AddComponent<DLCMan>();
            piece.m_dlc = "Ashlands";
        }
        Assert.Equal(ok, p.HaveRequirements(piece, mode));
    }

    /// <summary>
    /// Each case blocks the chest one way; when it is pulled, 7 of its 10 wood go to cover the
    /// player's shortfall, leaving 3. The outside chest sits at y 20, and the cart's hold counts
    /// only with AllowShipsAndCarts on.
    /// </summary>
    [Theory]
    [InlineData("key", false)]
    [InlineData("item", false)]
    [InlineData("box", false)]
    [InlineData("open", false)]
    [InlineData("toggle", false)]
    [InlineData("ward", false)]
    [InlineData("outside", false)]
    [InlineData("cart", false)]
    [InlineData("cart+on", true)]
    public void BuildPullsOnlyFromAllowedChests(string c, bool pulled)
    {
        Lay(3);
        Container chest;
        if (c.StartsWith("cart"))
        {
            var cart = new GameObject("Cart");
            cart.AddComponent<Vagon>();
            var hold = new GameObject("cart_hold");
            hold.transform.SetParent(cart.transform);
            hold.transform.position = new Vector3(48f, 0f, 0f);
            hold.AddComponent<ZNetView>();
            chest = hold.AddComponent<Container>();
            chest.GetInventory().AddItem(World.Stack(w.Wood, 10));
            AllowShipsAndCartsEntry.Value = c == "cart+on";
        }
        else
            chest = w.Chest(48f, c == "outside" ? 20f : 0f, World.Stack(w.Wood, 10));
        // Input keeps held keys in static state, so each case sets LeftAlt explicitly to clear any
        // earlier press.
        Input.SetKey(KeyCode.LeftAlt, c == "key");
        if (c == "item") DisallowedItemsEntry.Value = "Wood";
        if (c == "box") DisallowedContainersEntry.Value = "piece_chest_wood";
        chest.SetInUse(c == "open");
        SetContainerExcludedByToggle(chest, c == "toggle");
        if (c == "ward") w.Spawn<PrivateArea>("guard_stone", 48f).SetEnabled(true);
        Piece piece = WoodPiece(10);
        Assert.Equal(pulled, p.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        p.ConsumeResources(piece.m_resources, 0, -1, 1);
        Assert.Equal(pulled ? 3 : 10, Wood(chest));
    }

    /// <summary>
    /// Discovery mode counts only the 3 carried wood and fails, while the craft check passes with
    /// the chest. Crafting 2 needs 5 × 2 = 10 wood: 3 carried plus 7 from the chest, leaving it 3,
    /// with 2 clubs made.
    /// </summary>
    [Fact]
    public void CraftingTakesTheShortfallFromLinkedChests()
    {
        Lay(3);
        Container chest = Chest(48f, 10);
        InventoryGui gui = Gui(false, Req(w.Wood, 5));
        Assert.False(p.HaveRequirementItems(gui.m_craftRecipe, true, 1, 2));
        Assert.True(p.HaveRequirementItems(gui.m_craftRecipe, false, 1, 2));
        gui.m_multiCrafting = true;
        gui.m_multiCraftAmount = 2;
        gui.DoCrafting(p);
        Assert.Equal((0, 3, 2), (Has(w.Wood), Wood(chest), Has(club)));
    }

    /// <summary>
    /// Stone is missing entirely, so the wood ingredient is used: 2 carried plus 3 from the chest
    /// make 5, leaving the chest 7.
    /// </summary>
    [Fact]
    public void OneOfRecipeStagesTheChestShareOfOneIngredient()
    {
        Lay(2);
        Container chest = Chest(48f, 10);
        Gui(true, Req(stone, 5), Req(w.Wood, 5)).DoCrafting(p);
        Assert.Equal((0, 7, 1), (Has(w.Wood), Wood(chest), Has(club)));
    }

    /// <summary>
    /// With a wood stack size of 2, the 5 wood would need 3 slots, but the 31 stacks of stone leave
    /// no room. The chest keeps its 6 wood and no club is made.
    /// </summary>
    [Fact]
    public void StagingIsUndoneWhenTheInventoryFills()
    {
        Lay(0);
        w.Wood.m_itemData.m_shared.m_maxStackSize = 2;
        p.GetInventory().AddItem(World.Stack(stone, 31 * 50));
        Container chest = Chest(48f, 6);
        Gui(true, Req(w.Wood, 5)).DoCrafting(p);
        Assert.Equal((0, 31, 6, 0), (Has(w.Wood), p.GetInventory().GetAllItems().Count, Wood(chest), Has(club)));
    }

    /// <summary>
    /// The 4 carried plus 6 stored meet the 10 needed, and because the chests make up the
    /// difference, the row shows the combined count in gold.
    /// </summary>
    [Fact]
    public void RequirementRowShowsCombinedCountInGold()
    {
        Text t = Row(4, 6, true);
        Assert.Equal(("10/10", new Color(1f, 0.86f, 0.35f, 1f)), (t.text, t.color));
    }

    /// <summary>
    /// With 12 carried, the player alone meets the need, so the row is white and shows 12 + 3 = 15.
    /// With no stored wood, or with combined counts off, only the carried 4 shows, in red.
    /// </summary>
    [Theory]
    [InlineData(12, 3, true, "15/10", false)]
    [InlineData(4, 0, true, "4/10", true)]
    [InlineData(4, 6, false, "4/10", true)]
    public void RequirementRowIsGoldOnlyWhenChestsMakeUpTheDifference(int carried, int stored, bool show, string text, bool red)
    {
        Text t = Row(carried, stored, show);
        Assert.Equal((text, red ? new Color(1f, 0f, 0f) : Color.white), (t.text, t.color));
    }

    /// <summary>
    /// Builds a requirement row whose res_amount child holds the Text that SetupRequirement writes
    /// the count and colour into.
    /// </summary>
    Text Row(int carried, int stored, bool show)
    {
        Lay(carried);
        Chest(48f, stored);
        ShowCombinedResourceCountsEntry.Value = show;
        var row = new GameObject("req");
        var res = new GameObject("res_amount");
        res.transform.SetParent(row.transform);
        Text t = res.AddComponent<Text>();
        InventoryGui.SetupRequirement(row.transform, Req(w.Wood, 10), p, true, 1, 1);
        return t;
    }
}
