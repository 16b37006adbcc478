/*
 * Covers what the plugin draws: the perimeter-pull toggle added to a chest's inventory window,
 * rings around lights while the player is in place mode, and an overlay over both minimap images.
 * Each test drives the game's own show or update method. It then reads the resulting Unity
 * components back: button state and tooltip text, LineRenderer points and colours, and overlay
 * texture pixels.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LinkedLightsCraft.Tests;

public class VisualsTests
{
    const string Btn = "LinkedLights_PerimeterToggleBtn";

    static InventoryGui Gui() => new GameObject("InventoryGui").AddComponent<InventoryGui>();
    /// <summary>
    /// The null-conditional makes a window without the button yield null rather than throw.
    /// </summary>
    static Button Toggle(InventoryGui gui) => gui.m_container.Find(Btn)?.GetComponent<Button>();

    [Fact]
    public void ChestButtonExcludesTheChestFromPullsUntilClickedAgain()
    {
        using var w = new World();
        w.Workbench();
        Container chest = w.Chest(2f, 0f, World.Stack(w.Wood, 5));
        Player player = w.LocalPlayer(1f, 0f);
        Piece wall = new GameObject("wall").AddComponent<Piece>();
        wall.m_resources = new[] { new Piece.Requirement { m_resItem = w.Wood, m_amount = 3 } };
        InventoryGui gui = Gui();

        gui.Show(chest);
        Button b = Toggle(gui);
        var rt = (RectTransform)b.transform;
        var tip = b.GetComponent<UITooltip>();
        Image icon = b.transform.Find("LinkedLights_VennIcon").GetComponent<Image>();
        Sprite on = icon.sprite;
        Assert.True(b.gameObject.activeInHierarchy);
        // The button sits right of x=160 and 20 below its anchor, and its icon texture is opaque
        // at both (7, 32) and (57, 32).
        Assert.True(rt.anchoredPosition.x > 160f && rt.anchoredPosition.y == -20f);
        Assert.True(on.texture.GetPixel(7, 32).a > 0.9f && on.texture.GetPixel(57, 32).a > 0.9f);
        Assert.StartsWith("Perimeter Pull: ON", tip.m_shownText);
        Assert.NotNull(tip.m_tooltipPrefab);

        // A click stores the exclusion on the chest's ZDO, flips the tooltip to OFF and swaps the
        // icon sprite.
        b.onClick.Invoke();
        Assert.True(chest.GetComponent<ZNetView>().GetZDO().GetBool(LinkedLightsPlugin.ExcludeChestZdoKey));
        Assert.StartsWith("Perimeter Pull: OFF", tip.m_shownText);
        Assert.NotSame(on, icon.sprite);
        gui.Hide();
        Assert.False(b.gameObject.activeSelf);
        // The chest is the only wood source, so once it is excluded the 3-wood wall can't be
        // built.
        Assert.False(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));

        gui.Show(chest);
        // Showing the same chest again reuses the button rather than adding a second; a second
        // click restores ON and the very same sprite object.
        Assert.Same(b, Toggle(gui));
        Assert.Single(gui.m_container.GetComponentsInChildren<Button>(true), x => x.name == Btn);
        b.onClick.Invoke();
        Assert.StartsWith("Perimeter Pull: ON", tip.m_shownText);
        Assert.Same(on, icon.sprite);
        gui.Hide();
        Assert.True(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
    }

    [Theory]
    [InlineData(false, "piece_chest_wood")]
    [InlineData(true, "piece_chest_private")]
    public void ChestButtonHiddenWhenOffOrNotAPullSource(bool setting, string prefab)
    {
        using var w = new World();
        InventoryGui gui = Gui();
        gui.Show(w.Chest(0f, 0f));
        Assert.True(Toggle(gui).gameObject.activeSelf);
        // The button is hidden when the setting is off, and also, with it on, for a private chest,
        // which is not a pull source.
        LinkedLightsPlugin.ShowChestToggleButtonEntry.Value = setting;
        gui.Show(w.Spawn<Container>(prefab, 3f));
        Assert.False(Toggle(gui).gameObject.activeSelf);
    }

    [Fact]
    public void RingsLieAroundNearbyLightsWhileTheHammerIsOut()
    {
        using var w = new World();
        LinkedLightsPlugin.LightBuildRadiusEntry.Value = 8f;
        w.Workbench();
        w.Torch(10f);
        w.Torch(60f);
        w.Torch(100f);
        Player player = w.LocalPlayer(30f, 0f);
        player.m_inPlaceMode = true;

        // With radius 8 and the player at 30, the torches at 10 and 60 (20 and 30 m away) get
        // rings and the one at 100 (70 m away) does not; each ring starts at torch x + 8.
        player.UpdatePlacement(true, 0.1f);
        LineRenderer[] rings = Object.FindObjectsOfType<LineRenderer>();
        Assert.Equal(new[] { 10f, 60f }, rings.Select(r => r.GetPosition(0).x - 8f).Order());
        foreach (LineRenderer ring in rings)
        {
            float x = ring.GetPosition(0).x - 8f;
            Assert.All(Enumerable.Range(0, ring.positionCount).Select(ring.GetPosition),
                p => Assert.Equal(64f, (p.x - x) * (p.x - x) + p.z * p.z, 2));
            Color c = ring.startColor;
            // The ring at 10, nearest the bench, must be opaque with green ≥ red > blue; the one
            // at 60 must be red-dominant and under half alpha.
            if (x == 10f)
                Assert.True(c.g >= c.r && c.r > c.b && c.a > 0.8f);
            else
                Assert.True(c.r > c.g && c.a < 0.5f);
        }

        player.m_inPlaceMode = false;
        // Leaving place mode removes every ring.
        player.UpdatePlacement(true, 0.1f);
        Assert.Empty(Object.FindObjectsOfType<LineRenderer>());
    }

    [Fact]
    public void RingsAreReusedAndRebuiltAtANewRadius()
    {
        using var w = new World();
        w.Torch(0f);
        Player player = w.LocalPlayer(0f, 0f);
        player.m_inPlaceMode = true;
        LineRenderer Ring()
        {
            player.UpdatePlacement(true, 0.1f);
            return Object.FindObjectsOfType<LineRenderer>().Single();
        }

        // Repeated updates return the same LineRenderer; after the radius changes to 5, the ring
        // around the torch at 0 is rebuilt with its first point at x=5.
        LineRenderer ring = Ring();
        Assert.Same(ring, Ring());
        LinkedLightsPlugin.LightBuildRadiusEntry.Value = 5f;
        Assert.Equal(5f, Ring().GetPosition(0).x);
    }

    [Fact]
    public void ZoneOverlayShowsTheLinkedCirclesOnBothMaps()
    {
        using var w = new World();
        w.Workbench();
        w.Torch(25f);
        w.Torch(80f);
        Player player = w.LocalPlayer(0f, 0f);
        player.m_inPlaceMode = true;
        Minimap map = new GameObject("Minimap").AddComponent<Minimap>();

        map.UpdateMap(player, 0.1f, true);
        foreach (RawImage image in new[] { map.m_mapImageSmall, map.m_mapImageLarge })
        {
            // The overlay is the image's first child and shares its uvRect, so its pixels line up
            // with the map.
            RawImage overlay = image.transform.GetChild(0).GetComponent<RawImage>();
            var tex = (Texture2D)overlay.texture;
            Color At(float x)
            {
                // Converts a world x to the map's 0–1 coordinates, then scales them to texture
                // pixels.
                map.WorldToMapPoint(new Vector3(x, 0f, 0f), out float mx, out float my);
                return tex.GetPixel((int)(mx * tex.width), (int)(my * tex.height));
            }
            Assert.True(overlay.gameObject.activeInHierarchy);
            Assert.Equal(image.uvRect, overlay.uvRect);
            // x=33 lies inside the circle of the torch at 25 and shows translucent green; x=50 is
            // outside every circle, and the spot of the torch at 80 stays fully transparent.
            Color c = At(33f);
            Assert.True(c.g > c.r && c.g > c.b && c.a > 0f && c.a < 1f);
            Assert.Equal(0f, At(50f).a);
            Assert.Equal(0f, At(80f).a);
        }

        player.m_inPlaceMode = false;
        // Out of place mode, both overlays are switched off.
        map.UpdateMap(player, 0.1f, true);
        Assert.False(map.m_mapImageSmall.transform.GetChild(0).gameObject.activeSelf);
        Assert.False(map.m_mapImageLarge.transform.GetChild(0).gameObject.activeSelf);
    }
}
