/*
 * Keeps the player's choice about uploading diagnostics in a small JSON file in the app's
 * persistent data folder, or in RootOverride when that is set, and caches it after the first read.
 * Current loads from disk once. Set updates the cache and then writes the file. Reload drops the
 * cache so the next read goes to disk again. A missing, unreadable or unrecognised file reads as
 * Unknown, which makes NeedsAsking true.
 */
using System;
using System.IO;
using UnityEngine;

namespace Zalratix.Diagnostics
{
    public static class DiagnosticsConsent
    {
        public enum State
        {
            Unknown = 0,
            Granted = 1,
            Declined = 2,
        }
        public const string FileName = "diagnostics-consent.json";
        public static string RootOverride { get; set; }
        private static State? _cached;
        [Serializable] private sealed class Saved { public int Consent; }
        private static string Folder => string.IsNullOrEmpty(RootOverride)
            ? Application.persistentDataPath : RootOverride;
        private static string Path => System.IO.Path.Combine(Folder, FileName);
        /// <summary>
        /// The assignment inside the expression stores the loaded value, so the file is read at
        /// most once until Reload.
        /// </summary>
        public static State Current => _cached ?? (_cached = Load()).Value;
        public static bool MayUpload => Current == State.Granted;
        public static bool NeedsAsking => Current == State.Unknown;
        public static void Set(State state)
        {
            // The cache is set before the write, so a failed save still changes the answer for the
            // rest of this run.
            _cached = state;
            try { Directory.CreateDirectory(Folder); File.WriteAllText(Path, JsonUtility.ToJson(new Saved { Consent = (int)state })); }
            catch (Exception e) { Debug.LogWarning("[Zalratix] Could not save the diagnostics choice: " + e.Message); }
        }
        public static void Reload() { _cached = null; }
        private static State Load()
        {
            try
            {
                if (!File.Exists(Path)) return State.Unknown;
                var saved = JsonUtility.FromJson<Saved>(File.ReadAllText(Path));
                if (saved == null) return State.Unknown;
                // Any other number, for example 0 or 7, falls through to Unknown.
                return saved.Consent == (int)State.Granted ? State.Granted
                    : saved.Consent == (int)State.Declined ? State.Declined : State.Unknown;
            }
            catch (Exception) { return State.Unknown; }
        }
    }
}
