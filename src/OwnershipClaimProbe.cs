/*
 * Wraps ZDO.SetOwner in a Harmony prefix and postfix. The prefix records the previous owner in
 * __state, and Harmony passes that value to the postfix. On a client only, the postfix logs when
 * this session newly takes ownership of an untamed creature, along with a short call chain.
 * s_logged deduplicates and caps the log by prefab hash, and s_isCreature caches the per-prefab
 * creature check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    /// <summary>
    /// Diagnostic only, and off unless debug logging is on: logs the call stack when
    /// this client takes ownership of an untamed creature, once per creature prefab
    /// and for at most 24 prefabs.
    /// </summary>
    [HarmonyPatch]
    internal static class OwnershipClaimProbe
    {
        private static readonly HashSet<int> s_logged = new HashSet<int>();
        private static readonly Dictionary<int, bool> s_isCreature = new Dictionary<int, bool>();

        [HarmonyPatch(typeof(ZDO), "SetOwner")]
        [HarmonyPrefix]
        private static void Before(ZDO __instance, long uid, out long __state)
        {
            // A null instance records 0, which the postfix reports as "nobody".
            __state = __instance != null ? __instance.GetOwner() : 0L;
        }

        [HarmonyPatch(typeof(ZDO), "SetOwner")]
        [HarmonyPostfix]
        private static void After(ZDO __instance, long uid, long __state)
        {
            if (!LoggerOptions.DebugEnabled || __instance == null || s_logged.Count >= 24) return;
            // Skips logging when uid is 0, when ownership goes to another session, or when this
            // session already owned the object, since none of these is a new claim by this client.
            if (ZNet.instance == null || ZNet.instance.IsServer()
                || uid == 0L || uid != ZDOMan.GetSessionID() || __state == uid) return;
            int hash = __instance.m_prefab;
            if (s_logged.Contains(hash) || !IsCreature(hash) || __instance.GetBool(ZDOVars.s_tamed, false)) return;
            // The prefab is recorded only after passing every filter, so tamed or non-creature
            // objects never use up one of the slots.
            s_logged.Add(hash);

            // Skip this postfix and SetOwner itself.
            var trace = new StackTrace(2, false);
            var sb = new StringBuilder();
            // At most 8 frames are read; frames whose method is null are skipped but still count
            // toward the 8.
            for (int i = 0; i < trace.FrameCount && i < 8; i++)
            {
                MethodBase m = trace.GetFrame(i).GetMethod();
                if (m == null) continue;
                // Frames Foo.A then Bar.B give "Foo.A < Bar.B", with the nearest caller first and
                // no separator before the first entry.
                sb.Append(sb.Length == 0 ? "" : " < ").Append(m.DeclaringType != null ? m.DeclaringType.Name + "." : "").Append(m.Name);
            }
            // The previous owner is shown as 0 for nobody, as the server when it matches the
            // server peer's uid, and otherwise as the peer number.
            string was = __state == 0L ? "nobody" :
                (ZNet.instance.GetServerPeer() != null && __state == ZNet.instance.GetServerPeer().m_uid ? "the server" : "peer " + __state);
            LoggerOptions.LogDebug("[OwnerClaim] this game took " + Name(hash) + " (owner was " + was + "): " + sb);
        }

        private static bool IsCreature(int h)
        {
            // Results are cached for each hash, negative ones included.
            if (s_isCreature.TryGetValue(h, out bool c)) return c;
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(h) : null;
            // A creature prefab has a Character component but no Player component.
            c = p != null && p.GetComponent<Character>() != null && p.GetComponent<Player>() == null;
            s_isCreature[h] = c;
            return c;
        }

        private static string Name(int h)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(h) : null;
            // Falls back to the numeric hash when the prefab cannot be resolved.
            return p != null ? p.name : h.ToString();
        }
    }
}
