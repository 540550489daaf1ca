/*
 * Plays the inventory screens on a host scene through terminal commands: clicks and points at
 * screen coordinates, key presses and waits. Each step is then checked against the HUD text and
 * the server-side inventory, chest and stores. Steps depend on the ones before, since the
 * coordinates refer to where earlier steps left each item. The first test moves items from stash
 * to pack and on through turning, moving, inspecting, binding, using, dropping and destroying; the
 * second banks resources into one's own chest and crafts and repairs at its bench.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Zalratix.Items;
using Zalratix.Net;

namespace Zalratix.Tests
{
    /// <summary>The pack and loadout screens, and one's own chest, played from the start.</summary>
    public sealed class InventoryJobTests : HostSceneTest
    {
        /// <summary>
        /// The first pack item of that definition, or null if none is carried.
        /// </summary>
        private static ItemInstance Carried(NetworkedInventory inventory, string id) =>
            inventory.Pack.Items.FirstOrDefault(i => i.DefinitionId == id);

        [Fact]
        public void ThePackScreensMoveTurnInspectUseBindDropDestroyAndSpawnItems()
        {
            Start();
            Frames(100);
            NetworkedInventory inventory = LocalRaider.GetComponent<NetworkedInventory>();

            // Loadout: a click takes the sword, then the jump boots, from the stash into the pack.
            Play("press l", "click 490 260", "click 490 400", "wait 2", "press i", "wait 2");
            Play("point 60 250", "wait 2", "press r", "wait 2");
            // Turning the sword is refused because the boots occupy the cells it would need.
            Assert.Contains("No room to turn that here.", Hud);   // the boots sit beside the sword

            // Holding the mouse for 15 frames while pointing elsewhere drags the boots to cell
            // (3,0), which frees room for the sword to turn.
            Play("point 130 230", "wait 2", "down mouse", "wait 15", "point 200 210", "wait 2", "up mouse", "wait 2");
            Play("point 60 250", "wait 2", "press r", "wait 2", "point 60 210", "wait 2", "press f", "wait 2");
            // "press f" over the sword shows its durability.
            Assert.Contains("Durability: 40 / 40", Hud);
            Assert.True(Carried(inventory, "sword").Rotated);
            Assert.Equal(new Vector2Int(3, 0), Carried(inventory, "jump_boots").Cell);

            // The menu drawn over the boots: its second row binds them rather than using them.
            Play("press esc", "rclick 200 210", "wait 2", "click 220 250", "wait 2", "press esc", "wait 2");
            ItemInstance boots = Carried(inventory, "jump_boots");
            Assert.Equal(boots.InstanceId, inventory.Hotbar[0]);
            // Binding spends no use; the boots keep all five.
            Assert.Equal(5, boots.UsesRemaining);

            float ground = LocalRaider.transform.position.y;
            // Key 1 uses the bound boots, spending one use and lifting the raider more than a
            // unit.
            Play("press 1", "wait 10");
            Assert.Equal(4, Carried(inventory, "jump_boots").UsesRemaining);
            Assert.True(LocalRaider.transform.position.y > ground + 1f);
            // Clicking the boots in the open pack also uses them.
            Play("wait 90", "press i", "click 200 210", "wait 2");
            Assert.Equal(3, Carried(inventory, "jump_boots").UsesRemaining);

            Play("rclick 60 210", "wait 2", "click 80 300", "wait 2");   // Drop the sword
            Assert.Contains("things on the ground", Hud);
            Assert.NotNull(Object.FindFirstObjectByType<DroppedPile>());
            Play("rclick 200 210", "wait 2", "click 220 325", "wait 2");   // Destroy the boots
            Assert.Contains("Destroyed Jump boots.", Hud);
            // Destroying the boots empties the pack and clears their hotbar slot to 0.
            Assert.Equal(0, inventory.Pack.Count);
            Assert.Equal(0, inventory.Hotbar[0]);

            Play("press l", "click Show item list", "wait 2", "click + Torch", "wait 2");
            Assert.Equal(2, inventory.Stash.Items.Count(i => i.DefinitionId == "torch"));
        }

        [Fact]
        public void AtOnesOwnChestGBanksAndTheBenchCraftsRepairsAndRefuses()
        {
            Start();
            Frames(100);
            NetworkedInventory inventory = LocalRaider.GetComponent<NetworkedInventory>();

            // The chest lands where the raider stands and shoves it aside: a step back into reach.
            Play("press c", "wait 30", "press s 12", "wait 20", "press e", "wait 2");
            Assert.Contains("This is your own chest. Press G to bank, B for the bench.", Hud);
            NetworkedChest chest = Object.FindFirstObjectByType<NetworkedChest>();

            Play("press b", "wait 2", "click Sword", "wait 2");
            // The bench draws on the chest, which is still empty.
            Assert.Contains("Not enough crafting resource in this chest.", Hud);
            // Two crafting-resource stacks move to the pack and G banks them, making 200 in the
            // chest.
            Play("press b", "press l", "click 670 210", "click 716 210", "wait 2", "press l", "press g", "wait 2");
            Assert.Contains("Banked 2 item(s).", Hud);
            Assert.Equal(200, chest.ServerContents.CountOf("resource_crafting"));

            Play("press b", "wait 2", "click Sword", "wait 2");
            Assert.Contains("Made Sword for 30 crafting resource.", Hud);
            // The craft takes 30 from the chest and the saved loadout already carries the sword.
            Assert.Equal(170, chest.ServerContents.CountOf("resource_crafting"));
            Assert.Contains(LoadoutStore.Load(Session.PlayerIdentity.Id).Carried, i => i.DefinitionId == "sword");
            // A swing wears the sword and the repair costs 1, restoring its 40 uses.
            Play("click 100 100", "wait 40", "click Sword (", "wait 2");   // a swing wears it, then repair
            Assert.Contains("Repaired Sword for 1 crafting resource.", Hud);
            Assert.Equal(40, Carried(inventory, "sword").UsesRemaining);
            Assert.Equal(169, chest.ServerContents.CountOf("resource_crafting"));

            // A pack filled with building resource leaves no cell, so the craft is refused and
            // nothing is charged.
            inventory.ServerGiveResource("resource_building", 10000);   // not a free cell left
            Play("click Sword  —", "wait 2");
            Assert.Contains("No room for it.", Hud);
            Assert.Equal(169, chest.ServerContents.CountOf("resource_crafting"));
            // The chest's contents are saved under its claim id.
            Assert.True(ChestStore.LoadInto(chest.ClaimId, new InventoryPack(10, 8), out _));
        }
    }
}
