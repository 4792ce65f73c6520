using System.Collections.Generic;

namespace ShieldBubble
{
    public static class Net
    {
        // RPC names
        public const string RpcModAck = "SRModAck";
        public const string RpcConfig = "SRConfig";

        // Timing / anti-spam constants
        public const float AckTimeoutSeconds = 10f;
        /// <summary>
        /// A peer that has acked gets the config again at least this often, so a lost push is
        /// repaired within one interval plus the one-second poll period.
        /// </summary>
        public const float RepushSeconds = 10f;

        // Radius range accepted from the server (matches the Radius config range)
        public const float MinRadius = 1f;
        /// <summary>
        /// Pushes outside this range are ignored by the client, which then keeps its previous
        /// server config or its local one.
        /// </summary>
        public const float MaxRadius = 500f;

        // Server dirty-flag: set by config changes
        private static bool s_dirty;
        private static float s_now;
        private static int s_ackRetransmits;

        // Client active state (overrides local config)
        public static bool HasServerConfig { get; private set; }
        public static float ServerRadius { get; private set; }
        public static bool ServerEnabled { get; private set; }

        /// <summary>
        /// Per-peer server state keyed by peer uid; entries for peers no longer connected are
        /// dropped at the start of each poll.
        /// </summary>
        private static readonly Dictionary<long, float> s_firstSeen = new Dictionary<long, float>();
        private static readonly Dictionary<long, bool> s_acked = new Dictionary<long, bool>();
        private static readonly Dictionary<long, float> s_lastPush = new Dictionary<long, float>();

        /// Client: what the player should use right now.
        public static (float radius, bool enabled) Effective()
        {
            var z = ZNet.instance;
            // A host or dedicated server always uses its own config; server-sent values apply only
            // to remote clients.
            if (z == null || z.IsServer())
                return (ConfigStore.Radius, ConfigStore.Enabled);
            if (HasServerConfig)
                return (ServerRadius, ServerEnabled);
            return (ConfigStore.Radius, ConfigStore.Enabled);
        }

        /// Client: send mod registration ack to server.
        /// Idempotent: bails out once config is active.
        public static void ClientSendAck(long serverUid)
        {
            // Called every second from the client loop, so the ack repeats until a config arrives
            // or the connection drops.
            if (HasServerConfig) return;   // done -- stop acking
            if (serverUid <= 0) return;     // invalid UID, wait for handshake
            var routed = ZRoutedRpc.instance;
            if (routed == null) return;
            s_ackRetransmits++;
            Plugin.Warn($"[ShieldBubble] ack retransmit n={s_ackRetransmits} → uid {serverUid}");
            routed.InvokeRoutedRPC(serverUid, RpcModAck);
        }

        /// Client: receive server distribution.
        public static void ClientOnServerConfig(long sender, float radius, bool enabled)
        {
            var z = ZNet.instance;
            if (z == null) return;
            var sp = z.GetServerPeer();
            // Only the connected server peer may set the config; routed RPCs from any other uid
            // are ignored.
            if (sp == null || sender != sp.m_uid) return;
            // NaN fails every comparison, so it needs its own test to be rejected.
            if (float.IsNaN(radius) || radius < MinRadius || radius > MaxRadius) return;
            ServerRadius = radius;
            ServerEnabled = enabled;
            HasServerConfig = true;
            // Restarts the retransmit counter so the next session's log numbering begins at one.
            s_ackRetransmits = 0;
            Plugin.Warn($"[ShieldBubble] config from server: radius={radius:0} m, enabled={enabled}");
        }

        /// Client: reset sync state (e.g. on server disconnect).
        public static void ResetClient()
        {
            HasServerConfig = false;
            ServerRadius = 0f;
            ServerEnabled = false;
            s_ackRetransmits = 0;
        }

        /// Mark dirty so next poll pushes config to all ready, acked peers.
        public static void MarkDirty()
        {
            s_dirty = true;
        }

        // ------------------------------------------------------------------
        // Server (dedicated server only in effect)
        // ------------------------------------------------------------------

        /// Server: handle incoming mod-ack from a client.
        public static void ServerOnModAck(long senderUid)
        {
            // The ack is recorded even when disabled, so this peer is never kicked and receives
            // pushes as soon as Enabled turns back on.
            s_acked[senderUid] = true;
            if (!ConfigStore.Enabled)
                return;   // ack recorded, but no immediate push when disabled
            var routed = ZRoutedRpc.instance;
            if (routed == null) return;
            routed.InvokeRoutedRPC(senderUid, RpcConfig, ConfigStore.Radius, ConfigStore.Enabled);
            // Stamps the repush timer with the time of the last poll, since this handler has no
            // clock of its own.
            s_lastPush[senderUid] = s_now;
            Plugin.Warn(
                $"[ShieldBubble] mod ack from '{PeerName(senderUid)}' (uid={senderUid}) "
                + $"→ pushed config (radius={ConfigStore.Radius:0} m, enabled={ConfigStore.Enabled})");
        }

