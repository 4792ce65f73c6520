using System.Net.Sockets;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShieldBubble.Tests
{
    /// <summary>
    /// One test a job, through the plugin as the loader, engine and game stand-ins join it.
    /// </summary>
    public class JobTests : PluginTest
    {
        [Fact]
        public void LoadBindsClampedConfigPatchesAndStartsLoops()
        {
            // 900 is above the accepted maximum, so the stored radius is clamped to 500.
            Configure("Radius = 900\nEnabled = false\n");
            Assert.Equal((500f, false), (ConfigStore.Radius, ConfigStore.Enabled));
            Assert.True(Harmony.HasAnyPatches("melsalin.shieldbubble"));
            Assert.Contains("ShieldBubble ready: enabled=False, radius=500 m", Log);
            // The handler log line is checked only after a server exists and a frame has run.
            Server(out _);
            Run(1f);
            Assert.Contains("handlers registered (server: SRModAck)", Log);
        }

        [Fact]
        public void GeneratorTakesAndKeepsTheEffectiveRadius()
        {
            Configure("Radius = 120\n");
            Server(out _);
            var generator = Generator();
            Run(1f);
            // Min and max are both set to the configured radius, and the start-stop speed to 5.
            Assert.Equal((120f, 120f, 5f), (generator.m_minShieldRadius, generator.m_maxShieldRadius, generator.m_startStopSpeed));
            Configure("Radius = 200\n");
            // Thirty frames of 0.1 s: with speed 5, each frame closes min(1, 5 × 0.1) = half the
            // gap, so from 120 the radius is within 0.5 m of 200 well before the end.
            Run(3f, 0.1f);
            Assert.Equal((200f, 200f), (generator.m_minShieldRadius, generator.m_maxShieldRadius));
            // The generator's own UpdateShield moves the target only when fuel runs out or
            // returns, so a target of 200 shows the new radius reached it another way.
            Assert.Equal(200f, Traverse.Create(generator).Field<float>("m_radiusTarget").Value);
            Assert.Equal(200f, generator.m_radius, 0.5f);
        }

        [Fact]
        public void DomeDrawDistanceIsRaisedToRadiusPlusFifty()
        {
            Configure("Radius = 120\n");
            // 120 + 50 = 170, raised from the game's 100.
            Assert.Equal(170f, new GameObject().AddComponent<ShieldDomeImageEffect>().m_drawDistance);
        }

        [Fact]
        public void EditedConfigIsStoredLoggedAndPushed()
        {
            Configure("Radius = 120\n");
            Server(out int port);
            using var client = Remote.Join(port, 42);
            // The ack carries the same uid as the hello, so the server counts this peer as acked
            // before the edit.
            client.Send("rpc 42 SRModAck");
            Run(1f);
            Configure("Radius = 200\n");
            Assert.Equal(200f, ConfigStore.Radius);
            Assert.Contains("[ShieldBubble] Radius changed to 200 m", Log);
            Run(1f);
            // The leading space ties the match to the method name in the line "rpc SENDER SRConfig
            // 200 True".
            Assert.Contains(" SRConfig 200 True", client.Received());
            Configure("Radius = 200\nEnabled = false\n");
            Run(1f);
            Assert.Contains(" SRConfig 200 False", client.Received());
        }

        [Fact]
        public void ClientAcksTakesServerConfigAndResetsWhenServerIsLost()
        {
            Configure("Radius = 30\n");
            var generator = Generator();
            TcpListener listener;
            using (var server = Client(out listener))
            {
                Assert.Contains("handlers registered (client: SRConfig)", Log);
                // A peer is ready only once a hello sets its uid, and 77 is also the sender the
                // SRConfig line must carry.
                server.Send("hello 77 server");
                Run(1f);
                Assert.Contains(" SRModAck", server.Received());
                server.Send("rpc 77 SRConfig 120 True");
                Run(20f);
                Assert.Equal(120f, generator.m_radius, 0.5f);
                Assert.DoesNotContain("no server config received", Log);
            }
            // Leaving the using block closes the test's end, so the client reads zero bytes and
            // drops the peer.
            Run(1f);
            Assert.Contains("server lost connection: reset client sync", Log);
            Assert.Equal((30f, true), Net.Effective());
            // The client retries two seconds after the disconnect, and the listener is still open,
            // so the new connection waits to be accepted.
            Run(2f);
            using var again = new Remote(listener.AcceptTcpClient());
            again.Send("hello 77 server");
            Run(1f);
            Assert.Contains(" SRModAck", again.Received());
        }

        [Fact]
        public void ServerPushesToAckedClientsAndKicksTheOthers()
        {
            Configure("Radius = 120\n");
            Server(out int port);
            using var modded = Remote.Join(port, 42);
            using var vanilla = Remote.Join(port, 43);
            Run(1f);
            modded.Send("rpc 42 SRModAck");
            Run(1f);
            Assert.Contains(" SRConfig 120 True", modded.Received());
            // Past the ten-second ack window, the vanilla peer, which never acked, is kicked,
            // while the modded one gets its periodic second push.
            Run(11f);
            Assert.True(vanilla.Closed());
            Assert.False(modded.Closed());
            Assert.Equal(2, Count(modded.Received(), "SRConfig"));

            // Hosting a new session brings a new router, which must get the handler too.
            Server(out int next);
            Run(1f);
            using var rejoined = Remote.Join(next, 44);
            rejoined.Send("rpc 44 SRModAck");
            Run(1f);
            Assert.Contains(" SRConfig 120 True", rejoined.Received());
        }
    }
}
