using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Mirror;
using UnityEngine;
using Xunit;
using Zalratix.Net;
using Zalratix.RaiderController;

namespace Zalratix.Tests
{
    /// <summary>
    /// A player in another process: the host's own program run twice, as a dedicated server and a
    /// client, on a small world (a copy of the build whose GameConfig says so), talking over UDP.
    /// </summary>
    public sealed class RemoteTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "zalratix-remote-" + Guid.NewGuid().ToString("N"));
        private readonly List<Player> _players = new List<Player>();

        public RemoteTests()
        {
            // The build as the test's output holds it, with a small world in its GameConfig.
            string build = Path.Combine(_folder, "build");
            foreach (string file in new[] { "Zalratix.Host.dll", "Zalratix.Host.deps.json", "Zalratix.Host.runtimeconfig.json", "Zalratix.dll", "Mirror.dll", "UnityEngine.dll", "Newtonsoft.Json.dll" })
            {
                Directory.CreateDirectory(build);
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(build, file));
            }

            string resources = Path.Combine(AppContext.BaseDirectory, "Resources");
            foreach (string file in Directory.GetFiles(resources, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(build, "Resources", Path.GetRelativePath(resources, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            File.WriteAllText(Path.Combine(build, "Resources", "Zalratix", "GameConfig.json"),
                "{ \"_world\": { \"_sizeInChunks\": 8, \"_streamRadiusChunks\": 2, \"_seed\": 1234 } }");
        }

        [Fact]
        public void A_client_in_another_process_digs_claims_and_banks_on_a_dedicated_server()
        {
            int port;
            using (var probe = new System.Net.Sockets.UdpClient(0)) port = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint).Port;
            Player server = Run("server", "-mode=server", "-batchmode", "-port=" + port);
            server.WaitFor(new Regex("Starting dedicated server on port " + port));
            Player client = Run("client", "-mode=client", "-address=127.0.0.1", "-port=" + port, "-name=Tess");

            // Spawn: the raider the server made for this connection is this client's local player.
            client.WaitFor(new Regex("World streaming for the local player"));

            // ClientRpc: each voxel the server digs (paid into the pack) is cleared on the client's world.
            client.Type("click No thanks", "wait 10", "look 0 -200", "wait 5", "press f", "wait 20", "press f", "wait 20", "press f", "wait 20", "hud");
            client.WaitFor(new Regex(@"diff [1-9]\d* voxel\(s\)"));

            // Command: run on the server with the sender's connection, which names the player. The
            // chest is set where the raider stood, which moves aside and stays in reach.
            client.Type("press c", "wait 60", "hud");
            server.WaitFor(new Regex(@"Tess claimed ground at .* \(claim 1\)"));
            // SyncList: the claim reaches every client's copy of the claims.
            client.WaitFor(new Regex("Your ground"));

            // TargetRpc: the chest answers the banker alone. SyncVar: banking the pack changes the
            // chest's building resource, which build mode reads.
            client.Type("press g", "wait 60", "hud", "press t", "wait 30", "hud");
            client.WaitFor(new Regex(@"Banked 1 item\(s\)"));
            client.WaitFor(new Regex(@"Cost 0 / [1-9]\d* building resource"));
        }

        /// <summary>Every kind of value the game's calls and SyncVars carry comes back as it went.</summary>
        [Fact]
        public void Remote_call_arguments_are_written_to_bytes_and_read_back()
        {
            Type serializer = typeof(NetworkWriter).Assembly.GetType("Mirror.Serializer");
            MethodInfo write = serializer.GetMethod("Write", BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo read = serializer.GetMethod("Read", BindingFlags.Static | BindingFlags.NonPublic);
            ConstructorInfo reader = typeof(NetworkReader).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic).Single();
            MethodInfo toArray = typeof(NetworkWriter).GetMethod("ToArray", BindingFlags.Instance | BindingFlags.NonPublic);

            var values = new (Type Type, object Value)[]
            {
                (typeof(int), -123456), (typeof(uint), 4000000000u), (typeof(long), long.MinValue), (typeof(float), -2.5f),
                (typeof(bool), true), (typeof(byte), (byte)250), (typeof(string), "Zalratix — ☠"), (typeof(string), null),
                (typeof(RaiderAbilityKind), RaiderAbilityKind.Phased), (typeof(byte[]), new byte[] { 0, 1, 255 }), (typeof(byte[]), null),
                (typeof(int[]), new[] { -1, 0, int.MaxValue }), (typeof(string[]), new[] { "a", null, "" }),
                (typeof(Vector3), new Vector3(1.5f, -2f, 1e6f)), (typeof(Vector3Int), new Vector3Int(-7, 40, 1023)), (typeof(Vector2Int), new Vector2Int(3, -4)),
                (typeof(RaiderInput), new RaiderInput { Tick = 99, Forward = 1f, Strafe = -1f, Yaw = 270f, Pitch = -30f, Run = true, Jump = true }),
                (typeof(RaiderAbilityGrant), RaiderAbilityGrant.Launch(new Vector3(0f, 12f, 3f), true)),
                (typeof(RaiderAbilityState), new RaiderAbilityState { Flying = true, FlySeconds = 4f, Parachuting = false, ParachuteSeconds = 1.5f }),
                (typeof(NetworkedClaims.ClaimRecord), new NetworkedClaims.ClaimRecord { Id = 3, OwnerId = "p1", OwnerName = "Tess", X = -5, Y = 24, Z = 900 }),
            };

            var writer = new NetworkWriter();
            foreach ((Type type, object value) in values) write.Invoke(null, new[] { writer, type, value });
            var bytes = (byte[])toArray.Invoke(writer, null);
            var back = (NetworkReader)reader.Invoke(new object[] { new ArraySegment<byte>(bytes) });
            foreach ((Type type, object value) in values)
            {
                object copy = read.Invoke(null, new object[] { back, type });
                if (value is Array array) Assert.Equal(array.Cast<object>(), ((Array)copy).Cast<object>());
                else Assert.Equal(value, copy);
            }

            // A message cut short is refused, not read as zeros.
            var cut = (NetworkReader)reader.Invoke(new object[] { new ArraySegment<byte>(bytes, 0, 3) });
            Exception error = Assert.Throws<TargetInvocationException>(() => read.Invoke(null, new object[] { cut, typeof(RaiderInput) }));
            Assert.IsType<EndOfStreamException>(error.InnerException);
        }

        private Player Run(string name, params string[] args)
        {
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(_folder, "build", "Zalratix.Host.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.ArgumentList.Add("-persistencePath=" + Path.Combine(_folder, name));
            var player = new Player(Process.Start(start));
            _players.Add(player);
            return player;
        }

        public void Dispose()
        {
            foreach (Player player in _players) player.Dispose();
            try
            {
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
                // A file still held by a process that is ending; the temp folder keeps it.
            }
        }

        /// <summary>One running copy of the game: lines typed to it, lines it printed.</summary>
        private sealed class Player : IDisposable
        {
            private readonly Process _process;
            private readonly List<string> _lines = new List<string>();

            public Player(Process process)
            {
                _process = process;
                _process.OutputDataReceived += (_, e) => Add(e.Data);
                _process.ErrorDataReceived += (_, e) => Add(e.Data);
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }

            private void Add(string line)
            {
                if (line == null) return;
                lock (_lines)
                {
                    _lines.Add(line);
                    Monitor.PulseAll(_lines);
                }
            }

            public void Type(params string[] lines)
            {
                foreach (string line in lines) _process.StandardInput.WriteLine(line);
                _process.StandardInput.Flush();
            }

            /// <summary>The first printed line that matches, waiting up to 60 s for it.</summary>
            public Match WaitFor(Regex pattern)
            {
                DateTime until = DateTime.UtcNow.AddSeconds(60);
                lock (_lines)
                {
                    for (int seen = 0; ; seen++)
                    {
                        while (seen >= _lines.Count)
                        {
                            TimeSpan left = until - DateTime.UtcNow;
                            if (left <= TimeSpan.Zero || _process.HasExited && seen >= _lines.Count)
                            {
                                Assert.Fail($"No line matched /{pattern}/. The last lines:\n" + string.Join("\n", _lines.TakeLast(40)));
                            }

                            Monitor.Wait(_lines, left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1));
                        }

                        Match match = pattern.Match(_lines[seen]);
                        if (match.Success) return match;
                    }
                }
            }

            public void Dispose()
            {
                try
                {
                    if (!_process.HasExited) _process.Kill(true);
                    _process.WaitForExit(5000);
                }
                catch (InvalidOperationException)
                {
                    // Never started or already gone.
                }

                _process.Dispose();
            }
        }
    }
}