        /// Server: periodic poll loop.
        public static void ServerPollOnce(float now)
        {
            var z = ZNet.instance;
            if (z == null || !z.IsServer())
                return;

            s_now = now;
            var peers = z.GetConnectedPeers();
            if (peers == null)
                return;

            // 1. Expiry: remove firstSeen for peers that left
            var expired = new List<long>();
            // Keys are collected first and removed afterwards because a Dictionary cannot be
            // modified while its keys are enumerated.
            foreach (var uid in s_firstSeen.Keys)
                if (!PeersContain(peers, uid))
                    expired.Add(uid);
            foreach (var uid in expired)
            {
                s_firstSeen.Remove(uid);
                s_lastPush.Remove(uid);
            }

            // Also clean up acked/lastPush for peers that left
            var expiredAcked = new List<long>();
            foreach (var uid in s_acked.Keys)
                if (!PeersContain(peers, uid))
                    expiredAcked.Add(uid);
            foreach (var uid in expiredAcked)
            {
                s_acked.Remove(uid);
                s_lastPush.Remove(uid);
            }

            // 2. No peers at all
            if (peers.Count == 0)
            {
                // The dirty flag is cleared only once RPC is available, so a change made before
                // networking starts is still pushed later.
                if (ZRoutedRpc.instance != null)
                    s_dirty = false;
                return;
            }

            // 3. Loop over ready peers
            bool enabled = ConfigStore.Enabled;
            float radius = ConfigStore.Radius;
            var routed = ZRoutedRpc.instance;

            for (int i = 0; i < peers.Count; i++)
            {
                var peer = peers[i];
                if (peer == null) continue;
                // Peers still handshaking are skipped, so their ack timeout starts only once they
                // are ready.
                if (!peer.IsReady()) continue;

                long uid = peer.m_uid;

                // Enabled=false -> skip enforcement and repushes; acked peers still get each change,
                // so the one that turned it off stops them using the old server config.
                if (!enabled && !(s_dirty && s_acked.ContainsKey(uid))) continue;

                // 3a. Enforcement
                if (!s_acked.ContainsKey(uid))
                {
                    // Not yet acked -- initialise window on first sight
                    if (!s_firstSeen.ContainsKey(uid))
                    {
                        s_firstSeen[uid] = now;
                        Plugin.Warn($"[ShieldBubble] peer '{peer.m_playerName}' (uid={uid}) waiting for mod ack");
                    }
                    // Counted from the first poll that saw this peer ready and unacked; with the
                    // one-second poll, a kick comes about 10 to 11 seconds later.
                    if (now - s_firstSeen[uid] > AckTimeoutSeconds)
                    {
                        Plugin.Warn(
                            $"[ShieldBubble] kicking '{peer.m_playerName}' (uid={uid}): "
                            + $"missing mod (no ack after {AckTimeoutSeconds:0} s)");
                        s_firstSeen.Remove(uid);
                        s_lastPush.Remove(uid);
                        z.Disconnect(peer);
                    }
                }
                else
                {
                    // Acked -- check push / dirty trigger
                    bool shouldPush = false;

                    if (s_dirty)
                        shouldPush = true;
                    // A peer with no recorded push is only pushed on a dirty poll; normally the
                    // ack handler has already stamped it.
                    if (s_lastPush.TryGetValue(uid, out float last))
                    {
                        if (now - last >= RepushSeconds)
                            shouldPush = true;
                    }

                    if (shouldPush && routed != null)
                    {
                        routed.InvokeRoutedRPC(uid, RpcConfig, radius, enabled);
                        s_lastPush[uid] = now;
                        Plugin.Warn(
                            $"[ShieldBubble] pushed config to '{peer.m_playerName}' (uid={uid}): "
                            + $"radius={radius:0} m, enabled={enabled}");
                    }
                }
            }

            // 4. Clear dirty flag (only when ZRoutedRpc is usable)
            if (routed != null)
                s_dirty = false;
        }

        private static bool PeersContain(List<ZNetPeer> peers, long uid)
        {
            for (int i = 0; i < peers.Count; i++)
                if (peers[i] != null && peers[i].m_uid == uid)
                    return true;
            return false;
        }

        private static string PeerName(long uid)
        {
            var z = ZNet.instance;
            if (z != null)
            {
                var peers = z.GetConnectedPeers();
                if (peers != null)
                    for (int i = 0; i < peers.Count; i++)
                        if (peers[i] != null && peers[i].m_uid == uid)
                            return peers[i].m_playerName;
            }
            return "?";
        }

        /// Full state reset.
        public static void Reset()
        {
            HasServerConfig = false;
            ServerRadius = 0f;
            ServerEnabled = false;
            s_firstSeen.Clear();
            s_acked.Clear();
            s_lastPush.Clear();
            s_dirty = false;
            s_now = 0f;
            s_ackRetransmits = 0;
        }
    }
}
