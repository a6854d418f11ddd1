// Stand-in for the game's ZoneSystem: only what src/ calls. Zones are 64 m squares of flat ground;
// they double as ZDOMan's sectors. A world loads the zones around its reference points and, on
// the server, generates each zone's content once.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    public struct SectorIndex
    {
        // Index into ZDOMan.m_objectsBySector; past the end of that array for sectors outside it.
        public int Sector;
    }

    public class ZoneData
    {
        public GameObject m_root;
        public float m_ttl;
    }

    public const float c_ZoneSize = 64f;
    // ZDOMan keeps a list per sector for this many sectors per side, centred on zone 0,0.
    public const int c_SectorWidth = 128;
    private const float c_UpdateInterval = 0.1f;

    public static ZoneSystem instance;
    // Height of the flat ground everywhere; a test may set it.
    public static float s_groundHeight;

    public int m_activeArea = 2;
    public int m_activeDistantArea = 2;
    public float m_zoneTTL = 4f;
    public Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    private readonly List<Vector2s> m_tempExpired = new List<Vector2s>();
    private float m_updateTimer;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < c_UpdateInterval)
            return;
        float dt = m_updateTimer;
        m_updateTimer = 0f;
        ZNet net = ZNet.instance;
        if (net == null)
            return;
        if (!net.IsDedicated())
            CreateLocalZones(net.GetReferencePosition());
        if (net.IsServer())
        {
            // A dedicated server keeps its players' areas loaded; a host only its own.
            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (!peer.IsReady())
                    continue;
                if (net.IsDedicated())
                    CreateLocalZones(peer.GetRefPos());
                CreateGhostZones(peer.GetRefPos());
            }
        }
        UnloadZones(dt);
    }

    // Loads every zone of the active area around the point (and keeps loaded ones alive).
    private void CreateLocalZones(Vector3 refPoint)
    {
        Vector2s c = GetZone(refPoint);
        SpawnMode mode = ZNet.instance.IsServer() ? SpawnMode.Full : SpawnMode.Client;
        for (int y = c.y - m_activeArea; y <= c.y + m_activeArea; y++)
        {
            for (int x = c.x - m_activeArea; x <= c.x + m_activeArea; x++)
            {
                Vector2s z = new Vector2s(x, y);
                if (m_zones.TryGetValue(z, out ZoneData data))
                    data.m_ttl = 0f;
                else if (SpawnZone(z, mode, out GameObject root))
                    m_zones[z] = new ZoneData { m_root = root };
            }
        }
    }

    // Server: generates the content of zones around a player that this process has not loaded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateGhostZones(Vector3 refPoint)
    {
        Vector2s c = GetZone(refPoint);
        int r = m_activeArea + m_activeDistantArea;
        for (int y = c.y - r; y <= c.y + r; y++)
        {
            for (int x = c.x - r; x <= c.x + r; x++)
            {
                Vector2s z = new Vector2s(x, y);
                if (!m_generatedZones.Contains(z) && !m_zones.ContainsKey(z))
                    SpawnZone(z, SpawnMode.Ghost, out GameObject _);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        root = new GameObject("Zone " + zoneID);
        root.transform.position = GetZonePos(zoneID);
        if (mode != SpawnMode.Client && m_generatedZones.Add(zoneID))
            PlaceZoneContent(zoneID);
        if (mode == SpawnMode.Ghost)
        {
            // A ghost zone only generates its objects; nothing of it stays loaded here.
            Destroy(root);
            root = null;
        }
        return true;
    }

    // The zone's own networked content: its controller object, when the world has that prefab.
    private void PlaceZoneContent(Vector2s zoneID)
    {
        ZNetScene scene = ZNetScene.instance;
        if (ZDOMan.instance == null || scene == null || !scene.HasPrefab(c_ZoneCtrlHash))
            return;
        ZDO zdo = ZDOMan.instance.CreateNewZDO(GetZonePos(zoneID), c_ZoneCtrlHash);
        zdo.Persistent = true;
        zdo.SetOwner(0L);
    }

    private static readonly int c_ZoneCtrlHash = "_ZoneCtrl".GetStableHashCode();

    private void UnloadZones(float dt)
    {
        m_tempExpired.Clear();
        foreach (KeyValuePair<Vector2s, ZoneData> kv in m_zones)
        {
            kv.Value.m_ttl += dt;
            if (kv.Value.m_ttl > m_zoneTTL)
                m_tempExpired.Add(kv.Key);
        }
        foreach (Vector2s z in m_tempExpired)
        {
            if (m_zones[z].m_root != null)
                Destroy(m_zones[z].m_root);
            m_zones.Remove(z);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsZoneReadyForType(Vector2s zoneID, ZDO.ObjectType type)
    {
        // Flat ground has nothing to build first: a loaded zone takes every type of object.
        return m_zones.ContainsKey(zoneID);
    }

    public bool IsActiveAreaLoaded()
    {
        Vector2s c = GetZone(ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero);
        for (int y = c.y - m_activeArea; y <= c.y + m_activeArea; y++)
            for (int x = c.x - m_activeArea; x <= c.x + m_activeArea; x++)
                if (!m_zones.ContainsKey(new Vector2s(x, y)))
                    return false;
        return true;
    }

    public bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        return Math.Abs(zone.x - refCenterZone.x) <= m_activeArea && Math.Abs(zone.y - refCenterZone.y) <= m_activeArea;
    }

    // Whether zone b lies within a circle of radius zones around zone a; rounding up adds half a zone.
    public bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius, bool roundUp) => WithinRadius(a, b, radius, roundUp);

    internal static bool WithinRadius(Vector2s a, Vector2s b, int radius, bool roundUp)
    {
        float r = radius + (roundUp ? 0.5f : 0f);
        int dx = b.x - a.x, dy = b.y - a.y;
        return dx * dx + dy * dy <= r * r;
    }

    public float GetGroundHeight(Vector3 p) => s_groundHeight;

    // True where this process has the ground loaded.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = s_groundHeight;
        return m_zones.ContainsKey(GetZone(p));
    }

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    }

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, s_groundHeight, id.y * c_ZoneSize);

    public static SectorIndex SectorToIndex(int x, int y)
    {
        int ix = x + c_SectorWidth / 2, iy = y + c_SectorWidth / 2;
        bool inside = ix >= 0 && ix < c_SectorWidth && iy >= 0 && iy < c_SectorWidth;
        return new SectorIndex { Sector = inside ? iy * c_SectorWidth + ix : int.MaxValue };
    }
}
