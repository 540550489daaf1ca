using System;
using UnityEngine;

namespace Zalratix.Combat
{
    /// <summary>
    /// Per-actor hit-point pool. Tracks current vs maximum, applies armor mitigation, and
    /// notifies watchers (UI, AI sensor, death VFX) through events without coupling them to the
    /// owning MonoBehaviour.
    /// </summary>
    public sealed class HealthPool
    {
        private float _current;

        public HealthPool(float maximum, float armorMitigation = 0f, bool armorEquipped = false)
        {
            // Forcing at least 1 keeps Fraction's division and Reset above zero.
            Maximum = Mathf.Max(1f, maximum);
            // Capping at 0.95 means equipped armor always lets at least 5% through. For example,
            // 40 damage at 0.5 mitigation removes 20.
            ArmorMitigation = Mathf.Clamp(armorMitigation, 0f, 0.95f);
            ArmorEquipped = armorEquipped;
            _current = Maximum;
        }

        public float Maximum { get; }
        public float ArmorMitigation { get; }
        public bool ArmorEquipped { get; set; }

        public float Current => _current;
        public bool IsAlive => _current > 0f;
        public float Fraction => Maximum <= 0f ? 0f : Mathf.Clamp01(_current / Maximum);

        /// <summary>Fired when the current value changes; passes the previous and new values.</summary>
        public event Action<float, float> Changed;
        public event Action<DamageInfo> Died;

        /// <summary>Apply incoming damage. Returns the actual amount subtracted (after armor).</summary>
        public float Apply(DamageInfo damage)
        {
            // A dead pool ignores further hits, so Died fires once per death until Reset.
            if (!IsAlive || damage.Amount <= 0f) return 0f;
            float appliedAmount = MitigatedAmount(damage.Amount);
            float before = _current;
            // Overkill is dropped, so the returned amount never exceeds the health that was left.
            _current = Mathf.Max(0f, _current - appliedAmount);
            float delta = before - _current;
            if (delta > 0f) Changed?.Invoke(before, _current);
            // Changed runs first, so listeners see zero before the death notice.
            if (_current <= 0f) Died?.Invoke(damage);
            return delta;
        }

        public float MitigatedAmount(float incoming)
        {
            if (incoming <= 0f) return 0f;
            return ArmorEquipped ? incoming * (1f - ArmorMitigation) : incoming;
        }

        /// <summary>Heal up to the maximum. Returns the amount actually restored.</summary>
        public float Heal(float amount)
        {
            // Healing cannot revive; only Reset restores a dead pool.
            if (!IsAlive || amount <= 0f) return 0f;
            float before = _current;
            _current = Mathf.Min(Maximum, _current + amount);
            float delta = _current - before;
            if (delta > 0f) Changed?.Invoke(before, _current);
            return delta;
        }

        public void Reset()
        {
            float before = _current;
            _current = Maximum;
            if (!Mathf.Approximately(before, _current)) Changed?.Invoke(before, _current);
        }
    }
}
