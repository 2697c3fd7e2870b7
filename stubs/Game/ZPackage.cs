// Stand-in for the game's ZPackage: a byte buffer that values are written to and read back from in order.
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream, Encoding.UTF8);
        _reader = new BinaryReader(_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    private void Load(byte[] data)
    {
        Clear();
        _writer.Write(data);
        _stream.Position = 0L;
    }

    private void Clear()
    {
        _writer.Flush();
        _stream.SetLength(0L);
        _stream.Position = 0L;
    }

    public byte[] GetArray()
    {
        _writer.Flush();
        return _stream.ToArray();
    }

    public int Size()
    {
        _writer.Flush();
        return (int)_stream.Length;
    }

    public void SetPos(int pos)
    {
        _writer.Flush();
        _stream.Position = pos;
    }

    public void Write(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        _writer.Write(data.Length);
        _writer.Write(data);
    }

    public void Write(byte[] array)
    {
        _writer.Write(array.Length);
        _writer.Write(array);
    }

    public void Write(byte data) => _writer.Write(data);

    public void Write(int data) => _writer.Write(data);

    public void Write(long data) => _writer.Write(data);

    public void Write(float data) => _writer.Write(data);

    public void Write(double data) => _writer.Write(data);

    public void Write(bool data) => _writer.Write(data);

    public void Write(string data) => _writer.Write(data ?? "");

    public void Write(ZDOID id)
    {
        _writer.Write(id.UserID);
        _writer.Write(id.ID);
    }

    public void Write(Vector3 v3)
    {
        _writer.Write(v3.x);
        _writer.Write(v3.y);
        _writer.Write(v3.z);
    }

    public void Write(Quaternion q)
    {
        _writer.Write(q.x);
        _writer.Write(q.y);
        _writer.Write(q.z);
        _writer.Write(q.w);
    }

    public ZPackage ReadPackage() => new ZPackage(_reader.ReadBytes(_reader.ReadInt32()));

    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());

    public byte ReadByte() => _reader.ReadByte();

    public int ReadInt() => _reader.ReadInt32();

    public long ReadLong() => _reader.ReadInt64();

    public float ReadSingle() => _reader.ReadSingle();

    public double ReadDouble() => _reader.ReadDouble();

    public bool ReadBool() => _reader.ReadBoolean();

    public string ReadString() => _reader.ReadString();

    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());

    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

    public Quaternion ReadQuaternion() => new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
}
