// Stand-in for the game's ZSyncTransform and MonoUpdaters: only what src/ calls. The owner writes
// the object's transform into its ZDO; everyone else takes it from there.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncBodyVelocity = true;

    private ZNetView m_nview;
    private Rigidbody m_body;
    private bool m_isKinematicBody;
    public Vector3 m_positionCached;
    private Quaternion m_rotationCached = Quaternion.identity;
    private Vector3 m_velocityCached;
    private MonoUpdaters m_updaters;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_isKinematicBody = m_body != null && m_body.isKinematic;
        m_positionCached = transform.position;
        m_rotationCached = transform.rotation;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        m_updaters = MonoUpdaters.instance;
        if (m_updaters != null)
            m_updaters.m_syncTransforms.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
        if (m_updaters != null)
            m_updaters.m_syncTransforms.Remove(this);
        m_updaters = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid())
            return;
        if (m_nview.IsOwner())
            OwnerSync();
        else
            ClientSync();
    }

    // Writes what changed since the last write.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        Vector3 pos = transform.position;
        if (m_syncPosition && pos != m_positionCached)
        {
            zdo.SetPosition(pos);
            m_positionCached = pos;
        }
        Quaternion rot = transform.rotation;
        if (m_syncRotation && rot != m_rotationCached)
        {
            zdo.SetRotation(rot);
            m_rotationCached = rot;
        }
        if (m_syncBodyVelocity && m_body != null && m_body.velocity != m_velocityCached)
        {
            zdo.Set(ZDOVars.s_velHash, m_body.velocity);
            m_velocityCached = m_body.velocity;
        }
    }

    // Takes the owner's values.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClientSync()
    {
        // This stub sets the transform straight to the ZDO's position and rotation on each fixed
        // step; the game's ZSyncTransform moves a non-owner's object smoothly toward the synced
        // values instead of jumping.
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition)
        {
            Vector3 pos = zdo.GetPosition();
            if (pos != m_positionCached)
            {
                transform.position = pos;
                m_positionCached = pos;
            }
        }
        if (m_syncRotation)
        {
            Quaternion rot = zdo.GetRotation();
            if (rot != m_rotationCached)
            {
                transform.rotation = rot;
                m_rotationCached = rot;
            }
        }
        if (m_syncBodyVelocity && m_body != null && !m_isKinematicBody)
            m_body.velocity = zdo.GetVec3(ZDOVars.s_velHash, Vector3.zero);
    }
}

public class MonoUpdaters : MonoBehaviour
{
    public static MonoUpdaters instance;

    public readonly List<ZSyncTransform> m_syncTransforms = new List<ZSyncTransform>();
    public readonly List<VisEquipment> m_visEquipments = new List<VisEquipment>();
    private readonly List<ZSyncTransform> m_tempSync = new List<ZSyncTransform>();
    private readonly List<VisEquipment> m_tempVis = new List<VisEquipment>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_tempSync.Clear();
        m_tempSync.AddRange(m_syncTransforms);
        foreach (ZSyncTransform s in m_tempSync)
            if (s != null && s.isActiveAndEnabled)
                s.CustomFixedUpdate(dt);
    }

    // The late pass: equipment visuals follow what their characters hold.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        m_tempVis.Clear();
        m_tempVis.AddRange(m_visEquipments);
        foreach (VisEquipment v in m_tempVis)
            if (v != null && v.isActiveAndEnabled)
                v.CustomLateUpdate();
    }
}
