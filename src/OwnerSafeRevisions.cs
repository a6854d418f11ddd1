using System.Collections.Generic;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Profiling;
using UnityEngine;

namespace BelriRio;

// When a server-side world script writes to an object some player
// owns, the write bumps the object's data revision. ZDOMan only sends
// objects whose revision differs from what a peer holds, and trusts
// revision alone, so a revision that has jumped far ahead lets the
// server's copy overrule the player's newer changes, like sign text.
//
// So: every server write to an object some other machine owns is
// noted, and just before the send runs its revision is held to one
// more than the highest copy any connected peer holds of it. "One
// more" still differs from every peer's copy, so the write is sent,
// but it no longer outranks a newer copy the owner sends afterwards.
[HarmonyPatch]
internal static class OwnerSafeRevisions
{
    public static ConfigEntry<bool> ConfigEnabled;
    internal static ConfigEntry<bool> ConfigSkipNoPeers;
    private const float LogIntervalSeconds = 60f;

    private static bool s_receiving; // an incoming write is being applied
    private static bool s_adjusting; // inside our own revision pass
    private static long s_held;
    private static long s_heldRevisions;
    private static float s_nextLog;
    private static bool s_noPeersSaid;
    private static ProfilerMarker s_pm_OsrSendPre;
    private static bool s_pm_OsrSendPre_ok;

    /// <summary>
    /// While -1, OnMainThread is false, so Note records nothing.
    /// </summary>
    internal static int MainThreadId = -1;
    /// <summary>
    /// Frame of the last pass, so BeforeSend adjusts revisions at most once per frame.
    /// </summary>
    private static int s_doneFrame = -1;
    private static readonly HashSet<ZDO> s_written = new HashSet<ZDO>();
    private static readonly Dictionary<long, ZDOMan.ZDOPeer> s_ownerPeers =
        new Dictionary<long, ZDOMan.ZDOPeer>();
    private static readonly AccessTools.FieldRef<ZDOMan, List<ZDOMan.ZDOPeer>> s_peers =
        AccessTools.FieldRefAccess<ZDOMan, List<ZDOMan.ZDOPeer>>("m_peers");

    internal static bool OnMainThread =>
        Thread.CurrentThread.ManagedThreadId == MainThreadId;

    public static void InitConfig(ConfigFile config)
    {
        ConfigSkipNoPeers = config.Bind("13 - Compatibility", "Owner-Safe Writes Skip With No Peers", true,
            Cfg.Adv("With nobody connected there is no player's copy to protect, so the per-write checks " +
                "are skipped (world loading, single player, an empty host).", null));
        ConfigEnabled = config.Bind("13 - Compatibility", "Owner-Safe Server Writes", true,
            Cfg.Adv("Stops server-side world scripts overwriting a player's newer changes, " +
                "like sign text.", null));
    }

    // With nobody connected there is no player's copy to protect.
    internal static bool NoPeers
    {
        get
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null || s_peers(man).Count != 0 ||
                ConfigSkipNoPeers == null || !ConfigSkipNoPeers.Value)
                return false;
            // Logged once; the flag is never reset.
            if (!s_noPeersSaid)
            {
                s_noPeersSaid = true;
                LoggerOptions.LogDebug("[OwnerSafe] no peers connected: per-write checks skipped until one joins");
            }
            return true;
        }
    }

    // Whether the held copy runs at all: the option, on a server.
    private static bool Active =>
        ConfigEnabled != null && ConfigEnabled.Value &&
        ZNet.instance != null && ZNet.instance.IsServer();

    [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
    [HarmonyPrefix]
    private static void Receive_Prefix() { s_receiving = true; }

    [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
    [HarmonyFinalizer]
    private static void Receive_Finalizer() { s_receiving = false; }

    [HarmonyPatch(typeof(ZDO), "IncreaseDataRevision")]
    [HarmonyPostfix]
    private static void OnIncrease(ZDO __instance) { Note(__instance); }

    [HarmonyPatch(typeof(ZDO), "DataRevision", MethodType.Setter)]
    [HarmonyPostfix]
    private static void OnSet(ZDO __instance) { Note(__instance); }

    private static void Note(ZDO zdo)
    {
        if (NoPeers || s_receiving || s_adjusting || !OnMainThread || !Active)
            return;
        long owner = zdo.GetOwner();
        // 0 means no owner, and the server's own session needs no protection.
        if (owner == 0L || owner == ZDOMan.GetSessionID())
            return;
        // A set, so many writes to one object in a frame are handled once.
        s_written.Add(zdo);
    }

    [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Send_Prefix()
    {
        using (ObberioPm.Auto(ref s_pm_OsrSendPre, ref s_pm_OsrSendPre_ok, "OBBERIO OwnerSafeRevisions.Send_Prefix"))
        {
            BeforeSend();
        }
    }

    internal static void BeforeSend()
    {
        if (s_written.Count == 0 || Time.frameCount == s_doneFrame)
            return;
        s_doneFrame = Time.frameCount;
        // Dropped rather than kept, so old writes are not adjusted if the option is turned back
        // on.
        if (!Active || ZDOMan.instance == null)
        {
            s_written.Clear();
            return;
        }
        List<ZDOMan.ZDOPeer> peers = s_peers(ZDOMan.instance);
        s_ownerPeers.Clear();
        foreach (ZDOMan.ZDOPeer peer in peers)
        {
            if (peer?.m_peer != null)
                s_ownerPeers[peer.m_peer.m_uid] = peer;
        }
        s_adjusting = true;
        try
        {
            foreach (ZDO zdo in s_written)
            {
                // Skips ZDOs destroyed or replaced since the write.
                if (zdo == null || ZDOMan.instance.GetZDO(zdo.m_uid) != zdo)
                    continue;
                // Left as is when the owner is not connected or holds no copy yet.
                if (!s_ownerPeers.TryGetValue(zdo.GetOwner(), out ZDOMan.ZDOPeer owner) ||
                    !owner.m_zdos.TryGetValue(zdo.m_uid, out ZDOMan.ZDOPeer.PeerZDOInfo ownerInfo))
                    continue;
                // Example: owner holds 40, another peer 42, so target is 43; a ZDO at revision 57
                // is set to 43 and 14 revisions are counted.
                uint target = ownerInfo.m_dataRevision + 1u;
                foreach (ZDOMan.ZDOPeer other in peers)
                {
                    if (other != owner && other != null &&
                        other.m_zdos.TryGetValue(zdo.m_uid, out ZDOMan.ZDOPeer.PeerZDOInfo info) &&
                        info.m_dataRevision + 1u > target)
                        target = info.m_dataRevision + 1u;
                }
                // Only ever lowers a revision, so a write never ends up at or below a peer's copy.
                if (zdo.DataRevision > target)
                {
                    s_heldRevisions += zdo.DataRevision - target;
                    zdo.DataRevision = target;
                    s_held++;
                }
            }
        }
        finally
        {
            s_adjusting = false;
            // In finally so the flag is reset and the set emptied even if a pass throws.
            s_written.Clear();
        }
        if (s_held > 0L && Time.unscaledTime >= s_nextLog)
        {
            s_nextLog = Time.unscaledTime + LogIntervalSeconds;
            LoggerOptions.LogDebug(
                $"[OwnerSafe] {s_held} server write(s) to player-owned objects held to one revision above the owner " +
                $"({s_heldRevisions} revisions not jumped) so far");
        }
    }

    internal static void Clear()
    {
        s_written.Clear();
        s_ownerPeers.Clear();
    }
}
