using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LinkedLightsCraft;

[HarmonyPatch]
internal static class Patches {

    private static PropertyInfo _tmpTextProp;
    private static PropertyInfo _tmpColorProp;
    private static PropertyInfo _uiTextProp;
    private static PropertyInfo _uiColorProp;

    // amortized prune cadence: dead references get purged every 256 adds instead of on every destroy
    private static int _containerAddCounter;
    private static int _lightAddCounter;

    private static bool _isSyncingPerimeterWards;
    private static bool _inFillLoop;
    private static bool _ringsShownLastFrame;

    /// <summary>
    /// Boxed once because PropertyInfo.SetValue takes object, so a Color passed directly would be
    /// boxed on every call.
    /// </summary>
    private static readonly object GoldHighlightColorBoxed = new Color(1f, 0.86f, 0.35f, 1f);
    /// <summary>
    /// Each call clears its scratch set first, so the contents are valid only within one call.
    /// </summary>
    private static readonly HashSet<int> _wardComponentsScratch = new HashSet<int>();
    private static readonly HashSet<int> _stationComponentsScratch = new HashSet<int>();

    // register the RPCs once the network layer is up
    [HarmonyPatch(typeof(ZNet), "Awake")]
    [HarmonyPostfix]
    static void ZNet_Awake() {
        ServerConfigSync.RegisterRpc();
        PerimeterStorage.RegisterRpc();
    }

    // sends our settings when a peer completes handshake; runs on the server only
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    [HarmonyPostfix]
    static void ZNet_RPC_PeerInfo(ZNet __instance, ZRpc rpc) {
        if (__instance == null || !__instance.IsServer()) {
            return;
        }

        ZNetPeer peer = ValheimAccess.GetPeer(__instance, rpc);
        // A peer with uid 0 is skipped.
        if (peer != null && peer.m_uid != 0L) {
            ServerConfigSync.ScheduleSendToPeer(peer.m_uid);
        }
    }

    // clear statics on logout so caches, the open-chest UI and tracked objects don't leak into the next world
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    [HarmonyPostfix]
    static void ZNet_OnDestroy() {
        ServerConfigSync.Reset();
        PerimeterGraphCache.Clear();
        PerimeterStorage.InvalidateCache();
        ChestToggleUI.OnContainerClosed();

        LightRingVisual.Clear();
        MinimapZoneOverlay.Clear();

        // drop references so the next session doesn't iterate dangling entries
        LinkedLightsPlugin.ActiveLights.Clear();
        LinkedLightsPlugin.ActiveContainers.Clear();
        LinkedLightsPlugin.ActiveWards.Clear();

        // reset overlay edge-detection for the next session
        _ringsShownLastFrame = false;
    }

    // skips prefab instances created with ZNetView init disabled and objects without a ZNetView
    private static bool ShouldTrackOnAwake(Component c) {
        return c != null && !ZNetView.m_forceDisableInit && c.GetComponent<ZNetView>() != null;
    }

    [HarmonyPatch(typeof(Fireplace), "Awake")]
    [HarmonyPostfix]
    static void Fireplace_Awake(Fireplace __instance) {
        if (!ShouldTrackOnAwake(__instance)) {
            return;
        }

        // Every 256th tracked fireplace purges destroyed entries first. Between purges the set may
        // hold destroyed objects, which Unity's == reports as null, so readers must null-check.
        if (++_lightAddCounter >= 256) {
            _lightAddCounter = 0;
            LinkedLightsPlugin.ActiveLights.RemoveWhere(fp => fp == null);
        }

        LinkedLightsPlugin.ActiveLights.Add(__instance);
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    [HarmonyPostfix]
    static void Container_Awake(Container __instance) {
        if (!ShouldTrackOnAwake(__instance)) {
            return;
        }

        if (++_containerAddCounter >= 256) {
            _containerAddCounter = 0;
            LinkedLightsPlugin.ActiveContainers.RemoveWhere(c => c == null);
        }

        LinkedLightsPlugin.ActiveContainers.Add(__instance);
    }

    [HarmonyPatch(typeof(PrivateArea), "Awake")]
    [HarmonyPostfix]
    static void PrivateArea_Awake(PrivateArea __instance) {
        // Wards aren't pruned by count because their OnDestroy removes them directly.
        if (ShouldTrackOnAwake(__instance)) {
            LinkedLightsPlugin.ActiveWards.Add(__instance);
        }
    }

    // drop destroyed wards immediately: Remove() is a no-op when the HashSet doesn't contain it
    [HarmonyPatch(typeof(PrivateArea), "OnDestroy")]
    [HarmonyPostfix]
    static void PrivateArea_OnDestroy(PrivateArea __instance) {
        if (__instance != null) {
            LinkedLightsPlugin.ActiveWards.Remove(__instance);
        }
    }

    // track the open container so ChestToggleUI can read/switch its setting
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    [HarmonyPostfix]
    static void InventoryGui_Show(InventoryGui __instance, Container container) {
        ChestToggleUI.OnContainerOpened(__instance, container);
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    [HarmonyPostfix]
    static void InventoryGui_Hide() {
        ChestToggleUI.OnContainerClosed();
    }

    // extends ward protection across linked perimeters: a point inside a perimeter is denied when an enabled ward of the same perimeter denies the local player
    [HarmonyPatch(typeof(PrivateArea), "CheckAccess")]
    [HarmonyPostfix]
    static void PrivateArea_CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck, ref bool __result) {
        // This only turns a granted result into a denial; a vanilla denial is never lifted.
        if (!__result) {
            return;
        }

        if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.ExtendWards) {
            return;
        }

        if (Player.m_localPlayer == null) {
            return; // headless/dedicated server context — no local player to evaluate
        }

        List<PerimeterNode> nodes = PerimeterGraphCache.GetNodes();
        if (nodes.Count == 0) {
            return;
        }

        // collect component IDs whose perimeter overlaps the query point — only nodes with a station participate
        _wardComponentsScratch.Clear();
        for (int i = 0; i < nodes.Count; i++) {
            if (!nodes[i].HasStation) {
                continue;
            }
            // Node reach is widened by the query radius. Example: node radius 20 and query radius
            // 2 match points up to 22 away.
            float reach = nodes[i].Radius + radius;
            Vector3 delta = point - nodes[i].Position;
            if (delta.sqrMagnitude <= reach * reach) {
                _wardComponentsScratch.Add(nodes[i].ComponentId);
            }
        }

        if (_wardComponentsScratch.Count == 0) {
            return; // query point is outside every applicable perimeter — Valheim's own answer stands
        }

        // purge destroyed wards before scanning
        LinkedLightsPlugin.ActiveWards.RemoveWhere(w => w == null);

        // pass 1: if any enabled ward the player has access to covers the point, access stands
        foreach (PrivateArea ward in LinkedLightsPlugin.ActiveWards) {
            if (ward == null) {
                continue;
            }

            ZNetView zNetView = ward.GetComponent<ZNetView>();
            if (zNetView == null || !zNetView.IsValid()) {
                continue;
            }

            if (!ValheimAccess.IsWardEnabled(ward)) {
                continue;
            }

            if (!ValheimAccess.HaveLocalAccess(ward)) {
                continue;
            }

            float reach = ward.m_radius + radius;
            Vector3 delta = point - ward.transform.position;
            if (delta.sqrMagnitude <= reach * reach) {
                return; // accessible ward covers the point — granted regardless
            }
        }

        // pass 2: point is inside perimeter(s) but no accessible ward covers it; an enabled ward without access inside the same perimeter(s) denies access
        foreach (PrivateArea ward in LinkedLightsPlugin.ActiveWards) {
            if (ward == null) {
                continue;
            }

            ZNetView zNetView = ward.GetComponent<ZNetView>();
            if (zNetView == null || !zNetView.IsValid()) {
                continue;
            }

            if (!ValheimAccess.IsWardEnabled(ward)) {
                continue;
            }

            if (ValheimAccess.HaveLocalAccess(ward)) {
                continue; // already decided in pass 1; skip re-checking
            }

            Vector3 wardPos = ward.transform.position;

            // does any perimeter of the affected components contain this ward?
            bool found = false;
            for (int i = 0; i < nodes.Count; i++) {
                if (!_wardComponentsScratch.Contains(nodes[i].ComponentId)) {
                    continue;
                }

                // In pass 2 the ward's own position must lie inside a node of an affected
                // component. The query radius plays no part here, and nodes without a station
                // count too.
                float reach = nodes[i].Radius;
                Vector3 delta = wardPos - nodes[i].Position;
                if (delta.sqrMagnitude <= reach * reach) {
                    found = true;
                    break;
                }
            }

            if (!found) {
                continue;
            }

            // The shield flash and message only appear when the caller asked for flash; the denial
            // applies either way.
            if (flash) {
                ValheimAccess.FlashShield(ward, false);
                ValheimAccess.ShowCharacterMessage(Player.m_localPlayer, MessageHud.MessageType.Center, "$msg_privatezone");
            }

            __result = false;
            return;
        }
    }

