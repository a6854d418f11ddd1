// Stand-in for the game's ZDO: only what src/ calls. One networked object: id, prefab, owner,
// revisions, position/sector, flags, and typed values kept in its world's ZDOExtraData store.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public enum ObjectType : byte
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid = ZDOID.None;
    public int m_prefab;

    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private Vector2s m_sector;
    private long m_owner;
    private ushort m_ownerRevision;
    private uint m_dataRevision;
    private bool m_persistent;
    private bool m_distant;
    private ObjectType m_type;
    // The world this object is registered in (null while pooled or not yet registered).
    internal ZDOMan m_man;

    public bool Created { get; set; }

    public bool Persistent
    {
        get => m_persistent;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => m_persistent = value;
    }

    public bool Distant => m_distant;

    public ObjectType Type
    {
        get => m_type;
        set => m_type = value;
    }

    public ushort OwnerRevision
    {
        get => m_ownerRevision;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => m_ownerRevision = value;
    }

    public uint DataRevision
    {
        get => m_dataRevision;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => m_dataRevision = value;
    }

    // Points ZDOExtraData at this object's world before a value is read or written.
    private void Use()
    {
        // The game keeps one ZDOExtraData for the whole process. This stub keeps a store per
        // ZDOMan and points the shared s_current at this object's world, or at ZDOMan.instance
        // while unregistered, before each access, so values set in one world are not visible from
        // another.
        ZDOMan man = m_man ?? ZDOMan.instance;
        if (man != null)
            ZDOExtraData.s_current = man.m_extraData;
    }

    private long Session => m_man != null ? m_man.m_sessionID : ZDOMan.GetSessionID();

    public bool IsValid() => !m_uid.IsNone();

    internal void Reset()
    {
        Use();
        if (!m_uid.IsNone())
            ZDOExtraData.Release(m_uid);
        m_uid = ZDOID.None;
        m_prefab = 0;
        m_position = Vector3.zero;
        m_rotation = Quaternion.identity;
        m_sector = new Vector2s(0, 0);
        m_owner = 0L;
        m_ownerRevision = 0;
        m_dataRevision = 0u;
        m_persistent = false;
        m_distant = false;
        m_type = ObjectType.Default;
        m_man = null;
        Created = false;
    }

    // ---- owner

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == Session;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid)
    {
        if (m_owner == uid)
            return;
        SetOwnerInternal(uid);
        OwnerRevision = (ushort)(OwnerRevision + 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwnerInternal(long uid)
    {
        m_owner = uid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreaseDataRevision()
    {
        m_dataRevision++;
    }

    // ---- prefab, flags

    public int GetPrefab() => m_prefab;
    public void SetDistant(bool distant) => m_distant = distant;

    // ---- position and sector

    public Vector3 GetPosition() => m_position;
    public Vector2s GetSector() => m_sector;
    public Quaternion GetRotation() => m_rotation;

    public void SetPosition(Vector3 pos)
    {
        if (m_position.Equals(pos))
            return;
        InternalSetPosition(pos);
        IncreaseDataRevision();
    }

    // Moves the object without a new revision; a registered object changes sector lists as needed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalSetPosition(Vector3 pos)
    {
        if (m_position.Equals(pos))
            return;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (m_man != null && sector != m_sector)
        {
            m_man.RemoveFromSector(this, m_sector);
            m_sector = sector;
            m_position = pos;
            m_man.AddToSector(this, sector);
            return;
        }
        m_sector = sector;
        m_position = pos;
    }

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation.Equals(rot))
            return;
        m_rotation = rot;
        IncreaseDataRevision();
    }

    // ---- typed values

    public void Set(int hash, float value) { Use(); if (ZDOExtraData.Set(m_uid, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, Vector3 value) { Use(); if (ZDOExtraData.Set(m_uid, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, Quaternion value) { Use(); if (ZDOExtraData.Set(m_uid, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, int value) { Use(); if (ZDOExtraData.Set(m_uid, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, long value) { Use(); if (ZDOExtraData.Set(m_uid, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, string value) { Use(); if (ZDOExtraData.Set(m_uid, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, byte[] value) { Use(); if (ZDOExtraData.Set(m_uid, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) { Use(); return ZDOExtraData.GetFloat(m_uid, hash, defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { Use(); return ZDOExtraData.GetVec3(m_uid, hash, defaultValue); }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { Use(); return ZDOExtraData.GetQuaternion(m_uid, hash, defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { Use(); return ZDOExtraData.GetInt(m_uid, hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { Use(); return ZDOExtraData.GetLong(m_uid, hash, defaultValue); }
    public string GetString(int hash, string defaultValue = "") { Use(); return ZDOExtraData.GetString(m_uid, hash, defaultValue); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { Use(); return ZDOExtraData.GetByteArray(m_uid, hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);

    // ---- connections

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        Use();
        if (ZDOExtraData.SetConnection(m_uid, type, target))
            IncreaseDataRevision();
    }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        Use();
        return ZDOExtraData.GetConnection(m_uid, out ZDOExtraData.ConnectionType have, out ZDOID target) && have == type ? target : ZDOID.None;
    }

    // ---- wire form (the position travels beside it, in ZDOMan's ZDOData entries)

    public void Serialize(ZPackage pkg)
    {
        Use();
        ZDOExtraData.Store s = ZDOExtraData.s_current;
        // The byte layout written from here is this stub's own: counts are ints, every map is
        // written even when empty, and flags and type are separate bytes. The game's ZDO uses a
        // different, more compact layout, so packages do not carry between the stub and the game.
        pkg.Write(m_prefab);
        pkg.Write((byte)((m_persistent ? 1 : 0) | (m_distant ? 2 : 0)));
        pkg.Write((byte)m_type);
        pkg.Write(m_rotation);
        WriteMap(pkg, ZDOExtraData.Values(s.m_floats, m_uid), (p, v) => p.Write(v));
        WriteMap(pkg, ZDOExtraData.Values(s.m_vec3, m_uid), (p, v) => p.Write(v));
        WriteMap(pkg, ZDOExtraData.Values(s.m_quats, m_uid), (p, v) => p.Write(v));
        WriteMap(pkg, ZDOExtraData.Values(s.m_ints, m_uid), (p, v) => p.Write(v));
        WriteMap(pkg, ZDOExtraData.Values(s.m_longs, m_uid), (p, v) => p.Write(v));
        WriteMap(pkg, ZDOExtraData.Values(s.m_strings, m_uid), (p, v) => p.Write(v));
        WriteMap(pkg, ZDOExtraData.Values(s.m_byteArrays, m_uid), (p, v) => p.Write(v));
        ZDOExtraData.GetConnection(m_uid, out ZDOExtraData.ConnectionType type, out ZDOID target);
        pkg.Write((byte)type);
        pkg.Write(target);
    }

    private static void WriteMap<T>(ZPackage pkg, Dictionary<int, T> map, System.Action<ZPackage, T> write)
    {
        pkg.Write(map == null ? 0 : map.Count);
        if (map == null)
            return;
        foreach (KeyValuePair<int, T> kv in map)
        {
            pkg.Write(kv.Key);
            write(pkg, kv.Value);
        }
    }

    // Every key goes through ZDOExtraData.Add, so a receiver can adjust what gets stored.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        Use();
        m_prefab = pkg.ReadInt();
        byte flags = pkg.ReadByte();
        Persistent = (flags & 1) != 0;
        m_distant = (flags & 2) != 0;
        m_type = (ObjectType)pkg.ReadByte();
        m_rotation = pkg.ReadQuaternion();
        for (int n = pkg.ReadInt(); n > 0; n--) ZDOExtraData.Add(m_uid, pkg.ReadInt(), pkg.ReadSingle());
        for (int n = pkg.ReadInt(); n > 0; n--) ZDOExtraData.Add(m_uid, pkg.ReadInt(), pkg.ReadVector3());
        for (int n = pkg.ReadInt(); n > 0; n--) ZDOExtraData.Add(m_uid, pkg.ReadInt(), pkg.ReadQuaternion());
        for (int n = pkg.ReadInt(); n > 0; n--) ZDOExtraData.Add(m_uid, pkg.ReadInt(), pkg.ReadInt());
        for (int n = pkg.ReadInt(); n > 0; n--) ZDOExtraData.Add(m_uid, pkg.ReadInt(), pkg.ReadLong());
        for (int n = pkg.ReadInt(); n > 0; n--) ZDOExtraData.Add(m_uid, pkg.ReadInt(), pkg.ReadString());
        for (int n = pkg.ReadInt(); n > 0; n--) ZDOExtraData.Add(m_uid, pkg.ReadInt(), pkg.ReadByteArray());
        ZDOExtraData.ConnectionType type = (ZDOExtraData.ConnectionType)pkg.ReadByte();
        ZDOExtraData.SetConnection(m_uid, type, pkg.ReadZDOID());
    }
}
