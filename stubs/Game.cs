// Stand-in for the game's world: items and inventories, players, pieces, crafting stations,
// chests, wards, fires, smelters, cooking stations and turrets. Each member does the plain game
// work its callers expect; every object keeps its state in its ZDO where the game does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Utils
{
    public static string GetPrefabName(GameObject go)
    {
        int clone = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? go.name.Substring(0, clone) : go.name;
    }
}

public enum GlobalKeys { NoCraftCost, NoWorkbench }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() => instance = this;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
}

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;
    public readonly HashSet<string> m_installed = new HashSet<string>();

    private void Awake() => instance = this;
    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}

public class ItemDrop : MonoBehaviour
{
    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 50;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>The despawn timer ran out: the item goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TimedDestruction() => Destroy(gameObject);

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // Creates a bare new object carrying the prefab's name. The game instead instantiates the
        // drop prefab itself.
        var go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
}

/// <summary>
/// Keeps a plain list of stacks with no grid positions and no change callback. The game's inventory
/// puts each stack in a grid slot and notifies listeners on every change.
/// </summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    public Inventory(string name, int width, int height) => m_slots = width * height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    private IEnumerable<ItemDrop.ItemData> Named(string name, int quality = -1) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality));

    public int CountItems(string name, int quality = -1) => Named(name, quality).Sum(i => i.m_stack);
    public bool HaveItem(string name, bool matchWorldLevel = true) => Named(name).Any();

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) => isPrefabName
        ? m_inventory.FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name)
        : Named(name, quality).FirstOrDefault();

    /// <summary>Stacks onto matching stacks, then into free slots; false, adding nothing, when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(item.m_shared.m_maxStackSize, 1);
        List<ItemDrop.ItemData> stacks = Named(item.m_shared.m_name, item.m_quality).ToList();
        int room = stacks.Sum(s => Math.Max(0, max - s.m_stack)) + (m_slots - m_inventory.Count) * max;
        if (item.m_stack <= 0 || room < item.m_stack)
            return false;

        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in stacks)
        {
            int add = Math.Min(left, Math.Max(0, max - stack.m_stack));
            stack.m_stack += add;
            left -= add;
        }
        while (left > 0)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(left, max);
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        return true;
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0)
            m_inventory.Remove(item);
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in Named(name, itemQuality).ToList())
        {
            if (amount <= 0)
                break;
            int take = Math.Min(item.m_stack, amount);
            RemoveItem(item, take);
            amount -= take;
        }
    }
}

public class Character : MonoBehaviour
{
    /// <summary>What the message HUD shows last.</summary>
    public string m_lastMessage;

    /// <summary>
    /// Only stores the text. In the game the base Character ignores messages and Player shows them
    /// on the message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => m_lastMessage = msg;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    /// <summary>
    /// Lacks CanAlmostBuild, which the game's enum also has.
    /// </summary>
    public enum RequirementMode { CanBuild, IsKnown }

    public static Player m_localPlayer;
    public long m_playerID;
    /// <summary>The no-cost cheat.</summary>
    public bool m_noPlacementCost;
    /// <summary>The hammer is out.</summary>
    public bool m_inPlaceMode;

    private void OnDestroy()
    {
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    public long GetPlayerID() => m_playerID;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool InPlaceMode() => m_inPlaceMode;

    /// <summary>True when the inventory alone holds every requirement.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(0));

    /// <summary>True when the inventory alone covers every requirement, or any one of them for one-of recipes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        List<Piece.Requirement> needed = piece.m_resources.Where(r => r.m_resItem != null && r.GetAmount(qualityLevel) > 0).ToList();
        Func<Piece.Requirement, bool> covered = r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount;
        return piece.m_requireOnlyOneIngredient && needed.Count > 0 ? needed.Any(covered) : needed.All(covered);
    }

