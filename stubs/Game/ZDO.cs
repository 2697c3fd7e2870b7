// Stand-in for the game's ZDO: a networked object's typed values by name or hash, its owner, position and rotation.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;
    private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> _longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> _vecs = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> _quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, byte[]> _bytes = new Dictionary<int, byte[]>();
    private readonly Dictionary<int, ZDOID> _ids = new Dictionary<int, ZDOID>();
    private long _owner;
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private int _prefab;
    private bool _valid = true;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        _position = position;
    }

    public bool IsValid() => _valid;

    internal void Invalidate() => _valid = false;

    public long GetOwner() => _owner;

    public bool IsOwner() => _owner == ZDOMan.GetSessionID();

    /// <summary>
    /// Only stores the owner. The game's ZDO also counts an ownership revision, so the change
    /// reaches other peers.
    /// </summary>
    public void SetOwner(long uid) => _owner = uid;

    public int GetPrefab() => _prefab;

    public void SetPrefab(int prefab) => _prefab = prefab;

    public Vector3 GetPosition() => _position;

    /// <summary>
    /// Only stores the position. The game's ZDO also moves the object into the sector of its new
    /// position.
    /// </summary>
    public void SetPosition(Vector3 pos) => _position = pos;

    public Quaternion GetRotation() => _rotation;

    public void SetRotation(Quaternion rot) => _rotation = rot;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, ZDOID id) => Set(name.GetStableHashCode(), id);

    /// <summary>
    /// Every Set only writes into this object's own tables. Unlike the game's ZDO, a Set here
    /// raises no data revision, so nothing marks the object as changed for syncing.
    /// </summary>
    public void Set(int hash, float value) => Put(_floats, hash, value);

    public void Set(int hash, int value) => Put(_ints, hash, value);

    public void Set(int hash, bool value) => Put(_ints, hash, value ? 1 : 0);

    public void Set(int hash, long value) => Put(_longs, hash, value);

    public void Set(int hash, string value) => Put(_strings, hash, value ?? "");

    public void Set(int hash, Vector3 value) => Put(_vecs, hash, value);

    public void Set(int hash, Quaternion value) => Put(_quats, hash, value);

    public void Set(int hash, byte[] value) => Put(_bytes, hash, value);

    public void Set(int hash, ZDOID value) => Put(_ids, hash, value);

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);

    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);

    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);

    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    public float GetFloat(int hash, float defaultValue = 0f) => _floats.TryGetValue(hash, out float v) ? v : defaultValue;

    public int GetInt(int hash, int defaultValue = 0) => _ints.TryGetValue(hash, out int v) ? v : defaultValue;

    public bool GetBool(int hash, bool defaultValue = false) => _ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;

    public long GetLong(int hash, long defaultValue = 0L) => _longs.TryGetValue(hash, out long v) ? v : defaultValue;

    public string GetString(int hash, string defaultValue = "") => _strings.TryGetValue(hash, out string v) ? v : defaultValue;

    public Vector3 GetVec3(int hash, Vector3 defaultValue) => _vecs.TryGetValue(hash, out Vector3 v) ? v : defaultValue;

    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => _quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;

    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => _bytes.TryGetValue(hash, out byte[] v) ? v : defaultValue;

    public ZDOID GetZDOID(int hash) => _ids.TryGetValue(hash, out ZDOID v) ? v : ZDOID.None;

    private static void Put<T>(Dictionary<int, T> values, int hash, T value) => values[hash] = value;

    /// <summary>Kept in the world file (the ZNetView's m_persistent).</summary>
    internal bool Persistent;

    /// <summary>
    /// Writes this stub's own layout with a BinaryWriter: id, prefab, position, rotation, then each
    /// value table as a count and key/value pairs. The game's ZDO saves to a ZPackage in another
    /// layout. Load reads the tables back in exactly this order.
    /// </summary>
    internal void Save(BinaryWriter w)
    {
        w.Write(m_uid.UserID);
        w.Write(m_uid.ID);
        w.Write(_prefab);
        WriteVec(w, _position);
        WriteQuat(w, _rotation);
        Write(w, _floats, w.Write);
        Write(w, _ints, w.Write);
        Write(w, _longs, w.Write);
        Write(w, _strings, w.Write);
        Write(w, _vecs, v => WriteVec(w, v));
        Write(w, _quats, q => WriteQuat(w, q));
        Write(w, _bytes, b => { w.Write(b.Length); w.Write(b); });
        Write(w, _ids, id => { w.Write(id.UserID); w.Write(id.ID); });
    }

    internal static ZDO Load(BinaryReader r)
    {
        ZDO zdo = new ZDO(new ZDOID(r.ReadInt64(), r.ReadUInt32()), Vector3.zero);
        zdo._prefab = r.ReadInt32();
        zdo._position = ReadVec(r);
        zdo._rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        Read(r, zdo._floats, r.ReadSingle);
        Read(r, zdo._ints, r.ReadInt32);
        Read(r, zdo._longs, r.ReadInt64);
        Read(r, zdo._strings, r.ReadString);
        Read(r, zdo._vecs, () => ReadVec(r));
        Read(r, zdo._quats, () => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
        Read(r, zdo._bytes, () => r.ReadBytes(r.ReadInt32()));
        Read(r, zdo._ids, () => new ZDOID(r.ReadInt64(), r.ReadUInt32()));
        return zdo;
    }

    private static void Write<T>(BinaryWriter w, Dictionary<int, T> values, Action<T> write)
    {
        w.Write(values.Count);
        foreach (KeyValuePair<int, T> kv in values)
        {
            w.Write(kv.Key);
            write(kv.Value);
        }
    }

    private static void Read<T>(BinaryReader r, Dictionary<int, T> values, Func<T> read)
    {
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            int key = r.ReadInt32();
            values[key] = read();
        }
    }

    private static void WriteVec(BinaryWriter w, Vector3 v)
    {
        w.Write(v.x);
        w.Write(v.y);
        w.Write(v.z);
    }

    private static void WriteQuat(BinaryWriter w, Quaternion q)
    {
        w.Write(q.x);
        w.Write(q.y);
        w.Write(q.z);
        w.Write(q.w);
    }

    private static Vector3 ReadVec(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    public override string ToString() => m_uid.ToString();
}
