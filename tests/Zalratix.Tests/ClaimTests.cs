/*
 * Checks ClaimRegistry and ClaimStore with 48 by 24 by 48 claims in a 256 by 96 by 256 world. It
 * covers which chest positions are accepted or refused and why, and how ids are issued and survive
 * a save and load. It also covers who may edit or pass defences, and that a newer or corrupt save
 * is refused without changing the registry.
 */
using System.IO;
using UnityEngine;
using Xunit;
using Zalratix.Claims;

namespace Zalratix.Tests
{
    public sealed class ClaimTests : SceneTest
    {
        private static readonly Vector3Int Size = new Vector3Int(48, 24, 48);
        private static readonly Vector3Int WorldSize = new Vector3Int(256, 96, 256);

        [Fact]
        public void ClaimsArePlacedRefusedSavedAndLoadedWithoutReusingIds()
        {
            var registry = new ClaimRegistry(Size, WorldSize);
            Assert.NotNull(registry.TryPlace("alice", new Vector3Int(40, 30, 40), out ClaimRefusal refusal));
            // Alice's box runs from 16 to 63 in x and z, 24 either side of her chest, so bob's at
            // 60 would cover 36 to 83 and overlap it.
            Assert.Null(registry.TryPlace("bob", new Vector3Int(60, 30, 60), out refusal));
            Assert.Equal(ClaimRefusal.OverlapsAnotherClaim, refusal);
            // 10 - 24 is below zero, so this box would leave the world.
            Assert.Null(registry.TryPlace("bob", new Vector3Int(10, 30, 100), out refusal));
            Assert.Equal(ClaimRefusal.OutsideWorld, refusal);
            Assert.Null(registry.TryPlace("", new Vector3Int(150, 30, 150), out refusal));
            Assert.Equal(ClaimRefusal.NoOwner, refusal);
            // Exactly one claim width away the boxes only share a face, which is allowed.
            Assert.NotNull(registry.TryPlace("bob", new Vector3Int(88, 30, 40), out refusal));

            Assert.NotNull(ClaimStore.Save(registry));
            var loaded = new ClaimRegistry(Size, WorldSize);
            Assert.True(ClaimStore.LoadInto(loaded));

            Assert.Equal(2, loaded.Count);
            // Column 63 is the last of alice's box and column 64 the first of bob's.
            Assert.Equal("alice", loaded.ClaimAt(new Vector3Int(63, 30, 40)).OwnerId);
            Assert.Equal("bob", loaded.ClaimAt(new Vector3Int(64, 30, 40)).OwnerId);
            // Refusals used up no ids, so alice and bob hold 1 and 2, and the next id issued after
            // loading is 3.
            Assert.Equal(3, loaded.TryPlace("carol", new Vector3Int(200, 30, 200), out refusal).Id);
        }

        [Fact]
        public void OnlyTheOwnerEditsOrPassesDefencesAndAnUnknownSaveVersionChangesNothing()
        {
            var registry = new ClaimRegistry(Size, WorldSize);
            Claim claim = registry.TryPlace("alice", new Vector3Int(100, 40, 100), out _);
            // xMax is the first column past the box, so that voxel lies outside it.
            Vector3Int inside = claim.CentreVoxel, outside = new Vector3Int(claim.Volume.xMax, 40, 100);

            Assert.True(registry.CanEdit("alice", inside));
            Assert.False(registry.CanEdit("bob", inside));
            Assert.False(registry.CanEdit(null, inside));
            Assert.True(registry.CanEdit("bob", outside));
            Assert.True(registry.DefencesIgnore("alice", inside));
            Assert.False(registry.DefencesIgnore("bob", inside));
            Assert.False(registry.DefencesIgnore("alice", outside));
            // 24 / 4 = 6 below the chest's height of 40.
            Assert.Equal(34, claim.Volume.yMin);   // a quarter of the height below the chest

            var newer = new ClaimSaveData { FormatVersion = ClaimSaveData.CurrentVersion + 1 };
            Directory.CreateDirectory(ClaimStore.Folder);
            File.WriteAllText(ClaimStore.PathFor("future"), JsonUtility.ToJson(newer));
            Assert.False(ClaimStore.LoadInto(registry, "future"));
            File.WriteAllText(ClaimStore.PathFor("broken"), "{ not json");
            Assert.False(ClaimStore.LoadInto(registry, "broken"));
            // Neither failed load touched the claim already in the registry.
            Assert.Same(claim, registry.ClaimAt(inside));
        }
    }
}
