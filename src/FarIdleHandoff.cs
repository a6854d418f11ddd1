/*
 * Connects this mod to an outside API, whose type is found by its full name through reflection
 * over the loaded assemblies. After ZNetScene.Awake, it registers a keep-alive test under a fixed
 * key. ForwardSkip and ForwardRemove pass creature skip registrations through, keyed by owner
 * name. When the API type or method can't be found, each path logs or returns false rather than
 * throwing.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    /// <summary>
    /// Hands far idle creature ticking to the FiresFixes API, reached by reflection:
    /// registers the companion keep-alive areas with it and forwards creature skip
    /// registrations to it.
    /// </summary>
    [HarmonyPatch]
    internal static class FarIdleHandoff
    {
        private const string ApiType = "FiresFixes.Api.FixesApi";
        private static bool s_registered;

        /// <summary>
        /// Returns the method from the first assembly that defines the type, or null if none does
        /// or no overload matches the given argument types; the search is repeated on every call.
        /// </summary>
        private static MethodInfo Find(string name, params Type[] args)
        {
            // Look the API type up in every loaded assembly.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.GetType(ApiType, false);
                if (t != null) return AccessTools.Method(t, name, args);
            }
            return null;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void RegisterKeepAlive()
        {
            if (s_registered) return;
            // The flag is set before the lookup and the call, so a missing API or a failed
            // registration is not retried when Awake runs again.
            s_registered = true;
            MethodInfo register = Find("RegisterAreaKeepAlive", typeof(string), typeof(Func<Vector3, bool>));
            if (register == null)
            {
                LoggerOptions.LogInfo("[FarIdle] FiresFixes' keep-alive API is not here: far idle creature ticks are not running");
                return;
            }
            // A position is kept alive while a companion keep-alive covers its sector within near distance.
            Func<Vector3, bool> covers = p => CompanionKeepAlive.Covers(ObberioRing.Sector(p), SimDistance.Near());
            // A failure inside the invoked method arrives wrapped by reflection, which is why the
            // handler below reports the inner exception when there is one.
            try { register.Invoke(null, new object[] { "ValleNia", covers }); }
            catch (Exception ex)
            {
                LoggerOptions.LogWarning("[FarIdle] registering keep-alive areas with FiresFixes threw: "
                    + (ex.InnerException ?? ex).Message);
                return;
            }
            LoggerOptions.LogInfo("[FarIdle] companion keep-alive areas registered with FiresFixes, which runs far idle creature ticks");
        }

        internal static bool ForwardSkip(string owner, Func<Character, bool> test)
        {
            MethodInfo f = Find("RegisterCreatureSkip", typeof(string), typeof(Func<Character, bool>));
            if (f == null)
            {
                LoggerOptions.LogDebug("[FarIdle] RegisterFarIdleSkip from " + owner + ": FiresFixes is not here, so nothing is slowed");
                return false;
            }
            // Callers get false both when the API is absent and when it returns false.
            return (bool)f.Invoke(null, new object[] { owner, test });
        }

        internal static bool ForwardRemove(string owner)
        {
            MethodInfo f = Find("UnregisterCreatureSkip", typeof(string));
            // The invoke runs only when the method was found.
            return f != null && (bool)f.Invoke(null, new object[] { owner });
        }
    }
}
