using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx;
using UnityEngine;
using Xunit;

// The plugin's state is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShieldBubble.Tests
{
    /// <summary>
    /// Loads the plugin through the loader stand-in from a config file in a temporary folder, on a
    /// fresh engine and a reset Net, and captures the log.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        private readonly StringWriter _log = new StringWriter();
        private BaseUnityPlugin _plugin;

        protected PluginTest()
        {
            PlayerLoop.Reset();
            Net.Reset();
            Console.SetOut(_log);
        }

        protected string Log => _log.ToString();

        protected static int Count(string text, string part) => text.Split(part).Length - 1;

        /// <summary>
        /// Writes the config file; loads the plugin the first time, then reloads as the host does.
        /// </summary>
        protected void Configure(string config)
        {
            File.WriteAllText(Path.Combine(_dir, "melsalin.shieldbubble.cfg"), "[Shield]\n" + config);
            _plugin ??= Chainloader.Load(typeof(Plugin).Assembly, _dir);
            _plugin.Config.Reload();
        }

        /// <summary>
        /// Steps frames of dt seconds, giving the loopback a moment before each.
        /// </summary>
        protected static void Run(float seconds, float dt = 0.5f)
        {
            for (float t = 0f; t < seconds; t += dt)
            {
                Thread.Sleep(2);
                PlayerLoop.Step(dt);
            }
        }

        protected static void Server(out int port)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new GameObject().AddComponent<ZNet>().StartServer(port);
        }

        /// <summary>
        /// Starts a client network and returns the test's end of its connection, handshake not yet sent.
        /// </summary>
        protected static Remote Client(out TcpListener listener)
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new GameObject().AddComponent<ZNet>().StartClient(((IPEndPoint)listener.LocalEndpoint).Port, "client");
            Run(1f);
            return new Remote(listener.AcceptTcpClient());
        }

        protected static ShieldGenerator Generator() => new GameObject().AddComponent<ShieldGenerator>();

        public void Dispose()
        {
            PlayerLoop.Reset();
            Directory.Delete(_dir, true);
        }
    }

    /// <summary>
    /// The test's end of a connection, speaking the network stand-in's line protocol.
    /// </summary>
    public sealed class Remote : IDisposable
    {
        private readonly TcpClient _client;
        private readonly StringBuilder _received = new StringBuilder();

        public Remote(TcpClient client)
        {
            _client = client;
        }

        public static Remote Join(int port, long uid)
        {
            var remote = new Remote(new TcpClient("127.0.0.1", port));
            remote.Send($"hello {uid} remote");
            return remote;
        }

        public void Send(string line) => _client.GetStream().Write(Encoding.UTF8.GetBytes(line + "\n"));

        public string Received()
        {
            Thread.Sleep(5);
            while (_client.Available > 0)
            {
                var buffer = new byte[_client.Available];
                _received.Append(Encoding.UTF8.GetString(buffer, 0, _client.GetStream().Read(buffer)));
            }
            return _received.ToString();
        }

        public bool Closed()
        {
            Received();
            return _client.Client.Poll(0, SelectMode.SelectRead) && _client.Available == 0;
        }

        public void Dispose() => _client.Close();
    }
}
