/*
 * Keeps one player identity, a random id and a display name, stored as JSON in a folder and cached
 * in a static field after first use. The first read of Current loads the file, or creates and
 * saves a new record when loading gives nothing, then applies any "-name=" command-line argument,
 * saving again if that changes the name. The DisplayName setter writes through to disk. Reload
 * only clears the cache, so the next access rereads the file and reapplies the argument.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Zalratix.Session
{
    public static class PlayerIdentity
    {
        public const string FileName = "player.json";
        public const int MaxNameLength = 20;

        private static Saved _cached;

        public static string RootOverride { get; set; }

        /// <summary>
        /// An empty or null RootOverride falls back to Unity's persistent data path.
        /// </summary>
        private static string Folder =>
            !string.IsNullOrEmpty(RootOverride) ? RootOverride : Application.persistentDataPath;

        public static string Id => Current.Id;

        public static string DisplayName
        {
            get => Current.DisplayName;
            set
            {
                // A blank or whitespace value keeps the current name, but the file is still
                // rewritten.
                Current.DisplayName = string.IsNullOrWhiteSpace(value) ? Current.DisplayName : value.Trim();
                Save();
            }
        }

        private static Saved Current
        {
            get
            {
                if (_cached != null) return _cached;
                // Load gives null for a missing file, a read or parse failure, or a record with a
                // blank id, so any of these produces a fresh id.
                _cached = Load() ?? Create();
                ApplyNameOverride();
                return _cached;
            }
        }

        public static void Reload()
        {
            _cached = null;
        }

        private static string FilePath => System.IO.Path.Combine(Folder, FileName);

        private static Saved Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                Saved saved = JsonUtility.FromJson<Saved>(File.ReadAllText(FilePath));
                if (saved == null || string.IsNullOrWhiteSpace(saved.Id)) return null;
                if (string.IsNullOrWhiteSpace(saved.DisplayName))
                    saved.DisplayName = NameFor(saved.Id);
                return saved;
            }
            catch (Exception ex)
            {
                Debug.LogError("[Zalratix] Could not read " + FilePath + " (" + ex.Message + "). A new identity will be created, and any existing claims will not be yours.");
                return null;
            }
        }

        private static Saved Create()
        {
            string id = Guid.NewGuid().ToString("N");
            Saved saved = new Saved { Id = id, DisplayName = NameFor(id) };
            // Save serialises _cached rather than a parameter, so the new record must be cached
            // before saving or the wrong object would be written.
            _cached = saved;
            Save();
            Debug.Log("[Zalratix] New player identity: " + saved.DisplayName + " (" + id + ").");
            return saved;
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(FilePath, JsonUtility.ToJson(_cached, true));
            }
            catch (Exception ex)
            {
                Debug.LogError("[Zalratix] Could not save the player identity: " + ex.Message);
            }
        }

        private static string NameFor(string id)
        {
            // For example, an id starting "3f2a" gives "Raider-3f2a".
            return "Raider-" + (id.Length >= 4 ? id.Substring(0, 4) : id);
        }

        private static void ApplyNameOverride()
        {
            string name = SanitiseName(ReadArgument("-name"));
            // Returning early when the argument matches the saved name avoids rewriting the file
            // on every load.
            if (name == null || name == _cached.DisplayName) return;
            _cached.DisplayName = name;
            Save();
            Debug.Log("[Zalratix] Playing as " + name + " (" + _cached.Id + ").");
        }

        public static string SanitiseName(string requested)
        {
            if (string.IsNullOrWhiteSpace(requested)) return null;

            // Control characters are dropped and the result is capped at MaxNameLength. For
            // example, "  Bob\tSmith  " becomes "BobSmith".
            StringBuilder builder = new StringBuilder(MaxNameLength);
            string trimmed = requested.Trim();
            foreach (char ch in trimmed)
            {
                if (char.IsControl(ch)) continue;
                builder.Append(ch);
                if (builder.Length >= MaxNameLength) break;
            }

            // A second trim removes spaces left at the end when the cap cuts the name.
            string result = builder.ToString().Trim();
            return result.Length != 0 ? result : null;
        }

        private static string ReadArgument(string key)
        {
            string[] args;
            try
            {
                args = Environment.GetCommandLineArgs();
            }
            catch (NotSupportedException)
            {
                return null;
            }

            // Only the "-name=Bob" form matches, compared case-insensitively, and the first match
            // wins. A name given as a separate "-name Bob" pair is not read.
            string prefix = key + "=";
            foreach (string arg in args)
            {
                if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return arg.Substring(prefix.Length);
            }
            return null;
        }

        [Serializable]
        private sealed class Saved
        {
            public string Id;
            public string DisplayName;
        }
    }
}
