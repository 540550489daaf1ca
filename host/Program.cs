// The start: stands in for Unity's player, which loads the game's scene and runs its frames.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using Zalratix.Net;

namespace Zalratix.Host
{
    /// <summary>
    /// The start: what Unity's player does. Runs the load methods, builds the scene, then runs
    /// frames in real time until quit, feeding typed lines to the keyboard and mouse and printing
    /// the HUD when it changes. Quitting (the quit command, end of input, Ctrl+C) runs
    /// OnApplicationQuit and tears the scene down, which saves the world.
    /// </summary>
    public static class Program
    {
        private const float FrameSeconds = 1f / 60f;
        private const double MaximumDeltaSeconds = 1d / 3d;

        public static int Main(string[] args)
        {
            string persistence = Argument(args, "-persistencePath");
            if (!string.IsNullOrEmpty(persistence)) Application.persistentDataPath = Path.GetFullPath(persistence);

            PlayerLoop.RunLoadMethods(typeof(WorldServer).Assembly, RuntimeInitializeLoadType.BeforeSceneLoad);
            Scene.Build();
            PlayerLoop.RunLoadMethods(typeof(WorldServer).Assembly, RuntimeInitializeLoadType.AfterSceneLoad);

            var quit = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                quit.Set();
            };
            using PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                quit.Set();
            });

            // A headless server ignores the end of its input; a player's run ends with it.
            var lines = new BlockingCollection<string>();
            bool endOfInputQuits = !Application.isBatchMode;
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                if (endOfInputQuits) lines.Add("quit");
            }) { IsBackground = true };
            reader.Start();

            var terminal = new Terminal(Console.Out);
            var clock = Stopwatch.StartNew();
            double last = 0d;
            while (!quit.IsSet)
            {
                while (terminal.Ready && lines.TryTake(out string line))
                {
                    if (!terminal.Run(line)) quit.Set();
                }

                // Time advances by the real time the last frame took, as a player's clock does,
                // up to a third of a second for a frame that stalled.
                double now = clock.Elapsed.TotalSeconds;
                PlayerLoop.Frame((float)Math.Min(now - last, MaximumDeltaSeconds));
                last = now;
                terminal.AfterFrame();

                double ahead = now + FrameSeconds - clock.Elapsed.TotalSeconds;
                if (ahead > 0) quit.Wait(TimeSpan.FromSeconds(ahead));
            }

            PlayerLoop.Quit();
            return 0;
        }

        private static string Argument(string[] args, string key)
        {
            foreach (string arg in args)
            {
                if (arg.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) return arg.Substring(key.Length + 1);
            }

            return null;
        }
    }
}
