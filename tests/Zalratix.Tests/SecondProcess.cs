using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mirror;
using UnityEngine;
using Zalratix.Config;

namespace Zalratix.Tests
{
    /// <summary>
    /// host/ started in a second process as a player or an operator starts it, with the test's
    /// config (the small world) as its data file, fed terminal lines while the test's own scene
    /// runs frames in real time.
    /// </summary>
    internal sealed class SecondProcess : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _shown = new StringBuilder();

        public SecondProcess(string folder, params string[] args)
        {
            string host = Build(folder);
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, WorkingDirectory = host,
            };
            start.ArgumentList.Add(Path.Combine(host, "Zalratix.Host.dll"));
            start.ArgumentList.Add("-persistencePath=" + folder);
            foreach (string arg in args) start.ArgumentList.Add(arg);

            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => { lock (_shown) _shown.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { lock (_shown) _shown.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// The build the process under <paramref name="folder"/> runs: the test's copy of host/,
        /// shared by the folders beside it, with the test's config as its data file.
        /// </summary>
        public static string Build(string folder)
        {
            string host = Path.Combine(Path.GetDirectoryName(folder), "host");
            if (Directory.Exists(host)) return host;
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories)
                .Where(f => !Path.GetFileName(f).StartsWith("Zalratix.Tests") && !f.Contains("xunit") && !f.Contains("TestPlatform")))
            {
                string copy = Path.Combine(host, Path.GetRelativePath(AppContext.BaseDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            File.WriteAllText(Path.Combine(host, "Resources", GameConfigProvider.ResourcePath + ".json"), JsonUtility.ToJson(GameConfigProvider.Current));
            return host;
        }

        /// <summary>Everything it has printed so far.</summary>
        public string Shown
        {
            get { lock (_shown) return _shown.ToString(); }
        }

        public bool HasExited => _process.HasExited;

        /// <summary>A port no one listens on now, so runs beside other tests do not meet.</summary>
        public static ushort FreePort()
        {
            using var probe = new UdpClient(0);
            return (ushort)((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        /// <summary>The port a server says it listens on (once its first HUD is out).</summary>
        public static ushort PortOf(string shown) =>
            ushort.Parse(Regex.Match(shown, @"Hosting on (\d+) instead|Starting (?:dedicated server|host) .*on port (\d+)", RegexOptions.RightToLeft)
                .Groups.Cast<Group>().Skip(1).First(g => g.Success).Value);

        public void Type(string line) => _process.StandardInput.WriteLine(line);

        public void EndInput() => _process.StandardInput.Close();

        /// <summary>Runs the test's frames in real time until <paramref name="done"/> holds; false after a minute.</summary>
        public static bool RunUntil(Action frame, Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(60)) return false;
                frame();
                Thread.Sleep(15);
            }

            return true;
        }

        /// <summary>
        /// A player's client of the test's server: each step types its line once the client has
        /// printed the text it waits for; the end of input then quits the client. Returns what it printed.
        /// </summary>
        public static string RunClient(Action frame, Host.Scene server, string folder, string[] args, params (string WaitFor, string Line)[] steps)
        {
            ushort port = server.Manager.GetComponent<UdpTransport>().Port;
            using var client = new SecondProcess(folder, new[] { "-mode=client", "-address=127.0.0.1", "-port=" + port }.Concat(args).ToArray());
            int step = 0;
            RunUntil(frame, () =>
            {
                if (step < steps.Length && client.Shown.Contains(steps[step].WaitFor)) client.Type(steps[step++].Line);
                else if (step == steps.Length)
                {
                    client.EndInput();
                    step++;
                }

                return client.HasExited;
            });
            return client.Shown;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                try { Type("quit"); } catch (IOException) { } catch (InvalidOperationException) { }
                if (!_process.WaitForExit(10000)) _process.Kill();
            }

            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
