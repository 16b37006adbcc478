/*
 * Keeps clients on the server's mod settings through one routed RPC. On the server,
 * ScheduleSendToPeer starts a coroutine that waits and then calls SendToPeer, while
 * BroadcastToAllClients sends to everyone at once; each builds the package with
 * BuildConfigPackage. On a client, RPC_ReceiveConfig reads that package into the static properties
 * and rebuilds the plugin caches from its three string lists. Writer and reader must keep the same
 * field order and types, and Reset drops back to the local config entries.
 */
using System;
using System.Collections;
using UnityEngine;

namespace LinkedLightsCraft
{
    internal static class ServerConfigSync
    {
        private const string RpcName = "LinkedLights_SyncConfig";
        private const float SyncDelaySeconds = 2f;

        /// <summary>
        /// Set true once a package has been fully read, and set false by Reset; the other
        /// properties hold the last received values.
        /// </summary>
        public static bool HasServerConfig { get; private set; }
        public static bool Enabled { get; private set; }
        public static float LightBuildRadius { get; private set; }
        public static bool RequireLit { get; private set; }
        public static bool LinkOverlappingCircles { get; private set; }
        public static bool PreventItemDespawn { get; private set; }
        public static bool ExtendWardsToPerimeter { get; private set; }
        public static bool PullFromPerimeterChests { get; private set; }
        public static bool AllowFeedStations { get; private set; }
        public static bool AllowShipsAndCarts { get; private set; }

        /// <summary>
        /// Sync counts as on while the config entry is still null, so calls made before it is bound
        /// behave as if sync were enabled.
        /// </summary>
        public static bool IsSyncEnabled =>
            LinkedLightsPlugin.EnableServerConfigSyncEntry == null ||
            LinkedLightsPlugin.EnableServerConfigSyncEntry.Value;

        /// <summary>
        /// Does nothing when ZRoutedRpc.instance is null, so it must run after the routed RPC
        /// system exists; a failed registration is logged rather than thrown.
        /// </summary>
        public static void RegisterRpc()
        {
            try
            {
                if (ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.Register<ZPackage>(RpcName, RPC_ReceiveConfig);
                }
            }
            catch (Exception ex)
            {
                LinkedLightsPlugin.Log?.LogError(
                    $"Failed to register {RpcName}: {ex}");
            }
        }

        public static void ScheduleSendToPeer(long peerId)
        {
            // Peer id 0 is rejected here because 0L is the address BroadcastToAllClients uses to
            // reach every peer.
            if (!IsSyncEnabled || peerId == 0)
            {
                return;
            }

            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // The coroutine runs on the plugin's own MonoBehaviour, falling back to ZNet's when
            // the plugin instance is null.
            MonoBehaviour runner = LinkedLightsPlugin.Instance != null
                ? LinkedLightsPlugin.Instance
                : ZNet.instance;
            if (runner != null)
            {
                runner.StartCoroutine(SendToPeerDelayed(peerId, SyncDelaySeconds));
            }
        }

        private static IEnumerator SendToPeerDelayed(long peerId, float delaySeconds)
        {
            // Real-time wait, so it is not affected by Time.timeScale; with SyncDelaySeconds the
            // send happens about 2 seconds after scheduling.
            yield return new WaitForSecondsRealtime(delaySeconds);

            // Conditions are checked again after the wait, because sync may have been switched
            // off, the server stopped, or the peer gone in the meantime.
            if (!IsSyncEnabled || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                yield break;
            }

            if (ValheimAccess.GetPeer(ZNet.instance, peerId) == null)
            {
                yield break;
            }

            SendToPeer(peerId);
        }

        public static void SendToPeer(long peerId)
        {
            if (!IsSyncEnabled || peerId == 0)
            {
                return;
            }

            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            try
            {
                ZPackage pkg = BuildConfigPackage();
                ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcName, pkg);
            }
            catch (Exception ex)
            {
                LinkedLightsPlugin.Log?.LogError(
                    $"Failed to send config to peer {peerId}: {ex}");
            }
        }

