using System.Collections.Generic;
using UnityEngine;

namespace LinkedLightsCraft
{
    /// <summary>
    /// Flat rings of the light radius around the valid lights near the player while the Hammer is
    /// out: green-gold when the light is linked to a station, dim red-gray when it is not.
    /// </summary>
    internal static class LightRingVisual
    {
        private const string RingObjectName = "LinkedLights_LightRing";
        private const int RingSegments = 48;
        private const float RingWidth = 0.12f;
        // Lights farther than this from the player get no ring.
        private const float ShowDistance = 60f;

        private static readonly Color LinkedColor = new Color(0.85f, 0.9f, 0.3f, 0.9f);
        private static readonly Color UnlinkedColor = new Color(0.55f, 0.4f, 0.4f, 0.45f);

        private static readonly Dictionary<Fireplace, LineRenderer> _rings = new Dictionary<Fireplace, LineRenderer>();
        private static Material _sharedMaterial;
        private static bool _dirty;

        // The next Update rebuilds every ring, so a changed radius or light set shows.
        public static void MarkDirty()
        {
            _dirty = true;
        }

        public static void Update(bool show, Vector3 playerPosition)
        {
            if (!show)
            {
                foreach (LineRenderer ring in _rings.Values)
                {
                    if (ring != null)
                        ring.gameObject.SetActive(false);
                }
                return;
            }

            // Read first: rebuilding the graph prunes destroyed lights and may mark the rings dirty.
            HashSet<Fireplace> linked = PerimeterGraphCache.GetStationConnectedLights();
            if (_dirty)
            {
                Clear();
                _dirty = false;
            }

            float radius = LinkedLightsPlugin.LightRadius;
            float maxSqr = ShowDistance * ShowDistance;
            foreach (Fireplace light in LinkedLightsPlugin.ActiveLights)
            {
                bool wanted = LinkedLightsPlugin.IsValidLightRelay(light)
                    && (light.transform.position - playerPosition).sqrMagnitude <= maxSqr;
                _rings.TryGetValue(light, out LineRenderer ring);
                if (!wanted)
                {
                    if (ring != null)
                        ring.gameObject.SetActive(false);
                    continue;
                }

                if (ring == null)
                {
                    ring = CreateRing(light, radius);
                    _rings[light] = ring;
                }

                Color color = linked.Contains(light) ? LinkedColor : UnlinkedColor;
                ring.startColor = color;
                ring.endColor = color;
                ring.gameObject.SetActive(true);
            }
        }

        // The ring hangs under its light, so it goes when the light is destroyed.
        private static LineRenderer CreateRing(Fireplace light, float radius)
        {
            if (_sharedMaterial == null)
                _sharedMaterial = new Material(Shader.Find("Sprites/Default"));

            Vector3 center = light.transform.position;
            var go = new GameObject(RingObjectName);
            go.transform.SetParent(light.transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = _sharedMaterial;
            line.useWorldSpace = true;
            line.loop = true;
            line.widthMultiplier = RingWidth;
            line.positionCount = RingSegments;
            for (int i = 0; i < RingSegments; i++)
            {
                float angle = i * 2f * Mathf.PI / RingSegments;
                line.SetPosition(i, center + new Vector3(Mathf.Cos(angle) * radius, 0.1f, Mathf.Sin(angle) * radius));
            }
            return line;
        }

        public static void Clear()
        {
            foreach (LineRenderer ring in _rings.Values)
            {
                if (ring != null)
                    Object.Destroy(ring.gameObject);
            }
            _rings.Clear();
        }

        public static void DestroyAll()
        {
            Clear();
            if (_sharedMaterial != null)
            {
                Object.Destroy(_sharedMaterial);
                _sharedMaterial = null;
            }
        }
    }
}
