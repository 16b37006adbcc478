/*
 * Draws a circle for each station-holding perimeter node into one square texture and shows it over
 * both the minimap and the large map while the player is in place mode. Two RawImage children
 * carry the texture, one per map image. Update decides visibility and rebuilds the texture and
 * overlays when the map's texture size changes. It repaints only when the hash of the circles
 * changes, and it copies each map image's uvRect so the overlay pans and zooms with it. Clear
 * tears all of this down and resets the hash, so the next shown Update starts from nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LinkedLightsCraft
{
    /// <summary>
    /// A see-through light-green overlay of the linked buildable zone on the minimap and the
    /// large map, shown while the Hammer is out.
    /// </summary>
    internal static class MinimapZoneOverlay
    {
        private const string OverlayObjectName = "LinkedLights_ZoneOverlay";
        /// <summary>
        /// An alpha of 0.35 leaves the map readable under the zone.
        /// </summary>
        private static readonly Color ZoneColor = new Color(0.55f, 1f, 0.55f, 0.35f);

        private static Texture2D _texture;
        private static RawImage _smallOverlay;
        private static RawImage _largeOverlay;
        // Hash of the drawn circles; the texture is repainted only when it changes.
        private static int _drawnHash;

        public static void Update(Minimap map)
        {
            bool show = map != null
                && map.m_mapImageSmall != null
                && map.m_mapImageLarge != null
                && LinkedLightsPlugin.IsEnabled
                && LinkedLightsPlugin.ShowMinimapZoneOverlayEntry.Value
                && Player.m_localPlayer != null
                && Player.m_localPlayer.InPlaceMode();
            if (!show)
            {
                SetVisible(false);
                return;
            }

            if (_texture == null || _texture.width != map.m_textureSize)
            {
                // Clear also zeroes _drawnHash, so Paint repaints the new blank texture even when
                // the nodes are unchanged.
                Clear();
                _texture = new Texture2D(map.m_textureSize, map.m_textureSize, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                _smallOverlay = CreateOverlay(map.m_mapImageSmall);
                _largeOverlay = CreateOverlay(map.m_mapImageLarge);
            }

            Paint(map);
            // The overlay shows the same part of the map as the image under it.
            _smallOverlay.uvRect = map.m_mapImageSmall.uvRect;
            _largeOverlay.uvRect = map.m_mapImageLarge.uvRect;
            SetVisible(true);
        }

        /// <summary>
        /// Full-stretch anchors with zero offsets make the overlay cover its map image exactly.
        /// With raycastTarget off, clicks and drags still reach the map.
        /// </summary>
        private static RawImage CreateOverlay(RawImage mapImage)
        {
            var go = new GameObject(OverlayObjectName);
            go.transform.SetParent(mapImage.transform, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            RawImage image = go.AddComponent<RawImage>();
            image.texture = _texture;
            image.raycastTarget = false;
            return image;
        }

        // Fills the circles of every node whose component holds a station, placed by the map's
        // own world-to-map mapping.
        private static void Paint(Minimap map)
        {
            List<PerimeterNode> nodes = PerimeterGraphCache.GetNodes();
            // The hash is order-sensitive, so the same circles in another order also cause a
            // repaint. Nodes without a station never change it.
            int hash = 17;
            foreach (PerimeterNode node in nodes)
            {
                if (node.HasStation)
                    hash = (hash * 31 + node.Position.GetHashCode()) * 31 + node.Radius.GetHashCode();
            }
            if (hash == _drawnHash)
                return;
            _drawnHash = hash;

            int size = _texture.width;
            // A new array is all transparent black, so circles that have gone since the last paint
            // are erased.
            var pixels = new Color[size * size];
            foreach (PerimeterNode node in nodes)
            {
                if (!node.HasStation)
                    continue;
                map.WorldToMapPoint(node.Position, out float mx, out float my);
                float cx = mx * size;
                float cy = my * size;
                // The map point is a 0..1 fraction, scaled here to pixels. The radius is divided
                // by m_pixelSize taken as world units per pixel: a 40 m radius with m_pixelSize 8
                // spans 5 pixels.
                float r = node.Radius / map.m_pixelSize;
                // Clamping the bounding box clips circles at the texture edge. A circle wholly off
                // the texture gives an empty loop.
                int minY = Mathf.Max(0, Mathf.FloorToInt(cy - r));
                int maxY = Mathf.Min(size - 1, Mathf.CeilToInt(cy + r));
                int minX = Mathf.Max(0, Mathf.FloorToInt(cx - r));
                int maxX = Mathf.Min(size - 1, Mathf.CeilToInt(cx + r));
                for (int y = minY; y <= maxY; y++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        // Distances are measured from pixel centres, so a pixel is filled only
                        // when its middle lies inside the circle.
                        float dx = x + 0.5f - cx;
                        float dy = y + 0.5f - cy;
                        if (dx * dx + dy * dy <= r * r)
                            pixels[(y * size) + x] = ZoneColor;
                    }
                }
            }
            _texture.SetPixels(pixels);
            // Apply uploads the pixels; without it the overlays would keep showing the old image.
            _texture.Apply();
        }

        private static void SetVisible(bool visible)
        {
            if (_smallOverlay != null)
                _smallOverlay.gameObject.SetActive(visible);
            if (_largeOverlay != null)
                _largeOverlay.gameObject.SetActive(visible);
        }

        public static void Clear()
        {
            if (_smallOverlay != null)
                Object.Destroy(_smallOverlay.gameObject);
            if (_largeOverlay != null)
                Object.Destroy(_largeOverlay.gameObject);
            if (_texture != null)
                Object.Destroy(_texture);
            _smallOverlay = null;
            _largeOverlay = null;
            _texture = null;
            _drawnHash = 0;
        }
    }
}
