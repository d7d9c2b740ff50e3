// Stand-in for PieceManager, a helper that other mods ship: on load it patches
// PieceTable.UpdateAvailable under its own Harmony id, and it takes the server's admin answer.
using BepInEx;
using HarmonyLib;

namespace PieceManager
{
    [BepInPlugin("org.bepinex.helpers.PieceManager", "PieceManager", "1.0.0")]
    public class PieceManagerLoader : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("org.bepinex.helpers.PieceManager").Patch(AccessTools.Method(typeof(PieceTable), "UpdateAvailable"), postfix: new HarmonyMethod(typeof(PieceManagerLoader), nameof(UpdateAvailable_Postfix)));
        }

        // Drops the pieces that the server's admin settings hide.
        private static void UpdateAvailable_Postfix(PieceTable __instance)
        {
            if (!RegisterClientRPCPatch.IsAdmin) __instance.m_availablePieces.RemoveAll(piece => piece != null && piece.gameObject.name.StartsWith("admin_"));
        }
    }

    public static class RegisterClientRPCPatch
    {
        public static bool IsAdmin;

        public static void RPC_InitialAdminSync(long sender, ZPackage package)
        {
            IsAdmin = package.GetArray().Length > 0 && package.GetArray()[0] == 1;
        }
    }
}