    /// <summary>Removes up to the required amounts from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements.Where(r => r.m_resItem != null))
            m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    /// <summary>Moves the placement ghost; nothing is drawn here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt) { }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public string m_dlc = "";

    private ZDO Zdo => GetComponent<ZNetView>()?.GetZDO();
    public long GetCreator() => Zdo?.GetLong("creator") ?? 0L;
    public void SetCreator(long uid) => Zdo?.Set("creator", uid);
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
    public bool m_requireOnlyOneIngredient;
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.FirstOrDefault(s => s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

public class Container : MonoBehaviour
{
    public int m_width = 5;
    public int m_height = 4;
    public bool m_autoDestroyEmpty;
    private Inventory m_inventory;
    private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_inventory = new Inventory(name, m_width, m_height);

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    /// <summary>Writes the inventory into the chest's ZDO.</summary>
    private void Save() => GetComponent<ZNetView>()?.GetZDO()?.Set("items",
        string.Join(",", m_inventory.GetAllItems().Select(i => $"{i.m_shared.m_name}:{i.m_stack}:{i.m_quality}")));
}

public class Vagon : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Switch : MonoBehaviour { }

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    /// <summary>How often the shield has flashed.</summary>
    public int m_flashCount;

    private ZDO Zdo => GetComponent<ZNetView>()?.GetZDO();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_allAreas.Add(this);
        GetComponent<ZNetView>()?.Register<long>("ToggleEnabled", RPC_ToggleEnabled);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>Placed by a player: records the creator's name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string name) => Zdo?.Set("creatorName", name);

    /// <summary>False when an enabled ward covering the point denies the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (!area.IsEnabled() || area.HaveLocalAccess() || Vector3.Distance(area.transform.position, point) > area.m_radius + radius)
                continue;
            if (flash)
                area.FlashShield(false);
            return false;
        }
        return true;
    }

    /// <summary>The creator or a permitted player flips the ward.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ToggleEnabled(long uid, long playerID)
    {
        // Permitted players may toggle the ward here as well. In the game only the creator can.
        if (GetComponent<Piece>()?.GetCreator() == playerID || IsPermitted(playerID))
            SetEnabled(!IsEnabled());
    }

    public bool IsEnabled() => Zdo?.GetBool("enabled") ?? false;
    public void SetEnabled(bool enabled) => Zdo?.Set("enabled", enabled);
    public string GetCreatorName() => Zdo?.GetString("creatorName");
    /// <summary>
    /// Only counts flashes; the game plays the shield effect.
    /// </summary>
    public void FlashShield(bool flashConnected) => m_flashCount++;

    public bool HaveLocalAccess()
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return id != 0L && (GetComponent<Piece>()?.GetCreator() == id || IsPermitted(id));
    }

    public bool IsPermitted(long playerID) => GetPermittedPlayers().Any(p => p.Key == playerID);

    public List<KeyValuePair<long, string>> GetPermittedPlayers()
    {
        var players = new List<KeyValuePair<long, string>>();
        for (int i = 0; i < (Zdo?.GetInt("permitted") ?? 0); i++)
            players.Add(new KeyValuePair<long, string>(Zdo.GetLong("pu_id" + i), Zdo.GetString("pu_name" + i)));
        return players;
    }

    public void SetPermittedPlayers(List<KeyValuePair<long, string>> users)
    {
        Zdo.Set("permitted", users.Count);
        for (int i = 0; i < users.Count; i++)
        {
            Zdo.Set("pu_id" + i, users[i].Key);
            Zdo.Set("pu_name" + i, users[i].Value);
        }
    }
}

