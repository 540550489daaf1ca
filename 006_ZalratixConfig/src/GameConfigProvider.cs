/*
 * Hands out the single GameConfig the game reads. An instance set through Override wins. Otherwise
 * the asset at ResourcePath is loaded on first read and cached, with a default instance created if
 * that asset is missing. Reload clears only the cache, not the override, so the next read loads
 * the asset again.
 */
using UnityEngine;

namespace Zalratix.Config
{
    /// <summary>
    /// Single place for gameplay tuning.
    /// </summary>
    public static class GameConfigProvider
    {
        public const string ResourcePath = "Zalratix/GameConfig";

        private static GameConfig _cached;
        private static GameConfig _override;

        public static GameConfig Current
        {
            get
            {
                if (_override != null)
                {
                    return _override;
                }

                if (_cached == null)
                {
                    _cached = Resources.Load<GameConfig>(ResourcePath);
                    // The fallback instance is cached too, so the warning is logged once until
                    // Reload clears the cache.
                    if (_cached == null)
                    {
                        Debug.LogWarning(
                            "[Zalratix] No GameConfig found at Resources/" + ResourcePath +
                            ". Falling back to built-in defaults — create the asset via Assets > Create > Zalratix > Game Config.");
                        _cached = ScriptableObject.CreateInstance<GameConfig>();
                    }
                }

                return _cached;
            }
        }

        /// <summary>Short fingerprint of the current config's serialized values.</summary>
        public static string ConfigHash
        {
            get
            {
                GameConfig config = Current;
                if (config == null)
                {
                    return "none";
                }

                string json = JsonUtility.ToJson(config);
                // unchecked lets 17*31 plus the string hash wrap on overflow. The cast to uint
                // maps a negative hash to a large positive value, and "x8" prints it as eight hex
                // digits.
                unchecked
                {
                    uint hash = 17u * 31u + (uint)json.GetHashCode();
                    return hash.ToString("x8");
                }
            }
        }

        public static void Override(GameConfig config) => _override = config;
        public static void Reload() => _cached = null;
    }
}
