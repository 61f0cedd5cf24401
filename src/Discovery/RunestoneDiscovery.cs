/*
 * Finds runestones and Vegvisir stones near the local player on a timer and records them as
 * point-of-interest pins. TickBudgeted drives the work. It resets when the feature is off or there
 * is no world or player, cleans stored records once per world, and then starts a scan at most
 * every StaticDiscoveryInterval seconds. A scan fixes the player position and radius, refreshes at
 * most one of two cached arrays, then walks runestones (phase 0) and Vegvisirs (phase 1) with a
 * cursor, so a call can stop when its time budget runs out and the next call resumes there.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using CalneMex.Wayfinder.Core;
using CalneMex.Wayfinder.Icons;
using CalneMex.Wayfinder.Pins;
using UnityEngine;

namespace CalneMex.Wayfinder.Discovery
{
    internal sealed class RunestoneDiscovery
    {
        /// <summary>
        /// Resolved once by reflection. If Minimap has no IsExplored(Vector3), this is null, and
        /// MayReveal then refuses every position unless unexplored scanning is enabled.
        /// </summary>
        private static readonly MethodInfo IsExploredMethod = AccessTools.Method(typeof(Minimap), "IsExplored", new Type[] { typeof(Vector3) });
        private readonly ManualLogSource _log;
        private readonly WayfinderConfig _config;
        private readonly WayfinderPinDatabase _database;
        private float _nextScanTime;
        /// <summary>
        /// World uid whose stored records were last cleaned. The long.MinValue start forces one
        /// cleanup on the first tick in any world.
        /// </summary>
        private long _cleanedWorldUid = long.MinValue;
        private Vector3 _runestoneCacheCenter;
        private Vector3 _vegvisirCacheCenter;
        private float _nextRunestoneCacheRefresh;
        private float _nextVegvisirCacheRefresh;
        private bool _runestoneCacheInitialized;
        private bool _vegvisirCacheInitialized;
        /// <summary>
        /// When both caches are due at once, only one is refreshed per scan. This flag alternates
        /// which one, starting with runestones.
        /// </summary>
        private bool _refreshVegvisirNext;
        /// <summary>
        /// World uid the cached arrays belong to. A mismatch in RefreshOneSceneCacheIfNeeded
        /// empties both arrays and forces fresh snapshots.
        /// </summary>
        private long _cacheWorldUid = long.MinValue;
        private RuneStone[] _cachedRunestones = new RuneStone[0];
        private Vegvisir[] _cachedVegvisirs = new Vegvisir[0];

        /// <summary>
        /// Scan state lives in fields so a scan cut short by the budget resumes where it stopped.
        /// _scanPhase is 0 for runestones, 1 for Vegvisirs and 2 for done, and _scanCursor indexes
        /// the current phase's array.
        /// </summary>
        private bool _scanInProgress;
        private int _scanPhase;
        private int _scanCursor;
        private Vector3 _scanCenter;
        private float _scanRadiusSq;
        private int _scanRemembered;
        /// <summary>
        /// World uid of the scan in progress. A change abandons any half-finished scan.
        /// </summary>
        private long _scanWorldUid = long.MinValue;

        internal RunestoneDiscovery(ManualLogSource log, WayfinderConfig config, WayfinderPinDatabase database)
        {
            _log = log;
            _config = config;
            _database = database;
        }

        /// <summary>
        /// Entry point with a fixed 1000 ms budget. The result is discarded, so an unfinished scan
        /// continues on the next call.
        /// </summary>
        internal void Tick()
        {
            TickBudgeted(1000d);
        }

        /// <summary>
        /// Returns true when the budget expired with work left. Returns false when there is nothing
        /// to do, the next scan is not yet due, or a scan just finished.
        /// </summary>
        internal bool TickBudgeted(double budgetMs)
        {
            // A disabled switch, a world uid of 0 or a missing local player aborts any scan in
            // progress, so the next eligible call starts fresh instead of resuming stale state.
            if (!_config.Enabled.Value || !_config.RememberGeneratedStructures.Value || _database.WorldUid == 0L || Player.m_localPlayer == null)
            {
                ResetActiveScan();
                return false;
            }

            if (_scanWorldUid != _database.WorldUid)
            {
                _scanWorldUid = _database.WorldUid;
                ResetActiveScan();
            }

            long start = DiscoveryWorkBudget.Start();

            // Cleanup runs before the first scan in each world. The uid is recorded even if the
            // budget then expires, so cleanup is not repeated.
            if (_cleanedWorldUid != _database.WorldUid)
            {
                CleanupRememberedRunestones();
                _cleanedWorldUid = _database.WorldUid;
                if (DiscoveryWorkBudget.Expired(start, budgetMs)) return true;
            }

            if (!_scanInProgress)
            {
                // Measured in unscaled time, so changing the game's time scale does not delay or
                // speed up scans.
                if (Time.unscaledTime < _nextScanTime) return false;
                BeginScan();
                if (DiscoveryWorkBudget.Expired(start, budgetMs)) return true;
            }

            int processed = 0;
            // Phases run in order, and the budget is checked after every object. An early return
            // leaves _scanPhase and _scanCursor pointing at the next object to handle.
            while (_scanPhase < 2)
            {
                if (_scanPhase == 0)
                {
                    // The cached arrays are replaced only in BeginScan, so the cursor stays valid
                    // across resumed calls. The ?? fallback covers a null cache.
                    RuneStone[] stones = _cachedRunestones ?? new RuneStone[0];
                    while (_scanCursor < stones.Length)
                    {
                        RuneStone stone = stones[_scanCursor++];
                        processed++;
                        ProcessRunestone(stone);
                        if (DiscoveryWorkBudget.Expired(start, budgetMs)) return true;
                    }

                    _scanPhase = 1;
                    _scanCursor = 0;
                }
                else
                {
                    Vegvisir[] vegvisirs = _cachedVegvisirs ?? new Vegvisir[0];
                    while (_scanCursor < vegvisirs.Length)
                    {
                        Vegvisir vegvisir = vegvisirs[_scanCursor++];
                        processed++;
                        ProcessVegvisir(vegvisir);
                        if (DiscoveryWorkBudget.Expired(start, budgetMs)) return true;
                    }

                    _scanPhase = 2;
                }
            }

            // Logged once per finished scan, and only when both debug switches are on and
            // something was counted.
            if (_config.DebugLogging.Value && _config.VerboseRuntimeLogging.Value && _scanRemembered > 0)
            {
                _log.LogInfo("Runestone/Vegvisir discovery remembered/confirmed " + _scanRemembered + " stone(s).");
            }

            // Clearing the flag makes later calls wait for _nextScanTime, which BeginScan already
            // set at this scan's start.
            _scanInProgress = false;
            _scanCursor = 0;
            _scanPhase = 0;
            return false;
        }

        private void BeginScan()
        {
            // The next scan time counts from when this scan starts, not when it ends. The interval
            // is clamped to at least 1 s, so a setting of 0.2 still gives 1 s between scan starts.
            _nextScanTime = Time.unscaledTime + Mathf.Max(1.0f, _config.StaticDiscoveryInterval.Value);
            _scanCenter = Player.m_localPlayer.transform.position;
            // The radius is clamped to at least 5 units and squared once, so per-object checks
            // need no square root; a radius of 40 gives 1600.
            float radius = Mathf.Max(5.0f, _config.StructureDiscoveryRadius.Value);
            _scanRadiusSq = radius * radius;
            _scanRemembered = 0;

            // Refreshes at most one cached array per scan, which spreads snapshot cost across
            // scans.
            RefreshOneSceneCacheIfNeeded(_scanCenter);

            _scanCursor = 0;
            _scanPhase = 0;
            _scanInProgress = true;
        }

        private void ProcessRunestone(RuneStone stone)
        {
            if (stone == null || stone.gameObject == null) return;
            // Skips a RuneStone on an object that is, or sits under, a Vegvisir, so that stone is
            // recorded only in the Vegvisir phase.
            if (stone.GetComponent<Vegvisir>() != null || stone.GetComponentInParent<Vegvisir>() != null) return;

            Vector3 position = stone.transform.position;
            // The cheap distance check runs before MayReveal, which may invoke a method by
            // reflection.
            if (!WithinHorizontalRadius(_scanCenter, position, _scanRadiusSq)) return;
            if (!MayReveal(position)) return;

            string name = GetPrefabName(stone.gameObject);
            if (IsIgnoredStartStone(stone.transform, name)) return;
            // Only non-null results from the database count toward the debug summary.
            if (RememberRunestone(name, "Runestone", position) != null) _scanRemembered++;
        }

        private void ProcessVegvisir(Vegvisir vegvisir)
        {
            if (vegvisir == null || vegvisir.gameObject == null) return;

            Vector3 position = vegvisir.transform.position;
            if (!WithinHorizontalRadius(_scanCenter, position, _scanRadiusSq)) return;
            if (!MayReveal(position)) return;

            string name = GetPrefabName(vegvisir.gameObject);
            if (IsIgnoredStartStone(vegvisir.transform, name)) return;
            // Vegvisirs use the same key prefix and icon as runestones and differ only in the
            // subtype passed.
            if (RememberRunestone(name, "Vegvisir", position) != null) _scanRemembered++;
        }

        private void ResetActiveScan()
        {
            _scanInProgress = false;
            _scanPhase = 0;
            _scanCursor = 0;
        }

        /// <summary>
        /// A cache is due when it was never filled or is null, when its refresh time has passed, or
        /// when the player is 64 or more horizontal units from where it was filled. For example,
        /// moving from (0,0) to (50,40) gives 2500+1600=4100, which is at least 4096, so the cache
        /// is due.
        /// </summary>
        private void RefreshOneSceneCacheIfNeeded(Vector3 center)
        {
            // A world change empties both arrays and clears the initialized flags. The old centers
            // are left as they are because those flags already force a refresh.
            if (_cacheWorldUid != _database.WorldUid)
            {
                _cacheWorldUid = _database.WorldUid;
                _cachedRunestones = new RuneStone[0];
                _cachedVegvisirs = new Vegvisir[0];
                _runestoneCacheInitialized = false;
                _vegvisirCacheInitialized = false;
                _refreshVegvisirNext = false;
                _nextRunestoneCacheRefresh = 0.0f;
                _nextVegvisirCacheRefresh = 0.0f;
            }

            // The refresh interval is three scan intervals with a floor of 12 s: a 5 s scan
            // interval gives 15 s, and a 2 s one gives 12 s.
            float interval = Mathf.Max(12.0f, _config.StaticDiscoveryInterval.Value * 3.0f);
            float runeDx = center.x - _runestoneCacheCenter.x;
            float runeDz = center.z - _runestoneCacheCenter.z;
            bool movedRune = runeDx * runeDx + runeDz * runeDz >= 64.0f * 64.0f;
            bool runeNeeded = !_runestoneCacheInitialized || _cachedRunestones == null || Time.unscaledTime >= _nextRunestoneCacheRefresh || movedRune;
            float vegDx = center.x - _vegvisirCacheCenter.x;
            float vegDz = center.z - _vegvisirCacheCenter.z;
            bool movedVeg = vegDx * vegDx + vegDz * vegDz >= 64.0f * 64.0f;
            bool vegNeeded = !_vegvisirCacheInitialized || _cachedVegvisirs == null || Time.unscaledTime >= _nextVegvisirCacheRefresh || movedVeg;

            // When both caches are due, only one snapshot is taken now and the other keeps its old
            // contents until a later scan. The alternating flag keeps either cache from starving.
            if (runeNeeded && vegNeeded)
            {
                if (_refreshVegvisirNext)
                {
                    _cachedVegvisirs = LiveDiscoveryRegistry.SnapshotVegvisirs();
                    _vegvisirCacheInitialized = true;
                    _vegvisirCacheCenter = center;
                    _nextVegvisirCacheRefresh = Time.unscaledTime + interval;
                }
                else
                {
                    _cachedRunestones = LiveDiscoveryRegistry.SnapshotRunestones();
                    _runestoneCacheInitialized = true;
                    _runestoneCacheCenter = center;
                    _nextRunestoneCacheRefresh = Time.unscaledTime + interval;
                }
                _refreshVegvisirNext = !_refreshVegvisirNext;
                return;
            }

            if (runeNeeded)
            {
                _cachedRunestones = LiveDiscoveryRegistry.SnapshotRunestones();
                _runestoneCacheInitialized = true;
                _runestoneCacheCenter = center;
                _nextRunestoneCacheRefresh = Time.unscaledTime + interval;
            }
            else if (vegNeeded)
            {
                _cachedVegvisirs = LiveDiscoveryRegistry.SnapshotVegvisirs();
                _vegvisirCacheInitialized = true;
                _vegvisirCacheCenter = center;
                _nextVegvisirCacheRefresh = Time.unscaledTime + interval;
            }
        }

        /// <summary>
        /// Among point-of-interest records not from the Manual, Imported or Vanilla sources, it
        /// removes those whose subtype plus display name matches a boss-guidance runestone name.
        /// Runestone-like records without the runestone icon key get that key set and are saved
        /// back.
        /// </summary>
        private void CleanupRememberedRunestones()
        {
            IReadOnlyList<WayfinderPinRecord> records = _database.Records;
            if (records == null || records.Count == 0) return;

            List<string> bossRemove = new List<string>();
            List<WayfinderPinRecord> repair = new List<WayfinderPinRecord>();

            for (int i = 0; i < records.Count; i++)
            {
                WayfinderPinRecord record = records[i];
                if (record == null) continue;
                if (record.category != WayfinderPinCategory.PointOfInterest) continue;
                if (record.source == WayfinderPinSource.Manual || record.source == WayfinderPinSource.Imported || record.source == WayfinderPinSource.Vanilla) continue;

                // Subtype and display name are joined with a space, so a match in either field
                // counts. Null fields become empty.
                string identity = (record.subtype ?? string.Empty) + " " + (record.displayName ?? string.Empty);

                // Boss-guidance is checked first, so a record is removed even if it also looks
                // like a runestone.
                if (WayfinderIconPolicy.IsBossGuidanceRunestoneName(identity))
                {
                    bossRemove.Add(record.id);
                    continue;
                }

                if (string.Equals(record.iconKey, "wayfinder:runestone", StringComparison.OrdinalIgnoreCase) || WayfinderIconPolicy.IsRunestoneName(identity))
                {
                    if (!string.Equals(record.iconKey, "wayfinder:runestone", StringComparison.OrdinalIgnoreCase))
                    {
                        record.iconKey = "wayfinder:runestone";
                        repair.Add(record);
                    }
                }
            }

            // Removals and repairs are applied only after the loop, so Remove and AddOrUpdate are
            // not called while the records list is being walked.
            for (int i = 0; i < bossRemove.Count; i++)
            {
                _database.Remove(bossRemove[i], false);
            }

            for (int i = 0; i < repair.Count; i++)
            {
                _database.AddOrUpdate(repair[i]);
            }

            if (_config.DebugLogging.Value)
            {
                if (bossRemove.Count > 0 || repair.Count > 0)
                {
                    _log.LogInfo("Runestone cleanup removed " + bossRemove.Count + " boss-guidance marker(s) and repaired " +
                        repair.Count + " runestone icon record(s).");
                }
            }
        }

        /// <summary>
        /// Each coordinate is rounded to tenths for the key. A stone named Foo at (12.34, 5.0,
        /// -7.06) gives runestone:Foo@123:50:-71, so repeated sightings of the same stone produce
        /// the same key.
        /// </summary>
        private WayfinderPinRecord RememberRunestone(string prefabName, string subtype, Vector3 position)
        {
            string key = "runestone:" + prefabName + "@" + Mathf.RoundToInt(position.x * 10.0f) + ":" +
                Mathf.RoundToInt(position.y * 10.0f) + ":" + Mathf.RoundToInt(position.z * 10.0f);

            // An empty prefab name falls back to Vegvisir or Runestone, chosen from the subtype
            // compared case-insensitively.
            return _database.AddPointObservation(
                !string.IsNullOrEmpty(prefabName) ? prefabName : (string.Equals(subtype, "Vegvisir", StringComparison.OrdinalIgnoreCase) ? "Vegvisir" : "Runestone"),
                subtype,
                position,
                "wayfinder:runestone",
                WayfinderPinCategory.PointOfInterest,
                WayfinderPinSource.InteractionDiscovery,
                key);
        }

        /// <summary>
        /// Returns true, meaning skip, for a null transform. It also returns true when the prefab
        /// name, or the name of the object or any of up to 15 ancestors, matches a boss-guidance
        /// runestone name. The walk stops after 16 transforms or at the hierarchy root.
        /// </summary>
        private static bool IsIgnoredStartStone(Transform transform, string prefabName)
        {
            if (transform == null) return true;
            if (WayfinderIconPolicy.IsBossGuidanceRunestoneName(prefabName)) return true;

            Transform current = transform;
            for (int i = 0; current != null && i < 16; i++, current = current.parent)
            {
                string name = current.gameObject == null ? string.Empty : current.gameObject.name;
                if (WayfinderIconPolicy.IsBossGuidanceRunestoneName(name)) return true;
            }

            return false;
        }

        /// <summary>
        /// Every position passes when unexplored scanning is on. Otherwise it calls
        /// Minimap.IsExplored by reflection, and a missing minimap or method, an exception or a
        /// non-bool result all count as not explored.
        /// </summary>
        private bool MayReveal(Vector3 position)
        {
            if (_config.ScanUnexploredAreas.Value) return true;

            Minimap minimap = Minimap.instance;
            if (minimap == null || IsExploredMethod == null) return false;

            try
            {
                object result = IsExploredMethod.Invoke(minimap, new object[] { position });
                return result is bool && (bool)result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers Utils.GetPrefabName and falls back to the object name when that throws or
        /// returns empty. Either way "(Clone)" is removed and whitespace trimmed, so "Stone
        /// (Clone)" becomes "Stone".
        /// </summary>
        private static string GetPrefabName(GameObject gameObject)
        {
            if (gameObject == null) return string.Empty;
            try
            {
                string prefab = Utils.GetPrefabName(gameObject);
                if (!string.IsNullOrEmpty(prefab)) return prefab.Replace("(Clone)", string.Empty).Trim();
            }
            catch
            {
            }
            return (gameObject.name ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// Compares on the X/Z plane only, so height never excludes an object. A point exactly on
        /// the radius counts because of the &lt;=.
        /// </summary>
        private static bool WithinHorizontalRadius(Vector3 a, Vector3 b, float radiusSq)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz <= radiusSq;
        }
    }
}
