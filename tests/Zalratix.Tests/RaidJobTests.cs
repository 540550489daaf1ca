using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Zalratix.Claims;
using Zalratix.Config;
using Zalratix.Items;
using Zalratix.Net;
using Zalratix.Session;

namespace Zalratix.Tests
{
    /// <summary>The central cache and another player's chest, raided from the start.</summary>
    public sealed class RaidJobTests : HostSceneTest
    {
        public RaidJobTests()
        {
            // As an admin's live tuning would have it: a raid takes the whole share, and quickly.
            GameConfigProvider.Current.Loot.SetPercentPerRaid(1f);
            GameConfigProvider.Current.Extraction.SetChannelSeconds(1f);
        }

        [Fact]
        public void HoldingEEmptiesTheCacheAndReachingTheEntranceCompletesTheRaidAndSavesTheLoadout()
        {
            Start();
            Frames(100);

            // Round the wall to the cache, 8 m north of the spawn.
            Play("press d 135", "wait 140", "press w 107", "wait 110", "press a 120", "wait 130", "down e", "wait 30");
            Assert.Contains("Extracting… ", Hud);
            Play("wait 40", "up e", "wait 2");
            Assert.Contains("Cache: 0    Raids left this window: 2", Hud);
            Assert.Contains("Loot carried: 1000", Hud);
            Assert.Contains("You have the loot — return to the entrance.", Hud);
            Play("press e", "wait 2");
            Assert.Contains("This cache is empty.", Hud);
            Assert.False(File.Exists(LoadoutStore.PathFor(PlayerIdentity.Id)));

            // Back round the wall, past the architect's table, to the entrance south of the spawn.
            Play("press d 120", "wait 125", "press s 118", "wait 125", "press a 130", "wait 140");
            Assert.Contains("Raid complete — escaped with 1000 loot after 0 death(s).", Hud);
            Assert.Contains("Find the cache and hold E to extract.", Hud);
            Assert.True(File.Exists(LoadoutStore.PathFor(PlayerIdentity.Id)));
        }

        [Fact]
        public void AnotherPlayersChestFromAnEarlierRunIsBrokenIntoWithEAndTakenFromTheLootWindow()
        {
            // An earlier run, under another identity, claimed ground south of the spawn and left a
            // sword and a torch in its chest.
            GameConfig config = GameConfigProvider.Current;
            var earlier = new ClaimRegistry(config.Claims.SizeInVoxels, config.World.SizeInVoxels);
            Claim claim = earlier.TryPlace("someone-else", new Vector3Int(32, 45, 24), out _);
            ClaimStore.Save(earlier);
            var contents = new InventoryPack(config.Inventory.ChestWidth, config.Inventory.ChestHeight);
            contents.TryAdd(Make.Item("sword", footprint: new Vector2Int(1, 3)).CreateInstance(1, config.Inventory));
            contents.TryAdd(Make.Item("torch").CreateInstance(2, config.Inventory));
            ChestStore.Save(claim.Id, contents, 3);

            var errors = new List<string>();
            Application.logMessageReceived += Collect;
            try
            {
                Start();
                Frames(100);
                Play("press s 100", "wait 100");
                Assert.Contains("another raider's chest   ·   hold E to break in", Hud);

                Play("down e", "wait 20");
                Assert.Contains("Breaking into another raider's chest — hold still.", Hud);
                Assert.Contains("Breaking in… ", Hud);
                Play("wait 60", "up e", "wait 2");
                Assert.Contains("another raider — TAKE ONLY", Hud);

                Play("click 1000 190", "wait 2");
                NetworkedInventory inventory = LocalRaider.GetComponent<NetworkedInventory>();
                Assert.Contains(inventory.Pack.Items, i => i.DefinitionId == "sword");
                var saved = new InventoryPack(config.Inventory.ChestWidth, config.Inventory.ChestHeight);
                Assert.True(ChestStore.LoadInto(claim.Id, saved, out _));
                Assert.Equal("torch", saved.Items.Single().DefinitionId);
                Assert.Empty(errors);   // the window, reading on over the offer that replaced it
            }
            finally
            {
                Application.logMessageReceived -= Collect;
            }

            void Collect(string message, string stack, LogType type)
            {
                if (type == LogType.Exception) errors.Add(message);
            }
        }
    }
}
