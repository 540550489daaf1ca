/*
 * Writes one append-mode event log per session, named from the session id, in a given directory.
 * It starts each open with Log.FileHeader and then takes finished lines from Log, each prefixed
 * with a LogClock stamp when stamping is on. Before opening, it deletes the oldest logs by
 * last-write time so that at most keepRuns remain, counting the new one. If the file cannot be
 * opened, or a write fails, the writer becomes null and later writes do nothing. A single lock
 * orders Write, Flush and Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Zalratix.Diagnostics
{
    public sealed class FileLogSink : ILogSink, IDisposable
    {
        public const string FolderName = "logs";
        public const string Extension = ".events.log";

        private readonly object _gate = new object();
        private StreamWriter _writer;

        public string Directory { get; }
        public string Path { get; private set; }

        public FileLogSink(string directory, string sessionId, string what, int keepRuns = 14)
        {
            Directory = directory;
            try
            {
                System.IO.Directory.CreateDirectory(directory);
                Prune(directory, keepRuns);
                Path = System.IO.Path.Combine(directory, sessionId + Extension);
                // Append mode means a repeated session id adds to its existing file, including a
                // second header. FileShare.Read lets other readers open the file while it is being
                // written.
                _writer = new StreamWriter(new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    AutoFlush = true,
                };
                _writer.Write(Log.FileHeader(what));
            }
            catch (Exception e)
            {
                Debug.LogError("[Zalratix] Could not open the event log in " + directory + ": " + e.Message);
                _writer = null;
            }
        }

        public void Write(string line)
        {
            lock (_gate)
            {
                // Null after a failed open, a failed write or Dispose; lines are then dropped
                // silently.
                if (_writer == null) return;
                try
                {
                    var stamp = LogClock.StampNow();
                    if (stamp.Length > 0) _writer.Write(stamp + " ");
                    _writer.WriteLine(line);
                }
                catch (Exception)
                {
                    // The writer is not reopened, so one write error ends file logging for this
                    // sink.
                    try { _writer.Dispose(); } catch (Exception) { /* nothing to do */ }
                    _writer = null;
                }
            }
        }

        public void Flush()
        {
            lock (_gate) { try { _writer?.Flush(); } catch (Exception) { /* nothing to do */ } }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                try { _writer?.Dispose(); } catch (Exception) { /* nothing to do */ }
                _writer = null;
            }
        }

        private static void Prune(string directory, int keepRuns)
        {
            // Zero or a negative count turns pruning off.
            if (keepRuns <= 0) return;
            try
            {
                var files = new List<FileInfo>();
                foreach (var path in System.IO.Directory.GetFiles(directory, "*" + Extension))
                    files.Add(new FileInfo(path));
                // With keepRuns 14, thirteen existing logs are left alone. With fourteen, they are
                // sorted newest first and index 13 is deleted, leaving 13 plus the new one.
                if (files.Count < keepRuns) return;
                files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                // -1 because the file this run is about to create counts among them.
                for (int i = keepRuns - 1; i < files.Count; i++) files[i].Delete();
            }
            catch (Exception) { /* a log directory we cannot prune is still a log directory */ }
        }
    }
}
