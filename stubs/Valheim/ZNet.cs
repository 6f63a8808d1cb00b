// Stand-in for the game Valheim: the network data of a world object. A ZDO holds an object's values
// by name hash and the peer that owns (may write) it; a ZNetView ties a GameObject to its ZDO.
// There is one peer here, the local session (StandInGame.SessionId); another peer's ownership or
// writes are played by setting the owner or the values directly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The same hash for the same text in every run (FNV-1a), as names are hashed for ZDOs and status effects.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

/// <summary>The id of a ZDO; effects made for no object take the default one.</summary>
public struct ZDOID
{
}

/// <summary>The name hashes of the values the game keeps in ZDOs.</summary>
public static class ZDOVars
{
    /// <summary>A container's items, as the bytes of Inventory.Save.</summary>
    public static readonly int s_items = "items".GetStableHashCode();

    /// <summary>A door's state: 0 closed, 1 or -1 open (to one side or the other).</summary>
    public static readonly int s_state = "state".GetStableHashCode();

    /// <summary>1 while a player has the container open.</summary>
    public static readonly int s_inUse = "InUse".GetStableHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    private long m_owner;

    internal ZDO(long owner)
    {
        m_owner = owner;
    }

    /// <summary>Counts every write, so a reader can tell the data changed since it last looked.</summary>
    internal uint DataRevision { get; private set; }

    /// <summary>Makes another peer the owner (0: none); only the owner's writes count in the game.</summary>
    public void SetOwner(long owner)
    {
        m_owner = owner;
    }

    public bool IsOwner()
    {
        return m_owner == StandInGame.SessionId;
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    }

    public void Set(int hash, int value)
    {
        m_ints[hash] = value;
        DataRevision++;
    }

    /// <summary>A bool is kept as the int 1 or 0 under its name's hash.</summary>
    public bool GetBool(string name)
    {
        return GetInt(name.GetStableHashCode()) != 0;
    }

    public void Set(string name, bool value)
    {
        Set(name.GetStableHashCode(), value ? 1 : 0);
    }

    /// <summary>The array as it was set (not a copy), or null when none was.</summary>
    public byte[] GetByteArray(int hash)
    {
        return m_byteArrays.TryGetValue(hash, out byte[] value) ? value : null;
    }

    public void Set(int hash, byte[] value)
    {
        m_byteArrays[hash] = value;
        DataRevision++;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    // A view made in this session gets a new ZDO owned by this peer, as an object the local
    // player creates does.
    private void Awake()
    {
        if (m_zdo == null)
        {
            m_zdo = new ZDO(StandInGame.SessionId);
        }
    }

    public bool IsValid()
    {
        return this != null && m_zdo != null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    /// <summary>This peer takes the ZDO over, so what it writes counts.</summary>
    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(StandInGame.SessionId);
        }
    }
}

/// <summary>Bytes written and read back in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data)
        : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    /// <summary>Everything written so far.</summary>
    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void Write(int value) => m_writer.Write(value);

    public void Write(bool value) => m_writer.Write(value);

    public void Write(string value) => m_writer.Write(value ?? "");

    public int ReadInt() => m_reader.ReadInt32();

    public bool ReadBool() => m_reader.ReadBoolean();

    public string ReadString() => m_reader.ReadString();
}

/// <summary>The prefabs the world can spawn, by name.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }
}
