/*
 * Plain state holders for staged operations: StagedFeedContext ties a player to a source chest or
 * drop and a staged item, and StagedSingleIngredientContext tracks one ingredient by shared name.
 */
using UnityEngine;

namespace LinkedLightsCraft
{
    internal sealed class StagedFeedContext
    {
        public Player Player;
        public Container SourceContainer;
        public ItemDrop SourceDrop;
        public ItemDrop.ItemData StagedItem;
        public Vector3 Origin;
        public int InitialPlayerCount;
        public int StagedCount;
        public int RemainingExtraSlots;
    }

    internal sealed class StagedSingleIngredientContext
    {
        public Player Player;
        public string SharedName;
        public int InitialPlayerCount;
        public int StagedCount;
        public Vector3 Origin;
    }
}