    // finds other wards inside the perimeters that contain sourceWard
    private static List<PrivateArea> FindOtherWardsInSamePerimeter(PrivateArea sourceWard) {
        List<PrivateArea> result = new List<PrivateArea>();
        if (sourceWard == null) {
            return result;
        }

        List<PerimeterNode> nodes = PerimeterGraphCache.GetNodes();
        if (nodes.Count == 0) {
            return result;
        }

        Vector3 wardPos = sourceWard.transform.position;

        // collect participating perimeters: stationed nodes whose area contains this ward's position
        HashSet<int> affectedIds = new HashSet<int>();
        for (int i = 0; i < nodes.Count; i++) {
            if (!nodes[i].HasStation) {
                continue;
            }

            float reach = nodes[i].Radius;
            if ((wardPos - nodes[i].Position).sqrMagnitude <= reach * reach) {
                affectedIds.Add(nodes[i].ComponentId);
            }
        }

        if (affectedIds.Count == 0) {
            return result; // standalone ward outside any perimeter — nothing to mirror
        }

        LinkedLightsPlugin.ActiveWards.RemoveWhere(w => w == null);

        // accept other wards whose position falls inside a perimeter of the same components
        foreach (PrivateArea candidate in LinkedLightsPlugin.ActiveWards) {
            // The source ward is excluded; disabled wards are still included.
            if (candidate == null || candidate == sourceWard) {
                continue;
            }

            ZNetView zNetView = candidate.GetComponent<ZNetView>();
            if (zNetView == null || !zNetView.IsValid()) {
                continue;
            }

            Vector3 candidatePos = candidate.transform.position;
            for (int i = 0; i < nodes.Count; i++) {
                if (!affectedIds.Contains(nodes[i].ComponentId)) {
                    continue;
                }

                float reach = nodes[i].Radius;
                if ((candidatePos - nodes[i].Position).sqrMagnitude <= reach * reach) {
                    // The break adds each candidate at most once, even when several nodes contain
                    // it.
                    result.Add(candidate);
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Player id 0 never manages a ward. The creator always does; otherwise the permitted list
    /// decides.
    /// </summary>
    private static bool CanPlayerManageWard(PrivateArea ward, long playerId) {
        if (ward == null || playerId == 0L) {
            return false;
        }

        // creator owns its own ward
        Piece piece = ward.GetComponent<Piece>();
        if (piece != null && piece.GetCreator() == playerId) {
            return true;
        }

        return ValheimAccess.IsPermitted(ward, playerId);
    }

    // seeds a newly set-up ward with the access list and enabled flag from an accessible ward in the same perimeter
    [HarmonyPatch(typeof(PrivateArea), "Setup")]
    [HarmonyPostfix]
    static void PrivateArea_Setup(PrivateArea __instance) {
        if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.ExtendWards || __instance == null) {
            return;
        }

        // only the owner writes ZDO fields
        ZNetView zNetView = __instance.GetComponent<ZNetView>();
        // Non-owners return here, so only the ward's owner seeds it.
        if (zNetView == null || !zNetView.IsValid() || !zNetView.IsOwner()) {
            return;
        }

        List<PrivateArea> others = FindOtherWardsInSamePerimeter(__instance);
        if (others.Count == 0) {
            return;
        }

        // pick a source ward: prefer the first accessible enabled one
        PrivateArea source = null;
        // The first accessible ward is taken. A later enabled one replaces it and ends the search,
        // so the result is the first accessible enabled ward if any, else the first accessible
        // one.
        for (int i = 0; i < others.Count; i++) {
            if (!ValheimAccess.HaveLocalAccess(others[i])) {
                continue;
            }

            // accept any accessible ward; prefer an enabled one if one turns up later
            if (source == null || ValheimAccess.IsWardEnabled(others[i])) {
                source = others[i];
                if (ValheimAccess.IsWardEnabled(source)) {
                    break;
                }
            }
        }

        if (source == null) {
            return;
        }

        List<KeyValuePair<long, string>> seed = new List<KeyValuePair<long, string>>();
        HashSet<long> seen = new HashSet<long>();
        Piece myPiece = __instance.GetComponent<Piece>();
        long myCreator = myPiece != null ? myPiece.GetCreator() : 0L;

        List<KeyValuePair<long, string>> sourcePermits = ValheimAccess.GetPermittedPlayers(source);
        if (sourcePermits != null) {
            for (int j = 0; j < sourcePermits.Count; j++) {
                long id = sourcePermits[j].Key;
                // Zero ids and the new ward's own creator are left out, and seen keeps each player
                // once.
                if (id != 0L && id != myCreator && seen.Add(id)) {
                    seed.Add(sourcePermits[j]);
                }
            }
        }

        // include the source ward's creator — it may belong to another player
        Piece sourcePiece = source.GetComponent<Piece>();
        if (sourcePiece != null) {
            long srcCreator = sourcePiece.GetCreator();
            if (srcCreator != 0L && srcCreator != myCreator && seen.Add(srcCreator)) {
                string srcName = ValheimAccess.GetWardCreatorName(source) ?? "";
                seed.Add(new KeyValuePair<long, string>(srcCreator, srcName));
            }
        }

        // An empty seed leaves the new ward's list untouched.
        if (seed.Count > 0) {
            ValheimAccess.SetPermittedPlayers(__instance, seed);
        }

        // mirror the source's enabled state so a new ward inherits the group setting
        bool sourceEnabled = ValheimAccess.IsWardEnabled(source);
        if (ValheimAccess.IsWardEnabled(__instance) != sourceEnabled) {
            ValheimAccess.SetWardEnabled(__instance, sourceEnabled);
        }
    }

    // extends ward toggle across wards in the same perimeter; this pair syncs the enabled state only
    [HarmonyPatch(typeof(PrivateArea), "RPC_ToggleEnabled")]
    [HarmonyPrefix]
    static void PrivateArea_RPC_ToggleEnabled_Prefix(PrivateArea __instance, out bool __state) {
        // This captures the state before the toggle; a null ward records false.
        __state = __instance != null && ValheimAccess.IsWardEnabled(__instance);
    }

    [HarmonyPatch(typeof(PrivateArea), "RPC_ToggleEnabled")]
    [HarmonyPostfix]
    static void PrivateArea_RPC_ToggleEnabled_Postfix(PrivateArea __instance, long playerID, bool __state) {
        if (_isSyncingPerimeterWards || !LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.ExtendWards || __instance == null) {
            return;
        }

        bool newState = ValheimAccess.IsWardEnabled(__instance);
        if (newState == __state) {
            return; // transition was rejected — nothing to propagate
        }

        List<PrivateArea> others = FindOtherWardsInSamePerimeter(__instance);
        if (others.Count == 0) {
            return;
        }

        // This is set during propagation, so an RPC_ToggleEnabled run while it lasts returns early
        // instead of propagating again.
        _isSyncingPerimeterWards = true;
        try {
            for (int i = 0; i < others.Count; i++) {
                PrivateArea ward = others[i];
                if (ward == null) {
                    continue;
                }

                if (ValheimAccess.IsWardEnabled(ward) == newState) {
                    continue; // already in target state — no change to propagate
                }

                // The toggling player must be each ward's creator or be permitted on it.
                if (!CanPlayerManageWard(ward, playerID)) {
                    continue;
                }

                ZNetView zNetView = ward.GetComponent<ZNetView>();
                if (zNetView == null || !zNetView.IsValid()) {
                    continue;
                }

                // The state is written directly, by the ward's owner: another peer's ward is claimed
                // first. A ToggleEnabled RPC would flip it on its owner, whose own propagation is not
                // held back by this local flag, so a ward could be flipped twice.
                if (!zNetView.IsOwner()) {
                    zNetView.ClaimOwnership();
                }
                ValheimAccess.SetWardEnabled(ward, newState);
            }
        } finally {
            _isSyncingPerimeterWards = false;
        }
    }

    // dropped items inside a protected linked-light area don't despawn
    [HarmonyPatch(typeof(ItemDrop), "TimedDestruction")]
    [HarmonyPrefix]
    static bool ItemDrop_TimedDestruction(ItemDrop __instance) {
        if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.KeepDroppedItems || __instance == null) {
            return true;
        }

        // Returning false skips vanilla's despawn for this call, so the item stays as long as its
        // position stays protected.
        if (LinkedLightsPlugin.IsProtectedByWorkbenchLinkedLight(__instance.transform.position)) {
            return false;
        }

        return true;
    }

    // when a perimeter covering the point has this station linked, treat the station as present
    [HarmonyPatch(typeof(CraftingStation), "HaveBuildStationInRange")]
    [HarmonyPostfix]
    static void CraftingStation_HaveBuildStationInRange(string name, Vector3 point, ref CraftingStation __result) {
        // This only fills in when vanilla found no station, so a vanilla match is kept.
        if (__result != null || !LinkedLightsPlugin.IsEnabled) {
            return;
        }

        List<PerimeterNode> nodes = PerimeterGraphCache.GetNodes();
        if (nodes.Count == 0) {
            return;
        }

        _stationComponentsScratch.Clear();

        // pass 1: direct match — a node in reach with this station returns it; the scratch set records every component whose perimeter covers the point
        for (int i = 0; i < nodes.Count; i++) {
            float reach = nodes[i].Radius;
            if ((nodes[i].Position - point).sqrMagnitude > reach * reach) {
                continue;
            }

            _stationComponentsScratch.Add(nodes[i].ComponentId);

            // a node with a destroyed station falls through to pass 2 so a live peer in the same component can still match
            if (nodes[i].Station != null && nodes[i].StationName == name) {
                __result = nodes[i].Station;
                return;
            }
        }

        // No perimeter covers the point, so vanilla's null stands.
        if (_stationComponentsScratch.Count == 0) {
            return;
        }

        // pass 2: any member of an affected component with this station works
        for (int i = 0; i < nodes.Count; i++) {
            if (nodes[i].Station == null || nodes[i].StationName != name) {
                continue;
            }
            if (!_stationComponentsScratch.Contains(nodes[i].ComponentId)) {
                continue;
            }

            __result = nodes[i].Station;
            return;
        }
    }

    // no-cost cheat or the world's no-craft-cost key — vanilla needs no materials, nothing to extend
    private static bool IsNoCraftCostActive(Player player) {
        return (player != null && player.NoCostCheat()) ||
               (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
    }

    // build gate: inventory plus linked containers in range satisfy the piece's requirements
    [HarmonyPatch(typeof(Player), "HaveRequirements", typeof(Piece), typeof(Player.RequirementMode))]
    [HarmonyPostfix]
    static void Player_HaveRequirements(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result) {
        // This only turns a vanilla false into true; it never denies.
        if (__result) {
            return;
        }

        if (__instance != Player.m_localPlayer || piece == null) {
            return;
        }

        if (IsNoCraftCostActive(__instance)) {
            return;
        }

        // Other requirement modes are left to vanilla.
        if (mode != Player.RequirementMode.CanBuild) {
            return;
        }

        if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.PullFromChests) {
            return;
        }

        // pulling suppressed by the modifier key — leave the requirements to vanilla
        if (LinkedLightsPlugin.IsPullSuppressedByKey()) {
            return;
        }

        // still need station presence unless the world has the no-workbench key set
        if (piece.m_craftingStation != null &&
            CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position) == null) {
            // A missing station is only excused when the NoWorkbench global key is set.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) {
                return;
            }
        }

        // dlc-gated recipes
        if (!string.IsNullOrEmpty(piece.m_dlc) && DLCMan.instance != null && !ValheimAccess.IsDlcInstalled(DLCMan.instance, piece.m_dlc)) {
            return;
        }

        // Building pieces use quality level 0 and a multiplier of 1.
        if (HasCombinedRequirements(__instance, piece.m_resources, 0, 1)) {
            __result = true;
        }
    }

