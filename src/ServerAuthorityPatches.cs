using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    // Server-side simulation: with "Server-Side Simulation" on, a dedicated server creates the
    // objects around every connected player (and around the keep-alive points and test areas), as
    // a player's game does around itself, so that it can run them. The game's create/destroy step
    // is replaced: the event-driven create queue (ServerStream) runs it when on, otherwise the full
    // pass below collects every source's area, creates what is in it and removes the rest.
    [HarmonyPatch]
    internal static class ServerAuthorityPatches
    {
        // How far ahead a moving player's reference position is taken, and the speed above which a
        // move is a teleport rather than motion.
        private const float LeadSeconds = 1f;
        private const float MaxSpeed = 30f;
        // A player whose position has not changed for this long stands still.
        private const float StillSeconds = 1f;

        internal static ConfigEntry<bool> ConfigOrphanPrune;

        internal static readonly List<ZDO> _cdoNearScratch = new List<ZDO>();
        internal static readonly List<ZDO> _cdoDistantScratch = new List<ZDO>();
        private static readonly List<Vector2s> s_sources = new List<Vector2s>(8);
        private static readonly HashSet<ZDO> s_seen = new HashSet<ZDO>();
        private static readonly List<ZDO> s_found = new List<ZDO>();
        private static readonly List<ZDO> s_foundDistant = new List<ZDO>();
        private static readonly List<ZDO> s_near = new List<ZDO>();
        private static readonly List<ZDO> s_orphans = new List<ZDO>();

        private sealed class Motion
        {
            internal bool Seen;
            internal Vector3 Pos, Velocity;
            internal float At;
        }

        private static readonly ConditionalWeakTable<ZNetPeer, Motion> s_motion = new ConditionalWeakTable<ZNetPeer, Motion>();

        internal static void InitConfig(ConfigFile config)
        {
            ConfigOrphanPrune = config.Bind("10 - Server Authority", "Server Drops Destroyed Instances", true,
                Cfg.Adv("With Server-Side Simulation: entries of the server's instance table whose object was already destroyed are dropped instead of failing each removal."));
        }

        private static bool s_simWasActive;

        // The OwnerSync gate's "SSS rescue" role follows the simulation: it is told when the
        // simulation starts or stops, here or when the server's session ends.
        internal static void FollowSimulation(string why)
        {
            if (SimulationActive == s_simWasActive)
                return;
            s_simWasActive = !s_simWasActive;
            ZSyncHookGate.Refresh(why + " " + (s_simWasActive ? "on" : "off"));
        }

        internal static bool SimulationActive =>
            BelriRio.ConfigEnableServerAuthority != null && BelriRio.ConfigEnableServerAuthority.Value
            && ZNet.instance != null && ZNet.instance.IsDedicated();

        // Players may be granted up to the server's ceiling, so the server simulates as far as that.
        internal static int ExtendedZoneRadius()
        {
            int near = SimDistance.Near();
            int level = ServerSimCeiling.ConfigLevel != null ? ServerSimCeiling.ConfigLevel.Value : -1;
            return level < 0 ? near : Mathf.Max(near, SimulationDistance.GetSimulationDistance(level).NearSimulationDistance);
        }

        // The peer's reference position, ahead by its motion between the last two it sent.
        internal static Vector3 GetPredictedRefPos(ZNetPeer peer)
        {
            Vector3 pos = peer.GetRefPos();
            float now = Time.time;
            Motion m = s_motion.GetOrCreateValue(peer);
            if (!m.Seen || pos != m.Pos)
            {
                float dt = now - m.At;
                Vector3 v = m.Seen && dt > 0f ? (pos - m.Pos) / dt : Vector3.zero;
                m.Velocity = v.magnitude > MaxSpeed ? Vector3.zero : v;
                m.Pos = pos;
                m.At = now;
                m.Seen = true;
            }
            else if (now - m.At > StillSeconds)
            {
                m.Velocity = Vector3.zero;
            }
            return pos + m.Velocity * LeadSeconds;
        }

        internal static bool OrphanPruneEnabled() => ConfigOrphanPrune == null || ConfigOrphanPrune.Value;

        internal static void PruneOrphanInstances(ZNetScene scene)
        {
            s_orphans.Clear();
            foreach (KeyValuePair<ZDO, ZNetView> kv in scene.m_instances)
                if (kv.Value == null)
                    s_orphans.Add(kv.Key);
            foreach (ZDO zdo in s_orphans)
                scene.m_instances.Remove(zdo);
            LoggerOptions.LogDebug("[SSS] dropped " + s_orphans.Count + " instance entr(ies) whose object was already destroyed");
            s_orphans.Clear();
        }

        // One collect over every source's area: the near objects of all of them, then the distant
        // objects that are near to none.
        internal static void CollectZdosFromAllPeerActiveAreas(SimulationDistance sd)
        {
            s_sources.Clear();
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                if (peer.IsReady())
                    s_sources.Add(ObberioRing.Sector(GetPredictedRefPos(peer)));
            foreach (Vector3 point in SssTestAreas.Points)
                s_sources.Add(ObberioRing.Sector(point));
            foreach (Vector3 point in CompanionKeepAlive.Points)
                s_sources.Add(ObberioRing.Sector(point));

            _cdoNearScratch.Clear();
            _cdoDistantScratch.Clear();
            s_seen.Clear();
            s_foundDistant.Clear();
            foreach (Vector2s source in s_sources)
            {
                s_found.Clear();
                ZDOMan.instance.FindSectorObjects(source, sd, s_found, s_foundDistant);
                foreach (ZDO zdo in s_found)
                    if (s_seen.Add(zdo))
                        _cdoNearScratch.Add(zdo);
            }
            foreach (ZDO zdo in s_foundDistant)
                if (s_seen.Add(zdo))
                    _cdoDistantScratch.Add(zdo);
        }

        // The server's create/destroy step, while it simulates.
        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        [HarmonyPrefix]
        private static bool CreateDestroyObjects(ZNetScene __instance)
        {
            // Only a dedicated server simulates, so only its pass tells the gate of a change.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
                FollowSimulation("Server-Side Simulation");
            if (!SimulationActive || !ServerCreateStep.ServerHelpersReady())
                return true;
            ServerCreateStep.LoadSimulatedZones(ZoneSystem.instance);
            if (ServerStream.Enabled && ServerStream.Pass(__instance))
                return false;
            FullPass(__instance);
            return false;
        }

        private static void FullPass(ZNetScene scene)
        {
            CollectZdosFromAllPeerActiveAreas(SimDistance.Widened(ExtendedZoneRadius()));
            bool quiet = SssQuietPass.WasQuiet(s_sources);
            // Pieces far from everything simulated stay data ("Server Builds Pieces Only Where It
            // Simulates"); BeginPass finds the setting off and LeaveOut then leaves nothing out.
            ServerStaticPieces.BeginPass(_cdoNearScratch, CompanionKeepAlive.Points, SssTestAreas.Points);
            s_near.Clear();
            foreach (ZDO zdo in _cdoNearScratch)
                if (!ServerStaticPieces.LeaveOut(zdo, scene))
                    s_near.Add(zdo);
            int created = Create(scene, s_near) + Create(scene, _cdoDistantScratch);

            int before = scene.m_instances.Count;
            try
            {
                scene.RemoveObjects(s_near, _cdoDistantScratch);
            }
            catch (NullReferenceException) when (OrphanPruneEnabled())
            {
                PruneOrphanInstances(scene);
                scene.RemoveObjects(s_near, _cdoDistantScratch);
            }
            SssQuietPass.PassDone(quiet, created, before - scene.m_instances.Count);
            ServerStaticPieces.Report(scene.m_instances.Count);
        }

        // Objects wait until their zone is ready for them.
        private static int Create(ZNetScene scene, List<ZDO> zdos)
        {
            int created = 0;
            foreach (ZDO zdo in zdos)
            {
                if (zdo.Created || !zdo.IsValid() || !ZoneSystem.instance.IsZoneReadyForType(zdo.GetSector(), zdo.Type))
                    continue;
                if (scene.CreateObject(zdo) != null)
                    created++;
            }
            return created;
        }
    }

    // This program has no server test areas; the list stays empty.
    internal static class SssTestAreas
    {
        internal static readonly List<Vector3> Points = new List<Vector3>();
    }
}
