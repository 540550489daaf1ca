/*
 * Builds throwaway world settings, build pieces, items and their registries for tests through each
 * type's own Configure and Set calls. Definitions and registries come from
 * ScriptableObject.CreateInstance, not from assets. Pieces and items use their id as their display
 * name too, so a test names each thing once.
 */
using UnityEngine;
using Zalratix.BuildMode;
using Zalratix.Config;
using Zalratix.Items;
using Zalratix.Traps;

namespace Zalratix.Tests
{
    /// <summary>Small worlds, build pieces and items, made through the project's own setters.</summary>
    internal static class Make
    {
        /// <summary>A 4 x 4 chunk world, 48 voxels high, streamed one chunk around a viewer.</summary>
        public static WorldSettings World(int snapshotThreshold = 0)
        {
            var settings = new WorldSettings();
            // Four chunks a side, 48 voxels high, a streaming radius of one chunk and no unload
            // padding; the seed is fixed, and the snapshot threshold passes straight through, 0
            // unless a caller sets it.
            settings.Configure(sizeInChunks: 4, heightInVoxels: 48, streamRadiusChunks: 1, unloadPaddingChunks: 0,
                chunkBuildsPerTick: 64, seed: 1234, chunkSnapshotThreshold: snapshotThreshold);
            return settings;
        }

        public static ComponentDefinition Piece(string id, int cost = 1, Vector3Int? footprint = null,
            LogicNodeKind kind = LogicNodeKind.Source, int inputs = 0, int outputs = 0)
        {
            var piece = ScriptableObject.CreateInstance<ComponentDefinition>();
            // Any port at all files the piece as logic, otherwise structural: Piece("wall") is
            // structural, Piece("switch", outputs: 1) is logic. A missing footprint becomes a
            // single voxel.
            piece.Configure(id, id, inputs + outputs > 0 ? ComponentCategory.Logic : ComponentCategory.Structural,
                null, cost, footprint ?? Vector3Int.one, 0f, string.Empty);
            // Wiring is configured only for pieces with ports, so structural pieces get no wiring
            // call.
            if (inputs + outputs > 0) piece.ConfigureWiring(kind, Ports("in", inputs), Ports("out", outputs));
            return piece;
        }

        public static ComponentRegistry Registry(params ComponentDefinition[] pieces)
        {
            var registry = ScriptableObject.CreateInstance<ComponentRegistry>();
            registry.SetComponents(pieces);
            return registry;
        }

        public static ItemDefinition Item(string id, ItemEffect effect = ItemEffect.None,
            UseBudgetKind kind = UseBudgetKind.Unlimited, UseBudgetSource source = UseBudgetSource.Explicit,
            int craftCost = 0, Vector2Int? footprint = null)
        {
            var item = ScriptableObject.CreateInstance<ItemDefinition>();
            // A missing footprint becomes one cell; the category, colour and other fixed arguments
            // are the same for every test item.
            item.Configure(id, id, string.Empty, ItemCategory.Utility, footprint ?? Vector2Int.one, effect, kind,
                source, 1, Color.white, true, craftCost);
            return item;
        }

        public static ItemRegistry Items(params ItemDefinition[] items)
        {
            var registry = ScriptableObject.CreateInstance<ItemRegistry>();
            registry.SetItems(items);
            return registry;
        }

        /// <summary>
        /// Port names are the prefix plus a zero-based index: Ports("in", 2) gives in0 and in1, and
        /// a count of 0 gives an empty array.
        /// </summary>
        private static string[] Ports(string prefix, int count)
        {
            var ports = new string[count];
            for (int i = 0; i < count; i++) ports[i] = prefix + i;
            return ports;
        }
    }
}
