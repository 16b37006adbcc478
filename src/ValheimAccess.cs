/*
 * Gives the rest of the mod typed access to non-public fields and methods of game types: crafting
 * stations, tooltips, network peers, wards, DLC checks, the crafting GUI, smelters and character
 * messages. Each member is looked up once by name through Harmony's AccessTools when the class is
 * first used, and cached in a static readonly field. Each helper then reads or invokes its cached
 * member by reflection. When a lookup yields null, or the target object is null, most helpers
 * return null, false or zero, or do nothing. The only state is these cached lookups, so the
 * helpers need no particular call order.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LinkedLightsCraft
{
    internal static class ValheimAccess
    {
        private static readonly FieldInfo CraftingStationAllStationsField = AccessTools.Field(typeof(CraftingStation), "m_allStations");
        private static readonly MethodInfo UITooltipUpdateTextElementsMethod = AccessTools.Method(typeof(UITooltip), "UpdateTextElements");
        /// <summary>
        /// The parameter-type arrays here and below bind one overload by signature; the two GetPeer
        /// lookups differ only by taking a ZRpc or a long.
        /// </summary>
        private static readonly MethodInfo ZNetGetPeerByRpcMethod = AccessTools.Method(typeof(ZNet), "GetPeer", new[] { typeof(ZRpc) });
        private static readonly MethodInfo ZNetGetPeerByUidMethod = AccessTools.Method(typeof(ZNet), "GetPeer", new[] { typeof(long) });
        private static readonly MethodInfo PrivateAreaIsEnabledMethod = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
        private static readonly MethodInfo PrivateAreaSetEnabledMethod = AccessTools.Method(typeof(PrivateArea), "SetEnabled", new[] { typeof(bool) });
        private static readonly MethodInfo PrivateAreaHaveLocalAccessMethod = AccessTools.Method(typeof(PrivateArea), "HaveLocalAccess");
        private static readonly MethodInfo PrivateAreaIsPermittedMethod = AccessTools.Method(typeof(PrivateArea), "IsPermitted", new[] { typeof(long) });
        private static readonly MethodInfo PrivateAreaGetPermittedPlayersMethod = AccessTools.Method(typeof(PrivateArea), "GetPermittedPlayers");
        private static readonly MethodInfo PrivateAreaSetPermittedPlayersMethod = AccessTools.Method(typeof(PrivateArea), "SetPermittedPlayers", new[] { typeof(List<KeyValuePair<long, string>>) });
        private static readonly MethodInfo PrivateAreaGetCreatorNameMethod = AccessTools.Method(typeof(PrivateArea), "GetCreatorName");
        private static readonly MethodInfo PrivateAreaFlashShieldMethod = AccessTools.Method(typeof(PrivateArea), "FlashShield", new[] { typeof(bool) });
        private static readonly MethodInfo DlcManIsDlcInstalledMethod = AccessTools.Method(typeof(DLCMan), "IsDLCInstalled", new[] { typeof(string) });
        private static readonly FieldInfo InventoryGuiCraftRecipeField = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        private static readonly FieldInfo InventoryGuiCraftUpgradeItemField = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        private static readonly FieldInfo InventoryGuiMultiCraftingField = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");
        private static readonly MethodInfo SmelterGetFuelMethod = AccessTools.Method(typeof(Smelter), "GetFuel");
        private static readonly MethodInfo SmelterGetQueueSizeMethod = AccessTools.Method(typeof(Smelter), "GetQueueSize");
        private static readonly MethodInfo SmelterOnAddFuelMethod = AccessTools.Method(typeof(Smelter), "OnAddFuel", new[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) });
        private static readonly MethodInfo SmelterOnAddOreMethod = AccessTools.Method(typeof(Smelter), "OnAddOre", new[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) });
        /// <summary>
        /// Message is found by scanning every instance method instead of by exact signature. Any
        /// overload whose first two parameters are a MessageType and a string qualifies, whatever
        /// follows them. The first match in reflection order wins.
        /// </summary>
        private static readonly MethodInfo CharacterMessageMethod = typeof(Character)
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(m =>
            {
                if (m.Name != "Message")
                    return false;
                var parameters = m.GetParameters();
                return parameters.Length >= 2 && parameters[0].ParameterType == typeof(MessageHud.MessageType) && parameters[1].ParameterType == typeof(string);
            });
        /// <summary>
        /// The matched method's full parameter list is cached so ShowCharacterMessage can build an
        /// argument array of the right length on each call.
        /// </summary>
        private static readonly ParameterInfo[] CharacterMessageParams = CharacterMessageMethod?.GetParameters();

        public static List<CraftingStation> GetAllCraftingStations()
        {
            // The field is read with a null target, as a static. The as-cast yields null if the
            // stored value is not a List<CraftingStation>.
            return CraftingStationAllStationsField?.GetValue(null) as List<CraftingStation>;
        }

        public static void UpdateTooltipTextElements(UITooltip tooltip)
        {
            if (tooltip != null)
                UITooltipUpdateTextElementsMethod?.Invoke(tooltip, null);
        }

        public static ZNetPeer GetPeer(ZNet znet, ZRpc rpc)
        {
            if (znet == null || rpc == null)
                return null;

            // A fresh argument array is built on each call, and a result that is not a ZNetPeer
            // comes back as null.
            return ZNetGetPeerByRpcMethod?.Invoke(znet, new object[] { rpc }) as ZNetPeer;
        }

        public static ZNetPeer GetPeer(ZNet znet, long uid)
        {
            if (znet == null)
                return null;

            return ZNetGetPeerByUidMethod?.Invoke(znet, new object[] { uid }) as ZNetPeer;
        }

        public static bool IsWardEnabled(PrivateArea ward)
        {
            // Short-circuiting returns false for a null ward or a missing method, without invoking
            // anything; the same pattern guards HaveLocalAccess and IsPermitted.
            return ward != null && PrivateAreaIsEnabledMethod != null && (bool)PrivateAreaIsEnabledMethod.Invoke(ward, null);
        }

        public static void SetWardEnabled(PrivateArea ward, bool enabled)
        {
            if (ward != null)
                PrivateAreaSetEnabledMethod?.Invoke(ward, new object[] { enabled });
        }

        public static bool HaveLocalAccess(PrivateArea ward)
        {
            return ward != null && PrivateAreaHaveLocalAccessMethod != null && (bool)PrivateAreaHaveLocalAccessMethod.Invoke(ward, null);
        }

        public static bool IsPermitted(PrivateArea ward, long playerId)
        {
            // The long player id is boxed into the argument array to match the IsPermitted(long)
            // signature bound above.
            return ward != null && PrivateAreaIsPermittedMethod != null && (bool)PrivateAreaIsPermittedMethod.Invoke(ward, new object[] { playerId });
        }

        public static List<KeyValuePair<long, string>> GetPermittedPlayers(PrivateArea ward)
        {
            if (ward == null)
                return null;

            return PrivateAreaGetPermittedPlayersMethod?.Invoke(ward, null) as List<KeyValuePair<long, string>>;
        }

        public static void SetPermittedPlayers(PrivateArea ward, List<KeyValuePair<long, string>> users)
        {
            // A null list is never passed on, so a null users argument leaves the ward's permitted
            // players unchanged.
            if (ward != null && users != null)
                PrivateAreaSetPermittedPlayersMethod?.Invoke(ward, new object[] { users });
        }

        public static string GetWardCreatorName(PrivateArea ward)
        {
            if (ward == null)
                return null;

            return PrivateAreaGetCreatorNameMethod?.Invoke(ward, null) as string;
        }

        public static void FlashShield(PrivateArea ward, bool flashConnected)
        {
            if (ward != null)
                PrivateAreaFlashShieldMethod?.Invoke(ward, new object[] { flashConnected });
        }

        public static bool IsDlcInstalled(DLCMan dlcMan, string dlc)
        {
            // Unlike the other boolean helpers, a null manager or a missing method makes this
            // return true. The DLC is treated as installed, and only a successful call can report
            // false.
            return dlcMan == null || DlcManIsDlcInstalledMethod == null || (bool)DlcManIsDlcInstalledMethod.Invoke(dlcMan, new object[] { dlc });
        }

        public static Recipe GetCraftRecipe(InventoryGui gui)
        {
            if (gui == null)
                return null;

            return InventoryGuiCraftRecipeField?.GetValue(gui) as Recipe;
        }

        public static ItemDrop.ItemData GetCraftUpgradeItem(InventoryGui gui)
        {
            if (gui == null)
                return null;

            return InventoryGuiCraftUpgradeItemField?.GetValue(gui) as ItemDrop.ItemData;
        }

        public static bool IsMultiCrafting(InventoryGui gui)
        {
            // The field value is unboxed straight to bool, and a null gui or missing field yields
            // false.
            return gui != null && InventoryGuiMultiCraftingField != null && (bool)InventoryGuiMultiCraftingField.GetValue(gui);
        }

        public static float GetSmelterFuel(Smelter smelter)
        {
            if (smelter == null || SmelterGetFuelMethod == null)
                return 0f;

            // The boxed return value is unboxed directly, so it must be a float; zero is returned
            // when the smelter or the method is missing.
            return (float)SmelterGetFuelMethod.Invoke(smelter, null);
        }

        public static int GetSmelterQueueSize(Smelter smelter)
        {
            if (smelter == null || SmelterGetQueueSizeMethod == null)
                return 0;

            return (int)SmelterGetQueueSizeMethod.Invoke(smelter, null);
        }

        public static void InvokeSmelterAddFuel(Smelter smelter, Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            // The three arguments are passed in the order of the OnAddFuel signature bound above.
            // Any return value of the invoked method is discarded, and the same holds for the ore
            // variant below.
            if (smelter != null)
                SmelterOnAddFuelMethod?.Invoke(smelter, new object[] { sw, user, item });
        }

        public static void InvokeSmelterAddOre(Smelter smelter, Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            if (smelter != null)
                SmelterOnAddOreMethod?.Invoke(smelter, new object[] { sw, user, item });
        }

        public static void ShowCharacterMessage(Character character, MessageHud.MessageType type, string msg)
        {
            if (character == null || CharacterMessageMethod == null || CharacterMessageParams == null)
                return;

            // Reflection invoke needs a value for every parameter, including optional ones, so the
            // array covers the whole cached parameter list.
            var args = new object[CharacterMessageParams.Length];
            args[0] = type;
            args[1] = msg;
            // Parameters after the first two get their declared default if they have one.
            // Otherwise a value type gets its zero value and a reference type gets null. For
            // example, an overload shaped Message(MessageType, string, int, Sprite) with no
            // defaults would receive {type, msg, 0, null}.
            for (var i = 2; i < CharacterMessageParams.Length; i++)
            {
                var parameter = CharacterMessageParams[i];
                args[i] = parameter.HasDefaultValue
                    ? parameter.DefaultValue
                    : parameter.ParameterType.IsValueType
                        ? System.Activator.CreateInstance(parameter.ParameterType)
                        : null;
            }

            // The method is invoked on the given character with the filled arguments, and its
            // result is ignored.
            CharacterMessageMethod.Invoke(character, args);
        }
    }
}