public class Fireplace : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;

    private ZDO Zdo => GetComponent<ZNetView>()?.GetZDO();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    public bool IsBurning() => (Zdo?.GetFloat(ZDOVars.s_fuel) ?? 0f) > 0f;

    /// <summary>Adds one fuel item from the user's inventory while below m_maxFuel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || Zdo == null || m_fuelItem == null)
            return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        float current = Zdo.GetFloat(ZDOVars.s_fuel);
        if (!user.GetInventory().HaveItem(fuel) || Mathf.CeilToInt(current) >= m_maxFuel)
            return false;
        user.GetInventory().RemoveItem(fuel, 1);
        Zdo.Set(ZDOVars.s_fuel, current + 1f);
        return true;
    }
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public ItemDrop m_fuelItem;
    public int m_maxFuel = 20;
    public int m_maxOre = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZDO Zdo => GetComponent<ZNetView>().GetZDO();
    public float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel);
    public int GetQueueSize() => Zdo.GetInt("queued");

    /// <summary>Takes the given fuel item or the first one carried; refused when full.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        item ??= user.GetInventory().GetItem(fuel);
        if (item == null || item.m_shared.m_name != fuel || GetFuel() > m_maxFuel - 1)
            return false;
        user.GetInventory().RemoveItem(item, 1);
        Zdo.Set(ZDOVars.s_fuel, GetFuel() + 1f);
        return true;
    }

    /// <summary>Takes the given ore or the first convertible item carried; refused when the queue is full.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item ??= user.GetInventory().GetAllItems().FirstOrDefault(i => m_conversion.Any(c => c.m_from.m_itemData.m_shared.m_name == i.m_shared.m_name));
        if (item == null || !m_conversion.Any(c => c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name) || GetQueueSize() >= m_maxOre)
            return false;
        user.GetInventory().RemoveItem(item, 1);
        Zdo.Set("item" + GetQueueSize(), item.m_shared.m_name);
        Zdo.Set("queued", GetQueueSize() + 1);
        return true;
    }
}

public class CookingStation : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_slots = 4;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZDO Zdo => GetComponent<ZNetView>().GetZDO();
    public float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel);

    /// <summary>Puts one fuel item, while it needs fuel, or else one raw item from the inventory on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
            return false;
        Inventory inv = user.GetInventory();
        if (m_fuelItem != null && GetFuel() < m_maxFuel && inv.HaveItem(m_fuelItem.m_itemData.m_shared.m_name))
        {
            inv.RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
            Zdo.Set(ZDOVars.s_fuel, GetFuel() + 1f);
            return true;
        }
        int slot = Enumerable.Range(0, m_slots).FirstOrDefault(i => Zdo.GetString("slot" + i) == "", -1);
        ItemConversion raw = m_conversion.FirstOrDefault(c => inv.HaveItem(c.m_from.m_itemData.m_shared.m_name));
        if (slot < 0 || raw == null)
            return false;
        inv.RemoveItem(raw.m_from.m_itemData.m_shared.m_name, 1);
        Zdo.Set("slot" + slot, raw.m_from.name);
        return true;
    }
}

public class Turret : MonoBehaviour
{
    public class AmmoType
    {
        public ItemDrop m_ammo;
    }

    public int m_maxAmmo = 40;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();

    private ZDO Zdo => GetComponent<ZNetView>().GetZDO();
    public int GetAmmo() => Zdo.GetInt("ammo");
    public string GetAmmoType() => Zdo.GetString("ammoType");

    /// <summary>Loads one allowed ammo item carried: the loaded type only, up to m_maxAmmo.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || GetAmmo() >= m_maxAmmo)
            return false;
        Inventory inv = character.GetInventory();
        AmmoType ammo = m_allowedAmmo.FirstOrDefault(a => inv.HaveItem(a.m_ammo.m_itemData.m_shared.m_name)
                                                           && (GetAmmo() == 0 || a.m_ammo.name == GetAmmoType()));
        if (ammo == null)
            return false;
        inv.RemoveItem(ammo.m_ammo.m_itemData.m_shared.m_name, 1);
        Zdo.Set("ammo", GetAmmo() + 1);
        Zdo.Set("ammoType", ammo.m_ammo.name);
        return true;
    }
}
