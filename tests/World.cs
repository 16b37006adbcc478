// The tests' host: loads the plugin as the mod loader does, spawns game objects as their prefabs
// would, and destroys everything afterwards. Tests run one at a time: the plugin's state and its
// patches are process-wide.
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LinkedLightsCraft.Tests;

public sealed class World : IDisposable
{
    /// <summary>
    /// A fresh temp directory per World keeps each test's config file separate; Dispose deletes it.
    /// </summary>
    public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "llc-" + Guid.NewGuid().ToString("N"));
    public readonly LinkedLightsPlugin Plugin;
    public readonly ItemDrop Wood;

    public World()
    {
        // Earlier tests leave keys held, so every World starts with no keys down and as the
        // server.
        Input.SetKey(KeyCode.LeftShift, false);
        Input.SetKey(KeyCode.LeftAlt, false);
        ZNet.m_isServer = true;
        // Set before the plugin component is added so that the plugin's config file is created
        // under ConfigDir.
        Paths.ConfigPath = ConfigDir;
        Plugin = new GameObject("BepInEx_Manager").AddComponent<LinkedLightsPlugin>();
        Wood = Item("Wood", "$item_wood");
    }

    public string ConfigFile => Plugin.Config.ConfigFilePath;

    public static ItemDrop Item(string prefab, string sharedName)
    {
        ItemDrop drop = new GameObject(prefab).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = sharedName;
        // The drop prefab is the item's own GameObject, so its name, such as "RawMeat", is what
        // the cooking station stores.
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        return drop;
    }

    public static ItemDrop.ItemData Stack(ItemDrop drop, int count)
    {
        // Cloned so each stack has its own count and can go into a different inventory.
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = count;
        return item;
    }

    /// <summary>
    /// Counts by shared name, so all stacks made from the same drop are counted together.
    /// </summary>
    public static int Count(Inventory inventory, ItemDrop drop) => inventory.CountItems(drop.m_itemData.m_shared.m_name);

    /// <summary>A networked object as its prefab spawns: ZNetView first, a Piece for built chests and wards.</summary>
    public T Spawn<T>(string prefab, float x, float z = 0f) where T : Component
    {
        var go = new GameObject(prefab);
        go.transform.position = new Vector3(x, 0f, z);
        go.AddComponent<ZNetView>();
        if (typeof(T) == typeof(Container) || typeof(T) == typeof(PrivateArea))
            go.AddComponent<Piece>();
        return go.AddComponent<T>();
    }

    public CraftingStation Workbench(float x = 0f, float z = 0f)
    {
        CraftingStation bench = Spawn<CraftingStation>("piece_workbench", x, z);
        bench.m_name = "$piece_workbench";
        return bench;
    }

    public Fireplace Torch(float x, float z = 0f, float fuel = 5f, string prefab = "piece_groundtorch_wood")
    {
        Fireplace torch = Spawn<Fireplace>(prefab, x, z);
        torch.m_fuelItem = Wood;
        // Fuel lives in the ZDO; the default of 5 is the starting level the fire tests check
        // against.
        torch.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, fuel);
        return torch;
    }

    public Container Chest(float x, float z, params ItemDrop.ItemData[] items)
    {
        Container chest = Spawn<Container>("piece_chest_wood", x, z);
        foreach (ItemDrop.ItemData item in items)
            chest.GetInventory().AddItem(item);
        return chest;
    }

    public Player LocalPlayer(float x, float z, params ItemDrop.ItemData[] items)
    {
        Player player = Spawn<Player>("Player", x, z);
        // ID 1 is the local creator that the ward tests match against.
        player.m_playerID = 1L;
        Player.m_localPlayer = player;
        foreach (ItemDrop.ItemData item in items)
            player.GetInventory().AddItem(item);
        return player;
    }

    public void Dispose()
    {
        // Includes inactive objects, such as a hidden chest button, so nothing carries into the
        // next test.
        foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>(true))
            UnityEngine.Object.Destroy(go);
        // Recursive, since the plugin wrote its config file inside.
        Directory.Delete(ConfigDir, true);
    }
}
