using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Mirror;
using UnityEngine;
using Xunit;
using Zalratix.Net;
using Zalratix.RaiderController;

namespace Zalratix.Tests
{
    /// <summary>
    /// Players in other processes: the host's own program run as a dedicated server and as clients,
    /// on the test's small world, talking over UDP.
    /// </summary>
    public sealed class RemoteTests : HostSceneTest
    {
        [Fact]
        public void A_client_in_another_process_digs_claims_and_banks_on_a_dedicated_server()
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
        public void A_client_of_another_build_is_refused_with_the_reason()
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

        /// <summary>Every kind of value the game's calls and SyncVars carry comes back as it went.</summary>
        [Fact]
        public void Remote_call_arguments_are_written_to_bytes_and_read_back()
        {
            Type serializer = typeof(NetworkWriter).Assembly.GetType("Mirror.Serializer");
            MethodInfo write = serializer.GetMethod("Write", BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo read = serializer.GetMethod("Read", BindingFlags.Static | BindingFlags.NonPublic);
            ConstructorInfo reader = typeof(NetworkReader).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic).Single();
            MethodInfo toArray = typeof(NetworkWriter).GetMethod("ToArray", BindingFlags.Instance | BindingFlags.NonPublic);

            var values = new (Type Type, object Value)[]
            {
                (typeof(int), -123456), (typeof(uint), 4000000000u), (typeof(long), long.MinValue), (typeof(float), -2.5f),
                (typeof(bool), true), (typeof(byte), (byte)250), (typeof(string), "Zalratix — ☠"), (typeof(string), null),
                (typeof(RaiderAbilityKind), RaiderAbilityKind.Phased), (typeof(byte[]), new byte[] { 0, 1, 255 }), (typeof(byte[]), null),
                (typeof(int[]), new[] { -1, 0, int.MaxValue }), (typeof(string[]), new[] { "a", null, "" }),
                (typeof(Vector3), new Vector3(1.5f, -2f, 1e6f)), (typeof(Vector3Int), new Vector3Int(-7, 40, 1023)), (typeof(Vector2Int), new Vector2Int(3, -4)),
                (typeof(RaiderInput), new RaiderInput { Tick = 99, Forward = 1f, Strafe = -1f, Yaw = 270f, Pitch = -30f, Run = true, Jump = true }),
                (typeof(RaiderAbilityGrant), RaiderAbilityGrant.Launch(new Vector3(0f, 12f, 3f), true)),
                (typeof(RaiderAbilityState), new RaiderAbilityState { Flying = true, FlySeconds = 4f, Parachuting = false, ParachuteSeconds = 1.5f }),
                (typeof(NetworkedClaims.ClaimRecord), new NetworkedClaims.ClaimRecord { Id = 3, OwnerId = "p1", OwnerName = "Tess", X = -5, Y = 24, Z = 900 }),
            };

            var writer = new NetworkWriter();
            foreach ((Type type, object value) in values) write.Invoke(null, new[] { writer, type, value });
            var bytes = (byte[])toArray.Invoke(writer, null);
            var back = (NetworkReader)reader.Invoke(new object[] { new ArraySegment<byte>(bytes) });
            foreach ((Type type, object value) in values)
            {
                object copy = read.Invoke(null, new object[] { back, type });
                if (value is Array array) Assert.Equal(array.Cast<object>(), ((Array)copy).Cast<object>());
                else Assert.Equal(value, copy);
            }

            // A message cut short is refused, not read as zeros.
            var cut = (NetworkReader)reader.Invoke(new object[] { new ArraySegment<byte>(bytes, 0, 3) });
            Exception error = Assert.Throws<TargetInvocationException>(() => read.Invoke(null, new object[] { cut, typeof(RaiderInput) }));
            Assert.IsType<EndOfStreamException>(error.InnerException);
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
