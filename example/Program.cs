// The start: does the mod loader's part (the other mods, then the plugin, each added to a
// GameObject) and the game's part (a world, the main menu, the console, a local player), then runs
// each line of standard input as a command typed into the game's console.
using System;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        public static void Start()
        {
            Load<PieceManager.PieceManagerLoader>();
            Load<FishTrap.FishTrapLoader>();
            Load<ChebsNecromancy.ChebsNecromancyLoader>();
            Load<TombstoneFix.Plugin>();

            new ZNet();
            new ZDOMan(1L);
            new ZNetScene();
            new ZoneSystem();
            new Game();
            new InventoryGui();
            new GameObject("FejdStartup").AddComponent<FejdStartup>();
            Terminal.InitTerminal();
            SpawnLocalPlayer("Viking", 1001L);
        }

        public static Player SpawnLocalPlayer(string name, long playerID)
        {
            GameObject go = new GameObject("Player");
            go.AddComponent<ZNetView>();
            Player player = go.AddComponent<Player>();
            player.m_playerName = name;
            player.m_playerID = playerID;
            Player.m_localPlayer = player;
            return player;
        }

        private static void Load<T>() where T : BaseUnityPlugin, new()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(typeof(T), typeof(BepInPlugin));
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo();
            new GameObject(metadata.Name).AddComponent<T>();
        }

        public static void Main()
        {
            Start();
            Terminal console = new Terminal();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                console.TryRunCommand(line);
            }
        }
    }
}
