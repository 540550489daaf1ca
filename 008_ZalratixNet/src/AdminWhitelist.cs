/*
 * Holds the set of player ids allowed admin tools, read lazily on first use from admins.txt under
 * RootOverride or, when that is empty, the persistent data path. Reload clears the set and rereads
 * the file, which leaves the set empty when the file is missing or unreadable. AddFromArgument
 * merges comma-separated ids on top of the loaded set. Matching is ordinal, so ids are
 * case-sensitive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Zalratix.Net
{
    public static class AdminWhitelist
    {
        public const string FileName = "admins.txt";

        private static readonly HashSet<string> Ids = new HashSet<string>(StringComparer.Ordinal);
        private static bool _loaded;

        public static string RootOverride { get; set; }

        public static int Count
        {
            get { EnsureLoaded(); return Ids.Count; }
        }

        public static bool IsAdmin(string playerId)
        {
            EnsureLoaded();
            // Null or empty ids never match, and the set cannot hold an empty id because blank
            // lines and blank entries are skipped.
            return !string.IsNullOrEmpty(playerId) && Ids.Contains(playerId);
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            Reload();
        }

        public static void Reload()
        {
            Ids.Clear();
            _loaded = true;

            string path = PathFor();
            try
            {
                if (!File.Exists(path))
                {
                    Debug.Log($"[Zalratix] No admin list at {path}; nobody has admin tools.");
                    return;
                }

                foreach (string line in File.ReadAllLines(path))
                {
                    string trimmed = line.Trim();
                    // Lines are trimmed first, so an indented # line is also a comment, while a #
                    // later on an id line stays part of the id.
                    if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) continue;
                    Ids.Add(trimmed);
                }
                Debug.Log($"[Zalratix] Admin list: {Ids.Count} id(s) from {path}.");
            }
            catch (Exception exception)
            {
                Debug.LogError($"[Zalratix] Could not read the admin list at {path}: {exception.Message}. Nobody has admin tools.");
            }
        }

        public static void AddFromArgument(string commaSeparated)
        {
            if (string.IsNullOrWhiteSpace(commaSeparated)) return;
            // Loading first matters: if the lazy load ran after these ids were added, Reload's
            // Clear would drop them. A later explicit Reload still drops them.
            EnsureLoaded();
            foreach (string id in commaSeparated.Split(','))
            {
                string trimmed = id.Trim();
                if (trimmed.Length > 0) Ids.Add(trimmed);
            }
            Debug.Log($"[Zalratix] Admin list: {Ids.Count} id(s) after -admin.");
        }

        private static string PathFor()
        {
            string root = string.IsNullOrEmpty(RootOverride) ? Application.persistentDataPath : RootOverride;
            return Path.Combine(root, FileName);
        }
    }
}
