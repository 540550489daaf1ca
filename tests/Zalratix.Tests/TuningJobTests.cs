/*
 * Plays the host scene through typed input and reads the HUD text to check the F2 tuning panel. An
 * admin may be listed in the admins file, or named with -admin on a host started in a second
 * process. The panel and the command are refused to non-admins, F1 toggles the controls panel, and
 * a named client joins on a slow network profile. Each change to a dial is checked in both the
 * local config and the networked tuning values.
 */
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;
using Zalratix.Config;
using Zalratix.Net;
using Zalratix.Session;

namespace Zalratix.Tests
{
    /// <summary>Live tuning, identity and the HUD panels, played on the scene host/ builds.</summary>
    public sealed class TuningJobTests : HostSceneTest
    {
        [Fact]
        public void AnAdminFromAdminsTxtChangesADialWithTheF2Panel()
        {
            // The id is written after a comment line and a blank line, with spaces on both sides,
            // so the admin check passes only if the whitelist skips comment lines and blanks and
            // trims each entry.
            File.WriteAllText(Path.Combine(Folder, AdminWhitelist.FileName), "# admins\n\n  " + PlayerIdentity.Id + "  \n");
            // Reloaded so the whitelist reads the file written just above before the scene starts.
            AdminWhitelist.Reload();
            Start();
            Frames(60);

            Play("press f2");
            Assert.Contains("TUNING — admin only", Hud);
            // The first slider drawn after the melee damage label; clicking its middle sets the
            // value to 100.5.
            GUIDrawn slider = GUI.Drawn.SkipWhile(d => d.Text != "✓ Melee damage").First(d => d.Kind == "slider");
            Play($"click {slider.Rect.x + slider.Rect.width / 2} {slider.Rect.center.y}", "wait 5");

            Assert.Contains("Melee damage = 100.5 — applies now.", Hud);
            Assert.Equal(100.5f, GameConfigProvider.Current.Combat.MeleeDamage);
            // The same change is readable through the networked tuning under the key combat.melee.
            Assert.Equal(100.5f, NetworkedTuning.Instance.ValueOf("combat.melee"));
            Play("press f2");
            Assert.DoesNotContain("TUNING", Hud);
        }

        [Fact]
        public void AHostNamedAdminWithDashAdminChangesADialAndAnotherPlayerGetsIt()
        {
            string host = Path.Combine(Folder, "host-player");
            Directory.CreateDirectory(host);
            // A fixed identity id, written into the host's identity file and then granted admin
            // with -admin.
            const string id = "0123456789abcdef0123456789abcdef";
            File.WriteAllText(Path.Combine(host, PlayerIdentity.FileName), "{\"Id\": \"" + id + "\", \"DisplayName\": \"Ann\"}");
            using var admin = new SecondProcess(host, "-mode=host", "-port=" + SecondProcess.FreePort(), "-admin=" + id);
            Assert.True(SecondProcess.RunUntil(() => { }, () => admin.Shown.Contains("HP 100 / 100")));
            admin.Type("press f2");
            Assert.True(SecondProcess.RunUntil(() => { }, () => admin.Shown.Contains("TUNING — admin only")));
            admin.Type("click 307 414");    // the middle of the ranged damage slider, before the player joins
            Assert.True(SecondProcess.RunUntil(() => { }, () => admin.Shown.Contains("Ranged damage = 100.5 — applies now.")));

            // The test's own scene joins as a client on the port the host printed, and runs frames
            // until its raider exists.
            Host.Scene.Build(NetworkMode.Client, SecondProcess.PortOf(admin.Shown));
            Assert.True(SecondProcess.RunUntil(() => Frames(1), () => LocalRaider != null));
            // The ranged damage change made before the client joined still reaches it.
            Assert.Equal(100.5f, GameConfigProvider.Current.Combat.RangedDamage);
            admin.Type("click 307 390");    // the middle of the melee damage slider

            // The melee click comes after the join and must also arrive, which the loop waits for
            // while running the test's frames.
            Assert.True(SecondProcess.RunUntil(() => Frames(1), () => GameConfigProvider.Current.Combat.MeleeDamage == 100.5f));
            Assert.Contains("Melee damage = 100.5 — applies now.", admin.Shown);
            Assert.Equal(100.5f, NetworkedTuning.Instance.ValueOf("combat.melee"));
        }

        [Fact]
        public void ANonAdminIsRefusedThePanelAndTheCommand()
        {
            Start();
            Frames(60);
            float melee = GameConfigProvider.Current.Combat.MeleeDamage;

            Play("press f2");
            Assert.Contains("Tuning is admin-only on this server.", Hud);
            Assert.DoesNotContain("TUNING", Hud);

            // A modified client sends the command anyway.
            NetworkedTuning.Instance.CmdSetTunable("combat.melee", 150f);
            // Two frames let the command be handled and its refusal reach the HUD.
            Frames(2);
            Assert.Contains("You are not an admin on this server.", Hud);
            Assert.Equal(melee, GameConfigProvider.Current.Combat.MeleeDamage);
            // Neither the local config nor the networked value changed.
            Assert.Equal(melee, NetworkedTuning.Instance.ValueOf("combat.melee"));
        }

        [Fact]
        public void F1HidesAndShowsTheControlsPanel()
        {
            Start();
            Frames(30);
            Assert.Contains("WASD / arrows   move", Hud);

            Play("press f1");
            Assert.DoesNotContain("WASD", Hud);
            Assert.Contains("F1 — controls", Hud);
            Play("press f1");
            Assert.Contains("WASD / arrows   move", Hud);
        }

        [Fact]
        public void AClientStartedWithANameJoinsUnderItAndIsWarnedOfItsSlowConnection()
        {
            Start(NetworkMode.DedicatedServer);
            Frames(10);
            string client = Path.Combine(Folder, "client");

            // The name is given with spaces around it, and the profile adds 150 ms of latency each
            // way; the client quits once it prints the poor connection warning.
            string shown = SecondProcess.RunClient(() => Frames(1), Scene, client,
                new[] { "-name=  Bob  ", "-netprofile=name=slow,up_lat_ms=150,down_lat_ms=150" }, ("Poor connection — ", "quit"));

            Assert.Contains("Poor connection — ", shown);
            // The saved identity holds the name with its spaces trimmed.
            Assert.Contains("\"DisplayName\": \"Bob\"", File.ReadAllText(Path.Combine(client, PlayerIdentity.FileName)));
            // The server log records the connection with the name wrapped in player-text markers.
            Assert.Contains(DiagnosticsJobTests.ServerLog(Folder), l => l.Contains("ev=player.connected") && l.Contains("name=<<PLAYER-TEXT>>Bob<</PLAYER-TEXT>>"));
        }
    }
}
