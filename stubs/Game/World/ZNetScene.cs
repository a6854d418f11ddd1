// Stand-in for the game's ZNetScene: only what src/ calls. The world's prefabs and the live
// instances of ZDOs: creates the objects around the local player and removes those that left.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    private const float c_CreateDestroyInterval = 0.1f;

    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances;

    private Dictionary<int, GameObject> m_namedPrefabs;
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private readonly HashSet<ZDO> m_tempKeep = new HashSet<ZDO>();
    private readonly List<ZDO> m_tempRemoved = new List<ZDO>();
    private float m_createDestroyTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_instances = new Dictionary<ZDO, ZNetView>();
        IndexPrefabs();
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void IndexPrefabs()
    {
        m_namedPrefabs = new Dictionary<int, GameObject>();
        foreach (GameObject p in m_prefabs)
            if (p != null)
                m_namedPrefabs[GetPrefabHash(p)] = p;
    }

    // ---- prefabs

    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int cut = n.IndexOf('(');
        return (cut > 0 ? n.Substring(0, cut) : n).Trim();
    }

    public static int GetPrefabHash(GameObject go) => GetPrefabName(go).GetStableHashCode();

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs == null || m_namedPrefabs.Count != m_prefabs.Count)
            IndexPrefabs();
        return m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public bool HasPrefab(int hash) => GetPrefab(hash) != null;

    // ---- instances

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
            return null;
        ZNetView.s_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.s_initZDO = null;
        return go;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    public bool HaveInstance(ZDO zdo) => m_instances.ContainsKey(zdo);

    // Destroys the object; its ZDO goes with it when this session owns it.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner())
                ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    // Whether the point lies in the active area around the reference zone.
    public static bool InActiveArea(Vector3 point, Vector2s refCenterZone)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        return Mathf.Abs(zone.x - refCenterZone.x) <= area && Mathf.Abs(zone.y - refCenterZone.y) <= area;
    }

    // ---- the create/remove pass

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_createDestroyTimer += Time.deltaTime;
        if (m_createDestroyTimer < c_CreateDestroyInterval)
            return;
        m_createDestroyTimer = 0f;
        CreateDestroyObjects();
    }

    // Around the local player only; a dedicated server creates nothing by itself.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDestroyObjects()
    {
        ZNet net = ZNet.instance;
        if (net == null || ZDOMan.instance == null || net.IsDedicated())
            return;
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        Vector2s zone = ZoneSystem.GetZone(net.GetReferencePosition());
        ZDOMan.instance.FindSectorObjects(zone, net.GetSimulationDistance(), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        // This stub instantiates every uncreated ZDO, near or distant, in a single pass; the
        // game's ZNetScene limits how many objects it creates per frame.
        foreach (ZDO zdo in currentNearObjects)
            if (!zdo.Created)
                CreateObject(zdo);
        foreach (ZDO zdo in currentDistantObjects)
            if (!zdo.Created)
                CreateObject(zdo);
    }

    // Removes the instances whose ZDO is in neither list (a non-persistent ZDO we own goes too)
    // and drops the entries whose view was destroyed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        m_tempKeep.Clear();
        m_tempKeep.UnionWith(currentNearObjects);
        m_tempKeep.UnionWith(currentDistantObjects);
        m_tempRemoved.Clear();
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
            if (kv.Value == null || !m_tempKeep.Contains(kv.Key))
                m_tempRemoved.Add(kv.Key);
        foreach (ZDO zdo in m_tempRemoved)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            zdo.Created = false;
            if (view == null)
                continue;
            view.ResetZDO();
            Object.Destroy(view.gameObject);
            if (!zdo.Persistent && zdo.IsOwner())
                ZDOMan.instance.DestroyZDO(zdo);
        }
    }
}
