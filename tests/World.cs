/*
 * Holds the shared setup that every test class relies on: the plugin is started once through
 * Host.Start while Console output is captured into LoadLog. It also provides helpers to spawn
 * local players with unique ids, build item data and fill inventory rows. Tests read LoadLog,
 * directly or through NewLocalPlayer, before touching game statics, so the load has happened and
 * its log is available.
 */
using System;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

// Harmony patches and the game's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The plugin loaded once, as the example loads it, with what it logged while loading.
    internal static class World
    {
        /// <summary>
        /// Host.Start runs inside Capture, so anything written to the console during the load
        /// becomes this string.
        /// </summary>
        public static readonly string LoadLog = Capture(Host.Start);
        /// <summary>
        /// Incremented before use, so the first player gets 2001 and no two players in a run share
        /// an id.
        /// </summary>
        private static long s_nextPlayerID = 2000L;

        public static string Capture(Action action)
        {
            // The previous writer is restored in the finally block. If the action throws, output
            // goes back to the console, and the exception propagates without returning the log.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        public static Player NewLocalPlayer(string name = "Tester")
        {
            _ = LoadLog;
            // Reading LoadLog first guarantees the plugin is loaded before the player is spawned.
            return Host.SpawnLocalPlayer(name, ++s_nextPlayerID);
        }

        /// <summary>
        /// Builds loose item data that is placed nowhere. Without arguments it is a single Material
        /// item with a max stack of 1, so it never merges with another.
        /// </summary>
        public static ItemDrop.ItemData Item(string name, int x, int y, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, int stack = 1, int maxStack = 1)
        {
            return new ItemDrop.ItemData
            {
                m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_maxStackSize = maxStack },
                m_stack = stack,
                m_gridPos = new Vector2i(x, y)
            };
        }

        public static void Fill(Inventory inventory, int rows)
        {
            // Fills every cell of rows 0 to rows - 1 with single stones. Each one takes its own
            // slot, since a stone stacks to only 1.
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < inventory.GetWidth(); x++)
                    inventory.AddItem(Item("stone", x, y), new Vector2i(x, y));
        }
    }
}
