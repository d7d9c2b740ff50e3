/*
 * Exercises the fish behaviour against the loaded plugin: which fish stay visible, which unowned
 * fish the local client claims, how a harpoon hit pays out, how a held fishing rod keeps fish
 * spawning around the player, and how fish spawners get boosted. Every test starts from Angler,
 * which clears all live fish and spawns a fresh local player. Fish are built by FishObject.
 * Spawning is then driven by advancing Time.time and calling player.Update, or by calling each
 * fish's CustomFixedUpdate directly.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Tests.World;

namespace Tests
{
    public class FishingTests
    {
        /// <summary>
        /// Builds a fish with everything the code under test reaches for: a ZNetView for ownership,
        /// a Fish, a Collider for projectile hits and an ItemDrop whose item carries the object's
        /// own name, so the caught item can be matched by name.
        /// </summary>
        private static GameObject FishObject(string name, Vector3 position, bool prefab = false)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            // A prefab template is left inactive, while a live fish starts active.
            go.SetActive(!prefab);
            go.AddComponent<ZNetView>();
            go.AddComponent<Fish>();
            go.AddComponent<Collider>();
            go.AddComponent<ItemDrop>().m_itemData = Item(name, 0, 0, ItemDrop.ItemData.ItemType.Fish);
            return go;
        }

        private static Player Angler()
        {
            // Loops over a copy, because destroying a fish can take it out of Fish.Instances while
            // the loop runs.
            foreach (Fish fish in Fish.Instances.ToArray()) ZNetScene.instance.Destroy(fish.gameObject);
            return NewLocalPlayer();
        }

        [Fact]
        public void NearFish_StayVisible()
        {
            Angler();
            Fish near = FishObject("Fish1", new Vector3(30f, 0f, 0f)).GetComponent<Fish>();
            Fish far = FishObject("Fish1", new Vector3(100f, 0f, 0f)).GetComponent<Fish>();

            // Both fish ask to be hidden. Only the one at x = 30 is kept visible and the one at x
            // = 100 is not, so the keep-visible distance lies between those two.
            near.SetVisible(false);
            far.SetVisible(false);

            Assert.True(near.m_visible);
            Assert.False(far.m_visible);
        }

        [Fact]
        public void NearUnownedFish_AreClaimed()
        {
            Angler();
            ZDO near = FishObject("Fish1", new Vector3(20f, 0f, 0f)).GetComponent<ZNetView>().GetZDO();
            ZDO others = FishObject("Fish1", new Vector3(0f, 0f, 20f)).GetComponent<ZNetView>().GetZDO();
            ZDO far = FishObject("Fish1", new Vector3(60f, 0f, 0f)).GetComponent<ZNetView>().GetZDO();
            // Owner 0 marks a ZDO nobody owns. The fish owned by 99 checks that a fish already
            // held by another peer is left alone.
            near.m_owner = 0L;
            others.m_owner = 99L;
            far.m_owner = 0L;

            // One 0.02 s fixed step is enough to claim: the unowned fish at 20 units becomes ours,
            // the one at 60 stays unowned.
            foreach (Fish fish in Fish.Instances) fish.CustomFixedUpdate(0.02f);

            Assert.Equal(ZDOMan.instance.GetMyID(), near.m_owner);
            Assert.Equal(99L, others.m_owner);
            Assert.Equal(0L, far.m_owner);
        }

        [Fact]
        public void HitFish_GoesToTheProjectilesOwner()
        {
            Player owner = Angler();
            NewLocalPlayer("Other");
            GameObject fish = FishObject("Fish3", new Vector3(10f, 0f, 0f));
            Projectile harpoon = new GameObject("harpoon").AddComponent<Projectile>();
            // The harpoon is owned by the first player, although a second local player named Other
            // is spawned after it.
            harpoon.Setup(owner);

            harpoon.OnHit(fish.GetComponent<Collider>(), fish.transform.position, true, Vector3.up);

            // The fish lands as exactly one item in the owner's inventory and is removed from the
            // world.
            Assert.Equal("Fish3", Assert.Single(owner.GetInventory().GetAllItems()).m_shared.m_name);
            Assert.Empty(Fish.Instances);
        }

        [Fact]
        public void FishingRod_KeepsAFishFieldAhead()
        {
            Player player = Angler();
            foreach (string name in new[] { "Fish1", "Fish2" })
                if (ZNetScene.instance.GetPrefab(name) == null) ZNetScene.instance.m_prefabs.Add(FishObject(name, Vector3.zero, true));
            player.transform.position = new Vector3(0f, 30f, 0f);
            player.RightItem = Item("$item_fishingrod", 0, 0, ItemDrop.ItemData.ItemType.Tool);
            // With the ground at the player's own height of 30, a 3.1 s step with the rod held
            // spawns nothing. Dropping the ground to 20 in the next step does spawn a fish.
            ZoneSystem.instance.m_groundHeight = 30f;
            Time.time += 3.1f;
            player.Update();
            Assert.Empty(Fish.Instances);

            ZoneSystem.instance.m_groundHeight = 20f;
            Time.time += 3.1f;
            player.Update();
            Fish first = Assert.Single(Fish.Instances);
            Vector3 p = first.transform.position;
            // The fish's height is replaced with 30 so that only horizontal distance counts. The
            // fish must sit 8 to 20 units from the player and between heights 28 and 29.6.
            float ahead = Vector3.Distance(new Vector3(p.x, 30f, p.z), player.transform.position);
            Assert.InRange(ahead, 8f, 20f);
            Assert.InRange(p.y, 28f, 29.6f);
            Assert.Contains(first.gameObject.name, new[] { "Fish1", "Fish2" });
            // Only 1 s after the last spawn, no second fish appears, so the spawn interval is
            // longer than 1 s.
            Time.time += 1f;
            player.Update();
            Assert.Single(Fish.Instances);

            // Eight more 3.1 s steps would give 1 + 8 = 9 fish, but the count stops at 6.
            for (int i = 0; i < 8; i++)
            {
                Time.time += 3.1f;
                player.Update();
            }
            Assert.Equal(6, Fish.Instances.Count);

            // Moving the player 200 units along z removes the first fish. At most one fish,
            // spawned near the new spot, may remain.
            player.transform.position = new Vector3(0f, 30f, 200f);
            Time.time += 3.1f;
            player.Update();
            Assert.DoesNotContain(first, Fish.Instances);
            Assert.True(Fish.Instances.Count <= 1);

            player.RightItem = null;
            // With the rod put away and 151 s passed, every remaining fish is gone.
            Time.time += 151f;
            player.Update();
            Assert.Empty(Fish.Instances);
        }

        [Fact]
        public void FishSpawners_AreBoostedOnce()
        {
            // Reading LoadLog makes sure the plugin has loaded before the spawner runs.
            _ = LoadLog;
            SpawnSystem.SpawnData fish = new SpawnSystem.SpawnData { m_prefab = FishObject("Fish1", Vector3.zero, true) };
            SpawnSystem.SpawnData wolf = new SpawnSystem.SpawnData { m_prefab = new GameObject("Wolf") };
            SpawnSystemList list = new SpawnSystemList();
            list.m_spawners.AddRange(new[] { fish, wolf });
            SpawnSystem system = new GameObject("spawner").AddComponent<SpawnSystem>();
            system.m_spawnLists.Add(list);

            system.UpdateSpawning();

            // The fish entry is rewritten to 25 max, 10 s interval, 80 chance, groups of 3 to 7
            // within radius 8. The wolf entry keeps the values it was created with.
            Assert.Equal((25, 10f, 80f, 3, 7, 8f), (fish.m_maxSpawned, fish.m_spawnInterval, fish.m_spawnChance, fish.m_groupSizeMin, fish.m_groupSizeMax, fish.m_groupRadius));
            Assert.Equal((1, 4f, 100f, 1, 1, 3f), (wolf.m_maxSpawned, wolf.m_spawnInterval, wolf.m_spawnChance, wolf.m_groupSizeMin, wolf.m_groupSizeMax, wolf.m_groupRadius));

            // After a manual reset to 1 the second UpdateSpawning leaves it at 1, so each
            // SpawnData is boosted only once.
            fish.m_maxSpawned = 1;
            system.UpdateSpawning();
            Assert.Equal(1, fish.m_maxSpawned);
        }
    }
}