    // craft gate: inventory plus linked containers in range satisfy the recipe's requirements
    [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
    [HarmonyPostfix]
    static void Player_HaveRequirementItems(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result) {
        // Discover checks are left to vanilla, so container contents never count toward recipe
        // discovery.
        if (__result || discover) {
            return;
        }

        if (__instance != Player.m_localPlayer || piece == null) {
            return;
        }

        if (IsNoCraftCostActive(__instance)) {
            return;
        }

        if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.PullFromChests) {
            return;
        }

        // pulling suppressed by the modifier key — leave the requirements to vanilla
        if (LinkedLightsPlugin.IsPullSuppressedByKey()) {
            return;
        }

        if (HasCombinedRequirements(__instance, piece.m_resources, qualityLevel, amount, piece.m_requireOnlyOneIngredient)) {
            __result = true;
        }
    }

    // per requirement: player inventory count plus what linked containers near the player hold
    private static bool HasCombinedRequirements(Player player, Piece.Requirement[] requirements, int qualityLevel, int craftMultiplier, bool requireOnlyOne = false) {
        // Null requirements count as satisfied, while a player without an inventory fails below.
        if (requirements == null) {
            return true;
        }

        Inventory inv = player.GetInventory();
        if (inv == null) {
            return false;
        }

        Vector3 playerPos = player.transform.position;
        bool anyPresent = false;

        for (int i = 0; i < requirements.Length; i++) {
            Piece.Requirement req = requirements[i];
            if (req == null || req.m_resItem == null) {
                continue;
            }

            // Example: 3 per craft at multiplier 5 needs 15. A multiplier of 0 or less is treated
            // as 1.
            int required = req.GetAmount(qualityLevel) * Mathf.Max(craftMultiplier, 1);
            if (required <= 0) {
                continue;
            }

            anyPresent = true;

            string sharedName = req.m_resItem.m_itemData.m_shared.m_name;
            int initialPlayerCount = inv.CountItems(sharedName);
            // Containers are only counted when the inventory alone falls short. Example: 15 needed
            // and 6 carried is satisfied when linked containers near the player hold 9 or more.
            bool satisfied = initialPlayerCount >= required ||
                             initialPlayerCount + PerimeterStorage.CountItem(playerPos, sharedName, -1) >= required;

            // With requireOnlyOne, the first satisfied ingredient is enough. Otherwise every
            // ingredient must be satisfied on its own.
            if (requireOnlyOne) {
                if (satisfied) {
                    return true;
                }
            }
            else if (!satisfied) {
                return false;
            }
        }

        // requireOnlyOne with at least one counted ingredient and none satisfied returns false. If
        // no requirement had a positive amount, the requirements count as met.
        return !requireOnlyOne || !anyPresent;
    }

