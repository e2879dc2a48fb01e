// Stand-in for Valheim's networking (not the real game): one peer, the server, which owns what it creates.
// ZDOs hold typed values by key; RPCs are delivered to the handlers registered on this peer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>Deterministic 32-bit FNV-1a hash of the characters.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // This hash differs from Valheim's own GetStableHashCode algorithm, so a key hashed
            // here does not match the same key in the game.
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 397;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_eventCreature = "EventCreature".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    public bool m_persistent;
    public bool m_valid = true;
    int m_prefab;
    long m_owner;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; m_owner = ZDOMan.GetSessionID(); }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    T Get<T>(int key, T defaultValue) => m_values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;

    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;
    public void Set(int hash, byte[] value) => m_values[hash] = value;
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    public bool GetByteArray(string name, out byte[] value)
    {
        value = GetByteArray(name.GetStableHashCode());
        return value != null;
    }

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab + " owner " + m_owner;
}

/// <summary>The ZDOs of this peer, by id.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    uint m_nextUid = 1;

    public ZDOMan() { instance = this; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Removes a ZDO this peer owns; its instance goes with the next ZNetScene update.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_valid = false;
    }

    /// <summary>Stand-in extra: the ZDOs within <paramref name="radius"/> of a point on the ground plane.</summary>
    public void FindObjects(Vector3 point, float radius, List<ZDO> objects)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
            if (Utils.DistanceXZ(zdo.GetPosition(), point) <= radius) objects.Add(zdo);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
    }

    void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    /// <summary>
    /// Always true in this stub, unlike Valheim, where only the hosting or dedicated server peer
    /// returns true.
    /// </summary>
    public bool IsServer() => true;
    public int GetNrOfPlayers() => Player.GetAllPlayers().Count;
}

public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0;
    static bool s_ghostInit;

    public ZDO m_zdo;
    public bool m_persistent;
    public bool m_distant;
    public bool m_ghost;
    Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public static void StartGhostInit() => s_ghostInit = true;
    public static void FinishGhostInit() => s_ghostInit = false;

    void Awake()
    {
        m_functions = new Dictionary<string, Action<long, object[]>>();
        m_zdo = null;
        if (ZDOMan.instance == null) return;
        int prefab = Utils.GetPrefabName(gameObject).GetStableHashCode();
        m_ghost = s_ghostInit;
        if (m_ghost)
        {
            m_zdo = new ZDO(ZDOID.None, transform.position);
            m_zdo.SetPrefab(prefab);
        }
        else m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab);
        m_zdo.m_persistent = m_persistent;
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1]);

    /// <summary>Sends to the ZDO's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    /// <summary>Only this peer exists: a call for everybody or for this peer runs its handler here.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        if (targetID == Everybody || targetID == ZDOMan.GetSessionID())
            InvokeRPCFrom(ZDOMan.GetSessionID(), method, parameters);
    }

    /// <summary>Stand-in extra: runs the handler as if the call came from <paramref name="sender"/>.</summary>
    public void InvokeRPCFrom(long sender, string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Action<long, object[]> f)) f(sender, parameters ?? new object[0]);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0;
    readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc() { instance = this; }
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, (T)a[0]);

    /// <summary>Routed to the server, which is this peer.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(ZDOMan.GetSessionID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == Everybody || targetPeerID == ZDOMan.GetSessionID())
            InvokeRoutedRPCFrom(ZDOMan.GetSessionID(), methodName, parameters);
    }

    /// <summary>Stand-in extra: runs the handler as if the call came from <paramref name="sender"/>.</summary>
    public void InvokeRoutedRPCFrom(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Action<long, object[]> f)) f(sender, parameters ?? new object[0]);
    }
}

/// <summary>A binary package over a memory stream.</summary>
public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public ZPackage(string base64String) : this(Convert.FromBase64String(base64String)) { }

    public void Write(int data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }

    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int GetPos() => (int)m_stream.Position;
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
}
