/*
 * Plays the job scene with typed keys and view moves to check digging with F, claiming with C, and
 * that claims, chests, bases and dug voxels survive a quit and restart. It also checks that a new
 * identity is refused on the earlier identity's ground. Each test starts the scene and runs frames
 * before any input, then reads the world diff, the pack, the HUD text and saved files.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Zalratix.Net;
using Zalratix.Session;
using Zalratix.World;

namespace Zalratix.Tests
{
    public sealed class WorldJobTests : JobSceneTest
    {
        private const string Building = VoxelMining.BuildingResourceId;

        [Fact]
        public void FDigsTheVoxelInReachForItsResourceAndNeitherTheSkyNorTheBedrock()
        {
            Start();
            Frames(120);
            VoxelWorld world = Scene.World.World;

            // Facing south 9° down, the ray meets the ground 10 m off, past DigReach.
            int untouched = world.Diff.Count;
            Play("look 1500 -75", "wait 2", "press f", "wait 2");
            // An out-of-reach dig adds nothing to the diff.
            Assert.Equal(untouched, world.Diff.Count);

            // Looking straight down digs the voxel at (32, 44, 32) and puts one building resource
            // in the pack.
            Play("look 0 -800", "wait 2", "press f", "wait 2");
            Assert.Equal(VoxelType.Empty, world.SampleVoxel(32, 44, 32));
            Assert.Equal(1, Inventory.Pack.CountOf(Building));

            // A crafting voxel placed just below the dug one gives 10 crafting resource for one
            // dig.
            Scene.World.SetVoxel(new Vector3Int(32, 43, 32), VoxelType.ResourceCrafting);
            Play("press f", "wait 2");
            Assert.Equal(10, Inventory.Pack.CountOf(VoxelMining.CraftingResourceId));

            // The plot holds the raider 40 m above the bedrock, so the reach is set to meet it down a shaft.
            JsonUtility.FromJsonOverwrite("{\"_digReach\": 60}", Config.GameConfigProvider.Current.World);
            // Clears a shaft two voxels wide, at z 31 and 32, from y 42 down to 1 in column x 32,
            // so the next dig ray can reach the bedrock.
            for (int y = 42; y > 0; y--) for (int z = 31; z <= 32; z++) Scene.World.SetVoxel(new Vector3Int(32, y, z), VoxelType.Empty);
            int changes = world.Diff.Count;
            Play("press f", "wait 2");
            Assert.Contains("That is the bedrock. Nothing gets through it.", Hud);
            Play("look 0 1600", "wait 2", "press f", "wait 2");
            // Looking up, the dig meets only sky; neither this dig nor the bedrock dig changes the
            // diff, and the pack still holds the one building resource from the first dig.
            Assert.Equal(changes, world.Diff.Count);
            Assert.Equal(1, Inventory.Pack.CountOf(Building));
        }

        [Fact]
        public void CClaimsTheGroundWithAChestAndSaysWhyItRefuses()
        {
            Start();
            Frames(120);

            Play("press c", "wait 5");
            Assert.Contains("Your ground.", Hud);
            Assert.Equal(new Vector3(32.5f, 45.5f, 32.5f), Find<NetworkedChest>().transform.position);
            // The claim is saved to claims.json with this player's id as owner.
            Assert.Contains("\"OwnerId\": \"" + PlayerIdentity.Id + "\"", File.ReadAllText(Path.Combine(Folder, "Claims", "claims.json")));

            Play("press c", "wait 5");
            Assert.Contains("Too close to another base. Claims cannot overlap", Hud);
            // Holding shift and pressing A for 240 frames carries the raider toward low x, off the
            // claim to the world's edge, where a claim is refused as outside the world.
            Play("down shift", "press a 240", "wait 240", "up shift");
            Assert.True(LocalRaider.transform.position.x < 8f);
            Assert.Contains("Unclaimed ground.", Hud);
            Play("press c", "wait 5");
            Assert.Contains("That is outside the world.", Hud);
            // None of the refused claims made a chest.
            Assert.Single(All<NetworkedChest>());
        }

        [Fact]
        public void ClaimsChestsAndBasesComeBackAndAreAnotherPlayersToTheNextIdentity()
        {
            Start();
            Frames(120);
            // Eight dug voxels go into the pack, then the raider claims, steps back and presses G,
            // which banks the pack into the chest.
            DigIntoPack(8);
            Play("press c", "wait 5", "press s 20", "wait 30", "press g", "wait 5");
            var plan = new BuildMode.BasePlan(NetworkedBases.Instance.Grid, Scene.Components);
            // The switch is placed into the plan and saved as slot 1 through the same command a
            // client would send.
            plan.Place("switch", new Vector3Int(28, 6, 24), 0);
            NetworkedBases.Instance.CmdSaveBase(1, BuildMode.BasePlanStore.ToJson("b", plan));
            Frames(1);
            Assert.Contains("Base saved — 1 piece(s), 2 building resource.", Hud);
            // Quitting ends the session, so the next Start reopens everything from the saved
            // files.
            PlayerLoop.Quit();

            Start();
            Frames(120);
            Assert.Contains("Your ground.", Hud);
            // The saved base's one switch cost 2, so 8 banked minus 2 leaves 6 in the chest after
            // the restart.
            Assert.Equal(6, Find<NetworkedChest>().BuildingResourceAvailable);
            Assert.Equal(1, NetworkedBases.Instance.AssembledCount);
            Assert.Equal(new Vector3(36.5f, 45f, 32.5f), Piece<LogicSwitch>().transform.position);
            PlayerLoop.Quit();

            // Deleting the identity file and reloading gives the next session a new id, so the
            // same claim now belongs to another raider.
            File.Delete(Path.Combine(Folder, PlayerIdentity.FileName));
            PlayerIdentity.Reload();
            Start();
            Frames(120);
            Assert.Contains("another raider's ground — you cannot build or dig here.", Hud);
            int changes = Scene.World.World.Diff.Count;
            Play("look 0 -800", "wait 2", "press f", "wait 2");
            Assert.Contains("This ground is claimed. You cannot dig here.", Hud);
            // The refused dig leaves the diff unchanged.
            Assert.Equal(changes, Scene.World.World.Diff.Count);
            Play("look 0 800", "press s 20", "wait 30", "press t", "wait 2");
            Assert.Contains("This is another raider's base. You cannot build here.", Hud);
        }

        [Fact]
        public void ATorchBurnsThePlotsFlammableWallAndDugVoxelsStayDugForWhoeverComesNext()
        {
            Start();
            Frames(120);
            VoxelPlot plot = Scene.Plot.Plot;
            // The plot's wall voxel at (24, 2, 28) starts flammable.
            Assert.Equal(VoxelType.Flammable, plot.GetVoxel(24, 2, 28));

            // The starting stash's torch is carried across, then used from the pack 2 m from the wall.
            Play("press l", "wait 2", "click 625 265", "wait 2", "press l", "press w 40", "wait 50");
            Play("press i", "wait 2", "click 55 215", "wait 5", "press i");
            // The torch burned the wall voxel, and six voxels were burned in all.
            Assert.Equal(VoxelType.Empty, plot.GetVoxel(24, 2, 28));
            Assert.Equal(6, Find<VoxelBurns>().BurnedCount);

            Play("look 0 -800", "wait 2", "press f", "wait 2");
            // The voxel under the raider's cell is the one just dug; it is noted before the quit
            // so it can be checked after reopening.
            Vector3Int dug = Scene.World.WorldToVoxel(LocalRaider.transform.position) + Vector3Int.down;
            PlayerLoop.Quit();
            Start();
            Frames(60);
            VoxelWorld world = Scene.World.World;
            Assert.Equal(VoxelType.Empty, world.SampleVoxel(dug.x, dug.y, dug.z));
            // What a joining client is sent for that chunk when it streams in.
            Assert.Contains(world.Diff.ChangesInChunk(world.ChunkOf(dug.x, dug.y, dug.z)), c => c.Voxel == dug && c.Type == VoxelType.Empty);
        }
    }
}
