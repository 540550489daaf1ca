/*
 * Lets an admin console read and change live GameConfig values by string key. A fixed catalogue of
 * Tunable dials pairs each key with a legal range and with read and write delegates that reach
 * into a section of the current config. Lookups scan that catalogue, and writes clamp the value
 * before passing it to the section's setter.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.Config
{
    /// <summary>
    /// Levers the admin console can tune while the game runs. A lever's read /
    /// write map straight onto GameConfig.
    /// </summary>
    public static class LiveTunables
    {
        /// <summary>
        /// Build runs once, when the class is first used, so Dials and Find share the same list for
        /// the life of the program.
        /// </summary>
        static readonly List<Tunable> All = Build();

        /// <summary>The list the admin console draws.</summary>
        public static IReadOnlyList<Tunable> Dials => All;

        public static Tunable Find(string key)
        {
            // Keys match by exact ordinal comparison, so "Pack.Width" finds nothing; if two dials
            // shared a key, the earlier one would win.
            for (int i = 0; i < All.Count; i++)
                if (string.Equals(All[i].Key, key, StringComparison.Ordinal)) return All[i];
            return null;
        }

        /// <summary>
        /// An unknown key reads as 0f, the same as a dial whose value really is zero, so callers
        /// that must tell them apart should use Find.
        /// </summary>
        public static float ValueOf(string key) =>
            Find(key) is Tunable t ? t.Read(GameConfigProvider.Current) : 0f;

        /// Apply a value, clamped to the lever's legal range. False if there is no such dial.
        public static bool TrySet(string key, float value, out float applied)
        {
            // The out value must be assigned on every path, so a missing dial reports 0.
            applied = 0f;
            Tunable dial = Find(key);
            if (dial == null) return false;

            GameConfig config = GameConfigProvider.Current;
            // For example, pack.width set to 15 becomes 12 and 0.5 becomes 2.
            applied = Mathf.Clamp(value, dial.Minimum, dial.Maximum);
            // Integer dials cast to int, so 7.9 is stored as 7 while applied still reports 7.9.
            dial.Write(config, applied);
            return true;
        }

        // --- Catalogue ------------------------------------------------------------

        static List<Tunable> Build() => new List<Tunable>
        {
            new Tunable("pack.width", "Pack width (cells)", 2, 12, false,
                c => c.Inventory.PackWidth,            (c, v) => c.Inventory.SetPackWidth((int)v)),
            new Tunable("pack.height", "Pack height (cells)", 2, 12, false,
                c => c.Inventory.PackHeight,           (c, v) => c.Inventory.SetPackHeight((int)v)),
            new Tunable("resource.stack", "Resource stack size", 1, 200, false,
                c => c.Inventory.ResourceStackSize,    (c, v) => c.Inventory.SetResourceStackSize((int)v)),
            new Tunable("raid.channelSeconds", "Break-in time (s)", 1, 60, false,
                c => c.Extraction.ChannelSeconds,      (c, v) => c.Extraction.SetChannelSeconds(v)),
            new Tunable("raid.cappedShare", "Resource share a raid takes", 0, 1, true,
                c => c.Loot.PercentPerRaid,            (c, v) => c.Loot.SetPercentPerRaid(v)),
            new Tunable("loot.pileHours", "Dropped pile lifetime (h)", 0.01f, 24, false,
                c => c.Loot.PileLifetimeHours,         (c, v) => c.Loot.SetPileLifetimeHours(v)),
            new Tunable("craft.repairFraction", "Repair cost fraction", 0, 1, true,
                c => c.Inventory.RepairCostFraction,   (c, v) => c.Inventory.SetRepairCostFraction(v)),
            new Tunable("claim.size", "Claim size (voxels, square)", 16, 96, false,
                c => c.Claims.SizeInVoxels.x,          (c, v) => c.Claims.SetSquareSize((int)v)),
            new Tunable("combat.melee", "Melee damage", 1, 200, true,
                c => c.Combat.MeleeDamage,             (c, v) => c.Combat.SetMeleeDamage(v)),
            new Tunable("combat.ranged", "Ranged damage", 1, 200, true,
                c => c.Combat.RangedDamage,            (c, v) => c.Combat.SetRangedDamage(v)),
            new Tunable("combat.trap", "Trap damage", 1, 200, true,
                c => c.Combat.TrapDamage,              (c, v) => c.Combat.SetTrapDamage(v))
        };
    }
}
