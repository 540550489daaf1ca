using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Zalratix.Tests
{
    /// <summary>
    /// Players in other processes: the host's own program run as a dedicated server and as clients,
    /// on the test's small world, talking over UDP.
    /// </summary>
    public sealed class RemoteTests : HostSceneTest
    {
        [Fact]
        public void AClientInAnotherProcessDigsClaimsAndBanksOnADedicatedServer()
        {
            using var server = new SecondProcess(Path.Combine(Folder, "server"), "-mode=server", "-batchmode", "-port=" + SecondProcess.FreePort());
            Until(server, "Starting dedicated server");
            using var client = new SecondProcess(Path.Combine(Folder, "client"), "-mode=client", "-address=127.0.0.1",
                "-port=" + SecondProcess.PortOf(server.Shown), "-name=Tess");

            // Spawn: the raider the server made for this connection is this client's local player.
            Until(client, "World streaming for the local player");

            // ClientRpc: each voxel the server digs (paid into the pack) is cleared on the client's world.
            Type(client, "click No thanks", "wait 10", "look 0 -200", "wait 5", "press f", "wait 20", "press f", "wait 20", "press f", "wait 20", "hud");
            Until(client, @"diff [1-9]\d* voxel\(s\)");

            // Command: run on the server with the sender's connection, which names the player. The
            // chest is set where the raider stood, which moves aside and stays in reach.
            Type(client, "press c", "wait 60", "hud");
            Until(server, @"Tess claimed ground at .* \(claim 1\)");
            // SyncList: the claim reaches every client's copy of the claims.
            Until(client, "Your ground");

            // TargetRpc: the chest answers the banker alone. SyncVar: banking the pack changes the
            // chest's building resource, which build mode reads.
            Type(client, "press g", "wait 60", "hud", "press t", "wait 30", "hud");
            Until(client, @"Banked 1 item\(s\)");
            Until(client, @"Cost 0 / [1-9]\d* building resource");
        }

        [Fact]
        public void AClientOfAnotherBuildIsRefusedWithTheReason()
        {
            Stamp(Path.Combine(Folder, "this", "server"), "1.4.0");
            Stamp(Path.Combine(Folder, "older", "client"), "1.3.2");
            using var server = new SecondProcess(Path.Combine(Folder, "this", "server"), "-mode=server", "-batchmode", "-port=" + SecondProcess.FreePort());
            Until(server, "Starting dedicated server");
            using var client = new SecondProcess(Path.Combine(Folder, "older", "client"), "-mode=client", "-port=" + SecondProcess.PortOf(server.Shown));

            const string reason = "This server is running build '1.4.0' and your client is build '1.3.2'.";
            Until(client, Regex.Escape(reason));
            Until(server, "Refused connection 1: " + Regex.Escape(reason));
        }

        /// <summary>A build of its own for a player, stamped with a build id.</summary>
        private static void Stamp(string folder, string buildId) =>
            File.WriteAllText(Path.Combine(SecondProcess.Build(folder), "Resources", "Zalratix", "BuildStamp.json"), "{ \"_buildId\": \"" + buildId + "\" }");

        private static void Type(SecondProcess player, params string[] lines)
        {
            foreach (string line in lines) player.Type(line);
        }

        private static void Until(SecondProcess player, string pattern) =>
            Assert.True(SecondProcess.RunUntil(() => { }, () => Regex.IsMatch(player.Shown, pattern)), $"No line matched /{pattern}/:\n{player.Shown}");
    }
}
