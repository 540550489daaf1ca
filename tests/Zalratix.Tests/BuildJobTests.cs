/*
 * Plays build mode through scripted input in a running scene, then reads back the HUD text, the
 * plan, the assembled objects and the files under Folder. The first test edits the architect
 * table's own base and leaves with Tab. The second edits the base bound to the player's claim
 * chest. The third calls NetworkedBases.CmdSaveBase directly to check what the server charges and
 * what it refuses. Clicks aim at world points through At, and the resource figures throughout are
 * consistent with a switch costing 2, an indicator 1 and a door 4.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Zalratix.BuildMode;
using Zalratix.Net;

namespace Zalratix.Tests
{
    public sealed class BuildJobTests : JobSceneTest
    {
        private BuildModeController Controller => Find<BuildModeController>();

        /// <summary>
        /// Single throws unless the plan holds exactly one piece with that id, so the helper also
        /// checks there is no duplicate.
        /// </summary>
        private Vector3Int CellOf(string id) => Controller.Plan.Components.Single(c => c.ComponentId == id).Cell;

        [Fact]
        public void AtTheTablePiecesArePlacedTurnedSelectedMovedNudgedSetAndDeletedAndTabSavesTheBase()
        {
            Start();
            Frames(120);
            Play("press d 60", "wait 60", "press s 45", "wait 60", "press t", "wait 2");
            Assert.Contains("BUILD MODE - MyBase", Hud);

            // Logic tab: 1 is the switch, 3 the indicator. The plot's corner is (8.5, 44, 8.5).
            Play("press e", "wait 2", "press e", "wait 2", "press r", "wait 2", $"click {At(42f, 45f, 33f)}", "wait 2");
            Play("press 3", "wait 2", $"click {At(45f, 45f, 33f)}", "wait 2");
            Assert.Contains("Cost 3 building resource   (2 pieces, 0 wires)", Hud);
            // Cells count whole metres from the plot corner: 42 - 8.5 = 33.5, 45 - 44 = 1 and 33 -
            // 8.5 = 24.5 round down to (33, 1, 24).
            Assert.Equal(new Vector3Int(33, 1, 24), CellOf("switch"));
            // The single press of r before the click gave the switch its quarter turn.
            Assert.Equal(1, Controller.Plan.Components.Single(c => c.ComponentId == "switch").QuarterTurns);

            // v and a click 0.6 m up the switch select it, and ] changes its setting, which the
            // HUD then reports as a 3 s hold.
            Play("press v", "wait 2", $"click {At(42f, 45.6f, 33f)}", "wait 2", "press ]", "wait 2");
            Assert.Contains("Switch: Hold 3s", Hud);
            // The standing switch takes the new hold too.
            LogicSwitch lever = Controller.Assembler.ObjectForId(Controller.Plan.IdAt(0)).GetComponent<LogicSwitch>();
            // The hold is kept in a private field, so reflection reads it from the LogicSwitch on
            // the object the assembler made for the plan's first piece.
            Assert.Equal(3f, (float)typeof(LogicSwitch).GetField("_holdSeconds", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(lever));
            Play("press right", "wait 2", "press pageup", "wait 2");
            // Starting from (33, 1, 24), the right arrow moved the switch one cell along +x and
            // Page Up moved it one cell up.
            Assert.Equal(new Vector3Int(34, 2, 24), CellOf("switch"));
            // A nudge while dragging holds until the mouse moves on.
            Play($"point {At(43f, 46.6f, 33f)}", "down mouse", "wait 20", $"point {At(47f, 45f, 30f)}", "wait 5", "press right", "wait 2", "up mouse", "wait 2");
            Assert.Equal(new Vector3Int(40, 1, 21), CellOf("switch"));
            Play("press delete", "wait 2");
            Assert.DoesNotContain(Controller.Plan.Components, c => c.ComponentId == "switch");

            // The designer camera pans with W, zooms with the wheel and orbits with the right button.
            var camera = Find<DesignerCamera>();
            Vector3 focus = camera.Focus, position = camera.transform.position;
            Play("press w 30", "wait 30", "scroll 1", "wait 2");
            Assert.True(camera.Focus.x > focus.x && camera.Focus.z > focus.z);
            Assert.True(Vector3.Distance(camera.transform.position, camera.Focus) < Vector3.Distance(position, focus));
            // A notch out at 240 frames a second undoes that notch in at 60.
            Terminal.Run("scroll -1");
            for (int i = 0; i < 2; i++) PlayerLoop.Frame(1f / 240f);
            // Checked to three decimal places against the distance before the notch in.
            Assert.Equal(Vector3.Distance(position, focus), Vector3.Distance(camera.transform.position, camera.Focus), 3);
            Play("down rmouse", "look 100 0", "wait 2", "up rmouse");
            Assert.Equal(70f, camera.transform.eulerAngles.y, 1);

            // Tab leaves build mode and saves the table's base, which by now holds the indicator
            // but no switch.
            Play("press tab", "wait 2");
            Assert.Contains("Unclaimed ground", Hud);
            string saved = File.ReadAllText(Path.Combine(Folder, "Bases", "MyBase.json"));
            Assert.Contains("indicator", saved);
            Assert.DoesNotContain("switch", saved);
        }

        [Fact]
        public void AtOnesOwnChestTheBaseIsWiredSavedAgainstTheChestExcavatedAndStandsForEveryone()
        {
            Start();
            Frames(120);
            // The 12 building resource dug into the pack is what the chest later shows as its
            // limit.
            DigIntoPack(12);
            Play("press c", "wait 5", "press s 20", "wait 30", "press g", "wait 5", "press t", "wait 2");
            Assert.Contains("Cost 0 / 12 building resource", Hud);
            Assert.Equal(new Vector3(8.5f, 44f, 8.5f), Scene.Plot.transform.position);   // the central plot stays put

            // The claim's corner is (8, 39, 8): switch in cell (26, 6, 26), door in (28, 6, 26).
            Play("press e", "wait 2", "press e", "wait 2", $"click {At(34.5f, 45f, 34.5f)}", "wait 2");
            Play("press q", "wait 2", "press 1", "wait 2", $"click {At(36.5f, 45f, 34.5f)}", "wait 2");
            Play("press l", "wait 2", $"click {At(34.5f, 45.6f, 34.5f)}", "wait 2", $"click {At(36.5f, 46f, 34.5f)}", "wait 2");
            Assert.Contains("Wired Switch into Door's 'open'.", Hud);
            Play("down ctrl", "press s", "wait 2", "up ctrl", "wait 2");
            Assert.Contains("Saving — 2 piece(s), 1 wire(s), 6 building resource.", Hud);
            // Saving took the 6 that the two pieces cost out of the chest's 12.
            Assert.Equal(6, Find<NetworkedChest>().BuildingResourceAvailable);
            Assert.Contains("\"ComponentId\": \"door\"", File.ReadAllText(Path.Combine(Folder, "Bases", "claim-1.json")));
            // Revert goes back to that save, not to the empty base the chest was bound with.
            Controller.Revert();
            Assert.Equal(2, Controller.Plan.Count);

            int stash = Inventory.Stash.CountOf(VoxelMining.BuildingResourceId), changes = Scene.World.World.Diff.Count;
            // x and a click dig out one voxel at the claim, adding one building resource to the
            // stash and one change to the world diff.
            Play("press x", "wait 2", $"click {At(40.5f, 45f, 40.5f)}", "wait 2");
            Assert.Equal(stash + 1, Inventory.Stash.CountOf(VoxelMining.BuildingResourceId));
            Assert.Equal(changes + 1, Scene.World.World.Diff.Count);

            Play("press esc", "wait 2");
            Assert.Contains("Base saved — 2 piece(s), 6 building resource.", Hud);
            // Leaving with Esc assembles the saved base once, and the switch in it has a non-zero
            // netId, so it stands as a networked object.
            Assert.Equal(1, NetworkedBases.Instance.AssembledCount);
            Assert.NotEqual(0u, All<LogicSwitch>().Single().netId);

            // Back in, what the chest already paid for still counts: nothing is dropped.
            Play("press t", "wait 2");
            // The limit shown is the 6 the chest already paid plus the 6 it still holds.
            Assert.Contains("Cost 6 / 12 building resource   (2 pieces, 1 wires)", Hud);
            // The wire goes with its switch, and stays gone when the conduits are hidden and shown again.
            Play("press v", "wait 2", $"click {At(34.5f, 45.6f, 34.5f)}", "wait 2", "press delete", "wait 2");
            LinkVisualiser links = Find<LinkVisualiser>();
            links.SetVisible(false);
            links.SetVisible(true);
            // After hiding and showing the conduits, no line renderer may be enabled; a wire left
            // over from the deleted switch would show up here.
            Assert.DoesNotContain(links.GetComponentsInChildren<LineRenderer>(), line => line.enabled);

            // The architect's table edits its own base again.
            LocalRaider.ServerTeleport(Find<ArchitectTable>().transform.position + new Vector3(1.5f, 0f, 0f));
            Play("press esc", "wait 5", "press t", "wait 2");
            Assert.Contains("BUILD MODE - MyBase", Hud);
            Play("press tab", "wait 2");
            Assert.True(File.Exists(Path.Combine(Folder, "Bases", "MyBase.json")));
        }

        [Fact]
        public void TheServerSavesAClaimsBaseForItsOwnerOnlyChargingOrRefundingTheChestTheDifference()
        {
            Start();
            Frames(120);
            // With 5 in the pack, saving the switch leaves 3. A switch and door then asks for 6,
            // more than the 3 left plus the 2 already paid. Swapping to the indicator refunds 2
            // and charges 1, leaving 4.
            DigIntoPack(5);
            Play("press c", "wait 5", "press s 20", "wait 30", "press g", "wait 5");
            NetworkedChest chest = Find<NetworkedChest>();
            NetworkedBases bases = NetworkedBases.Instance;
            // Builds a plan on the live grid and registry, places the given pieces two cells apart
            // along x from (20, 6, 20), and returns it as save JSON.
            string Base(params string[] ids)
            {
                var plan = new BasePlan(bases.Grid, Scene.Components);
                for (int i = 0; i < ids.Length; i++) plan.Place(ids[i], new Vector3Int(20 + 2 * i, 6, 20), 0);
                return BasePlanStore.ToJson("b", plan);
            }

            string saved = Path.Combine(Folder, "Bases", "claim-1.json");

            bases.CmdSaveBase(1, Base("switch"));
            Assert.Equal(3, chest.BuildingResourceAvailable);
            bases.CmdSaveBase(1, Base("switch", "door"));
            // One frame lets the refusal reach the HUD.
            Frames(1);
            Assert.Contains("Your chest cannot cover 6 building resource.", Hud);
            Assert.Equal(3, chest.BuildingResourceAvailable);
            // The refused save leaves the file as it was, still holding only the switch.
            Assert.DoesNotContain("door", File.ReadAllText(saved));
            bases.CmdSaveBase(1, Base("indicator"));
            Assert.Equal(4, chest.BuildingResourceAvailable);

            // A second claim, owned by someone else, is restored straight into the registry.
            NetworkedClaims.Instance.Registry.Restore(2, "rival", new Vector3Int(32, 45, 32));
            bases.CmdSaveBase(2, Base("switch"));
            Frames(1);
            Assert.Contains("That is not your claim.", Hud);
            // Nothing is written or charged for a claim the caller does not own.
            Assert.False(File.Exists(Path.Combine(Folder, "Bases", "claim-2.json")));
            Assert.Equal(4, chest.BuildingResourceAvailable);
        }
    }
}
