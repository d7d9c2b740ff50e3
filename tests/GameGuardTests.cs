/*
 * Checks the plugin's guards on game code: send queues, favourite-piece button refreshes, removal
 * of null build pieces, failures in player spawn and load, and the key handling that frees a
 * player attached to a bed. Tests that only need the plugin loaded read LoadLog. The others spawn
 * a local player through World. Key presses are simulated by adding to Input.keysDown, which is
 * always cleared in a finally block so later tests start with no keys held.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Tests.World;

namespace Tests
{
    public class GameGuardTests
    {
        [Fact]
        public void SendQueue_ReportsSmallQueuesAsEmpty()
        {
            _ = LoadLog;
            // A 1000-byte package is reported as an empty queue, while a 300000-byte one is
            // reported at full size, so small backlogs read as zero.
            ZSteamSocket small = new ZSteamSocket();
            small.Send(new ZPackage(new byte[1000]));
            ZSteamSocket large = new ZSteamSocket();
            large.Send(new ZPackage(new byte[300000]));

            Assert.Equal(0, small.GetSendQueueSize());
            Assert.Equal(300000, large.GetSendQueueSize());
        }

        /// <summary>
        /// A build button is found by its piece's object name, so two buttons built with the same
        /// name count as the same piece.
        /// </summary>
        private static BuildUi.PieceButton Button(string pieceName)
        {
            return new BuildUi.PieceButton { Piece = new GameObject(pieceName).AddComponent<Piece>() };
        }

        [Fact]
        public void FavouritePieces_RefreshOnlyTheirButtons()
        {
            _ = LoadLog;
            BuildUi ui = new BuildUi();
            ui.m_pieceButtons.AddRange(new[] { Button("wood_wall"), Button("stone_wall"), Button("wood_wall") });

            // Adding and then removing the wood_wall favourite refreshes both wood_wall buttons
            // twice each and never touches stone_wall.
            ui.OnFavoritePieceAdded("wood_wall");
            ui.OnFavoritePieceRemoved("wood_wall");

            Assert.Equal(new[] { 2, 0, 2 }, ui.m_pieceButtons.ConvertAll(b => b.m_refreshes));
        }

        [Fact]
        public void PieceTables_LoseNullPiecesAndFailuresStayInside()
        {
            Player player = NewLocalPlayer();
            PieceTable hammer = new PieceTable { m_pieces = new List<GameObject> { new GameObject("wood_wall"), null } };
            ItemDrop.ItemData tool = Item("hammer", 0, 0, ItemDrop.ItemData.ItemType.Tool);
            tool.m_shared.m_buildPieces = hammer;
            player.GetInventory().AddItem(tool, tool.m_gridPos);

            // Refreshing the known recipes drops the null entry from the hammer table and still
            // registers wood_wall.
            player.UpdateKnownRecipesList();
            Assert.Single(hammer.m_pieces);
            Assert.Contains("wood_wall", player.m_knownRecipes);

            // Each path is checked with a fresh null: collecting piece tables and UpdateAvailable
            // must also strip it, leaving the single wall.
            hammer.m_pieces.Add(null);
            List<PieceTable> tables = new List<PieceTable>();
            player.GetInventory().GetAllPieceTables(tables);
            Assert.Single(Assert.Single(tables).m_pieces);

            hammer.m_pieces.Add(null);
            hammer.UpdateAvailable(new HashSet<string> { "wood_wall" }, false);
            Assert.Single(hammer.m_pieces);
            Assert.Single(hammer.m_availablePieces);

            // No asserts follow. A null set and an item with no shared data must be handled inside
            // these calls rather than throw out of the test.
            hammer.UpdateAvailable(null, false);
            player.GetInventory().GetAllItems().Add(new ItemDrop.ItemData { m_shared = null });
            player.UpdateKnownRecipesList();
        }

        [Fact]
        public void SpawnAndLoadFailures_AreSwallowedAndLogged()
        {
            Player player = NewLocalPlayer();
            // With no player prefab, spawning fails. The failure must be logged under the patched
            // method's name instead of escaping.
            Game.instance.m_playerPrefab = null;

            Assert.Contains("Player.OnSpawned", Capture(() => player.OnSpawned(true)));
            Capture(() => Game.instance.SpawnPlayer(Vector3.zero));
            // m_respawnWait is private and is read through Traverse. After the failed spawn it
            // must be false.
            Assert.False(Traverse.Create(Game.instance).Field("m_respawnWait").GetValue<bool>());
            // A package whose text has no separator makes Load fail. The failure is logged as
            // Player.Load.
            Assert.Contains("Player.Load", Capture(() => player.Load(new ZPackage(Encoding.UTF8.GetBytes("no separator")))));
        }

        [Theory]
        [InlineData(KeyCode.Space)]
        [InlineData(KeyCode.W)]
        public void BedTrap_KeyPressDetachesAndNudges(KeyCode key)
        {
            Player player = NewLocalPlayer();
            player.m_attached = true;
            // A 90° yaw points the player's forward along +x, which is the direction the nudge
            // follows.
            player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);

            // With no key held, the attached player stays on the bed at height 0.
            player.Update();
            Assert.True(player.IsAttached());
            Assert.Equal(0f, player.transform.position.y);

            Input.keysDown.Add(key);
            try { player.Update(); }
            finally { Input.keysDown.Clear(); }

            Assert.False(player.IsAttached());
            // Space or W frees the player and moves them 0.5 forward, landing on +x, and 0.45 up:
            // (0.5, 0.45, 0) to three decimals.
            Assert.Equal(0.5f, player.transform.position.x, 3);
            Assert.Equal(0.45f, player.transform.position.y, 3);
            Assert.Equal(0f, player.transform.position.z, 3);
        }

        [Fact]
        public void BedTrap_UseThatAttachesAndSteeringAtTheHelmKeepPlayerAttached()
        {
            Player player = NewLocalPlayer();
            player.Update();
            try
            {
                // Use pressed on a bed: the game attaches the player in this frame's update.
                Input.keysDown.Add(KeyCode.E);
                player.m_attached = true;
                player.Update();
                Assert.True(player.IsAttached());

                Input.keysDown.Clear();
                // Steering at a ship's helm uses W too. While attached to a ship, W must not
                // detach the player or lift them.
                player.m_attachedToShip = true;
                player.Update();
                Input.keysDown.Add(KeyCode.W);
                player.Update();
                Assert.True(player.IsAttached());
                Assert.Equal(0f, player.transform.position.y);
            }
            finally { Input.keysDown.Clear(); }
        }
    }
}
