using System;
using System.Collections.Generic;
using Zalratix.RaiderController;
using Zalratix.World;
using UnityEngine;

namespace Zalratix.Sim
{
    /// <summary>
    /// One step of a plan. Amount is overloaded by kind: a mine count for Mine, seconds for Wait,
    /// and unused otherwise.
    /// </summary>
    public struct BotAction
    {
        public BotActionKind Kind;
        public Vector3 Position;
        public float Amount;

        public static BotAction WalkTo(Vector3 position) =>
            new BotAction { Kind = BotActionKind.WalkTo, Position = position };

        /// <summary>
        /// The count is stored as a float in Amount, so a caller reading it back gets e.g. 3f for
        /// Mine(3).
        /// </summary>
        public static BotAction Mine(int count = 1) =>
            new BotAction { Kind = BotActionKind.Mine, Amount = count };

        public static BotAction Place() => new BotAction { Kind = BotActionKind.Place };

        public static BotAction Wait(float seconds) =>
            new BotAction { Kind = BotActionKind.Wait, Amount = seconds };

        public static BotAction Restart() => new BotAction { Kind = BotActionKind.Restart };

        public static BotAction Die() => new BotAction { Kind = BotActionKind.Die };
    }

    /// <summary>
    /// A bot's day, written down. A plan, not a script: the soak checks the
    /// world it leaves behind.
    /// </summary>
    public sealed class BotItinerary
    {
        /// <summary>
        /// Kept in insertion order; the pilot walks it strictly front to back by index.
        /// </summary>
        private readonly List<BotAction> _actions = new List<BotAction>();

        public IReadOnlyList<BotAction> Actions => _actions;
        public int Count => _actions.Count;

        /// <summary>
        /// Returns this so calls chain, e.g. new BotItinerary().WalkTo(p).Wait(2f).Restart().
        /// </summary>
        public BotItinerary Add(BotAction action)
        {
            _actions.Add(action);
            return this;
        }

        public BotItinerary WalkTo(Vector3 position) => Add(BotAction.WalkTo(position));
        public BotItinerary Mine(int count = 1) => Add(BotAction.Mine(count));
        public BotItinerary Place() => Add(BotAction.Place());
        public BotItinerary Wait(float seconds) => Add(BotAction.Wait(seconds));
        public BotItinerary Restart() => Add(BotAction.Restart());
        public BotItinerary Die() => Add(BotAction.Die());

        /// <summary>
        /// The day the soak acceptance examines.
        ///
        /// Walks out along a direction, mining once at each of evenly spaced
        /// points, places something, restarts, walks back point by point to the
        /// start and restarts again.
        /// </summary>
        public static BotItinerary WorldSoak(Vector3 start, Vector3 direction, float legMetres,
            int minePoints)
        {
            BotItinerary plan = new BotItinerary();
            // Leg divided into equal steps; Max(1, …) keeps zero mine points from dividing by
            // zero. Example: a 30 m leg with 3 points gives 10 m steps, so mines happen at 10, 20
            // and 30 m.
            Vector3 step = direction.normalized * (legMetres / Mathf.Max(1, minePoints));

            // Starts at 1, not 0, so nothing is mined at the start itself and the last point lands
            // at the full leg length.
            for (int point = 1; point <= minePoints; point++)
            {
                plan.WalkTo(start + step * point);
                plan.Mine(1);
            }

            plan.Place();
            plan.Restart();
            // The walk back starts one point short of the far end, where the bot already stands,
            // and ends at point 0, the start.
            for (int point = minePoints - 1; point >= 0; point--)
            {
                plan.WalkTo(start + step * point);
            }
            plan.Restart();
            return plan;
        }
    }

    /// <summary>
    /// Steering. Only walking and waiting are done here; every other step is
    /// left to the harness.
    /// </summary>
    public sealed class BotPilot
    {
        /// <summary>
        /// Distance in metres on the horizontal plane within which a WalkTo counts as reached.
        /// </summary>
        private const float ArrivalRadius = 1.5f;
        /// <summary>
        /// Steps without progress before IsStuck is raised; at the 30 Hz clock WorldSim uses, that
        /// is 30 seconds.
        /// </summary>
        private const int StuckSteps = 900;

