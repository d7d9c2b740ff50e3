// Stand-in for the FishTrap mod: on load it patches PieceTable.UpdateAvailable under its own
// Harmony id; its traps catch a fish every interval.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FishTrap
{
    [BepInPlugin("RustyMods.FishTrap", "FishTrap", "1.0.0")]
    public class FishTrapLoader : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("RustyMods.FishTrap").Patch(AccessTools.Method(typeof(PieceTable), "UpdateAvailable"), prefix: new HarmonyMethod(typeof(FishTrapLoader), nameof(UpdateAvailable_Prefix)));
        }

        // Keeps the trap piece available once the player knows fishing.
        private static void UpdateAvailable_Prefix(HashSet<string> knownRecipes)
        {
            knownRecipes?.Add("fish_trap");
        }
    }
}

namespace FishTrap.Solution
{
    public class FishTrap : MonoBehaviour
    {
        public float m_catchInterval = 60f;
        public float m_nextCatch;
        public int m_caught;

        public void Update()
        {
            if (Time.time < m_nextCatch) return;
            m_caught++;
            m_nextCatch = Time.time + m_catchInterval;
        }
    }
}
