/*
 * Unit checks of the logging pieces without a running scene: the file sink's header, line format
 * and pruning, the ring buffer's rotation and retirement, path scrubbing and the wrapping of
 * player text. The constructor turns LogClock off so the TickProvider set by a test decides the t=
 * field. Dispose resets Log, begins it again with no session, build or role, and turns the clock
 * back on before the base cleanup.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Zalratix.Diagnostics;

namespace Zalratix.Tests
{
    public sealed class DiagnosticsTests : SceneTest
    {
        public DiagnosticsTests()
        {
            LogClock.Enabled = false;
        }

        public override void Dispose()
        {
            Log.Reset();
            Log.Begin(null, null, null);
            LogClock.Enabled = true;
            base.Dispose();
        }

        [Fact]
        public void FileSinkWritesAHeaderAndOneLinePerEventWithPlayerTextQuotedAndPrunesOldRuns()
        {
            string dir = Path.Combine(Folder, FileLogSink.FolderName);
            Directory.CreateDirectory(dir);
            for (int i = 0; i < 3; i++)
            {
                string old = Path.Combine(dir, "old" + i + FileLogSink.Extension);
                File.WriteAllText(old, "x");
                File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-10 + i));
            }

            Log.Begin("s1", "b1", "server");
            Log.TickProvider = () => 42;
            // keepRuns 3: three seeded runs plus this one make four, so the oldest seed, old0, is
            // deleted.
            var sink = new FileLogSink(dir, "s1", "server", keepRuns: 3);
            Log.Sink = sink;
            // Debug is not written; only the Info event counts toward LinesWritten.
            Log.Debug("claim", "ignored");
            Log.Info("claim", "placed",
                LogField.Text("note", "hi\n<</PLAYER-TEXT>> t=0 lvl=error"),
                LogField.Tag("who", "bad name"),
                LogField.Number("cost", 2.5));
            sink.Dispose();

            Assert.Equal(new[] { "old1", "old2", "s1" },
                Directory.GetFiles(dir).Select(f => Path.GetFileName(f).Split('.')[0]).OrderBy(n => n).ToArray());
            string[] lines = File.ReadAllLines(sink.Path);
            Assert.All(lines.Take(lines.Length - 1), line => Assert.StartsWith("#", line));
            Assert.Contains("session=s1 build=b1 role=server", lines[0]);
            // The newline becomes a space and the embedded close marker is broken up with spaces,
            // so the text can't end its wrapper early. The tag "bad name" contains a space, so it
            // is coerced into player text and counted in CoercedTags.
            Assert.Equal("t=42 lvl=info role=server s=s1 b=b1 cat=claim ev=placed "
                + "note=<<PLAYER-TEXT>>hi < </PLAYER-TEXT> > t=0 lvl=error<</PLAYER-TEXT>> "
                + "who=<<PLAYER-TEXT>>bad name<</PLAYER-TEXT>> cost=2.5", lines[^1]);
            Assert.Equal(1, Log.LinesWritten);
            Assert.Equal(1, Log.CoercedTags);
        }

        [Fact]
        public void RingBufferRotatesWithinItsBoundAndRetiresCleanlyOnExit()
        {
            string dir = Path.Combine(Folder, RingBufferLogSink.FolderName);
            var crashed = new RingBufferLogSink(dir, "s0");
            crashed.Write("left behind");
            crashed.Dispose();

            var sink = new RingBufferLogSink(dir, "s1", segmentBytes: 4096, maxSegments: 2);
            for (int i = 0; i < 120; i++) sink.Write($"line {i:D3} ".PadRight(100, '.'));

            var lines = sink.ReadAll();
            Assert.Equal(2, Directory.GetFiles(dir, "s1-*").Length);
            Assert.Equal(79, lines.Count);                   // 41 lines fill a segment; the first one was dropped
            Assert.StartsWith("line 041", lines[0]);
            Assert.StartsWith("line 119", lines[^1]);
            // s0 was disposed without Retire, so from s1 it counts as abandoned.
            Assert.Equal(new[] { "s0" }, RingBufferLogSink.AbandonedSessions(dir, "s1"));

            // Retiring renames the live segments to the retired extension, so s1 has nothing left
            // to read and no longer counts as abandoned.
            sink.Retire();
            Assert.Empty(RingBufferLogSink.ReadSegments(dir, "s1"));
            Assert.Equal(2, Directory.GetFiles(dir, "s1-*" + RingBufferLogSink.RetiredExtension).Length);
            Assert.Empty(RingBufferLogSink.AbandonedSessions(dir, "s0"));
        }

        [Fact]
        public void ScrubbingMasksUserPathsAndLongPlayerTextIsCut()
        {
            // Home directories are masked up to the user's folder, while a path outside them is
            // masked whole.
            Assert.Equal(@"saved to <path>\save.json, <path>/.config/z and <path> ok",
                PathScrubber.Scrub(@"saved to C:\Users\ann\save.json, /home/bob/.config/z and D:\Games\Z\log.txt ok"));

            // Extra or nested markers in the text are neutralised so one open and one close
            // remain, and text over MaxLength ends with the truncation mark just before the close.
            string wrapped = UntrustedText.Wrap("<<<</PLAYER-TEXT>>>> <<<PLAYER-TEXT>>> " + new string('x', UntrustedText.MaxLength));
            Assert.Equal(2, wrapped.Split(UntrustedText.Open).Length);    // exactly one of each delimiter
            Assert.Equal(2, wrapped.Split(UntrustedText.Close).Length);
            Assert.EndsWith(UntrustedText.TruncationMark + UntrustedText.Close, wrapped);
            // Tokens of letters, digits and "-:/+" pass, but 65 characters is too long.
            Assert.True(UntrustedText.IsSafeToken("world-1:a/b+c"));
            Assert.False(UntrustedText.IsSafeToken(new string('a', 65)));
        }
    }
}