        private readonly BotItinerary _plan;
        private int _index;
        private int _stepsSinceProgress;
        /// <summary>
        /// MaxValue so the first measured distance always counts as progress.
        /// </summary>
        private float _closestSoFar = float.MaxValue;
        private float _waitRemaining;
        private bool _waitStarted;

        public BotPilot(BotItinerary plan)
        {
            _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        }

        public int ActionIndex => _index;
        public bool IsFinished => _index >= _plan.Count;

        /// <summary>
        /// Set when the pilot has made no progress towards its next step for
        /// too many steps in a row.
        /// </summary>
        public bool IsStuck { get; private set; }

        /// <summary>
        /// Past the end, reports a zero-length Wait rather than throwing, so callers can read
        /// Current without checking IsFinished first.
        /// </summary>
        public BotAction Current => IsFinished ? BotAction.Wait(0f) : _plan.Actions[_index];

        /// <summary>True when the next step needs something the caller does.</summary>
        public bool NeedsHarness =>
            !IsFinished && Current.Kind != BotActionKind.WalkTo &&
            Current.Kind != BotActionKind.Wait;

        /// <summary>
        /// Done from outside, and the pilot moves on. A harness that could not
        /// perform a step would otherwise spin forever waiting for it.
        /// </summary>
        public void CompleteAction() => Advance();

        /// <param name="delta">Seconds this fixed step covers.</param>
        public RaiderInput Step(Vector3 position, uint tick, float delta, bool run = true)
        {
            // Returns idle input while a harness step is pending, so the bot stands still until
            // CompleteAction moves it on.
            if (IsFinished || NeedsHarness)
            {
                return RaiderInput.Idle(tick);
            }

            BotAction action = Current;
            if (action.Kind == BotActionKind.Wait)
            {
                // The wait length is loaded only on the first step of this action; Advance clears
                // the flag so the next Wait reloads it.
                if (!_waitStarted)
                {
                    _waitRemaining = action.Amount;
                    _waitStarted = true;
                }

                // Seconds, not ticks: a Wait is how a day is spaced out, and its
                // length must not change when the clock does.
                _waitRemaining -= delta;
                if (_waitRemaining <= 0f)
                {
                    Advance();
                }
                return RaiderInput.Idle(tick);
            }

            // Height is dropped so a target above or below ground level still counts as reached
            // once the bot is over it.
            Vector3 toTarget = new Vector3(
                action.Position.x - position.x, 0f, action.Position.z - position.z);
            float distance = toTarget.magnitude;

            // Arrival is checked before progress, so reaching the target never counts towards
            // being stuck.
            if (distance <= ArrivalRadius)
            {
                Advance();
                return RaiderInput.Idle(tick);
            }

            TrackProgress(distance);

            // Atan2(x, z) measures yaw from +Z towards +X, in degrees.
            float yaw = Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg;
            return new RaiderInput
            {
                Tick = tick,
                Forward = 1f,
                Strafe = 0f,
                Yaw = yaw,
                Pitch = 0f,
                Run = run,
                Jump = false,
            };
        }

        /// <summary>
        /// Only distance improvements of more than 0.25 m reset the counter, so jitter in place
        /// does not count as progress. IsStuck is never cleared once set.
        /// </summary>
        private void TrackProgress(float distance)
        {
            // Closer than anything reached so far by a clear margin?
            if (distance < _closestSoFar - 0.25f)
            {
                _closestSoFar = distance;
                _stepsSinceProgress = 0;
                return;
            }

            _stepsSinceProgress++;
            if (_stepsSinceProgress > StuckSteps)
            {
                IsStuck = true;
            }
        }

        /// <summary>
        /// Clears all per-action state, so the next action starts its wait and progress tracking
        /// afresh.
        /// </summary>
        private void Advance()
        {
            _index++;
            _stepsSinceProgress = 0;
            _waitRemaining = 0f;
            _waitStarted = false;
            _closestSoFar = float.MaxValue;
        }
    }
}
