// Stand-in for the game's ZNetView: only what src/ calls. Binds a GameObject to its ZDO and routes
// the object's named RPCs.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // Set by ZNetScene.CreateObject around the Instantiate; the new view's Awake takes it.
    internal static ZDO s_initZDO;

    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;
    private Dictionary<int, RoutedMethodBase> m_functions;

    private void Awake()
    {
        m_functions = new Dictionary<int, RoutedMethodBase>();
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else
        {
            if (ZDOMan.instance == null)
                return;
            // Spawned directly: a new object owned by this session.
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.GetPrefabHash(gameObject));
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.SetDistant(m_distant);
            m_zdo.SetRotation(transform.rotation);
        }
        m_zdo.Created = true;
        if (ZNetScene.instance != null)
            ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ResetZDO()
    {
        if (m_zdo != null)
            m_zdo.Created = false;
        m_zdo = null;
    }

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
            m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod(f));
    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod<T>(f));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod<T, U>(f));

    // Calls the method on the object's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid())
            ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid())
            ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        // A method hash with no registered handler is dropped without a word in this stub, while
        // the game's ZNetView logs a warning that it failed to find the RPC method.
        if (m_functions != null && m_functions.TryGetValue(rpcData.m_methodHash, out RoutedMethodBase method))
            method.Invoke(rpcData.m_senderPeerID, rpcData.m_parameters);
    }

    // The handler's arguments: the caller id, then one value per remaining parameter.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static object[] Deserialize(long callerID, ParameterInfo[] paramInfo, ZPackage pkg)
    {
        List<object> parameters = new List<object>(paramInfo.Length) { callerID };
        ZRpc.Deserialize(paramInfo, pkg, ref parameters);
        return parameters.ToArray();
    }
}
