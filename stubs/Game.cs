// Stand-in for the game, a host program that no registry serves: the shield generator, the dome effect
// and the network, with only the members that the plugin and the example call. Peers talk over plain
// TCP on 127.0.0.1, one text line per message: `hello UID NAME` is the handshake each side sends, and
// `rpc SENDER METHOD ARGS...` a routed RPC. Messages are handled on the frame loop.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    public float m_minShieldRadius = 10f;
    public float m_maxShieldRadius = 20f;
    public float m_startStopSpeed = 0.5f;
    /// <summary>Fuel left; the host sets it.</summary>
    public float m_fuel = 1f;
    /// <summary>The dome's current radius.</summary>
    public float m_radius;

    private ZNetView m_nview;
    private float m_lastFuel;
    private float m_radiusTarget;

    private void Start()
    {
        m_nview = new ZNetView();
    }

    private void Update()
    {
        UpdateShield();
        m_radius += (m_radiusTarget - m_radius) * Math.Min(1f, m_startStopSpeed * Time.deltaTime);
    }

    // Not inlined into Update, so a Harmony patch on it always runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateShield()
    {
        // The target is set only when the fuel runs out or comes back, not when the radius changes.
        if ((m_fuel > 0f) != (m_lastFuel > 0f))
            m_radiusTarget = m_fuel > 0f ? m_maxShieldRadius : 0f;
        m_lastFuel = m_fuel;
    }
}

public class ShieldDomeImageEffect : MonoBehaviour
{
    public float m_drawDistance = 100f;

    private void Awake()
    {
        // The game sets up the dome's material here; the stand-in draws nothing.
    }
}

public class ZNetView
{
    /// <summary>An object is networked once the network exists.</summary>
    public bool IsValid() => ZNet.instance != null;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    internal TcpClient _client;
    internal readonly StringBuilder _received = new StringBuilder();

    /// <summary>Ready once the peer's handshake has given its uid.</summary>
    public bool IsReady() => m_uid != 0;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Action<long, string[]>> _handlers = new Dictionary<string, Action<long, string[]>>();

    public void Register(string name, Action<long> f)
    {
        _handlers[name] = (sender, args) => f(sender);
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        _handlers[name] = (sender, args) => f(sender, Parse<T>(args[0]), Parse<U>(args[1]));
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var line = new StringBuilder($"rpc {ZNet.instance._uid} {methodName}");
        foreach (var parameter in parameters)
            line.Append(' ').Append(Convert.ToString(parameter, CultureInfo.InvariantCulture));
        ZNet.instance.Send(targetPeerID, line.ToString());
    }

    /// <summary>An RPC with no registered handler is ignored.</summary>
    internal void Receive(long sender, string methodName, string[] args)
    {
        if (_handlers.TryGetValue(methodName, out var handler))
            handler(sender, args);
    }

    private static T Parse<T>(string text) => (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    internal readonly long _uid = Random.Shared.NextInt64(1, long.MaxValue);
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private TcpListener _listener;
    private string _name;
    private int _port;
    private float _nextConnect;

    public void StartServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Begin("server");
    }

    /// <summary>
    /// Connects to the server on this machine, and keeps trying every two seconds while it has none.
    /// </summary>
    public void StartClient(int port, string name)
    {
        _port = port;
        Begin(name);
    }

    private void Begin(string name)
    {
        _name = name;
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public bool IsServer() => _listener != null;

    public ZNetPeer GetServerPeer() => IsServer() || _peers.Count == 0 ? null : _peers[0];

    public List<ZNetPeer> GetConnectedPeers() => new List<ZNetPeer>(_peers);

    public void Disconnect(ZNetPeer peer)
    {
        peer._client.Close();
        _peers.Remove(peer);
        _nextConnect = Time.time + 2f;
        Console.WriteLine($"[ZNet] disconnected '{peer.m_playerName}'");
    }

    private void Update()
    {
        if (IsServer())
        {
            while (_listener.Pending())
                AddPeer(_listener.AcceptTcpClient());
        }
        else if (_peers.Count == 0 && Time.time >= _nextConnect)
        {
            _nextConnect = Time.time + 2f;
            try
            {
                AddPeer(new TcpClient("127.0.0.1", _port));
            }
            catch (SocketException)
            {
                // No server yet; try again later.
            }
        }
        foreach (var peer in _peers.ToArray())
            Receive(peer);
    }

    private void AddPeer(TcpClient client)
    {
        var peer = new ZNetPeer { _client = client };
        _peers.Add(peer);
        Write(peer, $"hello {_uid} {_name}");
    }

    internal void Send(long uid, string line)
    {
        var peer = _peers.Find(p => p.m_uid == uid);
        if (peer != null)
            Write(peer, line);
    }

    private static void Write(ZNetPeer peer, string line)
    {
        try
        {
            peer._client.GetStream().Write(Encoding.UTF8.GetBytes(line + "\n"));
        }
        catch (IOException)
        {
            // A closed connection is dropped when it is next read.
        }
    }

    private void Receive(ZNetPeer peer)
    {
        var socket = peer._client.Client;
        try
        {
            if (socket.Poll(0, SelectMode.SelectRead))
            {
                var buffer = new byte[Math.Max(socket.Available, 1)];
                int read = socket.Receive(buffer);
                if (read == 0)
                {
                    Disconnect(peer);
                    return;
                }
                peer._received.Append(Encoding.UTF8.GetString(buffer, 0, read));
            }
        }
        catch (SocketException)
        {
            Disconnect(peer);
            return;
        }
        var text = peer._received.ToString();
        int end;
        while ((end = text.IndexOf('\n')) >= 0)
        {
            var parts = text.Substring(0, end).Split(' ');
            text = text.Substring(end + 1);
            if (parts[0] == "hello")
            {
                peer.m_uid = long.Parse(parts[1]);
                peer.m_playerName = string.Join(" ", parts, 2, parts.Length - 2);
                Console.WriteLine($"[ZNet] connected '{peer.m_playerName}'");
            }
            else if (parts[0] == "rpc")
                ZRoutedRpc.instance.Receive(long.Parse(parts[1]), parts[2], parts[3..]);
        }
        peer._received.Clear().Append(text);
    }

    private void OnDestroy()
    {
        _listener?.Stop();
        foreach (var peer in _peers)
            peer._client.Close();
        instance = null;
        ZRoutedRpc.instance = null;
    }
}
