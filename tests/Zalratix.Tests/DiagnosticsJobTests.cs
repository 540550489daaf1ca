/*
 * End-to-end checks of diagnostics on scenes built by HostSceneTest and on a second game process:
 * the dedicated server's event log and its pruning, a client's ring buffer and its clean
 * retirement, consent-gated uploads of flagged moments and feedback, desync reports, upload
 * scrubbing and caps, performance notes and the session debrief. Most tests read the server's
 * current log through ServerLog. It picks the single log file whose name doesn't start with "old",
 * which are the seeded earlier runs, and drops the "#" header lines. Tests drive time by running
 * frames and quit through PlayerLoop.Quit, which writes the closing events and saves.
 */
using System;
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;
using Zalratix.Config;
using Zalratix.Diagnostics;
using Zalratix.Net;
using Zalratix.World;

namespace Zalratix.Tests
{
    /// <summary>The diagnostics jobs, played on the scene host/ builds.</summary>
    public sealed class DiagnosticsJobTests : HostSceneTest
    {
        /// <summary>This run's event log, without its header.</summary>
        internal static string[] ServerLog(string folder) =>
            File.ReadAllLines(Directory.GetFiles(Path.Combine(folder, FileLogSink.FolderName), "*" + FileLogSink.Extension)
                .Single(f => !Path.GetFileName(f).StartsWith("old"))).Where(l => !l.StartsWith("#")).ToArray();

        /// <summary>
        /// Reads the log from this test's own folder.
        /// </summary>
        private string[] ServerLog() => ServerLog(Folder);

        [Fact]
        public void ADedicatedServerWritesItsEventLogAndKeepsTheNewestRuns()
        {
            string logs = Path.Combine(Folder, FileLogSink.FolderName);
            Directory.CreateDirectory(logs);
            // Fourteen earlier runs are seeded with write times from 20 down to 7 days ago, so
            // old00 is the oldest.
            for (int i = 0; i < 14; i++)
            {
                string old = Path.Combine(logs, $"old{i:D2}{FileLogSink.Extension}");
                File.WriteAllText(old, "# an earlier run\n");
                File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-20 + i));
            }

            // The server runs 30 frames and then quits, which is when the save and
            // process.stopping are logged.
            Start(NetworkMode.DedicatedServer);
            Frames(30);
            PlayerLoop.Quit();

