/*
 * Harmony prefixes on the ZRpc and ZNetView Deserialize overloads replace their argument reading.
 * Read clears one shared list, puts the caller value (a ZRpc or a long) first, lets the
 * list-taking ZRpc.Deserialize overload append the package values, then copies the list into the
 * result array. When the setting is off, or a read is already in progress, the prefix returns true
 * and the original method runs. The finally block always empties the list and clears the busy
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace BelriRio
{
    // List<object> for the RPC arguments this machine reads from a package, on the two
    // methods that call it and nothing else.
    [HarmonyPatch]
    internal static class RpcArgumentList
    {
        /// <summary>
        /// Assigned by InitConfig, which must run before either patch fires because Read
        /// dereferences it.
        /// </summary>
        internal static ConfigEntry<bool> ConfigEnabled = null!;
        private static bool s_busy;

        internal static void InitConfig(ConfigFile config)
        {
            ConfigEnabled = config.Bind("02 - Client Performance", "Reuse RPC Argument Lists", true,
                Cfg.Adv("Reading the values each network message carries reuses one list instead of building a new one per message. The values read are the same."));
        }

        private static readonly List<object> s_list = new List<object>(8);

        [HarmonyPatch(typeof(ZRpc), nameof(ZRpc.Deserialize),
            new Type[] { typeof(ZRpc), typeof(ParameterInfo[]), typeof(ZPackage) })]
        [HarmonyPrefix]
        private static bool Direct(ZRpc rpc, ParameterInfo[] paramInfo, ZPackage pkg, ref object[] __result)
        {
            return Read(rpc, paramInfo, pkg, ref __result);
        }

        [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Deserialize),
            new Type[] { typeof(long), typeof(ParameterInfo[]), typeof(ZPackage) })]
        [HarmonyPrefix]
        private static bool Routed(long callerID, ParameterInfo[] paramInfo, ZPackage pkg, ref object[] __result)
        {
            return Read(callerID, paramInfo, pkg, ref __result);
        }

        /// <summary>
        /// Returning false skips the patched method, so the array placed in result becomes its
        /// return value.
        /// </summary>
        private static bool Read(object? first, ParameterInfo[] paramInfo, ZPackage pkg, ref object[] result)
        {
            if (!ConfigEnabled.Value || s_busy)
            {
                return true;
            }

            s_busy = true;
            List<object> args = s_list;
            try
            {
                args.Clear();
                args.Add(first!);
                ZRpc.Deserialize(paramInfo, pkg, ref args);
                // ToArray copies, so the returned array does not share storage with the list that
                // is cleared below.
                result = args.ToArray();
            }
            finally
            {
                // Runs even when reading throws, so the shared list releases its references and
                // later reads are not stuck on s_busy.
                s_list.Clear();
                s_busy = false;
            }
            return false;
        }
    }
}
