// Stand-in for the game's ZRoutedRpc: only what src/ calls. Calls addressed to a peer id (or to
// everybody) and optionally to one networked object; clients route through the server.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO = ZDOID.None;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_targetPeerID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_msgID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_targetPeerID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_msgID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    private readonly bool m_server;
    private long m_id;
    private long m_rpcMsgID;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public long GetServerPeerID()
    {
        if (m_server)
            return m_id;
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_server)
                return peer.m_uid;
        return 0L;
    }

    // A name can be registered once; a second registration throws ArgumentException.
    public void Register(string name, Action<long> f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod(f));
    public void Register<A>(string name, Action<long, A> f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod<A>(f));
    public void Register<A, B>(string name, Action<long, A, B> f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod<A, B>(f));
    public void Register<A, B, C>(string name, Action<long, A, B, C> f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod<A, B, C>(f));
    public void Register<A, B, C, D>(string name, RoutedMethod<A, B, C, D>.Method f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod<A, B, C, D>(f));
    public void Register<A, B, C, D, E>(string name, RoutedMethod<A, B, C, D, E>.Method f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod<A, B, C, D, E>(f));
    public void Register<A, B, C, D, E, F>(string name, RoutedMethod<A, B, C, D, E, F>.Method f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod<A, B, C, D, E, F>(f));

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData
        {
            m_msgID = ++m_rpcMsgID,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        ZRpc.Serialize(null, data.m_parameters, parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID == m_id || targetPeerID == Everybody)
            HandleRoutedRPC(data);
        if (targetPeerID != m_id)
            RouteRPC(data);
    }

    // The server sends a call to its target (or to everybody but the sender); a client sends it to the server.
    private void RouteRPC(RoutedRPCData data)
    {
        ZPackage pkg = new ZPackage();
        data.Serialize(pkg);
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady())
                continue;
            bool send = !m_server || (data.m_targetPeerID == Everybody ? peer.m_uid != data.m_senderPeerID : peer.m_uid == data.m_targetPeerID);
            if (send)
                peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody)
            HandleRoutedRPC(data);
        if (m_server && data.m_targetPeerID != m_id)
            RouteRPC(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleRoutedRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out RoutedMethodBase method))
                method.Invoke(data.m_senderPeerID, data.m_parameters);
            return;
        }
        ZNetScene scene = ZNetScene.instance;
        if (scene == null)
            return;
        var target = scene.FindInstance(data.m_targetZDO);
        ZNetView view = target != null ? target.GetComponent<ZNetView>() : null;
        if (view != null)
            view.HandleRoutedRPC(data);
    }
}

public interface RoutedMethodBase
{
    void Invoke(long rpc, ZPackage pkg);
}

public class RoutedMethod : RoutedMethodBase
{
    public Action<long> m_action;
    public RoutedMethod(Action<long> action) { m_action = action; }
    public void Invoke(long rpc, ZPackage pkg) => m_action(rpc);
}

public class RoutedMethod<A> : RoutedMethodBase
{
    public Action<long, A> m_action;
    public RoutedMethod(Action<long, A> action) { m_action = action; }
    public void Invoke(long rpc, ZPackage pkg) => m_action.DynamicInvoke(ZNetView.Deserialize(rpc, m_action.Method.GetParameters(), pkg));
}

public class RoutedMethod<A, B> : RoutedMethodBase
{
    public Action<long, A, B> m_action;
    public RoutedMethod(Action<long, A, B> action) { m_action = action; }
    public void Invoke(long rpc, ZPackage pkg) => m_action.DynamicInvoke(ZNetView.Deserialize(rpc, m_action.Method.GetParameters(), pkg));
}

public class RoutedMethod<A, B, C> : RoutedMethodBase
{
    public Action<long, A, B, C> m_action;
    public RoutedMethod(Action<long, A, B, C> action) { m_action = action; }
    public void Invoke(long rpc, ZPackage pkg) => m_action.DynamicInvoke(ZNetView.Deserialize(rpc, m_action.Method.GetParameters(), pkg));
}

public class RoutedMethod<A, B, C, D> : RoutedMethodBase
{
    public delegate void Method(long sender, A p0, B p1, C p2, D p3);
    public Method m_action;
    public RoutedMethod(Method action) { m_action = action; }
    public void Invoke(long rpc, ZPackage pkg) => m_action.DynamicInvoke(ZNetView.Deserialize(rpc, m_action.Method.GetParameters(), pkg));
}

public class RoutedMethod<A, B, C, D, E> : RoutedMethodBase
{
    public delegate void Method(long sender, A p0, B p1, C p2, D p3, E p4);
    public Method m_action;
    public RoutedMethod(Method action) { m_action = action; }
    public void Invoke(long rpc, ZPackage pkg) => m_action.DynamicInvoke(ZNetView.Deserialize(rpc, m_action.Method.GetParameters(), pkg));
}

public class RoutedMethod<A, B, C, D, E, F> : RoutedMethodBase
{
    public delegate void Method(long sender, A p0, B p1, C p2, D p3, E p4, F p5);
    public Method m_action;
    public RoutedMethod(Method action) { m_action = action; }
    public void Invoke(long rpc, ZPackage pkg) => m_action.DynamicInvoke(ZNetView.Deserialize(rpc, m_action.Method.GetParameters(), pkg));
}
