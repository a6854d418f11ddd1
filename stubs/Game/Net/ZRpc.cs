// Stand-in for the game's ZRpc: only what src/ calls. Named remote calls over one socket: a call is
// the method name's hash followed by its serialised arguments.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZRpc : IDisposable
{
    public interface RpcMethodBase
    {
        void Invoke(ZRpc rpc, ZPackage pkg);
    }

    public class RpcMethod : RpcMethodBase
    {
        public Action<ZRpc> m_action;
        public RpcMethod(Action<ZRpc> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg) => m_action(rpc);
    }

    public class RpcMethod<A> : RpcMethodBase
    {
        public Action<ZRpc, A> m_action;
        public RpcMethod(Action<ZRpc, A> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg) => m_action.DynamicInvoke(Deserialize(rpc, m_action.Method.GetParameters(), pkg));
    }

    public class RpcMethod<A, B> : RpcMethodBase
    {
        public Action<ZRpc, A, B> m_action;
        public RpcMethod(Action<ZRpc, A, B> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg) => m_action.DynamicInvoke(Deserialize(rpc, m_action.Method.GetParameters(), pkg));
    }

    public class RpcMethod<A, B, C> : RpcMethodBase
    {
        public Action<ZRpc, A, B, C> m_action;
        public RpcMethod(Action<ZRpc, A, B, C> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg) => m_action.DynamicInvoke(Deserialize(rpc, m_action.Method.GetParameters(), pkg));
    }

    public class RpcMethod<A, B, C, D> : RpcMethodBase
    {
        public delegate void Method(ZRpc rpc, A p0, B p1, C p2, D p3);
        public Method m_action;
        public RpcMethod(Method action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg) => m_action.DynamicInvoke(Deserialize(rpc, m_action.Method.GetParameters(), pkg));
    }

    private ISocket m_socket;
    private readonly Dictionary<int, RpcMethodBase> m_functions = new Dictionary<int, RpcMethodBase>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public void Dispose()
    {
        m_socket?.Dispose();
        m_socket = null;
    }

    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<A>(string name, Action<ZRpc, A> f) => m_functions[name.GetStableHashCode()] = new RpcMethod<A>(f);
    public void Register<A, B>(string name, Action<ZRpc, A, B> f) => m_functions[name.GetStableHashCode()] = new RpcMethod<A, B>(f);
    public void Register<A, B, C>(string name, Action<ZRpc, A, B, C> f) => m_functions[name.GetStableHashCode()] = new RpcMethod<A, B, C>(f);
    public void Register<A, B, C, D>(string name, RpcMethod<A, B, C, D>.Method f) => m_functions[name.GetStableHashCode()] = new RpcMethod<A, B, C, D>(f);

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected())
            return;
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(null, pkg, parameters);
        m_socket.Send(pkg);
    }

    // Hands every package the socket has received to its handler (also those that arrived just
    // before the other side closed).
    public void Update()
    {
        // Unlike the game's ZRpc, this stub sends no pings and never times out a connection that
        // has gone quiet. It only drains the packages that have already arrived, so a dead peer
        // stays connected until its socket reports otherwise.
        while (m_socket != null && m_socket.GotNewData())
            HandlePackage(m_socket.Recv());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandlePackage(ZPackage package)
    {
        int hash = package.ReadInt();
        if (m_functions.TryGetValue(hash, out RpcMethodBase method))
            method.Invoke(this, package);
        else
            ZLog.LogWarning("ZRpc: no handler for method hash " + hash);
    }

    // ---- argument (de)serialisation, shared with ZRoutedRpc and ZNetView

    // Writes each value by its type (or by the matching parameter's type when given).
    public static void Serialize(ParameterInfo[] paramInfo, ZPackage pkg, object[] parameters)
    {
        for (int i = 0; i < parameters.Length; i++)
        {
            object v = parameters[i];
            Type t = paramInfo != null && i < paramInfo.Length ? paramInfo[i].ParameterType : v?.GetType();
            if (v != null && t != v.GetType() && v is IConvertible && typeof(IConvertible).IsAssignableFrom(t))
                v = Convert.ChangeType(v, t);
            Write(pkg, t, v);
        }
    }

    private static void Write(ZPackage pkg, Type t, object v)
    {
        if (t == typeof(int)) pkg.Write((int)v);
        else if (t == typeof(uint)) pkg.Write((uint)v);
        else if (t == typeof(long)) pkg.Write((long)v);
        else if (t == typeof(ulong)) pkg.Write((ulong)v);
        else if (t == typeof(float)) pkg.Write((float)v);
        else if (t == typeof(double)) pkg.Write((double)v);
        else if (t == typeof(bool)) pkg.Write((bool)v);
        else if (t == typeof(byte)) pkg.Write((byte)v);
        else if (t == typeof(string)) pkg.Write((string)v);
        else if (t == typeof(byte[])) pkg.Write((byte[])v);
        else if (t == typeof(ZPackage)) pkg.Write((ZPackage)v);
        else if (t == typeof(Vector3)) pkg.Write((Vector3)v);
        else if (t == typeof(Quaternion)) pkg.Write((Quaternion)v);
        else if (t == typeof(ZDOID)) pkg.Write((ZDOID)v);
        else if (t != null && t.GetMethod("Serialize", new[] { typeof(ZPackage) }) is MethodInfo ser && v != null)
            ser.Invoke(v, new object[] { pkg });
        else
            throw new ArgumentException("ZRpc: cannot serialise a value of type " + (t?.Name ?? "null"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static object[] Deserialize(ZRpc rpc, ParameterInfo[] paramInfo, ZPackage pkg)
    {
        List<object> parameters = new List<object>(paramInfo.Length) { rpc };
        Deserialize(paramInfo, pkg, ref parameters);
        return parameters.ToArray();
    }

    // Reads a value for every parameter after the first (the ZRpc or the sender id already in the list).
    public static void Deserialize(ParameterInfo[] paramInfo, ZPackage pkg, ref List<object> parameters)
    {
        for (int i = 1; i < paramInfo.Length; i++)
            parameters.Add(Read(pkg, paramInfo[i].ParameterType));
    }

    private static object Read(ZPackage pkg, Type t)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        MethodInfo des = t.GetMethod("Deserialize", new[] { typeof(ZPackage) });
        if (des != null && !des.IsStatic && t.GetConstructor(Type.EmptyTypes) != null)
        {
            object v = Activator.CreateInstance(t);
            des.Invoke(v, new object[] { pkg });
            return v;
        }
        throw new ArgumentException("ZRpc: cannot read a value of type " + t.Name);
    }
}
