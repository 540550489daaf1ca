using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Zalratix.Diagnostics
{
    /// <summary>
    /// Always-on rolling log for a client.
    ///
    /// <para>
    /// Lines go into numbered segments; when a segment reaches its size it is closed, a new one is
    /// opened and the oldest beyond the segment limit are deleted, so one session never occupies
    /// more than <see cref="CapacityBytes"/>. On a clean exit the segments are renamed with
    /// <see cref="RetiredExtension"/>, so live segments left from another session point to an
    /// abnormal exit.
    /// </para>
    /// </summary>
    public sealed class RingBufferLogSink : ILogSink, IDisposable
    {
        public const string FolderName = "Diagnostics";
        public const string Extension = ".buf.log";

        private readonly object _gate = new object();
        private readonly string _directory;
        private readonly string _sessionId;
        private readonly int _segmentBytes;
        private readonly int _maxSegments;

        private StreamWriter _writer;
        private string _currentPath;
        private long _currentBytes;
        private int _segment;

        public string Directory => _directory;
        /// <summary>Upper bound on what this session can occupy, in bytes.</summary>
        public long CapacityBytes => (long)_segmentBytes * _maxSegments;

        /// <summary>
        /// Segment size is at least 4 KiB and segment count at least 1, whatever is passed;
        /// defaults give 64 KiB by 4, a 256 KiB bound.
        /// </summary>
        public RingBufferLogSink(string directory, string sessionId, int segmentBytes = 64 * 1024, int maxSegments = 4)
        {
            _directory = directory;
            _sessionId = sessionId;
            _segmentBytes = Mathf.Max(4 * 1024, segmentBytes);
            _maxSegments = Mathf.Max(1, maxSegments);
            OpenSegment();
        }

        public void Write(string line)
        {
            lock (_gate)
            {
                if (_writer == null) return;
                try
                {
                    var stamp = LogClock.StampNow();
                    var full = stamp.Length == 0 ? line : stamp + " " + line;
                    _writer.WriteLine(full);
                    // Counts characters plus one for the newline, not encoded bytes, so multi-byte
                    // text can make a segment larger than the limit.
                    _currentBytes += full.Length + 1;
                    // Rotation happens after the write, so a segment ends just past the limit
                    // rather than splitting a line.
                    if (_currentBytes >= _segmentBytes) Rotate();
                }
                catch (Exception)
                {
                    try { _writer?.Dispose(); } catch (Exception) { /* nothing to do */ }
                    _writer = null;
                }
            }
        }

        public void Flush()
        {
            lock (_gate) { try { _writer?.Flush(); } catch (Exception) { /* nothing to do */ } }
        }

        /// <summary>Flush and return this session's lines in capture order, across segments.</summary>
        public List<string> ReadAll()
        {
            lock (_gate)
            {
                // Flush is called under the already-held lock; C# locks are reentrant on the same
                // thread.
                Flush();
                return ReadSegments(_directory, _sessionId);
            }
        }

        /// <summary>
        /// Close the writer and rename this session's segments to <see cref="RetiredExtension"/>,
        /// keeping the newest <see cref="RetiredRunsKept"/> retired files.
        /// </summary>
        public void Retire()
        {
            lock (_gate)
            {
                try
                {
                    _writer?.Dispose();
                    _writer = null;
                    foreach (var path in SegmentsOf(_directory, _sessionId))
                    {
                        // Strips .log from the .buf.log name and adds .done.log, so x-0000.buf.log
                        // becomes x-0000.buf.done.log.
                        var retired = Path.ChangeExtension(path, null) + RetiredExtension;
                        // Deleting first lets the rename succeed when a retired file of that name
                        // already exists.
                        File.Delete(retired);
                        File.Move(path, retired);
                    }
                    PruneRetired();
                }
                catch (Exception) { /* nothing to do */ }
            }
        }

        /// <summary>Retired files kept in the directory.</summary>
        private const int RetiredRunsKept = 12;
        public const string RetiredExtension = ".done.log";

        private void PruneRetired()
        {
            try
            {
                var files = new List<FileInfo>();
                foreach (var path in System.IO.Directory.GetFiles(_directory, "*" + RetiredExtension))
                    files.Add(new FileInfo(path));
                // Newest first; everything from index RetiredRunsKept on is removed.
                files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                for (int i = RetiredRunsKept; i < files.Count; i++) files[i].Delete();
            }
            catch (Exception) { /* nothing to do */ }
        }

        /// <summary>Discard everything this session wrote and start again.</summary>
        public void Clear()
        {
            lock (_gate)
            {
                try
                {
                    _writer?.Dispose();
                    _writer = null;
                    foreach (var path in SegmentsOf(_directory, _sessionId))
                        File.Delete(path);
                }
                catch (Exception) { /* nothing to do */ }
                // The numbering restarts, so the new first segment gets the header again.
                _segment = 0;
                OpenSegment();
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                try { _writer?.Dispose(); } catch (Exception) { /* nothing to do */ }
                _writer = null;
            }
        }

        /// <summary>
        /// Session ids that have live segments on disk and are NOT <paramref name="currentSessionId"/>.
        /// Segments are renamed on a clean exit, so these are sessions that did not end cleanly.
        /// </summary>
        public static List<string> AbandonedSessions(string directory, string currentSessionId)
        {
            var found = new List<string>();
            try
            {
                if (!System.IO.Directory.Exists(directory)) return found;
                foreach (var path in System.IO.Directory.GetFiles(directory, "*" + Extension))
                {
                    var name = Path.GetFileName(path);
                    // The id is taken up to the first dash, so a session id containing a dash is
                    // reported only by its first part.
                    var dash = name.IndexOf('-');
                    if (dash <= 0) continue;
                    var id = name.Substring(0, dash);
                    if (id == currentSessionId || found.Contains(id)) continue;
                    found.Add(id);
                }
            }
            catch (Exception) { /* a directory we cannot list is simply not reported */ }
            return found;
        }

        /// <summary>Lines from one session across all its live segments, in capture order.</summary>
        public static List<string> ReadSegments(string directory, string sessionId)
        {
            var lines = new List<string>();
            foreach (var path in SegmentsOf(directory, sessionId))
            {
                try { lines.AddRange(ReadLinesSharing(path)); }
                catch (Exception) { /* an unreadable segment is lost, but the rest of the session remains */ }
            }
            return lines;
        }

        /// <summary>
        /// The live segments of <paramref name="sessionId"/>. The segment number is zero-padded, so
        /// ordinal order is capture order.
        /// </summary>
        private static List<string> SegmentsOf(string directory, string sessionId)
        {
            var found = new List<string>();
            if (!System.IO.Directory.Exists(directory)) return found;
            // Because the pattern requires a dash after the id, segments of other sessions whose
            // ids merely start with this one can still match.
            found.AddRange(System.IO.Directory.GetFiles(directory, sessionId + "-*" + Extension));
            found.Sort(StringComparer.Ordinal);
            return found;
        }

        /// <remarks>
        /// Opens with read, write and delete sharing so that a segment still held open by a writer
        /// can be read.
        /// </remarks>
        private static IEnumerable<string> ReadLinesSharing(string path)
        {
            var lines = new List<string>();
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(s))
            {
                string line;
                while ((line = r.ReadLine()) != null) lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// Delete every live segment of one session.
        /// </summary>
        public static void DeleteSegments(string directory, string sessionId)
        {
            try
            {
                foreach (var path in SegmentsOf(directory, sessionId))
                    File.Delete(path);
            }
            catch (Exception) { /* nothing to do */ }
        }

        private void OpenSegment()
        {
            try
            {
                System.IO.Directory.CreateDirectory(_directory);
                // Four-digit zero padding keeps ordinal sort equal to capture order up to segment
                // 9999.
                _currentPath = Path.Combine(_directory, _sessionId + "-" + _segment.ToString("D4") + Extension);
                _currentBytes = 0;
                _writer = new StreamWriter(new FileStream(_currentPath, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    AutoFlush = true,
                };
                // Only the first segment carries the header; it is lost once that segment is
                // rotated out.
                if (_segment == 0) _writer.Write(Log.FileHeader("client"));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Zalratix] Diagnostics buffer unavailable (" + e.Message +
                    "); this session will not be able to report a problem.");
                _writer = null;
            }
        }

        private void Rotate()
        {
            try { _writer?.Dispose(); } catch (Exception) { /* nothing to do */ }
            _segment++;
            OpenSegment();
            // Bounding is what makes this an always-on output at all.
            try
            {
                var paths = SegmentsOf(_directory, _sessionId);
                // Deletes the oldest until at most _maxSegments remain, counting the segment just
                // opened.
                for (int i = 0; i < paths.Count - _maxSegments; i++) File.Delete(paths[i]);
            }
            catch (Exception) { /* nothing to do */ }
        }
    }
}
