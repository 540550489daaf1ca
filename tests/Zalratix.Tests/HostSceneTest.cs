using System.IO;
using System.Linq;
using Zalratix.BuildMode;
using Zalratix.Claims;
using Zalratix.Config;
using Zalratix.Diagnostics;
using Zalratix.Host;
using Zalratix.Items;
using Zalratix.Net;
using Zalratix.Session;
using Zalratix.World;
using UnityEngine;

namespace Zalratix.Tests
{
    /// <summary>
    /// The game's scene as host/ builds it, on a small world, played through the host's terminal
    /// commands: keys pressed, frames run, HUD read.
    /// </summary>
    public abstract class HostSceneTest : SceneTest
    {
        private static ushort _nextPort = 17870;
        protected readonly Terminal Terminal = new Terminal(TextWriter.Null);

        protected HostSceneTest()
        {
            // Every store under this test's folder, as -persistencePath would put them.
            WorldPersistence.RootOverride = BasePlanStore.RootOverride = LoadoutStore.RootOverride = null;
            ClaimStore.RootOverride = ChestStore.RootOverride = PlayerIdentity.RootOverride = null;
            AdminWhitelist.RootOverride = SessionDebrief.RootOverride = DiagnosticsConsent.RootOverride = null;
            PlayerIdentity.Reload();
            AdminWhitelist.Reload();
            DiagnosticsConsent.Reload();

            var config = ScriptableObject.CreateInstance<GameConfig>();
            config.World.Configure(sizeInChunks: 4, heightInVoxels: 48, streamRadiusChunks: 2, seed: 1234);
            GameConfigProvider.Override(config);
        }

        protected Host.Scene Scene { get; private set; }

        protected void Start(NetworkMode mode = NetworkMode.Host)
        {
            Scene = Host.Scene.Build(mode, _nextPort++);
        }

        /// <summary>Runs frames, as the host's loop does.</summary>
        protected void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                PlayerLoop.Frame(1f / 60f);
                Terminal.AfterFrame();
            }
        }

        /// <summary>Types terminal commands, running frames through their waits and one after.</summary>
        protected void Play(params string[] commands)
        {
            foreach (string command in commands)
            {
                Terminal.Run(command);
                do Frames(1); while (!Terminal.Ready);
            }
        }

        protected static string Hud => Terminal.Hud();

        protected static NetworkedRaider LocalRaider =>
            Object.FindObjectsByType<NetworkedRaider>(FindObjectsSortMode.None).FirstOrDefault(r => r.isLocalPlayer);

        public override void Dispose()
        {
            base.Dispose();
            GameConfigProvider.Override(null);
        }
    }
}
