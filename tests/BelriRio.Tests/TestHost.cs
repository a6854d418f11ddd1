using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelriRio.Tests
{
    // The plug-in is loaded once per test run, as example/Host loads it (Harmony patches are
    // process-wide); each test starts its own worlds and ends them.
    public abstract class PluginTest : IDisposable
    {
        private static readonly object s_lock = new object();
        private static BelriRio s_plugin;
        protected static readonly List<string> Log = new List<string>();
        // What the plug-in logged while it started.
        protected static readonly List<string> StartLog = new List<string>();

        protected PluginTest()
        {
            lock (s_lock)
            {
                if (s_plugin == null)
                {
                    string root = Path.Combine(Path.GetTempPath(), "obberio-tests-" + Environment.ProcessId);
                    // Settings read at start are on before the plug-in loads (FightNet's keys, Log
                    // Allocation Sites, the Net Leg Census keys, Send Far Idle Changes Later, the Server
                    // Sweep Census that attaches ServerSweep), and the diagnostics lines need the Debug
                    // log level. The tests' process is a headless server's, so ServerSweep may attach.
                    string config = Path.Combine(root, "BepInEx", "config");
                    Directory.CreateDirectory(config);
                    File.WriteAllText(Path.Combine(config, BelriRio.PluginGuid + ".cfg"), string.Join("\n",
                        "[04 - Networking]",
                        "Fight Traffic First = true",
                        "Send Far Idle Changes Later = true",
                        "[14 - Diagnostics]",
                        "Fight Census Hit Latency = true",
                        "Fight Census Stagger And Knockback = true",
                        "Log Allocation Sites = true",
                        "Net Traffic Census = true",
                        "Remote Motion Census = true",
                        "Server Sweep Census = true",
                        "OBBERIO Log Level = Debug",
                        ""));
                    UnityEngine.StandInEngine.Headless = true;
                    Logger.ConsoleEnabled = false;
                    UnityEngine.Application.LogToConsole = false;
                    Logger.LineLogged += e => { lock (Log) Log.Add(e.Level + ": " + e.Data); };
                    s_plugin = Host.Boot.LoadPlugin(root);
                    lock (Log) StartLog.AddRange(Log);
                }
            }
            lock (Log) Log.Clear();
        }

        protected static BelriRio Plugin => s_plugin;

        protected static List<string> LogLines(string contains)
        {
            List<string> found = new List<string>();
            lock (Log)
                foreach (string l in Log)
                    if (l.Contains(contains)) found.Add(l);
            return found;
        }

        // Runs the body with the given settings, then puts them back.
        protected static void With(Action body, params (ConfigEntryBase Entry, object Value)[] set)
        {
            object[] was = set.Select(s => s.Entry.BoxedValue).ToArray();
            for (int i = 0; i < set.Length; i++) set[i].Entry.BoxedValue = set[i].Value;
            try { body(); }
            finally { for (int i = 0; i < set.Length; i++) set[i].Entry.BoxedValue = was[i]; }
        }

        // A dedicated server (first) and one connected client per player position.
        protected static World[] Start(params Vector3[] players)
        {
            List<World> worlds = new List<World> { World.StartDedicated() };
            foreach (Vector3 p in players)
            {
                World client = World.StartClient(worlds[0]);
                client.LocalPlayer.transform.position = p;
                worlds.Add(client);
            }
            World.Run(1f);
            return worlds.ToArray();
        }

        // The world's session id, which is its peer id on the other side.
        protected static long Uid(World w)
        {
            w.Activate();
            return ZDOMan.GetSessionID();
        }

        // The ping the server's socket to this client reports.
        protected static void Ping(World server, World client, int ms)
        {
            long uid = Uid(client);
            server.Activate();
            ((ZSteamSocket)ZNet.instance.GetPeer(uid).m_socket).m_ping = ms;
        }

        public void Dispose() => World.ShutdownAll();
    }
}
