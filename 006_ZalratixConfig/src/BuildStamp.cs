using System;
using UnityEngine;

namespace Zalratix.Config
{
    /// <summary>
    /// The identity of one build, written into <c>Resources</c> by the batchmode
    /// build.
    ///
    /// Two builds that disagree about message layout or config cannot play on the
    /// same server, and until now nothing said so: the client connected, decoded
    /// nonsense and dropped. So the connection asks first and the reason
    /// is on screen.
    ///
    /// The asset holds no references and costs nothing at runtime.
    /// </summary>
    public sealed class BuildStamp : ScriptableObject
    {
        public const string ResourcePath = "Zalratix/BuildStamp";

        /// <summary>
        /// What the Editor reports. Either side carrying it is accepted
        /// (see <see cref="AreCompatible"/>): builds are produced from the work
        /// tree, and a server publishing "29f007d6b6de+dirty" would turn away every
        /// headless client run from it, for a reason that is literally true.
        /// </summary>
        public const string DevelopmentId = "dev";

        [Tooltip("Identifies this build. Written by the build script; do not edit by hand.")]
        [SerializeField] private string _buildId = DevelopmentId;
        [Tooltip("When the build was produced, ISO 8601. Informational only.")]
        [SerializeField] private string _builtAtUtc = string.Empty;
        [Tooltip("Git commit the build came from, when the build script could determine one.")]
        [SerializeField] private string _commit = string.Empty;

        private static BuildStamp _cached;

        /// <summary>
        /// The stamp of this running build. Never null: a player built without one
        /// reports <see cref="DevelopmentId"/>, which every peer accepts.
        /// </summary>
        public static string Id
        {
            get { return Current != null ? Current.BuildId : DevelopmentId; }
        }

        public static BuildStamp Current
        {
            get
            {
                if (_cached == null)
                {
                    _cached = Resources.Load<BuildStamp>(ResourcePath);
                }

                return _cached;
            }
        }

        public string BuildId
        {
            get { return string.IsNullOrWhiteSpace(_buildId) ? DevelopmentId : _buildId; }
        }

        public string BuiltAtUtc
        {
            get { return _builtAtUtc; }
        }

        public string Commit
        {
            get { return _commit; }
        }

        public void Set(string buildId, string builtAtUtc, string commit)
        {
            _buildId = buildId;
            _builtAtUtc = builtAtUtc;
            _commit = commit;
        }

        /// <summary>
        /// Whether a client carrying <paramref name="a"/> may join a host carrying
        /// <paramref name="b"/>. Either side being the development stamp permits
        /// everything.
        /// </summary>
        public static bool AreCompatible(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            {
                return true;
            }

            if (a == DevelopmentId || b == DevelopmentId)
            {
                return true;
            }

            return string.Equals(a, b, StringComparison.Ordinal);
        }

        /// <summary>Forget the cached instance, so the next read hits the file.</summary>
        public static void Reload()
        {
            _cached = null;
        }
    }
}
