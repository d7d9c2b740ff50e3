/*
 * Harmony patches that make a tombstone's Take All act differently when the local player is not
 * its owner. Ownership comes from the tombstone's IsOwner method, read by reflection. For a
 * non-owner, the easy-fit check is forced to false and OnTakeAllSuccess is skipped. The take-all
 * response clears equipped flags and resets grid positions in rows 4 and up, and the Take All
 * button runs a custom transfer into rows 0 to 3. Owners, and containers with no tombstone parent,
 * go through the game's own code unchanged.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TombstoneFix
{
    public partial class Plugin
    {
        // Helper method to check if the current local player is the owner
        private static bool CheckIsOwner(TombStone ts)
        {
            if (ts == null) return false;
            // IsOwner is invoked by reflection, and any exception it throws is swallowed, so a
            // failed call counts as not owner.
            try { return Traverse.Create(ts).Method("IsOwner").GetValue<bool>(); } catch { }
            return false;
        }

        // Override EasyFitInInventory so friends are always treated as not easy-fit
        [HarmonyPatch(typeof(TombStone), "EasyFitInInventory")]
        [HarmonyPrefix]
        public static bool TombStone_EasyFitInInventory_Prefix(TombStone __instance, ref bool __result)
        {
            if (__instance != null)
            {
                // For a non-owner, __result is set to false and the original method is skipped;
                // owners and a null instance reach the original.
                if (!CheckIsOwner(__instance))
                {
                    __result = false;
                    return false;
                }
            }
            return true;
        }

        // Block TombStone.OnTakeAllSuccess for non-owners (prevent immediate destruction)
        [HarmonyPatch(typeof(TombStone), "OnTakeAllSuccess")]
        [HarmonyPrefix]
        public static bool TombStone_OnTakeAllSuccess_Prefix(TombStone __instance)
        {
            if (__instance != null)
            {
                if (!CheckIsOwner(__instance))
                {
                    // Returning false from a prefix stops the original from running, so for
                    // non-owners OnTakeAllSuccess never runs.
                    return false;
                }
            }
            return true;
        }

        // Patch Container.RPC_TakeAllResponse to clear AzuEPI's auto-equip flags!
        [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
        [HarmonyPrefix]
        public static void Container_RPC_TakeAllResponse_ForeignFlags_Prefix(Container __instance, bool granted)
        {
            // This prefix returns void, so the original response handler always runs afterward;
            // this only changes the items before it does.
            if (granted && __instance != null)
            {
                try
                {
                    TombStone ts = __instance.GetComponentInParent<TombStone>();
                    if (ts != null && !CheckIsOwner(ts))
                    {
                        // Foreign tombstone: force-clear equipped flags and reset grid positions outside the backpack rows
                        Inventory inv = __instance.GetInventory();
                        if (inv != null)
                        {
                            var items = inv.GetAllItems();
                            for (int i = 0; i < items.Count; i++)
                            {
                                if (items[i] != null)
                                {
                                    items[i].m_equipped = false;
                                    // Only items at y of 4 or more are moved to (-1, -1); items in
                                    // rows 0 to 3 keep their positions, and every item is
                                    // unequipped.
                                    if (items[i].m_gridPos.y >= 4)
                                    {
                                        items[i].m_gridPos = new Vector2i(-1, -1);
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }

        // =================== CLIENT-SIDE TAKE ALL ===================

        // Replacing vanilla TakeAll for foreign tombstones by moving items directly into the backpack rows
        [HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
        [HarmonyPrefix]
        public static bool InventoryGui_OnTakeAll_Prefix(InventoryGui __instance)
        {
            if (__instance == null) return true;
            // m_currentContainer is private, so it is read by reflection; a missing container, a
            // container with no tombstone parent, or an owner falls through to the original
            // OnTakeAll.
            Container currentContainer = Traverse.Create(__instance).Field("m_currentContainer").GetValue<Container>();
            if (currentContainer == null) return true;
            
            TombStone ts = currentContainer.GetComponentInParent<TombStone>();
            if (ts == null) return true;

            if (CheckIsOwner(ts))
            {
                return true; // vanilla TakeAll works perfectly for owners!
            }

            TakeAllFromForeignTombstone(__instance, currentContainer);
            return false; // skip vanilla OnTakeAll for non-owners!
        }

        private static void TakeAllFromForeignTombstone(InventoryGui gui, Container container)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || player.IsTeleporting()) return;

                Inventory backpack = player.GetInventory();
                Inventory sourceInv = container.GetInventory();
                if (backpack == null || sourceInv == null) return;

                // Release any currently held drag item
                Traverse.Create(gui).Method("SetupDragItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) }, new object[] { null, null, 1 }).GetValue();

                // The items are copied into a new list because RemoveItem changes the container's
                // inventory while this loop walks it.
                var sourceItems = new List<ItemDrop.ItemData>(sourceInv.GetAllItems());
                if (sourceItems.Count == 0)
                {
                    // If the container is already empty, the panel is closed and nothing else is
                    // done.
                    Traverse.Create(gui).Method("CloseContainer").GetValue();
                    return;
                }

                // Row limit shared by the stacking pass and the free-slot search, so no item lands
                // at y of 4 or more.
                int maxRows = 4; // Vanilla Valheim backpack row count
                int width = backpack.GetWidth();

                for (int i = 0; i < sourceItems.Count; i++)
                {
                    var item = sourceItems[i];
                    if (item == null) continue;

                    item.m_equipped = false; // Force item to be unequipped

                    // 1. Stack directly onto matching items in the backpack grid first
                    if (item.m_shared != null && item.m_shared.m_maxStackSize > 1)
                    {
                        var invItems = backpack.GetAllItems();
                        for (int j = 0; j < invItems.Count; j++)
                        {
                            var invItem = invItems[j];
                            if (invItem != null && invItem.m_gridPos.y < maxRows)
                            {
                                // A backpack stack matches only when name, quality and variant are
                                // all equal. Example: max stack 50, backpack stack 30, incoming 45
                                // gives canFit 20. After the move the backpack holds 50 and 25
                                // remain, which go to the next match.
                                if (invItem.m_shared.m_name == item.m_shared.m_name &&
                                    invItem.m_quality == item.m_quality &&
                                    invItem.m_variant == item.m_variant)
                                {
                                    int canFit = invItem.m_shared.m_maxStackSize - invItem.m_stack;
                                    if (canFit > 0)
                                    {
                                        int moveAmt = Math.Min(canFit, item.m_stack);
                                        invItem.m_stack += moveAmt;
                                        item.m_stack -= moveAmt;
                                        if (item.m_stack <= 0)
                                        {
                                            sourceInv.RemoveItem(item);
                                            // The item is removed from the container only once it
                                            // is fully merged; a partly merged item stays there
                                            // with its smaller stack.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Items that were fully merged are skipped here, so they are not placed a
                    // second time.
                    if (item.m_stack <= 0) continue;

                    // 2. Find first free slot in backpack (y < 4)
                    Vector2i freePos = FindFirstFreeBackpackSlot(backpack, width, maxRows);
                    // A negative x means no free slot. The loop then stops, and the remaining
                    // items stay in the container.
                    if (freePos.x >= 0)
                    {
                        // If AddItem fails, the item stays in the container and the loop goes on
                        // to the next one.
                        if (backpack.AddItem(item, freePos))
                        {
                            sourceInv.RemoveItem(item);
                        }
                    }
                    else
                    {
                        break; // Backpack slots are completely full!
                    }
                }

                // If container grid is empty, close the inventory GUI
                if (sourceInv.NrOfItems() == 0)
                {
                    // The container closes only when every item has left it; after a partial
                    // transfer it stays open.
                    Traverse.Create(gui).Method("CloseContainer").GetValue();
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the transfer and is logged. Items already moved stay in the
                // backpack.
                ZLog.LogError("TombstoneTakeAllFix: Error in TakeAllFromForeignTombstone: " + ex);
            }
        }
    }
}
