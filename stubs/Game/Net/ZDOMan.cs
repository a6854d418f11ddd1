// Stand-in for the game's ZDOMan: only what src/ calls. Holds a world's networked objects by id and
// by sector, syncs them with each connected peer ("ZDOData"), spreads destroys ("DestroyZDO") and,
// on the server, hands out ownership of the objects around each player every 2 s.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZDOMan
{
    public class ZDOPeer
    {
        public struct PeerZDOInfo
        {
            public uint m_dataRevision;
            public ushort m_ownerRevision;
            public float m_syncTime;

            public PeerZDOInfo(uint dataRevision, ushort ownerRevision, float syncTime)
            {
                m_dataRevision = dataRevision;
                m_ownerRevision = ownerRevision;
                m_syncTime = syncTime;
            }
        }

        public ZNetPeer m_peer;
        // The revisions this peer is known to hold.
        public Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>();
        public HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();

        public bool ShouldSend(ZDO zdo)
        {
            return !m_zdos.TryGetValue(zdo.m_uid, out PeerZDOInfo info) || zdo.OwnerRevision > info.m_ownerRevision || zdo.DataRevision > info.m_dataRevision;
        }

        public void ForceSendZDO(ZDOID id) => m_forceSend.Add(id);
    }

    // Past this many queued bytes a peer gets no new objects until its socket drains.
    private const int c_SendQueueLimit = 10240;
    private const float c_SendInterval = 0.05f;
    private const float c_ReleaseInterval = 2f;
    private const float c_DeadMemorySeconds = 30f;
    /// <summary>
    /// Seeded with a fixed value, so every process hands out the same sequence of session ids; the
    /// game draws a fresh random session id instead.
    /// </summary>
    private static readonly System.Random s_sessionRng = new System.Random(20240611);

    public static ZDOMan instance;

    public long m_sessionID;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.c_SectorWidth * ZoneSystem.c_SectorWidth];
    private Dictionary<Vector2s, List<ZDO>> m_objectsByOutsideSector = new Dictionary<Vector2s, List<ZDO>>();
    public List<ZDO> m_tempNearObjects = new List<ZDO>();
    private List<ZDOPeer> m_peers = new List<ZDOPeer>();
    internal readonly ZDOExtraData.Store m_extraData = new ZDOExtraData.Store();
    private uint m_nextUid = 1u;
    // Destroyed ids and when; data for them that arrives late is dropped.
    private readonly Dictionary<ZDOID, float> m_deadZDOs = new Dictionary<ZDOID, float>();
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    private readonly List<ZDO> m_tempToSync = new List<ZDO>();
    private readonly List<ZDO> m_tempSectorObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempDistantObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempRemove = new List<ZDO>();
    private readonly List<ZDOID> m_tempIds = new List<ZDOID>();
    private Vector3 m_sortRefPos;
    private readonly Comparison<ZDO> m_byDistance;
    private float m_sendTimer;
    private float m_releaseTimer;
    private float m_pruneTimer;

    public ZDOMan()
    {
        instance = this;
        m_sessionID = s_sessionRng.NextInt64(1L, long.MaxValue);
        ZDOExtraData.s_current = m_extraData;
        m_byDistance = (a, b) => (a.GetPosition() - m_sortRefPos).sqrMagnitude.CompareTo((b.GetPosition() - m_sortRefPos).sqrMagnitude);
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    // ---- world start and end (a stand-in world has no save file)

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        m_nextUid = 1u;
        m_deadZDOs.Clear();
        ZLog.Log("ZDOMan: no saved world, starting with " + m_objectsByID.Count + " objects");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadChunks()
    {
        ZLog.Log("ZDOMan: " + m_objectsByID.Count + " objects in sectors");
    }

    internal void ShutDown()
    {
        m_peers.Clear();
        ZDOPool.Release(m_objectsByID);
        Array.Clear(m_objectsBySector, 0, m_objectsBySector.Length);
        m_objectsByOutsideSector.Clear();
        m_deadZDOs.Clear();
        m_destroySendList.Clear();
    }

    // ---- objects

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(m_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id))
            id = new ZDOID(m_sessionID, m_nextUid++);
        ZDO zdo = ZDOPool.Get();
        zdo.m_uid = id;
        zdo.m_prefab = prefabHash;
        zdo.InternalSetPosition(position);
        zdo.SetOwnerInternal(m_sessionID);
        zdo.m_man = this;
        m_objectsByID[id] = zdo;
        AddToSector(zdo, zdo.GetSector());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
            return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // Only the owner destroys; the destroy goes out to the peers with the next update.
    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner() || GetZDO(zdo.m_uid) != zdo)
            return;
        m_destroySendList.Add(zdo.m_uid);
        HandleDestroyedZDO(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        m_deadZDOs[uid] = Time.time;
        ZDO zdo = GetZDO(uid);
        if (zdo == null)
            return;
        foreach (ZDOPeer peer in m_peers)
        {
            peer.m_zdos.Remove(uid);
            peer.m_forceSend.Remove(uid);
        }
        // The object's instance in this world goes with it.
        ZNetScene scene = ZNetScene.instance;
        if (scene != null && scene.m_instances.TryGetValue(zdo, out ZNetView view))
        {
            scene.m_instances.Remove(zdo);
            if (view != null)
            {
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
        }
        RemoveFromSector(zdo, zdo.GetSector());
        m_objectsByID.Remove(uid);
        ZDOPool.Release(zdo);
    }

    private void RPC_DestroyZDO(ZRpc rpc, ZPackage pkg)
    {
        bool server = ZNet.instance != null && ZNet.instance.IsServer();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            ZDOID id = pkg.ReadZDOID();
            HandleDestroyedZDO(id);
            if (server)
                m_destroySendList.Add(id);
        }
    }

    private void SendDestroyed()
    {
        if (m_destroySendList.Count == 0)
            return;
        ZPackage pkg = new ZPackage();
        pkg.Write(m_destroySendList.Count);
        foreach (ZDOID id in m_destroySendList)
            pkg.Write(id);
        m_destroySendList.Clear();
        foreach (ZDOPeer peer in m_peers)
            peer.m_peer.m_rpc.Invoke("DestroyZDO", pkg);
    }

    public void ForceSendZDO(ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers)
            peer.ForceSendZDO(id);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveOrphanNonPersistentZDOS()
    {
        m_tempRemove.Clear();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (!zdo.Persistent && (!zdo.HasOwner() || !IsPeerConnected(zdo.GetOwner())))
                m_tempRemove.Add(zdo);
        foreach (ZDO zdo in m_tempRemove)
        {
            ZLog.Log("Destroying abandoned non persistent zdo " + zdo.m_uid + " owner " + zdo.GetOwner());
            zdo.SetOwner(m_sessionID);
            DestroyZDO(zdo);
        }
        m_tempRemove.Clear();
    }

    // ---- sectors

    private List<ZDO> SectorList(Vector2s sector, bool create)
    {
        int index = ZoneSystem.SectorToIndex(sector.x, sector.y).Sector;
        if (index < m_objectsBySector.Length)
        {
            if (m_objectsBySector[index] == null && create)
                m_objectsBySector[index] = new List<ZDO>();
            return m_objectsBySector[index];
        }
        if (!m_objectsByOutsideSector.TryGetValue(sector, out List<ZDO> list) && create)
            m_objectsByOutsideSector[sector] = list = new List<ZDO>();
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToSector(ZDO zdo, Vector2s sector) => SectorList(sector, true).Add(zdo);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitialAddToSector(ZDO zdo, Vector2s sector) => SectorList(sector, true).Add(zdo);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFromSector(ZDO zdo, Vector2s sector) => SectorList(sector, false)?.Remove(zdo);

    // Near: every object within the near distance of the sector. Distant: the objects flagged
    // Distant between the near and the total distance (skipped when no list is given).
    public void FindSectorObjects(Vector2s sector, SimulationDistance simDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = simDistance.NearSimulationDistance;
        int total = simDistance.TotalSimulationDistance;
        int reach = Math.Max(near, total);
        for (int y = sector.y - reach; y <= sector.y + reach; y++)
        {
            for (int x = sector.x - reach; x <= sector.x + reach; x++)
            {
                Vector2s s = new Vector2s(x, y);
                int ring = Math.Max(Math.Abs(x - sector.x), Math.Abs(y - sector.y));
                List<ZDO> list = SectorList(s, false);
                if (list == null || list.Count == 0)
                    continue;
                if (ring <= near && (simDistance.IsClassic || ZoneSystem.WithinRadius(sector, s, near, false)))
                {
                    sectorObjects.AddRange(list);
                }
                else if (distantSectorObjects != null && ring <= total && (simDistance.IsClassic || ZoneSystem.WithinRadius(sector, s, total, true)))
                {
                    foreach (ZDO zdo in list)
                        if (zdo.Distant)
                            distantSectorObjects.Add(zdo);
                }
            }
        }
    }

    // Collects a few hundred sectors per call; true once every sector has been looked at.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        int end = Math.Min(index + 400, m_objectsBySector.Length);
        for (; index < end; index++)
        {
            List<ZDO> list = m_objectsBySector[index];
            if (list != null)
                foreach (ZDO zdo in list)
                    if (zdo.m_prefab == hash)
                        zdos.Add(zdo);
        }
        if (index < m_objectsBySector.Length)
            return false;
        foreach (List<ZDO> list in m_objectsByOutsideSector.Values)
            foreach (ZDO zdo in list)
                if (zdo.m_prefab == hash)
                    zdos.Add(zdo);
        return true;
    }

    // ---- peers

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer netPeer)
    {
        m_peers.Add(new ZDOPeer { m_peer = netPeer });
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
        netPeer.m_rpc.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
    }

    public void RemovePeer(ZNetPeer netPeer)
    {
        ZDOPeer peer = FindPeer(netPeer);
        if (peer == null)
            return;
        m_peers.Remove(peer);
        if (ZNet.instance != null && ZNet.instance.IsServer())
            RemoveOrphanNonPersistentZDOS();
    }

    private ZDOPeer FindPeer(ZNetPeer netPeer)
    {
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_peer == netPeer)
                return peer;
        return null;
    }

    private ZDOPeer FindPeer(ZRpc rpc)
    {
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_peer.m_rpc == rpc)
                return peer;
        return null;
    }

    public bool IsPeerConnected(long uid)
    {
        if (uid == m_sessionID)
            return true;
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_peer.m_uid == uid)
                return true;
        return false;
    }

    // ---- the frame step

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        ZNet net = ZNet.instance;
        if (net == null)
            return;
        if (net.IsServer())
        {
            m_releaseTimer += dt;
            if (m_releaseTimer >= c_ReleaseInterval)
            {
                m_releaseTimer = 0f;
                foreach (ZDOPeer peer in m_peers)
                    ReleaseNearbyZDOS(peer.m_peer.m_refPos, peer.m_peer.m_uid);
                if (!net.IsDedicated())
                    ReleaseNearbyZDOS(net.GetReferencePosition(), m_sessionID);
            }
        }
        m_sendTimer += dt;
        if (m_sendTimer >= c_SendInterval)
        {
            m_sendTimer = 0f;
            SendZDOToPeers();
        }
        SendDestroyed();
        m_pruneTimer += dt;
        if (m_pruneTimer >= c_DeadMemorySeconds)
        {
            m_pruneTimer = 0f;
            PruneDead();
        }
    }

    private void PruneDead()
    {
        m_tempIds.Clear();
        foreach (KeyValuePair<ZDOID, float> kv in m_deadZDOs)
            if (Time.time - kv.Value > c_DeadMemorySeconds)
                m_tempIds.Add(kv.Key);
        foreach (ZDOID id in m_tempIds)
            m_deadZDOs.Remove(id);
    }

    // Plain ownership rule around one player: an object in its active area whose owner is gone
    // becomes the player's; an object it owns outside that area is let go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        ZoneSystem zones = ZoneSystem.instance;
        int area = zones != null ? zones.m_activeArea : 2;
        Vector2s zone = ZoneSystem.GetZone(refPosition);
        m_tempNearObjects.Clear();
        FindSectorObjects(zone, new SimulationDistance(area), m_tempNearObjects);
        foreach (ZDO zdo in m_tempNearObjects)
            if (!zdo.HasOwner() || !IsPeerConnected(zdo.GetOwner()))
                zdo.SetOwner(uid);
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.GetOwner() != uid)
                continue;
            Vector2s s = zdo.GetSector();
            if (Math.Abs(s.x - zone.x) > area || Math.Abs(s.y - zone.y) > area)
                zdo.SetOwner(0L);
        }
    }

    private void SendZDOToPeers()
    {
        foreach (ZDOPeer peer in m_peers)
            SendZDOs(peer, false);
    }

    // One "ZDOData" package of the objects this peer lacks, nearest first, within the queue limit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SendZDOs(ZDOPeer peer, bool flush)
    {
        int queued = peer.m_peer.m_socket.GetSendQueueSize();
        if (!flush && queued > c_SendQueueLimit)
            return false;
        int budget = flush ? int.MaxValue : Math.Max(1024, c_SendQueueLimit - queued);
        m_tempToSync.Clear();
        CreateSyncList(peer, m_tempToSync);
        if (m_tempToSync.Count == 0)
            return false;
        float time = Time.time;
        ZPackage pkg = new ZPackage();
        ZPackage zdoPkg = new ZPackage();
        int sent = 0;
        foreach (ZDO zdo in m_tempToSync)
        {
            if (zdo == null || !zdo.IsValid())
                continue;
            if (pkg.Size() > budget)
                break;
            peer.m_forceSend.Remove(zdo.m_uid);
            zdoPkg.Clear();
            zdo.Serialize(zdoPkg);
            pkg.Write(zdo.m_uid);
            pkg.Write((int)zdo.OwnerRevision);
            pkg.Write(zdo.DataRevision);
            pkg.Write(zdo.GetOwner());
            pkg.Write(zdo.GetPosition());
            pkg.Write(zdoPkg);
            peer.m_zdos[zdo.m_uid] = new ZDOPeer.PeerZDOInfo(zdo.DataRevision, zdo.OwnerRevision, time);
            sent++;
        }
        pkg.Write(ZDOID.None);
        if (sent == 0)
            return false;
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
        return true;
    }

    // The objects around the peer (server) or around this client that the peer lacks, plus forced ones.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        ZNet net = ZNet.instance;
        bool server = net.IsServer();
        Vector3 refPos = server ? peer.m_peer.GetRefPos() : net.GetReferencePosition();
        m_tempSectorObjects.Clear();
        m_tempDistantObjects.Clear();
        FindSectorObjects(ZoneSystem.GetZone(refPos), net.GetSimulationDistance(), m_tempSectorObjects, m_tempDistantObjects);
        foreach (ZDO zdo in m_tempSectorObjects)
            if (peer.ShouldSend(zdo))
                toSync.Add(zdo);
        foreach (ZDO zdo in m_tempDistantObjects)
            if (peer.ShouldSend(zdo))
                toSync.Add(zdo);
        foreach (ZDOID id in peer.m_forceSend)
        {
            ZDO zdo = GetZDO(id);
            if (zdo != null && !toSync.Contains(zdo))
                toSync.Add(zdo);
        }
        if (server)
            ServerSortSendZDOS(toSync, refPos, peer);
        else
            ClientSortSendZDOS(toSync, peer);
    }

    /// <summary>
    /// Orders by distance alone and ignores peer, so the m_syncTime kept in PeerZDOInfo never
    /// affects the order; the game's server sort also weighs how long each object has waited since
    /// the peer last received it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerSortSendZDOS(List<ZDO> objects, Vector3 refPos, ZDOPeer peer)
    {
        m_sortRefPos = refPos;
        objects.Sort(m_byDistance);
    }

    /// <summary>
    /// Also ignores peer and sorts only by distance to this world's reference position, with none
    /// of the game's wait-time weighting.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClientSortSendZDOS(List<ZDO> objects, ZDOPeer peer)
    {
        m_sortRefPos = ZNet.instance.GetReferencePosition();
        objects.Sort(m_byDistance);
    }

    // Applies the objects a peer sent: new ones are created, newer data replaces older, and an
    // older update may still carry a newer owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOPeer peer = FindPeer(rpc);
        if (peer == null)
            return;
        float time = Time.time;
        while (true)
        {
            ZDOID id = pkg.ReadZDOID();
            if (id.IsNone())
                break;
            ushort ownerRevision = (ushort)pkg.ReadInt();
            uint dataRevision = pkg.ReadUInt();
            long owner = pkg.ReadLong();
            Vector3 position = pkg.ReadVector3();
            ZPackage data = pkg.ReadPackage();
            if (m_deadZDOs.ContainsKey(id))
                continue;
            peer.m_zdos[id] = new ZDOPeer.PeerZDOInfo(dataRevision, ownerRevision, time);
            ZDO zdo = GetZDO(id);
            bool isNew = zdo == null;
            if (isNew)
            {
                zdo = ZDOPool.Get();
                zdo.m_uid = id;
            }
            else if (dataRevision <= zdo.DataRevision)
            {
                if (ownerRevision > zdo.OwnerRevision)
                {
                    zdo.OwnerRevision = ownerRevision;
                    zdo.SetOwnerInternal(owner);
                }
                continue;
            }
            zdo.OwnerRevision = ownerRevision;
            zdo.SetOwnerInternal(owner);
            zdo.DataRevision = dataRevision;
            if (isNew)
            {
                zdo.InternalSetPosition(position);
                zdo.m_man = this;
                zdo.Deserialize(data);
                m_objectsByID[id] = zdo;
                InitialAddToSector(zdo, zdo.GetSector());
            }
            else
            {
                zdo.Deserialize(data);
                zdo.InternalSetPosition(position);
            }
        }
    }
}
