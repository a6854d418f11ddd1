using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriRio
{
    // Owner side: listed objects write their transform to the ZDO at most N times a second. Its
    // OwnerSync prefix is the one ZSyncHookGate attaches while any of the gate's roles is on.
    internal static class TransformWriteRate
    {
        internal static ConfigEntry<bool> ConfigEnabled;
        internal static ConfigEntry<string> ConfigPrefabs;
        internal static ConfigEntry<float> ConfigWritesPerSecond;

        // This program has no floating-item deadband.
        internal static bool FloatOn => false;

        private sealed class Stamp { public float At = float.NegativeInfinity; }
        private static readonly ConditionalWeakTable<ZSyncTransform, Stamp> s_last = new ConditionalWeakTable<ZSyncTransform, Stamp>();
        private static readonly HashSet<int> s_prefabs = new HashSet<int>();
        private static string s_parsed;

        internal static void InitConfig(ConfigFile config)
        {
            ConfigEnabled = config.Bind("04 - Networking", "Limit Transform Write Rate", false,
                Cfg.Adv("The objects named in Transform Write Rate Objects that you run send their position and rotation at most Transform Writes Per Second times a second. Less traffic from busy objects; others see them move in coarser steps."));
            ConfigPrefabs = config.Bind("04 - Networking", "Transform Write Rate Objects", "",
                Cfg.Adv("Prefab names, separated by commas, held to Transform Writes Per Second by Limit Transform Write Rate."));
            ConfigWritesPerSecond = config.Bind("04 - Networking", "Transform Writes Per Second", 10f,
                Cfg.Adv("With Limit Transform Write Rate: position and rotation writes per second of each listed object; 0 turns the limit off.", new AcceptableValueRange<float>(0f, 50f)));
        }

        private static bool Listed(ZDO zdo)
        {
            string list = ConfigPrefabs.Value;
            if (list != s_parsed)
            {
                s_parsed = list;
                s_prefabs.Clear();
                foreach (string name in list.Split(','))
                    if (name.Trim().Length > 0)
                        s_prefabs.Add(name.Trim().GetStableHashCode());
            }
            return s_prefabs.Contains(zdo.GetPrefab());
        }

        // False skips the write: too soon for a listed object, or idle creature jitter.
        private static bool OwnerSync_Prefix(ZSyncTransform __instance, ZNetView ___m_nview, Rigidbody ___m_body)
        {
            if (___m_nview == null || !___m_nview.IsOwner())
                return true;
            Stamp stamp = null;
            float rate = ConfigWritesPerSecond.Value;
            if (ConfigEnabled.Value && rate > 0f && Listed(___m_nview.GetZDO()))
            {
                stamp = s_last.GetOrCreateValue(__instance);
                if (Time.time - stamp.At < 1f / rate)
                    return false;
            }
            if (IdleCreatureDeadband.Skip(__instance, ___m_body, ___m_nview, true))
                return false;
            if (stamp != null)
                stamp.At = Time.time;
            return true;
        }
    }

    // This program has no remote-motion smoothing: both entries stay unbound, which reads as off.
    internal static class RemoteMotion
    {
        internal static ConfigEntry<bool> ConfigEnabled;
        internal static ConfigEntry<bool> ConfigSendStamps;
    }

    internal static class OwnershipHandoffPatches
    {
        // Attached by ZSyncHookGate.RefreshHandoff while there are peers; no hand-off step of its
        // own here, so the game's method runs.
        private static bool ZSyncTransform_CustomFixedUpdate_Prefix() => true;
    }
}
