// Stand-in for the AzuEPI mod (extended player inventory): its equipment slots, its tombstone
// auto-equip postfix, its favouriting switch and its stats panel, found by the plugin by name.
using System.Collections.Generic;

namespace AzuEPI
{
    public static class API
    {
        // The row past the four backpack rows holds the equipment slots.
        public static List<EquipmentSlotSnapshot> GetEquipmentSlotSnapshots(Inventory inventory)
        {
            List<EquipmentSlotSnapshot> slots = new List<EquipmentSlotSnapshot>();
            for (int x = 0; inventory.GetHeight() > 4 && x < inventory.GetWidth(); x++)
            {
                slots.Add(new EquipmentSlotSnapshot(new Vector2i(x, 4)));
            }
            return slots;
        }
    }

    public class EquipmentSlotSnapshot
    {
        public Vector2i GridPos { get; }

        public EquipmentSlotSnapshot(Vector2i gridPos)
        {
            GridPos = gridPos;
        }
    }
}

namespace AzuEPI.Game.Patches
{
    public static class TombstonePatches
    {
        public static class AutoEquipAfterTombstoneGrab
        {
            // Equips every unequipped item of the local player's inventory after a tombstone grab.
            public static void Postfix(Container __instance)
            {
                Player player = Player.m_localPlayer;
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    if (!item.m_equipped) player.EquipItem(item, true);
                }
            }
        }
    }
}

namespace AzuEPI.Game.Favoriting
{
    public static class FavoritingMode
    {
        // AzuEPI's own setting: leave favouriting to another mod.
        public static bool UseExternalFavoriting;

        public static bool IsExternalFavoritingModLoaded() => UseExternalFavoriting;
    }
}

namespace AzuEPI.Game.Panels.Stats
{
    public class StatsPanelController
    {
        public int m_rebuilds;

        // Rebuilds the panel's rows for the players now online.
        public void OnPlayerListChanged() => m_rebuilds++;
    }
}
