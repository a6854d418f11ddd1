using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    // The server create queue's create step: each create is timed, and an object is created only
    // while its prefab's usual cost still fits the pass's budget. While the server simulates, it
    // also keeps loaded the zones it simulates, so that their objects can be created.
    internal static class ServerCreateStep
    {
        // Per prefab: the recent cost of one create, in Stopwatch ticks.
        private static readonly Dictionary<int, long> s_cost = new Dictionary<int, long>();
        private static readonly Action<ZoneSystem, Vector3> s_createLocalZones =
            AccessTools.MethodDelegate<Action<ZoneSystem, Vector3>>(AccessTools.Method(typeof(ZoneSystem), "CreateLocalZones"));

        // The game's own zone loading, which covers its active area around a point, run with that
        // area widened to the pass's radius around each peer, keep-alive point and test area.
        // Zones no source keeps any more unload as the game unloads any zone. Run by the server's
        // create step, before it creates.
        internal static void LoadSimulatedZones(ZoneSystem zones)
        {
            int area = zones.m_activeArea;
            zones.m_activeArea = Mathf.Max(area, ServerAuthorityPatches.ExtendedZoneRadius());
            try
            {
                foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                    if (peer.IsReady())
                        s_createLocalZones(zones, peer.GetRefPos());
                foreach (Vector3 point in CompanionKeepAlive.Points)
                    s_createLocalZones(zones, point);
                foreach (Vector3 point in SssTestAreas.Points)
                    s_createLocalZones(zones, point);
            }
            finally
            {
                zones.m_activeArea = area;
            }
        }

        internal static bool ServerHelpersReady()
        {
            return ZNet.instance != null && ZDOMan.instance != null && ZoneSystem.instance != null && ZNetScene.instance != null;
        }

        // A pass always makes progress: its first create fits whatever time has gone.
        internal static bool ServerFits(ZDO zdo, int created, long elapsedTicks, long budgetTicks)
        {
            if (created == 0)
                return true;
            s_cost.TryGetValue(zdo.m_prefab, out long cost);
            return elapsedTicks + cost <= budgetTicks;
        }

        internal static GameObject ServerTimedCreate(ZNetScene scene, ZDO zdo, Stopwatch sw)
        {
            int prefab = zdo.m_prefab;
            long start = sw.ElapsedTicks;
            GameObject go = scene.CreateObject(zdo);
            long took = sw.ElapsedTicks - start;
            // A running average: one slow create does not hold its prefab back for good.
            s_cost[prefab] = s_cost.TryGetValue(prefab, out long had) ? (had * 3 + took) / 4 : took;
            return go;
        }
    }

    // Another mod that schedules object creation itself, known by its plugin GUID in the
    // chainloader's table: while it is loaded the server create queue stands down. Nothing in this
    // program names that GUID, so PluginGuid is a neutral placeholder for it.
    internal static class CommunityPatchCompat
    {
        internal const string PluginGuid = "placeholder.object-creation-scheduler";

        internal static bool SchedulesObjectCreation => Chainloader.PluginInfos.ContainsKey(PluginGuid);
    }
}