        public static void BroadcastToAllClients()
        {
            if (!IsSyncEnabled)
            {
                return;
            }

            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            try
            {
                ZPackage pkg = BuildConfigPackage();
                // Target 0L sends the same package to all peers.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, pkg);
            }
            catch (Exception ex)
            {
                LinkedLightsPlugin.Log?.LogError(
                    $"Failed to broadcast config: {ex}");
            }
        }

        private static ZPackage BuildConfigPackage()
        {
            ZPackage pkg = new ZPackage();
            // Write order here is the wire format: bool, float, seven bools, then three strings,
            // read back in the same order by RPC_ReceiveConfig.
            pkg.Write(LinkedLightsPlugin.ModEnabledEntry.Value);
            pkg.Write(LinkedLightsPlugin.LightBuildRadiusEntry.Value);
            pkg.Write(LinkedLightsPlugin.RequireLitEntry.Value);
            pkg.Write(LinkedLightsPlugin.LinkOverlappingCirclesEntry.Value);
            pkg.Write(LinkedLightsPlugin.PreventItemDespawnEntry.Value);
            pkg.Write(LinkedLightsPlugin.ExtendWardsToPerimeterEntry.Value);
            pkg.Write(LinkedLightsPlugin.PullFromPerimeterChestsEntry.Value);
            pkg.Write(LinkedLightsPlugin.AllowFeedStationsEntry.Value);
            pkg.Write(LinkedLightsPlugin.AllowShipsAndCartsEntry.Value);
            pkg.Write(LinkedLightsPlugin.AllowedLightPrefabsEntry.Value);
            pkg.Write(LinkedLightsPlugin.DisallowedContainersEntry.Value);
            pkg.Write(LinkedLightsPlugin.DisallowedItemsEntry.Value);
            return pkg;
        }

        private static void RPC_ReceiveConfig(long sender, ZPackage pkg)
        {
            // The server keeps using its own config entries, so it ignores this RPC even when it
            // reaches the server itself.
            if (!IsSyncEnabled || (ZNet.instance != null && ZNet.instance.IsServer()))
            {
                return;
            }

            if (pkg == null)
            {
                return;
            }

            // Only packages whose sender matches the server peer ID are accepted; anything from
            // another peer is dropped.
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                return;
            }

            try
            {
                Enabled = pkg.ReadBool();
                LightBuildRadius = pkg.ReadSingle();
                RequireLit = pkg.ReadBool();
                LinkOverlappingCircles = pkg.ReadBool();
                PreventItemDespawn = pkg.ReadBool();
                ExtendWardsToPerimeter = pkg.ReadBool();
                PullFromPerimeterChests = pkg.ReadBool();
                AllowFeedStations = pkg.ReadBool();
                AllowShipsAndCarts = pkg.ReadBool();

                string allowed = pkg.ReadString();
                string disallowedContainers = pkg.ReadString();
                string disallowedItems = pkg.ReadString();

                // Flag is set before the caches are rebuilt, so it stays true even if
                // RebuildAllCaches throws.
                HasServerConfig = true;
                LinkedLightsPlugin.RebuildAllCaches(
                    allowed, disallowedContainers, disallowedItems);
            }
            catch (Exception ex)
            {
                // If reading fails partway, properties read before the failure keep their new
                // values and HasServerConfig keeps its earlier value.
                LinkedLightsPlugin.Log?.LogError(
                    $"Failed to read server config RPC: {ex}");
            }
        }

        public static void Reset()
        {
            HasServerConfig = false;
            // Caches are rebuilt from the local entries only when the allowed-prefabs entry
            // exists; otherwise only the flag is cleared.
            if (LinkedLightsPlugin.AllowedLightPrefabsEntry != null)
            {
                LinkedLightsPlugin.RebuildAllCaches(
                    LinkedLightsPlugin.AllowedLightPrefabsEntry.Value,
                    LinkedLightsPlugin.DisallowedContainersEntry.Value,
                    LinkedLightsPlugin.DisallowedItemsEntry.Value);
            }
        }
    }
}
