/*
 * Adds a small icon button beside the container's take-all and stack-all buttons that toggles
 * whether the open chest is excluded from perimeter pulls. OnContainerOpened records the chest and
 * calls Refresh. Refresh hides the button unless the plugin settings and container type allow it,
 * and otherwise builds it once by cloning an existing button and stripping its text and child
 * images. A click flips the chest's exclusion flag through LinkedLightsPlugin, drops
 * PerimeterStorage's count cache and redraws the icon and tooltip. All state is static and shared
 * across opens, and DestroyAll releases the button along with the generated sprites and textures.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LinkedLightsCraft
{
    internal static class ChestToggleUI
    {
        private const string ButtonName = "LinkedLights_PerimeterToggleBtn";
        private const string IconObjectName = "LinkedLights_VennIcon";
        private const string TooltipText = "Include/exclude from perimeter pull";

        /// <summary>
        /// Set before Refresh runs and cleared on close, so a click that arrives after closing does
        /// nothing.
        /// </summary>
        private static Container _activeContainer;
        private static GameObject _buttonObj;
        /// <summary>
        /// Held as Component because the Image type is found at runtime from the cloned button, and
        /// all access to it goes through reflection.
        /// </summary>
        private static Component _iconImage;
        private static UITooltip _tooltip;
        /// <summary>
        /// Built on the first visual update and reused for every chest until DestroyAll frees both
        /// sprites and their textures.
        /// </summary>
        private static Sprite _includedSprite;
        private static Sprite _excludedSprite;

        public static void OnContainerOpened(InventoryGui gui, Container container)
        {
            _activeContainer = container;
            // Dropping the cache makes the next CountItem re-read all linked chests instead of
            // reusing totals from before this chest was opened.
            PerimeterStorage.InvalidateCache();
            Refresh(gui);
        }

        public static void OnContainerClosed()
        {
            _activeContainer = null;
            PerimeterStorage.InvalidateCache();
            // The button is only hidden, not destroyed, so the next open reuses the same object.
            if (_buttonObj != null)
                _buttonObj.SetActive(false);
        }

        public static void DestroyAll()
        {
            _activeContainer = null;
            if (_buttonObj != null)
            {
                UnityEngine.Object.Destroy(_buttonObj);
                _buttonObj = null;
            }

            _iconImage = null;
            _tooltip = null;

            // Destroying a sprite does not destroy its texture, so each texture is destroyed
            // separately before its sprite.
            if (_includedSprite != null)
            {
                if (_includedSprite.texture != null)
                    UnityEngine.Object.Destroy(_includedSprite.texture);
                UnityEngine.Object.Destroy(_includedSprite);
                _includedSprite = null;
            }

            if (_excludedSprite != null)
            {
                if (_excludedSprite.texture != null)
                    UnityEngine.Object.Destroy(_excludedSprite.texture);
                UnityEngine.Object.Destroy(_excludedSprite);
                _excludedSprite = null;
            }
        }

        public static void Refresh(InventoryGui gui)
        {
            if (gui == null || gui.m_container == null)
                return;

            // A disabled setting, a missing chest or an unsupported container type hides any
            // existing button rather than destroying it.
            if (!LinkedLightsPlugin.IsEnabled
                || !LinkedLightsPlugin.PullFromChests
                || !LinkedLightsPlugin.ShowChestToggleButtonEntry.Value
                || _activeContainer == null
                || !LinkedLightsPlugin.IsContainerTypeSupported(_activeContainer))
            {
                if (_buttonObj != null)
                    _buttonObj.SetActive(false);
                return;
            }

            EnsureButtonCreated(gui);
            // Creation fails when neither template button is found, and the next Refresh tries
            // again.
            if (_buttonObj == null)
                return;

            _buttonObj.SetActive(true);
            // The icon is redrawn from the stored exclusion state of this particular chest every
            // time it opens.
            UpdateButtonVisuals(LinkedLightsPlugin.IsContainerExcludedByToggle(_activeContainer));
        }

        private static void EnsureButtonCreated(InventoryGui gui)
        {
            if (_buttonObj != null)
                return;

            // Both fields are read by reflection with public and non-public flags, so they are
            // found whatever their visibility.
            FieldInfo takeAllField = typeof(InventoryGui).GetField(
                "m_takeAllButton",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo stackAllField = typeof(InventoryGui).GetField(
                "m_stackAllButton",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            Component takeAll = takeAllField?.GetValue(gui) as Component;
            Component stackAll = stackAllField?.GetValue(gui) as Component;
            // Take-all is the preferred template; stack-all is used only when take-all is missing.
            Component template = takeAll ?? stackAll;
            if (template == null)
                return;

            Transform parent = template.transform.parent != null
                ? template.transform.parent
                : gui.m_container;
            // A button with this name already under the parent is adopted, together with its icon
            // and tooltip, instead of cloning a duplicate.
            Transform existing = parent.Find(ButtonName);
            if (existing != null)
            {
                _buttonObj = existing.gameObject;
                _iconImage = _buttonObj.transform.Find(IconObjectName)?.GetComponent("Image");
                _tooltip = _buttonObj.GetComponent<UITooltip>();
                return;
            }

            _buttonObj = UnityEngine.Object.Instantiate(template.gameObject, parent);
            _buttonObj.name = ButtonName;
            // As the last sibling, the button draws on top of the other buttons in the panel.
            _buttonObj.transform.SetAsLastSibling();

            RectTransform rt = _buttonObj.GetComponent<RectTransform>();
            RectTransform takeAllRt = takeAll != null ? takeAll.GetComponent<RectTransform>() : null;
            RectTransform stackAllRt = stackAll != null ? stackAll.GetComponent<RectTransform>() : null;
            // Picks whichever of the two buttons has the larger anchored x, so the new button sits
            // right of the rightmost one.
            RectTransform siblingRt = takeAllRt;
            if (stackAllRt != null && (siblingRt == null || stackAllRt.anchoredPosition.x > siblingRt.anchoredPosition.x))
                siblingRt = stackAllRt;

            if (rt != null && siblingRt != null)
            {
                rt.anchorMin = siblingRt.anchorMin;
                rt.anchorMax = siblingRt.anchorMax;
                // With a left-middle pivot, anchoredPosition is the button's left edge, which is
                // placed just past the sibling's right edge.
                rt.pivot = new Vector2(0f, 0.5f);
                rt.sizeDelta = new Vector2(36f, 36f);

                // rect.width can still be zero before layout has run, so sizeDelta.x is used
                // whenever the width is 1 or less.
                float siblingWidth = siblingRt.rect.width > 1f ? siblingRt.rect.width : siblingRt.sizeDelta.x;
                // Right edge = x + width * (1 - pivot.x). For example, x 100, width 120 and pivot
                // 0.5 give 160, so the button starts at 168 after the 8-unit gap.
                float siblingRightX = siblingRt.anchoredPosition.x + (siblingWidth * (1f - siblingRt.pivot.x));
                // Shifts from the sibling's pivot to its vertical centre. With pivot.y 0.5 the
                // offset is zero and the centre is anchoredPosition.y.
                float siblingCenterY = siblingRt.anchoredPosition.y + (siblingRt.rect.height * (0.5f - siblingRt.pivot.y));
                rt.anchoredPosition = new Vector2(siblingRightX + 8f, siblingCenterY);
            }
            else if (rt != null)
            {
                // Without a sibling RectTransform, the button is pinned to the parent's top-right
                // corner, 8 units right and 12 units down.
                rt.anchorMin = new Vector2(1f, 1f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(8f, -12f);
                rt.sizeDelta = new Vector2(36f, 36f);
            }

            // Looked up by type name, so when no such component exists the result is null and
            // nothing is removed.
            Component gamePad = _buttonObj.GetComponent("UIGamePad");
            if (gamePad != null)
                UnityEngine.Object.Destroy(gamePad);

            Type imageType = null;
            // Scans children, inactive ones included. The first Image type seen is kept for the
            // icon, child images are hidden while the root image stays as the background, Localize
            // components are destroyed and text objects are hidden.
            foreach (Component candidate in _buttonObj.GetComponentsInChildren<Component>(true))
            {
                if (candidate == null)
                    continue;

                string typeName = candidate.GetType().Name;
                if (typeName == "Image")
                {
                    if (imageType == null)
                        imageType = candidate.GetType();
                    if (candidate.gameObject != _buttonObj)
                        candidate.gameObject.SetActive(false);
                    continue;
                }

                if (typeName == "Localize")
                {
                    UnityEngine.Object.Destroy(candidate);
                    continue;
                }

                if (typeName == "TMP_Text" || typeName == "TextMeshProUGUI" || typeName == "Text")
                {
                    candidate.gameObject.SetActive(false);
                    continue;
                }
            }

            // A fresh event instance replaces onClick, which drops every listener copied from the
            // template, persistent ones included; RemoveAllListeners would leave the persistent
            // ones in place.
            Component buttonComponent = _buttonObj.GetComponent("Button");
            if (buttonComponent != null)
            {
                PropertyInfo onClick = buttonComponent.GetType().GetProperty("onClick");
                Type unityEventType = onClick?.PropertyType;
                if (unityEventType != null)
                {
                    object unityEvent = Activator.CreateInstance(unityEventType);
                    // Looked up by its UnityAction overload. If that overload is absent, the new
                    // event stays empty and the button does nothing.
                    MethodInfo addListener = unityEventType.GetMethod("AddListener", new[] { typeof(UnityAction) });
                    addListener?.Invoke(unityEvent, new object[] { (UnityAction)OnToggleClicked });
                    onClick.SetValue(buttonComponent, unityEvent);
                }
            }

            if (imageType != null)
            {
                // The icon is a child stretched over the button with a 4-unit inset on each side,
                // so a 36x36 button gets a 28x28 icon.
                var iconObj = new GameObject(IconObjectName);
                iconObj.transform.SetParent(_buttonObj.transform, false);
                iconObj.transform.SetAsLastSibling();
                RectTransform iconRt = iconObj.AddComponent<RectTransform>();
                iconRt.anchorMin = Vector2.zero;
                iconRt.anchorMax = Vector2.one;
                iconRt.offsetMin = new Vector2(4f, 4f);
                iconRt.offsetMax = new Vector2(-4f, -4f);
                _iconImage = iconObj.AddComponent(imageType);
                // Turning off raycastTarget lets clicks reach the button's own graphic, and
                // preserveAspect keeps the square sprite from stretching.
                imageType.GetProperty("raycastTarget")?.SetValue(_iconImage, false);
                imageType.GetProperty("preserveAspect")?.SetValue(_iconImage, true);
            }

            _tooltip = _buttonObj.GetComponent<UITooltip>();
            if (_tooltip == null)
                _tooltip = _buttonObj.AddComponent<UITooltip>();

            // A freshly added tooltip has no prefab; borrow one from a tooltip
            // already present in the inventory UI.
            if (_tooltip.m_tooltipPrefab == null)
            {
                // The first tooltip in the inventory UI, inactive ones included, that has a prefab
                // supplies it. If there is none, the tooltip stays without a prefab.
                UITooltip sourceTooltip = gui.GetComponentsInChildren<UITooltip>(true)
                    .FirstOrDefault(t => t != null && t.m_tooltipPrefab != null);
                if (sourceTooltip != null)
                    _tooltip.m_tooltipPrefab = sourceTooltip.m_tooltipPrefab;
            }
        }

        private static void OnToggleClicked()
        {
            if (_activeContainer == null)
                return;

            // The new state is the inverse of the stored one, so two clicks restore the original
            // setting.
            bool exclude = !LinkedLightsPlugin.IsContainerExcludedByToggle(_activeContainer);
            LinkedLightsPlugin.SetContainerExcludedByToggle(_activeContainer, exclude);
            // Exclusion changes which chests are counted, so the cached totals have to be rebuilt.
            PerimeterStorage.InvalidateCache();
            UpdateButtonVisuals(exclude);
        }

        private static void UpdateButtonVisuals(bool excluded)
        {
            if (_buttonObj == null)
                return;

            // Both sprites are created on the first call, even though only one is shown.
            if (_includedSprite == null)
                _includedSprite = CreateVennSprite(false);
            if (_excludedSprite == null)
                _excludedSprite = CreateVennSprite(true);

            if (_iconImage != null)
            {
                Type imageType = _iconImage.GetType();
                imageType.GetProperty("sprite")?.SetValue(_iconImage, excluded ? _excludedSprite : _includedSprite);
                // White shows the sprite's own colours without any tint.
                imageType.GetProperty("color")?.SetValue(_iconImage, Color.white);
            }

            if (_tooltip != null)
            {
                _tooltip.m_topic = excluded ? "Perimeter Pull: OFF" : "Perimeter Pull: ON";
                _tooltip.m_text = TooltipText;
                ValheimAccess.UpdateTooltipTextElements(_tooltip);
            }
        }

        // Two overlapping circles with a tinted lens between them; the
        // excluded variant is muted and crossed by a diagonal slash.
        private static Sprite CreateVennSprite(bool excluded)
        {
            // A 64x64 texture without mipmaps, clamped so that bilinear sampling at the border
            // does not wrap to the opposite side.
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            Color leftEdge = excluded ? new Color(0.68f, 0.36f, 0.36f, 0.9f) : new Color(0.45f, 0.9f, 0.5f, 1f);
            Color rightEdge = excluded ? new Color(0.58f, 0.34f, 0.34f, 0.9f) : new Color(0.96f, 0.78f, 0.33f, 1f);
            Color leftFill = excluded ? new Color(0.68f, 0.36f, 0.36f, 0.14f) : new Color(0.45f, 0.9f, 0.5f, 0.22f);
            Color rightFill = excluded ? new Color(0.58f, 0.34f, 0.34f, 0.14f) : new Color(0.96f, 0.78f, 0.33f, 0.22f);
            Color overlap = excluded ? new Color(0.75f, 0.42f, 0.4f, 0.24f) : new Color(1f, 0.94f, 0.68f, 0.55f);
            Color exStroke = new Color(0.95f, 0.42f, 0.38f, 0.95f);

            // Filled row by row at index y*64+x, which matches the SetPixels layout with y counted
            // from the bottom.
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Circle centres are (23,32) and (41,32) with radius 17.5, so on the centre
                    // row they overlap from x 23.5 to 40.5. For example, pixel (32,32) is 9 from
                    // both centres and gets the overlap colour.
                    float distLeft = Mathf.Sqrt(((x - 23f) * (x - 23f)) + ((y - 32f) * (y - 32f)));
                    float distRight = Mathf.Sqrt(((x - 41f) * (x - 41f)) + ((y - 32f) * (y - 32f)));
                    bool inLeft = distLeft <= 17.5f;
                    bool inRight = distRight <= 17.5f;
                    // Each ring is the outer 3 units of its circle. For example, (8,32) lies 15
                    // from the left centre and is drawn in the left edge colour.
                    bool edgeLeft = distLeft >= 14.5f && distLeft <= 17.5f;
                    bool edgeRight = distRight >= 14.5f && distRight <= 17.5f;

                    Color c = Color.clear;
                    if (inLeft && inRight)
                        c = overlap;
                    else if (inLeft)
                        c = leftFill;
                    else if (inRight)
                        c = rightFill;

                    // Edges are applied after fills so the rings draw over the lens, and where
                    // both rings cross their colours are blended halfway.
                    if (edgeLeft && edgeRight)
                        c = Color.Lerp(leftEdge, rightEdge, 0.5f);
                    else if (edgeLeft)
                        c = leftEdge;
                    else if (edgeRight)
                        c = rightEdge;

                    // The slash follows x = 63 - y inside the 10..53 box, running from
                    // bottom-right to top-left. |x-(63-y)|*0.7071 is the distance to that line, so
                    // five pixels per row, dx from -2 to 2, are painted.
                    if (excluded && x >= 10 && x <= 53 && y >= 10 && y <= 53)
                    {
                        float stroke = Mathf.Abs(x - (63 - y)) * 0.7071f;
                        if (stroke <= 2.1f)
                            c = exStroke;
                    }

                    pixels[(y * 64) + x] = c;
                }
            }

            texture.SetPixels(pixels);
            // Apply uploads the pixel array. At 100 pixels per unit, the sprite is 0.64 units
            // wide.
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
