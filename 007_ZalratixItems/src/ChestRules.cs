using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Zalratix.Items
{
    /// <summary>An item offered when you open someone else's chest.</summary>
    /// <remarks>
    ///     <para>Raiding is packing backwards. Instead of asking "will this
    ///     fit, and where?" it asks the same question about a space somebody
    ///     else filled, and it is a better puzzle for that — because the chest
    ///     is packed well, because somebody went to the trouble of making it
    ///     fit. PRODUCT_PRINCIPLES.md §9.1.</para>
    ///
    ///     <para>One record per distinct kind you could lift out, so the grid
    ///     shows each thing once however many copies of it are in the chest.</para>
    /// </remarks>
    public struct RaidOfferEntry
    {
        /// <summary>The instance id in the chest. Zero for pooled materials,
        /// which have no single instance — taking one of those sends a count.</summary>
        public int InstanceId;

        public string DefinitionId;

        /// <summary>How many of this kind are in the chest, or how many of
        /// them the capped fraction leaves free.</summary>
        public int Units;

        public RaidOfferEntry(int instanceId, string definitionId, int units)
        {
            InstanceId = instanceId;
            DefinitionId = definitionId;
            Units = units;
        }

        /// <summary>
        /// Zero is reserved for pooled materials, so real instance ids must start at 1; LoadInto
        /// never hands back a next id below 1.
        /// </summary>
        public bool IsPooled => InstanceId == 0;
    }

    public static class ChestRaidRules
    {
        /// <summary>Fill one record per distinct kind, in chest order.</summary>
        public static void BuildOffer(InventoryPack chest, IReadOnlyList<string> cappedIds, float cappedShare,
            List<RaidOfferEntry> into)
        {
            // The list is cleared before the chest check, so a null chest yields an empty offer
            // rather than the previous one.
            if (into == null) return;
            into.Clear();
            if (chest == null) return;

            for (int index = 0; index < chest.Count; index++)
            {
                ItemInstance item = chest.Items[index];
                if (IsCapped(item.DefinitionId, cappedIds)) continue;   // offered once, as a count, below
                // A stack count of zero or less is still offered as one unit.
                into.Add(new RaidOfferEntry(item.InstanceId, item.DefinitionId, Mathf.Max(1, item.StackCount)));
            }

            // With no capped ids, the loop above has already offered every item individually.
            if (cappedIds == null) return;
            for (int index = 0; index < cappedIds.Count; index++)
            {
                // Pooled entries come after all the per-instance ones, in cappedIds order. A
                // capped id the chest does not hold gives zero and is left out.
                int units = CappedAmount(chest, cappedIds[index], cappedShare);
                if (units > 0) into.Add(new RaidOfferEntry(0, cappedIds[index], units));
            }
        }

        /// <summary>How many of a pooled material the chest lets you lift —
        /// the whole fraction, rounded up so "the whole fraction" is never
        /// less than what it rounds down to.</summary>
        public static int CappedAmount(InventoryPack chest, string definitionId, float share)
        {
            if (chest == null || string.IsNullOrEmpty(definitionId)) return 0;
            int held = chest.CountOf(definitionId);
            if (held <= 0) return 0;
            // Example: 7 held at share 0.3 is 2.1, rounded up to 3. The share is clamped to 0..1,
            // so any positive share of a single held unit releases that unit, and a share of 0
            // releases nothing.
            int allowed = Mathf.CeilToInt(held * Mathf.Clamp01(share));
            // Keeps the result within 0..held, whatever the float product rounds to.
            return Mathf.Clamp(allowed, 0, held);
        }

        /// <summary>Whether an offered entry is still there to take. Checking
        /// again at the moment of taking is what stops two takers from
        /// double-spending one thing.</summary>
        public static bool CanTake(InventoryPack chest, RaidOfferEntry entry)
        {
            // A zero or negative amount is never takeable.
            if (chest == null || entry.Units <= 0) return false;
            // Checked against the live count, so an offer built earlier fails once fewer than its
            // Units remain.
            if (entry.IsPooled) return chest.CountOf(entry.DefinitionId) >= entry.Units;
            // An instance entry only needs its id to still be present; Units is not compared here.
            return chest.TryGet(entry.InstanceId, out _);
        }

        static bool IsCapped(string definitionId, IReadOnlyList<string> cappedIds)
        {
            if (cappedIds == null) return false;
            // Ordinal and case-sensitive, the same match ItemInstance.CanMergeWith uses for
            // definition ids.
            for (int index = 0; index < cappedIds.Count; index++)
                if (string.Equals(cappedIds[index], definitionId, StringComparison.Ordinal)) return true;
            return false;
        }
    }
    /// <summary>
    ///     What a chest contains, written to disk when its claim is removed.
    ///
    ///     <para>A chest's contents live on the claim they were left in, on the
    ///     server. When that claim goes for good — destroyed, or the slot is
    ///     taken by someone else — those items must not vanish, because the
    ///     point of keeping your things between runs (M4-E4) is that losing
    ///     them is a decision somebody made, not a side effect.</para>
    ///
    ///     <para>So they wait here, keyed by the owner's <b>slot</b> rather than
    ///     their uid: slots are stable since M4-E1, and a returning player gets
    ///     the same slot back (M4-E2), so what you left in your chest is there
    ///     when you come back. The uid is what addresses the live claim; the
    ///     slot is what addresses you.</para>
    /// </summary>
    [Serializable]
    public sealed class ChestSaveData
    {
        /// <summary>
        /// LoadInto refuses any file whose version differs from this, older or newer, so change it
        /// whenever the saved shape changes.
        /// </summary>
        public const int CurrentVersion = 1;

        /// <summary>The slot, not the uid. A persistent player's uid changes
        /// every session; their slot does not.</summary>
        public int ClaimId;

        public int FormatVersion = CurrentVersion;

        public List<ItemInstance> Contents = new List<ItemInstance>();

        /// <summary>Where instance numbering stopped, so loading back does not
        /// hand out an id something else in this chest already has.</summary>
        public int NextInstanceId = 1;
    }

    public static class ChestStore
    {
        public const string FolderName = "Chests";

        /// <summary>Tests point this somewhere disposable.</summary>
        public static string RootOverride { get; set; }

        /// <summary>
        /// A null or empty override falls back to the persistent data folder.
        /// </summary>
        public static string Folder
            => string.IsNullOrEmpty(RootOverride)
                ? Path.Combine(Application.persistentDataPath, FolderName)
                : RootOverride;

        /// <summary>
        /// One file per claim id: claim 12 becomes claim-12.json.
        /// </summary>
        public static string PathFor(int claimId)
            => Path.Combine(Folder, $"claim-{claimId}.json");

        /// <summary>Write what a chest holds, or say it could not.</summary>
        public static string Save(int claimId, InventoryPack contents, int nextInstanceId)
        {
            // A null pack writes nothing and reports failure with null, the same as a write error.
            if (contents == null) return null;

            ChestSaveData data = new ChestSaveData
            {
                ClaimId = claimId,
                NextInstanceId = nextInstanceId,
            };
            // The structs are stored as they stand, Cell and Rotated included, which LoadInto uses
            // to place each one back.
            data.Contents.AddRange(contents.Items);

            string path = PathFor(claimId);
            // Writing to a sibling temp file and then swapping it in means a failure mid-write
            // leaves the previous save whole rather than truncated.
            string temp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(temp, JsonUtility.ToJson(data, true));
                // File.Replace needs an existing target, so the first save for a claim moves the
                // temp file into place instead.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                return path;
            }
            catch (Exception error)
            {
                Debug.LogError($"[Zalratix] Could not save chest for claim {claimId}: {error.Message}");
                return null;
            }
        }

        /// <summary>
        ///     Read a chest's saved contents into an emptied chest — the half of
        ///     M4-E3a that is only about keeping what you left was here.
        ///
        ///     <para>Returns false when there is nothing on disk, when the file
        ///     is one this build does not read, or when the file is damaged.
        ///     In every refusal the chest is left as it was passed in — except
        ///     for <paramref name="nextInstanceId"/> going back to 1, which the
        ///     caller resets by constructing its pack no matter what.</para>
        /// </summary>
        public static bool LoadInto(int claimId, InventoryPack contents, out int nextInstanceId)
        {
            // Assigned before any return, because every path, refusals included, must set the out
            // value.
            nextInstanceId = 1;
            if (contents == null) return false;

            string path = PathFor(claimId);
            try
            {
                if (!File.Exists(path)) return false;

                ChestSaveData data = JsonUtility.FromJson<ChestSaveData>(File.ReadAllText(path));
                if (data == null) return false;
                if (data.FormatVersion != ChestSaveData.CurrentVersion)
                {
                    // Do not guess at what an unknown format meant.
                    Debug.LogError($"[Zalratix] Chest for claim {claimId} is format " +
                                   $"v{data.FormatVersion}, this build reads " +
                                   $"v{ChestSaveData.CurrentVersion}. Refusing to load it.");
                    return false;
                }

                // The chest is cleared only after the file is read and its version accepted, so
                // each refusal above leaves it as it was passed in.
                contents.Clear();
                // A file with no contents list loads as an empty chest. Each item goes back at its
                // saved cell and rotation.
                foreach (ItemInstance item in data.Contents ?? new List<ItemInstance>())
                    contents.TryPlace(item, item.Cell, item.Rotated);

                // Never below 1, because instance id 0 marks a pooled raid offer.
                nextInstanceId = Mathf.Max(1, data.NextInstanceId);
                return true;
            }
            catch (Exception error)
            {
                Debug.LogError($"[Zalratix] Could not load chest for claim {claimId}: {error.Message}");
                return false;
            }
        }

        public static bool Delete(int claimId)
        {
            string path = PathFor(claimId);
            // Returns false when there is no file. Unlike Save and LoadInto, nothing here catches
            // file system errors, so they reach the caller.
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
    }
}
