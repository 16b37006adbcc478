using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;

namespace LinkedLightsCraft
{
    /// <summary>
    /// Entry point for LinkedLightsCraft.
    ///
    /// Extends Valheim's build perimeter to any Workbench that is connected to torches, sconces,
    /// fires, or other light-emitting structures. When the player is within a qualifying lit source's
    /// LightBuildRadius (or within the connected perimeter), they can pull Workbench materials
    /// from nearby containers. Works in singleplayer; syncs server-configured settings for multiplayer.
    ///
    /// Version: 1.2.6
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class LinkedLightsPlugin : BaseUnityPlugin
    {
        // ----------------------------------------------------------------
        // Mod identity
        // ----------------------------------------------------------------
        public const string ModGuid    = "com.pelvifen.linkedlightscraft";
        public const string ModName    = "LinkedLightsCraft";
        public const string ModVersion = "1.2.6";

        // Piece name used by Valheim's Workbench crafting station.
        // This is the stable game identifier — not the display name shown in UI.
        private const string WorkbenchStationName = "$piece_workbench";

        // ----------------------------------------------------------------
        // Singleton / BepInEx plumbing
        // ----------------------------------------------------------------
        internal static LinkedLightsPlugin   Instance;
        internal static ManualLogSource       Log;

        // ----------------------------------------------------------------
        // Configuration — General
        // ----------------------------------------------------------------

        /// <summary>Master on/off switch for the mod.</summary>
        internal static ConfigEntry<bool>  ModEnabledEntry;

        /// <summary>
        /// When true, the server pushes its perimeter/storage settings to all clients on login and
        /// on config change, so every player uses the same rules.
        /// </summary>
        internal static ConfigEntry<bool>  EnableServerConfigSyncEntry;

        // ----------------------------------------------------------------
        // Configuration — Perimeter
        // ----------------------------------------------------------------

        /// <summary>Radius in meters added by each light source.</summary>
        internal static ConfigEntry<float> LightBuildRadiusEntry;

        /// <summary>If true, fires/torches must be burning (have fuel) to extend the perimeter.</summary>
        internal static ConfigEntry<bool>  RequireLitEntry;

        /// <summary>
        /// If true, two perimeter nodes link whenever their circles overlap (radiusA + radiusB).
        /// If false, one node's center must lie inside the other's radius.
        /// </summary>
        internal static ConfigEntry<bool>  LinkOverlappingCirclesEntry;

        /// <summary>When true, items dropped within the build perimeter will not despawn automatically.</summary>
        internal static ConfigEntry<bool>  PreventItemDespawnEntry;

        /// <summary>
        /// When true, an active ward inside a connected build perimeter extends ward access across
        /// the entire linked perimeter network. Defaults to false so players in shared bases cannot
        /// be locked out by someone else's ward stone.
        /// </summary>
        internal static ConfigEntry<bool>  ExtendWardsToPerimeterEntry;

        /// <summary>
        /// Comma-separated list of Fireplace prefab names that count as valid build light sources.
        /// Leave blank to allow ALL Fireplace light sources regardless of prefab.
        /// </summary>
        internal static ConfigEntry<string> AllowedLightPrefabsEntry;

        // ----------------------------------------------------------------
        // Configuration — Perimeter storage
        // ----------------------------------------------------------------

        /// <summary>Pull materials from chests/containers within the connected build perimeter.</summary>
        internal static ConfigEntry<bool>  PullFromPerimeterChestsEntry;

        /// <summary>Allow pulling fuel and ore from smelters, kilns, and windmills that sit in the perimeter.</summary>
        internal static ConfigEntry<bool>  AllowFeedStationsEntry;

        /// <summary>Include carts and ship holds inside the perimeter when pulling materials.</summary>
        internal static ConfigEntry<bool>  AllowShipsAndCartsEntry;

        /// <summary>Comma-separated container prefab names that will never be pulled from.</summary>
        internal static ConfigEntry<string> DisallowedContainersEntry;

        /// <summary>Comma-separated item prefab names that will never be pulled automatically.</summary>
        internal static ConfigEntry<string> DisallowedItemsEntry;

        /// <summary>Hold this key when interacting with a station to pull until it is full.</summary>
        internal static ConfigEntry<KeyCode> FillModifierKeyEntry;

        /// <summary>Hold this key to temporarily disable pulling from any chest.</summary>
        internal static ConfigEntry<KeyCode> DisablePullKeyEntry;

        // ----------------------------------------------------------------
        // Configuration — Visuals (client-side)
        // ----------------------------------------------------------------

        /// <summary>
        /// When holding the Hammer, draw build-perimeter circles around nearby light sources.
        /// Purely cosmetic; does not affect gameplay.
        /// </summary>
        internal static ConfigEntry<bool> ShowLightCirclesEntry;

        /// <summary>
        /// Show a light-green overlay on the minimap and full map indicating your connected buildable
        /// zone whenever you hold the Hammer.
        /// </summary>
        internal static ConfigEntry<bool> ShowMinimapZoneOverlayEntry;

        /// <summary>
        /// Display combined player + perimeter chest resource totals in the build hammer placement
        /// menu and the workbench crafting panel, so you can see how many items are available across
        /// your whole connected perimeter from a single count.
        /// </summary>
        internal static ConfigEntry<bool> ShowCombinedResourceCountsEntry;

        /// <summary>
        /// Show an Include/Exclude toggle button when looking at a container. "Exclude" removes it
        /// from perimeter item pulling. Synced per-chest via ZDO so it works on dedicated servers.
        /// </summary>
        internal static ConfigEntry<bool> ShowChestToggleButtonEntry;

        // ----------------------------------------------------------------
        // File watcher (disk ↔ in-memory sync while running)
        // ----------------------------------------------------------------
        private HarmonyLib.Harmony        _harmony;
        private FileSystemWatcher          _configWatcher;
        private volatile bool              _configReloadPending;
        private static bool                _suppressSettingEvents;
        private long                       _lastConfigEventTicks;
        /// <summary>
        /// Watcher events usually arrive in bursts for one save. Update waits until 350 ms have
        /// passed since the last event, so a burst triggers one reload.
        /// </summary>
        private const long                 ConfigReloadDebounceTicks = TimeSpan.TicksPerMillisecond * 350;

        // ----------------------------------------------------------------
        // Effective settings (server sync override when enabled)
        // ----------------------------------------------------------------

        /// <summary>
        /// Effective mod-enabled state. While synced with a server, clients use the server's
        /// Enabled flag; otherwise the local setting applies.
        /// </summary>
        internal static bool IsEnabled =>
            ServerConfigSync.HasServerConfig
                ? ServerConfigSync.Enabled
                : ModEnabledEntry.Value;

        /// <summary>
        /// These getters prefer the server value whenever HasServerConfig is set. The local
        /// EnableServerConfigSync flag only matters through the handlers that call Reset.
        /// </summary>
        internal static float LightRadius =>
            ServerConfigSync.HasServerConfig ? ServerConfigSync.LightBuildRadius : LightBuildRadiusEntry.Value;

        internal static bool MustBeLit =>
            ServerConfigSync.HasServerConfig ? ServerConfigSync.RequireLit : RequireLitEntry.Value;

        internal static bool OverlapMode =>
            ServerConfigSync.HasServerConfig ? ServerConfigSync.LinkOverlappingCircles : LinkOverlappingCirclesEntry.Value;

        internal static bool KeepDroppedItems =>
            ServerConfigSync.HasServerConfig ? ServerConfigSync.PreventItemDespawn : PreventItemDespawnEntry.Value;

        internal static bool ExtendWards =>
            ServerConfigSync.HasServerConfig ? ServerConfigSync.ExtendWardsToPerimeter : ExtendWardsToPerimeterEntry.Value;

        internal static bool PullFromChests =>
            ServerConfigSync.HasServerConfig ? ServerConfigSync.PullFromPerimeterChests : PullFromPerimeterChestsEntry.Value;

        internal static bool FeedStations =>
            ServerConfigSync.HasServerConfig ? ServerConfigSync.AllowFeedStations : AllowFeedStationsEntry.Value;

        internal static bool IncludeShipsAndCarts =>
            ServerConfigSync.HasServerConfig ? ServerConfigSync.AllowShipsAndCarts : AllowShipsAndCartsEntry.Value;

        // ----------------------------------------------------------------
        // Cached light source registry
        // ----------------------------------------------------------------

        /// <summary>
        /// All loaded Fireplace objects that pass the allowed-prefab filter.
        /// </summary>
        internal static readonly HashSet<Fireplace> ActiveLights = new HashSet<Fireplace>();

        /// <summary>
        /// All loaded Container objects that are valid pull sources (valid storage).
        /// </summary>
        internal static readonly HashSet<Container> ActiveContainers = new HashSet<Container>();

        /// <summary>
        /// All loaded PrivateArea (Ward) objects.
        /// </summary>
        internal static readonly HashSet<PrivateArea> ActiveWards = new HashSet<PrivateArea>();

        // ----------------------------------------------------------------
        // Pre-split lookup sets rebuilt whenever config changes
        // ----------------------------------------------------------------
        private static HashSet<string> _allowedLightSet   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These sets are replaced whole in RebuildAllCaches, never changed in place, so a reader
        /// sees either the old set or the new one.
        /// </summary>
        private static HashSet<string> _disallowedContainerSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static HashSet<string> _disallowedItemSet  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ================================================================
        // Lifecycle
        // ================================================================

        private void Awake()
        {
            Instance = this;

            // ── 1 - General ────────────────────────────────────────────
            ModEnabledEntry = Config.Bind(
                "1 - General",
                "Enabled",
                true,
                "Enable or disable LinkedLightsCraft. (Synced with server)");

            EnableServerConfigSyncEntry = Config.Bind(
                "1 - General",
                "EnableServerConfigSync",
                true,
                "Sync server perimeter and storage settings to connected clients after login.");

            // ── 2 - Perimeter ──────────────────────────────────────────
            LightBuildRadiusEntry = Config.Bind(
                "2 - Perimeter",
                "LightBuildRadius",
                12f,
                "Build perimeter radius (in meters) added by each torch, sconce, or light source. (Synced with server)");

            RequireLitEntry = Config.Bind(
                "2 - Perimeter",
                "RequireLit",
                false,
                "If true, torches/sconces must have fuel and be burning to extend the build perimeter. (Synced with server)");

            LinkOverlappingCirclesEntry = Config.Bind(
                "2 - Perimeter",
                "LinkOverlappingCircles",
                true,
                "If true, two nodes link whenever their perimeter circles overlap (radiusA + radiusB). If false, one node's center must lie inside the other's radius. (Synced with server)");

            PreventItemDespawnEntry = Config.Bind(
                "2 - Perimeter",
                "PreventItemDespawn",
                true,
                "Prevent dropped items from despawning within a light source's LightBuildRadius when that light is connected to a Workbench. (Synced with server)");

            ExtendWardsToPerimeterEntry = Config.Bind(
                "2 - Perimeter",
                "ExtendWardsToPerimeter",
                false,
                "If true, an active Ward inside a connected build perimeter extends its protection across the entire linked perimeter. Off by default so existing personal wards in shared bases do not lock out other players. (Synced with server)");

            AllowedLightPrefabsEntry = Config.Bind(
                "2 - Perimeter",
                "AllowedLightPrefabs",
                // Default: vanilla player-facing light sources. Jack-o-turnip radius stacks like any Fireplace.
                "piece_walltorch,piece_groundtorch,piece_groundtorch_wood,piece_groundtorch_green,piece_groundtorch_blue,piece_brazierfloor01,piece_brazierfloor02,piece_brazierceiling01,fire_pit,bonfire,hearth,piece_jackoturnip",
                "Comma-separated list of Fireplace prefab names that extend the build perimeter. Leave blank to allow ALL Fireplace light sources. (Synced with server)");

            // ── 3 - Perimeter Storage ──────────────────────────────────
            PullFromPerimeterChestsEntry = Config.Bind(
                "3 - Perimeter Storage",
                "PullFromPerimeterChests",
                true,
                "Allow crafting, upgrading, and building using chests located anywhere inside the connected build perimeter. (Synced with server)");

            AllowFeedStationsEntry = Config.Bind(
                "3 - Perimeter Storage",
                "AllowFeedStations",
                true,
                "Allow smelters, kilns, windmills, spinning wheels, fires/torches, cooking stations, and ballistas to pull fuel/ore/food/ammo from perimeter-linked chests. (Synced with server)");

            AllowShipsAndCartsEntry = Config.Bind(
                "3 - Perimeter Storage",
                "AllowShipsAndCarts",
                false,
                "Include carts and ship holds inside the build perimeter when pulling materials. (Synced with server)");

            DisallowedContainersEntry = Config.Bind(
                "3 - Perimeter Storage",
                "DisallowedContainers",
                "piece_chest_private",
                "Comma-separated container prefab names that will never be pulled from. (Synced with server)");

            DisallowedItemsEntry = Config.Bind(
                "3 - Perimeter Storage",
                "DisallowedItems",
                "",
                "Comma-separated item prefab names (e.g. FineWood,RoundLog) that will never be pulled automatically from chests. (Synced with server)");

            FillModifierKeyEntry = Config.Bind(
                "3 - Perimeter Storage",
                "FillModifierKey",
                KeyCode.LeftShift,
                "Hold this key when interacting with a smelter, kiln, fire, or turret to pull until full. (Client-side)");

            DisablePullKeyEntry = Config.Bind(
                "3 - Perimeter Storage",
                "DisablePullKey",
                KeyCode.LeftAlt,
                "Hold this key to temporarily disable pulling items from chests. (Client-side)");

            // ── 4 - Visuals ─────────────────────────────────────────────
            ShowLightCirclesEntry = Config.Bind(
                "4 - Visuals",
                "ShowLightCircles",
                true,
                "Draw build perimeter circles around nearby light sources when holding the Hammer (green-gold = connected, dim red-gray = unlinked). (Client-side)");

            ShowMinimapZoneOverlayEntry = Config.Bind(
                "4 - Visuals",
                "ShowMinimapZoneOverlay",
                true,
                "Show a light-green overlay on the minimap and full map indicating your connected buildable zone when holding the Hammer. (Client-side)");

            ShowCombinedResourceCountsEntry = Config.Bind(
                "4 - Visuals",
                "ShowCombinedResourceCounts",
                true,
                "Display combined player + perimeter chest resource totals in crafting and build menus. (Client-side)");

            ShowChestToggleButtonEntry = Config.Bind(
                "4 - Visuals",
                "ShowChestToggleButton",
                true,
                "Show an Include/Exclude button in the chest menu to control whether that chest counts toward the build/craft perimeter. (Client-side)");

            // ── Build caches ────────────────────────────────────────────
            RebuildAllCaches(
                AllowedLightPrefabsEntry.Value,
                DisallowedContainersEntry.Value,
                DisallowedItemsEntry.Value);

            // Subscribe to setting-changed events so caches update live
            // ModEnabledEntry: OnConfigSettingChanged only (no RebuildAllCaches).
            ModEnabledEntry.SettingChanged               += (_, __) => OnConfigSettingChanged();
            // The sync toggle has its own handler: turning it off resets server state instead of
            // only clearing caches.
            EnableServerConfigSyncEntry.SettingChanged   += (_, __) => OnServerSyncToggleChanged();
            LightBuildRadiusEntry.SettingChanged         += (_, __) => OnConfigSettingChanged();
            RequireLitEntry.SettingChanged               += (_, __) => OnConfigSettingChanged();
            LinkOverlappingCirclesEntry.SettingChanged   += (_, __) => OnConfigSettingChanged();
            PreventItemDespawnEntry.SettingChanged       += (_, __) => OnConfigSettingChanged();
            ExtendWardsToPerimeterEntry.SettingChanged   += (_, __) => OnConfigSettingChanged();
            PullFromPerimeterChestsEntry.SettingChanged  += (_, __) => OnConfigSettingChanged();
            AllowFeedStationsEntry.SettingChanged        += (_, __) => OnConfigSettingChanged();
            AllowShipsAndCartsEntry.SettingChanged       += (_, __) => OnConfigSettingChanged();
            // The list entries go through SyncAndRebuildLists because their lookup sets must be
            // re-parsed. Scalar entries only need the caches cleared.
            AllowedLightPrefabsEntry.SettingChanged      += (_, __) => SyncAndRebuildLists();
            DisallowedContainersEntry.SettingChanged     += (_, __) => SyncAndRebuildLists();
            DisallowedItemsEntry.SettingChanged          += (_, __) => SyncAndRebuildLists();

            Log = Logger;

            SetupConfigWatcher();

            // Patches are applied last, after every ConfigEntry is bound and the caches exist,
            // because patched code reads those static fields.
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();

            Logger.LogInfo($"{ModName} v{ModVersion} loaded.");
        }

        private void SetupConfigWatcher()
        {
            try
            {
                string cfgPath = Config.ConfigFilePath;
                string dir = Path.GetDirectoryName(cfgPath);
                string name = Path.GetFileName(cfgPath);
                // Without a usable config path or directory, no watcher is created and live reload
                // is simply unavailable.
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name)) return;

                if (!Directory.Exists(dir)) return;

                // Created and Renamed are handled along with Changed, so a config file replaced by
                // a rename, not rewritten in place, still triggers a reload.
                _configWatcher = new FileSystemWatcher(dir, name)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true
                };