            string[] kept = Directory.GetFiles(logs).Select(Path.GetFileName).ToArray();
            // With this run added there are 15 logs; the newest 14 are kept, so only the oldest
            // seed is deleted.
            Assert.Equal(14, kept.Length);
            Assert.DoesNotContain("old00" + FileLogSink.Extension, kept);
            string[] lines = ServerLog();
            Assert.Contains("role=server", lines[0]);
            Assert.Contains("ev=process.started mode=server", lines[0]);
            Assert.Contains(lines, l => l.Contains("ev=session.ready"));
            Assert.Contains(lines, l => l.Contains("ev=world.saved"));
            Assert.EndsWith("ev=process.stopping", lines[^1]);
        }

        [Fact]
        public void AClientKeepsItsRingBufferAndMarksACleanExit()
        {
            // A player's client (no server answers): F3 marks the moment, then the player quits.
            string client = Path.Combine(Folder, "client");
            // Nothing listens on the free port, so the client stays on its connecting screen.
            using (var player = new SecondProcess(client, "-mode=client", "-port=" + SecondProcess.FreePort()))
            {
                Assert.True(SecondProcess.RunUntil(() => { }, () => player.Shown.Contains("Connecting…")));
                // Consent was never given, so F3 only marks the moment locally and says so.
                player.Type("press f3");
                Assert.True(SecondProcess.RunUntil(() => { }, () => player.Shown.Contains("Marked. Turn on diagnostics (F4) to send it.")));
                player.EndInput();
                // Waiting for the process to exit lets it retire its buffer before the files are
                // read.
                Assert.True(SecondProcess.RunUntil(() => { }, () => player.HasExited));
            }

            string buffer = Path.Combine(client, RingBufferLogSink.FolderName);
            // A clean exit leaves no live segments, only one retired file holding the run from
            // process.started to process.stopping.
            Assert.Empty(Directory.GetFiles(buffer, "*" + RingBufferLogSink.Extension));
            string[] lines = File.ReadAllLines(Directory.GetFiles(buffer, "*" + RingBufferLogSink.RetiredExtension).Single());
            Assert.Contains("role=client", lines[0]);
            Assert.Contains(lines, l => l.Contains("ev=process.started mode=client"));
            Assert.Contains(lines, l => l.Contains("ev=player.flagged_moment"));
            Assert.Contains(lines, l => l.Contains("ev=perf.session"));
            Assert.EndsWith("ev=process.stopping", lines[^1]);
        }

        [Fact]
        public void AClientIsAskedForConsentOnceThenF3UploadsItsLogAndF4SendsFeedback()
        {
            Start(NetworkMode.DedicatedServer);
            Frames(10);
            string client = Path.Combine(Folder, "client");

            // Each pair names what the client should show and the command then typed, driving the
            // consent prompt, F3, and the F4 feedback form with its text.
            SecondProcess.RunClient(() => Frames(1), Scene, client, new string[0],
                ("Send diagnostics?", "click Yes, send them"),
                ("HP 100 / 100", "wait 10"),
                ("", "press f3"),
                ("Marked and sent. Thank you.", "press f4"),
                ("What happened?", "type Stuck at /home/ann/base"),
                ("", "wait 5"),
                ("", "click Send"),
                ("Feedback sent. Thank you.", "wait 5"));

            // The consent choice is saved in the client's folder as 1.
            Assert.Contains("\"Consent\":1", File.ReadAllText(Path.Combine(client, DiagnosticsConsent.FileName)));
            string[] uploads = Directory.GetFiles(Path.Combine(Folder, FileLogSink.FolderName, NetworkedDiagnostics.UploadFolderName));
            // The server files each upload under its log folder, with the reason as the last
            // dash-separated part of the name.
            Assert.Equal(new[] { "feedback", "flagged" }, uploads.Select(f => Path.GetFileNameWithoutExtension(f).Split('-').Last()).OrderBy(r => r));
            string flagged = File.ReadAllText(uploads.Single(f => f.EndsWith("-flagged.log")));
            Assert.Contains("<<PLAYER-TEXT>>", flagged);
            Assert.Contains("ev=client.consent state=Granted", flagged);
            Assert.Contains("ev=player.flagged_moment", flagged);
            // Feedback reaches the server log wrapped in player-text markers, with the home
            // directory replaced by <path>.
            Assert.Contains(ServerLog(), l => l.Contains("ev=feedback.submitted") && l.Contains("text=<<PLAYER-TEXT>>Stuck at <path>/base<</PLAYER-TEXT>>"));

            // A second run on the same client folder goes straight to the HUD, because the saved
            // consent is read instead of asking again.
            string again = SecondProcess.RunClient(() => Frames(1), Scene, client, new string[0], ("HP 100 / 100", "wait 30"));
            Assert.Contains("HP 100 / 100", again);
            Assert.DoesNotContain("Send diagnostics?", again);
        }

        [Fact]
        public void AClientWhoseCopyOfAVoxelIsWrongReportsTheDesyncWhenTheServerSendsItsChunk()
        {
            // The server's saved world has one voxel under the spawn dug out.
            string server = Path.Combine(Folder, "server");
            // The world is edited offline under the server's folder, then the override is cleared
            // so this test's own stores are unaffected.
            WorldPersistence.RootOverride = Path.Combine(server, "Worlds");
            VoxelWorld world = WorldPersistence.Open(WorldPersistence.DefaultWorldName, GameConfigProvider.Current.World).World;
            Vector3Int size = GameConfigProvider.Current.World.SizeInVoxels;
            // The voxel is four below the surface at the centre column.
            var voxel = new Vector3Int(size.x / 2, world.SurfaceHeight(size.x / 2, size.z / 2) - 4, size.z / 2);
            Assert.True(world.SetVoxel(voxel, VoxelType.Empty));
            WorldPersistence.Save(WorldPersistence.DefaultWorldName, world);
            WorldPersistence.RootOverride = null;

            using var dedicated = new SecondProcess(server, "-mode=server", "-batchmode", "-port=" + SecondProcess.FreePort());
            Assert.True(SecondProcess.RunUntil(() => { }, () => dedicated.Shown.Contains("HUD:")));
            // The client is built in this process on the port read from the server's output.
            var client = Host.Scene.Build(NetworkMode.Client, SecondProcess.PortOf(dedicated.Shown));
            // This player's copy of that voxel went wrong the way any change reaches it.
            client.World.SetVoxel(voxel, VoxelType.Decorative);

            // Frames keep the client running until the server logs the desync.
            Assert.True(SecondProcess.RunUntil(() => Frames(1), () => ServerLog().Any(l => l.Contains("ev=desync.detected"))));
            Assert.Contains("what=world.voxel voxels=1", ServerLog().Single(l => l.Contains("ev=desync.detected")));
            // The server's chunk also overwrites the client's wrong voxel back to Empty.
            Assert.Equal(VoxelType.Empty, client.World.World.SampleVoxel(voxel.x, voxel.y, voxel.z));
        }

        [Fact]
        public void UploadsAreScrubbedKeepTheNewestChunksAndAreCappedPerConnection()
        {
            DiagnosticsConsent.Set(DiagnosticsConsent.State.Granted);
            Start();
            Frames(30);
            // 3500 lines padded to 100 characters, each holding a home path, plus one line longer
            // than a chunk allows.
            var lines = Enumerable.Range(0, 3500).Select(i => $"line {i:D4} saved to /home/ann/z/save.json ".PadRight(100, '.')).ToList();
            lines.Add("stack " + new string('.', NetworkedDiagnostics.MaxChunkCharacters));
            // The loop runs one more time than MaxUploadsPerConnection, so the last upload exceeds
            // the cap.
            for (int i = 0; i <= NetworkedDiagnostics.MaxUploadsPerConnection; i++)
            {
                NetworkedDiagnostics.Instance.UploadBuffer("flagged", lines);
                Frames(5);
            }

            string[] uploads = Directory.GetFiles(Path.Combine(Folder, FileLogSink.FolderName, NetworkedDiagnostics.UploadFolderName));
            Assert.Equal(NetworkedDiagnostics.MaxUploadsPerConnection, uploads.Length);
            string uploaded = File.ReadAllText(uploads[0]);
            Assert.DoesNotContain("/home/ann", uploaded);
            Assert.Contains("<<PLAYER-TEXT>>line 3499 saved to <path>/z/save.json ...", uploaded);
            // The upload keeps the newest lines and drops the oldest, scrubbing paths and wrapping
            // each line as player text.
            Assert.DoesNotContain("line 0000", uploaded);
            Assert.Contains("<<PLAYER-TEXT>>stack ....", uploaded);
            // Each accepted upload is logged as 96 chunks.
            Assert.Equal(NetworkedDiagnostics.MaxUploadsPerConnection, ServerLog().Count(l => l.Contains("ev=client.log.received") && l.Contains("chunks=96")));
        }

        [Fact]
        public void ThePerformanceLogNotesASlowSpellItsRecoveryAndTheSession()
        {
            // A player's client (nothing answers at this port): the view runs ten frames a second
            // for six seconds, then sixty again.
            Start(NetworkMode.Client);
            // 60 frames of 0.1 s are six seconds at ten frames a second; with the 240 normal
            // frames that makes the 300 frames counted in perf.session.
            for (int i = 0; i < 60; i++) PlayerLoop.Frame(0.1f);
            Frames(240);
            PlayerLoop.Quit();

            string[] lines = ServerLog();
            string degraded = lines.Single(l => l.Contains("ev=perf.degraded"));
            // The slowest frame is 0.1 s, reported as 100 ms.
            Assert.Contains("worst_frame_ms=100", degraded);
            Assert.Single(lines, l => l.Contains("ev=perf.recovered"));
            Assert.Contains("ev=perf.session frames=300", lines.Single(l => l.Contains("ev=perf.session")));
        }

        [Fact]
        public void TheSessionDebriefIsWrittenOnSave()
        {
            // The debrief's counts are cleared so only this run's claim is counted.
            SessionDebrief.Reset();
            Start();
            Frames(60);
            // "press c" places a claim, which the debrief written when quitting saves shows as
            // one.
            Play("press c", "wait 10");
            PlayerLoop.Quit();

            string debrief = File.ReadAllText(Path.Combine(Folder, SessionDebrief.FileName));
            Assert.Contains("claims placed                    1", debrief);
        }
    }
}
