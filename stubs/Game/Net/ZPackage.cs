// Stand-in for the game's ZPackage: only what src/ calls. A growable byte buffer written and read
// with BinaryWriter/BinaryReader; nested packages and byte arrays carry a 4-byte length prefix.
using System.IO;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0L;
    }

    public void Write(byte data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    /// <summary>
    /// A null string is written here as an empty one; the game's ZPackage passes it straight to
    /// BinaryWriter, which throws on a null string.
    /// </summary>
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg)
    {
        Write(pkg.GetArray());
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public byte ReadByte() => m_reader.ReadByte();
    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int n = m_reader.ReadInt32();
        if (n < 0 || n > m_stream.Length - m_stream.Position)
            throw new EndOfStreamException("ZPackage: byte array of " + n + " bytes past the end");
        return m_reader.ReadBytes(n);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(), w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        return new ZDOID(user, m_reader.ReadUInt32());
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public int GetPos() => (int)m_stream.Position;

    public void SetPos(int pos) => m_stream.Position = pos;

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }
}
