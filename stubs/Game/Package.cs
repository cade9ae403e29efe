// Stand-in for the game's serialisation helpers: ZPackage, Utils and StringExtensionMethods.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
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

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        if (length < 0 || length > m_stream.Length - m_stream.Position)
        {
            throw new EndOfStreamException("Invalid byte array length");
        }
        return m_reader.ReadBytes(length);
    }

    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }
}

public static class Utils
{
    public static byte[] Compress(byte[] inputArray)
    {
        using (var output = new MemoryStream())
        {
            using (var gzip = new GZipStream(output, CompressionLevel.Fastest, true))
            {
                gzip.Write(inputArray, 0, inputArray.Length);
            }
            return output.ToArray();
        }
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        using (var input = new MemoryStream(inputArray))
        using (var gzip = new GZipStream(input, CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            gzip.CopyTo(output);
            return output.ToArray();
        }
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1)
                {
                    break;
                }
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}
