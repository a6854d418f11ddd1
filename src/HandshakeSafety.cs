/*
 * Filters incoming handshake and mod messages through three checks that share per-connection
 * state. A Harmony prefix on the peer-info handler refuses a repeat handshake from a peer that is
 * already ready. EchoAllowed rate-limits echoes in one-second windows. PeerGate.Accepted drops the
 * mod's own messages until the sender's peer is ready. Every refusal goes through Count, which
 * tallies drops by name, and then Census, which writes a Debug summary at most every 30 seconds. A
 * postfix on ZNet.OnDestroy clears the per-connection tables.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriRio;

/// <summary>
/// Guards a player's handshake:
///
///  1. A second peer-info message from a connection whose peer is already ready is refused, so the connection's
///     name and UID cannot be replaced. The first is kept.
///  2. Our own messages are answered only once the sending peer is ready (see <see cref="PeerGate"/>).
///
/// Latency echoes stay open, but at most EchoPerSecond per connection.
/// </summary>
[HarmonyPatch]
internal static class HandshakeSafety
{
    internal static ConfigEntry<bool> ConfigOn;

    /// <summary>
    /// Until InitConfig binds the entry, the guard counts as on.
    /// </summary>
    internal static bool On => ConfigOn == null || ConfigOn.Value;

    internal static void InitConfig(ConfigFile config) =>
        ConfigOn = config.Bind("04 - Networking", "Handshake Safety", false,
            Cfg.Adv("Refuses a second join message from a player who already joined (it could swap their identity), and answers OBBERIO's " +
                    "own network messages only after a player has joined. Latency echoes stay open but are capped per connection. " +
                    "Security; no visible effect."));

    // ---- latency echoes per connection

    private const int EchoPerSecond = 4;
    /// <summary>
    /// Bounds each per-connection table, so connections that come and go cannot grow them without
    /// limit.
    /// </summary>
    private const int MaxTracked = 512;
    private struct Window
    {
        public float Start;
        public int Count;
    }
    /// <summary>
    /// One window per connection: Start is the realtime second the window opened, and Count is the
    /// echoes seen in it.
    /// </summary>
    private static readonly Dictionary<ZRpc, Window> s_echo = new Dictionary<ZRpc, Window>();

    // ---- the one-per-connection census

    private static readonly HashSet<ZRpc> s_warnedRepeat = new HashSet<ZRpc>();
    // Drop counts, summarised at Debug.
    private static readonly Dictionary<string, int> s_dropped = new Dictionary<string, int>();
    private const float CensusSeconds = 30f;
    private static int s_repeats, s_early, s_echoCapped;
    private static float s_nextCensus;
    private static bool s_saidSession;

    // ---- gating

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool PeerInfoPrefix(ZNet __instance, ZRpc rpc)
    {
        if (!On || __instance == null || rpc == null) return true;
        var peer = Find(__instance, rpc);
        // An unknown connection or a peer that is not yet ready is still in its first handshake
        // and passes.
        if (peer == null || !peer.IsReady()) return true;

        s_repeats++;
        Count("PeerInfo (repeat)");
        // Warns once per connection; after 512 warned connections, further repeats are only
        // counted.
        if (s_warnedRepeat.Count < MaxTracked && s_warnedRepeat.Add(rpc))
            LoggerOptions.LogWarning($"[Handshake] a second join message from {(__instance.IsServer() ? "player" : "the server")} {Describe(peer)} was refused: it would have replaced the connection's identity (uid {peer.m_uid}). Vanilla accepts it.");
        Census();
        // Returning false skips the original RPC_PeerInfo, so the first name and UID stay.
        return false;
    }

    internal static bool EchoAllowed(ZRpc rpc, string name)
    {
        if (!On || rpc == null) return true;
        float now = Time.realtimeSinceStartup;
        // Example: echoes at 0.0, 0.2, 0.4, 0.6 and 0.8 s get counts 1 to 5, so the fifth is
        // refused; an echo at 1.0 s opens a new window at count 1.
        if (!s_echo.TryGetValue(rpc, out var w) || now - w.Start >= 1f) w = new Window { Start = now, Count = 0 };
        w.Count++;
        // If the table is full and this connection is new, the whole table is cleared, which
        // resets every connection's window.
        if (s_echo.Count >= MaxTracked && !s_echo.ContainsKey(rpc)) s_echo.Clear();
        s_echo[rpc] = w;
        if (w.Count <= EchoPerSecond) return true;

        s_echoCapped++;
        Count(name + $" (over {EchoPerSecond}/s)");
        Census();
        return false;
    }

    /// <summary>
    /// Own messages are accepted only from a peer that is ready; the rest are counted by name and dropped.
    /// </summary>
    internal static class PeerGate
    {
        internal static bool Accepted(ZRpc rpc, string name)
        {
            if (!On) return true;
            var net = ZNet.instance;
            // With no ZNet instance or no rpc, peer stays null and the message is dropped.
            var peer = net != null && rpc != null ? Find(net, rpc) : null;
            if (peer != null && peer.IsReady()) return true;

            s_early++;
            Count(name);
            Census();
            return false;
        }
    }

    private static ZNetPeer Find(ZNet net, ZRpc rpc)
    {
        var peers = net.GetPeers();
        for (int i = 0; i < peers.Count; i++)
            if (peers[i] != null && peers[i].m_rpc == rpc) return peers[i];
        return null;
    }

    private static string Describe(ZNetPeer peer)
    {
        string name = string.IsNullOrEmpty(peer.m_playerName) ? "(no name)" : peer.m_playerName;
        string ip = "";
        // Endpoint errors are swallowed so logging cannot throw; the name is then used alone.
        try { ip = peer.m_socket != null ? peer.m_socket.GetEndPointString() : ""; } catch { }
        return ip.Length > 0 ? $"{name} ({ip})" : name;
    }

    private static void Count(string name)
    {
        // After 64 distinct names, new names fold into "other".
        if (s_dropped.Count >= 64 && !s_dropped.ContainsKey(name)) name = "other";
        s_dropped.TryGetValue(name, out int n);
        s_dropped[name] = n + 1;
        // The Info line is written once, until OnWorldEnd resets the flag.
        if (s_saidSession) return;
        s_saidSession = true;
        LoggerOptions.LogInfo($"[Handshake] Handshake Safety dropped a message this session (first: {name}); counts every {(int)CensusSeconds} s at Debug");
    }

    private static void Census()
    {
        float now = Time.realtimeSinceStartup;
        // Census runs only when something is dropped, so a summary comes with the first drop after
        // the interval; the very first drop triggers one at once.
        if (now < s_nextCensus) return;
        s_nextCensus = now + CensusSeconds;
        if (s_dropped.Count == 0) return;

        var sb = new StringBuilder($"[Handshake] last {(int)CensusSeconds} s: {s_repeats} repeated join message(s), {s_early} OBBERIO message(s) before join, {s_echoCapped} echo(es) over the cap; by name:");
        foreach (var kv in s_dropped) sb.Append(' ').Append(kv.Key).Append(' ').Append(kv.Value).Append(',');
        // Drops the trailing comma; s_dropped is non-empty here.
        sb.Length--;
        LoggerOptions.LogDebug(sb.ToString());
        s_dropped.Clear();
        s_echoCapped = s_early = s_repeats = 0;
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    [HarmonyPostfix]
    private static void OnWorldEnd()
    {
        // The drop tallies are kept; the next census clears them.
        s_echo.Clear();
        s_warnedRepeat.Clear();
        s_saidSession = false;
    }
}
