using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// Tells whether a position is near any registered observer.
    ///
    /// <para>This is nothing but the distance test. Whether two people can affect each other,
    /// and how strongly, are separate concerns that sit on top of it.</para>
    /// </summary>
    public static class ProximityGate
    {
        /// <summary>
        /// Default distance within which a position counts as observed.
        /// </summary>
        public const float DefaultRadius = 64f;

        private static readonly List<Transform> Observers = new List<Transform>();

        /// <summary>How many observers are currently registered.</summary>
        public static int ObserverCount => Observers.Count;

        /// <summary>Add a transform whose surroundings should count as observed.</summary>
        public static void Register(Transform observer)
        {
            // Null and duplicate registrations are ignored, so each transform is counted at most
            // once.
            if (observer != null && !Observers.Contains(observer))
            {
                Observers.Add(observer);
            }
        }

        /// <summary>Stop counting a transform's surroundings as observed.</summary>
        public static void Unregister(Transform observer)
        {
            // Removing an unregistered transform leaves the list unchanged.
            Observers.Remove(observer);
        }

        /// <summary>Drop every observer, for scene transitions.</summary>
        public static void Clear()
        {
            Observers.Clear();
        }

        /// <summary>
        /// A world nobody is watching counts everything as observed, because a scene where
        /// nothing registers is a client that cannot see anyone at all, which is the wrong
        /// default to be wrong with. Destroyed observers are dropped along the way.
        /// </summary>
        public static bool IsObserved(Vector3 position, float radius = DefaultRadius)
        {
            if (Observers.Count == 0)
            {
                return true;
            }

            // Squared distances avoid a square root per observer. The default 64 m radius becomes
            // 4096.
            float radiusSq = radius * radius;

            // Walks backwards so RemoveAt does not skip the next entry. This relies on Unity's
            // overloaded null check for destroyed transforms.
            for (int i = Observers.Count - 1; i >= 0; i--)
            {
                Transform observer = Observers[i];
                if (observer == null)
                {
                    Observers.RemoveAt(i);
                    continue;
                }

                // The boundary is inclusive: exactly radius away counts as observed.
                if ((observer.position - position).sqrMagnitude <= radiusSq)
                {
                    return true;
                }
            }

            // Purging every observer leaves a world nobody is watching, which counts as observed.
            return Observers.Count == 0;
        }
    }
}
