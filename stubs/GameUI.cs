// Stand-in for the game's UI: the inventory panel (chest view, crafting, requirement rows), its
// tooltips, the message HUD and the two maps. The parts are built as the game's prefabs hold them;
// nothing is drawn.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    /// <summary>
    /// Only Center is defined in this stub; the game's enum also has TopLeft, with the value 1.
    /// </summary>
    public enum MessageType { Center = 2 }
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    /// <summary>The texts of the open tooltip.</summary>
    public string m_shownText;

    private void UpdateTextElements() => m_shownText = m_topic + "\n" + m_text;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_container;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    private Container m_currentContainer;

    /// <summary>Builds the container panel: take-all and stack-all buttons, each with an Image and a Text child.</summary>
    private void Awake()
    {
        instance = this;
        var panel = new GameObject("Container");
        panel.transform.SetParent(transform);
        m_container = panel.AddComponent<RectTransform>();
        m_takeAllButton = CreateButton("TakeAll", "Take all", 100f);
        m_stackAllButton = CreateButton("StackAll", "Place stacks", -40f);
        UITooltip tooltip = m_stackAllButton.gameObject.AddComponent<UITooltip>();
        tooltip.m_tooltipPrefab = new GameObject("InventoryTooltip");
        tooltip.m_tooltipPrefab.SetActive(false);
        panel.SetActive(false);
    }

    private Button CreateButton(string name, string label, float x)
    {
        var go = new GameObject(name);
        go.transform.SetParent(m_container);
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.anchoredPosition = new Vector2(x, -20f);
        rt.sizeDelta = new Vector2(120f, 40f);
        go.AddComponent<Image>();
        var text = new GameObject("Text");
        text.transform.SetParent(go.transform);
        text.AddComponent<RectTransform>();
        text.AddComponent<Text>().text = label;
        return go.AddComponent<Button>();
    }

    /// <summary>Opens a chest, which is in use while open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        if (m_currentContainer != null)
            m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container != null)
            container.SetInUse(true);
        m_container.gameObject.SetActive(container != null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (m_currentContainer != null)
            m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    /// <summary>Crafts m_craftRecipe: checks, consumes (one ingredient for one-of recipes), adds the product.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        // Unlike the game's DoCrafting, this stub neither removes the item being upgraded nor
        // raises the player's crafting skill; it only checks the items, consumes them and adds the
        // product.
        Recipe recipe = m_craftRecipe;
        if (recipe == null)
            return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int amount = m_multiCrafting ? Math.Max(m_multiCraftAmount, 1) : 1;
        if (!player.NoCostCheat() && !player.HaveRequirementItems(recipe, false, quality, amount))
            return;

        Inventory inv = player.GetInventory();
        Piece.Requirement[] used = recipe.m_resources;
        if (recipe.m_requireOnlyOneIngredient)
        {
            Piece.Requirement one = recipe.m_resources.FirstOrDefault(r =>
                r.m_resItem != null && inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(quality) * amount);
            if (one == null)
                return;
            used = new[] { one };
        }
        if (!player.NoCostCheat())
            player.ConsumeResources(used, quality, -1, amount);

        ItemDrop.ItemData product = recipe.m_item.m_itemData.Clone();
        product.m_stack = recipe.m_amount * amount;
        product.m_quality = quality;
        product.m_dropPrefab = recipe.m_item.gameObject;
        inv.AddItem(product);
    }

    /// <summary>Writes "have/need" into the row's res_amount text, red when short.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        Text amount = elementRoot.Find("res_amount")?.GetComponent<Text>();
        if (amount == null || req.m_resItem == null)
            return false;
        int need = req.GetAmount(quality) * craftMultiplier;
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
        amount.text = $"{have}/{need}";
        amount.color = have < need ? new Color(1f, 0f, 0f) : Color.white;
        return true;
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    /// <summary>The map texture's side in pixels, and the world metres a pixel covers.</summary>
    public int m_textureSize = 256;
    public float m_pixelSize = 2f;
    public float m_smallZoom = 0.25f;

    private void Awake()
    {
        instance = this;
        m_mapImageSmall = CreateImage("map_small");
        m_mapImageLarge = CreateImage("map_large");
    }

    private RawImage CreateImage(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform);
        go.AddComponent<RectTransform>();
        return go.AddComponent<RawImage>();
    }

    /// <summary>World position to map texture coordinates (0 to 1), the world's centre at the middle.</summary>
    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        float half = m_textureSize / 2f;
        mx = (p.x / m_pixelSize + half) / m_textureSize;
        my = (p.z / m_pixelSize + half) / m_textureSize;
    }

    /// <summary>Centres the small map on the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMap(Player player, float dt, bool takeInput)
    {
        // The game's UpdateMap also handles input, zoom and the large map; this stub only
        // recentres the small map's uvRect and ignores dt and takeInput.
        if (player == null)
            return;
        WorldToMapPoint(player.transform.position, out float mx, out float my);
        m_mapImageSmall.uvRect = new Rect(mx - m_smallZoom / 2f, my - m_smallZoom / 2f, m_smallZoom, m_smallZoom);
    }
}
