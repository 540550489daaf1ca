using Zalratix.Claims;
using UnityEngine;

namespace Zalratix.Net
{
    // The one question every automated weapon asks before firing.
    public static class BaseDefences
    {
        // True when this target sits inside a base whose owner switched its defences off, and is
        // not someone who may use those defences. A null target, an orphan claim, or a pre-
        // authentication body is never the owner's, so the answer is false and nothing is withheld.
        public static bool ServerIgnores(GameObject victim, Vector3 devicePosition)
        {
            // Every early false means "do not withhold fire", so a missing registry leaves turrets
            // shooting as normal.
            if (victim == null) return false;
            var claims = NetworkedClaims.Instance;
            ClaimRegistry registry = claims?.Registry;
            if (registry == null) return false;
            return registry.DefencesIgnore(ServerPlayerIdOf(victim), claims.VoxelOf(devicePosition));
        }

        // The player id an automated weapon's victim or requester belongs to. Server only.
        public static string ServerPlayerIdOf(GameObject candidate)
        {
            var identity = candidate.GetComponentInParent<Mirror.NetworkIdentity>();
            // An unspawned or server-owned object has no client connection; the empty id is then
            // treated as nobody's.
            if (identity == null || identity.connectionToClient == null) return string.Empty;
            return BuildVersionAuthenticator.PlayerIdOf(identity.connectionToClient);
        }
    }
}
