/*
 * Each test pins one rule of the sync: when a client acks and warns, which server configs it
 * refuses, when a server pushes or kicks, and which generators and domes are left alone. Frame
 * lengths are chosen to land just before or after the ten-second marks.
 */
using System.Net.Sockets;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShieldBubble.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on, related cases grouped.
    /// </summary>
    public class RuleTests : PluginTest
    {
        [Fact]
        public void ClientAcksOnlyAfterHandshakeUntilConfiguredAndWarnsOnce()
        {
            Configure("Radius = 30\n");
            using var server = Client(out _);
            // Sixteen seconds with no hello leave the server peer not ready, so the client sends
            // no ack and logs no retransmit.
            Run(16f);
            Assert.DoesNotContain("ack retransmit", Log);
            server.Send("hello 77 server");
            Run(1f);
            server.Send("rpc 77 SRConfig 120 True");
            Run(10f);
            Assert.Equal((120f, true), Net.Effective());
            // One ack over the whole run: after the config arrives, the client sends no more.
            Assert.Equal(1, Count(server.Received(), "SRModAck"));
            Assert.Equal(1, Count(Log, "no server config received"));
        }

        [Fact]
        public void ClientRefusesBadConfigsAndServerKeepsItsOwn()
        {
            Configure("Radius = 30\n");
            using var server = Client(out _);
            server.Send("hello 77 server");
            // Each of these is refused: sender 99 is not the server's uid 77, NaN is not a radius,
            // and 0.5 and 501 lie outside the accepted range, whose top is 500.
            foreach (var config in new[] { "99 SRConfig 120", "77 SRConfig NaN", "77 SRConfig 0.5", "77 SRConfig 501" })
                server.Send($"rpc {config} True");
            Run(1f);
            Assert.False(Net.HasServerConfig);
            server.Send("rpc 77 SRConfig 500 False");
            // Once a config is held, a later out-of-range one does not replace it, so 500 and
            // False remain.
            server.Send("rpc 77 SRConfig 600 True");
            Run(1f);
            Assert.Equal((500f, false), Net.Effective());
            // Resetting the client drops the server's values and falls back to the local 30 m,
            // enabled.
            Net.ResetClient();
            Assert.Equal((30f, true), Net.Effective());
            server.Send("rpc 77 SRConfig 500 False");
            Run(1f);
            // After destroying the client network and hosting instead, the server counts as having
            // its config and uses its own local values, not the 500 it received as a client.
            PlayerLoop.Reset();
            Server(out _);
            Assert.True(Net.HasServerConfig);
            Assert.Equal((30f, true), Net.Effective());
        }

        [Fact]
        public void DisabledServerKicksNobodyAndPushesOnceEnabled()
        {
            Configure("Radius = 120\nEnabled = false\n");
            Server(out int port);
            using var modded = Remote.Join(port, 42);
            using var vanilla = Remote.Join(port, 43);
            modded.Send("rpc 42 SRModAck");
            Run(15f);
            Assert.False(vanilla.Closed());
            Assert.DoesNotContain("SRConfig", modded.Received());
            // Enabling sends the acked peer exactly one push, and eleven more seconds still do not
            // kick it.
            Configure("Radius = 120\nEnabled = true\n");
            Run(1f);
            Assert.Equal(1, Count(modded.Received(), "SRConfig 120 True"));
            Run(11f);
            Assert.False(modded.Closed());
        }

        [Fact]
        public void AckWindowOpensWhenReadyKicksAfterTenSecondsAndForgetsLeftPeers()
        {
            Configure("Radius = 120\n");
            Server(out int port);
            // A raw connection with no hello stays not ready, so no ack wait starts during the
            // fifteen one-second frames.
            using var late = new Remote(new TcpClient("127.0.0.1", port));
            Run(15f, 1f);
            Assert.DoesNotContain("waiting for mod ack", Log);
            late.Send("hello 43 late");
            // The window opens with the hello: eleven one-second frames later the peer is still
            // connected, and the twelfth closes it.
            Run(11f, 1f);
            Assert.False(late.Closed());
            Run(1f, 1f);
            Assert.True(late.Closed());

            var modded = Remote.Join(port, 42);
            modded.Send("rpc 42 SRModAck");
            Run(1f);
            // The acked peer leaves, and when uid 42 joins again without acking it is kicked, so
            // the earlier ack was forgotten.
            modded.Dispose();
            Run(2f);
            using var back = Remote.Join(port, 42);
            Run(12f);
            Assert.True(back.Closed());
        }

        [Fact]
        public void AckedClientIsPushedEveryTenSecondsAndOnceOnChange()
        {
            Configure("Radius = 120\n");
            Server(out int port);
            using var client = Remote.Join(port, 42);
            client.Send("rpc 42 SRModAck");
            // Ten one-second frames give only the push that follows the ack, and the eleventh
            // frame brings the periodic one.
            Run(10f, 1f);
            Assert.Equal(1, Count(client.Received(), "SRConfig"));
            Run(1f, 1f);
            Assert.Equal(2, Count(client.Received(), "SRConfig"));
            Configure("Radius = 200\n");
            Run(2f, 1f);
            // A radius change adds exactly one push with 200 within the next two seconds.
            Assert.Equal(1, Count(client.Received(), "SRConfig 200"));
        }

        [Fact]
        public void GeneratorsOutsideTheRulesAndTheDomeAreNeverForced()
        {
            Configure("Radius = 30\n");
            // Draw distance is only raised: 30 + 50 = 80 is below the game's 100, so it stays.
            Assert.Equal(100f, new GameObject().AddComponent<ShieldDomeImageEffect>().m_drawDistance);
            // With no network yet, this generator is not networked, so it keeps the 30 m it was
            // given and is not moved to 120.
            var unnetworked = Generator();
            Run(1f);
            Configure("Radius = 120\n");
            Run(1f);
            Assert.Equal(30f, unnetworked.m_maxShieldRadius);

            Server(out _);
            var unfueled = Generator();
            unfueled.m_fuel = 0f;
            Run(1f);
            // With no fuel, the generator keeps the 120 it had and its target stays 0 after the
            // change to 200.
            Configure("Radius = 200\n");
            Run(1f);
            Assert.Equal((120f, 0f), (unfueled.m_maxShieldRadius, Traverse.Create(unfueled).Field<float>("m_radiusTarget").Value));

            // A generator created while the plugin is disabled keeps the game's defaults of 10, 20
            // and 0.5.
            Configure("Radius = 200\nEnabled = false\n");
            var disabled = Generator();
            Run(1f);
            Assert.Equal((10f, 20f, 0.5f), (disabled.m_minShieldRadius, disabled.m_maxShieldRadius, disabled.m_startStopSpeed));
        }
    }
}
