/*
 * Patches a game and several optional plugins through Harmony to change tombstone looting, network
 * queue reporting, load-time error handling, fishing, sleep cinematics and leaving an attached
 * spot. Awake applies the attribute patches, then hooks other plugins' methods found by name, each
 * in its own try block, and strips foreign patches from PieceTable.UpdateAvailable.
 * FejdStartup.Awake repeats that strip and adds a second round of hooks, once only. All state
 * lives in static fields shared across patches: reflection handles and a creator-to-ZDO cache for
 * phylactery requests, timers and a tracker for fish this code spawns, the set of boosted spawn
 * systems, and the previous-frame attach flag. Watched cinematics are kept both in the player's
 * custom data and in PlayerPrefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TombstoneFix
{
    [BepInPlugin("com.vellero.tombstonefix", "TombstoneTakeAllFix", "1.2.8")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Key under which the comma-separated list of watched cinematic names is stored in
        /// Player.m_customData; GetWatchedCinematics reads it and SaveWatchedCinematics writes it.
        /// </summary>
        private const string CINEMATIC_CUSTOM_DATA_KEY = "Citadel_SeenCinematics";

        private static Plugin instance;

        // Optimized caches for Phylactery network lag (ChebsNecromancy)
        private static int _phylHash = 0;
        /// <summary>
        /// Stable hash of the "creator" key, used to read each phylactery ZDO's creator id while
        /// the cache is rebuilt.
        /// </summary>
        private static int _creatorHash = 0;
        /// <summary>
        /// Maps a creator id to the ZDOID of that creator's phylactery; each hit is checked again
        /// before use, and the whole map is cleared and rebuilt by the throttled scan in
        /// FindPhylacteryFast.
        /// </summary>
        private static Dictionary<long, ZDOID> _phylCache = new Dictionary<long, ZDOID>();
        /// <summary>
        /// Time.time of the last full scan.
        /// </summary>
        private static float _lastPhylScan = 0f;
        /// <summary>
        /// Phylactery type found by name in Awake; it is set only when that type's RPC receive
        /// method also exists.
        /// </summary>
        private static System.Type _phylType = null;
        /// <summary>
        /// Static helper methods on the phylactery type, resolved once in InitPhylacteryFast and
        /// invoked with a null target; any that is not found stays null and the branch of
        /// FastPhylacteryCheck that needs it does nothing.
        /// </summary>
        private static System.Reflection.MethodInfo _mHasFuel = null;
        private static System.Reflection.MethodInfo _mRemoveFuel = null;
        private static System.Reflection.MethodInfo _mReceiveLoc = null;
        /// <summary>
        /// Static field holding the phylactery RPC object; its declared type supplies the
        /// SendPackage method kept in the next field, which is used to send replies.
        /// </summary>
        private static System.Reflection.FieldInfo _fRpc = null;
        private static System.Reflection.MethodInfo _mSendPkg = null;
        /// <summary>
        /// Reflection handle for ZDOMan's private m_objectsByID field, resolved lazily on the first
        /// GetZDOObjects call and then reused.
        /// </summary>
        private static System.Reflection.FieldInfo _fObjectsByID = null;

        /// <summary>
        /// Runs once when BepInEx loads the plugin. Attribute patches go first; then each optional
        /// hook looks up another plugin's type and method by name, and a missing type or method
        /// just skips that hook. Every hook sits in its own try block, so an exception in one never
        /// stops the ones after it.
        /// </summary>
        private void Awake()
        {
            instance = this;
            Harmony harmony = new Harmony("com.vellero.tombstonefix");
            // PatchAll on this type applies the attribute patches declared directly on Plugin; the
            // nested Player_Load_Guard class carries its own class-level HarmonyPatch attribute
            // and needs the separate call that follows.
            harmony.PatchAll(typeof(Plugin));
            harmony.PatchAll(typeof(Player_Load_Guard));

            try
            {
                // The plus sign is the reflection separator for a nested type, so this names a
                // class declared inside another class.
                Type autoEquipT = AccessTools.TypeByName("AzuEPI.Game.Patches.TombstonePatches+AutoEquipAfterTombstoneGrab");
                if (autoEquipT != null)
                {
                    var m = AccessTools.Method(autoEquipT, "Postfix");
                    if (m != null)
                    {
                        var prefix = AccessTools.Method(typeof(Plugin), "AutoEquipAfterTombstoneGrab_Prefix");
                        // The prefix always returns false, so once this patch is in place the
                        // other plugin's postfix body never runs.
                        harmony.Patch(m, prefix: new HarmonyMethod(prefix));
                        Logger.LogInfo("Successfully hooked AzuEPI AutoEquipAfterTombstoneGrab (suppressed recursive auto-equip).");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not hook AzuEPI AutoEquip: " + ex.Message);
            }

            try
            {
                Type favoritingT = AccessTools.TypeByName("AzuEPI.Game.Favoriting.FavoritingMode");
                if (favoritingT != null)
                {
                    var m = AccessTools.Method(favoritingT, "IsExternalFavoritingModLoaded");
                    if (m != null)
                    {
                        var prefix = AccessTools.Method(typeof(Plugin), "AzuEPI_IsExternalFavoritingModLoaded_Prefix");
                        // When the stash plugin's id is registered with the chainloader, the
                        // prefix forces a true result and skips the original; otherwise the
                        // original decides.
                        harmony.Patch(m, prefix: new HarmonyMethod(prefix));
                        Logger.LogInfo("Successfully hooked AzuEPI IsExternalFavoritingModLoaded to delegate favoriting to OttoStash.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not hook AzuEPI FavoritingMode: " + ex.Message);
            }

            try
            {
                Type chebsT = AccessTools.TypeByName("ChebsNecromancy.BasePlugin");
                if (chebsT != null)
                {
                    // The method name is used exactly as it stands. The prefix lets it run on the
                    // first call in the process and skips every later call.
                    var m = AccessTools.Method(chebsT, "<Awake>b__43_0");
                    if (m != null)
                    {
                        var prefix = AccessTools.Method(typeof(Plugin), "ChebsAwakeB430_Prefix");
                        harmony.Patch(m, prefix: new HarmonyMethod(prefix));
                        Logger.LogInfo("Successfully hooked ChebsNecromancy <Awake>b__43_0 to prevent duplicate reload crash.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not hook ChebsNecromancy: " + ex.Message);
            }

            try
            {
                Type statsT = AccessTools.TypeByName("AzuEPI.Game.Panels.Stats.StatsPanelController");
                if (statsT != null)
                {
                    var m = AccessTools.Method(statsT, "OnPlayerListChanged");
                    if (m != null)
                    {
                        var prefix = AccessTools.Method(typeof(Plugin), "StatsPanelController_OnPlayerListChanged_Prefix");
                        // The prefix skips this handler whenever the inventory GUI is missing or
                        // hidden.
                        harmony.Patch(m, prefix: new HarmonyMethod(prefix));
                        Logger.LogInfo("Successfully hooked AzuEPI StatsPanelController.OnPlayerListChanged (prevented UI GC leak).");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not hook AzuEPI StatsPanelController: " + ex.Message);
            }

            try
            {
                Type phylT = AccessTools.TypeByName("ChebsNecromancy.Structures.Phylactery");
                if (phylT != null)
                {
                    // The exact (long, ZPackage) parameter list selects the overload that receives
                    // the RPC.
                    var m = AccessTools.Method(phylT, "PhylacteryCheckRPCServerReceive", new Type[] { typeof(long), typeof(ZPackage) });
                    if (m != null)
                    {
                        // Reflection handles and hashes are filled before the patch is applied, so
                        // they are ready by the first intercepted call.
                        InitPhylacteryFast(phylT);
                        var prefix = AccessTools.Method(typeof(Plugin), "PhylacteryCheckRPCServerReceive_Prefix");
                        harmony.Patch(m, prefix: new HarmonyMethod(prefix));
                        Logger.LogInfo("Successfully hooked ChebsNecromancy PhylacteryCheckRPCServerReceive (O(1) fast lookup).");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not hook ChebsNecromancy Phylactery: " + ex.Message);
            }

            try
            {
                Type craftNewT = AccessTools.TypeByName("MyLittleUI.Crafting.CraftNew+Player_Load_FillRequiredItems");
                if (craftNewT != null)
                {
                    var m = AccessTools.Method(craftNewT, "Postfix");
                    if (m != null)
                    {
                        var prefix = AccessTools.Method(typeof(Plugin), "MyLittleUI_Player_Load_FillRequiredItems_Prefix");
                        // The prefix always returns false, so the other plugin's player-load
                        // postfix never runs; HookLatePlugins later attaches NoOpPrefix to the
                        // same method too.
                        harmony.Patch(m, prefix: new HarmonyMethod(prefix));
                        Logger.LogInfo("Successfully hooked MyLittleUI Player_Load_FillRequiredItems (prevented character load NRE).");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not hook MyLittleUI: " + ex.Message);
            }

            // Removes patches two other Harmony owners placed on PieceTable.UpdateAvailable;
            // FejdStartup.Awake calls it again, so patches added between these two points are
            // removed as well.
            CleanPieceManagerPatches();
            Logger.LogInfo("TombstoneTakeAllFix v1.2.7 (with ZDO network uncap, fast phylactery, MyLittleUI/BuildUi spawn guard, piece table null cleaner & resilient spawn loop guard) loaded successfully.");
        }

        // Reports send queues below 262144 bytes as empty so queued data is not held back.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZSteamSocket), "GetSendQueueSize")]
        public static void ZSteamSocket_GetSendQueueSize_Postfix(ref int __result)
        {
            // Example: a reported 100000 bytes becomes 0, while 300000 is returned unchanged; the
            // value is only ever lowered to zero, never raised.
            if (__result < 262144)
            {
                __result = 0;
            }
        }

        /// <summary>
        /// Resolves the phylactery helper methods and RPC field by name and computes the two hashes
        /// used to recognise phylactery ZDOs. Awake calls it before the RPC patch is installed.
        /// </summary>
        private static void InitPhylacteryFast(System.Type pt)
        {
            _phylType = pt;
            _mHasFuel = AccessTools.Method(_phylType, "PhylacteryZDOHasFuel", new System.Type[] { typeof(ZDO) });
            _mRemoveFuel = AccessTools.Method(_phylType, "RemoveFuelFromPhylactery", new System.Type[] { typeof(ZDO) });
            _mReceiveLoc = AccessTools.Method(_phylType, "ReceivePhylacteryLocation", new System.Type[] { typeof(string), typeof(long) });
            
            _fRpc = AccessTools.Field(_phylType, "PhylacteryCheckRPC");
            if (_fRpc != null)
            {
                // SendPackage is looked up on the field's declared type with a (long, ZPackage)
                // signature, matching how FastPhylacteryCheck invokes it.
                _mSendPkg = AccessTools.Method(_fRpc.FieldType, "SendPackage", new System.Type[] { typeof(long), typeof(ZPackage) });
            }

            var fHash = AccessTools.Field(_phylType, "PhylacteryHash");
            // The prefab hash is read from the type's static PhylacteryHash field when it exists;
            // otherwise the prefab name is hashed with the same stable hash. This value must equal
            // ZDO.GetPrefab() for phylacteries, or no cache entry or scan will ever match.
            _phylHash = (fHash != null) ? (int)fHash.GetValue(null) : StringExtensionMethods.GetStableHashCode("ChebGonaz_Phylactery");
            _creatorHash = StringExtensionMethods.GetStableHashCode("creator");
        }

        /// <summary>
        /// Returns ZDOMan's private id-to-ZDO dictionary through reflection, or null when no ZDOMan
        /// exists yet or the field cannot be found. Since the field holds a reference, the result
        /// is the manager's own dictionary object, not a snapshot.
        /// </summary>
        private static Dictionary<ZDOID, ZDO> GetZDOObjects()
        {
            if (ZDOMan.instance == null) return null;
            if (_fObjectsByID == null)
            {
                _fObjectsByID = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            }
            return _fObjectsByID != null ? _fObjectsByID.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO> : null;
        }

        /// <summary>
        /// Finds the phylactery ZDO owned by a creator id. A cached entry is used if its ZDO still
        /// exists, is valid and still has the phylactery prefab; a stale entry is dropped.
        /// Otherwise, at most once every 30 seconds, all ZDOs are scanned and the cache rebuilt for
        /// every creator at once. Between scans an uncached id returns null: after a scan at
        /// Time.time 100, a request at 110 for a new creator gets null until after 130.
        /// </summary>
        private static ZDO FindPhylacteryFast(long creatorId)
        {
            Dictionary<ZDOID, ZDO> zdos = GetZDOObjects();
            // Without ZDOMan or its dictionary no lookup is possible, so callers treat the creator
            // as having no phylactery.
            if (zdos == null) return null;

            // Check O(1) cache first
            if (_phylCache.TryGetValue(creatorId, out ZDOID cachedUid))
            {
                var zdo = ZDOMan.instance.GetZDO(cachedUid);
                // The prefab check rejects a cached ZDOID whose object is gone or is no longer a
                // phylactery.
                if (zdo != null && zdo.IsValid() && zdo.GetPrefab() == _phylHash)
                    return zdo;
                _phylCache.Remove(creatorId);
            }

            // Throttled scan of only phylacteries (rarely run, populates cache for all players)
            float now = Time.time;
            // Because _lastPhylScan starts at 0, no scan runs until Time.time exceeds 30.
            if (now - _lastPhylScan > 30f)
            {
                _lastPhylScan = now;
                // Clearing before the rescan removes creators whose phylacteries no longer exist.
                _phylCache.Clear();
                foreach (var kvp in zdos)
                {
                    var zdo = kvp.Value;
                    if (zdo != null && zdo.GetPrefab() == _phylHash)
                    {
                        long cId = zdo.GetLong(_creatorHash, 0L);
                        // A creator id of 0 is GetLong's default and means no creator was stored,
                        // so such phylacteries are left out of the cache.
                        if (cId != 0L)
                            _phylCache[cId] = zdo.m_uid;
                    }
                }

                // After the rescan the requested creator is tried once more; a miss here falls
                // through to null.
                if (_phylCache.TryGetValue(creatorId, out cachedUid))
                {
                    return ZDOMan.instance.GetZDO(cachedUid);
                }
            }

            return null;
        }

        /// <summary>
        /// Takes over the coroutine-returning RPC handler: returning false skips the original body,
        /// and the caller receives the FastPhylacteryCheck enumerator to run instead.
        /// </summary>
        public static bool PhylacteryCheckRPCServerReceive_Prefix(long sender, ZPackage package, ref IEnumerator __result)
        {
            // Replace slow AllObjects O(n) loops with super-fast O(1) cached lookup
            __result = FastPhylacteryCheck(sender, package);
            return false;
        }

        /// <summary>
        /// Handles one phylactery RPC message by its text prefix. A CG_1 message asks whether a
        /// creator's phylactery has fuel and is answered to the sender; CG_3 removes fuel from that
        /// phylactery; CG_2 is forwarded whole to the location receiver. For "CG_1 12345" the split
        /// gives parts[1] = "12345", so creatorID is 12345.
        /// </summary>
        private static IEnumerator FastPhylacteryCheck(long sender, ZPackage pkg)
        {
            // Yielding null waits one frame at a time until ZNet exists, so no network call is
            // made before that.
            while (ZNet.instance == null)
            {
                yield return null;
            }

            // A null package or an empty payload ends the coroutine without any reply.
            if (pkg == null) yield break;

            byte[] payload = pkg.GetArray();
            if (payload == null || payload.Length == 0) yield break;

            string message = System.Text.Encoding.UTF8.GetString(payload);
            // Prefixes are tested in this order and only the first match is handled; any other
            // message is ignored.
            if (message.StartsWith("CG_1"))
            {
                string[] parts = message.Split(' ');
                long creatorID = 0L;
                // A message with no second token, or one that does not parse as a long, gets no
                // reply.
                if (parts.Length >= 2 && long.TryParse(parts[1], out creatorID))
                {
                    ZDO zdo = FindPhylacteryFast(creatorID);
                    // hasFuel is false when no phylactery is found or the fuel check could not be
                    // resolved, which leads to the bare reply.
                    bool hasFuel = zdo != null && _mHasFuel != null && (bool)_mHasFuel.Invoke(null, new object[] { zdo });
                    // The position is appended directly after the prefix using Vector3.ToString,
                    // so a fueled reply carries the phylactery's location and an unfueled one
                    // carries nothing more.
                    byte[] reply = hasFuel
                        ? System.Text.Encoding.UTF8.GetBytes("CG_2" + zdo.GetPosition().ToString())
                        : System.Text.Encoding.UTF8.GetBytes("CG_2");

                    // If either reflection handle is missing, the request is processed but no
                    // reply is sent.
                    if (_fRpc != null && _mSendPkg != null)
                    {
                        // The RPC object lives in a static field, hence GetValue(null); the reply
                        // goes only to the peer id that sent the request.
                        object rpcObj = _fRpc.GetValue(null);
                        _mSendPkg.Invoke(rpcObj, new object[] { sender, new ZPackage(reply) });
                    }
                }
            }
            else if (message.StartsWith("CG_3"))
            {
                string[] parts = message.Split(' ');
                long creatorID = 0L;
                if (parts.Length >= 2 && long.TryParse(parts[1], out creatorID))
                {
                    ZDO zdo = FindPhylacteryFast(creatorID);
                    // Fuel is removed only when a phylactery is found for the creator and the
                    // remover method was resolved; otherwise the message has no effect.
                    if (zdo != null && _mRemoveFuel != null)
                    {
                        _mRemoveFuel.Invoke(null, new object[] { zdo });
                    }
                }
            }
            else if (message.StartsWith("CG_2"))
            {
                if (_mReceiveLoc != null)
                {
                    // The whole message, prefix included, and the sender id are passed on
                    // unchanged.
                    _mReceiveLoc.Invoke(null, new object[] { message, sender });
                }
            }
        }

        /// <summary>
        /// Lets the stats panel's player-list handler run only while the inventory GUI exists and
        /// is visible; at any other time the call is skipped.
        /// </summary>
        public static bool StatsPanelController_OnPlayerListChanged_Prefix()
        {
            if (InventoryGui.instance == null || !InventoryGui.IsVisible())
            {
                return false; // Suppress to prevent leaked element GC
            }
            return true;
        }

        /// <summary>
        /// Set on the first call to the patched method and never cleared, so that method body runs
        /// at most once per process.
        /// </summary>
        private static bool _chebsAwakeDone = false;

        /// <summary>
        /// The first call sets the flag and lets the original run; every later call returns false
        /// and skips it.
        /// </summary>
        public static bool ChebsAwakeB430_Prefix()
        {
            if (_chebsAwakeDone)
            {
                return false; // Suppress duplicate run on reload
            }
            _chebsAwakeDone = true;
            return true;
        }

        /// <summary>
        /// When the chainloader lists the stash plugin's id, forces a true result and skips the
        /// original; otherwise the original decides.
        /// </summary>
        public static bool AzuEPI_IsExternalFavoritingModLoaded_Prefix(ref bool __result)
        {
            if (BepInEx.Bootstrap.Chainloader.PluginInfos != null && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("potto007.OttoStash"))
            {
                __result = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Always skips the other plugin's postfix, so no automatic equip follows a tombstone grab
        /// through that path; equipping after a take-all is done by AutoEquipWornGear, and only for
        /// the tombstone's owner.
        /// </summary>
        public static bool AutoEquipAfterTombstoneGrab_Prefix(TombStone __instance)
        {
            return false;
        }

        /// <summary>
        /// Takes over the take-all response only for a granted request on a container under a
        /// TombStone while a local player and both inventories exist; every other case returns true
        /// and the original handler runs.
        /// </summary>
        [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
        [HarmonyPrefix]
        public static bool Container_RPC_TakeAllResponse_Prefix(Container __instance, long uid, bool granted)
        {
            if (!granted || __instance == null)
                return true;

            TombStone ts = __instance.GetComponentInParent<TombStone>();
            if (ts == null)
                return true;

            Player player = Player.m_localPlayer;
            if (player == null)
                return true;

            Inventory tombInv = __instance.GetInventory();
            Inventory playerInv = player.GetInventory();
            if (tombInv == null || playerInv == null)
                return true;

            bool isOwner = false;
            // IsOwner is called through reflection; if that call throws, the player is treated as
            // the owner, which turns on position-preserving placement, auto-equip and the boost.
            try { isOwner = Traverse.Create(ts).Method("IsOwner").GetValue<bool>(); }
            catch { isOwner = true; }

            try
            {
                // All placement happens inside SmartLootTombstone; the catch below only handles an
                // exception that escapes it.
                SmartLootTombstone(ts, __instance, tombInv, playerInv, player, isOwner);
            }
            catch (Exception ex)
            {
                Debug.LogError("TombstoneTakeAllFix: Error in SmartLootTombstone: " + ex);
                // The game's MoveAll is called on the player inventory with the tombstone
                // inventory as argument; if anything is still left, the container window opens so
                // the player can take it by hand.
                try { playerInv.MoveAll(tombInv); }
                catch (Exception e2) { Debug.LogError("TombstoneTakeAllFix: Fallback MoveAll failed: " + e2); }
                if (tombInv.NrOfItems() > 0 && InventoryGui.instance != null)
                {
                    InventoryGui.instance.Show(__instance, 1);
                }
            }
            // Returning false after either path keeps the original take-all from moving items a
            // second time.
            return false;
        }

        /// <summary>
        /// Moves tombstone contents into the player's inventory in stages. The owner's items first
        /// go back to their old grid cells where those are free; then stackable leftovers top up
        /// matching stacks in the first four rows; then remaining items fill free cells in those
        /// rows; anything still left goes through MoveAll. Both inventories are then marked
        /// changed, the container saved, the owner's worn gear re-equipped and the boost given; an
        /// emptied tombstone is destroyed, a non-empty one is shown.
        /// </summary>
        private static void SmartLootTombstone(TombStone ts, Container container, Inventory tombInv, Inventory playerInv, Player player, bool isOwner)
        {
            try
            {
                ZNetView view = container.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && !view.IsOwner())
                {
                    // Claiming the container's network object first gives this client ownership
                    // before its inventory is changed and before it may be destroyed.
                    view.ClaimOwnership();
                }

                int pWidth = playerInv.GetWidth();
                int pHeight = playerInv.GetHeight();

                // Iterating a separate list keeps the indices here stable while items are removed
                // from the tombstone inventory.
                List<ItemDrop.ItemData> tombItems = new List<ItemDrop.ItemData>(tombInv.GetAllItems());
                if (tombItems.Count == 0) return;

                for (int i = 0; i < tombItems.Count; i++)
                {
                    // Equipped flags are cleared so items arrive unequipped and count as
                    // candidates in AutoEquipWornGear, which skips equipped items.
                    if (tombItems[i] != null) tombItems[i].m_equipped = false;
                }

                List<ItemDrop.ItemData> pendingItems = new List<ItemDrop.ItemData>();

                // Only the owner gets saved grid positions restored; for anyone else every item
                // goes straight to the pending list.
                if (isOwner)
                {
                    for (int i = 0; i < tombItems.Count; i++)
                    {
                        ItemDrop.ItemData item = tombItems[i];
                        if (item == null) continue;

                        Vector2i pos = item.m_gridPos;
                        // The saved position must fit inside the player grid; an item whose cell
                        // lies outside it or is now occupied goes to pending.
                        bool posInPlayerGrid = (pos.x >= 0 && pos.x < pWidth && pos.y >= 0 && pos.y < pHeight);

                        try
                        {
                            if (posInPlayerGrid && playerInv.GetItemAt(pos.x, pos.y) == null)
                            {
                                // The item leaves the tombstone only after AddItem reports
                                // success, so a failed add never loses it.
                                if (playerInv.AddItem(item, pos))
                                {
                                    tombInv.RemoveItem(item);
                                    continue;
                                }
                            }
                        }
                        catch { }

                        // Reached when the position is unusable, AddItem returns false, or an
                        // exception was swallowed.
                        pendingItems.Add(item);
                    }
                }
                else
                {
                    pendingItems.AddRange(tombItems);
                }

                // Top up matching stacks in the backpack rows first
                for (int i = pendingItems.Count - 1; i >= 0; i--)
                {
                    // The loop runs from the end so RemoveAt(i) never shifts an item that has yet
                    // to be visited.
                    ItemDrop.ItemData item = pendingItems[i];
                    // Only items whose max stack size is above 1 can top up other stacks; the rest
                    // skip this pass.
                    if (item == null || item.m_shared == null || item.m_shared.m_maxStackSize <= 1) continue;

                    // The player's items are read again for each pending item, so stacks filled
                    // earlier in this pass are seen as full.
                    List<ItemDrop.ItemData> playerItems = playerInv.GetAllItems();
                    for (int j = 0; j < playerItems.Count; j++)
                    {
                        ItemDrop.ItemData pItem = playerItems[j];
                        if (pItem == null) continue;
                        
                        // A player stack matches only if it sits in rows 0 to 3 and has the same
                        // shared name, quality and variant.
                        if (pItem.m_gridPos.y < 4 && pItem.m_shared.m_name == item.m_shared.m_name && pItem.m_quality == item.m_quality && pItem.m_variant == item.m_variant)
                        {
                            if (pItem.m_stack < pItem.m_shared.m_maxStackSize)
                            {
                                // Example: a stack of 40 with max 50 has space 10; a pending stack
                                // of 25 moves 10, leaving 50 and 15, and the search goes on to the
                                // next matching stack with 15.
                                int space = pItem.m_shared.m_maxStackSize - pItem.m_stack;
                                int transfer = Math.Min(space, item.m_stack);
                                pItem.m_stack += transfer;
                                item.m_stack -= transfer;

                                // Once the pending stack is used up it is removed from the
                                // tombstone and from the pending list, and the scan of player
                                // stacks stops.
                                if (item.m_stack <= 0)
                                {
                                    tombInv.RemoveItem(item);
                                    pendingItems.RemoveAt(i);
                                    break;
                                }
                            }
                        }
                    }
                }

                // Again from the end, so RemoveAt keeps the remaining indices valid.
                for (int i = pendingItems.Count - 1; i >= 0; i--)
                {
                    ItemDrop.ItemData item = pendingItems[i];
                    if (item == null) continue;

                    // Only the first four rows are searched; when they are full the returned x is
                    // -1.
                    Vector2i slot = FindFirstFreeBackpackSlot(playerInv, pWidth, 4);
                    if (slot.x >= 0)
                    {
                        try
                        {
                            if (playerInv.AddItem(item, slot))
                            {
                                tombInv.RemoveItem(item);
                                pendingItems.RemoveAt(i);
                                continue;
                            }
                        }
                        catch { }
                    }
                    // Reached when no free cell exists or AddItem fails or throws; the loop stops
                    // and every remaining pending item is left for MoveAll.
                    break;
                }

                // Anything still in the tombstone, including partly topped-up stacks, goes through
                // the game's MoveAll.
                if (tombInv.NrOfItems() > 0)
                {
                    try { playerInv.MoveAll(tombInv); }
                    catch { }
                }

                // Changed is invoked through reflection on both inventories after all moves,
                // including the direct m_stack edits made above.
                Traverse.Create(playerInv).Method("Changed").GetValue();
                Traverse.Create(tombInv).Method("Changed").GetValue();

                // Save is called on the container through reflection; a failure is ignored.
                try { Traverse.Create(container).Method("Save").GetValue(); }
                catch { }

                // Auto-equip and GiveBoost apply only to the owner.
                if (isOwner)
                {
                    AutoEquipWornGear(player, playerInv);
                    try { Traverse.Create(ts).Method("GiveBoost").GetValue(); }
                    catch { }
                }

                // An empty tombstone clears the centre message and is destroyed through its
                // network view, or through ZNetScene when the view is missing or invalid.
                if (tombInv.NrOfItems() == 0)
                {
                    try
                    {
                        if (player != null)
                        {
                            player.Message(MessageHud.MessageType.Center, "", 0, null);
                        }

                        if (view != null && view.IsValid())
                        {
                            view.Destroy();
                        }
                        else if (ZNetScene.instance != null)
                        {
                            ZNetScene.instance.Destroy(ts.gameObject);
                        }
                    }
                    catch { }
                }
                else
                {
                    // Leftover items reopen the container window unless a container is already
                    // open.
                    if (InventoryGui.instance != null && !InventoryGui.instance.IsContainerOpen())
                    {
                        InventoryGui.instance.Show(container, 1);
                    }
                }
            }
            catch (Exception ex)
            {
                // Same fallback as the caller: on any exception the remaining items go through
                // MoveAll and the container is shown if anything is still left.
                Debug.LogError("TombstoneTakeAllFix: Error in SmartLootTombstone: " + ex);
                try { playerInv.MoveAll(tombInv); }
                catch { }
                if (tombInv.NrOfItems() > 0 && InventoryGui.instance != null)
                {
                    InventoryGui.instance.Show(container, 1);
                }
            }
        }

        /// <summary>
        /// Re-equips gear after looting in two passes. First, if a static
        /// GetEquipmentSlotSnapshots(Inventory) method exists, each returned object's GridPos
        /// property names a cell whose unequipped item is equipped. Then, for each armour slot that
        /// was empty, the first unequipped item of that type in the inventory is equipped.
        /// </summary>
        private static void AutoEquipWornGear(Player player, Inventory playerInv)
        {
            try
            {
                // AzuEPI Equipment Slot Dispatch Bridge:
                // If AzuEPI.dll is loaded, dynamically invoke AzuEPI.API.GetEquipmentSlotSnapshots(Inventory) 
                // and equip items that are stored in its equipment slots.
                try
                {
                    // The type and method are given in "Type:Method" form; when that type is
                    // absent the lookup yields null and the whole first pass is skipped.
                    var getSnapshots = AccessTools.Method("AzuEPI.API:GetEquipmentSlotSnapshots", new System.Type[] { typeof(Inventory) });
                    if (getSnapshots != null)
                    {
                        System.Collections.IEnumerable results = getSnapshots.Invoke(null, new object[] { playerInv }) as System.Collections.IEnumerable;
                        if (results != null)
                        {
                            foreach (var snapshot in results)
                            {
                                // GridPos is read through reflection on each result object;
                                // objects without that property are skipped.
                                var gridPosProp = snapshot.GetType().GetProperty("GridPos");
                                if (gridPosProp != null)
                                {
                                    Vector2i gridPos = (Vector2i)gridPosProp.GetValue(snapshot, null);
                                    ItemDrop.ItemData itemAt = playerInv.GetItemAt(gridPos.x, gridPos.y);
                                    // Cells that are empty or hold an already equipped item are
                                    // left alone.
                                    if (itemAt != null && !itemAt.m_equipped)
                                    {
                                        player.EquipItem(itemAt, true);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    Debug.LogWarning("TombstoneTakeAllFix: AzuEPI slot equip exception: " + exc.Message);
                }

                // Then equip worn pieces (Helmet, Chest, Legs, Shoulder, Utility) if slots are free
                List<ItemDrop.ItemData> items = playerInv.GetAllItems();

                // The slots are read once, before any equip in the second pass, so a slot counts
                // as free only if it was empty at this point.
                bool helmetWorn = Traverse.Create(player).Field("m_helmetItem").GetValue<ItemDrop.ItemData>() != null;
                bool chestWorn = Traverse.Create(player).Field("m_chestItem").GetValue<ItemDrop.ItemData>() != null;
                bool legsWorn = Traverse.Create(player).Field("m_legItem").GetValue<ItemDrop.ItemData>() != null;
                bool shoulderWorn = Traverse.Create(player).Field("m_shoulderItem").GetValue<ItemDrop.ItemData>() != null;
                bool utilityWorn = Traverse.Create(player).Field("m_utilityItem").GetValue<ItemDrop.ItemData>() != null;

                ItemDrop.ItemData helmetItem = null;
                ItemDrop.ItemData chestItem = null;
                ItemDrop.ItemData legsItem = null;
                ItemDrop.ItemData shoulderItem = null;
                ItemDrop.ItemData utilityItem = null;

                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    // Items already equipped, including those just equipped by the snapshot pass,
                    // are not considered.
                    if (item == null || item.m_shared == null || item.m_equipped) continue;

                    ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;

                    // Only the first candidate of each type is kept, in the order the inventory
                    // lists its items.
                    if (type == ItemDrop.ItemData.ItemType.Helmet && helmetItem == null && !helmetWorn) helmetItem = item;
                    else if (type == ItemDrop.ItemData.ItemType.Chest && chestItem == null && !chestWorn) chestItem = item;
                    else if (type == ItemDrop.ItemData.ItemType.Legs && legsItem == null && !legsWorn) legsItem = item;
                    else if (type == ItemDrop.ItemData.ItemType.Shoulder && shoulderItem == null && !shoulderWorn) shoulderItem = item;
                    else if (type == ItemDrop.ItemData.ItemType.Utility && utilityItem == null && !utilityWorn) utilityItem = item;
                }

                // Picked items are equipped in this fixed order: chest, legs, helmet, shoulder,
                // utility.
                if (chestItem != null) player.EquipItem(chestItem, true);
                if (legsItem != null) player.EquipItem(legsItem, true);
                if (helmetItem != null) player.EquipItem(helmetItem, true);
                if (shoulderItem != null) player.EquipItem(shoulderItem, true);
                if (utilityItem != null) player.EquipItem(utilityItem, true);
            }
            catch (Exception ex)
            {
                Debug.LogError("TombstoneTakeAllFix: Error in AutoEquipWornGear: " + ex);
            }
        }

        /// <summary>
        /// Scans rows 0 to min(height, maxRows) - 1, left to right and top to bottom, and returns
        /// the first empty cell, or (-1, -1) when every cell is filled. With width 8 and cells
        /// (0,0) to (2,0) taken, the result is (3, 0).
        /// </summary>
        private static Vector2i FindFirstFreeBackpackSlot(Inventory inv, int width, int maxRows)
        {
            int height = inv.GetHeight();
            int rowsToSearch = Math.Min(height, maxRows);

            for (int y = 0; y < rowsToSearch; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (inv.GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
            return new Vector2i(-1, -1);
        }

        /// <summary>
        /// Runs when the start screen is created: repeats the foreign-patch removal and installs
        /// the late hooks.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        [HarmonyPrefix]
        public static void FejdStartup_Awake_Prefix()
        {
            CleanPieceManagerPatches();
            HookLatePlugins();
        }

        /// <summary>
        /// Guards HookLatePlugins so its patches are applied at most once, even if
        /// FejdStartup.Awake runs again.
        /// </summary>
        private static bool _latePluginsHooked = false;

        /// <summary>
        /// Installs three more skip prefixes by name: on the other plugin's player-load postfix, on
        /// a RegisterClientRPCPatch handler and on a fish trap Update. Each sits in its own try
        /// block, and a missing type or method skips only that hook.
        /// </summary>
        public static void HookLatePlugins()
        {
            if (_latePluginsHooked) return;
            // The flag is set before any patching, so a failure below is not retried on a later
            // call.
            _latePluginsHooked = true;
            try
            {
                Harmony harmony = new Harmony("com.vellero.tombstonefix");
                Type craftNewT = AccessTools.TypeByName("MyLittleUI.Crafting.CraftNew+Player_Load_FillRequiredItems");
                if (craftNewT != null)
                {
                    var m = AccessTools.Method(craftNewT, "Postfix");
                    if (m != null)
                    {
                        var prefix = AccessTools.Method(typeof(Plugin), "NoOpPrefix");
                        harmony.Patch(m, prefix: new HarmonyMethod(prefix));
                    }
                }
            }
            catch { }
            try
            {
                Harmony harmony = new Harmony("com.vellero.tombstonefix");
                Type registerClientRpcT = AccessTools.TypeByName("PieceManager.RegisterClientRPCPatch");
                if (registerClientRpcT != null)
                {
                    var m = AccessTools.Method(registerClientRpcT, "RPC_InitialAdminSync");
                    if (m != null)
                    {
                        var prefix = AccessTools.Method(typeof(Plugin), "NoOpPrefix");
                        harmony.Patch(m, prefix: new HarmonyMethod(prefix));
                    }
                }
            }
            catch { }
            try
            {
                Harmony harmony = new Harmony("com.vellero.tombstonefix");
                Type fishTrapT = AccessTools.TypeByName("FishTrap.Solution.FishTrap");
                if (fishTrapT != null)
                {
                    var m = AccessTools.Method(fishTrapT, "Update");
                    if (m != null)
                    {
                        // NoOpPrefix returns false, so the fish trap's Update body never runs once
                        // this patch is applied.
                        var prefix = AccessTools.Method(typeof(Plugin), "NoOpPrefix");
                        harmony.Patch(m, prefix: new HarmonyMethod(prefix));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Shared prefix that always returns false, so the original body of any method it is
        /// attached to is skipped.
        /// </summary>
        public static bool NoOpPrefix()
        {
            return false;
        }

        /// <summary>
        /// Replaces the BuildUi favourite-added handler: every piece button whose piece GameObject
        /// name equals pieceName has RefreshFavorite invoked, and the original is always skipped,
        /// even when __instance is null or an exception is swallowed.
        /// </summary>
        [HarmonyPatch(typeof(BuildUi), "OnFavoritePieceAdded")]
        [HarmonyPrefix]
        public static bool BuildUi_OnFavoritePieceAdded_Prefix(BuildUi __instance, string pieceName)
        {
            if (__instance == null) return false;
            try
            {
                // m_pieceButtons is read through reflection as a non-generic IList, so its element
                // type does not need to be known here.
                var pieceButtons = Traverse.Create(__instance).Field("m_pieceButtons").GetValue() as System.Collections.IList;
                if (pieceButtons != null)
                {
                    for (int i = 0; i < pieceButtons.Count; i++)
                    {
                        var button = pieceButtons[i];
                        if (button == null) continue;
                        var piece = Traverse.Create(button).Property("Piece").GetValue<Piece>();
                        if (piece == null || piece.gameObject == null) continue;
                        if (piece.gameObject.name == pieceName)
                        {
                            Traverse.Create(button).Method("RefreshFavorite").GetValue();
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Same replacement for the favourite-removed handler, with the same name matching and
        /// refresh.
        /// </summary>
        [HarmonyPatch(typeof(BuildUi), "OnFavoritePieceRemoved")]
        [HarmonyPrefix]
        public static bool BuildUi_OnFavoritePieceRemoved_Prefix(BuildUi __instance, string pieceName)
        {
            if (__instance == null) return false;
            try
            {
                var pieceButtons = Traverse.Create(__instance).Field("m_pieceButtons").GetValue() as System.Collections.IList;
                if (pieceButtons != null)
                {
                    for (int i = 0; i < pieceButtons.Count; i++)
                    {
                        var button = pieceButtons[i];
                        if (button == null) continue;
                        var piece = Traverse.Create(button).Property("Piece").GetValue<Piece>();
                        if (piece == null || piece.gameObject == null) continue;
                        if (piece.gameObject.name == pieceName)
                        {
                            Traverse.Create(button).Method("RefreshFavorite").GetValue();
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Before the known-recipes update runs, removes null entries from the piece list of every
        /// build-piece table reachable through the player's inventory items; any exception here is
        /// ignored.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
        public static void Player_UpdateKnownRecipesList_Prefix(Player __instance)
        {
            if (__instance == null) return;
            try
            {
                Inventory inv = __instance.GetInventory();
                if (inv != null)
                {
                    var items = inv.GetAllItems();
                    if (items != null)
                    {
                        for (int i = 0; i < items.Count; i++)
                        {
                            var item = items[i];
                            if (item != null && item.m_shared != null && item.m_shared.m_buildPieces != null)
                            {
                                var pieceTable = item.m_shared.m_buildPieces;
                                if (pieceTable.m_pieces != null)
                                {
                                    // RemoveAll edits the table's own list, so the removed entries
                                    // stay gone for every later reader.
                                    pieceTable.m_pieces.RemoveAll(p => p == null);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returning null from a finalizer swallows any exception thrown by UpdateKnownRecipesList
        /// after its message is logged; without an exception the null return leaves the call
        /// unchanged.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
        public static Exception Player_UpdateKnownRecipesList_Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                Debug.LogWarning("[TombstoneTakeAllFix] Caught and suppressed NRE in Player.UpdateKnownRecipesList: " + __exception.Message);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Harmony passes the method's own tables argument, so null pieces are removed from the
        /// list the caller filled.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "GetAllPieceTables")]
        [HarmonyPostfix]
        public static void Inventory_GetAllPieceTables_Postfix(List<PieceTable> tables)
        {
            if (tables == null) return;
            for (int i = 0; i < tables.Count; i++)
            {
                var table = tables[i];
                if (table != null && table.m_pieces != null)
                {
                    table.m_pieces.RemoveAll(p => p == null);
                }
            }
        }

        /// <summary>
        /// Strips null pieces before UpdateAvailable walks the list.
        /// </summary>
        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        [HarmonyPrefix]
        public static void PieceTable_UpdateAvailable_Prefix(PieceTable __instance)
        {
            if (__instance != null && __instance.m_pieces != null)
            {
                __instance.m_pieces.RemoveAll(p => p == null);
            }
        }

        /// <summary>
        /// Swallows any exception from UpdateAvailable without logging it.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        public static Exception PieceTable_UpdateAvailable_Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Logs and swallows any exception from Player.OnSpawned.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyFinalizer]
        public static Exception Player_OnSpawned_Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                Debug.LogWarning("[TombstoneTakeAllFix] Caught and suppressed exception in Player.OnSpawned: " + __exception.Message);
                return null;
            }
            return null;
        }

        /// <summary>
        /// On an exception in SpawnPlayer, sets the game's m_respawnWait field to false through
        /// reflection, then swallows the exception; without an exception nothing changes.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Game), "SpawnPlayer")]
        public static Exception Game_SpawnPlayer_Finalizer(Game __instance, Exception __exception)
        {
            if (__exception != null)
            {
                Debug.LogWarning("[TombstoneTakeAllFix] Caught exception in Game.SpawnPlayer, forcing m_respawnWait = false: " + __exception.Message);
                if (__instance != null)
                {
                    Traverse.Create(__instance).Field("m_respawnWait").SetValue(false);
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Declared as a nested class with a class-level HarmonyPatch so Awake can patch it with
        /// its own call; its finalizer logs and swallows any exception from Player.Load.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Load")]
        public static class Player_Load_Guard
        {
            [HarmonyFinalizer]
            public static Exception Finalizer(Exception __exception)
            {
                if (__exception != null)
                {
                    Debug.LogWarning("[TombstoneFix] Suppressed exception during Player.Load: " + __exception.Message);
                    return null;
                }
                return null;
            }
        }

        /// <summary>
        /// Always returns false; Awake attaches it to the other plugin's player-load postfix so
        /// that postfix never runs.
        /// </summary>
        public static bool MyLittleUI_Player_Load_FillRequiredItems_Prefix()
        {
            return false;
        }

        /// <summary>
        /// Removes every patch on PieceTable.UpdateAvailable registered under the two named Harmony
        /// owner ids, leaving patches from other owners, this plugin's included, in place. Any
        /// failure, such as the method not being found, is ignored.
        /// </summary>
        public static void CleanPieceManagerPatches()
        {
            try
            {
                var updateAvailable = AccessTools.Method(typeof(PieceTable), "UpdateAvailable");
                if (updateAvailable != null)
                {
                    var harmony = new Harmony("com.vellero.tombstonefix");
                    harmony.Unpatch(updateAvailable, HarmonyPatchType.All, "org.bepinex.helpers.PieceManager");
                    harmony.Unpatch(updateAvailable, HarmonyPatchType.All, "RustyMods.FishTrap");
                }
            }
            catch { }
        }

        // --- Local Fish Density Guarantee & Fast Spawning ---
        private const int MAX_LOCAL_FISH = 6;
        /// <summary>
        /// Seconds after fishing was last active before every fish this code spawned is removed.
        /// Example: last active at 200, removal starts once Time.time exceeds 350.
        /// </summary>
        private const float FISH_LINGER_DURATION = 150f;
        /// <summary>
        /// Time.time of the last spawn attempt; attempts are at least 3 seconds apart.
        /// </summary>
        private static float _lastFishSpawnCheckTime = 0f;
        /// <summary>
        /// Set on every frame the local player is fishing and read by the linger check.
        /// </summary>
        private static float _lastFishingGearActiveTime = 0f;

        // Tracking only mod-spawned fish to avoid interfering with native ocean spawns
        private static readonly Dictionary<ZDOID, float> _spawnedFishTracker = new Dictionary<ZDOID, float>();

        /// <summary>
        /// Private Projectile field and static FishingFloat method, resolved once when the class is
        /// initialised; a null handle turns off the owner lookup or the float check respectively.
        /// </summary>
        private static readonly System.Reflection.FieldInfo _fProjectileOwner = AccessTools.Field(typeof(Projectile), "m_owner");
        private static readonly System.Reflection.MethodInfo _mFindFloat = AccessTools.Method(typeof(FishingFloat), "FindFloat", new Type[] { typeof(Character) });

        /// <summary>
        /// An item counts as fishing gear when its drop prefab name equals FishingRod or
        /// ChitinHarpoon or contains "fishingrod" or "harpoon", or when its shared name contains
        /// one of those words; all comparisons ignore case. A null item is not gear.
        /// </summary>
        private static bool IsFishingGear(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            if (item.m_dropPrefab != null)
            {
                string prefName = item.m_dropPrefab.name;
                if (prefName.Equals("FishingRod", StringComparison.OrdinalIgnoreCase) || 
                    prefName.Equals("ChitinHarpoon", StringComparison.OrdinalIgnoreCase) || 
                    prefName.IndexOf("fishingrod", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    prefName.IndexOf("harpoon", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
            {
                string name = item.m_shared.m_name;
                if (name.IndexOf("fishingrod", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    name.IndexOf("harpoon", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    name.IndexOf("chitinharpoon", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The player counts as fishing when either hand holds fishing gear or the static FindFloat
        /// call returns a float for them; a reflection failure counts as not fishing.
        /// </summary>
        private static bool IsPlayerFishingActive(Player player)
        {
            if (player == null) return false;
            if (IsFishingGear(player.RightItem) || IsFishingGear(player.LeftItem))
            {
                return true;
            }
            try
            {
                if (_mFindFloat != null)
                {
                    object result = _mFindFloat.Invoke(null, new object[] { player });
                    if (result != null) return true;
                }
            }
            catch { }
            return false;
        }

        // Keep fish near the local player visible
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fish), "SetVisible")]
        public static void Fish_SetVisible_Prefix(Fish __instance, ref bool visible)
        {
            try
            {
                // Only hide requests change: a fish within 65 m of the local player is kept
                // visible, and requests to show are passed through untouched.
                if (!visible)
                {
                    Player localPlayer = Player.m_localPlayer;
                    if (localPlayer != null && __instance != null)
                    {
                        float dist = Vector3.Distance(localPlayer.transform.position, __instance.transform.position);
                        if (dist < 65f)
                        {
                            visible = true;
                        }
                    }
                }
            }
            catch { }
        }

        // Let the local player claim unowned fish nearby
        [HarmonyPatch(typeof(Fish), "CustomFixedUpdate")]
        [HarmonyPrefix]
        public static void Fish_CustomFixedUpdate_Prefix(Fish __instance)
        {
            try
            {
                if (__instance == null) return;
                var nview = __instance.GetComponent<ZNetView>();
                // Fish without a valid network view are left alone.
                if (nview == null || !nview.IsValid()) return;

                // Let the local player claim fish within range if unowned
                Player localPlayer = Player.m_localPlayer;
                if (localPlayer != null && !nview.IsOwner())
                {
                    float dist = Vector3.Distance(localPlayer.transform.position, __instance.transform.position);
                    if (dist < 40f)
                    {
                        // Ownership is claimed only for a fish within 40 m that no client owns; a
                        // fish already owned elsewhere keeps its owner.
                        if (!nview.HasOwner())
                        {
                            nview.ClaimOwnership();
                        }
                    }
                }
            }
            catch { }
        }

        // Local catch resolution to prevent others from "stealing" the player's catch
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        [HarmonyPrefix]
        public static void Projectile_OnHit_FishCatch_Prefix(Projectile __instance, Collider collider)
        {
            // Runs before the projectile's own hit handling: a hit on anything with a Fish among
            // its parents is picked up at once. A null owner field gives the catch to the local
            // player; an owner that is not a Player gets nothing here. The original OnHit still
            // runs afterwards.
            try
            {
                if (__instance == null || collider == null) return;
                var fish = collider.GetComponentInParent<Fish>();
                if (fish != null)
                {
                    var owner = _fProjectileOwner != null ? _fProjectileOwner.GetValue(__instance) : null;
                    var player = owner as Player;
                    if (owner == null) player = Player.m_localPlayer;
                    if (player != null)
                    {
                        // Resolve the catch locally right away
                        fish.Pickup(player);
                    }
                }
            }
            catch { }
        }

        // Player update hook to maintain a dense, robust local fish field
        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        public static void Player_Update_FishController_Postfix(Player __instance)
        {
            try
            {
                // Only the local player's update drives this; other Player instances return at
                // once.
                if (__instance == null || __instance != Player.m_localPlayer) return;
                if (ZNetScene.instance == null || ZoneSystem.instance == null) return;

                // Each frame the time of fishing activity is recorded first, then tracked fish are
                // pruned, and last, at most every 3 seconds while fishing, one fish may spawn in
                // water ahead.
                bool isFishing = IsPlayerFishingActive(__instance);
                float currentTime = Time.time;
                if (isFishing)
                {
                    _lastFishingGearActiveTime = currentTime;
                }

                // 1. Delete out-of-range mod-spawned fish tracked locally
                if (_spawnedFishTracker.Count > 0)
                {
                    // Once fishing has been inactive for longer than FISH_LINGER_DURATION, every
                    // tracked fish is destroyed on this pass, whatever its distance.
                    bool fishingStopped = currentTime - _lastFishingGearActiveTime > FISH_LINGER_DURATION;
                    // Removals are collected and applied after the loop, because the dictionary
                    // cannot change while it is being enumerated.
                    List<ZDOID> removeList = null;

                    foreach (var kvp in _spawnedFishTracker)
                    {
                        ZDOID uid = kvp.Key;
                        GameObject fishGo = ZNetScene.instance.FindInstance(uid);
                        
                        // A fish no longer in the scene is only dropped from tracking.
                        if (fishGo == null)
                        {
                            if (removeList == null) removeList = new List<ZDOID>();
                            removeList.Add(uid);
                            continue;
                        }

                        float dist = Vector3.Distance(fishGo.transform.position, __instance.transform.position);
                        if (dist > 85f || fishingStopped) // prune at 85m or when player stops fishing
                        {
                            ZNetScene.instance.Destroy(fishGo);
                            if (removeList == null) removeList = new List<ZDOID>();
                            removeList.Add(uid);
                        }
                    }

                    if (removeList != null)
                    {
                        for (int i = 0; i < removeList.Count; i++)
                        {
                            _spawnedFishTracker.Remove(removeList[i]);
                        }
                    }
                }

                // 2. Spawn new fish periodically if fishing is active
                if (!isFishing || currentTime - _lastFishSpawnCheckTime < 3f) return;
                // The timer advances only when an attempt gets past the fishing and interval
                // checks.
                _lastFishSpawnCheckTime = currentTime;

                // Count all nearby fish (vanilla + mod) within a 35m range
                int nearbyFishCount = 0;
                // All Fish instances count here, game-spawned ones included, so at MAX_LOCAL_FISH
                // or more within 35 m nothing spawns.
                if (Fish.Instances != null)
                {
                    Vector3 playerPos = __instance.transform.position;
                    for (int i = 0; i < Fish.Instances.Count; i++)
                    {
                        Fish f = Fish.Instances[i] as Fish;
                        if (f != null && Vector3.Distance(f.transform.position, playerPos) < 35f)
                        {
                            nearbyFishCount++;
                        }
                    }
                }

                if (nearbyFishCount >= MAX_LOCAL_FISH) return;

                // Valid water spawn coordinates search (8m to 20m in front of the player)
                Vector3 playerPosVal = __instance.transform.position;
                Vector3 playerFwd = __instance.transform.forward;
                Vector3 bestSpawnPos = Vector3.zero;
                bool validSpot = false;

                // Up to eight random candidates are tried, each 8 to 20 m away at a yaw within 110
                // degrees either side of the player's facing; the first one deep enough is used.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    float dist = UnityEngine.Random.Range(8f, 20f);
                    float angle = UnityEngine.Random.Range(-110f, 110f);
                    Quaternion rot = Quaternion.Euler(0f, angle, 0f);
                    Vector3 dir = rot * playerFwd;
                    Vector3 candidatePos = playerPosVal + dir * dist;

                    // A liquid level below -5000 is replaced with the zone's water level; a
                    // candidate still at or below -5000 is skipped.
                    float waterLevel = Floating.GetLiquidLevel(candidatePos, 1f, LiquidType.Water);
                    if (waterLevel < -5000f && ZoneSystem.instance != null)
                    {
                        waterLevel = ZoneSystem.instance.m_waterLevel;
                    }

                    if (waterLevel <= -5000f) continue;

                    float groundHeight = ZoneSystem.instance.GetSolidHeight(candidatePos);
                    // Ground heights at or below -5000 or at or above 10000 are rejected.
                    if (groundHeight <= -5000f || groundHeight >= 10000f) continue;

                    float depth = waterLevel - groundHeight;
                    if (depth >= 1.2f)
                    {
                        // Example: water at 30 and ground at 27 give depth 3, so spawnY is drawn
                        // from 0.4 to min(2.1, 2.0) = 2.0 and the fish appears between 28 and
                        // 29.6; at the minimum depth 1.2 the range is 0.4 to 0.84.
                        float spawnY = UnityEngine.Random.Range(0.4f, Mathf.Min(depth * 0.7f, 2.0f));
                        bestSpawnPos = new Vector3(candidatePos.x, waterLevel - spawnY, candidatePos.z);
                        validSpot = true;
                        break;
                    }
                }

                // With no usable spot in eight tries nothing spawns, and the next attempt waits
                // another 3 seconds.
                if (!validSpot) return;

                // Pick biome fish prefab
                Heightmap.Biome biome = __instance.GetCurrentBiome();
            // Prefab names are chosen by the player's current biome; biomes not listed use the
            // default pair.
            string[] fishPrefabs;
            switch (biome)
            {
                case Heightmap.Biome.Swamp:
                    fishPrefabs = new string[] { "Fish5" };
                    break;
                case Heightmap.Biome.Mountain:
                    fishPrefabs = new string[] { "Fish4_cave" };
                    break;
                case Heightmap.Biome.BlackForest:
                    fishPrefabs = new string[] { "Fish2", "Fish3" };
                    break;
                case Heightmap.Biome.Plains:
                    fishPrefabs = new string[] { "Fish6", "Fish7" };
                    break;
                case Heightmap.Biome.AshLands:
                    fishPrefabs = new string[] { "Fish11" };
                    break;
                case Heightmap.Biome.DeepNorth:
                    fishPrefabs = new string[] { "Fish12" };
                    break;
                case Heightmap.Biome.Ocean:
                    fishPrefabs = new string[] { "Fish7", "Fish8" };
                    break;
                case Heightmap.Biome.Mistlands:
                    fishPrefabs = new string[] { "Fish9", "Fish10" };
                    break;
                default:
                    fishPrefabs = new string[] { "Fish1", "Fish2" };
                    break;
            }

                // Integer Random.Range excludes its upper bound, so each name in the array is
                // equally likely.
                string chosenPrefab = fishPrefabs[UnityEngine.Random.Range(0, fishPrefabs.Length)];
                // A prefab name the scene does not know yields null and nothing spawns.
                GameObject prefab = ZNetScene.instance.GetPrefab(chosenPrefab);
                if (prefab != null)
                {
                    GameObject spawned = UnityEngine.Object.Instantiate(prefab, bestSpawnPos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    ZNetView nview = spawned.GetComponent<ZNetView>();
                    // Only fish whose view has a ZDO are tracked, so only those are ever pruned by
                    // this code.
                    if (nview != null && nview.GetZDO() != null)
                    {
                        // The stored value is the spawn time; pruning decides by the key, the
                        // distance and the fishing timer.
                        _spawnedFishTracker[nview.GetZDO().m_uid] = currentTime;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[FishController] Error in fish update: " + ex.Message);
            }
        }

        // --- Boost Native Fish Spawner Density for others around local player ---
        private static HashSet<int> _boostedSpawnSystems = new HashSet<int>();

        /// <summary>
        /// Once per SpawnSystem instance id, rewrites every spawner whose prefab has a Fish
        /// component to a higher cap, a shorter interval, a higher chance and larger groups in a
        /// wider radius.
        /// </summary>
        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
        [HarmonyPrefix]
        public static void SpawnSystem_UpdateSpawning_Prefix(SpawnSystem __instance)
        {
            if (__instance == null || __instance.m_spawnLists == null) return;
            int id = __instance.GetInstanceID();
            if (_boostedSpawnSystems.Contains(id)) return;
            // The id is recorded before the rewrite, so a failure partway through is never retried
            // for that instance.
            _boostedSpawnSystems.Add(id);

            try
            {
                for (int i = 0; i < __instance.m_spawnLists.Count; i++)
                {
                    var spawnList = __instance.m_spawnLists[i];
                    if (spawnList == null || spawnList.m_spawners == null) continue;
                    for (int j = 0; j < spawnList.m_spawners.Count; j++)
                    {
                        var spawnData = spawnList.m_spawners[j];
                        if (spawnData != null && spawnData.m_prefab != null && spawnData.m_prefab.GetComponent<Fish>() != null)
                        {
                            spawnData.m_maxSpawned = 25;
                            spawnData.m_spawnInterval = 10f;
                            spawnData.m_spawnChance = 80f;
                            spawnData.m_groupSizeMin = 3;
                            spawnData.m_groupSizeMax = 7;
                            spawnData.m_groupRadius = 8f;
                        }
                    }
                }
            }
            catch { }
        }
        // --- Citadel Story Cinematics: Sequential Story & Global Key Triggers ---
        // Global keys mapping to CinematicsManager video names:
        // intro        : First landing (no key required)
        // blackforest  : defeated_eikthyr
        // swamp        : defeated_gdking
        // mountains    : defeated_bonemass
        // plains       : defeated_dragon
        // mistlands    : defeated_goblinking
        // ashlands     : defeated_queen
        // deepnorth    : defeated_fader

        private struct StoryCinematic
        {
            /// <summary>
            /// Name passed to CinematicsManager.Play and stored in the watched list.
            /// </summary>
            public string Video;
            /// <summary>
            /// Global key that must be set before this scene can play; null means no requirement.
            /// </summary>
            public string ReqGlobalKey;
            /// <summary>
            /// Text shown by the cinematic_queue console command.
            /// </summary>
            public string Description;

            public StoryCinematic(string video, string reqKey, string desc)
            {
                Video = video;
                ReqGlobalKey = reqKey;
                Description = desc;
            }
        }

        /// <summary>
        /// Ordered story sequence: OnSleep plays only the first unwatched entry and only when its
        /// key is set, so this order is the play order.
        /// </summary>
        private static readonly StoryCinematic[] _storyCinematics = new StoryCinematic[]
        {
            new StoryCinematic("intro", null, "First Night in Valheim"),
            new StoryCinematic("blackforest", "defeated_eikthyr", "Defeated Eikthyr (Black Forest)"),
            new StoryCinematic("swamp", "defeated_gdking", "Defeated The Elder (Swamps)"),
            new StoryCinematic("mountains", "defeated_bonemass", "Defeated Bonemass (Mountains)"),
            new StoryCinematic("plains", "defeated_dragon", "Defeated Moder (Plains)"),
            new StoryCinematic("mistlands", "defeated_goblinking", "Defeated Yagluth (Mistlands)"),
            new StoryCinematic("ashlands", "defeated_queen", "Defeated The Queen (Ashlands)"),
            new StoryCinematic("deepnorth", "defeated_fader", "Defeated Fader (Deep North)")
        };

        /// <summary>
        /// Static field handle resolved when the class is initialised; OnSleep writes it with a
        /// null target.
        /// </summary>
        private static System.Reflection.FieldInfo _fDreamCinematic = AccessTools.Field(typeof(CinematicsManager), "m_dreamCinematic");

        /// <summary>
        /// Builds a case-insensitive set from two comma-separated sources, the player's custom data
        /// entry and a PlayerPrefs entry keyed by player name, merged together. Entries are trimmed
        /// and blanks dropped, so " intro, blackforest ,," gives {intro, blackforest}. A null
        /// player yields an empty set.
        /// </summary>
        public static HashSet<string> GetWatchedCinematics(Player player)
        {
            HashSet<string> watched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (player == null) return watched;

            // 1. Try custom data field first
            string customData = null;
            if (player.m_customData != null && player.m_customData.TryGetValue(CINEMATIC_CUSTOM_DATA_KEY, out customData))
            {
                if (!string.IsNullOrEmpty(customData))
                {
                    string[] parts = customData.Split(',');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        string p = parts[i].Trim();
                        if (!string.IsNullOrEmpty(p)) watched.Add(p);
                    }
                }
            }

            // 2. Also merge PlayerPrefs keyed by player name
            string prefsKey = "Citadel_SeenCinematics_" + player.GetPlayerName();
            string prefsData = UnityEngine.PlayerPrefs.GetString(prefsKey, "");
            if (!string.IsNullOrEmpty(prefsData))
            {
                string[] parts = prefsData.Split(',');
                for (int i = 0; i < parts.Length; i++)
                {
                    string p = parts[i].Trim();
                    if (!string.IsNullOrEmpty(p)) watched.Add(p);
                }
            }

            return watched;
        }

        /// <summary>
        /// Writes the set as one comma-joined string to both the custom data entry and the per-name
        /// PlayerPrefs key, then flushes PlayerPrefs. An empty set writes an empty string to both,
        /// which GetWatchedCinematics reads as nothing watched.
        /// </summary>
        public static void SaveWatchedCinematics(Player player, HashSet<string> set)
        {
            if (player == null) return;
            // HashSet order is not defined, so the stored order may differ from story order;
            // readers only test membership.
            string joined = string.Join(",", set);

            // Save to custom data
            if (player.m_customData == null)
            {
                // The custom data dictionary is created when missing so the entry can always be
                // written.
                player.m_customData = new Dictionary<string, string>();
            }
            player.m_customData[CINEMATIC_CUSTOM_DATA_KEY] = joined;

            // Save to PlayerPrefs
            string prefsKey = "Citadel_SeenCinematics_" + player.GetPlayerName();
            UnityEngine.PlayerPrefs.SetString(prefsKey, joined);
            UnityEngine.PlayerPrefs.Save();
        }

        /// <summary>
        /// Replaces the sleep handler when a story scene is due. Example: with intro and
        /// blackforest watched, swamp is next; if its key is unset nothing is chosen and the
        /// original OnSleep runs; if it is set, swamp plays, is added to the watched set and saved,
        /// and the original is skipped.
        /// </summary>
        [HarmonyPatch(typeof(CinematicsManager), "OnSleep")]
        [HarmonyPrefix]
        public static bool CinematicsManager_OnSleep_Prefix()
        {
            // Replacement for `private static void OnSleep()`
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null) return true;

                HashSet<string> watched = GetWatchedCinematics(player);
                string nextPlay = null;

                // Check sequential story queue one by one
                for (int i = 0; i < _storyCinematics.Length; i++)
                {
                    StoryCinematic sc = _storyCinematics[i];
                    // Matching ignores case because the set was built with OrdinalIgnoreCase.
                    if (watched.Contains(sc.Video)) continue; // Already watched, proceed to next scene

                    // Found the next unwatched cinematic in the sequence
                    bool isUnlocked = false;
                    if (string.IsNullOrEmpty(sc.ReqGlobalKey)) 
                    {
                        isUnlocked = true; // e.g. Intro (first landing)
                    }
                    else if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(sc.ReqGlobalKey)) 
                    {
                        isUnlocked = true; // Sequential global key is satisfied
                    }

                    if (isUnlocked)
                    {
                        nextPlay = sc.Video;
                    }
                    // Whether unlocked or locked, we STOP at the first unwatched cinematic!
                    break;
                }

                if (!string.IsNullOrEmpty(nextPlay))
                {
                    Debug.Log("[CitadelStoryCinematics] Queuing and playing next sequential cinematic on sleep: " + nextPlay);

                    CinematicsManager.Play(nextPlay, null);
                    if (_fDreamCinematic != null)
                    {
                        _fDreamCinematic.SetValue(null, ""); // suppress overwriting dream cinematic
                    }

                    // The scene is marked watched as soon as playback is requested, whatever Play
                    // returned.
                    watched.Add(nextPlay);
                    SaveWatchedCinematics(player, watched);

                    return false; // Suppress native OnSleep() completely to prevent dream overwriting
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CitadelStoryCinematics] Error in OnSleep prefix: " + ex);
            }

            // Reached when there is no local player, no scene is due, or an exception was caught.
            return true; // fallback to native
        }

        /// <summary>
        /// Supplies a dream text only when the original returned null, the text list is non-empty
        /// and no cinematic is playing. A text qualifies when all its m_trueKeys global keys are
        /// set and none of its m_falseKeys are; one qualifying text is picked at random, and with
        /// none the result stays null.
        /// </summary>
        [HarmonyPatch(typeof(DreamTexts), "GetRandomDreamText")]
        [HarmonyPostfix]
        public static void DreamTexts_GetRandomDreamText_Postfix(DreamTexts __instance, ref DreamTexts.DreamText __result)
        {
            try
            {
                if (__result != null) return;
                if (__instance == null || __instance.m_texts == null || __instance.m_texts.Count == 0) return;
                if (CinematicsManager.IsPlaying()) return;

                // Verify if any of the dream texts are locked due to unmet global key requirements
                List<DreamTexts.DreamText> unlockedTexts = new List<DreamTexts.DreamText>();
                for (int i = 0; i < __instance.m_texts.Count; i++)
                {
                    DreamTexts.DreamText dt = __instance.m_texts[i];
                    if (dt == null) continue;

                    bool keysMet = true;
                    // Without a ZoneSystem no keys are checked, so every non-null text qualifies.
                    if (ZoneSystem.instance != null)
                    {
                        if (dt.m_trueKeys != null)
                        {
                            for (int j = 0; j < dt.m_trueKeys.Count; j++)
                            {
                                if (!ZoneSystem.instance.GetGlobalKey(dt.m_trueKeys[j])) { keysMet = false; break; }
                            }
                        }
                        if (keysMet && dt.m_falseKeys != null)
                        {
                            for (int j = 0; j < dt.m_falseKeys.Count; j++)
                            {
                                if (ZoneSystem.instance.GetGlobalKey(dt.m_falseKeys[j])) { keysMet = false; break; }
                            }
                        }
                    }

                    if (keysMet)
                    {
                        unlockedTexts.Add(dt);
                    }
                }

                if (unlockedTexts.Count > 0)
                {
                    int randIdx = UnityEngine.Random.Range(0, unlockedTexts.Count);
                    __result = unlockedTexts[randIdx];
                }
            }
            catch { }
        }

        /// <summary>
        /// Registers three console commands each time the terminal initialises: cinematic_queue
        /// lists the story sequence with its state, cinematic_reset clears the watched history, and
        /// cinematic_play plays a named video.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        public static void Terminal_InitTerminal_Postfix()
        {
            try
            {
                new Terminal.ConsoleCommand("cinematic_queue", "Show Citadel Story Cinematics Queue status", (Terminal.ConsoleEvent)delegate (Terminal.ConsoleEventArgs args)
                {
                    Player player = Player.m_localPlayer;
                    if (player == null)
                    {
                        args.Context.AddString("Local player not found.");
                        return;
                    }

                    HashSet<string> watched = GetWatchedCinematics(player);
                    args.Context.AddString("=== Citadel Story Cinematics Queue ===");
                    // foundNext marks the point where sleep would stop; later unwatched scenes
                    // that are unlocked are reported as queued behind it. With intro watched and
                    // blackforest unlocked, blackforest shows as ready and swamp as either queued
                    // or locked.
                    bool foundNext = false;

                    for (int i = 0; i < _storyCinematics.Length; i++)
                    {
                        StoryCinematic sc = _storyCinematics[i];
                        bool isWatched = watched.Contains(sc.Video);
                        if (isWatched)
                        {
                            args.Context.AddString("[X] " + sc.Video + " - " + sc.Description + " (Watched)");
                        }
                        else
                        {
                            bool isUnlocked = false;
                            if (string.IsNullOrEmpty(sc.ReqGlobalKey)) isUnlocked = true;
                            else if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(sc.ReqGlobalKey)) isUnlocked = true;

                            if (!foundNext && isUnlocked)
                            {
                                args.Context.AddString("[>] " + sc.Video + " - " + sc.Description + " (READY: Will play on your next sleep!)");
                                foundNext = true;
                            }
                            else if (!isUnlocked)
                            {
                                args.Context.AddString("[ ] " + sc.Video + " - " + sc.Description + " (Locked: requires '" + sc.ReqGlobalKey + "')");
                                foundNext = true; // sleep stops at the first unwatched scene, so none after it is next
                            }
                            else
                            {
                                args.Context.AddString("[ ] " + sc.Video + " - " + sc.Description + " (Unlocked, queued after earlier scenes)");
                            }
                        }
                    }
                });

                new Terminal.ConsoleCommand("cinematic_reset", "Reset watched story cinematics history", (Terminal.ConsoleEvent)delegate (Terminal.ConsoleEventArgs args)
                {
                    Player player = Player.m_localPlayer;
                    if (player == null)
                    {
                        args.Context.AddString("Local player not found.");
                        return;
                    }

                    // Clear all watched history
                    HashSet<string> empty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Saving the empty set overwrites both stores, so the next sleep starts again
                    // from the first entry.
                    SaveWatchedCinematics(player, empty);
                    args.Context.AddString("Story cinematics history reset! You will re-experience unlocked cinematics upon sleeping in order.");
                });

                new Terminal.ConsoleCommand("cinematic_play", "Play a cinematic video by name", (Terminal.ConsoleEvent)delegate (Terminal.ConsoleEventArgs args)
                {
                    if (args.Length < 2)
                    {
                        args.Context.AddString("Usage: cinematic_play <name>");
                        args.Context.AddString("Available: intro, blackforest, swamp, mountains, plains, mistlands, ashlands, deepnorth, outro, credits");
                        return;
                    }
                    // The name is trimmed and lower-cased before Play; the printed result is
                    // Play's boolean return.
                    string name = args[1].Trim().ToLower();
                    bool success = CinematicsManager.Play(name, null);
                    args.Context.AddString("Playing cinematic: " + name + " (result: " + success + ")");
                });
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CitadelStoryCinematics] Error registering console commands: " + ex);
            }
        }

        // --- Bed Trap Relief ---
        // Allow the local player to leave a spot attached to before this frame (e.g. a bed) with a jump,
        // use or movement key; at a ship's helm the movement keys steer.
        private static bool _bedTrapWasAttached;

        /// <summary>
        /// Each frame for the local player, ends an attachment when jump, use or a movement key is
        /// pressed, but only if the player was already attached on the previous frame, so the press
        /// that started the attachment cannot end it at once. While attached to a ship, W, A, S and
        /// D do not release.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        public static void Player_Update_BedTrapRelief_Postfix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                if (__instance.IsAttached() && _bedTrapWasAttached)
                {
                    bool releaseKey = false;
                    try
                    {
                        // Both the mapped Jump and Use buttons and the raw keys count as a
                        // release.
                        if (ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("Use") || 
                            Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.E) ||
                            (!__instance.IsAttachedToShip() && (Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.A) ||
                            Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.D))))
                        {
                            releaseKey = true;
                        }
                    }
                    catch
                    {
                        // If the mapped-button check throws, only Space and E are accepted.
                        if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.E))
                        {
                            releaseKey = true;
                        }
                    }

                    if (releaseKey)
                    {
                        __instance.AttachStop();
                        // Nudge player up/forward to clear bed collider
                        __instance.transform.position += Vector3.up * 0.45f + __instance.transform.forward * 0.5f;
                    }
                }
                // Recorded after the check on every frame, so attaching on this frame only enables
                // release from the next frame onward.
                _bedTrapWasAttached = __instance.IsAttached();
            }
            catch { }
        }
    }
}
