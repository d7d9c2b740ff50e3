/*
 * Tests how a tombstone's take-all acts for its owner and for anyone else. For the owner, the RPC
 * or the button sends items back to their saved slots, tops up stacks, re-equips gear, applies
 * CorpseRun and removes the tombstone. For a friend it only moves items into free space. Tombstone
 * builds a container whose items are added straight to its list with their saved grid positions.
 * Owner 99 stands for any player who is not the local one, since World hands out ids from 2001
 * upward.
 */
using UnityEngine;
using Xunit;
using static Tests.World;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests
{
    public class TombstoneTests
    {
        private static Container Tombstone(long owner, params ItemDrop.ItemData[] items)
        {
            GameObject go = new GameObject("Player_tombstone");
            go.AddComponent<ZNetView>();
            Container container = go.AddComponent<Container>();
            // The items go into the list directly rather than through AddItem, so their grid
            // positions are the saved slots that the take-all should restore.
            go.AddComponent<TombStone>().Setup(owner);
            container.GetInventory().GetAllItems().AddRange(items);
            return container;
        }

        private static ItemDrop.ItemData Worn(ItemDrop.ItemData item)
        {
            // Marks the item as worn, the state a dead player's gear carries into the tombstone.
            item.m_equipped = true;
            return item;
        }

        [Fact]
        public void OwnTakeAll_RestoresSlotsStacksAndGear()
        {
            Player player = NewLocalPlayer();
            Inventory inventory = player.GetInventory();
            inventory.AddItem(Item("wood", 0, 0, stack: 40, maxStack: 50), new Vector2i(0, 0));
            ItemDrop.ItemData sword = Worn(Item("sword", 2, 0, ItemType.OneHandedWeapon));
            ItemDrop.ItemData helmet = Worn(Item("helmet", 5, 1, ItemType.Helmet));
            ItemDrop.ItemData belt = Worn(Item("belt", 3, 4, ItemType.Utility));
            ItemDrop.ItemData wood = Item("wood", 0, 0, stack: 30, maxStack: 50);
            ItemDrop.ItemData chest = Item("chest", -1, -1, ItemType.Chest);
            Container tomb = Tombstone(player.GetPlayerID(), sword, helmet, belt, wood, chest);

            // A response of false moves nothing: five items stay in the tomb and the player keeps
            // only the wood.
            tomb.RPC_TakeAllResponse(player.GetPlayerID(), false);
            Assert.Equal(5, tomb.GetInventory().NrOfItems());
            Assert.Equal(1, inventory.NrOfItems());

            // The view is fetched before the take-all, because the tombstone is removed by it and
            // the view is then checked for validity.
            ZNetView view = tomb.GetComponent<ZNetView>();
            tomb.RPC_TakeAllResponse(player.GetPlayerID(), true);

            Assert.Same(sword, inventory.GetItemAt(2, 0));
            Assert.Same(helmet, inventory.GetItemAt(5, 1));
            Assert.Same(belt, inventory.GetItemAt(3, 4));
            // The 30 wood first fills the existing stack from 40 to 50, and the other 20 go to a
            // free slot. Both that stack and the chest, whose saved slot is (-1, -1), land above
            // row 4.
            Assert.Equal(50, inventory.GetItemAt(0, 0).m_stack);
            Assert.Equal(20, wood.m_stack);
            Assert.True(wood.m_gridPos.y < 4 && chest.m_gridPos.y < 4);
            // Helmet, belt and chest end up equipped. The sword returns to (2, 0) but is left
            // unequipped.
            Assert.Same(helmet, player.m_helmetItem);
            Assert.Same(belt, player.m_utilityItem);
            Assert.Same(chest, player.m_chestItem);
            Assert.False(sword.m_equipped);
            Assert.Contains("CorpseRun", player.m_statusEffects);
            Assert.False(view.IsValid());
        }

        [Fact]
        public void OwnTakeAll_ShowsTheTombstoneAgainWhenItemsAreLeft()
        {
            Player player = NewLocalPlayer();
            // With five full rows the sword cannot be placed. The tombstone stays, and its
            // container is opened again so the player sees what is left.
            Fill(player.GetInventory(), 5);
            Container tomb = Tombstone(player.GetPlayerID(), Item("sword", 0, 0));
            InventoryGui.instance.Hide();

            tomb.RPC_TakeAllResponse(player.GetPlayerID(), true);

            Assert.Equal(1, tomb.GetInventory().NrOfItems());
            Assert.True(tomb.GetComponent<ZNetView>().IsValid());
            Assert.True(InventoryGui.instance.IsContainerOpen());
            InventoryGui.instance.Hide();
        }

        [Fact]
        public void FriendsTakeAllByRpc_IgnoresSavedSlotsAndEquipsNothing()
        {
            Player player = NewLocalPlayer();
            Inventory inventory = player.GetInventory();
            inventory.AddItem(Item("wood", 4, 0, stack: 40, maxStack: 50), new Vector2i(4, 0));
            ItemDrop.ItemData helmet = Worn(Item("helmet", 5, 1, ItemType.Helmet));
            ItemDrop.ItemData wood = Item("wood", 6, 4, stack: 30, maxStack: 50);
            Container tomb = Tombstone(99L, helmet, wood);

            // For a friend the saved slots and worn flags are ignored. The helmet lands unequipped
            // in row 0, the wood tops the stack at (4, 0) up to 50, and the remaining 20 go in row
            // 0.
            tomb.RPC_TakeAllResponse(player.GetPlayerID(), true);

            Assert.Equal(0, tomb.GetInventory().NrOfItems());
            Assert.False(helmet.m_equipped);
            Assert.Equal(0, helmet.m_gridPos.y);
            Assert.Null(player.m_helmetItem);
            Assert.Equal(50, inventory.GetItemAt(4, 0).m_stack);
            Assert.Equal(20, wood.m_stack);
            Assert.Equal(0, wood.m_gridPos.y);
            // A friend gets no CorpseRun.
            Assert.Empty(player.m_statusEffects);
        }

        [Fact]
        public void FriendsTakeAllButton_MovesItemsLocallyAndClosesWhenEmpty()
        {
            Player player = NewLocalPlayer();
            Inventory inventory = player.GetInventory();
            inventory.AddItem(Item("wood", 0, 0, stack: 40, maxStack: 50), new Vector2i(0, 0));
            ItemDrop.ItemData helmet = Worn(Item("helmet", 5, 4, ItemType.Helmet));
            ItemDrop.ItemData wood = Item("wood", 6, 3, stack: 30, maxStack: 50);
            Container tomb = Tombstone(99L, wood, helmet);
            InventoryGui gui = InventoryGui.instance;
            gui.Show(tomb, 1);
            // The helmet is being dragged when take-all runs. The drag is expected to end, as the
            // helmet moves too.
            gui.SetupDragItem(helmet, tomb.GetInventory(), 1);

            gui.OnTakeAll();

            // Items move in list order: the wood fills (0, 0) to 50 and leaves 20 at (1, 0), then
            // the helmet goes to (2, 0). The empty container closes, but the tombstone itself is
            // kept.
            Assert.Equal(0, tomb.GetInventory().NrOfItems());
            Assert.Equal(50, inventory.GetItemAt(0, 0).m_stack);
            Assert.Same(wood, inventory.GetItemAt(1, 0));
            Assert.Same(helmet, inventory.GetItemAt(2, 0));
            Assert.False(helmet.m_equipped);
            Assert.Null(gui.m_dragItem);
            Assert.False(gui.IsContainerOpen());
            Assert.True(tomb.GetComponent<ZNetView>().IsValid());
            gui.Hide();
        }

        [Fact]
        public void FriendsTakeAllButton_LeavesWhatDoesNotFit()
        {
            Player player = NewLocalPlayer();
            Fill(player.GetInventory(), 4);
            Container tomb = Tombstone(99L, Item("sword", 0, 0), Item("axe", 1, 0));
            InventoryGui.instance.Show(tomb, 1);

            InventoryGui.instance.OnTakeAll();

            // With four rows full, neither tool is taken. Both stay and the container stays open.
            Assert.Equal(2, tomb.GetInventory().NrOfItems());
            Assert.True(InventoryGui.instance.IsContainerOpen());
            InventoryGui.instance.Hide();
        }

        [Fact]
        public void OwnTakeAllButton_RunsTheGamesTakeAll()
        {
            Player player = NewLocalPlayer();
            ItemDrop.ItemData helmet = Worn(Item("helmet", 5, 1, ItemType.Helmet));
            Container tomb = Tombstone(player.GetPlayerID(), helmet);
            InventoryGui.instance.Show(tomb, 1);

            InventoryGui.instance.OnTakeAll();

            // On the owner's own tombstone the button runs the game's take-all, so the helmet
            // returns to its saved slot and is equipped.
            Assert.Same(helmet, player.GetInventory().GetItemAt(5, 1));
            Assert.Same(helmet, player.m_helmetItem);
            InventoryGui.instance.Hide();
        }

        [Fact]
        public void TombstoneGuards_HoldForFriendsOnly()
        {
            Player player = NewLocalPlayer();
            Container friends = Tombstone(99L, Item("sword", 0, 0));
            Container own = Tombstone(player.GetPlayerID(), Item("sword", 0, 0));

            // Easy-fit reports false on a friend's tombstone and true on the player's own. Only
            // the player's own tombstone is removed by a successful take-all.
            Assert.False(friends.GetComponent<TombStone>().EasyFitInInventory(player));
            Assert.True(own.GetComponent<TombStone>().EasyFitInInventory(player));

            ZNetView ownView = own.GetComponent<ZNetView>();
            friends.GetComponent<TombStone>().OnTakeAllSuccess();
            own.GetComponent<TombStone>().OnTakeAllSuccess();
            Assert.True(friends.GetComponent<ZNetView>().IsValid());
            Assert.False(ownView.IsValid());
        }
    }
}
