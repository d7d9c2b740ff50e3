// Stand-in for the ChebsNecromancy mod: its plugin class, whose Awake lambda has a compiler-made
// name that C# source can't declare (emitted here when the mod loads), and its phylacteries, which
// are network objects with a "creator" and fuel, checked over an RPC.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using HarmonyLib;

namespace ChebsNecromancy
{
    [BepInPlugin("com.chebgonaz.ChebsNecromancy", "ChebsNecromancy", "1.0.0")]
    public class ChebsNecromancyLoader : BaseUnityPlugin
    {
        // ChebsNecromancy.BasePlugin, with "<Awake>b__43_0" counting its runs in the static field "Runs".
        public static Type BasePlugin;

        private void Awake()
        {
            AssemblyBuilder assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("ChebsNecromancy"), AssemblyBuilderAccess.Run);
            TypeBuilder type = assembly.DefineDynamicModule("ChebsNecromancy").DefineType("ChebsNecromancy.BasePlugin", TypeAttributes.Public);
            FieldBuilder runs = type.DefineField("Runs", typeof(int), FieldAttributes.Public | FieldAttributes.Static);
            ILGenerator il = type.DefineMethod("<Awake>b__43_0", MethodAttributes.Private | MethodAttributes.HideBySig, typeof(void), Type.EmptyTypes).GetILGenerator();
            il.Emit(OpCodes.Ldsfld, runs);
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Stsfld, runs);
            il.Emit(OpCodes.Ret);
            BasePlugin = type.CreateType();
        }
    }

    // The RPC helper that the mod sends with; it keeps what it sent.
    public class CustomRPC
    {
        public readonly List<KeyValuePair<long, ZPackage>> Sent = new List<KeyValuePair<long, ZPackage>>();

        public void SendPackage(long target, ZPackage package) => Sent.Add(new KeyValuePair<long, ZPackage>(target, package));
    }
}

namespace ChebsNecromancy.Structures
{
    public class Phylactery
    {
        public static readonly int PhylacteryHash = "ChebGonaz_Phylactery".GetStableHashCode();
        public static CustomRPC PhylacteryCheckRPC = new CustomRPC();
        public static string LastLocation;

        public static bool PhylacteryZDOHasFuel(ZDO zdo) => zdo.GetLong("fuel") > 0L;

        public static void RemoveFuelFromPhylactery(ZDO zdo) => zdo.Set("fuel", Math.Max(0L, zdo.GetLong("fuel") - 1L));

        public static void ReceivePhylacteryLocation(string message, long sender) => LastLocation = message;

        // "CG_1 <creator>" asks where that creator's fuelled phylactery is, "CG_3 <creator>" burns its
        // fuel, "CG_2..." is the answer. Walks every network object, one a frame.
        public static IEnumerator PhylacteryCheckRPCServerReceive(long sender, ZPackage package)
        {
            string message = Encoding.UTF8.GetString(package.GetArray());
            if (message.StartsWith("CG_2"))
            {
                ReceivePhylacteryLocation(message, sender);
                yield break;
            }
            string[] parts = message.Split(' ');
            if (parts.Length < 2 || !long.TryParse(parts[1], out long creator)) yield break;
            string reply = "CG_2";
            foreach (ZDO zdo in Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<Dictionary<ZDOID, ZDO>>().Values)
            {
                yield return null;
                if (zdo.GetPrefab() != PhylacteryHash || zdo.GetLong("creator") != creator) continue;
                if (message.StartsWith("CG_3")) RemoveFuelFromPhylactery(zdo);
                else if (PhylacteryZDOHasFuel(zdo)) reply = "CG_2" + zdo.GetPosition();
            }
            if (message.StartsWith("CG_1")) PhylacteryCheckRPC.SendPackage(sender, new ZPackage(Encoding.UTF8.GetBytes(reply)));
        }
    }
}
