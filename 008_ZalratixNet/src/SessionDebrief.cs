using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// The post-session debrief: one plain-text file summarising a session.
    ///
    /// WHAT IT RECORDS is a summary, not a log: COUNTS that cost nothing per
    /// event, and NOTES for the few rare one-line events worth keeping (a save
    /// round trip, a setting changed over the wire, a refused claim).
    ///
    /// Count() and Note() never throw; Write() catches its own failures and
    /// reports them instead of taking the session down.
    /// </summary>
    public static class SessionDebrief
    {
        public const string FileName = "debrief.txt";

        /// Keys are the vocabulary the hooks use, defined once so every hook
        /// counts under the same name.
        public const string Deaths = "deaths";
        public const string PilesDropped = "piles dropped";
        public const string ChestsCracked = "chests cracked";
        public const string ItemsStolen = "items stolen";
        public const string ResourcesStolen = "resources stolen";
        public const string ResourcesMined = "resources mined";
        public const string VoxelsDug = "voxels dug";
        public const string DigsRefusedByClaim = "digs refused (claimed ground)";
        public const string ClaimsPlaced = "claims placed";
        public const string BasesSaved = "bases saved";
        public const string TunablesChanged = "tunables changed";

        /// Test seam: points the file at another folder instead of the
        /// persistent data path.
        public static string RootOverride { get; set; }

        /// <summary>
        /// Shared static state for the whole process. It lasts until Reset() is called, and Write()
        /// does not clear it.
        /// </summary>
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        private static readonly List<string> Notes = new List<string>();

        public static void Count(string what, int amount = 1)
        {
            // A zero amount is dropped. A negative amount is kept and lowers the total. Keys are
            // case-sensitive.
            if (string.IsNullOrEmpty(what) || amount == 0)
            {
                return;
            }

            int current;
            Counts.TryGetValue(what, out current);

            Counts[what] = current + amount;
        }

        /// A rare event worth one line in the file. A million rejections must not
        /// become a million lines, so the list is bounded at 200 notes.
        public static void Note(string line)
        {
            // Once 200 notes are stored, later notes are dropped silently, and blank lines are
            // never stored.
            if (string.IsNullOrWhiteSpace(line) || Notes.Count >= 200)
            {
                return;
            }

            Notes.Add(line);
        }

        /// Writes the debrief and returns its path, or null if it could not be written.
        public static string Write()
        {
            // An empty override counts as unset, so the file falls back to the persistent data
            // path.
            string root = string.IsNullOrEmpty(RootOverride)
                ? Application.persistentDataPath
                : RootOverride;
            string path = Path.Combine(root, FileName);

            // Building and writing the file sit inside the try, so a missing folder or a denied
            // write is logged instead of thrown.
            try
            {
                StringBuilder text = new StringBuilder();
                text.AppendLine("Zalratix session debrief");
                text.AppendLine("===========================");
                text.AppendLine();

                if (Counts.Count == 0 && Notes.Count == 0)
                {
                    text.AppendLine("Nothing happened.");
                }
                else
                {
                    // Counts appear in dictionary enumeration order, not sorted by key.
                    foreach (KeyValuePair<string, int> entry in Counts)
                    {
                        // The key is left-aligned and padded to 32 characters. A longer key pushes
                        // its value further right.
                        text.AppendLine($"{entry.Key,-32} {entry.Value}");
                    }

                    if (Notes.Count > 0)
                    {
                        text.AppendLine();
                        text.AppendLine("Notes");
                        text.AppendLine("-----");
                        for (int i = 0; i < Notes.Count; i++)
                        {
                            text.AppendLine(Notes[i]);
                        }
                    }
                }

                // Overwrites any earlier debrief at the same path.
                File.WriteAllText(path, text.ToString());
                Debug.Log($"[Zalratix] Debrief written to {path}.");

                return path;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Zalratix] Could not write the debrief: {ex.Message}");
                return null;
            }
        }

        public static void Reset()
        {
            Counts.Clear();
            Notes.Clear();
        }

        /// <summary>
        /// Returns 0 for a key that was never counted, so callers need not check for it first.
        /// </summary>
        public static int Of(string what)
        {
            int value;
            return Counts.TryGetValue(what, out value) ? value : 0;
        }
    }
}
