using System;
using System.Text;

namespace Zalratix.World
{
    /// <summary>
    /// Text codec for <see cref="ChunkLog"/>. One chunk is one file, one record is one line:
    /// <c>TICK INDEX TYPE\n</c> for an edit and <c>S TICK RUNS\n</c> for a snapshot.
    /// </summary>
    public static class ChunkLogCodec
    {
        /// <summary>The marker that starts a snapshot line.</summary>
        public const string SnapshotPrefix = "S";

        private const char RunSeparator = '.';

        private const char RunMultiply = '*';

        public static string EncodeRecord(long tick, int index, VoxelType type)
        {
            // The type is written as its numeric value, and the decoder accepts only 0 to 7.
            return tick + " " + index + " " + (byte)type + "\n";
        }

        public static string EncodeSnapshot(long tick, VoxelType[] voxels)
        {
            var sb = new StringBuilder(64);
            sb.Append(SnapshotPrefix).Append(' ').Append(tick).Append(' ');
            AppendRuns(sb, voxels);
            sb.Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Parses a whole file's text. An unterminated final line is ignored and flagged; every other malformed
        /// line is skipped and counted, so one bad line never discards the log.
        /// </summary>
        public static ChunkLog Decode(string text, int voxelsPerChunk)
        {
            var log = new ChunkLog(voxelsPerChunk);
            // Null or empty text gives an empty log with no flags set.
            if (string.IsNullOrEmpty(text)) return log;

            int cursor = 0;
            while (cursor < text.Length)
            {
                int newline = text.IndexOf('\n', cursor);
                if (newline < 0)
                {
                    // No terminator: only the tail can be in this state.
                    log.TruncatedTail = true;
                    break;
                }

                int length = newline - cursor;
                // Blank lines, including a lone CR, are skipped without being counted as
                // malformed.
                if (length > 0 && text[cursor + length - 1] == '\r') length--; // tolerate CRLF line endings
                if (length > 0 && !TryDecodeLine(text, cursor, length, voxelsPerChunk, log))
                    log.MalformedLines++;

                cursor = newline + 1;
            }
            return log;
        }

        private static bool TryDecodeLine(string text, int start, int length, int voxelsPerChunk, ChunkLog log)
        {
            // Only the first character is tested, so a line starting with "S" is always treated as
            // a snapshot.
            if (text[start] == SnapshotPrefix[0]) return TryDecodeSnapshot(text, start, length, voxelsPerChunk, log);

            int first = IndexOf(text, start, length, ' ');
            if (first < 0) return false;
            // The search runs from just past the first space to the line end; a third space is
            // left in the type field, where int parsing rejects it.
            int second = IndexOf(text, first + 1, start + length - first - 1, ' ');
            if (second < 0) return false;

            long tick;
            int index, type;
            if (!long.TryParse(text.Substring(start, first - start), out tick) ||
                !int.TryParse(text.Substring(first + 1, second - first - 1), out index) ||
                !int.TryParse(text.Substring(second + 1, start + length - second - 1), out type))
                return false;

            // Range checks are done here, so a bad index or type rejects the line rather than
            // being stored.
            if (index < 0 || index >= voxelsPerChunk || type < 0 || type >= 8) return false;
            log.AddRecord(tick, index, (VoxelType)type);
            return true;
        }

        private static bool TryDecodeSnapshot(string text, int start, int length, int voxelsPerChunk, ChunkLog log)
        {
            int first = IndexOf(text, start, length, ' ');
            if (first < 0) return false;
            int second = IndexOf(text, first + 1, start + length - first - 1, ' ');
            if (second < 0) return false;

            long tick;
            // The field after "S" is skipped by position, so only the tick is parsed.
            if (!long.TryParse(text.Substring(first + 1, second - first - 1), out tick)) return false;

            var snapshot = new VoxelType[voxelsPerChunk];
            // A snapshot is kept only when its runs fill exactly voxelsPerChunk cells; a short or
            // long one fails the line.
            if (!TryDecodeRuns(text, second + 1, start + length - second - 1, snapshot)) return false;
            log.AddSnapshot(tick, snapshot);
            return true;
        }

        /// <summary>Run-length encodes, so a uniform chunk is a handful of runs rather than one symbol per voxel.</summary>
        private static void AppendRuns(StringBuilder text, VoxelType[] voxels)
        {
            if (voxels == null || voxels.Length == 0) return;

            VoxelType run = voxels[0];
            int count = 1;
            bool first = true;
            // The loop runs one index past the end so the last run is written at i == Length.
            for (int i = 1; i <= voxels.Length; i++)
            {
                if (i < voxels.Length && voxels[i] == run)
                {
                    count++;
                    continue;
                }
                if (!first) text.Append(RunSeparator);
                // Example: five Air then three Stone cells, with types 0 and 3, give "0*5.3*3".
                text.Append((int)run).Append(RunMultiply).Append(count);
                first = false;
                if (i < voxels.Length)
                {
                    run = voxels[i];
                    count = 1;
                }
            }
        }

        private static bool TryDecodeRuns(string text, int start, int length, VoxelType[] into)
        {
            int filled = 0;
            int cursor = start;
            int end = start + length;
            while (cursor < end)
            {
                int dot = IndexOf(text, cursor, end - cursor, RunSeparator);
                // A missing dot means this is the last run, which extends to the line end.
                int runEnd = dot < 0 ? end : dot;

                int star = IndexOf(text, cursor, runEnd - cursor, RunMultiply);
                if (star < 0) return false;

                int type, count;
                if (!int.TryParse(text.Substring(cursor, star - cursor), out type) ||
                    !int.TryParse(text.Substring(star + 1, runEnd - star - 1), out count))
                    return false;

                // Writing past the end is the dangerous failure here, so the bound has to hold across runs,
                // not just within one.
                if (type < 0 || type >= 8 || count <= 0 || count > into.Length - filled) return false;

                var voxelType = (VoxelType)type;
                for (int i = 0; i < count; i++) into[filled + i] = voxelType;
                filled += count;

                // A trailing dot moves the cursor to end and stops the loop with no empty run
                // parsed.
                cursor = runEnd + 1;
            }
            // Runs that stop short leave cells unfilled, so the snapshot is rejected.
            return filled == into.Length;
        }

        private static int IndexOf(string text, int start, int length, char value)
        {
            int stop = start + length;
            for (int i = start; i < stop; i++)
                if (text[i] == value) return i;
            return -1;
        }

        /// <summary>Encodes a whole list of entries, one line each.</summary>
        public static string Encode(System.Collections.Generic.IReadOnlyList<ChunkLog.Entry> entries)
        {
            var sb = new StringBuilder(256);
            for (int i = 0; i < entries.Count; i++)
            {
                ChunkLog.Entry entry = entries[i];
                // Each entry is written in the same line form Decode reads, so Encode then Decode
                // round-trips them.
                sb.Append(entry.Voxels != null ? EncodeSnapshot(entry.Tick, entry.Voxels) : EncodeRecord(entry.Tick, entry.Index, entry.Type));
            }
            return sb.ToString();
        }
    }
}
