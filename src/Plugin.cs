/*
 * BepInEx entry point. It binds the Radius and Enabled settings, mirrors them into ConfigStore,
 * and calls Net.MarkDirty on every change so the server pushes the new values. It then applies the
 * Harmony patches. Start launches three coroutines that each run once per second: RPC handler
 * registration, the client ack loop, and the server poll loop. Awake must finish first because the
 * patches and Net read ConfigStore, and Warn depends on Instance.
 */
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ShieldBubble
{
    [BepInPlugin("melsalin.shieldbubble", "Shield Bubble", "1.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }

        private ConfigEntry<float> _radius;
        private ConfigEntry<bool> _enabled;

        private static readonly WaitForSeconds Wait1s = new WaitForSeconds(1f);

        private void Awake()
        {
            // Set first so that Warn calls made from anywhere in the mod can reach this logger.
            Instance = this;

            // The accepted range reuses Net.MinRadius and Net.MaxRadius, so a local value is
            // always one that a client would also accept from the server.
            _radius = Config.Bind("Shield", "Radius", 30f,
                new ConfigDescription("Shield generator radius in meters (1-500).", new AcceptableValueRange<float>(Net.MinRadius, Net.MaxRadius)));
            _enabled = Config.Bind("Shield", "Enabled", true,
                new ConfigDescription("Enable the mod."));

            // Syncing before PatchAll means the patches read the bound config values rather than
            // ConfigStore's initialisers.
            Sync();

            _radius.SettingChanged += (_, __) =>
            {
                Sync();
                // MarkDirty follows Sync, so the next ServerPollOnce pushes the updated values to
                // acked peers, and it does so even when the mod has just been disabled.
                Net.MarkDirty();
                Logger.LogInfo($"[ShieldBubble] Radius changed to {_radius.Value} m");
            };
            _enabled.SettingChanged += (_, __) =>
            {
                Sync();
                Net.MarkDirty();
                Logger.LogInfo($"[ShieldBubble] Enabled changed to {_enabled.Value}");
            };

            var harmony = new Harmony(Info.Metadata.GUID);
            // Patches every [HarmonyPatch] class in this assembly, keyed by the plugin GUID.
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo($"ShieldBubble ready: enabled={_enabled.Value}, radius={_radius.Value} m");
        }

        private void Start()
        {
            StartCoroutine(RegisterHandlersLoop());
            StartCoroutine(ClientSyncLoop());
            StartCoroutine(ServerPollLoop());
        }

        // --- Handler registration ---

        private IEnumerator RegisterHandlersLoop()
        {
            // This keeps the router that handlers were last registered on. A reference comparison
            // detects a new ZRoutedRpc instance, which triggers registration again.
            ZRoutedRpc registered = null;
            while (true)
            {
                var routed = ZRoutedRpc.instance;
                var z = ZNet.instance;
                if (routed != null && z != null && routed != registered)
                {
                    // Each side registers only the RPC it receives; registration happens once per
                    // router, since each new session (joined or hosted) brings a new one.
                    if (z.IsServer())
                    {
                        routed.Register(Net.RpcModAck, Net.ServerOnModAck);
                        Logger.LogInfo("[ShieldBubble] handlers registered (server: SRModAck)");
                    }
                    else
                    {
                        routed.Register<float, bool>(Net.RpcConfig, Net.ClientOnServerConfig);
                        Logger.LogInfo("[ShieldBubble] handlers registered (client: SRConfig)");
                    }
                    registered = routed;
                }
                yield return Wait1s;
            }
        }

        // --- Client ack loop ---

        private IEnumerator ClientSyncLoop()
        {
            // A value of -1 means no server peer has been seen since startup or the last
            // disconnect.
            float serverReadyTime = -1f;
            bool warnedNoConfig = false;
            bool wasServerReady = false;
            while (true)
            {
                var z = ZNet.instance;
                if (z != null && !z.IsServer())
                {
                    var sp = z.GetServerPeer();
                    if (sp != null)
                    {
                        // For example, if the server peer is first seen at 100 s and no config has
                        // arrived, the warning below fires on the first tick at or after 115 s.
                        if (serverReadyTime < 0f)
                            serverReadyTime = Time.time;

                        // This is called every second, so it retransmits the ack. ClientSendAck
                        // stops by itself once HasServerConfig is true.
                        Net.ClientSendAck(sp.m_uid);

                        if (!warnedNoConfig && !Net.HasServerConfig && Time.time - serverReadyTime >= 15f)
                        {
                            warnedNoConfig = true;
                            Logger.LogWarning("[ShieldBubble] no server config received after 15 s: "
                                + "is the server missing the mod, or is Enabled=false? Using local config.");
                        }
                    }
                    else if (wasServerReady)
                    {
                        // This runs only on the tick where the server peer disappears after having
                        // been present. Clearing the state forces a fresh ack and config on
                        // reconnect.
                        Net.ResetClient();
                        serverReadyTime = -1f;
                        warnedNoConfig = false;
                        Logger.LogWarning("[ShieldBubble] server lost connection: reset client sync (will re-ack on reconnect)");
                    }
                    // Updated only on clients, so the disconnect check compares against the
                    // previous client tick.
                    wasServerReady = (sp != null);
                }
                yield return Wait1s;
            }
        }

        // --- Server poll loop ---

        private IEnumerator ServerPollLoop()
        {
            while (true)
            {
                // This runs on every instance, but ServerPollOnce returns at once unless ZNet
                // reports a server.
                Net.ServerPollOnce(Time.time);
                yield return Wait1s;
            }
        }

        private void Sync()
        {
            ConfigStore.Radius = _radius.Value;
            ConfigStore.Enabled = _enabled.Value;
        }

        public static void Warn(string message)
        {
            // If Instance is not yet set, the message is dropped rather than throwing.
            Instance?.Logger.LogWarning(message);
        }
    }
}
