/*
 * Checks how the plugin loads and how it handles other mods' code. It confirms that every declared
 * Harmony patch lands on its target and that the hook log reads as expected. It then drives
 * several third-party mod types directly: auto-equip, favouriting, a stats panel, a reload
 * callback, phylactery RPCs, a crafting postfix and late patches removed at the main menu. Patches
 * collects the prefix, postfix and finalizer methods on a target. Check runs a phylactery
 * coroutine to completion and returns the replies it queued.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using AzuEPI.Game.Favoriting;
using AzuEPI.Game.Panels.Stats;
using AzuEPI.Game.Patches;
using BepInEx.Bootstrap;
using ChebsNecromancy;
using ChebsNecromancy.Structures;
using HarmonyLib;
using MyLittleUI.Crafting;
using PieceManager;
using TombstoneFix;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadAndModTests
    {
        private static IEnumerable<MethodInfo> Patches(MethodBase target)
        {
            Patches info = Harmony.GetPatchInfo(target);
            // Transpilers are not gathered. A method with no patch info yields an empty sequence
            // instead of null.
            return info == null ? Enumerable.Empty<MethodInfo>() : info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers).Select(p => p.PatchMethod);
        }

        [Fact]
        public void Load_AppliesEveryPatchAndHookAndLogsIt()
        {
            string log = World.LoadLog;
            int found = 0;
            foreach (Type type in new[] { typeof(Plugin), typeof(Plugin.Player_Load_Guard) })
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    // Harmony target details can sit on the method, on the declaring class, or on
                    // both. Both sets are merged, so one class attribute naming the target type
                    // and method attributes naming the member resolve to one target.
                    List<HarmonyMethod> attributes = method.GetCustomAttributes<HarmonyPatch>().Concat(type.GetCustomAttributes<HarmonyPatch>()).Select(a => a.info).ToList();
                    if (attributes.Count == 0) continue;
                    HarmonyMethod target = HarmonyMethod.Merge(attributes);
                    // Each public static method that carries a patch attribute must be among the
                    // methods actually attached to its resolved target.
                    Assert.Contains(method, Patches(AccessTools.Method(target.declaringType, target.methodName)));
                    found++;
                }
            }
            // 26 patch methods are declared across Plugin and its nested Player_Load_Guard. The
            // count also catches a patch method added or dropped without being applied.
            Assert.Equal(26, found);

            // Six hook lines must report success and none may report a failed hook.
            Assert.Equal(6, log.Split('\n').Count(line => line.Contains("Successfully hooked")));
            Assert.Contains("loaded successfully.", log);
            Assert.DoesNotContain("Could not hook", log);
            // Once loading is done, neither loader's owner id may still hold a patch on
            // UpdateAvailable.
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(PieceTable), "UpdateAvailable")).Owners.Intersect(new[] { "org.bepinex.helpers.PieceManager", "RustyMods.FishTrap" }));
        }

        [Fact]
        public void AzuEPIAutoEquipAfterGrab_DoesNothing()
        {
            Player player = World.NewLocalPlayer();
            ItemDrop.ItemData helmet = World.Item("helmet", 0, 0, ItemDrop.ItemData.ItemType.Helmet);
            player.GetInventory().AddItem(helmet, helmet.m_gridPos);

            // Passing null to the grab postfix leaves the helmet in the bag and the head slot
            // empty.
            TombstonePatches.AutoEquipAfterTombstoneGrab.Postfix(null);

            Assert.False(helmet.m_equipped);
            Assert.Null(player.m_helmetItem);
        }

        [Fact]
        public void AzuEPIFavoriting_IsHandedToOttoStashOnlyWhileItIsLoaded()
        {
            _ = World.LoadLog;
            FavoritingMode.UseExternalFavoriting = false;
            Assert.False(FavoritingMode.IsExternalFavoritingModLoaded());

            // Registering the plugin key makes the check report true. The finally removes it,
            // because Chainloader.PluginInfos is shared by every test.
            Chainloader.PluginInfos["potto007.OttoStash"] = new BepInEx.PluginInfo();
            try { Assert.True(FavoritingMode.IsExternalFavoritingModLoaded()); }
            finally { Chainloader.PluginInfos.Remove("potto007.OttoStash"); }
        }

        [Fact]
        public void AzuEPIStatsPanel_RunsOnlyWhileTheInventoryIsShown()
        {
            _ = World.LoadLog;
            StatsPanelController panel = new StatsPanelController();
            InventoryGui.instance.Hide();
            // While the inventory is hidden, a player-list change does not rebuild the panel. Once
            // the inventory is shown, one change gives exactly one rebuild.
            panel.OnPlayerListChanged();
            Assert.Equal(0, panel.m_rebuilds);

            InventoryGui.instance.Show(null, 1);
            panel.OnPlayerListChanged();
            InventoryGui.instance.Hide();
            Assert.Equal(1, panel.m_rebuilds);
        }

        [Fact]
        public void ChebsReload_RunsItsBodyOnce()
        {
            _ = World.LoadLog;
            object basePlugin = Activator.CreateInstance(ChebsNecromancyLoader.BasePlugin);
            // The reload method is looked up by the name as it stands. Calling it twice must leave
            // the static Runs counter at 1.
            MethodInfo reload = AccessTools.Method(ChebsNecromancyLoader.BasePlugin, "<Awake>b__43_0");
            reload.Invoke(basePlugin, null);
            reload.Invoke(basePlugin, null);
            Assert.Equal(1, (int)AccessTools.Field(ChebsNecromancyLoader.BasePlugin, "Runs").GetValue(null));
        }

        private static List<KeyValuePair<long, ZPackage>> Check(long sender, string message)
        {
            // Sent is a shared static list, so it is cleared before each check. Only this call's
            // replies are then returned.
            Phylactery.PhylacteryCheckRPC.Sent.Clear();
            IEnumerator check = Phylactery.PhylacteryCheckRPCServerReceive(sender, new ZPackage(Encoding.UTF8.GetBytes(message)));
            // The coroutine is run to its end synchronously by stepping MoveNext until it
            // finishes.
            while (check.MoveNext()) { }
            return Phylactery.PhylacteryCheckRPC.Sent;
        }

        [Fact]
        public void PhylacteryCheck_AnswersFromTheCachedLookup()
        {
            _ = World.LoadLog;
            // Creator 501 owns a fuelled phylactery at (1, 2, 3). Creator 502 owns one with no
            // fuel.
            ZDO fuelled = ZDOMan.instance.CreateNewZDO(new Vector3(1f, 2f, 3f), Phylactery.PhylacteryHash);
            fuelled.Set("creator", 501L);
            fuelled.Set("fuel", 1L);
            ZDOMan.instance.CreateNewZDO(new Vector3(9f, 9f, 9f), Phylactery.PhylacteryHash).Set("creator", 502L);
            // Moving the clock on 31 s lets the lookup be rebuilt so it sees both ZDOs.
            Time.time += 31f;

            KeyValuePair<long, ZPackage> reply = Assert.Single(Check(7L, "CG_1 501"));
            Assert.Equal(7L, reply.Key);
            // The reply goes back to sender 7 with the position at two decimals. For 502, whose
            // phylactery has no fuel, the reply carries no position.
            Assert.Equal("CG_2(1.00, 2.00, 3.00)", Encoding.UTF8.GetString(reply.Value.GetArray()));
            Assert.Equal("CG_2", Encoding.UTF8.GetString(Assert.Single(Check(7L, "CG_1 502")).Value.GetArray()));

            // This message sends no reply, and afterwards the fuelled phylactery reports no fuel.
            Assert.Empty(Check(7L, "CG_3 501"));
            Assert.False(Phylactery.PhylacteryZDOHasFuel(fuelled));

            // A position reply is stored in LastLocation. An empty message and a non-numeric
            // creator id get no answer.
            Check(7L, "CG_2(4.00, 5.00, 6.00)");
            Assert.Equal("CG_2(4.00, 5.00, 6.00)", Phylactery.LastLocation);
            Assert.Empty(Check(7L, ""));
            Assert.Empty(Check(7L, "CG_1 nobody"));
        }

        [Fact]
        public void MyLittleUILoadPostfix_DoesNotRun()
        {
            Player player = World.NewLocalPlayer();
            player.GetInventory().AddItem(World.Item("wood", 0, 0), new Vector2i(0, 0));
            CraftNew.RequiredItems.Clear();

            // The postfix is called on a player who holds wood, yet RequiredItems stays empty.
            CraftNew.Player_Load_FillRequiredItems.Postfix(player);

            Assert.Empty(CraftNew.RequiredItems);
        }

        [Fact]
        public void MainMenu_RemovesLateModPatchesAndHooksOnce()
        {
            _ = World.LoadLog;
            MethodInfo updateAvailable = AccessTools.Method(typeof(PieceTable), "UpdateAvailable");
            new GameObject("PieceManager").AddComponent<PieceManagerLoader>();
            new GameObject("FishTrap").AddComponent<FishTrap.FishTrapLoader>();
            // Both loaders have patched UpdateAvailable before any main menu exists.
            Assert.Contains("org.bepinex.helpers.PieceManager", Harmony.GetPatchInfo(updateAvailable).Owners);

            // Two main menus are created so that a second pass can be shown to change nothing. The
            // two loaders' patches go, while the other owner's patch stays.
            new GameObject("FejdStartup").AddComponent<FejdStartup>();
            new GameObject("FejdStartup").AddComponent<FejdStartup>();

            Assert.DoesNotContain("org.bepinex.helpers.PieceManager", Harmony.GetPatchInfo(updateAvailable).Owners);
            Assert.DoesNotContain("RustyMods.FishTrap", Harmony.GetPatchInfo(updateAvailable).Owners);
            Assert.Contains("com.vellero.tombstonefix", Harmony.GetPatchInfo(updateAvailable).Owners);

            MethodInfo adminSync = AccessTools.Method(typeof(RegisterClientRPCPatch), "RPC_InitialAdminSync");
            MethodInfo trapUpdate = AccessTools.Method(typeof(FishTrap.Solution.FishTrap), "Update");
            // Each hooked method still has exactly one patch after both menus.
            Assert.Single(Patches(adminSync));
            Assert.Single(Patches(trapUpdate));

            // After the hooks are in place, the admin sync leaves IsAdmin false and a trap Update
            // catches nothing.
            RegisterClientRPCPatch.RPC_InitialAdminSync(1L, new ZPackage(new byte[] { 1 }));
            Assert.False(RegisterClientRPCPatch.IsAdmin);
            FishTrap.Solution.FishTrap trap = new GameObject("trap").AddComponent<FishTrap.Solution.FishTrap>();
            trap.Update();
            Assert.Equal(0, trap.m_caught);
        }
    }
}