                _configWatcher.Changed += OnConfigFileEvent;
                _configWatcher.Created += OnConfigFileEvent;
                _configWatcher.Renamed += OnConfigFileEvent;
            }
            catch (Exception ex)
            {
                Log?.LogWarning($"Could not initialize live config file watcher: {ex.Message}");
            }
        }

        private void OnConfigFileEvent(object sender, FileSystemEventArgs e)
        {
            // Watcher callbacks run off the main thread while Update reads this on the main
            // thread. Interlocked keeps the 64-bit tick value from being read half-written.
            System.Threading.Interlocked.Exchange(ref _lastConfigEventTicks, DateTime.UtcNow.Ticks);
            // The timestamp is stored before the flag is raised, so when Update sees the flag it
            // also sees a current timestamp.
            _configReloadPending = true;
        }

        private void Update()
        {
            if (!_configReloadPending) return;

            long last = System.Threading.Interlocked.Read(ref _lastConfigEventTicks);
            // Each new event pushes the window forward. With an event at t, an Update at t+200 ms
            // returns and one at t+360 ms reloads, unless another event came in between.
            if (DateTime.UtcNow.Ticks - last < ConfigReloadDebounceTicks) return;

            // The flag is cleared before reloading, so an event that arrives during the reload
            // raises it again and schedules another pass.
            _configReloadPending = false;
            try
            {
                // Reload fires SettingChanged for each changed entry. Suppressing those handlers
                // avoids one cache clear and broadcast per entry; the branches below handle the
                // reload once.
                _suppressSettingEvents = true;
                try
                {
                    Config.Reload();
                }
                finally
                {
                    // This is reset in finally so a failed Reload cannot leave every setting
                    // handler muted.
                    _suppressSettingEvents = false;
                }

                // Apply the updated file contents locally and push them to every client.
                if (!EnableServerConfigSyncEntry.Value && ServerConfigSync.HasServerConfig)
                {
                    ServerConfigSync.Reset();
                }
                else if (!ServerConfigSync.HasServerConfig)
                {
                    RebuildAllCaches(AllowedLightPrefabsEntry.Value, DisallowedContainersEntry.Value, DisallowedItemsEntry.Value);
                }
                else
                {
                    // While a server config is held, the lookup sets are not rebuilt from local
                    // entries. Only the derived graph and storage caches are dropped.
                    PerimeterGraphCache.Clear();
                    PerimeterStorage.InvalidateCache();
                }
                // This runs after every successful reload, whichever branch was taken.
                ServerConfigSync.BroadcastToAllClients();
                Log?.LogInfo("Config file changed on disk; reloaded and synced settings.");
            }
            catch (Exception ex)
            {
                Log?.LogWarning($"Failed to hot-reload config file: {ex.Message}");
            }
        }

        private static void OnServerSyncToggleChanged()
        {
            // During a file reload, Update handles this itself.
            if (_suppressSettingEvents) return;

            if (!EnableServerConfigSyncEntry.Value)
            {
                ServerConfigSync.Reset();
            }
            else
            {
                ServerConfigSync.BroadcastToAllClients();
            }
        }

        private static void OnConfigSettingChanged()
        {
            if (_suppressSettingEvents) return;
            PerimeterGraphCache.Clear();
            PerimeterStorage.InvalidateCache();
            ServerConfigSync.BroadcastToAllClients();
        }

        private void OnDestroy()
        {
            if (_configWatcher != null)
            {
                // Events are stopped before the handlers are detached and the watcher disposed, so
                // no callback runs against a destroyed plugin.
                _configWatcher.EnableRaisingEvents = false;
                _configWatcher.Changed -= OnConfigFileEvent;
                _configWatcher.Created -= OnConfigFileEvent;
                _configWatcher.Renamed -= OnConfigFileEvent;
                _configWatcher.Dispose();
                _configWatcher = null;
            }

            // Patches are removed before the registries are cleared, so patched code cannot
            // repopulate them afterwards.
            _harmony?.UnpatchAll(ModGuid);
            ChestToggleUI.DestroyAll();
            LightRingVisual.DestroyAll();
            MinimapZoneOverlay.Clear();
            ActiveLights.Clear();
            ActiveContainers.Clear();
            ActiveWards.Clear();
            PerimeterGraphCache.Clear();
            ServerConfigSync.Reset();
            Instance = null;
        }

        // ================================================================
        // Cache helpers
        // ================================================================

        private static void SyncAndRebuildLists()
        {
            if (_suppressSettingEvents) return;
            // With a server config held, the local lists are not applied, but they are still
            // broadcast.
            if (!ServerConfigSync.HasServerConfig)
                RebuildAllCaches(AllowedLightPrefabsEntry.Value, DisallowedContainersEntry.Value, DisallowedItemsEntry.Value);
            ServerConfigSync.BroadcastToAllClients();
        }

        /// <summary>Rebuilds all string-list HashSets after a config entry changes.</summary>
        internal static void RebuildAllCaches(string lightsCsv, string containersCsv, string itemsCsv)
        {
            _allowedLightSet        = ParseCsvSet(lightsCsv);
            _disallowedContainerSet = ParseCsvSet(containersCsv);
            _disallowedItemSet      = ParseCsvSet(itemsCsv);
            PerimeterGraphCache.Clear();
            PerimeterStorage.InvalidateCache();
        }

        private static HashSet<string> ParseCsvSet(string rawCsv)
        {
            // Null or blank input gives an empty set. For example " a, ,B " becomes {"a","B"}, and
            // lookups ignore case, so "A" matches "a".
            string[] parts = (rawCsv ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return new HashSet<string>(
                parts.Select(s => s.Trim()).Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        internal static bool IsPullSuppressedByKey()
        {
            // KeyCode.None turns the key off entirely.
            KeyCode key = DisablePullKeyEntry.Value;
            return key != KeyCode.None && Input.GetKey(key);
        }

        internal static bool IsFillModifierHeld()
        {
            KeyCode key = FillModifierKeyEntry.Value;
            return key != KeyCode.None && Input.GetKey(key);
        }

        /// <summary>True when the item passes the DisallowedItems filter (case-insensitive).</summary>
        internal static bool IsItemAllowedFromChests(ItemDrop.ItemData item)
        {
            if (item == null)
                return false;
            // An empty DisallowedItems list blocks nothing.
            if (_disallowedItemSet.Count == 0)
                return true;

            // An item is blocked if either its drop prefab name or its shared name is listed, so
            // both forms work in the config.
            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (!string.IsNullOrEmpty(prefabName) && _disallowedItemSet.Contains(prefabName))
                return false;

            string sharedName = item.m_shared?.m_name;
            if (!string.IsNullOrEmpty(sharedName) && _disallowedItemSet.Contains(sharedName))
                return false;

            return true;
        }

        /// <summary>Validates whether a Fireplace qualifies as a perimeter light source.</summary>
        internal static bool IsValidLightRelay(Fireplace fp)
        {
            if (fp == null || !fp.isActiveAndEnabled)
                return false;

            ZNetView znv = fp.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid())
                return false;

            // With RequireLit off, unfueled lights still count.
            if (MustBeLit && !fp.IsBurning())
                return false;

            // An empty AllowedLightPrefabs list admits every Fireplace that passes the checks
            // above.
            if (_allowedLightSet.Count > 0)
            {
                string prefabName = Utils.GetPrefabName(fp.gameObject);
                if (!_allowedLightSet.Contains(prefabName))
                    return false;
            }

            return true;
        }

        /// <summary>Storage validity must be structural; proximity never disables a chest.</summary>
        internal static bool IsContainerTypeSupported(Container container)
        {
            // Containers with m_autoDestroyEmpty set, or without an inventory, are never pull
            // sources.
            if (container == null || !container.isActiveAndEnabled || container.m_autoDestroyEmpty || container.GetInventory() == null)
            {
                return false;
            }

            ZNetView znv = container.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid())
            {
                return false;
            }

            // Only containers that are build pieces qualify, plus cart and ship containers when
            // AllowShipsAndCarts is on.
            bool isBuildChest = container.GetComponent<Piece>() != null;
            bool isVehicleChest = container.GetComponentInParent<Vagon>() != null || container.GetComponentInParent<Ship>() != null;
            if (!isBuildChest && !(IncludeShipsAndCarts && isVehicleChest))
            {
                return false;
            }

            if (_disallowedContainerSet.Count > 0)
            {
                string prefabName = Utils.GetPrefabName(container.gameObject);
                if (_disallowedContainerSet.Contains(prefabName))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>ZDO key for per-chest exclusion from perimeter.</summary>
        internal const string ExcludeChestZdoKey = "LinkedLights_ExcludePerimeter";

        /// <summary>Returns true if this chest is excluded via its ZDO toggle.</summary>
        internal static bool IsContainerExcludedByToggle(Container container)
        {
            // A null container counts as excluded. A container without a valid network view counts
            // as not excluded.
            if (container == null) return true;
            ZNetView znv = container.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) return false;
            ZDO zdo = znv.GetZDO();
            return zdo != null && zdo.GetBool(ExcludeChestZdoKey, defaultValue: false);
        }

        /// <summary>
        /// Sets the exclusion state on a chest via ZDO. Claims ownership on dedicated servers
        /// so the write is authoritative.
        /// </summary>
        internal static void SetContainerExcludedByToggle(Container container, bool excluded)
        {
            if (container == null) return;
            ZNetView znv = container.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) return;
            // Ownership is claimed before the write so the change is made by the owner of the ZDO.
            if (!znv.IsOwner()) znv.ClaimOwnership();
            ZDO zdo = znv.GetZDO();
            if (zdo != null) zdo.Set(ExcludeChestZdoKey, excluded);
        }

        /// <summary>Storage candidate is valid when it matches type filters, is not in use, is not toggled out, and player can access it.</summary>
        internal static bool IsEligibleContainer(Container container)
        {
            if (!IsContainerTypeSupported(container))
            {
                return false;
            }

            // A chest someone has open is skipped, so nothing is pulled from it while it is in
            // use.
            if (container.IsInUse())
            {
                return false;
            }

            if (IsContainerExcludedByToggle(container))
            {
                return false;
            }

            // This uses radius 0 with no flash and wardCheck off, so it only asks whether the
            // local player may access this exact spot.
            if (!PrivateArea.CheckAccess(container.transform.position, 0f, flash: false, wardCheck: false))
            {
                return false;
            }

            return true;
        }

        /// <summary>Checks whether a point lies inside a network that is linked to at least one in-world Workbench.</summary>
        internal static bool IsProtectedByWorkbenchLinkedLight(Vector3 point)
        {
            List<PerimeterNode> nodes = PerimeterGraphCache.GetNodes();
            if (nodes.Count == 0) return false;

            int lastPerimeterId = -1;
            for (int i = 0; i < nodes.Count; i++)
            {
                PerimeterNode node = nodes[i];
                // Only light circles are tested for containment. A point inside only a station's
                // circle returns false here.
                if (node.Light == null) continue;
                float r = node.Radius;
                if ((point - node.Position).sqrMagnitude > r * r) continue;

                int perimeterId = node.ComponentId;
                // This skips only consecutive nodes of the same component. A component met again
                // later is rescanned, which costs time but gives the same answer.
                if (perimeterId == lastPerimeterId) continue;
                lastPerimeterId = perimeterId;

                for (int j = 0; j < nodes.Count; j++)
                {
                    PerimeterNode nj = nodes[j];
                    if (nj.Station == null || nj.ComponentId != perimeterId) continue;
                    // Only a Workbench makes the point protected. Other crafting stations in the
                    // same component do not.
                    if (nj.StationName == WorkbenchStationName) return true;
                }
            }

            return false;
        }
    }

    // ================================================================
    // Perimeter graph cache: builds station/light nodes, refreshed after a short TTL
    // or when the station/light counts change.
    // ================================================================
    internal static class PerimeterGraphCache
    {
        /// <summary>
        /// Starting at -10 makes the first EnsureBuilt call rebuild, because the elapsed time is
        /// always over the TTL.
        /// </summary>
        private static float _cachedTime = -10f;
        private static int _lastStationCount = -1;
        private static int _lastLightCount = -1;
        /// <summary>
        /// The graph is rebuilt at most every 0.25 s unless the station or light count changes.
        /// </summary>
        private const float CacheTtlSeconds = 0.25f;
        private static readonly List<PerimeterNode> _nodes = new List<PerimeterNode>();
        private static readonly HashSet<Fireplace> _stationConnectedLights = new HashSet<Fireplace>();
        /// <summary>
        /// These buffers only grow and are reused across rebuilds to avoid allocating each time.
        /// </summary>
        private static int[] _parentBuf = Array.Empty<int>();
        private static bool[] _hasStationBuf = Array.Empty<bool>();

        public static void Clear()
        {
            _cachedTime = -10f;
            _lastStationCount = -1;
            _lastLightCount = -1;
            _nodes.Clear();
            _stationConnectedLights.Clear();
            LightRingVisual.MarkDirty();
        }

        public static List<PerimeterNode> GetNodes()
        {
            EnsureBuilt();
            return _nodes;
        }

        public static HashSet<Fireplace> GetStationConnectedLights()
        {
            EnsureBuilt();
            return _stationConnectedLights;
        }

        private static void EnsureBuilt()
        {
            List<CraftingStation> stations = ValheimAccess.GetAllCraftingStations();
            int stationCount = stations != null ? stations.Count : 0;
            int lightCount = LinkedLightsPlugin.ActiveLights.Count;
            float now = Time.unscaledTime;
            // For example, after a rebuild at 5.00 s, a call at 5.20 s with the same counts
            // returns the cached nodes, and a call at 5.26 s rebuilds.
            if (now - _cachedTime <= CacheTtlSeconds && stationCount == _lastStationCount && lightCount == _lastLightCount)
            {
                return;
            }

            _cachedTime = now;
            _nodes.Clear();
            _stationConnectedLights.Clear();

            if (stations != null)
            {
                foreach (CraftingStation station in stations)
                {
                    if (station == null)
                    {
                        continue;
                    }

                    // Station nodes are added first. ComponentId starts as the node's own index,
                    // meaning each node is its own set before union.
                    _nodes.Add(new PerimeterNode
                    {
                        Position = station.transform.position,
                        Radius = Mathf.Max(station.m_rangeBuild, 1f),
                        StationName = station.m_name,
                        Station = station,
                        Light = null,
                        ComponentId = _nodes.Count
                    });
                }
            }

            float radius = Mathf.Max(LinkedLightsPlugin.LightRadius, 0.5f);
            // Destroyed Fireplaces compare equal to null in Unity. They are pruned before the
            // light count is recorded so the next comparison uses the pruned count.
            if (LinkedLightsPlugin.ActiveLights.RemoveWhere(fp => fp == null) > 0)
            {
                LightRingVisual.MarkDirty();
            }

            // This is a union-find lookup with path halving: each step points a node at its
            // grandparent, which keeps later lookups short.
            int Find(int x)
            {
                while (_parentBuf[x] != x)
                {
                    _parentBuf[x] = _parentBuf[_parentBuf[x]];
                    x = _parentBuf[x];
                }
                return x;
            }

            _lastStationCount = stationCount;
            // The count recorded includes lights that fail IsValidLightRelay. Lights becoming lit
            // or unlit do not change it, so such changes show up only after the TTL expires.
            _lastLightCount = LinkedLightsPlugin.ActiveLights.Count;

            foreach (Fireplace light in LinkedLightsPlugin.ActiveLights)
            {
                if (!LinkedLightsPlugin.IsValidLightRelay(light))
                {
                    continue;
                }

                _nodes.Add(new PerimeterNode
                {
                    Position = light.transform.position,
                    Radius = radius,
                    StationName = null,
                    Station = null,
                    Light = light,
                    ComponentId = _nodes.Count
                });
            }

            int n = _nodes.Count;
            // With no nodes, the counts are already recorded, so an empty world is not rebuilt on
            // every call within the TTL.
            if (n == 0) return;

            // Both buffers are reallocated together, so they always have the same length.
            if (_parentBuf.Length < n)
            {
                _parentBuf = new int[n];
                _hasStationBuf = new bool[n];
            }
            for (int i = 0; i < n; i++)
            {
                _parentBuf[i] = i;
                // Only station nodes start with a station flag. Lights gain it through union.
                _hasStationBuf[i] = _nodes[i].StationName != null;
            }

            bool overlap = LinkedLightsPlugin.OverlapMode;
            for (int i = 0; i < n; i++)
            {
                PerimeterNode pa = _nodes[i];
                for (int j = i + 1; j < n; j++)
                {
                    PerimeterNode pb = _nodes[j];
                    // Overlap mode links when the circles touch; otherwise one center must be
                    // inside the larger radius. For radii 12 and 20 at 25 m apart, overlap gives a
                    // reach of 32 and links them, while the other mode gives 20 and does not.
                    float reach = overlap ? (pa.Radius + pb.Radius) : Mathf.Max(pa.Radius, pb.Radius);
                    // Squared distances are compared, so no square root is needed.
                    if (!((pa.Position - pb.Position).sqrMagnitude <= reach * reach)) continue;

                    int ra = Find(i);
                    int rb = Find(j);
                    if (ra != rb)
                    {
                        _parentBuf[rb] = ra;
                        // The station flag is OR-ed into the new root so the merged set keeps it.
                        _hasStationBuf[ra] |= _hasStationBuf[rb];
                    }
                }
            }

            // After this pass, ComponentId is the root index, so two nodes share an ID exactly
            // when they are connected.
            for (int i = 0; i < n; i++)
            {
                int root = Find(i);
                bool hasStation = _hasStationBuf[root];
                PerimeterNode nd = _nodes[i];
                nd.ComponentId = root;
                nd.HasStation = hasStation;
                _nodes[i] = nd;
                // A light is station-connected when any station, not only a Workbench, is in its
                // component.
                if (nd.Light != null && hasStation)
                {
                    _stationConnectedLights.Add(nd.Light);
                }
            }
        }
    }
}
