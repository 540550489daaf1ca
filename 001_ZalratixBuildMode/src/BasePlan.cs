using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.BuildMode
{
    /// <summary>
    /// One placed component as it is stored in a base (M2.1-T2).
    ///
    /// It names a component type — not a graph node. This struct is serialised
    /// field-for-field by <see cref="BasePlanStore"/>, so it stays plain data: no
    /// references, no behaviour.
    /// </summary>
    [Serializable]
    public struct PlacedComponent
    {
        /// <summary>The id of the component definition.</summary>
        public string ComponentId;

        /// <summary>The cell whose lower corner sits on the floor plane.</summary>
        public Vector3Int Cell;

        /// <summary>0..3, turning about +Y.</summary>
        public int QuarterTurns;

        /// <summary>
        /// M2.1-T6: the per-piece setting, or 0 for "leave it on the definition's default".
        /// Unity's JsonUtility fills a missing field with its default, so a base saved
        /// before this existed loads with every piece on its default.
        /// </summary>
        public int Setting;

        /// <summary>
        /// Turns are normalised through PlacementGrid and a negative setting clamps to 0, the
        /// default marker.
        /// </summary>
        public PlacedComponent(string componentId, Vector3Int cell, int quarterTurns, int setting = 0)
        {
            ComponentId = componentId;
            Cell = cell;
            QuarterTurns = PlacementGrid.NormaliseTurns(quarterTurns);
            Setting = Mathf.Max(0, setting);
        }
    }

    /// <summary>
    /// A player wire between two pieces, in plan-id space (M4.1-T3).
    /// </summary>
    public struct PlanLink
    {
        /// <summary>
        /// Ids are plan ids, not list positions; SavedLink holds the on-disk form.
        /// </summary>
        public int FromId;
        public int FromPort;
        public int ToId;
        public int ToPort;

        public PlanLink(int fromId, int fromPort, int toId, int toPort)
        {
            FromId = fromId;
            FromPort = fromPort;
            ToId = toId;
            ToPort = toPort;
        }
    }

    /// <summary>
    /// A wire as it is stored: list positions, not plan ids (M2.2).
    ///
    /// Plain data, like <see cref="PlacedComponent"/>: the top-level object is serialised
    /// field-for-field by <see cref="BasePlanStore"/>.
    /// </summary>
    [Serializable]
    public struct SavedLink
    {
        /// <summary>Index into <see cref="BasePlanData.Components"/> of the emitting piece.</summary>
        public int FromIndex;

        public int FromPort;

        /// <summary>Index into <see cref="BasePlanData.Components"/> of the receiving piece.</summary>
        public int ToIndex;

        public int ToPort;

        public SavedLink(int fromIndex, int fromPort, int toIndex, int toPort)
        {
            FromIndex = fromIndex;
            FromPort = fromPort;
            ToIndex = toIndex;
            ToPort = toPort;
        }
    }

    /// <summary>
    /// What a named base serialises to (M2.2), versioned through <see cref="FormatVersion"/>.
    /// </summary>
    [Serializable]
    public sealed class BasePlanData
    {
        /// <summary>
        /// 2 (M2.2): wires joined <see cref="Components"/> on disk.
        /// A v1 file reads fine: <see cref="Links"/> simply deserialises as absent.
        /// </summary>
        public const int CurrentVersion = 2;

        public string BaseName = "base";
        /// <summary>
        /// A freshly built object stamps the current version; a loaded file keeps whatever it
        /// stored, or this value if absent.
        /// </summary>
        public int FormatVersion = CurrentVersion;

        /// <summary>In placement order.</summary>
        public List<PlacedComponent> Components = new List<PlacedComponent>();

        /// <summary>
        /// The player's wiring, by list position. Empty on v1 files, in which case every
        /// component loads unwired.
        /// </summary>
        public List<SavedLink> Links = new List<SavedLink>();
    }

    /// <summary>
    /// Save/load of named bases (M2.1-T2).
    ///
    /// Files live in <c>Application.persistentDataPath/Bases</c>.
    /// </summary>
    public static class BasePlanStore
    {
        public const string FolderName = "Bases";

        /// <summary>Replaces the storage folder when set. Null in normal play.</summary>
        public static string RootOverride
        {
            get;
            set;
        }

        /// <summary>
        /// An empty override counts as unset, the same as null.
        /// </summary>
        public static string Folder => string.IsNullOrEmpty(RootOverride)
            ? System.IO.Path.Combine(Application.persistentDataPath, FolderName)
            : RootOverride;

        public static string PathFor(string baseName)
        {
            // Distinct names can map to one file once invalid characters become underscores.
            return System.IO.Path.Combine(Folder, MakeFileSafe(baseName) + ".json");
        }

        /// <summary>
        /// A base's name namespaced by whoever authored it, so two authors' bases with the
        /// same name stay apart. Without an author the plain name is returned.
        /// </summary>
        public static string NameForAuthor(string authorId, string baseName = "base")
        {
            // Example: author "p1" with the default name gives "p1.base".
            return string.IsNullOrWhiteSpace(authorId) ? baseName : authorId + "." + baseName;
        }

        /// <summary>
        /// The exact JSON <see cref="Save"/> would write, without touching disk (M2.2).
        /// </summary>
        public static string ToJson(string baseName, BasePlan plan)
        {
            if (plan == null)
            {
                return null;
            }

            var data = new BasePlanData { BaseName = baseName };
            data.Components.AddRange(plan.Components);
            data.Links.AddRange(ToSavedLinks(plan));
            // Pretty-printed JSON, identical to what Save writes for the same input.
            return UnityEngine.JsonUtility.ToJson(data, true);
        }

        public static string Save(string baseName, BasePlan plan)
        {
            if (plan == null)
            {
                return null;
            }

            var data = new BasePlanData { BaseName = baseName };
            data.Components.AddRange(plan.Components);
            data.Links.AddRange(ToSavedLinks(plan));

            try
            {
                System.IO.Directory.CreateDirectory(Folder);
                string path = PathFor(baseName);
                // Overwrites an existing base with the same file name without asking.
                System.IO.File.WriteAllText(path, UnityEngine.JsonUtility.ToJson(data, true));
                UnityEngine.Debug.Log($"[Zalratix] Saved '{baseName}' with {data.Components.Count} piece(s) to {path}");
                return path;
            }
            catch (Exception caught)
            {
                UnityEngine.Debug.LogError($"[Zalratix] Could not save '{baseName}': {caught.Message}");
                // Any IO failure is logged and reported as null rather than thrown.
                return null;
            }
        }

        /// <summary>The stored data, or null if the base does not exist or cannot be read.</summary>
        public static BasePlanData Load(string baseName)
        {
            string path = PathFor(baseName);

            try
            {
                if (!System.IO.File.Exists(path))
                {
                    return null;
                }

                BasePlanData data = UnityEngine.JsonUtility.FromJson<BasePlanData>(
                    System.IO.File.ReadAllText(path));

                if (data == null)
                {
                    UnityEngine.Debug.LogError($"[Zalratix] '{path}' is not a readable base.");
                    return null;
                }

                // A missing list still has to land on something usable.
                data.Components ??= new List<PlacedComponent>();
                data.Links ??= new List<SavedLink>(); // a v1 file, or any base saved unwired
                return data;
            }
            catch (Exception caught)
            {
                UnityEngine.Debug.LogError($"[Zalratix] Could not load '{baseName}': {caught.Message}");
                return null;
            }
        }

        /// <summary>
        /// Feed a base given as JSON into the plan (M2.2): exactly what
        /// <see cref="LoadInto"/> does once it has read the stored file.
        /// </summary>
        public static bool LoadFromJson(string json, BasePlan plan)
        {
            if (plan == null || string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                // Unlike Load, a null list is tolerated here by ApplyTo rather than replaced.
                BasePlanData data = UnityEngine.JsonUtility.FromJson<BasePlanData>(json);
                if (data == null)
                {
                    return false;
                }

                ApplyTo(data, plan);
                return true;
            }
            catch (Exception caught)
            {
                UnityEngine.Debug.LogError($"[Zalratix] Could not read a base from JSON: {caught.Message}");
                return false;
            }
        }

        public static bool LoadInto(string baseName, BasePlan plan)
        {
            if (plan == null)
            {
                return false;
            }

            BasePlanData data = Load(baseName);
            if (data == null)
            {
                return false;
            }

            ApplyTo(data, plan);
            return true;
        }

        /// <summary>
        /// The half of loading that is pure data → pure plan, no file system: components
        /// go down first, then each wire is translated from list positions back to live
        /// ids (M2.2). A wire with an end that did not survive the load is dropped rather
        /// than guessed at.
        /// </summary>
        public static void ApplyTo(BasePlanData data, BasePlan plan)
        {
            if (data == null || plan == null)
            {
                return;
            }

            var components = data.Components ?? new List<PlacedComponent>();
            // Components go in first so IdAt can map the saved indices afterwards.
            plan.Load(components);

            List<SavedLink> links = data.Links;
            if (links == null || links.Count == 0)
            {
                return;
            }

            // A count mismatch means at least one saved component could not be placed
            // and the indices no longer line up — losing the wires beats pointing them at
            // the wrong pieces.
            if (plan.Count != components.Count)
            {
                UnityEngine.Debug.LogWarning(
                    $"[Zalratix] '{data.BaseName}' lost {components.Count - plan.Count} piece(s) " +
                    "on load, so its wiring was dropped rather than re-pointed at the wrong pieces.");
                return;
            }

            var liveLinks = new List<PlanLink>(links.Count);
            for (int i = 0; i < links.Count; i++)
            {
                SavedLink saved = links[i];
                int fromId = plan.IdAt(saved.FromIndex);
                int toId = plan.IdAt(saved.ToIndex);
                // An id of 0 means IdAt found no piece at that index, so that wire is skipped.
                if (fromId != 0 && toId != 0)
                {
                    liveLinks.Add(new PlanLink(fromId, saved.FromPort, toId, saved.ToPort));
                }
            }

            plan.LoadLinks(liveLinks);
        }

        /// <summary>The plan's wiring as position-relative links, for writing to disk.</summary>
        public static List<SavedLink> ToSavedLinks(BasePlan plan)
        {
            var saved = new List<SavedLink>();
            if (plan == null)
            {
                return saved;
            }

            for (int i = 0; i < plan.LinkCount; i++)
            {
                PlanLink link = plan.Links[i];
                int fromIndex = plan.IndexOfId(link.FromId);
                int toIndex = plan.IndexOfId(link.ToId);
                // A wire whose end is no longer in the plan is silently left out of the saved
                // file.
                if (fromIndex >= 0 && toIndex >= 0)
                {
                    saved.Add(new SavedLink(fromIndex, link.FromPort, toIndex, link.ToPort));
                }
            }

            return saved;
        }

        public static bool Exists(string baseName)
        {
            return System.IO.File.Exists(PathFor(baseName));
        }

        public static bool Delete(string baseName)
        {
            string path = PathFor(baseName);
            if (!System.IO.File.Exists(path))
            {
                return false;
            }

            // Can still throw if the file goes away or is locked between the check and the delete.
            System.IO.File.Delete(path);
            return true;
        }

        private static string MakeFileSafe(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                // A blank name maps to "base", the same file as a base actually named "base".
                return "base";
            }

            foreach (char bad in System.IO.Path.GetInvalidFileNameChars())
            {
                name = name.Replace(bad, '_');
            }

            return name;
        }
    }
}
