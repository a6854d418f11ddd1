using HarmonyLib;

namespace BelriRio
{
    // The plug-in's session hooks: one patch per game method, each calling the entry methods of
    // every class that needs that moment.
    internal static class SessionHooks
    {
        // The world or the connection ends: each class drops its per-session state.
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        internal static class NetShutdown
        {
            private static void Postfix()
            {
                FightNet.OnShutdown();
                PeerStalls.OnShutdown();
                TerrainRebuildSpread.Clear();
                OwnerSafeRevisions.Clear();
                PendingServerKeys.Clear();
                ServerStream.OnShutdown();
                if (ServerClientUtils.ZNetIsDedicated())
                    LoggerOptions.LogDebug("[SSS] quiet pass: " + SssQuietPass.TakeSummary());
                ServerSweep.OnShutdown();
                IdleCreatureDeadband.OnShutdown();
                ObberioVersionGate.OnShutdown();
                PortalAhead.OnShutdown();
                CreatureOwnership.OnShutdown();
                OwnershipSteady.OnShutdown();
                GhostOwner.OnShutdown();
                ResourceOwnership.OnShutdown();
            }
        }

        // ZNet is gone: the session's simulation has ended with it.
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        internal static class NetDestroyed
        {
            private static void Postfix()
            {
                ServerAuthorityPatches.FollowSimulation("session end: Server-Side Simulation");
            }
        }

        // A world's scene wakes with its prefabs.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class SceneAwake
        {
            private static void Postfix(ZNetScene __instance)
            {
                ServerSimulatedPrefabs.Build(__instance);
            }
        }

        // A world starts: every plug-in is loaded by then, and ZNet tells a dedicated server apart.
        [HarmonyPatch(typeof(ZNet), "Start")]
        internal static class NetStart
        {
            private static void Postfix()
            {
                DistantPrefabs.ForwardAll();
                // ZRoutedRpc exists from ZNet's Awake on.
                ObberioVersionGate.OnZNetStart();
            }
        }

        // A connection opens, before either side has sent anything.
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        internal static class NetNewConnection
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                ConnectionEcho.OnNewConnection(__instance, peer);
            }
        }

        // A peer is disconnected.
        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        internal static class NetDisconnect
        {
            private static void Postfix(ZNetPeer peer)
            {
                ObberioVersionGate.OnDisconnect(peer);
                ConnectionEcho.OnDisconnect(peer);
            }
        }

        // Every frame while a world runs.
        [HarmonyPatch(typeof(ZNet), "Update")]
        internal static class NetUpdate
        {
            private static void Postfix(ZNet __instance)
            {
                ObberioPerf.Tick();
                CompanionKeepAlive.Tick();
                ObberioVersionGate.Tick(__instance);
                ConnectionEcho.Tick(__instance);
                if (__instance.IsServer())
                {
                    CreatureOwnership.Tick();
                    OwnershipSteady.Tick();
                    GhostOwner.HelmFallbackTick();
                    ResourceOwnership.Tick(ZDOMan.instance);
                }
            }
        }

        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        internal static class ZdoDeserialize
        {
            private static void Postfix(ZDO __instance)
            {
                FightNet.OnDeserialize(__instance);
                CreatureOwnership.OnDeserialize(__instance);
            }
        }

        // A routed call arrives from a peer, before it is handled or routed on (on the server after
        // the sender guard has put the real sender in). The call is read from a copy of its header;
        // the package is left where the handler reads from. A mod's filter returning true swallows
        // the call: it is neither handled nor routed on.
        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        internal static class RoutedRpcArrives
        {
            [HarmonyPriority(Priority.Low)]
            private static bool Prefix(ZPackage pkg, bool __runOriginal)
            {
                if (!__runOriginal || pkg == null || ZNet.instance == null)
                    return true;
                ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData();
                int pos = pkg.GetPos();
                try
                {
                    pkg.SetPos(0);
                    data.Deserialize(pkg);
                }
                catch
                {
                    return true;
                }
                finally
                {
                    pkg.SetPos(pos);
                }
                if (Api.ObberioApi.RunFilters(data))
                    return false;
                if (ZNet.instance.IsServer())
                {
                    GhostOwner.ObserveRoutedRpc(data);
                    ResourceOwnership.Observe(data);
                }
                return true;
            }
        }

        // False skips the game's damage handler: FightHandoff forwarded or held the hit.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class CharacterDamage
        {
            private static bool Prefix(Character __instance, long sender, HitData hit)
            {
                return FightHandoff.OnDamage(__instance, sender, hit);
            }
        }

        // The fight lane classifies the packet before Send serialises it and places it after.
        [HarmonyPatch(typeof(ZSteamSocket), "Send")]
        internal static class SteamSend
        {
            private static void Prefix(ZPackage pkg)
            {
                FightLane.BeforeSend(pkg);
            }

            private static void Postfix(ZSteamSocket __instance)
            {
                FightLane.AfterSend(__instance);
            }
        }
    }
}
