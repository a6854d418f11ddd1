// Stand-in for the game's placed objects (WearNTear, TeleportWorld, Feast, Vagon, Floating, Ship's
// helm and the marker components src only looks for): only what src/ calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
}

public class WearNTear : MonoBehaviour
{
    private static readonly int s_healthHash = "health".GetStableHashCode();
    private const float c_WearInterval = 1f;

    public ZNetView m_nview;
    public HitData.DamageModifiers m_damages;
    public float m_health = 100f;
    private float m_wearTimer;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        m_wearTimer += Time.deltaTime;
        if (m_wearTimer < c_WearInterval)
            return;
        m_wearTimer = 0f;
        UpdateWear();
    }

    // The owner writes the piece's health back and removes a piece that has none left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(s_healthHash, m_health);
        if (health <= 0f)
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        zdo.Set(s_healthHash, health);
    }
}

public class TeleportWorld : MonoBehaviour
{
    private static readonly int s_tagHash = "tag".GetStableHashCode();
    private const float c_UpdateInterval = 0.5f;
    private const float c_ExitDistance = 2f;

    private ZNetView m_nview;
    private float m_updateTimer;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < c_UpdateInterval)
            return;
        m_updateTimer = 0f;
        UpdatePortal();
    }

    public string GetTag() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_tagHash, "") : "";

    public void SetTag(string tag)
    {
        if (m_nview != null && m_nview.IsOwner())
            m_nview.GetZDO().Set(s_tagHash, tag);
    }

    public bool HaveTarget() => m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone();

    // The owner links an unlinked portal to another one with the same tag that is unlinked or linked to it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePortal()
    {
        if (m_nview == null || !m_nview.IsOwner() || HaveTarget() || ZDOMan.instance == null)
            return;
        ZDO zdo = m_nview.GetZDO();
        string tag = GetTag();
        foreach (ZDO other in ZDOMan.instance.m_objectsByID.Values)
        {
            if (other == zdo || other.GetPrefab() != zdo.GetPrefab() || other.GetString(s_tagHash, "") != tag)
                continue;
            ZDOID linked = other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (!linked.IsNone() && linked != zdo.m_uid)
                continue;
            zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
            if (other.IsOwner())
                other.SetConnection(ZDOExtraData.ConnectionType.Portal, zdo.m_uid);
            return;
        }
    }

    // Sends the player to the linked portal, a little in front of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (player == null || !HaveTarget())
            return;
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null)
            return;
        Quaternion rot = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rot * Vector3.forward * c_ExitDistance, rot, true);
    }
}

public class Feast : MonoBehaviour
{
    private static readonly int s_stackHash = "stack".GetStableHashCode();

    [System.Serializable]
    public class FeastLevel
    {
        public GameObject m_onAboveEquals;
        public GameObject m_onBelow;
        public float m_threshold;
        public float m_thresholdBelowMax;
    }

    public string m_name = "";
    public int m_eatStacks = 5;
    public List<FeastLevel> m_feastParts = new List<FeastLevel>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid())
            return;
        m_nview.Register("RPC_TryEat", RPC_TryEat);
        m_nview.Register("RPC_OnEat", RPC_OnEat);
        UpdateVisual();
    }

    public int GetStack() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_stackHash, m_eatStacks) : m_eatStacks;
    public float GetStackPercentige() => m_eatStacks > 0 ? (float)GetStack() / m_eatStacks : 0f;

    // The player takes a portion and asks the owner to serve it.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || player == null || m_nview == null || !m_nview.IsValid() || GetStack() <= 0 || !player.CanEat(m_name))
            return false;
        player.EatFood(m_name);
        m_nview.InvokeRPC("RPC_TryEat");
        return true;
    }

    private void RPC_TryEat(long sender)
    {
        if (m_nview.IsOwner() && GetStack() > 0)
            m_nview.InvokeRPC(ZRoutedRpc.Everybody, "RPC_OnEat");
    }

    // Everyone redraws; only the owner takes the portion off the stack, which reaches the others
    // with the next object data.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OnEat(long sender)
    {
        if (m_nview.IsOwner())
            m_nview.GetZDO().Set(s_stackHash, Mathf.Max(0, GetStack() - 1));
        UpdateVisual();
    }

    // Shows the parts whose thresholds fit the current stack.
    public void UpdateVisual()
    {
        float pct = GetStackPercentige();
        foreach (FeastLevel level in m_feastParts)
        {
            if (level.m_onAboveEquals != null)
                level.m_onAboveEquals.SetActive(pct >= level.m_threshold);
            if (level.m_onBelow != null)
                level.m_onBelow.SetActive(pct < level.m_threshold && pct >= level.m_thresholdBelowMax);
        }
    }
}

public class Vagon : MonoBehaviour
{
    public Rigidbody[] m_wheels = new Rigidbody[0];
}

public class Floating : MonoBehaviour
{
    private const float c_MaxSink = 0.5f;

    private Rigidbody m_body;
    private ZNetView m_nview;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
    }

    private void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsOwner() && m_body != null && !m_body.isKinematic)
            TerrainCheck();
    }

    // A wheel (or the body) more than half a meter under the ground lifts the object until its
    // lowest point is on the ground; an object buried whole (its top under the ground) stays.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TerrainCheck()
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null)
            return;
        Vagon cart = GetComponent<Vagon>();
        float sink = float.MinValue;
        if (cart != null && cart.m_wheels.Length > 0)
        {
            foreach (Rigidbody wheel in cart.m_wheels)
                if (wheel != null)
                    sink = Mathf.Max(sink, zones.GetGroundHeight(wheel.position) - Bottom(wheel.gameObject, wheel.position.y));
        }
        else
        {
            sink = zones.GetGroundHeight(transform.position) - Bottom(gameObject, transform.position.y);
        }
        if (sink <= c_MaxSink)
            return;
        Collider hull = GetComponent<Collider>();
        float top = hull != null ? hull.bounds.max.y : transform.position.y;
        if (top < zones.GetGroundHeight(transform.position))
            return;
        transform.position += Vector3.up * sink;
        if (m_body != null && m_body.velocity.y < 0f)
            m_body.velocity = new Vector3(m_body.velocity.x, 0f, m_body.velocity.z);
    }

    private static float Bottom(GameObject go, float fallback)
    {
        float bottom = float.MaxValue;
        foreach (Collider c in go.GetComponentsInChildren<Collider>())
            if (!c.isTrigger)
                bottom = Mathf.Min(bottom, c.bounds.min.y);
        return bottom == float.MaxValue ? fallback : bottom;
    }
}

// A ship's helm: a player asks the ship's owner for it, and the owner gives it to that player when
// nobody holds it, recording the player's id as the ship's user.
public class Ship : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
            m_nview.Register<long>("RequestControl", RPC_RequestControl);
    }

    // Asks the owner for the helm, naming the player by the id on its character object.
    public void RequestControl(Player player)
    {
        m_nview.InvokeRPC("RequestControl", player.m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestControl(long sender, long playerID)
    {
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
    }
}

public class Projectile : MonoBehaviour { }
public class ZSyncAnimation : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