    // snapshot inventory counts before consumption; the postfix takes the shortfall from linked containers
    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    [HarmonyPrefix]
    static void Player_ConsumeResources_Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier, out Dictionary<string, int> __state) {
        // __state stays null whenever pulling doesn't apply, and that tells the postfix to do
        // nothing.
        __state = null;

        if (__instance != Player.m_localPlayer || requirements == null || __instance.NoCostCheat()) {
            return;
        }

        if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.PullFromChests) {
            return;
        }

        // pulling suppressed by the modifier key — vanilla consumption only
        if (LinkedLightsPlugin.IsPullSuppressedByKey()) {
            return;
        }

        Inventory inv = __instance.GetInventory();
        if (inv == null) {
            return;
        }

        __state = new Dictionary<string, int>();
        for (int i = 0; i < requirements.Length; i++) {
            Piece.Requirement req = requirements[i];
            if (req == null || req.m_resItem == null) {
                continue;
            }

            string sharedName = req.m_resItem.m_itemData.m_shared.m_name;
            // Each shared name is snapshotted once, even when several requirements name the same
            // item.
            if (!__state.ContainsKey(sharedName)) {
                __state[sharedName] = inv.CountItems(sharedName);
            }
        }
    }

    /// <summary>
    /// Priority.Last makes this run after other postfixes on ConsumeResources, so the inventory
    /// count it reads includes their changes.
    /// </summary>
    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    static void Player_ConsumeResources_Postfix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier, Dictionary<string, int> __state) {
        if (__state == null) {
            return;
        }

        if (__instance != Player.m_localPlayer || requirements == null) {
            return;
        }

        Inventory inv = __instance.GetInventory();
        if (inv == null) {
            return;
        }

        // requirements may repeat the same ingredient — sum per shared name
        Dictionary<string, int> requiredByName = new Dictionary<string, int>();
        for (int i = 0; i < requirements.Length; i++) {
            Piece.Requirement req = requirements[i];
            if (req == null || req.m_resItem == null) {
                continue;
            }

            int amount = req.GetAmount(qualityLevel) * Mathf.Max(multiplier, 1);
            if (amount <= 0) {
                continue;
            }

            string sharedName = req.m_resItem.m_itemData.m_shared.m_name;
            if (requiredByName.ContainsKey(sharedName)) {
                requiredByName[sharedName] += amount;
            }
            else {
                requiredByName[sharedName] = amount;
            }
        }

        // whatever the inventory didn't supply is taken from the linked containers
        Vector3 playerPos = __instance.transform.position;
        foreach (KeyValuePair<string, int> entry in requiredByName) {
            string sharedName = entry.Key;
            int required = entry.Value;

            // A name missing from the snapshot counts as 0 held.
            int preInv = __state.TryGetValue(sharedName, out int snapshot) ? snapshot : 0;
            int postInv = inv.CountItems(sharedName);

            // clamp to 0 so a stray gain doesn't count as consumption
            int inventoryConsumed = Mathf.Max(0, preInv - postInv);
            // This is the shortfall taken from the containers. Example: 10 wood required, the
            // inventory held 4 and vanilla removed those 4, so consumed is 4 and 6 come out of
            // linked containers near the player. With 10 in the inventory, shortfall is 0 and
            // nothing is pulled.
            int shortfall = required - inventoryConsumed;
            if (shortfall <= 0) {
                continue;
            }

            PerimeterStorage.RemoveItem(playerPos, sharedName, shortfall, -1);
        }
    }

    // single-ingredient recipes: stage the container share of one ingredient into the player inventory before crafting
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    [HarmonyPrefix]
    static void InventoryGui_DoCrafting_Prefix(InventoryGui __instance, Player player, out StagedSingleIngredientContext __state) {
        __state = null;
        if (__instance == null || player == null || player != Player.m_localPlayer || IsNoCraftCostActive(player)) {
            return;
        }

        Recipe recipe = ValheimAccess.GetCraftRecipe(__instance);
        if (recipe == null || !recipe.m_requireOnlyOneIngredient || recipe.m_resources == null) {
            return;
        }

        if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.PullFromChests || LinkedLightsPlugin.IsPullSuppressedByKey()) {
            return;
        }

        Inventory inv = player.GetInventory();
        if (inv == null) {
            return;
        }

        ItemDrop.ItemData upgradeItem = ValheimAccess.GetCraftUpgradeItem(__instance);
        // An upgrade uses the upgraded item's quality + 1; a fresh craft uses quality 1.
        int qualityLevel = upgradeItem != null ? upgradeItem.m_quality + 1 : 1;
        // When multi-crafting, every amount is multiplied by m_multiCraftAmount, with at least 1.
        int craftMultiplier = ValheimAccess.IsMultiCrafting(__instance) ? Mathf.Max(__instance.m_multiCraftAmount, 1) : 1;

        // an ingredient the inventory already covers needs no staging
        foreach (Piece.Requirement req in recipe.m_resources) {
            if (req == null || req.m_resItem == null) {
                continue;
            }

            int required = req.GetAmount(qualityLevel) * craftMultiplier;
            if (required <= 0) {
                continue;
            }

            // If any one ingredient is already covered by the inventory, vanilla can craft with it
            // and nothing is staged.
            if (inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= required) {
                return;
            }
        }

        Vector3 playerPos = player.transform.position;
        List<Container> containers = PerimeterStorage.GetLinkedContainers(playerPos);
        if (containers.Count == 0) {
            return;
        }

        foreach (Piece.Requirement req in recipe.m_resources) {
            if (req == null || req.m_resItem == null) {
                continue;
            }

            int required = req.GetAmount(qualityLevel) * craftMultiplier;
            if (required <= 0) {
                continue;
            }

            string sharedName = req.m_resItem.m_itemData.m_shared.m_name;
            int playerCount = inv.CountItems(sharedName);
            int missing = required - playerCount;
            // Ingredients the containers can't fully cover are skipped, so staging is all or
            // nothing per ingredient.
            if (missing <= 0 || PerimeterStorage.CountItem(playerPos, sharedName, -1) < missing) {
                continue;
            }

            int toStage = missing;
            // Only the first ingredient that can be staged in full is used; the method returns
            // right after it.
            for (int i = 0; i < containers.Count && toStage > 0; i++) {
                Inventory chestInventory = containers[i].GetInventory();
                if (chestInventory == null) {
                    continue;
                }

                foreach (ItemDrop.ItemData item in chestInventory.GetAllItems()) {
                    if (toStage <= 0) {
                        break;
                    }

                    if (item == null || item.m_shared == null || item.m_shared.m_name != sharedName || !LinkedLightsPlugin.IsItemAllowedFromChests(item)) {
                        continue;
                    }

                    // Example: with 5 missing, a chest stack of 3 stages 3, then 2 come from the
                    // next stack.
                    int take = Mathf.Min(item.m_stack, toStage);
                    ItemDrop.ItemData copy = item.Clone();
                    copy.m_stack = take;
                    if (!inv.AddItem(copy)) {
                        // inventory full — undo what was staged so far
                        int alreadyStaged = missing - toStage;
                        if (alreadyStaged > 0) {
                            inv.RemoveItem(sharedName, alreadyStaged, -1, true);
                        }
                        return;
                    }

                    toStage -= take;
                }
            }

            if (toStage == 0) {
                __state = new StagedSingleIngredientContext {
                    Player = player,
                    SharedName = sharedName,
                    InitialPlayerCount = playerCount,
                    StagedCount = missing,
                    Origin = playerPos
                };
                return;
            }

            // not enough could be staged for this ingredient — undo and try the next one
            int partiallyStaged = missing - toStage;
            if (partiallyStaged > 0) {
                inv.RemoveItem(sharedName, partiallyStaged, -1, true);
            }
        }
    }

    // removes the unused part of the staged stand-ins and takes what the craft used from the linked containers
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    [HarmonyPostfix]
    static void InventoryGui_DoCrafting_Postfix(StagedSingleIngredientContext __state) {
        if (__state == null || __state.Player == null) {
            return;
        }

        Inventory inv = __state.Player.GetInventory();
        if (inv == null) {
            return;
        }

        int currentCount = inv.CountItems(__state.SharedName);
        int expectedCount = __state.InitialPlayerCount + __state.StagedCount;
        int consumed = Mathf.Max(0, expectedCount - currentCount);
        int unusedStaged = Mathf.Max(0, __state.StagedCount - consumed);
        if (unusedStaged > 0) {
            inv.RemoveItem(__state.SharedName, unusedStaged, -1, true);
        }

        int fromContainers = Mathf.Max(0, consumed - __state.InitialPlayerCount);
        if (fromContainers > 0) {
            PerimeterStorage.RemoveItem(__state.Origin, __state.SharedName, fromContainers, -1);
        }
    }

    // requirement rows: show player inventory plus linked containers; highlight when the containers make up the difference
    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    static void InventoryGui_SetupRequirement(object[] __args) {
        // Arguments are read by position from __args: 0 panel transform, 1 requirement, 2 player,
        // 4 quality level, 5 multiplier. Fewer than six returns without changes.
        if (__args == null || __args.Length < 6) {
            return;
        }

        if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.PullFromChests || !LinkedLightsPlugin.ShowCombinedResourceCountsEntry.Value) {
            return;
        }

        if (LinkedLightsPlugin.IsPullSuppressedByKey()) {
            return;
        }

        Transform panelElement = __args[0] as Transform;
        Piece.Requirement resource = __args[1] as Piece.Requirement;
        Player player = __args[2] as Player;
        // A non-int argument falls back to quality 1 and multiplier 1, and a multiplier below 1
        // becomes 1.
        int qualityLevel = __args[4] as int? ?? 1;
        int craftMultiplier = Mathf.Max(__args[5] as int? ?? 1, 1);

        if (panelElement == null || resource == null || resource.m_resItem == null || player == null) {
            return;
        }

        int required = resource.GetAmount(qualityLevel) * craftMultiplier;
        if (required <= 0) {
            return;
        }

        string sharedName = resource.m_resItem.m_itemData?.m_shared?.m_name;
        if (string.IsNullOrEmpty(sharedName)) {
            return;
        }

        int playerInventoryCount = player.GetInventory()?.CountItems(sharedName) ?? 0;
        int additionalContainerCount = PerimeterStorage.CountItem(player.transform.position, sharedName, -1);

        // nothing in linked containers — leave vanilla's row as is
        if (additionalContainerCount <= 0) {
            return;
        }

        int combined = playerInventoryCount + additionalContainerCount;
        // Gold only when the inventory alone falls short but inventory plus containers cover it.
        // Example: 4 carried and 6 in containers for 10 required shows "10/10" in gold, while 12
        // carried and 3 in containers shows "15/10" in the normal color.
        UpdateRequirementText(panelElement, string.Format("{0}/{1}", combined, required), playerInventoryCount < required && combined >= required);
    }

    // writes the text (and optionally the gold highlight) to the row's res_amount label, TMP_Text first, then legacy UI Text, via reflection cached per type
    private static void UpdateRequirementText(Transform root, string formattedText, bool highlightGold) {
        Transform labelChild = root.Find("res_amount");
        if (labelChild == null) {
            return;
        }

        // Components are looked up by type name, so no compile-time reference to the text types is
        // needed.
        Component tmpComponent = labelChild.GetComponent("TMP_Text");
        if (tmpComponent != null) {
            // The PropertyInfo is resolved from the first component found and reused for every
            // later call.
            if (_tmpTextProp == null) {
                System.Type tmpType = tmpComponent.GetType();
                _tmpTextProp = tmpType.GetProperty("text");
                _tmpColorProp = tmpType.GetProperty("color");
            }
            _tmpTextProp?.SetValue(tmpComponent, formattedText);
            if (highlightGold) {
                _tmpColorProp?.SetValue(tmpComponent, GoldHighlightColorBoxed);
            }
            return;
        }

        Component uiComponent = labelChild.GetComponent("Text");
        if (uiComponent != null) {
            if (_uiTextProp == null) {
                System.Type uiType = uiComponent.GetType();
                _uiTextProp = uiType.GetProperty("text");
                _uiColorProp = uiType.GetProperty("color");
            }
            _uiTextProp?.SetValue(uiComponent, formattedText);
            if (highlightGold) {
                _uiColorProp?.SetValue(uiComponent, GoldHighlightColorBoxed);
            }
        }
    }

    // feeding from chests: stage one item from a linked container into the player inventory so vanilla can use it
    [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
    [HarmonyPrefix]
    static void Smelter_OnAddFuel_Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, out StagedFeedContext __state) {
        __state = null;
        // A non-null item means the player picked one from the inventory, so nothing is staged.
        // _inFillLoop stops the nested OnAddFuel calls made by the fill loop from staging a second
        // item of their own.
        if (_inFillLoop || item != null || __instance == null || __instance.m_fuelItem == null) {
            return;
        }

        // Free fuel slots left after the item this interaction adds. Example: m_maxFuel 10 with
        // 3.2 fuel gives 10 - ceil(3.2) - 1 = 5 more items the fill loop may feed. The -1 covers
        // the item staged now, and the clamp keeps a full smelter at 0.
        int extraSlots = Mathf.Max(0, __instance.m_maxFuel - Mathf.CeilToInt(ValheimAccess.GetSmelterFuel(__instance)) - 1);
        __state = TryStageSingleItem(user, __instance.transform.position, new ItemDrop[] { __instance.m_fuelItem }, extraSlots);
    }

    [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
    [HarmonyPostfix]
    static void Smelter_OnAddFuel_Postfix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, StagedFeedContext __state) {
        if (__state == null) {
            return;
        }

        // FinishStagedItem comes first in the condition, so the staged item is always settled even
        // when no fill follows. A false result means the smelter refused the item and it was
        // already taken back, so filling stops.
        if (!FinishStagedItem(__state) || _inFillLoop || __state.RemainingExtraSlots <= 0 || !LinkedLightsPlugin.IsFillModifierHeld() || __instance == null || __instance.m_fuelItem == null) {
            return;
        }

        // fill modifier held: keep feeding until full or the containers run out
        int fillCount = Mathf.Min(__state.RemainingExtraSlots, 200);
        _inFillLoop = true;
        try {
            // Each pass stages one item, runs the vanilla add, then settles it. A null stage
            // (containers empty or inventory full) or a refused item ends the loop, and the
            // finally clears the flag on every exit path.
            for (int i = 0; i < fillCount; i++) {
                StagedFeedContext next = TryStageSingleItem(user, __instance.transform.position, new ItemDrop[] { __instance.m_fuelItem }, 0);
                if (next == null) {
                    return;
                }

                ValheimAccess.InvokeSmelterAddFuel(__instance, sw, user, null);
                if (!FinishStagedItem(next)) {
                    return;
                }
            }
        } finally {
            _inFillLoop = false;
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnAddOre")]
    [HarmonyPrefix]
    static void Smelter_OnAddOre_Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, out StagedFeedContext __state) {
        __state = null;
        if (_inFillLoop || item != null || __instance == null || __instance.m_conversion == null) {
            return;
        }

        // Any conversion input is a candidate, and the first one found in a linked container is
        // staged.
        IEnumerable<ItemDrop> oreDrops = __instance.m_conversion.Where(c => c != null && c.m_from != null).Select(c => c.m_from);
        // Free ore slots after this item. Example: m_maxOre 10 with 4 queued gives 10 - 4 - 1 = 5.
        int extraSlots = Mathf.Max(0, __instance.m_maxOre - ValheimAccess.GetSmelterQueueSize(__instance) - 1);
        __state = TryStageSingleItem(user, __instance.transform.position, oreDrops, extraSlots);
    }

    [HarmonyPatch(typeof(Smelter), "OnAddOre")]
    [HarmonyPostfix]
    static void Smelter_OnAddOre_Postfix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, StagedFeedContext __state) {
        if (__state == null) {
            return;
        }

        if (!FinishStagedItem(__state) || _inFillLoop || __state.RemainingExtraSlots <= 0 || !LinkedLightsPlugin.IsFillModifierHeld() || __instance == null || __instance.m_conversion == null) {
            return;
        }

        List<ItemDrop> oreDrops = __instance.m_conversion.Where(c => c != null && c.m_from != null).Select(c => c.m_from).ToList();
        int fillCount = Mathf.Min(__state.RemainingExtraSlots, 200);
        _inFillLoop = true;
        try {
            for (int i = 0; i < fillCount; i++) {
                StagedFeedContext next = TryStageSingleItem(user, __instance.transform.position, oreDrops, 0);
                if (next == null) {
                    return;
                }

                ValheimAccess.InvokeSmelterAddOre(__instance, sw, user, null);
                if (!FinishStagedItem(next)) {
                    return;
                }
            }
        } finally {
            _inFillLoop = false;
        }
    }

    [HarmonyPatch(typeof(Fireplace), "Interact")]
    [HarmonyPrefix]
    static void Fireplace_Interact_Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, out StagedFeedContext __state) {
        __state = null;
        if (_inFillLoop || hold || alt || __instance == null || __instance.m_fuelItem == null) {
            return;
        }

        ZNetView zNetView = __instance.GetComponent<ZNetView>();
        // Fuel is read from the ZDO. Without a valid ZNetView it is taken as m_maxFuel, so
        // extraSlots ends at 0 and no fill loop runs.
        float fuel = zNetView != null && zNetView.IsValid() ? zNetView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : __instance.m_maxFuel;
        // Example: m_maxFuel 6 with 2.5 fuel gives 6 - 3 - 1 = 2 extra items.
        int extraSlots = Mathf.Max(0, Mathf.CeilToInt(__instance.m_maxFuel) - Mathf.CeilToInt(fuel) - 1);
        __state = TryStageSingleItem(user, __instance.transform.position, new ItemDrop[] { __instance.m_fuelItem }, extraSlots);
    }

    [HarmonyPatch(typeof(Fireplace), "Interact")]
    [HarmonyPostfix]
    static void Fireplace_Interact_Postfix(Fireplace __instance, Humanoid user, bool hold, bool alt, StagedFeedContext __state) {
        if (__state == null) {
            return;
        }

        if (!FinishStagedItem(__state) || _inFillLoop || __state.RemainingExtraSlots <= 0 || !LinkedLightsPlugin.IsFillModifierHeld() || __instance == null || __instance.m_fuelItem == null) {
            return;
        }

        // Fireplaces and turrets are capped at 100 passes per interaction.
        int fillCount = Mathf.Min(__state.RemainingExtraSlots, 100);
        _inFillLoop = true;
        try {
            for (int i = 0; i < fillCount; i++) {
                StagedFeedContext next = TryStageSingleItem(user, __instance.transform.position, new ItemDrop[] { __instance.m_fuelItem }, 0);
                if (next == null) {
                    return;
                }

                // Interact with hold and alt false re-enters the prefix, which returns early
                // because _inFillLoop is set.
                __instance.Interact(user, false, false);
                if (!FinishStagedItem(next)) {
                    return;
                }
            }
        } finally {
            _inFillLoop = false;
        }
    }

    [HarmonyPatch(typeof(CookingStation), "Interact")]
    [HarmonyPrefix]
    static void CookingStation_Interact_Prefix(CookingStation __instance, Humanoid user, bool hold, bool alt, out StagedFeedContext __state) {
        __state = null;
        // Cooking stations have no fill loop, so RemainingExtraSlots stays 0 and _inFillLoop isn't
        // checked.
        if (hold || alt || __instance == null) {
            return;
        }

        // Fuel comes first, then every conversion input; the first one found in a linked container
        // is staged.
        List<ItemDrop> candidates = new List<ItemDrop>();
        if (__instance.m_fuelItem != null) {
            candidates.Add(__instance.m_fuelItem);
        }

        if (__instance.m_conversion != null) {
            foreach (CookingStation.ItemConversion conversion in __instance.m_conversion) {
                if (conversion != null && conversion.m_from != null) {
                    candidates.Add(conversion.m_from);
                }
            }
        }

        __state = TryStageSingleItem(user, __instance.transform.position, candidates, 0);
    }

    [HarmonyPatch(typeof(CookingStation), "Interact")]
    [HarmonyPostfix]
    static void CookingStation_Interact_Postfix(StagedFeedContext __state) {
        if (__state != null) {
            FinishStagedItem(__state);
        }
    }

    [HarmonyPatch(typeof(Turret), "Interact")]
    [HarmonyPrefix]
    static void Turret_Interact_Prefix(Turret __instance, Humanoid character, bool hold, bool alt, out StagedFeedContext __state) {
        __state = null;
        if (_inFillLoop || hold || alt || __instance == null || __instance.m_allowedAmmo == null) {
            return;
        }

        // a loaded turret only takes more of the same ammo
        int ammo = __instance.GetAmmo();
        string loadedAmmoPrefab = ammo > 0 ? __instance.GetAmmoType() : null;
        // With ammo loaded, only the allowed entry whose prefab name matches the loaded type
        // qualifies. An empty turret accepts any allowed ammo.
        IEnumerable<ItemDrop> ammoDrops = __instance.m_allowedAmmo
            .Where(a => a.m_ammo != null && (string.IsNullOrEmpty(loadedAmmoPrefab) || a.m_ammo.name == loadedAmmoPrefab))
            .Select(a => a.m_ammo);
        // Example: m_maxAmmo 40 with 10 loaded gives 40 - 10 - 1 = 29 extra items.
        int extraSlots = Mathf.Max(0, __instance.m_maxAmmo - ammo - 1);
        __state = TryStageSingleItem(character, __instance.transform.position, ammoDrops, extraSlots);
    }

    [HarmonyPatch(typeof(Turret), "Interact")]
    [HarmonyPostfix]
    static void Turret_Interact_Postfix(Turret __instance, Humanoid character, bool hold, bool alt, StagedFeedContext __state) {
        if (__state == null) {
            return;
        }

        if (!FinishStagedItem(__state) || _inFillLoop || __state.RemainingExtraSlots <= 0 || !LinkedLightsPlugin.IsFillModifierHeld() || __instance == null || __state.SourceDrop == null) {
            return;
        }

        // The fill loop reuses the ammo drop of the first staged item, so every further item is
        // the same type.
        ItemDrop[] ammoDrops = new ItemDrop[] { __state.SourceDrop };
        int fillCount = Mathf.Min(__state.RemainingExtraSlots, 100);
        _inFillLoop = true;
        try {
            for (int i = 0; i < fillCount; i++) {
                StagedFeedContext next = TryStageSingleItem(character, __instance.transform.position, ammoDrops, 0);
                if (next == null) {
                    return;
                }

                __instance.Interact(character, false, false);
                if (!FinishStagedItem(next)) {
                    return;
                }
            }
        } finally {
            _inFillLoop = false;
        }
    }

    // stages one matching item from a linked container near the station; only when the player carries none of the candidates
    private static StagedFeedContext TryStageSingleItem(Humanoid user, Vector3 stationPos, IEnumerable<ItemDrop> candidateDrops, int remainingExtraSlots = 0) {
        if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.PullFromChests || !LinkedLightsPlugin.FeedStations) {
            return null;
        }

        if (LinkedLightsPlugin.IsPullSuppressedByKey()) {
            return null;
        }

        Player player = user as Player;
        if (player == null || player != Player.m_localPlayer || player.NoCostCheat()) {
            return null;
        }

        Inventory inv = player.GetInventory();
        if (inv == null) {
            return null;
        }

        // Null entries are dropped, and a null or all-null candidate list stages nothing.
        List<ItemDrop> candidates = candidateDrops != null ? candidateDrops.Where(d => d != null).ToList() : null;
        if (candidates == null || candidates.Count == 0) {
            return null;
        }

        // the player already carries a candidate — vanilla uses that
        foreach (ItemDrop drop in candidates) {
            if (inv.HaveItem(drop.m_itemData.m_shared.m_name, true)) {
                return null;
            }
        }

        List<Container> containers = PerimeterStorage.GetLinkedContainers(stationPos);
        if (containers.Count == 0) {
            return null;
        }

        foreach (ItemDrop drop in candidates) {
            string sharedName = drop.m_itemData.m_shared.m_name;
            for (int i = 0; i < containers.Count; i++) {
                Container container = containers[i];
                Inventory chestInventory = container.GetInventory();
                if (chestInventory == null) {
                    continue;
                }

                ItemDrop.ItemData chestItem = chestInventory.GetItem(sharedName, -1, false);
                if (chestItem == null || !LinkedLightsPlugin.IsItemAllowedFromChests(chestItem)) {
                    continue;
                }

                ItemDrop.ItemData staged = chestItem.Clone();
                staged.m_stack = 1;
                // This falls back to the candidate's own prefab, so the clone always carries a
                // drop prefab.
                if (staged.m_dropPrefab == null) {
                    staged.m_dropPrefab = drop.gameObject;
                }

                // If the inventory is full, nothing is staged and vanilla runs with whatever the
                // player carries.
                if (!inv.AddItem(staged)) {
                    return null;
                }

                // InitialPlayerCount is 0 because staging only happens when the player carries
                // none of the candidates.
                return new StagedFeedContext {
                    Player = player,
                    SourceContainer = container,
                    SourceDrop = drop,
                    StagedItem = staged,
                    Origin = stationPos,
                    InitialPlayerCount = 0,
                    StagedCount = 1,
                    RemainingExtraSlots = remainingExtraSlots
                };
            }
        }

        return null;
    }

    // if the station used the staged item, take it from its container (or any linked one); otherwise remove the stand-in again
    private static bool FinishStagedItem(StagedFeedContext ctx) {
        if (ctx == null || ctx.Player == null || ctx.StagedItem == null) {
            return false;
        }

        Inventory inv = ctx.Player.GetInventory();
        if (inv == null) {
            return false;
        }

        string sharedName = ctx.StagedItem.m_shared.m_name;
        if (inv.CountItems(sharedName) >= ctx.InitialPlayerCount + ctx.StagedCount) {
            inv.RemoveItem(sharedName, ctx.StagedCount, -1, true);
            return false;
        }

        // The station used the item. It is taken from the container it was cloned from, and if
        // that container no longer has it, from any linked container near the station.
        int removed = PerimeterStorage.RemoveFromContainer(ctx.SourceContainer, sharedName, ctx.StagedCount, -1);
        if (removed < ctx.StagedCount) {
            PerimeterStorage.RemoveItem(ctx.Origin, sharedName, ctx.StagedCount - removed, -1);
        }

        return true;
    }

    // light range rings while placing; one extra update after leaving place mode hides them
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    [HarmonyPostfix]
    static void Player_UpdatePlacement(Player __instance) {
        if (__instance != Player.m_localPlayer) {
            return;
        }

        bool show = LinkedLightsPlugin.IsEnabled && LinkedLightsPlugin.ShowLightCirclesEntry.Value && __instance.InPlaceMode();
        // While rings are off and were off last frame, nothing is called. The first frame after
        // leaving place mode sends one hide update and clears the flag.
        if (!show && !_ringsShownLastFrame) {
            return;
        }

        _ringsShownLastFrame = show;
        LightRingVisual.Update(show, __instance.transform.position);
    }

    [HarmonyPatch(typeof(Minimap), "UpdateMap")]
    [HarmonyPostfix]
    static void Minimap_UpdateMap(Minimap __instance) {
        MinimapZoneOverlay.Update(__instance);
    }
}
