/*
 * Exposes OBBERIO to other mods as one static facade: a fixed set of boolean networking settings
 * can be read and, before the world starts, overridden for the session; creature hand-offs can be
 * requested on the server; filters can inspect routed RPCs first; traffic, role and keep-alive
 * status can be queried. An override binds a second, non-saving ConfigFile on the same path and
 * points the owning class's ConfigEntry field at it, keeping the original entry so release can
 * point it back. Hand-offs are remembered by ZDOID until NotifyResult reports the outcome, which
 * raises OnHandOffResult once. Most remaining members forward straight to other classes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriRio.Api
{
    public static class ObberioApi
    {
        /// <summary>
        /// Public API level; within this class it appears only in the refusal text for read-only
        /// keys.
        /// </summary>
        public const int Version = 10;

        public const int NetViewApiVersion = 1;
        public const string StatsSectionId = "obberio";
        public const string StatsSectionTitle = "Networking (OBBERIO)";
        public const int StatsSectionOrder = 200;
        public const float StatsSectionRefreshSeconds = 1f;

        // ---- settings ------------------------------------------------------

        private static ConfigFile s_session;

        /// <summary>
        /// Stays null until InitConfig runs; Allowed treats null as "all", so overrides are
        /// accepted before binding.
        /// </summary>
        internal static ConfigEntry<string> ConfigAllowOverrides;

        /// <summary>
        /// Writable entries set Get and Set; read-only entries set only Read, which GetSetting
        /// checks first and which makes RequestOverride refuse because Get is null.
        /// </summary>
        private sealed class Key
        {
            internal string Name;
            internal Func<ConfigEntry<bool>> Get;
            internal Action<ConfigEntry<bool>> Set;
            internal Func<bool> Read;
        }

        /// <summary>
        /// Ordinal, case-sensitive table holding five writable keys and two read-only ones. Each
        /// Get lambda reads the owner's static field on every call, so after an override it returns
        /// the session entry rather than the user's.
        /// </summary>
        private static readonly Dictionary<string, Key> s_keys = new Dictionary<string, Key>(StringComparer.Ordinal)
        {
            ["server.simulation"] = new Key
            {
                Name = "server.simulation",
                Get = () => BelriRio.ConfigEnableServerAuthority,
                Set = (e) => BelriRio.ConfigEnableServerAuthority = e
            },
            ["server.ownership"] = new Key
            {
                Name = "server.ownership",
                Get = () => BelriRio.ConfigEnableServerOwnership,
                Set = (e) => BelriRio.ConfigEnableServerOwnership = e
            },
            ["server.ownership.selective"] = new Key
            {
                Name = "server.ownership.selective",
                Get = () => BelriRio.ConfigEnableServerOwnershipSelective,
                Set = (e) => BelriRio.ConfigEnableServerOwnershipSelective = e
            },
            ["creatures.ownership"] = new Key
            {
                Name = "creatures.ownership",
                Get = () => CreatureOwnership.ConfigEnabled,
                Set = (e) => CreatureOwnership.ConfigEnabled = e
            },
            ["stations.routing"] = new Key
            {
                Name = "stations.routing",
                Get = () => StationRouter.ConfigEnabled,
                Set = (e) => StationRouter.ConfigEnabled = e
            },
            ["ships.serverOwns"] = new Key
            {
                Name = "ships.serverOwns",
                Read = () => HelmOwnership.ServerOwnsShips
            },
            ["creatures.serverOwns"] = new Key
            {
                Name = "creatures.serverOwns",
                Read = () => CreatureOwnership.ServerOwnsCreatures
            },
        };

        /// <summary>
        /// Binds the policy that Allowed reads; it must run before RequestOverride for a server's
        /// restriction to apply.
        /// </summary>
        internal static void InitConfig(ConfigFile config)
        {
            ConfigAllowOverrides = config.Bind("15 - API", "Allow Overrides", "all",
                Cfg.Adv("Which OBBERIO settings other mods may change for a session: all, none, or a comma list of setting names.", null));
        }

        public static bool GetSetting(string key)
        {
            Key entry;
            // A null or unknown key reads as false, so callers cannot tell it apart from a setting
            // that is off.
            if (key == null || !s_keys.TryGetValue(key, out entry))
                return false;
            if (entry.Read != null)
                return entry.Read();
            // A writable key whose owner has not bound its entry yet also reads as false.
            ConfigEntry<bool> config = entry.Get();
            return config != null && config.Value;
        }

        /// <summary>
        /// Copies the keys into a new array so callers cannot alter the table; order follows
        /// dictionary enumeration.
        /// </summary>
        public static string[] GetSettingKeys()
        {
            string[] keys = new string[s_keys.Count];
            s_keys.Keys.CopyTo(keys, 0);
            return keys;
        }

        // ---- session overrides ----------------------------------------------

        private sealed class Override
        {
            internal string Mod;
            internal string Reason;
            internal bool Value;
            /// <summary>
            /// The entry the owner held before the first override; a repeat override by the same
            /// mod reuses it, so release returns to the user's value and not to an earlier
            /// override.
            /// </summary>
            internal ConfigEntry<bool> Original;
        }
        /// <summary>
        /// At most one override per key, keyed with the same ordinal comparison as s_keys.
        /// </summary>
        private static readonly Dictionary<string, Override> s_overrides =
            new Dictionary<string, Override>(StringComparer.Ordinal);

        public static bool IsOverridden(string key, out string byMod, out string reason)
        {
            byMod = reason = null;
            Override current;
            if (key == null || !s_overrides.TryGetValue(key, out current))
                return false;
            byMod = current.Mod;
            reason = current.Reason;
            return true;
        }

        /// <summary>
        /// Checks run in order: known key, writable, world not started, allowed by policy, not held
        /// by another mod, owner entry bound; the first failure is logged and returns false. A null
        /// or empty modGuid becomes "an unnamed mod", so every unnamed caller shares one identity.
        /// </summary>
        public static bool RequestOverride(string key, bool value, string modGuid, string reason)
        {
            string mod = string.IsNullOrEmpty(modGuid) ? "an unnamed mod" : modGuid;
            Key entry;
            if (key == null || !s_keys.TryGetValue(key, out entry))
                return Refuse(mod + " asked to override unknown key '" + key + "'");
            if (entry.Get == null)
                return Refuse(string.Format("{0} asked to override '{1}', which is read-only in API v{2}", mod, key, Version));
            // ZNet.instance exists once a world or connection is up, so overrides are only
            // accepted while it is null.
            if (ZNet.instance != null)
                return Refuse(mod + " asked to override '" + key + "' after the world started (overrides must come before)");
            if (!Allowed(key))
                return Refuse(mod + " asked to override '" + key + "'; the server's [15 - API] Allow Overrides refuses it");
            Override existing;
            // The same mod may request again, for example to change the value; a different mod is
            // refused until the holder releases.
            if (s_overrides.TryGetValue(key, out existing) && existing.Mod != mod)
                return Refuse(mod + " asked to override '" + key + "', already overridden by " + existing.Mod);
            // On a repeat, entry.Get() would now return the session entry, so the stored original
            // is used instead.
            ConfigEntry<bool> original = existing != null ? existing.Original : entry.Get();
            // The config entry is null until OBBERIO binds it, and there is nothing to restore to
            // without it.
            if (original == null)
                return Refuse(mod + " asked to override '" + key + "' before OBBERIO bound it");
            // Created once, on the file path of the first entry overridden, with SaveOnConfigSet
            // off so override values are not written back to the user's config file.
            if (s_session == null)
                s_session = new ConfigFile(original.ConfigFile.ConfigFilePath, false) { SaveOnConfigSet = false };
            // Binding the same definition again in this session file hands back the entry already
            // bound, so a repeat override just sets its value.
            ConfigEntry<bool> applied = s_session.Bind(original.Definition, (bool)original.DefaultValue, original.Description);
            applied.Value = value;
            // From here, code reading the owner's field sees the override value.
            entry.Set(applied);
            s_overrides[key] = new Override { Mod = mod, Reason = reason ?? "", Value = value, Original = original };
            // original.Value is the user's own setting, shown so they know what returns on
            // release.
            LoggerOptions.LogMessage(string.Format("[ObberioApi] {0} = {1}, overridden by {2}{3}; your setting {4} returns when {5} is removed.",
                new object[] { key, value, mod, string.IsNullOrEmpty(reason) ? "" : " (\"" + reason + "\")", original.Value, mod }));
            return true;
        }

        /// <summary>
        /// Ignores a null key, a key with no override, or a caller other than the holder; unnamed
        /// callers match through the same "an unnamed mod" label. There is no world-started check,
        /// so release works at any time.
        /// </summary>
        public static void ReleaseOverride(string key, string modGuid)
        {
            Override current;
            if (key == null || !s_overrides.TryGetValue(key, out current) || current.Mod != (string.IsNullOrEmpty(modGuid) ? "an unnamed mod" : modGuid))
                return;
            // Points the owner's field back at the user's entry; the session entry is no longer
            // referenced by it.
            s_keys[key].Set(current.Original);
            s_overrides.Remove(key);
            LoggerOptions.LogMessage(string.Format("[ObberioApi] {0} back to your setting ({1}); {2} released it.", key, current.Original.Value, current.Mod));
        }

        private static bool Allowed(string key)
        {
            // The policy is trimmed and lowercased; every writable key is lowercase, so names in
            // the list match regardless of case. Example: " Server.Simulation, stations.routing"
            // allows server.simulation and stations.routing and refuses creatures.ownership.
            string policy = ConfigAllowOverrides != null ? (ConfigAllowOverrides.Value ?? "").Trim().ToLowerInvariant() : "all";
            // An empty policy counts the same as "all".
            if (policy == "all" || policy == "")
                return true;
            if (policy == "none")
                return false;
            foreach (string name in policy.Split(new char[] { ',' }))
            {
                if (name.Trim() == key)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Always returns false, so each call site can return its result directly.
        /// </summary>
        private static bool Refuse(string why)
        {
            LoggerOptions.LogWarning("[ObberioApi] refused: " + why);
            return false;
        }

        // ---- hand-offs ----------------------------------------------------------
        private static readonly Dictionary<ZDOID, long> s_apiPending = new Dictionary<ZDOID, long>();

        /// <summary>
        /// Raised only for hand-offs started through RequestHandOff; the peer argument comes from
        /// the pending map, and the reason is never null.
        /// </summary>
        public static event Action<ZDOID, long, bool, string> OnHandOffResult;

        /// <summary>
        /// Server or host only. CanHandOff runs first, then CreatureOwnership.ApiHandOff, where a
        /// null result means the hand-off started. A second request for the same id replaces the
        /// remembered target.
        /// </summary>
        public static bool RequestHandOff(ZDOID id, long targetPeer, string modGuid)
        {
            string mod = string.IsNullOrEmpty(modGuid) ? "an unnamed mod" : modGuid;
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return Refuse(mod + " asked for a hand-off on a client (server/host only)");
            string why;
            if (!CanHandOff(id, targetPeer, out why))
                return Refuse(string.Format("{0} asked to hand {1} to {2}: {3}", new object[] { mod, id, targetPeer, why }));
            string failure = CreatureOwnership.ApiHandOff(id, targetPeer);
            if (failure != null)
                return Refuse(string.Format("{0} asked to hand {1} to {2}: {3}", new object[] { mod, id, targetPeer, failure }));
            // Remembered so NotifyResult can report the outcome with the target peer.
            s_apiPending[id] = targetPeer;
            return true;
        }

        /// <summary>
        /// A null reason from CreatureOwnership.ApiCheck means the hand-off is permitted; otherwise
        /// it explains why not.
        /// </summary>
        public static bool CanHandOff(ZDOID id, long targetPeer, out string reason)
        {
            reason = CreatureOwnership.ApiCheck(id, targetPeer);
            return reason == null;
        }

        /// <summary>
        /// Results for ids not requested through this API are ignored.
        /// </summary>
        internal static void NotifyResult(ZDOID id, bool accepted, string reason)
        {
            long targetPeer;
            if (!s_apiPending.TryGetValue(id, out targetPeer))
                return;
            // Removed before handlers run, so a handler that requests the same id again gets a
            // fresh pending entry.
            s_apiPending.Remove(id);
            try
            {
                // A handler exception is logged and not passed on; as with any multicast invoke,
                // subscribers after the one that threw are not called.
                OnHandOffResult?.Invoke(id, targetPeer, accepted, reason ?? "");
            }
            catch (Exception ex)
            {
                LoggerOptions.LogWarning("[ObberioApi] an OnHandOffResult handler threw " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // ---- routed-RPC filters (API v5) -----------------------------------
        public delegate bool RoutedRpcFilter(long sender, ZDOID target, int methodHash, ZPackage pkg);

        /// <summary>
        /// Ms and Calls are running totals since the last TakeFilterReport.
        /// </summary>
        private sealed class Filter
        {
            internal string Mod;
            internal RoutedRpcFilter Fn;
            internal int Priority;
            internal double Ms;
            internal long Calls;
        }

        /// <summary>
        /// Kept sorted by descending priority after each registration.
        /// </summary>
        private static readonly List<Filter> s_filters = new List<Filter>();

        /// <summary>
        /// One filter per mod: registering again replaces the previous one. A null filter is
        /// ignored and leaves any earlier filter in place. List.Sort is not stable, so filters of
        /// equal priority run in no guaranteed order.
        /// </summary>
        public static void RegisterRoutedRpcFilter(string modGuid, RoutedRpcFilter filter, int priority)
        {
            if (filter == null)
                return;
            UnregisterRoutedRpcFilter(modGuid);
            s_filters.Add(new Filter { Mod = string.IsNullOrEmpty(modGuid) ? "an unnamed mod" : modGuid, Fn = filter, Priority = priority });
            s_filters.Sort((a, b) => b.Priority.CompareTo(a.Priority));
            LoggerOptions.LogDebug(string.Format("[ObberioApi] routed-RPC filter registered by {0} (priority {1})", modGuid, priority));
        }

        public static void UnregisterRoutedRpcFilter(string modGuid)
        {
            string mod = string.IsNullOrEmpty(modGuid) ? "an unnamed mod" : modGuid;
            // Removes every filter stored under the normalized name, so unnamed callers remove
            // each other's filters too.
            s_filters.RemoveAll(f => f.Mod == mod);
        }

        /// <summary>
        /// Returns true as soon as one filter returns true, and later filters do not run; false
        /// with no filters, no data, or no filter claiming the RPC.
        /// </summary>
        internal static bool RunFilters(ZRoutedRpc.RoutedRPCData data)
        {
            if (s_filters.Count == 0 || data == null)
                return false;
            for (int i = 0; i < s_filters.Count; i++)
            {
                Filter filter = s_filters[i];
                ZPackage pkg = data.m_parameters;
                // The parameter package's read position is saved and restored after each filter,
                // so every filter and the normal handler read the parameters from the same place.
                int pos = pkg != null ? pkg.GetPos() : 0;
                float start = Time.realtimeSinceStartup;
                bool swallow;
                try
                {
                    swallow = filter.Fn(data.m_senderPeerID, data.m_targetZDO, data.m_methodHash, pkg);
                }
                catch (Exception ex)
                {
                    LoggerOptions.LogWarning("[ObberioApi] " + filter.Mod + "'s routed-RPC filter threw " + ex.GetType().Name + ": " + ex.Message + "; it is removed");
                    // A throwing filter is dropped for good; RemoveAt(i--) keeps the index on the
                    // filter that moved into this slot, and the failed call is not added to its
                    // totals.
                    s_filters.RemoveAt(i--);
                    if (pkg != null)
                        pkg.SetPos(pos);
                    continue;
                }
                // Elapsed seconds converted to milliseconds, for example 0.0004 s adds 0.4 ms.
                filter.Ms += (Time.realtimeSinceStartup - start) * 1000d;
                filter.Calls++;
                if (pkg != null)
                    pkg.SetPos(pos);
                if (swallow)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Resets the counters of every filter, including those with no calls, and returns null
        /// when none ran, so a periodic caller can skip logging. A part reads like "modA 1,234
        /// calls 5.6 ms", with grouping by the current culture.
        /// </summary>
        internal static string TakeFilterReport()
        {
            if (s_filters.Count == 0)
                return null;
            List<string> parts = new List<string>();
            foreach (Filter filter in s_filters)
            {
                if (filter.Calls > 0L)
                    parts.Add(string.Format("{0} {1:N0} calls {2:F1} ms", filter.Mod, filter.Calls, filter.Ms));
                filter.Calls = 0L;
                filter.Ms = 0d;
            }
            if (parts.Count <= 0)
                return null;
            return "[ObberioApi] routed-RPC filters: " + string.Join("; ", parts);
        }

        // ---- status ---------------------------------------------------------

        public static string GetRole()
        {
            // Dedicated is checked before IsServer, so a dedicated server reports "dedicated" and
            // a listen server "host".
            ZNet net = ZNet.instance;
            if (net == null)
                return "offline";
            if (!net.IsDedicated())
                return net.IsServer() ? "host" : "client";
            return "dedicated";
        }

        public static int GetPeerCount()
        {
            if (ZNet.instance == null)
                return 0;
            // Counts peers ZNet reports as connected; 0 when offline.
            return ZNet.instance.GetConnectedPeers().Count;
        }

        public static bool IsSimulationActive()
        {
            return ServerAuthorityPatches.SimulationActive;
        }

        /// <summary>
        /// Sums send and receive rates over peers in KB/s (dividing bytes by 1024), keeps the
        /// highest ping and totals send queues. Example: two peers sending 2048 and 1024 B/s give
        /// outKBps 3. Returns false only when offline or with no peers; a peer with no socket or
        /// whose query throws is skipped, and true is still returned.
        /// </summary>
        public static bool GetTraffic(out float outKBps, out float inKBps, out int sendQueueBytes, out int worstPingMs)
        {
            outKBps = 0f;
            inKBps = 0f;
            sendQueueBytes = 0;
            worstPingMs = 0;
            ZNet net = ZNet.instance;
            if (net == null)
                return false;
            List<ZNetPeer> peers = net.GetConnectedPeers();
            if (peers.Count == 0)
                return false;
            foreach (ZNetPeer peer in peers)
            {
                ISocket socket = peer?.m_socket;
                if (socket == null)
                    continue;
                try
                {
                    float localQuality, remoteQuality, outBytesPerSec, inBytesPerSec;
                    int ping;
                    socket.GetConnectionQuality(out localQuality, out remoteQuality, out ping, out outBytesPerSec, out inBytesPerSec);
                    outKBps += outBytesPerSec / 1024f;
                    inKBps += inBytesPerSec / 1024f;
                    if (ping > worstPingMs)
                        worstPingMs = ping;
                    sendQueueBytes += socket.GetSendQueueSize();
                }
                catch
                {
                }
            }
            return true;
        }

        // ---- server simulation exclusions ------------------------------------

        public static void ExcludeFromServerSimulation(string modGuid, params string[] prefabNames)
        {
            // A null array is ignored without logging.
            if (prefabNames == null)
                return;
            int count = 0;
            foreach (string name in prefabNames)
            {
                // Names are trimmed before exclusion, and count includes only names for which
                // Exclude returned true; the log still lists the names as passed.
                if (!string.IsNullOrEmpty(name) && ServerSimulatedPrefabs.Exclude(name.Trim()))
                    count++;
            }
            LoggerOptions.LogDebug(string.Format("[ObberioApi] {0} left {1} prefab(s) out of server simulation: {2}",
                string.IsNullOrEmpty(modGuid) ? "an unnamed mod" : modGuid, count, string.Join(", ", prefabNames)));
        }

        public static bool IsExcludedFromServerSimulation(string prefabName)
        {
            // Looks up by the stable hash of the trimmed name, so padded names match.
            return !string.IsNullOrEmpty(prefabName) && ServerSimulatedPrefabs.IsExcluded(prefabName.Trim().GetStableHashCode());
        }

        // ---- keep-alive and homesteads ----------------------------------------

        public static bool AddKeepAlive(string id, Func<Vector3?> where)
        {
            // ZDOID.None means this keep-alive is tied only to the position callback, not to an
            // object.
            return CompanionKeepAlive.Add(id, where, ZDOID.None);
        }

        public static bool RemoveKeepAlive(string id)
        {
            return CompanionKeepAlive.Remove(id);
        }

        public static string GetKeepAliveState(string id)
        {
            return CompanionKeepAlive.StateOf(id);
        }

        public static void GetKeepAliveCounts(out int active, out int registered, out int cap, out string guard)
        {
            active = CompanionKeepAlive.Active;
            registered = CompanionKeepAlive.Registered;
            cap = CompanionKeepAlive.Cap;
            guard = CompanionKeepAlive.Guard;
        }

        public static void SetKeepAliveSettings(bool companionOn, int maxAreas, int idleMinutes, float holdMs, float settleMs, float memHoldPercent, float memHoldMinGB, float memSettlePercent, bool homeOn, int homeMax, int homesPerOwner)
        {
            CompanionKeepAlive.ApplySettings(companionOn, maxAreas, idleMinutes, holdMs, settleMs, memHoldPercent, memHoldMinGB, memSettlePercent, homeOn, homeMax, homesPerOwner);
        }

        public static bool AddKeepAlive(string id, Func<Vector3?> where, bool pinned)
        {
            return CompanionKeepAlive.Add(id, where, ZDOID.None, pinned);
        }

        public static bool AddKeepAlive(string id, Func<Vector3?> where, bool pinned, bool exempt)
        {
            return CompanionKeepAlive.Add(id, where, ZDOID.None, pinned, exempt);
        }

        /// <summary>
        /// Returns whether the homestead was added; state carries AddHome's text either way.
        /// </summary>
        public static bool AddHomestead(Vector3 centre, long ownerPlayerId, int radiusZones, out string state)
        {
            bool added;
            state = CompanionKeepAlive.AddHome(centre, ownerPlayerId, radiusZones, out added);
            return added;
        }

        public static bool RemoveHomestead(Vector3 centre)
        {
            return CompanionKeepAlive.RemoveHome(centre);
        }

        public static string GetHomesteadState(Vector3 centre)
        {
            return CompanionKeepAlive.HomeState(centre);
        }

        public static void GetHomesteadCounts(out int active, out int registered, out int cap, out int zones)
        {
            CompanionKeepAlive.HomeCounts(out active, out registered, out cap, out zones);
        }

        public static bool IsServerSimulationActiveForClient()
        {
            return ObberioVersionGate.ServerSimulationActive;
        }

        public static bool IsHomesteadAvailable()
        {
            return ObberioVersionGate.ServerHomesteadsAvailable;
        }

        // ---- net view -----------------------------------------------------------

        public static string GetPeerNetStats()
        {
            // These net-view methods return the text ObberioNetView builds, unchanged.
            return ObberioNetView.PeerNetStats();
        }

        public static string GetZoneOwners(int cx, int cz, int radiusZones)
        {
            return ObberioNetView.ZoneOwners(cx, cz, radiusZones);
        }

        public static string GetSimulationState()
        {
            return ObberioNetView.SimulationState();
        }

        public static bool RegisterServerRemovalKeep(string owner, Func<int> refresh, Func<ZDO, bool> isKept)
        {
            return ServerStream.AddRemovalKeep(owner, refresh, isKept);
        }

        public static bool UnregisterServerRemovalKeep(string owner)
        {
            return ServerStream.RemoveRemovalKeep(owner);
        }

        /// <summary>
        /// Any exception from building rows is logged at debug level and an empty list returned, so
        /// callers never see it.
        /// </summary>
        public static List<string[]> GetStatsRows()
        {
            try
            {
                return ObberioStatsSection.Rows();
            }
            catch (Exception ex)
            {
                LoggerOptions.LogDebug("[OBBERIO] stats rows failed: " + ex.GetType().Name + ": " + ex.Message);
                return new List<string[]>();
            }
        }

        public static bool RegisterFarIdleSkip(string owner, Func<Character, bool> keepFullSpeed)
        {
            return FarIdleHandoff.ForwardSkip(owner, keepFullSpeed);
        }

        public static bool UnregisterFarIdleSkip(string owner)
        {
            return FarIdleHandoff.ForwardRemove(owner);
        }

        /// <summary>
        /// An unbound setting counts as enabled.
        /// </summary>
        public static bool KinematicSweepEnabled
        {
            get { return KinematicSweepOwner.Enabled == null || KinematicSweepOwner.Enabled.Value; }
        }

        // ---- distant prefabs ----------------------------------------------------

        public static bool RegisterDistantPrefab(string prefabName, float maxDistanceMeters)
        {
            return DistantPrefabs.Register(prefabName, maxDistanceMeters);
        }

        public static bool UnregisterDistantPrefab(string prefabName)
        {
            return DistantPrefabs.Unregister(prefabName);
        }

        public static void RefreshDistantPrefabs()
        {
            DistantPrefabs.Refresh();
        }

        public static int DistantPrefabCount
        {
            get { return DistantPrefabs.Count; }
        }

        // ---- auto-tune ----------------------------------------------------------

        public static bool IsAutoTuneEnabled
        {
            get
            {
                // False until the auto-tune config entry is bound.
                return global::BelriRio.AutoTune.AutoTuneConfig.EnableClientAutoTune != null
                    && global::BelriRio.AutoTune.AutoTuneConfig.EnableClientAutoTune.Value;
            }
        }

        public static bool IsAutoTuneSettled
        {
            // A disabled auto-tune counts as settled.
            get { return !IsAutoTuneEnabled || global::BelriRio.AutoTune.AutoTuneProbe.ProbeCompletedThisSession; }
        }

        /// <summary>
        /// Subscriptions are added to and removed from AutoTuneProbe.Completed directly.
        /// </summary>
        public static event Action AutoTuneSettled
        {
            add { global::BelriRio.AutoTune.AutoTuneProbe.Completed += value; }
            remove { global::BelriRio.AutoTune.AutoTuneProbe.Completed -= value; }
        }
    }
}
