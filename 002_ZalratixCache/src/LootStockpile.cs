using UnityEngine;

namespace Zalratix.Cache
{
    /// <summary>
    /// The shared loot pool of the cache. It is seeded, drawn down in fractional
    /// withdrawals and topped up by deposits. Pure model (no Unity lifecycle).
    /// </summary>
    public sealed class LootStockpile
    {
        public LootStockpile(int seededAmount)
        {
            Amount = Mathf.Max(0, seededAmount);
        }

        public int Amount { get; private set; }
        public bool IsEmpty => Amount <= 0;

        /// <summary>
        /// How many units <see cref="Withdraw"/> would take right now, without mutating anything.
        /// Keeps the carry math honest: never zero while there's anything left, and never more
        /// than the pool holds.
        /// </summary>
        public int PreviewWithdrawal(float fraction)
        {
            if (Amount <= 0)
            {
                return 0;
            }

            // Example: 7 units at fraction 0.1 floors to 0, which is then raised to 1.
            var requested = Mathf.FloorToInt(Amount * Mathf.Clamp01(fraction));
            // At least one unit is taken while any remain, and never more than Amount.
            return Mathf.Clamp(Mathf.Max(requested, 1), 0, Amount);
        }

        public int Withdraw(float fraction)
        {
            var taken = PreviewWithdrawal(fraction);
            Amount -= taken;
            return taken;
        }

        public void Deposit(int amount)
        {
            // Zero or negative deposits are ignored so a deposit can never drain the pool.
            if (amount > 0)
            {
                Amount += amount;
            }
        }

        public void Seed(int amount) => Amount = Mathf.Max(0, amount);
    }
}
