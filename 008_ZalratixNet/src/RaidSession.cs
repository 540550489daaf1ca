using Zalratix.Cache;

namespace Zalratix.Net
{
    /// <summary>
    /// One raider's round, as the server keeps it: in through the entrance, loot carried out of
    /// the cache, back to the entrance to finish. Pure rules; RaidParticipant owns one and
    /// mirrors it into SyncVars.
    /// </summary>
    public sealed class RaidSession
    {
        public RaidPhase Phase { get; private set; } = RaidPhase.NotStarted;

        /// <summary>Loot extracted this round.</summary>
        public int CarriedLoot { get; private set; }

        /// <summary>Deaths this round.</summary>
        public int Deaths { get; private set; }

        /// <summary>Starts a round; a round already under way is left as it is.</summary>
        public void Begin()
        {
            if (Phase == RaidPhase.NotStarted) Phase = RaidPhase.Infiltrating;
        }

        /// <summary>Back to before the round, with nothing carried and no deaths.</summary>
        public void Reset()
        {
            Phase = RaidPhase.NotStarted;
            CarriedLoot = 0;
            Deaths = 0;
        }

        /// <summary>Loot taken out of the cache: the raider now has to escape with it.</summary>
        public void CreditExtraction(int amount)
        {
            CarriedLoot += amount;
            if (Phase == RaidPhase.Infiltrating) Phase = RaidPhase.Escaping;
        }

        public void RecordDeath()
        {
            Deaths++;
        }

        /// <summary>Finishes the round when the raider is escaping with loot; false otherwise.</summary>
        public bool TryComplete()
        {
            if (Phase != RaidPhase.Escaping) return false;
            Phase = RaidPhase.Complete;
            return true;
        }
    }
}
