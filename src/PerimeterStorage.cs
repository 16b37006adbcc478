/*
 * Finds the chests linked to a point through the perimeter node graph, counts their items with a
 * short-lived cache, and withdraws items from them or returns items to them. GetLinkedContainers
 * takes the connected components whose nodes cover the point, or the local player as a fallback,
 * and keeps the eligible active containers covered by those components, nearest first. CountItem,
 * RemoveItem and ReturnItem all build on that list. Withdrawals from chests another peer owns are
 * applied locally and echoed to the owner by a routed RPC, which RegisterRpc must register on each
 * peer beforehand. Every change invalidates the shared count cache.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LinkedLightsCraft
{
    internal static class PerimeterStorage
    {
        /// <summary>
        /// Starts far in the past so the age check fails before any counts have been built.
        /// </summary>
        private static float _cacheTime = -10f;
        private const string RemoveChestRpcName = "LinkedLights_RemoveFromChest";
        /// <summary>
        /// Resolved once by reflection with public and non-public flags. If the method is not
        /// found, SaveContainer only claims ownership.
        /// </summary>
        private static readonly MethodInfo ContainerSaveMethod = typeof(Container).GetMethod(
            "Save",
            BindingFlags.Instance
            | BindingFlags.Public
            | BindingFlags.NonPublic);
        // Scratch set of the network components that cover the requested point.
        private static readonly HashSet<int> _activeComponentsScratch = new HashSet<int>();
        /// <summary>
        /// Together with _cacheTime, records where and when the cached counts were built. They are
        /// reused for up to 0.35 s and while the origin stays within 2 units, whose square is 4.
        /// </summary>
        private static Vector3 _cacheOrigin;
        private static Dictionary<string, int> _cachedItemCounts;
        private const float CacheTtlSeconds = 0.35f;
        private const float CacheMaxMoveSqr = 4f;

        // Drops the cached counts so the next CountItem call re-reads the
        // chests, regardless of TTL/move-threshold.
        public static void InvalidateCache()
        {
            _cachedItemCounts = null;
            _cacheTime = -10f;
        }

        // Payload: zdoid (ZDOID), sharedName (string), amount (int), quality (int).
        public static void RegisterRpc()
        {
            // With no routed RPC instance the registration is skipped, and an exception from
            // registering is logged rather than thrown.
            try
            {
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.Register<ZPackage>(RemoveChestRpcName, RPC_RemoveFromChest);
            }
            catch (Exception ex)
            {
                LinkedLightsPlugin.Log?.LogError(
                    $"Failed to register {RemoveChestRpcName}: {ex}");
            }
        }

        public static List<Container> GetLinkedContainers(Vector3 origin)
        {
            // A container only counts as "linked" when `origin` falls inside a
            // node of a connected component that also covers the container,
            // using each node's own radius.
            var containers = new List<Container>();
            // Returns an empty list when the plugin, chest pulling or the suppress key turns
            // pulling off.
            if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.PullFromChests || LinkedLightsPlugin.IsPullSuppressedByKey())
                return containers;

            var nodes = PerimeterGraphCache.GetNodes();
            if (nodes.Count == 0)
                return containers;

            // The static set still holds entries from the previous call, so it is cleared first.
            _activeComponentsScratch.Clear();
            AddCoveringComponents(nodes, origin, _activeComponentsScratch);

            // Fallback: if the origin itself is outside the network, use the
            // local player's position instead.
            if (_activeComponentsScratch.Count == 0 && Player.m_localPlayer != null)
                AddCoveringComponents(nodes, Player.m_localPlayer.transform.position, _activeComponentsScratch);

            if (_activeComponentsScratch.Count == 0)
                return containers;

            // Destroyed Unity objects compare equal to null, so they are pruned from the shared
            // set before iterating.
            LinkedLightsPlugin.ActiveContainers.RemoveWhere(c => c == null);
            foreach (var container in LinkedLightsPlugin.ActiveContainers)
            {
                if (!LinkedLightsPlugin.IsEligibleContainer(container))
                    continue;

                Vector3 pos = container.transform.position;
                bool covered = false;
                // Only nodes of an active component count. For example, a node of radius 10 at the
                // origin covers a chest at (6,0,8), since 36+64 = 100 is not more than 100.
                for (int i = 0; i < nodes.Count; i++)
                {
                    if (!_activeComponentsScratch.Contains(nodes[i].ComponentId))
                        continue;
                    float r = nodes[i].Radius;
                    if ((pos - nodes[i].Position).sqrMagnitude <= r * r)
                    {
                        covered = true;
                        break;
                    }
                }
                if (covered)
                    containers.Add(container);
            }

            // Closest container first, so nearby storage is consumed before
            // distant network chests.
            containers.Sort((a, b) => Vector3.SqrMagnitude(a.transform.position - origin)
                                       .CompareTo(Vector3.SqrMagnitude(b.transform.position - origin)));
            return containers;
        }

        /// <summary>
        /// Adds the component of every node whose radius reaches the point; a point exactly on the
        /// boundary counts, and duplicate ids collapse in the set.
        /// </summary>
        private static void AddCoveringComponents(List<PerimeterNode> nodes, Vector3 point,
                                                   HashSet<int> targetSet)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                float r = nodes[i].Radius;
                if ((point - nodes[i].Position).sqrMagnitude <= r * r)
                    targetSet.Add(nodes[i].ComponentId);
            }
        }

        public static int CountItem(Vector3 origin, string sharedName, int quality = -1)
        {
            // An empty name matches nothing, so it returns zero without touching the cache.
            if (string.IsNullOrEmpty(sharedName))
                return 0;

            // Quality-restricted counts are not cached; the cache is keyed by
            // item name only.
            if (quality >= 0)
            {
                // Sums only stacks of exactly this quality across the linked chests, applying the
                // same chest item filter as the cached path.
                int qualifiedTotal = 0;
                var qualifiedContainers = GetLinkedContainers(origin);
                for (int i = 0; i < qualifiedContainers.Count; i++)
                {
                    Inventory inv = qualifiedContainers[i].GetInventory();
                    if (inv == null)
                        continue;
                    foreach (ItemDrop.ItemData item in inv.GetAllItems())
                    {
                        if (item == null || item.m_shared == null
                            || item.m_shared.m_name != sharedName
                            || item.m_quality != quality
                            || !LinkedLightsPlugin.IsItemAllowedFromChests(item))
                        {
                            continue;
                        }
                        qualifiedTotal += item.m_stack;
                    }
                }
                return qualifiedTotal;
            }

            EnsureCountCache(origin);
            // A name that is absent from the cache counts as 0.
            return _cachedItemCounts != null && _cachedItemCounts.TryGetValue(sharedName, out int count)
                ? count
                : 0;
        }

        private static void EnsureCountCache(Vector3 origin)
        {
            // The cache is reused only if all three hold: the counts exist, they are at most 0.35
            // s old in unscaled time, and the origin has moved at most 2 units. For example, a
            // 3-unit move (9 squared) forces a rebuild.
            if (_cachedItemCounts != null
                && Time.unscaledTime - _cacheTime <= CacheTtlSeconds
                && Vector3.SqrMagnitude(origin - _cacheOrigin) <= CacheMaxMoveSqr)
            {
                return;
            }

            var counts = new Dictionary<string, int>();
            var containers = GetLinkedContainers(origin);
            for (int i = 0; i < containers.Count; i++)
            {
                Inventory inv = containers[i].GetInventory();
                if (inv == null)
                    continue;
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (item == null || item.m_shared == null || !LinkedLightsPlugin.IsItemAllowedFromChests(item))
                        continue;
                    string key = item.m_shared.m_name;
                    if (string.IsNullOrEmpty(key))
                        continue;
                    // Stacks of every quality are summed under the one name key.
                    counts[key] = counts.TryGetValue(key, out int sum) ? sum + item.m_stack : item.m_stack;
                }
            }

            _cachedItemCounts = counts;
            _cacheOrigin = origin;
            _cacheTime = Time.unscaledTime;
        }

        public static int RemoveItem(Vector3 origin, string sharedName, int amount, int quality = -1)
        {
            if (amount <= 0 || string.IsNullOrEmpty(sharedName))
                return 0;

            int remaining = amount;
            var containers = GetLinkedContainers(origin);
            // Chests are drained nearest first, and the loop stops once the amount is met. For
            // example, asking 10 from chests holding 4 and 8 takes 4 and then 6.
            for (int i = 0; i < containers.Count && remaining > 0; i++)
                remaining -= RemoveFromContainer(containers[i], sharedName, remaining, quality);

            if (remaining < amount)
                InvalidateCache();

            // Returns the amount actually taken, which falls short of the request when the linked
            // chests run out.
            return amount - remaining;
        }

        // quality >= 0 restricts the withdrawal to items of exactly that quality.
        internal static int RemoveFromContainer(Container container, string sharedName, int amount, int quality = -1)
        {
            if (container == null || amount <= 0 || string.IsNullOrEmpty(sharedName))
                return 0;

            Inventory inv = container.GetInventory();
            if (inv == null)
                return 0;

            ZNetView netView = container.GetComponent<ZNetView>();
            // A container with no ZNetView, or an invalid one, is treated as locally owned.
            bool ownZdo = netView == null || !netView.IsValid() || netView.IsOwner();

            if (!ownZdo && ZRoutedRpc.instance != null)
            {
                // Hybrid: apply locally for instant UI feedback, fire RPC so the
                // ZDO owner catches up.
                ZDO zdo = netView.GetZDO();
                // An owner id of 0 means the ZDO has no owner. The RPC path is then skipped, and
                // the chest is edited and saved locally below.
                long ownerPeerId = zdo != null ? zdo.GetOwner() : 0L;
                if (zdo != null && ownerPeerId != 0L)
                {
                    int localRemoved = RemoveFromInventoryLocal(inv, sharedName, amount, quality);
                    if (localRemoved > 0)
                    {
                        // Only the count actually removed here is sent, so the owner removes the
                        // same amount.
                        SendRemoveFromChestRpc(ownerPeerId, zdo.m_uid, sharedName, localRemoved, quality);
                        InvalidateCache();
                    }
                    return localRemoved;
                }
            }

            // Reached when this peer owns the ZDO, no routed RPC exists, or the ZDO has no owner.
            int removed = RemoveFromInventoryLocal(inv, sharedName, amount, quality);

            if (removed > 0)
            {
                // Prompt the ZDO to flush changes so the visual container updates.
                if (!ownZdo)
                    SaveContainer(container);
                InvalidateCache();
            }

            return removed;
        }

        private static int RemoveFromInventoryLocal(Inventory inv, string sharedName, int amount, int quality)
        {
            int remaining = amount;
            var items = inv.GetAllItems();
            // Walks the list backwards, so a removed stack does not shift the indices still to be
            // visited, and later items are taken first.
            for (int i = items.Count - 1; i >= 0 && remaining > 0; i--)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_shared == null || item.m_shared.m_name != sharedName)
                    continue;
                if (quality >= 0 && item.m_quality != quality)
                    continue;
                if (!LinkedLightsPlugin.IsItemAllowedFromChests(item))
                    continue;

                // For example, stacks of 5 then 3 with 6 needed take 3 from the later stack and
                // then 3 from the earlier one.
                int take = Mathf.Min(item.m_stack, remaining);
                inv.RemoveItem(item, take);
                remaining -= take;
            }
            return amount - remaining;
        }

        private static void SendRemoveFromChestRpc(long ownerPeerId, ZDOID zdoid, string sharedName, int amount, int quality)
        {
            try
            {
                // The write order must match the read order in RPC_RemoveFromChest.
                var pkg = new ZPackage();
                pkg.Write(zdoid);
                pkg.Write(sharedName);
                pkg.Write(amount);
                pkg.Write(quality);
                ZRoutedRpc.instance.InvokeRoutedRPC(ownerPeerId, RemoveChestRpcName, pkg);
            }
            catch (Exception ex)
            {
                LinkedLightsPlugin.Log?.LogError(
                    $"Failed to send {RemoveChestRpcName} to owner {ownerPeerId}: {ex}");
            }
        }

        // Remote: package is ZPackage { ZDOID zdoid, string sharedName, int amount, int quality }.
        // The current chest owner acts, even while it has the chest open, since the sender has
        // already taken the items; a peer that no longer owns the chest hands the request on.
        private static void RPC_RemoveFromChest(long sender, ZPackage pkg)
        {
            // ZNetScene is needed to turn the ZDOID into a live object, so without it the request
            // is dropped.
            if (pkg == null || ZNetScene.instance == null)
                return;
            try
            {
                ZDOID zdoid = pkg.ReadZDOID();
                string sharedName = pkg.ReadString();
                int amount = pkg.ReadInt();
                int quality = pkg.ReadInt();
                if (amount <= 0 || string.IsNullOrEmpty(sharedName))
                    return;

                // If the chest is not loaded on this peer, the request is dropped.
                GameObject go = ZNetScene.instance.FindInstance(zdoid);
                if (go == null)
                    return;
                var container = go.GetComponent<Container>();
                if (container == null)
                    return;
                var netView = container.GetComponent<ZNetView>();
                if (netView == null || !netView.IsValid())
                    return;
                // Ownership can move after the sender looked it up, so the request is forwarded to
                // the current owner, or dropped if the chest has none.
                if (!netView.IsOwner())
                {
                    long ownerPeerId = netView.GetZDO().GetOwner();
                    if (ownerPeerId != 0L)
                        SendRemoveFromChestRpc(ownerPeerId, zdoid, sharedName, amount, quality);
                    return;
                }

                Inventory inv = container.GetInventory();
                if (inv == null)
                    return;
                // Repeats the sender's removal, and drops this peer's cached counts if anything
                // was taken.
                if (RemoveFromInventoryLocal(inv, sharedName, amount, quality) > 0)
                    InvalidateCache();
            }
            catch (Exception ex)
            {
                LinkedLightsPlugin.Log?.LogError(
                    $"Failed to process {RemoveChestRpcName}: {ex}");
            }
        }

        public static void ReturnItem(Container preferredContainer, Vector3 fallbackOrigin, ItemDrop.ItemData item)
        {
            if (item == null || item.m_stack <= 0)
                return;

            // The chest the item came from is tried first when it can be written. If AddItem fails
            // there, for example because the chest is full, the linked chests are tried next.
            if (preferredContainer != null && CanWriteContainerSafely(preferredContainer)
                && preferredContainer.GetInventory() != null)
            {
                var preferredNetView = preferredContainer.GetComponent<ZNetView>();
                bool preferredOwnZdo = preferredNetView == null || !preferredNetView.IsValid()
                    || preferredNetView.IsOwner();
                if (preferredContainer.GetInventory().AddItem(item))
                {
                    if (!preferredOwnZdo)
                        SaveContainer(preferredContainer);
                    InvalidateCache();
                    return;
                }
            }

            // Linked chests are tried nearest first, and the first one that accepts the whole item
            // ends the search.
            var containers = GetLinkedContainers(fallbackOrigin);
            for (int i = 0; i < containers.Count; i++)
            {
                if (!CanWriteContainerSafely(containers[i]))
                    continue;
                var netView = containers[i].GetComponent<ZNetView>();
                bool ownZdo = netView == null || !netView.IsValid() || netView.IsOwner();
                Inventory inv = containers[i].GetInventory();
                if (inv == null)
                    continue;
                if (inv.AddItem(item))
                {
                    if (!ownZdo)
                        SaveContainer(containers[i]);
                    InvalidateCache();
                    return;
                }
            }

            // When no chest accepts the item, the whole stack is dropped one unit above the local
            // player.
            if (Player.m_localPlayer != null)
                ItemDrop.DropItem(
                    item,
                    item.m_stack,
                    Player.m_localPlayer.transform.position + Vector3.up,
                    Quaternion.identity);
        }

        private static bool CanWriteContainerSafely(Container container)
        {
            // A chest that is open in use or owned by another peer is refused; a chest without a
            // valid ZNetView, or with an ownerless ZDO, is accepted.
            if (container == null || container.IsInUse())
                return false;
            var netView = container.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid())
                return true;
            // we own it, or its ZDO is ownerless
            if (netView.IsOwner())
                return true;
            ZDO zdo = netView.GetZDO();
            return zdo != null && zdo.GetOwner() == 0L;
        }

        private static void SaveContainer(Container container)
        {
            var netView = container.GetComponent<ZNetView>();
            // Claims ownership first, so the save writes into a ZDO that this peer owns.
            if (netView != null && netView.IsValid() && !netView.IsOwner())
                netView.ClaimOwnership();
            ContainerSaveMethod?.Invoke(container, null);
        }
    }
}
