// The host's part: loads the plugin as the mod loader does, lays out a workbench, a line of
// torches leading away from it and a chest of wood by the far torch, then makes the game's calls
// for building there with too little wood carried.
using System;
using LinkedLightsCraft;
using UnityEngine;

// Sets up a scene with the plugin component added first, then asks whether a wall costing six wood
// can be built by a player who stands 50 m from the bench and carries two. In the stubs' own logic
// both checks fail: the bench reaches 20 m and two is less than six.
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<LinkedLightsPlugin>();

// AddComponent runs Awake at once, so the ZNetView is added before T to be there when T's Awake
// looks for it. Chests alone also get a Piece.
T Spawn<T>(string prefab, Vector3 position) where T : Component
{
    var go = new GameObject(prefab);
    go.transform.position = position;
    go.AddComponent<ZNetView>();
    if (typeof(T) == typeof(Container))
        go.AddComponent<Piece>();
    return go.AddComponent<T>();
}

var wood = new GameObject("Wood").AddComponent<ItemDrop>();
wood.m_itemData.m_shared.m_name = "$item_wood";
wood.m_itemData.m_dropPrefab = wood.gameObject;
// Clone is a shallow copy, so every stack shares one SharedData and its name, which is what
// CountItems matches on.
ItemDrop.ItemData Wood(int stack)
{
    ItemDrop.ItemData item = wood.m_itemData.Clone();
    item.m_stack = stack;
    return item;
}

CraftingStation bench = Spawn<CraftingStation>("piece_workbench", Vector3.zero);
bench.m_name = "$piece_workbench";
foreach (float x in new[] { 20f, 35f, 50f })
    Spawn<Fireplace>("piece_groundtorch_wood", new Vector3(x, 0f, 0f));

// About 3.6 m from the player at (50, 0, 0): 2 m across x and 3 m along z.
Container chest = Spawn<Container>("piece_chest_wood", new Vector3(52f, 0f, 3f));
chest.GetInventory().AddItem(Wood(20));

Player player = Spawn<Player>("Player", new Vector3(50f, 0f, 0f));
Player.m_localPlayer = player;
player.GetInventory().AddItem(Wood(2));

Piece wall = new GameObject("woodwall").AddComponent<Piece>();
wall.m_craftingStation = bench;
wall.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 6 } };

Vector3 at = player.transform.position;
Console.WriteLine($"Player at {at}, {Vector3.Distance(at, bench.transform.position):F0} m from the workbench.");
CraftingStation found = CraftingStation.HaveBuildStationInRange("$piece_workbench", at);
Console.WriteLine($"HaveBuildStationInRange: {(found != null ? found.name : "none")}");
Console.WriteLine($"Wood carried: {player.GetInventory().CountItems("$item_wood")}, in the chest: {chest.GetInventory().CountItems("$item_wood")}, the wall needs 6.");
bool canBuild = player.HaveRequirements(wall, Player.RequirementMode.CanBuild);
Console.WriteLine($"HaveRequirements(CanBuild): {canBuild}");
if (canBuild)
{
    // Quality level 0 makes GetAmount return m_amount, which is 6, and multiplier 1 leaves it at
    // 6.
    player.ConsumeResources(wall.m_resources, 0, -1, 1);
    Console.WriteLine($"ConsumeResources: wood carried {player.GetInventory().CountItems("$item_wood")}, in the chest {chest.GetInventory().CountItems("$item_wood")}.");
}

UnityEngine.Object.Destroy(loader);
