using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Zalratix.Config;

namespace Zalratix.Items
{
    /// <summary>
    /// Reads and writes a character's kit as plain JSON in persistentDataPath, one file per
    /// character.
    /// </summary>
    public static class LoadoutStore
    {
        public const string FolderName = "Loadouts";

        /// <summary>
        /// Somewhere other than the platform's persistentDataPath to keep loadouts — a test
        /// points this at a temp folder so a run never writes into a real save. Empty uses
        /// the platform path.
        /// </summary>
        public static string RootOverride { get; set; }

        /// <summary>
        /// An empty or null override falls back to the platform path, so clearing the override
        /// restores normal saves.
        /// </summary>
        public static string Folder =>
            string.IsNullOrEmpty(RootOverride)
                ? Path.Combine(Application.persistentDataPath, FolderName)
                : RootOverride;

        /// <summary>Where a character's loadout lives, whether or not it exists yet.</summary>
        public static string PathFor(string ownerName) =>
            Path.Combine(Folder, MakeFileSafe(ownerName) + ".json");

        /// <summary>Write the loadout to disk, overwriting what is there. Returns the path,
        /// or null if the write failed.</summary>
        public static string Save(string ownerName, RaiderLoadout loadout)
        {
            if (loadout == null) return null;

            // The owner name is stored as passed, while the file name is the cleaned one, so the
            // two can differ.
            var data = new LoadoutData { OwnerName = ownerName };
            data.Carried.AddRange(loadout.Pack.Items);
            data.Stashed.AddRange(loadout.Stash.Items);
            // The hotbar is saved as the full ten slots including zeros, which keeps each id at
            // its slot index on load.
            data.Hotbar.AddRange(loadout.Hotbar);

            try
            {
                // CreateDirectory is a no-op when the folder exists, so every save can call it.
                Directory.CreateDirectory(Folder);
                var path = PathFor(ownerName);
                File.WriteAllText(path, JsonUtility.ToJson(data, true));
                return path;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Zalratix] Could not save the loadout '{ownerName}': {ex.Message}");
                return null;
            }
        }

        /// <summary>Read the loadout back, or null if there is none to read or the file will
        /// not parse. Never throws: a corrupt file is logged and ignored, because a bad kit
        /// file should cost the player their kit, not their session.</summary>
        public static LoadoutData Load(string ownerName)
        {
            var path = PathFor(ownerName);
            try
            {
                if (!File.Exists(path)) return null;
                var data = JsonUtility.FromJson<LoadoutData>(File.ReadAllText(path));
                if (data == null)
                {
                    Debug.LogError($"[Zalratix] '{path}' is not a readable loadout.");
                    return null;
                }
                // JsonUtility can leave list fields null on some inputs; these guards let callers
                // iterate without null checks.
                data.Carried ??= new List<ItemInstance>();
                data.Stashed ??= new List<ItemInstance>();
                data.Hotbar ??= new List<int>();
                return data;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Zalratix] Could not load the loadout '{ownerName}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Read a saved kit into a loadout, replacing what is in it. Returns false — and
        /// leaves the loadout untouched — when there is nothing saved, which is the caller's
        /// cue to hand out a starting kit instead.
        /// </summary>
        public static bool LoadInto(string ownerName, RaiderLoadout loadout)
        {
            if (loadout == null) return false;

            var data = Load(ownerName);
            if (data == null) return false;

            // Pack and stash are loaded before the hotbar, because loading the hotbar prunes
            // against what the pack holds.
            loadout.Pack.Load(data.Carried);
            loadout.Stash.Load(data.Stashed);
            loadout.LoadHotbar(data.Hotbar);

            // Keep ids minted after this from colliding with the ones just read.
            int highest = 0;
            // Scanning both pack and stash matters: an id only in the stash would otherwise be
            // reissued. With items 3, 7 and 12, the next minted id is 13.
            foreach (var item in loadout.AllItems())
                highest = Mathf.Max(highest, item.InstanceId);
            loadout.ReserveIdsAbove(highest);
            return true;
        }

        /// <summary>
        /// Give a brand-new character its starting kit: a bundle of each seeded resource, and
        /// one of every other item in the registry, all into the stash.
        /// </summary>
        public static void GrantStartingKit(RaiderLoadout loadout, ItemRegistry registry, InventorySettings settings)
        {
            if (loadout == null || registry == null) return;
            // Registry order decides which items claim stash room first; once the stash is full,
            // later TryAcquire calls fail quietly.
            for (int i = 0; i < registry.Count; i++)
            {
                var definition = registry.At(i);
                int seed = SeedFor(definition, settings);
                // A seeded resource arrives as stacks, while everything else arrives as one
                // instance.
                if (seed > 0) GrantResource(loadout, definition, settings, seed);
                else loadout.TryAcquire(definition, settings, out _);
            }
        }

        /// <summary>Units of <paramref name="definition"/> a new character starts with, or
        /// 0 when it is not seeded.</summary>
        private static int SeedFor(ItemDefinition definition, InventorySettings settings)
        {
            if (definition == null) return 0;
            switch (definition.Id)
            {
                // These ids must match the registry's ids exactly, or the resource is granted as a
                // single item instead.
                case "resource_building": return settings.StartingBuildingResource;
                case "resource_crafting": return settings.StartingCraftingResource;
                default: return 0;
            }
        }

        /// <summary>Give <paramref name="units"/> of a resource item into the stash, stacked
        /// up to the configured resource stack size.</summary>
        private static void GrantResource(RaiderLoadout loadout, ItemDefinition definition, InventorySettings settings, int units)
        {
            // The template gets id 0 and only serves as the stack source; real ids come from
            // NextInstanceId as stacks are made.
            var instance = definition.CreateInstance(0, settings);
            instance.MaxStack = settings.ResourceStackSize;
            instance.StackCount = 1;
            loadout.Stash.TryAddToStacks(instance, units, loadout.NextInstanceId);
        }

        /// <summary>Whether a saved kit exists for this character.</summary>
        public static bool Exists(string ownerName) => File.Exists(PathFor(ownerName));

        /// <summary>Delete a character's kit. True if there was one to delete.</summary>
        public static bool Delete(string ownerName)
        {
            var path = PathFor(ownerName);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }

        private static string MakeFileSafe(string name)
        {
            // Empty or whitespace names all map to the same file, so such characters share one
            // save.
            if (string.IsNullOrWhiteSpace(name)) return "player";
            // Distinct names can collapse to one file: "a/b" and "a?b" both become "a_b" where
            // both characters are invalid.
            foreach (var bad in Path.GetInvalidFileNameChars())
                name = name.Replace(bad, '_');
            return name;
        }
    }
}
