// Stand-in for the MyLittleUI mod: its postfix on the player's load, which lists the items that the
// player's recipes need.
using System.Collections.Generic;

namespace MyLittleUI.Crafting
{
    public static class CraftNew
    {
        public static readonly List<string> RequiredItems = new List<string>();

        public static class Player_Load_FillRequiredItems
        {
            public static void Postfix(Player __instance)
            {
                foreach (ItemDrop.ItemData item in __instance.GetInventory().GetAllItems())
                {
                    RequiredItems.Add(item.m_shared.m_name);
                }
            }
        }
    }
}
