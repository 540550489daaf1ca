/*
 * Checks that LiveTunables clamps or truncates a value and writes it into whichever config
 * GameConfigProvider currently serves, and that the player identity is generated once, saved under
 * the test folder and keeps its display name across reloads. The constructor installs a fresh
 * config and reloads the identity so each test starts from them. Dispose clears the override and
 * reloads again before the base cleanup.
 */
using System.IO;
using UnityEngine;
using Xunit;
using Zalratix.Config;
using Zalratix.Session;

namespace Zalratix.Tests
{
    public sealed class ConfigAndSessionTests : SceneTest
    {
        private readonly GameConfig _config = ScriptableObject.CreateInstance<GameConfig>();

        public ConfigAndSessionTests()
        {
            GameConfigProvider.Override(_config);
            PlayerIdentity.Reload();
        }

        public override void Dispose()
        {
            GameConfigProvider.Override(null);
            PlayerIdentity.Reload();
            base.Dispose();
        }

        [Fact]
        public void LiveTunablesClampAndWriteThroughToTheCurrentConfig()
        {
            // 300 is above what "combat.melee" accepts, yet TrySet still succeeds and reports the
            // clamped 200 as applied, which is also what lands in MeleeDamage and what ValueOf
            // reads back.
            Assert.True(LiveTunables.TrySet("combat.melee", 300f, out float applied));
            Assert.Equal(200f, applied);
            Assert.Equal(200f, _config.Combat.MeleeDamage);
            Assert.Equal(200f, LiveTunables.ValueOf("combat.melee"));

            // An integer setting truncates: 7.9 becomes a pack width of 7.
            Assert.True(LiveTunables.TrySet("pack.width", 7.9f, out _));
            Assert.Equal(7, _config.Inventory.PackWidth);
            Assert.True(LiveTunables.TrySet("claim.size", 20f, out _));
            // One value sets both horizontal extents of the claim, giving 20 x 24 x 20.
            Assert.Equal(new Vector3Int(20, 24, 20), _config.Claims.SizeInVoxels);
            // A negative share is clamped to 0.
            Assert.True(LiveTunables.TrySet("raid.cappedShare", -1f, out _));
            Assert.Equal(0f, _config.Loot.PercentPerRaid);

            // Keys are matched case-sensitively, so the capitalised key is refused and MeleeDamage
            // keeps 200.
            Assert.False(LiveTunables.TrySet("Combat.Melee", 5f, out _));
            Assert.Equal(200f, _config.Combat.MeleeDamage);
        }

        [Fact]
        public void PlayerIdentityIsCreatedOnceSavedAndKeepsItsName()
        {
            // "-name=" comes from Environment.GetCommandLineArgs, which a test cannot set; what it
            // feeds through (SanitiseName) and the saved identity are checked here.
            string id = PlayerIdentity.Id;
            Assert.Equal(32, id.Length);
            // The default name is "Raider-" plus the first four characters of the 32-character id.
            Assert.Equal("Raider-" + id.Substring(0, 4), PlayerIdentity.DisplayName);
            Assert.True(File.Exists(Path.Combine(Folder, PlayerIdentity.FileName)));

            PlayerIdentity.DisplayName = "  Ann  ";
            // A name that trims to nothing is ignored, so the earlier trimmed name survives the
            // reload.
            PlayerIdentity.DisplayName = "   ";
            PlayerIdentity.Reload();
            Assert.Equal(id, PlayerIdentity.Id);
            Assert.Equal("Ann", PlayerIdentity.DisplayName);

            // Whitespace runs, newlines included, collapse to one space and the result is cut to
            // 20 characters.
            Assert.Equal("Bob the Builder of B", PlayerIdentity.SanitiseName(" Bob the\n Builder of Bases "));
            // Input with only whitespace and a control character yields null.
            Assert.Null(PlayerIdentity.SanitiseName(" \t\u0007 "));
        }
    }
}
