using UnityEngine;

namespace LinkedLightsCraft
{
    /// <summary>
    /// One circle of the perimeter graph: a crafting station's build range or a light's radius.
    /// A struct, so PerimeterGraphCache writes a changed copy back into its list.
    /// </summary>
    internal struct PerimeterNode
    {
        public Vector3 Position;
        public float Radius;
        public string StationName;
        public CraftingStation Station;
        public Fireplace Light;
        /// <summary>Index of the component's root node; equal for every connected node.</summary>
        public int ComponentId;
        /// <summary>True when the node's component holds a crafting station.</summary>
        public bool HasStation;
    }
}
