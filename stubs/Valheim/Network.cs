// Stand-in for the game's network (ZNet, ZRoutedRpc, ZPackage). There is no wire: a peer keeps what
// it sends, with each package as bytes, and the host hands a routed call to this peer's registered
// handler, as the network would deliver it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Whether the next ZNet the host creates is a server; set before creating it.</summary>
    public static bool m_isServer = true;
    private bool m_server;

    private void Awake()
    {
        instance = this;
        m_server = m_isServer;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() => m_server;
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Delegate> m_functions = new();

    /// <summary>What this peer sent: to whom (null: to the server), the call, its arguments.</summary>
    public readonly List<(long? target, string method, object[] args)> m_sent = new();

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => Send(null, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => Send(targetPeerID, methodName, parameters);

    private void Send(long? target, string method, object[] parameters)
        => m_sent.Add((target, method, parameters.Select(p => p is ZPackage z ? z.GetArray() : p).ToArray()));

    /// <summary>A call from another peer reaching this one; a package comes as its bytes.</summary>
    public void Deliver(long sender, string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out var f)) return;
        f.DynamicInvoke(parameters.Select(p => p is byte[] b ? new ZPackage(b) : p).Prepend(sender).ToArray());
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public float ReadSingle() => m_reader.ReadSingle();
    public byte[] GetArray() => m_stream.ToArray();
}
