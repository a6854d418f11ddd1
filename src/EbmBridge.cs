using System;
using System.Reflection;
using HarmonyLib;

namespace BelriRio
{
    // Passes calls on to EBM's API, reached by reflection; nothing happens when EBM is not loaded.
    internal static class EbmBridge
    {
        private const string ApiType = "Ebm.EbmApi";

        internal static void Call(string method, Type[] types, object[] args)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.GetType(ApiType, false);
                if (t == null) continue;
                // The first assembly defining the type wins; without this exact overload nothing is called.
                MethodInfo m = AccessTools.Method(t, method, types);
                if (m == null) return;
                try { m.Invoke(null, args); }
                catch (Exception e)
                {
                    LoggerOptions.LogDebug("[DistantPrefabs] EBM's " + method + " threw: " + (e.InnerException ?? e).Message);
                }
                return;
            }
        }
    }
}
