// Stand-in for the game's ZDOExtraData: only what src/ calls. Typed key/value data of every ZDO,
// keyed by (ZDOID, hash). Each world keeps its own store (ZDOMan.m_extraData); ZDO methods select
// their world's store before calling in here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZDOExtraData
{
    /// <summary>
    /// Only None and Portal exist here. The game's enum has further connection kinds, which this
    /// stub cannot represent.
    /// </summary>
    public enum ConnectionType : byte
    {
        None,
        Portal
    }

    internal sealed class Store
    {
        internal readonly Dictionary<ZDOID, Dictionary<int, float>> m_floats = new Dictionary<ZDOID, Dictionary<int, float>>();
        internal readonly Dictionary<ZDOID, Dictionary<int, Vector3>> m_vec3 = new Dictionary<ZDOID, Dictionary<int, Vector3>>();
        internal readonly Dictionary<ZDOID, Dictionary<int, Quaternion>> m_quats = new Dictionary<ZDOID, Dictionary<int, Quaternion>>();
        internal readonly Dictionary<ZDOID, Dictionary<int, int>> m_ints = new Dictionary<ZDOID, Dictionary<int, int>>();
        internal readonly Dictionary<ZDOID, Dictionary<int, long>> m_longs = new Dictionary<ZDOID, Dictionary<int, long>>();
        internal readonly Dictionary<ZDOID, Dictionary<int, string>> m_strings = new Dictionary<ZDOID, Dictionary<int, string>>();
        internal readonly Dictionary<ZDOID, Dictionary<int, byte[]>> m_byteArrays = new Dictionary<ZDOID, Dictionary<int, byte[]>>();
        internal readonly Dictionary<ZDOID, KeyValuePair<ConnectionType, ZDOID>> m_connections = new Dictionary<ZDOID, KeyValuePair<ConnectionType, ZDOID>>();
    }

    private sealed class BytesEqual : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[] a, byte[] b)
        {
            if (a == b) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        public int GetHashCode(byte[] a) => a == null ? 0 : a.Length;
    }

    private static readonly BytesEqual s_bytesEqual = new BytesEqual();
    private static readonly Store s_detached = new Store();
    // The store in use: set by ZDO methods (their world's store) and by World.Activate.
    internal static Store s_current = s_detached;

    /// <summary>
    /// In the game, ZDOExtraData holds a single set of static dictionaries. This stub swaps whole
    /// stores through s_current, and calls made while no world store is selected land in the shared
    /// detached store.
    /// </summary>
    private static Store Cur => s_current ?? s_detached;

    private static bool SetIn<T>(Dictionary<ZDOID, Dictionary<int, T>> all, ZDOID zid, int hash, T value, IEqualityComparer<T> cmp)
    {
        if (!all.TryGetValue(zid, out Dictionary<int, T> map))
            all[zid] = map = new Dictionary<int, T>();
        if (map.TryGetValue(hash, out T old) && cmp.Equals(old, value))
            return false;
        map[hash] = value;
        return true;
    }

    private static void AddIn<T>(Dictionary<ZDOID, Dictionary<int, T>> all, ZDOID zid, int hash, T value)
    {
        if (!all.TryGetValue(zid, out Dictionary<int, T> map))
            all[zid] = map = new Dictionary<int, T>();
        map[hash] = value;
    }

    private static T GetIn<T>(Dictionary<ZDOID, Dictionary<int, T>> all, ZDOID zid, int hash, T defaultValue)
    {
        return all.TryGetValue(zid, out Dictionary<int, T> map) && map.TryGetValue(hash, out T v) ? v : defaultValue;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Set(ZDOID zid, int hash, float value) => SetIn(Cur.m_floats, zid, hash, value, EqualityComparer<float>.Default);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Set(ZDOID zid, int hash, Vector3 value) => SetIn(Cur.m_vec3, zid, hash, value, EqualityComparer<Vector3>.Default);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Set(ZDOID zid, int hash, Quaternion value) => SetIn(Cur.m_quats, zid, hash, value, EqualityComparer<Quaternion>.Default);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Set(ZDOID zid, int hash, int value) => SetIn(Cur.m_ints, zid, hash, value, EqualityComparer<int>.Default);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Set(ZDOID zid, int hash, long value) => SetIn(Cur.m_longs, zid, hash, value, EqualityComparer<long>.Default);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Set(ZDOID zid, int hash, string value) => SetIn(Cur.m_strings, zid, hash, value, EqualityComparer<string>.Default);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Set(ZDOID zid, int hash, byte[] value) => SetIn(Cur.m_byteArrays, zid, hash, value, s_bytesEqual);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Add(ZDOID zid, int hash, float value) => AddIn(Cur.m_floats, zid, hash, value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Add(ZDOID zid, int hash, Vector3 value) => AddIn(Cur.m_vec3, zid, hash, value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Add(ZDOID zid, int hash, Quaternion value) => AddIn(Cur.m_quats, zid, hash, value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Add(ZDOID zid, int hash, int value) => AddIn(Cur.m_ints, zid, hash, value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Add(ZDOID zid, int hash, long value) => AddIn(Cur.m_longs, zid, hash, value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Add(ZDOID zid, int hash, string value) => AddIn(Cur.m_strings, zid, hash, value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Add(ZDOID zid, int hash, byte[] value) => AddIn(Cur.m_byteArrays, zid, hash, value);

    public static float GetFloat(ZDOID zid, int hash, float defaultValue = 0f) => GetIn(Cur.m_floats, zid, hash, defaultValue);
    public static Vector3 GetVec3(ZDOID zid, int hash, Vector3 defaultValue) => GetIn(Cur.m_vec3, zid, hash, defaultValue);
    public static Quaternion GetQuaternion(ZDOID zid, int hash, Quaternion defaultValue) => GetIn(Cur.m_quats, zid, hash, defaultValue);
    public static int GetInt(ZDOID zid, int hash, int defaultValue = 0) => GetIn(Cur.m_ints, zid, hash, defaultValue);
    public static long GetLong(ZDOID zid, int hash, long defaultValue = 0L) => GetIn(Cur.m_longs, zid, hash, defaultValue);
    public static string GetString(ZDOID zid, int hash, string defaultValue = "") => GetIn(Cur.m_strings, zid, hash, defaultValue);
    public static byte[] GetByteArray(ZDOID zid, int hash, byte[] defaultValue = null) => GetIn(Cur.m_byteArrays, zid, hash, defaultValue);

    public static bool SetConnection(ZDOID zid, ConnectionType type, ZDOID target)
    {
        Store s = Cur;
        if (s.m_connections.TryGetValue(zid, out KeyValuePair<ConnectionType, ZDOID> old) && old.Key == type && old.Value == target)
            return false;
        if (type == ConnectionType.None || target.IsNone())
            return s.m_connections.Remove(zid);
        s.m_connections[zid] = new KeyValuePair<ConnectionType, ZDOID>(type, target);
        return true;
    }

    public static bool GetConnection(ZDOID zid, out ConnectionType type, out ZDOID target)
    {
        bool found = Cur.m_connections.TryGetValue(zid, out KeyValuePair<ConnectionType, ZDOID> c);
        type = found ? c.Key : ConnectionType.None;
        target = found ? c.Value : ZDOID.None;
        return found;
    }

    // Drops every value of one object.
    public static void Release(ZDOID zid)
    {
        Store s = Cur;
        s.m_floats.Remove(zid);
        s.m_vec3.Remove(zid);
        s.m_quats.Remove(zid);
        s.m_ints.Remove(zid);
        s.m_longs.Remove(zid);
        s.m_strings.Remove(zid);
        s.m_byteArrays.Remove(zid);
        s.m_connections.Remove(zid);
    }

    internal static Dictionary<int, T> Values<T>(Dictionary<ZDOID, Dictionary<int, T>> all, ZDOID zid)
    {
        return all.TryGetValue(zid, out Dictionary<int, T> map) ? map : null;
    }
}
