/*
 * Unit tests of item rules run without a scene: the starting kit and craft costs, repair pricing,
 * charge use, stacking and all-or-nothing consumption, pack placement, chest raid offers with
 * chest persistence, and loadout persistence. The fixtures are the default InventorySettings and
 * three definitions. One is the crafting resource, which has no recipe. Another is a 1 x 3 sword
 * with durability and a craft cost of 10, and the third is a torch with charges and a cost of 4.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;
using Zalratix.Config;
using Zalratix.Items;

namespace Zalratix.Tests
{
    public sealed class ItemTests : SceneTest
    {
        private readonly InventorySettings _settings = new InventorySettings();
        private readonly ItemDefinition _crafting = Make.Item("resource_crafting");
        private readonly ItemDefinition _sword = Make.Item("sword", kind: UseBudgetKind.Durability,
            source: UseBudgetSource.SwordDurability, craftCost: 10, footprint: new Vector2Int(1, 3));
        private readonly ItemDefinition _torch = Make.Item("torch", ItemEffect.Torch, UseBudgetKind.Charges,
            UseBudgetSource.TorchCharges, craftCost: 4);

        [Fact]
        public void AStartingKitPaysForACraftAndAWornSwordIsRepairedForItsMissingShare()
        {
            var loadout = new RaiderLoadout(_settings);
            // The kit puts 200 crafting resource and a sword into the stash.
            LoadoutStore.GrantStartingKit(loadout, Make.Items(_crafting, _sword), _settings);
            Assert.Equal(200, loadout.Stash.CountOf("resource_crafting"));
            Assert.Equal(3, loadout.Stash.Count);   // two full stacks of 100, and the sword

            Assert.Equal(CraftRefusal.None, CraftingRules.CanCraft(_sword, loadout.Stash.CountOf("resource_crafting")));
            Assert.True(loadout.Stash.TryConsume("resource_crafting", _sword.CraftCost));
            // TryAcquire creates the instance in the stash; Carry then moves it into the pack.
            Assert.True(loadout.TryAcquire(_sword, _settings, out ItemInstance made));
            Assert.Equal(190, loadout.Stash.CountOf("resource_crafting"));
            Assert.Equal(PackResult.Placed, loadout.Carry(made.InstanceId));

            // Twenty wear leaves the sword at half, so its durability is 40.
            Assert.False(ItemUseRules.Wear(loadout.Pack, made.InstanceId, 20).Broke);
            loadout.Pack.TryGet(made.InstanceId, out ItemInstance worn);
            Assert.Equal(CraftRefusal.None,
                CraftingRules.CanRepair(_sword, worn, _settings.RepairCostFraction, 190, out int cost));
            Assert.Equal(4, cost);   // 10 x 0.7 x half missing = 3.5, rounded
            // Another 50 wear exceeds the 20 left and breaks it.
            Assert.True(ItemUseRules.Wear(loadout.Pack, made.InstanceId, 50).Broke);
            Assert.True(loadout.Pack.TryGet(made.InstanceId, out worn));   // durable gear stays, broken
            Assert.Equal(CraftRefusal.NotEnoughResource,
                CraftingRules.CanRepair(_sword, worn, _settings.RepairCostFraction, 6, out cost));
            // Fully worn costs 10 x 0.7 = 7; with only 6 at hand the repair is refused, yet the
            // cost is still reported.
            Assert.Equal(7, cost);
        }

        [Fact]
        public void RepairAndCraftRefuseWhatHasNoRecipeOrNoWearAndTinyWearStillCostsOne()
        {
            ItemInstance fresh = _sword.CreateInstance(1, _settings);
            Assert.Equal(CraftRefusal.NothingToRepair, CraftingRules.CanRepair(_sword, fresh, 0.7f, 100, out _));
            // One spent use would cost 10 x 0.7 / 40 = 0.175, but any wear costs at least 1.
            Assert.Equal(1, CraftingRules.RepairCost(_sword, fresh.Spent(1), 0.7f));
            // Something with no recipe is refused as NotCraftable, both for repair and for
            // crafting.
            Assert.Equal(CraftRefusal.NotCraftable, CraftingRules.CanRepair(_crafting, fresh.Spent(5), 0.7f, 100, out _));
            Assert.Equal(CraftRefusal.NotCraftable, CraftingRules.CanCraft(_crafting, 100));
            // Crafting needs at least CraftCost: 9 is refused and 10 is enough.
            Assert.Equal(CraftRefusal.NotEnoughResource, CraftingRules.CanCraft(_sword, 9));
            Assert.Equal(CraftRefusal.None, CraftingRules.CanCraft(_sword, 10));
        }

        [Fact]
        public void UsingATorchSpendsAChargeAtATimeAndTheLastChargeRemovesIt()
        {
            var loadout = new RaiderLoadout(_settings);
            loadout.TryAcquire(_torch, _settings, out ItemInstance torch);
            loadout.TryAcquire(_crafting, _settings, out ItemInstance ore);
            loadout.Carry(torch.InstanceId);
            loadout.Carry(ore.InstanceId);
            Assert.True(loadout.AssignHotbar(0, torch.InstanceId));

            // With the last argument false the use is refused as OnCooldown; an item with no
            // effect is NotUsable, and an unknown id is NoSuchItem.
            Assert.Equal(ItemUseOutcome.OnCooldown, ItemUseRules.Use(loadout.Pack, torch.InstanceId, _torch.Effect, false).Outcome);
            Assert.Equal(ItemUseOutcome.NotUsable, ItemUseRules.Use(loadout.Pack, ore.InstanceId, _crafting.Effect, true).Outcome);
            Assert.Equal(ItemUseOutcome.NoSuchItem, ItemUseRules.Use(loadout.Pack, 99, ItemEffect.Torch, true).Outcome);
            // The torch starts with three charges; each use spends one and the last removes it.
            Assert.Equal(2, ItemUseRules.Use(loadout.Pack, torch.InstanceId, _torch.Effect, true).UsesRemaining);
            Assert.Equal(1, ItemUseRules.Use(loadout.Pack, torch.InstanceId, _torch.Effect, true).UsesRemaining);
            ItemUseResult last = ItemUseRules.Use(loadout.Pack, torch.InstanceId, _torch.Effect, true);

            Assert.True(last.Succeeded && last.Removed && !last.Broke);
            Assert.False(loadout.Pack.TryGet(torch.InstanceId, out _));
            // The hotbar still points at the removed torch until PruneHotbar clears that slot to 0
            // and returns true.
            Assert.True(loadout.PruneHotbar());
            Assert.Equal(0, loadout.HotbarAt(0));
        }

        [Fact]
        public void StacksTopUpBeforeOpeningNewOnesAndConsumingIsAllOrNothing()
        {
            var pack = new InventoryPack(2, 1);
            ItemInstance ore = _crafting.CreateInstance(0, _settings);
            ore.MaxStack = 5;
            int next = 1;
            // With MaxStack 5, three units open one stack and nothing is left over.
            Assert.Equal(0, pack.TryAddToStacks(ore, 3, () => next++));
            Assert.Equal(2, pack.TryAddToStacks(ore, 9, () => next++));   // 2 top up, 5 in a new stack, 2 left over
            Assert.Equal(new[] { 5, 5 }, new[] { pack.Items[0].StackCount, pack.Items[1].StackCount });

            // Asking for 11 of 10 takes nothing; taking 7 empties one stack and leaves 3 in the
            // other, freeing a cell.
            Assert.False(pack.TryConsume("resource_crafting", 11));
            Assert.Equal(10, pack.CountOf("resource_crafting"));
            Assert.True(pack.TryConsume("resource_crafting", 7));
            Assert.Equal(1, pack.Count);
            Assert.Equal(3, pack.Items[0].StackCount);
            Assert.Equal(1, pack.FreeCells);
        }

        [Fact]
        public void PackPlacementHonoursRotationBoundsAndAnItemsOwnCellsWhenMoving()
        {
            var pack = new InventoryPack(4, 3);
            ItemInstance sword = _sword.CreateInstance(1, _settings);   // 1 x 3
            // The rotated sword spans three columns, so at x 2 it would reach past the four-wide
            // pack, while at x 1 it fits.
            Assert.Equal(PackResult.OutsidePack, pack.TryPlace(sword, new Vector2Int(2, 0), true));
            Assert.Equal(PackResult.Placed, pack.TryPlace(sword, new Vector2Int(1, 0), true));
            // Placing the same instance again is refused as Duplicate.
            Assert.Equal(PackResult.Duplicate, pack.TryPlace(sword, new Vector2Int(0, 2), false));
            // (3,0) is one of the sword's cells.
            Assert.Equal(PackResult.Occupied, pack.TryPlace(_torch.CreateInstance(2, _settings), new Vector2Int(3, 0), false));
            // A move may overlap the item's own cells; afterwards the sword spans columns 0 to 2,
            // so (3,0) is empty and (2,0) holds id 1.
            Assert.Equal(PackResult.Placed, pack.TryMove(1, new Vector2Int(0, 0), true));
            Assert.Equal(0, pack.IdAt(new Vector2Int(3, 0)));
            Assert.Equal(1, pack.IdAt(new Vector2Int(2, 0)));

            var loadout = new RaiderLoadout(_settings);
            loadout.TryAcquire(_sword, _settings, out ItemInstance carried);
            loadout.Carry(carried.InstanceId);
            // Torches are acquired until the stash is full, so stowing the sword fails and it
            // stays in the pack.
            while (loadout.TryAcquire(_torch, _settings, out _)) { }   // fill the stash
            Assert.Equal(PackResult.NoRoom, loadout.Stow(carried.InstanceId));
            Assert.True(loadout.Pack.TryGet(carried.InstanceId, out _));
        }

        [Fact]
        public void AChestOffersEachItemOnceAndAPooledShareAndIsKeptByClaim()
        {
            var chest = new InventoryPack(4, 4);
            ItemInstance ore = Make.Item("resource_building").CreateInstance(0, _settings);
            ore.MaxStack = 5;
            int next = 1;
            // Seven units at MaxStack 5 become stacks of 5 and 2 with ids 1 and 2; the sword then
            // takes id 3 and next becomes 4.
            chest.TryAddToStacks(ore, 7, () => next++);
            chest.TryAdd(_sword.CreateInstance(next++, _settings));
            var offer = new List<RaidOfferEntry>();
            // The sword is offered as its own entry, and the listed resource as one pooled share
            // of 0.3.
            ChestRaidRules.BuildOffer(chest, new[] { "resource_building" }, 0.3f, offer);

            Assert.Equal(2, offer.Count);
            Assert.Equal(("sword", 3, 1), (offer[0].DefinitionId, offer[0].InstanceId, offer[0].Units));
            Assert.True(offer[1].IsPooled);
            Assert.Equal(3, offer[1].Units);   // 7 x 0.3 = 2.1, rounded up
            // Consuming 5 leaves 2, below the 3 offered, so the pooled share can no longer be
            // taken.
            chest.TryConsume("resource_building", 5);
            Assert.False(ChestRaidRules.CanTake(chest, offer[1]));

            Assert.NotNull(ChestStore.Save(12, chest, next));
            var reloaded = new InventoryPack(4, 4);
            Assert.True(ChestStore.LoadInto(12, reloaded, out int nextId));
            // The saved next id, 4, comes back with the items.
            Assert.Equal(4, nextId);
            Assert.Equal(chest.Items, reloaded.Items);
            // A file with a format version it doesn't read is refused, and the pack keeps its
            // earlier two items.
            File.WriteAllText(ChestStore.PathFor(12), "{\"FormatVersion\": 2}");
            Assert.False(ChestStore.LoadInto(12, reloaded, out _));
            Assert.Equal(2, reloaded.Count);
        }

        [Fact]
        public void ALoadoutIsSavedAndLoadedWithItsHotbarAndNewIdsStayAboveLoadedOnes()
        {
            var loadout = new RaiderLoadout(_settings);
            loadout.TryAcquire(_sword, _settings, out ItemInstance sword);
            loadout.TryAcquire(_torch, _settings, out ItemInstance torch);
            loadout.TryAcquire(_torch, _settings, out ItemInstance spare);
            loadout.Carry(sword.InstanceId);
            loadout.Carry(torch.InstanceId);
            loadout.AssignHotbar(2, torch.InstanceId);
            loadout.AssignHotbar(0, sword.InstanceId);
            // One charge is spent before saving, so the loaded torch has 2.
            ItemUseRules.Use(loadout.Pack, torch.InstanceId, ItemEffect.Torch, true);
            Assert.NotNull(LoadoutStore.Save("Ann", loadout));

            var loaded = new RaiderLoadout(_settings);
            Assert.True(LoadoutStore.LoadInto("Ann", loaded));
            Assert.Equal(loadout.Pack.Items, loaded.Pack.Items);
            Assert.Equal(loadout.Stash.Items, loaded.Stash.Items);
            Assert.Equal(loadout.Hotbar, loaded.Hotbar);
            Assert.True(loaded.Pack.TryGet(torch.InstanceId, out ItemInstance usedTorch));
            Assert.Equal(2, usedTorch.UsesRemaining);
            // Ids continue after the highest loaded one, the spare torch.
            Assert.Equal(spare.InstanceId + 1, loaded.NextInstanceId());
            // A name with no saved loadout loads nothing.
            Assert.False(LoadoutStore.LoadInto("Bob", loaded));
        }
    }
}
