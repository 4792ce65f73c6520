/*
 * Loads the plugin unless in vanilla mode. It then steps one engine frame about every 20 ms using
 * the real elapsed time, reloads the config whenever the file's write time changes, and prints the
 * generator radius and dome draw distance only when that line differs from the last one printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace ShieldBubble.Example
{
    /// <summary>
    /// Does the host's part: loads the plugin (not in vanilla mode), starts the network, one shield
    /// generator and one dome effect, and runs frames in real time until Ctrl-C.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Every mode takes at least three arguments: for vanilla the third is NAME, for the
            // others it is CONFIGDIR.
            if (args.Length < 3)
            {
                Console.WriteLine("usage: server PORT CONFIGDIR | client PORT CONFIGDIR NAME | vanilla PORT NAME");
                return 2;
            }
            string mode = args[0];
            int port = int.Parse(args[1]);

            // In vanilla mode nothing is loaded and config stays null, which the write-time check
            // below relies on.
            var config = mode == "vanilla" ? null : Chainloader.Load(typeof(Plugin).Assembly, args[2]).Config;
            var znet = new GameObject().AddComponent<ZNet>();
            if (mode == "server")
                znet.StartServer(port);
            else
                znet.StartClient(port, args[args.Length - 1]);
            var generator = new GameObject().AddComponent<ShieldGenerator>();
            var dome = new GameObject().AddComponent<ShieldDomeImageEffect>();

            // With no config this always gives default, so the change check never fires and Reload
            // is never called on null.
            DateTime LastWrite() => config == null ? default : File.GetLastWriteTimeUtc(config.ConfigFilePath);
            DateTime configWritten = LastWrite();
            string shown = null;
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (true)
            {
                Thread.Sleep(20);
                double now = clock.Elapsed.TotalSeconds;
                // The step is the real time since the last frame, a little over 0.02 s after the
                // 20 ms sleep.
                PlayerLoop.Step((float)(now - last));
                last = now;

                DateTime written = LastWrite();
                if (written != configWritten)
                {
                    configWritten = written;
                    config.Reload();
                }
                string line = $"shield radius {generator.m_radius:0} m, dome draw distance {dome.m_drawDistance:0} m";
                if (line != shown)
                    Console.WriteLine(shown = line);
            }
        }
    }
}
