/*
 * Finds the world positions of the three trader types ("haldor", "hildir", "bogwitch") and writes
 * them into the shared WayfinderPinDatabase as confirmed or candidate trader pins. TickBudgeted is
 * called repeatedly and, once the scan interval has passed, BeginScan freezes the player position,
 * the search radius and a copy of the native minimap pins, then refreshes one of two cached scene
 * snapshots (trader camp locations or loaded Trader objects). The scan then runs four phases in
 * order, resuming across calls whenever the time budget expires: nearby explored camps are
 * collected, native pins and loaded traders are turned into confirmed records, and collected camps
 * become candidate markers for types still unconfirmed. Confirming a type removes that type's
 * automatic candidate markers. Once all three types are confirmed, full scans stop and each
 * interval only re-aligns confirmed records to the native pin positions.
 */
using BepInEx.Logging;
using CalneMex.Wayfinder.Core;
using CalneMex.Wayfinder.Pins;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CalneMex.Wayfinder.Discovery
{
    /// <summary>
    /// A scan that stops because the budget expired keeps its place in _scanPhase and _scanCursor.
    /// The next TickBudgeted call carries on from that point over the same frozen center, radius
    /// and pin copy.
    /// </summary>
    internal sealed class TraderDiscovery
    {
        // Minimap.IsExplored(Vector3), looked up once by reflection.
        private static readonly MethodInfo IsExploredMethod =
            HarmonyLib.AccessTools.Method(
                typeof(Minimap),
                "IsExplored",
                new[] { typeof(Vector3) });


        // Minimap.m_pins is Valheim's native pin collection.
        private static readonly FieldInfo PinsField =
            HarmonyLib.AccessTools.Field(
                typeof(Minimap),
                "m_pins");

        private readonly ManualLogSource _log;
        private readonly WayfinderConfig _config;
        private readonly WayfinderPinDatabase _database;

        /// <summary>
        /// Compared with Time.unscaledTime. A value of 0 lets the first eligible tick start a scan
        /// at once.
        /// </summary>
        private float _nextScanTime;
        /// <summary>
        /// Player positions at which each snapshot was last taken. Moving 80 units horizontally
        /// from either one forces that snapshot to be refreshed.
        /// </summary>
        private Vector3 _locationCacheCenter;
        private Vector3 _traderCacheCenter;
        private float _nextLocationCacheRefresh;
        private float _nextTraderCacheRefresh;
        private bool _locationCacheInitialized;
        private bool _traderCacheInitialized;
        /// <summary>
        /// Used only when both snapshots are due at the same time. It decides which one BeginScan
        /// refreshes, and it flips after each such refresh.
        /// </summary>
        private bool _refreshTraderNext;
        private bool _scanInProgress;
        /// <summary>
        /// 0 = camp locations, 1 = native pins, 2 = loaded traders, 3 = candidate camps, 4 = done.
        /// _scanCursor indexes into the collection of the current phase.
        /// </summary>
        private int _scanPhase;
        private int _scanCursor;
        private Vector3 _scanCenter;
        private float _scanRadiusSq;
        /// <summary>
        /// Per-scan counters that feed only the debug log line written when a scan completes.
        /// </summary>
        private int _scanConfirmed;
        private int _scanCandidates;
        private int _scanPurged;
        /// <summary>
        /// long.MinValue never equals a usable world uid, because TickBudgeted stops on 0 before
        /// any scan. The first RefreshOneSceneCacheIfNeeded call therefore always treats the world
        /// as new.
        /// </summary>
        private long _cacheWorldUid = long.MinValue;
        /// <summary>
        /// Empty arrays rather than null, so the phase loops and inference helpers can iterate
        /// before the first snapshot.
        /// </summary>
        private Location[] _cachedLocations = new Location[0];
        private Trader[] _cachedTraders = new Trader[0];
        /// <summary>
        /// Camps collected in phase 0 and turned into candidate markers in phase 3.
        /// </summary>
        private List<TraderCampObservation> _scanCamps = new List<TraderCampObservation>();
        private List<Minimap.PinData> _scanPins = new List<Minimap.PinData>();
        /// <summary>
        /// Tracked apart from _cacheWorldUid, so a world change drops any half-finished scan at
        /// once, even before BeginScan clears the caches.
        /// </summary>
        private long _scanWorldUid = long.MinValue;

        internal TraderDiscovery(
            ManualLogSource log,
            WayfinderConfig config,
            WayfinderPinDatabase database)
        {
            _log = log;
            _config = config;
            _database = database;
        }

        /// <summary>
        /// Clears both snapshots and their timers and makes the next eligible tick scan
        /// immediately. The cache centers are left alone because the cleared initialized flags
        /// already force both snapshots to be retaken.
        /// </summary>
        internal void ResetSession()
        {
            _nextScanTime = 0.0f;
            _cacheWorldUid = long.MinValue;
            _cachedLocations = new Location[0];
            _cachedTraders = new Trader[0];
            _locationCacheInitialized = false;
            _traderCacheInitialized = false;
            _refreshTraderNext = false;
            _nextLocationCacheRefresh = 0.0f;
            _nextTraderCacheRefresh = 0.0f;

            ResetActiveScan();
        }


        internal void Tick()
        {
            // Runs with a fixed 1000 ms budget and ignores whether work remains.
            TickBudgeted(1000.0);
        }

        /// <summary>
        /// Returns true only when the budget ran out with scan work left over. It returns false
        /// when disabled, when waiting for the interval, after a reconciliation-only pass, or when
        /// a scan has just finished.
        /// </summary>
        internal bool TickBudgeted(double budgetMs)
        {
            // Losing the player, the world or the enabled setting discards a partial scan. The
            // caches and _nextScanTime are kept, so resuming does not trigger an instant rescan.
            if (!_config.Enabled.Value ||
                _database.WorldUid == 0L ||
                Player.m_localPlayer == null)
            {
                ResetActiveScan();
                return false;
            }

            if (_scanWorldUid != _database.WorldUid)
            {
                _scanWorldUid = _database.WorldUid;
                ResetActiveScan();
            }

            long started = DiscoveryWorkBudget.Start();

            if (!_scanInProgress)
            {
                if (Time.unscaledTime < _nextScanTime)
                {
                    return false;
                }

                // With every known type confirmed there is nothing left to discover. Each interval
                // then only re-aligns the confirmed records to native pins and never enters the
                // phases.
                if (AllKnownTraderTypesConfirmed())
                {
                    int purged = 0;
                    int repaired = ReconcileConfirmedTraderPositionsFromNativePins(ref purged);
                    // The interval has a floor of 1 second. A configured 0.2 gives a pass every 1
                    // s, and a configured 10 gives one every 10 s.
                    _nextScanTime =
                        Time.unscaledTime +
                        Mathf.Max(1.0f, _config.StaticDiscoveryInterval.Value);

                    if (_config.DebugLogging.Value && _config.VerboseRuntimeLogging.Value &&
                        (repaired > 0 || purged > 0))
                    {
                        _log.LogInfo(
                            "Trader reconciliation corrected " +
                            repaired.ToString() +
                            " confirmed trader position(s) from native Valheim pins and purged " +
                            purged.ToString() +
                            " stale candidate marker(s).");
                    }

                    return false;
                }

                // BeginScan sets the next scan time at the start, so the interval runs from scan
                // start, not from scan end.
                BeginScan();

                // Taking a scene snapshot in BeginScan can use up the budget on its own. In that
                // case phase work waits for the next call.
                if (DiscoveryWorkBudget.Expired(started, budgetMs))
                {
                    return true;
                }
            }

            int work = 0;

            // The budget is checked after each item, never before it. Every call that enters a
            // phase with items left processes at least one, so a scan always makes progress even
            // under a tiny budget.
            while (_scanPhase < 4)
            {
                if (_scanPhase == 0)
                {
                    Location[] locations = _cachedLocations ?? new Location[0];
                    while (_scanCursor < locations.Length)
                    {
                        ProcessCampLocation(locations[_scanCursor++]);
                        work++;
                        if (DiscoveryWorkBudget.Expired(started, budgetMs))
                        {
                            return true;
                        }
                    }

                    // Each phase change resets the cursor to 0 so the next phase starts at the
                    // beginning of its own collection.
                    _scanPhase = 1;
                    _scanCursor = 0;
                }
                else if (_scanPhase == 1)
                {
                    while (_scanCursor < _scanPins.Count)
                    {
                        ProcessNativePin(_scanPins[_scanCursor++]);
                        work++;
                        if (DiscoveryWorkBudget.Expired(started, budgetMs))
                        {
                            return true;
                        }
                    }

                    _scanPhase = 2;
                    _scanCursor = 0;
                }
                else if (_scanPhase == 2)
                {
                    Trader[] traders = _cachedTraders ?? new Trader[0];
                    while (_scanCursor < traders.Length)
                    {
                        ProcessLoadedTrader(traders[_scanCursor++]);
                        work++;
                        if (DiscoveryWorkBudget.Expired(started, budgetMs))
                        {
                            return true;
                        }
                    }

                    _scanPhase = 3;
                    _scanCursor = 0;
                }
                else
                {
                    while (_scanCursor < _scanCamps.Count)
                    {
                        ProcessCandidateCamp(_scanCamps[_scanCursor++]);
                        work++;
                        if (DiscoveryWorkBudget.Expired(started, budgetMs))
                        {
                            return true;
                        }
                    }

                    _scanPhase = 4;
                }
            }

            if (_config.DebugLogging.Value &&
                _config.VerboseRuntimeLogging.Value &&
                (_scanConfirmed > 0 || _scanCandidates > 0 || _scanPurged > 0))
            {
                _log.LogInfo(
                    "Trader discovery confirmed " +
                    _scanConfirmed.ToString() +
                    " trader(s), remembered/confirmed " +
                    _scanCandidates.ToString() +
                    " encountered candidate camp(s), and purged " +
                    _scanPurged.ToString() +
                    " stale same-type candidate marker(s).");
            }

            // Only a scan that finishes clears its state here. An interrupted scan returned
            // earlier with its phase and cursor intact.
            ResetActiveScan();
            return false;
        }

        private void BeginScan()
        {
            // The same 1 second floor as the reconciliation path.
            _nextScanTime =
                Time.unscaledTime +
                Mathf.Max(1.0f, _config.StaticDiscoveryInterval.Value);

            _scanCenter = Player.m_localPlayer.transform.position;
            // The radius has a 5 unit floor and is stored squared for WithinHorizontalRadius. For
            // example, a configured 3 becomes 5, giving 25.
            float radius = Mathf.Max(5.0f, _config.StructureDiscoveryRadius.Value);
            _scanRadiusSq = radius * radius;
            _scanCamps.Clear();
            _scanPins.Clear();
            _scanConfirmed = 0;
            _scanCandidates = 0;
            _scanPurged = 0;
            _scanCursor = 0;
            _scanPhase = 0;

            // Refreshes at most one snapshot per scan, so a scan may use a trader or location
            // snapshot taken on an earlier scan.
            RefreshOneSceneCacheIfNeeded(_scanCenter);

            Minimap map = Minimap.instance;
            if (map != null && PinsField != null)
            {
                try
                {
                    var pins = PinsField.GetValue(map) as List<Minimap.PinData>;
                    if (pins != null)
                    {
                        // The pin references are copied into a separate list, so later changes to
                        // the minimap's own list do not shift indices while phase 1 walks it
                        // across several calls.
                        _scanPins.AddRange(pins);
                    }
                }
                catch
                {
                }
            }

            _scanInProgress = true;
        }

        /// <summary>
        /// Phase 0 step. It keeps only live camp locations that lie within the frozen horizontal
        /// radius of the scan center, that MayReveal allows, and whose prefab TraderIdentity maps
        /// to a trader type.
        /// </summary>
        private void ProcessCampLocation(Location location)
        {
            if (location == null || location.gameObject == null)
            {
                return;
            }

            Vector3 campPosition = location.transform.position;
            if (!WithinHorizontalRadius(_scanCenter, campPosition, _scanRadiusSq) ||
                !MayReveal(campPosition))
            {
                return;
            }

            string prefab = TraderIdentity.GetPrefabName(location.gameObject);
            string type, displayName, possibleDisplayName;
            if (!TraderIdentity.TryFromLocationPrefab(
                    prefab,
                    out type,
                    out displayName,
                    out possibleDisplayName))
            {
                return;
            }

            _scanCamps.Add(new TraderCampObservation
            {
                TraderType = type,
                DisplayName = displayName,
                PossibleDisplayName = possibleDisplayName,
                PrefabName = prefab,
                Position = campPosition
            });
        }

        /// <summary>
        /// Phase 1 step. Native pins are not limited by the scan radius or by MayReveal, so a
        /// trader pin anywhere on the map can confirm or move a record.
        /// </summary>
        private void ProcessNativePin(Minimap.PinData pin)
        {
            string type, displayName;
            if (!TraderIdentity.TryFromNativePin(pin, out type, out displayName))
            {
                return;
            }

            // A generic trader pin is attributed to the trader camp location
            // found next to it; without such a camp it is ignored.
            if (string.Equals(type, "generic", System.StringComparison.OrdinalIgnoreCase))
            {
                // The search uses only the cached location snapshot. It returns the first trader
                // camp within 96 horizontal units in cache order, not the nearest one.
                string inferred = InferTraderTypeNear(pin.m_pos, 96.0f);
                if (string.IsNullOrEmpty(inferred))
                {
                    return;
                }

                type = inferred;
                displayName = TraderIdentity.GetDisplayName(type);
            }

            // Goes through ConfirmTraderFromNativePin, so a pin can move an existing confirmed
            // record to its own position.
            if (ConfirmTraderFromNativePin(
                    type,
                    displayName,
                    pin.m_pos,
                    ref _scanPurged))
            {
                _scanConfirmed++;
            }
        }

        /// <summary>
        /// Phase 2 step. Loaded traders are checked against MayReveal but not the scan radius, so
        /// any trader in the snapshot on explored map counts.
        /// </summary>
        private void ProcessLoadedTrader(Trader trader)
        {
            if (trader == null || trader.gameObject == null)
            {
                return;
            }

            string type, displayName;
            if (!TraderIdentity.TryFromTraderObject(trader, out type, out displayName))
            {
                return;
            }

            Vector3 position = trader.transform.position;
            if (!MayReveal(position))
            {
                return;
            }

            // Uses ConfirmTrader, not the native-pin path. A loaded trader only creates a missing
            // confirmed record and never moves an existing one.
            if (ConfirmTrader(
                    type,
                    displayName,
                    position,
                    ref _scanPurged))
            {
                _scanConfirmed++;
            }
        }

        /// <summary>
        /// Phase 3 step. It is skipped for types that already have a confirmed record, so
        /// candidates exist only for unconfirmed types.
        /// </summary>
        private void ProcessCandidateCamp(TraderCampObservation camp)
        {
            if (camp == null || string.IsNullOrEmpty(camp.TraderType) ||
                HasConfirmedTrader(camp.TraderType))
            {
                return;
            }

            // The marker uses the candidate subtype and the camp's possible display name. Its key
            // comes from type, prefab and position, so the same camp yields the same key on every
            // scan. A null result is not counted.
            if (_database.AddPointObservation(
                    TraderIdentity.CandidateSubtype(camp.TraderType),
                    camp.PossibleDisplayName,
                    camp.Position,
                    "wayfinder:trader",
                    WayfinderPinCategory.Trader,
                    WayfinderPinSource.InteractionDiscovery,
                    BuildCandidateKey(camp.TraderType, camp.PrefabName, camp.Position)) != null)
            {
                _scanCandidates++;
            }
        }

        /// <summary>
        /// Clears only the state of the current scan. The caches, the world uids and _nextScanTime
        /// are kept.
        /// </summary>
        private void ResetActiveScan()
        {
            _scanInProgress = false;
            _scanPhase = 0;
            _scanCursor = 0;
            _scanCamps.Clear();
            _scanPins.Clear();
        }

        private void RefreshOneSceneCacheIfNeeded(Vector3 center)
        {
            // A new world drops both snapshots and their timers, so nothing from the previous
            // world is scanned.
            if (_cacheWorldUid != _database.WorldUid)
            {
                _cacheWorldUid = _database.WorldUid;
                _cachedLocations = new Location[0];
                _cachedTraders = new Trader[0];
                _locationCacheInitialized = false;
                _traderCacheInitialized = false;
                _refreshTraderNext = false;
                _nextLocationCacheRefresh = 0.0f;
                _nextTraderCacheRefresh = 0.0f;
            }

            // Snapshots expire after four scan intervals, with a 15 second floor. An interval of 5
            // gives 20 s, and an interval of 2 gives 15 s.
            float refreshInterval = Mathf.Max(
                15.0f,
                _config.StaticDiscoveryInterval.Value * 4.0f);

            float lx = center.x - _locationCacheCenter.x;
            float lz = center.z - _locationCacheCenter.z;
            // Distance is compared squared and on the horizontal plane only. Moving 60 along x and
            // 60 along z gives 7200, which stays under 6400? No: 7200 is at least 6400, so it
            // triggers a refresh.
            bool movedFarEnoughForLocations = (lx * lx + lz * lz) >= (80.0f * 80.0f);
            bool needsLocationRefresh =
                !_locationCacheInitialized ||
                _cachedLocations == null ||
                Time.unscaledTime >= _nextLocationCacheRefresh ||
                movedFarEnoughForLocations;

            float tx = center.x - _traderCacheCenter.x;
            float tz = center.z - _traderCacheCenter.z;
            bool movedFarEnoughForTraders = (tx * tx + tz * tz) >= (80.0f * 80.0f);
            bool needsTraderRefresh =
                !_traderCacheInitialized ||
                _cachedTraders == null ||
                Time.unscaledTime >= _nextTraderCacheRefresh ||
                movedFarEnoughForTraders;

            // When both are due, only one is refreshed. The other stays due and is taken on the
            // next BeginScan. On the first scan of a world the flag is false, so locations are
            // taken first and phase 2 finds no traders until the following scan.
            if (needsLocationRefresh && needsTraderRefresh)
            {
                // Never walk the two runtime registries in the same call.
                // Alternate which one is refreshed first.
                if (_refreshTraderNext)
                {
                    _cachedTraders = LiveDiscoveryRegistry.SnapshotTraders();
                    _traderCacheInitialized = true;
                    _traderCacheCenter = center;
                    _nextTraderCacheRefresh = Time.unscaledTime + refreshInterval;
                }
                else
                {
                    _cachedLocations = LiveDiscoveryRegistry.SnapshotLocations();
                    _locationCacheInitialized = true;
                    _locationCacheCenter = center;
                    _nextLocationCacheRefresh = Time.unscaledTime + refreshInterval;
                }

                // Flipped only in the case where both are due, so alternating between the two
                // keeps either snapshot from being starved.
                _refreshTraderNext = !_refreshTraderNext;
                return;
            }

            // A single due snapshot is refreshed without touching the alternation flag.
            if (needsLocationRefresh)
            {
                _cachedLocations = LiveDiscoveryRegistry.SnapshotLocations();
                _locationCacheInitialized = true;
                _locationCacheCenter = center;
                _nextLocationCacheRefresh = Time.unscaledTime + refreshInterval;
                return;
            }

            if (needsTraderRefresh)
            {
                _cachedTraders = LiveDiscoveryRegistry.SnapshotTraders();
                _traderCacheInitialized = true;
                _traderCacheCenter = center;
                _nextTraderCacheRefresh = Time.unscaledTime + refreshInterval;
            }
        }

        /// <summary>
        /// The set of known types is fixed at these three. Any record with a type's confirmed
        /// subtype counts, whatever its source.
        /// </summary>
        private bool AllKnownTraderTypesConfirmed()
        {
            return HasConfirmedTrader("haldor") &&
                   HasConfirmedTrader("hildir") &&
                   HasConfirmedTrader("bogwitch");
        }

        /// <summary>
        /// Does the same filtering as phase 0 in one pass, but is centered on the player's current
        /// position instead of the frozen scan center. It dereferences Player.m_localPlayer without
        /// a null check.
        /// </summary>
        private List<TraderCampObservation> FindEncounteredTraderCamps()
        {
            var camps = new List<TraderCampObservation>();
            Vector3 center = Player.m_localPlayer.transform.position;
            float radius = Mathf.Max(5.0f, _config.StructureDiscoveryRadius.Value);
            float radiusSq = radius * radius;

            foreach (Location location in _cachedLocations)
            {
                if (location == null || location.gameObject == null)
                {
                    continue;
                }

                Vector3 pos = location.transform.position;
                if (!WithinHorizontalRadius(center, pos, radiusSq) ||
                    !MayReveal(pos))
                {
                    continue;
                }

                string prefab = TraderIdentity.GetPrefabName(location.gameObject);
                string type, displayName, possibleDisplayName;
                if (!TraderIdentity.TryFromLocationPrefab(
                        prefab,
                        out type,
                        out displayName,
                        out possibleDisplayName))
                {
                    continue;
                }

                camps.Add(new TraderCampObservation
                {
                    TraderType = type,
                    DisplayName = displayName,
                    PossibleDisplayName = possibleDisplayName,
                    PrefabName = prefab,
                    Position = pos
                });
            }

            return camps;
        }

        /// <summary>
        /// One-pass form of phase 1. It reads the live minimap list directly instead of a copy and
        /// returns how many pins created or moved a confirmed record.
        /// </summary>
        private int ConfirmFromVanillaPins(ref int purged)
        {
            Minimap map = Minimap.instance;
            if (map == null || PinsField == null)
            {
                return 0;
            }

            List<Minimap.PinData> pins = null;
            try
            {
                pins = PinsField.GetValue(map) as List<Minimap.PinData>;
            }
            catch
            {
            }

            if (pins == null)
            {
                return 0;
            }

            int confirmed = 0;
            for (int index = 0; index < pins.Count; index++)
            {
                Minimap.PinData pin = pins[index];
                string type, displayName;
                if (!TraderIdentity.TryFromNativePin(pin, out type, out displayName))
                {
                    continue;
                }

                if (string.Equals(type, "generic", System.StringComparison.OrdinalIgnoreCase))
                {
                    string inferred = InferTraderTypeNear(pin.m_pos, 96.0f);
                    if (string.IsNullOrEmpty(inferred))
                    {
                        continue;
                    }

                    type = inferred;
                    displayName = TraderIdentity.GetDisplayName(type);
                }

                if (ConfirmTraderFromNativePin(type, displayName, pin.m_pos, ref purged))
                {
                    confirmed++;
                }
            }

            return confirmed;
        }

        /// <summary>
        /// One-pass form of phase 2 over the cached trader snapshot, returning the number of new
        /// confirmations.
        /// </summary>
        private int ConfirmFromLoadedTraders(
            List<TraderCampObservation> camps,
            ref int purged)
        {
            Trader[] traders = _cachedTraders;
            int confirmed = 0;
            for (int index = 0; index < traders.Length; index++)
            {
                Trader trader = traders[index];
                if (trader == null || trader.gameObject == null)
                {
                    continue;
                }

                string type, displayName;
                if (!TraderIdentity.TryFromTraderObject(trader, out type, out displayName))
                {
                    continue;
                }

                Vector3 pos = trader.transform.position;
                if (!MayReveal(pos))
                {
                    continue;
                }

                if (ConfirmTrader(type, displayName, pos, ref purged))
                {
                    confirmed++;
                }
            }

            return confirmed;
        }

        /// <summary>
        /// Unlike phase 1, a generic pin here is resolved against confirmed database records within
        /// 128 units, not against camp locations. This pass therefore works even when the location
        /// snapshot is empty.
        /// </summary>
        private int ReconcileConfirmedTraderPositionsFromNativePins(ref int purged)
        {
            Minimap map = Minimap.instance;
            if (map == null || PinsField == null)
            {
                return 0;
            }

            List<Minimap.PinData> pins = null;
            try
            {
                pins = PinsField.GetValue(map) as List<Minimap.PinData>;
            }
            catch
            {
            }

            if (pins == null)
            {
                return 0;
            }

            int repaired = 0;
            for (int index = 0; index < pins.Count; index++)
            {
                Minimap.PinData pin = pins[index];
                string type, displayName;
                if (!TraderIdentity.TryFromNativePin(pin, out type, out displayName))
                {
                    continue;
                }

                if (string.Equals(type, "generic", System.StringComparison.OrdinalIgnoreCase))
                {
                    type = InferConfirmedTraderTypeNear(pin.m_pos, 128.0f);
                    if (string.IsNullOrEmpty(type))
                    {
                        continue;
                    }

                    displayName = TraderIdentity.GetDisplayName(type);
                }

                if (ConfirmTraderFromNativePin(type, displayName, pin.m_pos, ref purged))
                {
                    // Counts pins that created a confirmed record or moved an existing one.
                    repaired++;
                }
            }

            return repaired;
        }

        /// <summary>
        /// Treats the native pin as the true position. A missing confirmed record is created
        /// through ConfirmTrader, while an existing one is re-synced. Candidate markers of the type
        /// are purged in both cases.
        /// </summary>
        private bool ConfirmTraderFromNativePin(
            string traderType,
            string displayName,
            Vector3 position,
            ref int purged)
        {
            if (string.IsNullOrEmpty(traderType))
            {
                return false;
            }

            WayfinderPinRecord confirmed = FindConfirmedTraderRecord(traderType);
            if (confirmed == null)
            {
                return ConfirmTrader(
                    traderType,
                    displayName,
                    position,
                    ref purged);
            }

            // An existing confirmed trader record is moved to the native pin's
            // position rather than added again.
            bool changed = SynchronizeConfirmedTraderPosition(
                confirmed,
                traderType,
                position);
            purged += PurgeCandidateMarkers(traderType);
            return changed;
        }

        /// <summary>
        /// A record counts as changed if its position differs by more than 0.1 horizontally
        /// (squared radius 0.01) or 0.1 vertically, or if its first cluster member is missing,
        /// null, keyed differently or positioned differently. Only a changed record is written back
        /// through AddOrUpdate. Example: a record at (100, 30, 200) with a pin at (100.04, 30, 200)
        /// keeps key "traderconfirmed:haldor@1000:300:2000" and is not rewritten.
        /// </summary>
        private bool SynchronizeConfirmedTraderPosition(
            WayfinderPinRecord record,
            string traderType,
            Vector3 authoritativePosition)
        {
            if (record == null)
            {
                return false;
            }

            string expectedKey = BuildConfirmedKey(traderType, authoritativePosition);
            bool changed =
                !WithinHorizontalRadius(record.Position, authoritativePosition, 0.01f) ||
                Mathf.Abs(record.Position.y - authoritativePosition.y) > 0.1f;

            if (record.members == null)
            {
                record.members = new List<WayfinderClusterMember>();
                changed = true;
            }

            // Only the first cluster member is kept in line with the position. Any further members
            // are left as they are.
            if (record.members.Count == 0)
            {
                record.members.Add(new WayfinderClusterMember(
                    expectedKey,
                    authoritativePosition));
                changed = true;
            }
            else
            {
                WayfinderClusterMember member = record.members[0];
                if (member == null)
                {
                    record.members[0] = new WayfinderClusterMember(
                        expectedKey,
                        authoritativePosition);
                    changed = true;
                }
                else
                {
                    if (!string.Equals(member.key, expectedKey, System.StringComparison.Ordinal))
                    {
                        changed = true;
                    }

                    if (!WithinHorizontalRadius(member.Position, authoritativePosition, 0.01f) ||
                        Mathf.Abs(member.Position.y - authoritativePosition.y) > 0.1f)
                    {
                        changed = true;
                    }

                    // The member is overwritten in place even when every difference is within
                    // tolerance. It is persisted only if something crossed the tolerance.
                    member.key = expectedKey;
                    member.x = authoritativePosition.x;
                    member.y = authoritativePosition.y;
                    member.z = authoritativePosition.z;
                }
            }

            if (!changed)
            {
                return false;
            }

            record.Position = authoritativePosition;
            _database.AddOrUpdate(record);
            return true;
        }

        /// <summary>
        /// Returns the first Trader record in database order whose subtype matches the type's
        /// confirmed subtype, compared case-insensitively. Records whose subtype ends in
        /// ":candidate" are skipped.
        /// </summary>
        private WayfinderPinRecord FindConfirmedTraderRecord(string traderType)
        {
            IReadOnlyList<WayfinderPinRecord> records = _database.Records;
            string confirmedSubtype = TraderIdentity.ConfirmedSubtype(traderType);

            for (int index = 0; index < records.Count; index++)
            {
                WayfinderPinRecord record = records[index];
                if (record == null ||
                    record.category != WayfinderPinCategory.Trader)
                {
                    continue;
                }

                string subtype = record.subtype ?? string.Empty;
                if (subtype.EndsWith(":candidate", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.Equals(
                        record.subtype,
                        confirmedSubtype,
                        System.StringComparison.OrdinalIgnoreCase))
                {
                    return record;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the nearest confirmed record of a known type within the radius. Each hit shrinks
        /// radiusSq, and ties go to the later record. With haldor 50 units away and hildir 30 units
        /// away at radius 128, the result is "hildir". It returns an empty string when nothing is
        /// in range.
        /// </summary>
        private string InferConfirmedTraderTypeNear(Vector3 position, float radius)
        {
            IReadOnlyList<WayfinderPinRecord> records = _database.Records;
            float radiusSq = radius * radius;
            string bestType = string.Empty;

            for (int index = 0; index < records.Count; index++)
            {
                WayfinderPinRecord record = records[index];
                if (record == null ||
                    record.category != WayfinderPinCategory.Trader)
                {
                    continue;
                }

                string subtype = record.subtype ?? string.Empty;
                if (subtype.EndsWith(":candidate", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string traderType = string.Empty;
                if (string.Equals(subtype, TraderIdentity.ConfirmedSubtype("haldor"), System.StringComparison.OrdinalIgnoreCase))
                {
                    traderType = "haldor";
                }
                else if (string.Equals(subtype, TraderIdentity.ConfirmedSubtype("hildir"), System.StringComparison.OrdinalIgnoreCase))
                {
                    traderType = "hildir";
                }
                else if (string.Equals(subtype, TraderIdentity.ConfirmedSubtype("bogwitch"), System.StringComparison.OrdinalIgnoreCase))
                {
                    traderType = "bogwitch";
                }

                if (string.IsNullOrEmpty(traderType))
                {
                    continue;
                }

                float dx = record.Position.x - position.x;
                float dz = record.Position.z - position.z;
                float distSq = dx * dx + dz * dz;
                if (distSq <= radiusSq)
                {
                    radiusSq = distSq;
                    bestType = traderType;
                }
            }

            return bestType;
        }

        /// <summary>
        /// Never creates a second confirmed record for a type. When one already exists it only
        /// purges that type's candidates. A null result from the database leaves the candidates in
        /// place and returns false.
        /// </summary>
        private bool ConfirmTrader(
            string traderType,
            string displayName,
            Vector3 position,
            ref int purged)
        {
            if (string.IsNullOrEmpty(traderType))
            {
                return false;
            }

            if (HasConfirmedTrader(traderType))
            {
                purged += PurgeCandidateMarkers(traderType);
                return false;
            }

            string subtype = TraderIdentity.ConfirmedSubtype(traderType);
            // An empty display name falls back to the type's default name from TraderIdentity.
            string name = string.IsNullOrEmpty(displayName)
                ? TraderIdentity.GetDisplayName(traderType)
                : displayName;

            WayfinderPinRecord record = _database.AddPointObservation(
                subtype,
                name,
                position,
                "wayfinder:trader",
                WayfinderPinCategory.Trader,
                WayfinderPinSource.InteractionDiscovery,
                BuildConfirmedKey(traderType, position));

            if (record == null)
            {
                return false;
            }

            purged += PurgeCandidateMarkers(traderType);
            return true;
        }

        /// <summary>
        /// Matches records with the confirmed subtype from any source, so a Manual or Imported
        /// record with that subtype also stops discovery for the type.
        /// </summary>
        private bool HasConfirmedTrader(string traderType)
        {
            IReadOnlyList<WayfinderPinRecord> records = _database.Records;
            string subtype = TraderIdentity.ConfirmedSubtype(traderType);

            for (int index = 0; index < records.Count; index++)
            {
                WayfinderPinRecord record = records[index];
                if (record != null &&
                    record.category == WayfinderPinCategory.Trader &&
                    string.Equals(record.subtype, subtype, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes only automatically placed candidate markers of the given type. Manual, Imported
        /// and Vanilla records are kept. Ids are gathered in a first pass and removed in a second,
        /// so no Remove call happens while Records is being indexed.
        /// </summary>
        private int PurgeCandidateMarkers(string traderType)
        {
            List<string> candidateIds = new List<string>();
            IReadOnlyList<WayfinderPinRecord> records = _database.Records;
            string candidateSubtype = TraderIdentity.CandidateSubtype(traderType);

            for (int index = 0; index < records.Count; index++)
            {
                WayfinderPinRecord record = records[index];
                if (record == null ||
                    record.category != WayfinderPinCategory.Trader ||
                    record.source == WayfinderPinSource.Manual ||
                    record.source == WayfinderPinSource.Imported ||
                    record.source == WayfinderPinSource.Vanilla ||
                    !string.Equals(
                        record.subtype,
                        candidateSubtype,
                        System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                candidateIds.Add(record.id);
            }

            int removed = 0;
            for (int index = 0; index < candidateIds.Count; index++)
            {
                if (_database.Remove(candidateIds[index], false))
                {
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>
        /// Returns the first camp in snapshot order that lies within the horizontal radius and maps
        /// to a trader type, not the nearest one. It returns an empty string when none qualifies.
        /// </summary>
        private string InferTraderTypeNear(Vector3 position, float radius)
        {
            Location[] locations = _cachedLocations;
            float radiusSq = radius * radius;

            foreach (Location location in locations)
            {
                if (location == null || location.gameObject == null)
                {
                    continue;
                }

                Vector3 pos = location.transform.position;
                if (!WithinHorizontalRadius(position, pos, radiusSq))
                {
                    continue;
                }

                string type, displayName, possibleDisplayName;
                if (TraderIdentity.TryFromLocationPrefab(
                        TraderIdentity.GetPrefabName(location.gameObject),
                        out type,
                        out displayName,
                        out possibleDisplayName))
                {
                    return type;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the nearest camp of the given type within the radius, with ties going to the
        /// later camp. It returns null for a null list or when no camp qualifies.
        /// </summary>
        private static TraderCampObservation FindNearestCamp(
            List<TraderCampObservation> camps,
            string traderType,
            Vector3 position,
            float radius)
        {
            if (camps == null)
            {
                return null;
            }

            float radiusSq = radius * radius;
            TraderCampObservation best = null;

            for (int index = 0; index < camps.Count; index++)
            {
                TraderCampObservation camp = camps[index];
                if (camp == null ||
                    !string.Equals(camp.TraderType, traderType, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                float dx = camp.Position.x - position.x;
                float dz = camp.Position.z - position.z;
                float distSq = dx * dx + dz * dz;
                if (distSq <= radiusSq)
                {
                    radiusSq = distSq;
                    best = camp;
                }
            }

            return best;
        }

        /// <summary>
        /// With ScanUnexploredAreas on, every position qualifies. Otherwise the minimap's explored
        /// state decides, and a missing map, a missing method, a non-bool result or an exception
        /// all hide the position instead of revealing it.
        /// </summary>
        private bool MayReveal(Vector3 position)
        {
            if (_config.ScanUnexploredAreas.Value)
            {
                return true;
            }

            Minimap map = Minimap.instance;
            if (map == null || IsExploredMethod == null)
            {
                return false;
            }

            try
            {
                object result = IsExploredMethod.Invoke(map, new object[] { position });
                return result is bool && (bool)result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Position is stored in tenths of a unit. Type "haldor", prefab P and position (12.34,
        /// 5.0, -7.06) give "tradercandidate:haldor:P@123:50:-71".
        /// </summary>
        private static string BuildCandidateKey(
            string traderType,
            string prefabName,
            Vector3 position)
        {
            return "tradercandidate:" +
                   traderType + ":" +
                   prefabName + "@" +
                   Mathf.RoundToInt(position.x * 10.0f) + ":" +
                   Mathf.RoundToInt(position.y * 10.0f) + ":" +
                   Mathf.RoundToInt(position.z * 10.0f);
        }

        /// <summary>
        /// Leaves out the prefab, so the key depends only on type and position to 0.1 units.
        /// SynchronizeConfirmedTraderPosition rebuilds it whenever the position moves.
        /// </summary>
        private static string BuildConfirmedKey(
            string traderType,
            Vector3 position)
        {
            return "traderconfirmed:" +
                   traderType + "@" +
                   Mathf.RoundToInt(position.x * 10.0f) + ":" +
                   Mathf.RoundToInt(position.y * 10.0f) + ":" +
                   Mathf.RoundToInt(position.z * 10.0f);
        }

        /// <summary>
        /// Expects a squared radius, ignores height, and includes the boundary.
        /// </summary>
        private static bool WithinHorizontalRadius(Vector3 a, Vector3 b, float radiusSq)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz <= radiusSq;
        }

        /// <summary>
        /// Per-camp data captured in phase 0 and consumed in phase 3. Phase 3 labels markers with
        /// PossibleDisplayName, not DisplayName.
        /// </summary>
        private sealed class TraderCampObservation
        {
            internal string TraderType;
            internal string DisplayName;
            internal string PossibleDisplayName;
            internal string PrefabName;
            internal Vector3 Position;
        }
    }
}
