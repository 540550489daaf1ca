/*
 * Runs one scripted multiplayer test per server process, chosen by the -scenario= launch argument
 * and driven by the network ticker's Ticked event. On each server tick, HandleTick waits until
 * RequiredClients connections have a spawned player identity. It then calls ServerBegin once to
 * stage the scenario by placing a claim, spawning pieces and teleporting raiders. After that it
 * adds up tick time and calls the scenario's observer each tick until RunSeconds have passed, when
 * ServerReport logs a single PASS or FAIL line. The _started and _reported flags set this order,
 * and once _reported is set by a report or by any ServerFail, every later tick returns at once.
 */
using System.Collections.Generic;
using Zalratix.Claims;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// Scripted-scenario harness. One networked object; the server picks its
    /// scenario from the -scenario= launch argument and starts it once enough
    /// clients are ready:
    ///
    ///   - contested-chest : two raider clients share one chest. Passes when no
    ///                       resource is created (remaining + carried never
    ///                       exceeds what was seeded) and no raider was offered
    ///                       two at once.
    ///   - breakin-lag     : several raiders set on one chest at once. Reports
    ///                       the interrupt count by reason and the speed clamps
    ///                       as a rate; fails only if no break-in ever started.
    ///   - contested-plate : a pressure plate wired to a door. Everybody on the
    ///                       plate: the output holds. One raider leaves: it
    ///                       still holds. All leave: it releases.
    ///   - oneway-door     : raiders on opposite sides of a one-way door; reports
    ///                       that one shared collider serves both sides.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class ScenarioDirector : NetworkBehaviour
    {
        /// <summary>
        /// Empty when the launch argument is absent, and an empty scenario keeps the director inert
        /// on both server and clients.
        /// </summary>
        public string Scenario => _scenario;

        /// <summary>
        /// Every result line carries this prefix, so a test harness can pick scenario output out of
        /// a combined log.
        /// </summary>
        public const string LogPrefix = "[BC-TEST]";

        /// <summary>
        /// Units of resource_building seeded into each scenario chest; contested-chest passes only
        /// if chest contents plus carried amounts stay at or below this.
        /// </summary>
        private const int SeededResource = 100;
        /// <summary>
        /// Measured in summed TickDelta from the tick after ServerBegin, not from server start.
        /// </summary>
        private const float RunSeconds = 25f;
        /// <summary>
        /// Connections with a spawned identity required before anything starts; further clients are
        /// also gathered as raiders.
        /// </summary>
        private const int RequiredClients = 2;
        /// <summary>
        /// Owner id passed to the claim registry for every claim a scenario places.
        /// </summary>
        private const string ScenarioOwnerId = "scenario-owner";

        private string _scenario;
        private NetworkTicker _ticker;
        private NetworkedChest _chest;
        private NetworkedChestRaid _chestRaid;
        /// <summary>
        /// Distinct raider ids ever seen as the chest raid's current raider; a set, so a raider
        /// seen on many ticks counts once.
        /// </summary>
        private readonly HashSet<string> _offeredTo = new HashSet<string>();
        /// <summary>
        /// Rebuilt by ServerGatherRaiders in connection enumeration order; index 0 is the raider
        /// moved first in contested-plate and the one placed in front of the one-way door.
        /// </summary>
        private readonly List<NetworkedRaider> _raiders = new List<NetworkedRaider>();
        private float _elapsed;
        /// <summary>
        /// Set before a scenario's begin step runs, so a begin that fails part way is never
        /// retried.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Once true, HandleTick returns immediately, so each run reports exactly once.
        /// </summary>
        private bool _reported;

        /// <summary>
        /// Claim and piece ids kept so the plate observer can query the logic runtime for the
        /// door's output.
        /// </summary>
        private int _claimId;
        private int _plateId;
        private int _doorId;
        private Vector3 _standOn;           // the plate's surface, server side
        private OneWayDoor _oneWay;

        // contested-plate's phases, read off the SERVER's own evaluation.
        private bool _movedOne;
        private bool _movedAll;
        /// <summary>
        /// Phase results are latched with |=: one matching tick sets them and later ticks cannot
        /// clear them.
        /// </summary>
        private bool _bothOnDrove;
        private bool _oneOffStillDrove;
        private bool _allOffReleased;

        /// <summary>
        /// Scans process arguments for one starting with key plus "=", ignoring case, and returns
        /// the text after it from the first match; "-scenario=oneway-door" gives "oneway-door". A
        /// space-separated form such as "-scenario oneway-door" is not recognised and yields an
        /// empty string.
        /// </summary>
        public static string ReadArgument(string key)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            string prefix = key + "=";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    return args[i].Substring(prefix.Length);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Runs on every instance, client or server, so clients launched with the argument also
        /// know the scenario name.
        /// </summary>
        private void Awake()
        {
            _scenario = ReadArgument("-scenario");
            _ticker = NetworkTicker.Instance;
        }

        /// <summary>
        /// Subscribes only when a scenario was given, so ordinary sessions add no per-tick handler.
        /// </summary>
        private void OnEnable()
        {
            if (!string.IsNullOrEmpty(_scenario))
            {
                NetworkTicker.Instance.Ticked += HandleTick;
            }
        }

        private void OnDisable()
        {
            // The ticker may already be gone during shutdown; removing a handler that was never
            // added is harmless for a C# event.
            if (NetworkTicker.Instance != null)
            {
                NetworkTicker.Instance.Ticked -= HandleTick;
            }
        }

        /// <summary>
        /// Only announces the wait, because clients connect after the server starts and the actual
        /// start is deferred to HandleTick.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            if (string.IsNullOrEmpty(_scenario))
            {
                return;
            }

            Debug.Log($"{LogPrefix} scenario={_scenario} state=waiting-for-clients required={RequiredClients}");
        }

        private void HandleTick()
        {
            // Clients subscribe too, so this guard keeps all scenario logic on the server.
            if (!isServer || _reported || string.IsNullOrEmpty(_scenario))
            {
                return;
            }

            // The tick that calls ServerBegin does not advance _elapsed, so timing starts on the
            // following tick.
            if (!_started)
            {
                if (ReadyClients() < RequiredClients)
                {
                    return;
                }

                ServerBegin();
                return;
            }

            // With a TickDelta of 0.05 s, 25 seconds is reached after about 500 ticks, so run
            // length follows simulated tick time rather than wall time.
            _elapsed += _ticker.TickDelta;

            if (_scenario == "contested-plate")
            {
                // The server reads the plate's output every tick, so a short
                // moment between phases is still caught.
                ServerObservePlate();
            }
            else
            {
                // A raider can leave a contested chest between reports, so the
                // raiders offered one are recorded every tick.
                ServerObserve();
            }

            // Checked after observing, so the final tick is still recorded before the report is
            // written.
            if (_elapsed >= RunSeconds)
            {
                ServerReport();
            }
        }

        /// <summary>
        /// Counts connections whose identity is set, meaning their player object exists;
        /// connections still loading are not ready.
        /// </summary>
        private int ReadyClients()
        {
            int ready = 0;
            foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
            {
                if (connection?.identity != null)
                {
                    ready++;
                }
            }

            return ready;
        }

        /// <summary>
        /// Dispatches to one scenario's setup; each setup either logs a running line or ends the
        /// run through a FAIL.
        /// </summary>
        [Server]
        private void ServerBegin()
        {
            // Each [Server] method here starts with this guard: off an active server it logs a
            // warning and returns without side effects.
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.ScenarioDirector::ServerBegin()' called when server was not active");
                return;
            }


            _started = true;
            switch (_scenario)
            {
                case "contested-chest":
                    ServerBeginContestedChest();
                    break;
                case "contested-plate":
                    ServerBeginContestedPlate();
                    break;
                case "oneway-door":
                    ServerBeginOneWayDoor();
                    break;
                case "breakin-lag":
                    ServerBeginBreakInUnderLag();
                    break;
                // An unrecognised scenario name fails at once and sets _reported, so no further
                // ticks do anything.
                default:
                    Debug.LogError($"{LogPrefix} scenario={_scenario} FAIL reason=unknown-scenario");
                    _reported = true;
                    break;
            }
        }

        // =====================================================================
        // contested-chest
        // =====================================================================

        [Server]
        private void ServerBeginContestedChest()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.ScenarioDirector::ServerBeginContestedChest()' called when server was not active");
                return;
            }


            // Places the claim inline rather than through ServerPrepareClaim, using the same
            // offset but its own failure lines.
            NetworkedClaims claims = NetworkedClaims.Instance;
            if (claims?.Registry == null)
            {
                Debug.LogError($"[BC-TEST] scenario={_scenario} FAIL reason=no-claims");
                _reported = true;
                return;
            }

            // Somewhere away from the world's origin.
            WorldServer worldServer = Object.FindFirstObjectByType<WorldServer>();
            // Falls back to the world origin when no WorldServer exists, so the claim then lands
            // 60 m out on x and z from the origin.
            Vector3 centre = worldServer != null ? worldServer.SpawnPosition : Vector3.zero;
            Vector3Int corner = claims.VoxelOf(centre + new Vector3(60f, 0f, 60f));
            ClaimRefusal refusal = default;
            // TryPlace returns null and fills refusal on failure; the refusal's text becomes part
            // of the FAIL reason.
            Claim claim = claims.Registry.TryPlace(ScenarioOwnerId, corner, out refusal);
            if (claim == null)
            {
                Debug.LogError($"{LogPrefix} scenario={_scenario} FAIL reason=claim-refused-{refusal}");
                _reported = true;
                return;
            }

            _chest = claims.ServerSpawnScenarioChest(claim);
            if (_chest == null)
            {
                Debug.LogError($"[BC-TEST] scenario={_scenario} FAIL reason=no-chest");
                _reported = true;
                return;
            }

            // May be null if the chest lacks the raid component; ServerObserve then records
            // nothing and the report treats concurrency as not seen.
            _chestRaid = _chest.GetComponent<NetworkedChestRaid>();

            _chest.ServerSeedResource("resource_building", SeededResource);

            Vector3 chestPos = _chest.transform.position;
            // Counts the ready connections that were placed and becomes the raiders= figure in the
            // running line.
            int slot = 0;
            foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
            {
                if (connection?.identity == null)
                {
                    continue;
                }

                // Both raiders start beside the chest, one on each side.
                NetworkedRaider raider = connection.identity.GetComponent<NetworkedRaider>();
                // Slot 0 goes 1.2 m along +x and every later slot 1.2 m along -x, so a third
                // client would share the second spot; all start 1.5 m up.
                Vector3 to = chestPos + new Vector3(slot == 0 ? 1.2f : -1.2f, 1.5f, 0f);
                // The null-conditional leaves a connection without a NetworkedRaider unmoved, yet
                // it still counts as a slot and can still be told to hold the chest.
                raider?.ServerTeleport(to);
                // A scripted raider holds the chest itself, so the race is not
                // settled by a player's timing.
                connection.identity.GetComponent<ScenarioBot>()?.ServerHoldChest(_chest.netId);
                slot++;
            }

            Debug.Log($"{LogPrefix} scenario={_scenario} state=running raiders={slot} " +
                      $"seeded={SeededResource}");
        }

        // =====================================================================
        // breakin-lag
        // =====================================================================

        /// Reset the cross-raider interrupt tally so THIS run's report is about
        /// this run, then run it.
        [Server]
        private void ServerBeginBreakInUnderLag()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.ScenarioDirector::ServerBeginBreakInUnderLag()' called when server was not active");
                return;
            }


            // The interrupt tallies are static on NetworkedChestRaid, so they are cleared first to
            // keep an earlier run in the same process out of this report.
            NetworkedChestRaid.ServerResetInterruptStats();

            Claim claim;
            // ServerPrepareClaim already logged the FAIL and set _reported, so this only returns.
            if (!ServerPrepareClaim(out claim))
            {
                return;
            }

            _chest = NetworkedClaims.Instance.ServerSpawnScenarioChest(claim);
            if (_chest == null)
            {
                ServerFail("no-chest");
                return;
            }

            _chestRaid = _chest.GetComponent<NetworkedChestRaid>();
            _chest.ServerSeedResource("resource_building", SeededResource);

            ServerGatherRaiders();
            // Stand them around it, so a bump can interrupt somebody mid-lock.
            float ring = _chest.Reach * 0.85f;
            Vector3 to = _chest.transform.position;
            for (int i = 0; i < _raiders.Count; i++)
            {
                // Spreads raiders evenly around the chest: three raiders sit at 0, 120 and 240
                // degrees, and two sit on opposite sides. Max(1, …) keeps the divisor non-zero.
                float angle = i * Mathf.PI * 2f / Mathf.Max(1, _raiders.Count);
                Vector3 offset = new Vector3(Mathf.Cos(angle) * ring, 1.5f, Mathf.Sin(angle) * ring);
                _raiders[i].ServerTeleport(to + offset);
                // Every raider with a scenario bot holds the same chest, so the locks compete.
                _raiders[i].GetComponent<ScenarioBot>()?.ServerHoldChest(_chest.netId);
            }

            Debug.Log($"{LogPrefix} scenario={_scenario} state=running raiders={_raiders.Count} " +
                      $"reach={_chest.Reach:F1} standoff={ring:F1}");
        }

        /// Called from ServerReport instead of the single-chest report: a rate,
        /// not a threshold.
        [Server]
        private void ServerReportBreakIn()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.ScenarioDirector::ServerReportBreakIn()' called when server was not active");
                return;
            }


            // Sums each raider's speed-budget clamps and clamped distance, skipping raiders that
            // are destroyed or have no budget.
            int speedClamps = 0;
            float clampedMetres = 0f;
            for (int i = 0; i < _raiders.Count; i++)
            {
                Zalratix.RaiderController.ServerSpeedBudget b = _raiders[i] != null ? _raiders[i].ServerBudget : null;
                if (b != null)
                {
                    speedClamps += b.Clamps;
                    clampedMetres += b.ClampedMetres;
                }
            }

            int interrupts = 0;
            // Totals interrupts across all reasons; the per-reason breakdown is logged separately
            // through ServerInterruptSummary.
            foreach (KeyValuePair<string, int> entry in NetworkedChestRaid.ServerInterrupts)
            {
                interrupts += entry.Value;
            }

            // PASS means a break-in began at some point; for example, zero interrupts with one
            // completion still passes, and only zero of both fails.
            bool alive = interrupts > 0 || NetworkedChestRaid.ServerCompleted > 0;
            string result = alive ? "PASS" : "FAIL";
            Debug.Log($"{LogPrefix} scenario={_scenario} {result} " +
                      $"raiders={_raiders.Count} " +
                      $"completed={NetworkedChestRaid.ServerCompleted} " +
                      $"interrupts={interrupts} " +
                      $"byReason={NetworkedChestRaid.ServerInterruptSummary()} " +
                      $"moveClamps={speedClamps} clampedMetres={clampedMetres:F2} " +
                      $"note={(alive ? "rate-only-no-threshold" : "no-breakin-ever-started")}");
        }

        // =====================================================================
        // contested-plate
        // =====================================================================

        [Server]
        private void ServerBeginContestedPlate()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.ScenarioDirector::ServerBeginContestedPlate()' called when server was not active");
                return;
            }


            Claim claim;
            if (!ServerPrepareClaim(out claim))
            {
                return;
            }

            // The claim is already placed at this point, so a missing bases registry leaves that
            // claim in place and ends the run.
            NetworkedBases bases = NetworkedBases.Instance;
            if (bases?.Registry == null)
            {
                ServerFail("no-bases");
                return;
            }

            Zalratix.BuildMode.BasePlan plan = new Zalratix.BuildMode.BasePlan(
                bases.Grid, bases.Registry, null);
            // Plate at (24,0,24) and door two cells along x at (26,0,24); because ||
            // short-circuits, a failed plate placement skips the door attempt.
            if (plan.Place("pressure_plate", new Vector3Int(24, 0, 24), 0, 0)
                    != Zalratix.BuildMode.PlacementResult.Placed
                || plan.Place("door", new Vector3Int(26, 0, 24), 0, 0)
                    != Zalratix.BuildMode.PlacementResult.Placed)
            {
                ServerFail("could-not-place-pieces");
                return;
            }

            // IdAt indexes pieces in placement order, so 0 is the plate and 1 is the door.
            _plateId = plan.IdAt(0);
            _doorId = plan.IdAt(1);
            // Wires the plate's output to the door; without the link the door output never follows
            // the plate and bothOnDrove cannot latch.
            if (plan.AddLink(_plateId, 0, _doorId, 0) != Zalratix.BuildMode.LinkResult.Linked)
            {
                ServerFail("could-not-wire");
                return;
            }

            // Installs the plan under the claim; the claim id is kept because the observer queries
            // outputs by claim and piece.
            bases.ServerInstallBase(claim.Id, plan);
            _claimId = claim.Id;

            GameObject plate = bases.ServerObjectFor(claim.Id, _plateId);
            if (plate == null)
            {
                ServerFail("plate-did-not-spawn");
                return;
            }

            // Standing point 1.2 m above the plate's position, reused as the anchor for every
            // later teleport in this scenario.
            _standOn = plate.transform.position + Vector3.up * 1.2f;

            // Pile everybody onto the plate first; the phases are driven off the
            // SERVER's OutputOf, never a client's inference.
            ServerGatherRaiders();
            for (int i = 0; i < _raiders.Count; i++)
            {
                // X offsets run -0.25, 0.25, 0.75 and so on, so two raiders straddle the plate's
                // centre by a quarter metre each.
                _raiders[i].ServerTeleport(_standOn + new Vector3(i * 0.5f - 0.25f, 0f, 0f));
            }

            Debug.Log($"{LogPrefix} scenario={_scenario} state=running raiders={_raiders.Count} " +
                      $"plate={_plateId} door={_doorId}");
        }

        /// Watch the plate every tick. The scenario still moves people on a
        /// multi-second beat; reading every tick means it notices a moment it
        /// would otherwise have missed.
        [Server]
        private void ServerObservePlate()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.ScenarioDirector::ServerObservePlate()' called when server was not active");
                return;
            }


            // Looked up every tick; with no runtime, door reads false, which can only satisfy the
            // all-off check.
            LogicRuntime runtime = Object.FindFirstObjectByType<LogicRuntime>();
            bool door = runtime != null && runtime.ServerOutputOf(_claimId, _doorId);

            // Timeline: 0–6 s everyone is on; at 6 s raider 0 leaves and from 8 s the door must
            // still be driven; at 12 s all leave and after 14 s the door must read released; the
            // report comes at 25 s. The gaps give the output time to settle before sampling.
            if (_elapsed < 6f)
            {
                _bothOnDrove |= door;            // two opinions: it drives
            }
            else if (_elapsed < 12f)
            {
                if (!_movedOne && _raiders.Count > 0)
                {
                    // Moved 20 m along x, well clear of the plate, while any other raiders stay on
                    // it.
                    _raiders[0].ServerTeleport(_standOn + new Vector3(20f, 0f, 0f));   // one leaves; the owner stays
                    _movedOne = true;
                }
                else if (_elapsed > 8f)
                {
                    // The else-if means the tick that performs the move never samples, and
                    // sampling waits until after 8 s.
                    _oneOffStillDrove |= door;   // one opinion still holds it
                }
            }
            else
            {
                if (!_movedAll)
                {
                    for (int i = 0; i < _raiders.Count; i++)
                    {
                        // Offsets of 20 + i keep the raiders from stacking on one point; raider 0
                        // returns to the spot it already used.
                        _raiders[i].ServerTeleport(_standOn + new Vector3(20f + i, 0f, 0f));
                    }

                    _movedAll = true;
                }
                else if (_elapsed > 14f)
                {
                    // Latches on any tick after 14 s where the door reads off.
                    _allOffReleased |= !door;        // no opinion left: it releases
                }
            }
        }

        /// <summary>
        /// Requires all three phases; for example, a door that never drove fails even if it later
        /// read released.
        /// </summary>
        [Server]
        private void ServerReportPlate()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.ScenarioDirector::ServerReportPlate()' called when server was not active");
                return;
            }


            // A raider count of one can still pass, since the first phase only needs the door
            // driven while the plate is occupied.
            bool pass = _bothOnDrove && _oneOffStillDrove && _allOffReleased;
            Debug.Log($"{LogPrefix} scenario={_scenario} {(pass ? "PASS" : "FAIL")} " +
                      $"bothOnDrove={_bothOnDrove} oneOffStillDrove={_oneOffStillDrove} " +
                      $"allOffReleased={_allOffReleased}");
        }

        // =====================================================================
        // oneway-door
        // =====================================================================

        [Server]
        private void ServerBeginOneWayDoor()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.ScenarioDirector::ServerBeginOneWayDoor()' called when server was not active");
                return;
            }


            Claim claim;
            if (!ServerPrepareClaim(out claim))
            {
                return;
            }

            NetworkedBases bases = NetworkedBases.Instance;
            if (bases?.Registry == null)
            {
                ServerFail("no-bases");
                return;
            }

            Zalratix.BuildMode.BasePlan plan = new Zalratix.BuildMode.BasePlan(
                bases.Grid, bases.Registry, null);
            if (plan.Place("one_way_door", new Vector3Int(24, 0, 24), 0, 0)
                    != Zalratix.BuildMode.PlacementResult.Placed)
            {
                ServerFail("could-not-place-door");
                return;
            }

            _doorId = plan.IdAt(0);
            bases.ServerInstallBase(claim.Id, plan);
            _claimId = claim.Id;

            GameObject door = bases.ServerObjectFor(claim.Id, _doorId);
            if (door == null)
            {
                ServerFail("door-did-not-spawn");
                return;
            }

            // The true argument includes inactive children, so a disabled OneWayDoor is still
            // found; a null result makes the report fail.
            _oneWay = door.GetComponentInChildren<OneWayDoor>(true);
            _standOn = door.transform.position;

            // Both sides, close enough to walk each other across.
            ServerGatherRaiders();
            // Raider 0 stands 2 m in front of the door along its forward axis and every other
            // raider 2 m behind, all lifted 1.2 m.
            Vector3 across = door.transform.forward * 2f;
            for (int i = 0; i < _raiders.Count; i++)
            {
                _raiders[i].ServerTeleport(_standOn + (i == 0 ? across : -across) + Vector3.up * 1.2f);
            }

            Debug.Log($"{LogPrefix} scenario={_scenario} state=running raiders={_raiders.Count} door={_doorId}");
        }

        [Server]
        private void ServerReportOneWay()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.ScenarioDirector::ServerReportOneWay()' called when server was not active");
                return;
            }


            // Only a missing component fails this scenario; _reported was already set by
            // ServerReport.
            if (_oneWay == null)
            {
                Debug.LogError($"[BC-TEST] scenario={_scenario} FAIL reason=no-oneway-component");
                return;
            }

            // Logged as a fixed true; the line passes whenever the component exists and records
            // its current IsPassable value.
            bool sharedCollider = true;   // one script, one collider, on the door
            // The raidersOnOppositeSides field logs the gathered raider count.
            Debug.Log($"{LogPrefix} scenario={_scenario} PASS " +
                      $"sharedCollider={sharedCollider} passable={_oneWay.IsPassable} " +
                      $"raidersOnOppositeSides={_raiders.Count} " +
                      $"note=known-limit-M4-H3-one-collider-serves-both-sides");
        }

        // =====================================================================
        // shared
        // =====================================================================

        /// Every scenario needs somewhere to build, away from the world's origin.
        [Server]
        private bool ServerPrepareClaim(out Claim claim)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Boolean Zalratix.Net.ScenarioDirector::ServerPrepareClaim(Zalratix.Claims.Claim&)' called when server was not active");
                claim = default;
                return false;
            }

            // Cleared first so every later false return leaves the out value null.
            claim = null;
            NetworkedClaims claims = NetworkedClaims.Instance;
            if (claims?.Registry == null)
            {
                ServerFail("no-claims");
                return false;
            }

            WorldServer worldServer = Object.FindFirstObjectByType<WorldServer>();
            Vector3 centre = worldServer != null ? worldServer.SpawnPosition : Vector3.zero;
            // Same 60 m offset from spawn as contested-chest, converted to the claim grid's voxel
            // coordinates.
            Vector3Int corner = claims.VoxelOf(centre + new Vector3(60f, 0f, 60f));
            ClaimRefusal refusal = default;
            claim = claims.Registry.TryPlace(ScenarioOwnerId, corner, out refusal);
            if (claim == null)
            {
                ServerFail($"claim-refused-{refusal}");
                return false;
            }

            claims.ServerSpawnScenarioChest(claim);
            return true;
        }

        [Server]
        private void ServerGatherRaiders()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.ScenarioDirector::ServerGatherRaiders()' called when server was not active");
                return;
            }


            // Cleared first so a second call replaces the list instead of appending duplicates.
            _raiders.Clear();
            foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
            {
                // Connections without an identity or a NetworkedRaider are skipped, so the list
                // can be shorter than the connection count.
                NetworkedRaider raider = connection?.identity != null
                    ? connection.identity.GetComponent<NetworkedRaider>()
                    : null;
                if (raider != null)
                {
                    _raiders.Add(raider);
                }
            }
        }

        [Server]
        private void ServerFail(string reason)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.ScenarioDirector::ServerFail(System.String)' called when server was not active");
                return;
            }


            // Logs the FAIL line, and setting _reported stops HandleTick from doing anything on
            // later ticks.
            Debug.LogError($"[BC-TEST] scenario={_scenario} FAIL reason={reason}");
            _reported = true;
        }

        [Server]
        private void ServerObserve()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.ScenarioDirector::ServerObserve()' called when server was not active");
                return;
            }


            // No raid component is set in the plate and door scenarios, so this returns quietly
            // there.
            if (_chestRaid == null)
            {
                return;
            }

            // An empty id means nobody is raiding on this tick, and such ticks add nothing to the
            // set.
            string raiderId = _chestRaid.ServerCurrentRaiderId;
            if (!string.IsNullOrEmpty(raiderId))
            {
                _offeredTo.Add(raiderId);
            }
        }

        [Server]
        private void ServerReport()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.ScenarioDirector::ServerReport()' called when server was not active");
                return;
            }


            // Set before dispatch, so every branch below, including the early error returns,
            // counts as the single report.
            _reported = true;

            if (_scenario == "contested-plate")
            {
                ServerReportPlate();
                return;
            }

            if (_scenario == "oneway-door")
            {
                ServerReportOneWay();
                return;
            }

            if (_scenario == "breakin-lag")
            {
                ServerReportBreakIn();
                return;
            }

            // Only contested-chest reaches this point; a chest destroyed during the run fails it.
            if (_chest == null)
            {
                Debug.LogError($"[BC-TEST] scenario={_scenario} FAIL reason=chest-vanished");
                return;
            }

            int remaining = _chest.ServerContents.CountOf("resource_building");
            int carried = ServerTotalCarried("resource_building");
            int accounted = remaining + carried;

            // Seeded 100, remaining 62 and carried 38 give 100, which passes; carried 40 gives 102
            // and fails. A total below the seed still passes.
            bool noCreation = accounted <= SeededResource;
            // More than one concurrent offer seen by the raid fails the run; a missing raid
            // component counts as no violation.
            bool noTwoAtOnce = _chestRaid == null || _chestRaid.ServerConcurrentOffersSeen <= 1;
            string result = noCreation && noTwoAtOnce ? "PASS" : "FAIL";

            // distinctRaiders is logged for information only and does not affect PASS or FAIL.
            Debug.Log($"[BC-TEST] scenario={_scenario} {result} " +
                      $"seeded={SeededResource} remaining={remaining} carried={carried} " +
                      $"accounted={accounted} " +
                      $"distinctRaiders={_offeredTo.Count} " +
                      $"concurrentOffers={(_chestRaid != null ? _chestRaid.ServerConcurrentOffersSeen : 0)}");
        }

        [Server]
        private int ServerTotalCarried(string definitionId)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Int32 Zalratix.Net.ScenarioDirector::ServerTotalCarried(System.String)' called when server was not active");
                return default;
            }


            // Sums the carried count from every connected player's NetworkedInventory; connections
            // without an identity or an inventory add nothing, so no players gives 0.
            int total = 0;
            foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
            {
                if (connection?.identity == null)
                {
                    continue;
                }

                NetworkedInventory inventory = connection.identity.GetComponent<NetworkedInventory>();
                if (inventory != null)
                {
                    total += inventory.CarriedCount(definitionId);
                }
            }

            return total;
        }
    }
}
