using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Host
{
    // Starts the plug-in and a stand-in world, runs frames at a steady rate and runs each line
    // typed on standard input as a game console command, until "quit".
    public static class Program
    {
        private const float FrameSeconds = 0.02f;
        // After standard input ends, commands still running (tests that take a few seconds) get this much game time.
        private const float LingerSeconds = 20f;

        public static int Main(string[] args)
        {
            string mode = "dedicated";
            foreach (string a in args)
                if (a == "--host" || a == "--client" || a == "--dedicated")
                    mode = a.Substring(2);

            // A dedicated server runs without graphics from the start, as in batch mode.
            UnityEngine.StandInEngine.Headless = mode == "dedicated";
            Boot.LoadPlugin(Directory.GetCurrentDirectory());
            World world = Boot.StartWorld(mode);
            System.Console.WriteLine("[Host] " + mode + " world started; type a console command (help lists them), quit to stop.");

            BlockingCollection<string> lines = new BlockingCollection<string>();
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null)
                    lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            float linger = -1f;
            Stopwatch clock = Stopwatch.StartNew();
            long frames = 0;
            while (true)
            {
                World.Frame(FrameSeconds);
                frames++;
                while (lines.TryTake(out string line))
                {
                    line = line.Trim();
                    if (line == "quit")
                        return Stop();
                    if (line.Length == 0)
                        continue;
                    world.Activate();
                    global::Console.instance.TryRunCommand(line);
                }
                if (lines.IsCompleted)
                {
                    // No more input: finish what is running at full speed, then stop.
                    if (linger < 0f)
                        linger = LingerSeconds;
                    linger -= FrameSeconds;
                    if (linger <= 0f)
                        return Stop();
                    continue;
                }
                // Steady rate: each frame waits only for what is left of its share of real time.
                int ahead = (int)(frames * FrameSeconds * 1000 - clock.ElapsedMilliseconds);
                if (ahead > 0)
                    Thread.Sleep(ahead);
            }
        }

        private static int Stop()
        {
            World.ShutdownAll();
            System.Console.WriteLine("[Host] stopped.");
            return 0;
        }
    }
}
