/*
 * Records a map sighting for each hostile, untamed, non-boss, non-player character that comes
 * within a configured horizontal radius of the local player, spreading each scan over several
 * calls under a time budget. TickBudgeted starts a scan at most once per configured interval,
 * snapshots the character list, and walks it with a cursor, checking the deadline after each
 * character so the scan can resume in a later call. Each accepted character goes to the pin
 * database as a sighting observation, and its instance id is remembered while the same world stays
 * loaded. When spawner suppression is on, sightings near matching physical spawners are skipped,
 * and stored members inside such radii are pruned once the scan finishes. Game methods are called
 * through reflection, and a missing or throwing call falls back to a default.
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
    /// <summary>
    /// Creates one durable sighting marker the first time a hostile or creature character is
    /// observed nearby. The marker remains after the creature dies, despawns, or leaves range.
    /// </summary>
    internal sealed class EnemySightingDiscovery
    {
        /// <summary>
        /// Characters above this height are skipped unless ScanDungeonContents is enabled.
        /// </summary>
        private const float DungeonInteriorY = 3000f;
        /// <summary>
        /// Resolved once through reflection; if a lookup returns null, InvokeBool returns its false
        /// fallback, so that check never filters a character out.
        /// </summary>
        private static readonly MethodInfo IsPlayerMethod = AccessTools.Method(typeof(Character), "IsPlayer", Type.EmptyTypes);
        private static readonly MethodInfo IsTamedMethod = AccessTools.Method(typeof(Character), "IsTamed", Type.EmptyTypes);
        private static readonly MethodInfo IsBossMethod = AccessTools.Method(typeof(Character), "IsBoss", Type.EmptyTypes);
        private static readonly MethodInfo GetHoverNameMethod = AccessTools.Method(typeof(Character), "GetHoverName", Type.EmptyTypes);
        /// <summary>
        /// If no matching IsEnemy is found, IsHostileOrMonster always returns false and no
        /// sightings are recorded.
        /// </summary>
        private static readonly MethodInfo IsEnemyMethod = FindIsEnemyMethod();
        /// <summary>
        /// If IsExplored cannot be resolved, MayReveal lets every position through.
        /// </summary>
        private static readonly MethodInfo IsExploredMethod = AccessTools.Method(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) });

        private readonly ManualLogSource _log;
        private readonly WayfinderConfig _config;
        private readonly RuntimeIconRegistry _icons;
        private readonly WayfinderPinDatabase _database;
        /// <summary>
        /// Instance ids are added only when the database accepts an observation, so a rejected
        /// character is tried again on later scans; the set is cleared only on a world change.
        /// </summary>
        private readonly HashSet<int> _seenLiveInstances = new HashSet<int>();
        private float _nextScanTime;
        private float _lastSpawnerCleanupTime;
        /// <summary>
        /// Starts at long.MinValue so the first enabled tick always takes the world-change path and
        /// resets per-world state.
        /// </summary>
        private long _seenWorldUid = long.MinValue;

        // Incremental scan state. This lets one scan span several frames under an explicit budget
        // rather than iterating all characters in a single frame.
        private List<Character> _scanCharacters = new List<Character>();
        private bool _scanInProgress;
        private int _scanCursor;
        private Player _scanPlayer;
        private Vector3 _scanCenter;
        private float _scanRadiusSq;
        /// <summary>
        /// Null when spawner suppression is off; RunSpawnerCleanup reuses the same footprints after
        /// the character pass.
        /// </summary>
        private List<PhysicalSpawnerFootprint> _scanSpawnerFootprints;
        private int _scanRemembered;
        private bool _cleanupAfterScan;

        internal EnemySightingDiscovery(ManualLogSource log, WayfinderConfig config, RuntimeIconRegistry icons, WayfinderPinDatabase database)
        {
            _log = log;
            _config = config;
            _icons = icons;
            _database = database;
        }

        internal void Tick()
        {
            // Preserve the old single-call behaviour for any caller that does not budget.
            TickBudgeted(1000d);
        }

        /// <summary>
        /// Advance the scan by at most roughly budgetMs. Returns true when more work remains.
        /// </summary>
        internal bool TickBudgeted(double budgetMs)
        {
            // Abandons an in-progress scan instead of pausing it, so the next scan starts from a
            // fresh character snapshot.
            if (!_config.Enabled.Value || !_config.EnemySightings.Value || _database.WorldUid == 0L || Player.m_localPlayer == null)
            {
                ResetActiveScan();
                return false;
            }

            // A new world uid drops remembered instance ids and zeroes the cleanup timer, so a
            // cleanup can fall due in the next scan.
            if (_seenWorldUid != _database.WorldUid)
            {
                _seenWorldUid = _database.WorldUid;
                _seenLiveInstances.Clear();
                _lastSpawnerCleanupTime = 0f;
                ResetActiveScan();
            }

            long deadline = DiscoveryWorkBudget.Start();

            if (!_scanInProgress)
            {
                // BeginScan sets the next time at the start of a scan, so a scan spanning several
                // slices does not push the following one back.
                if (Time.unscaledTime < _nextScanTime) return false;
                BeginScan();
                // Returning here leaves _scanInProgress set, so the next call skips the interval
                // check and starts at cursor 0.
                if (DiscoveryWorkBudget.Expired(deadline, budgetMs)) return true;
            }

            int processedThisSlice = 0;
            while (_scanCursor < _scanCharacters.Count)
            {
                // The cursor advances before processing, so a character is never revisited. With
                // 50 characters and the deadline hit after the 20th, the next call resumes at
                // index 20.
                Character character = _scanCharacters[_scanCursor++];
                processedThisSlice++;
                ProcessCharacter(character);
                if (DiscoveryWorkBudget.Expired(deadline, budgetMs)) return true;
            }

            // The spawner cleanup can be expensive; it runs as its own slice once the character
            // scan has finished.
            if (_cleanupAfterScan)
            {
                // Rechecked so that a slice which has just finished the last character leaves the
                // cleanup to the next call.
                if (DiscoveryWorkBudget.Expired(deadline, budgetMs)) return true;
                RunSpawnerCleanup();
                _cleanupAfterScan = false;
            }

            if (_config.DebugLogging.Value && _config.VerboseRuntimeLogging.Value && _scanRemembered > 0)
                _log.LogInfo("Enemy sightings remembered/confirmed: " + _scanRemembered);

            _scanInProgress = false;
            _scanCharacters.Clear();
            return false;
        }

        private void BeginScan()
        {
            // Clamped to at least one second; a configured 0.2 becomes 1.
            _nextScanTime = Time.unscaledTime + Mathf.Max(1f, _config.EnemySightingInterval.Value);
            _scanPlayer = Player.m_localPlayer;
            _scanCenter = _scanPlayer.transform.position;
            // Clamped to at least 5 and squared so the range test needs no square root; a setting
            // of 40 gives 1600.
            float radius = Mathf.Max(5f, _config.EnemySightingRadius.Value);
            _scanRadiusSq = radius * radius;
            _scanRemembered = 0;
            _scanCursor = 0;
            _scanSpawnerFootprints = null;
            if (_config.SuppressSightingsInsideSpawnerRadius.Value)
                _scanSpawnerFootprints = PhysicalSpawnerIndex.GetCached(_config.SpawnerSightingSuppressionPadding.Value, _config.SpawnerIndexCacheSeconds.Value);
            // Cleanup is throttled to the larger of 2 seconds and the cache lifetime; with a
            // 10-second cache it runs at most every 10 seconds.
            _cleanupAfterScan = _config.SuppressSightingsInsideSpawnerRadius.Value &&
                                Time.unscaledTime - _lastSpawnerCleanupTime >= Mathf.Max(2f, _config.SpawnerIndexCacheSeconds.Value);

            List<Character> characters = Character.GetAllCharacters();
            // A copy keeps spawns and despawns between slices from changing the list being walked;
            // destroyed entries are filtered in ProcessCharacter.
            _scanCharacters = characters != null ? new List<Character>(characters) : new List<Character>();
            _scanInProgress = true;
        }

        private void ProcessCharacter(Character character)
        {
            // Unity's overloaded equality makes characters destroyed after the snapshot compare
            // equal to null.
            if (character == null || character.gameObject == null || character == _scanPlayer) return;
            Vector3 position = character.transform.position;
            // The height, horizontal-range and explored-map tests run before the seen-set lookup
            // and the reflected character checks.
            if ((position.y > DungeonInteriorY && !_config.ScanDungeonContents.Value) ||
                !WithinHorizontalRadius(_scanCenter, position, _scanRadiusSq) ||
                !MayReveal(position)) return;

            int instanceId = character.GetInstanceID();
            if (_seenLiveInstances.Contains(instanceId) || InvokeBool(character, IsPlayerMethod, false) || InvokeBool(character, IsTamedMethod, false) || InvokeBool(character, IsBossMethod, false)) return;
            if (!IsHostileOrMonster(character, _scanPlayer)) return;

            string subtype = GetPrefabName(character.gameObject);
            // Without a prefab name there is no subtype to key the sighting by.
            if (string.IsNullOrEmpty(subtype)) return;
            if (_config.SuppressSightingsInsideSpawnerRadius.Value)
            {
                float exclusion = Mathf.Max(0f, _config.SpawnerSightingExclusionRadius.Value);
                // Skipped when PhysicalSpawnerIndex reports the position within the exclusion
                // radius of any footprint, or covered by a footprint for this subtype.
                if (PhysicalSpawnerIndex.WithinAny(_scanSpawnerFootprints, position, exclusion) ||
                    PhysicalSpawnerIndex.Covers(_scanSpawnerFootprints, position, subtype))
                    return;
            }

            string displayName = GetDisplayName(character, subtype);
            string iconKey = string.Empty;
            // The trophy icon is looked up by subtype first, then by display name; if the registry
            // is unbuilt or neither name matches, the icon key stays empty.
            if (_icons != null && _icons.IsBuilt)
            {
                WayfinderIconEntry entry = _icons.FindBestTrophy(subtype);
                if (entry == null) entry = _icons.FindBestTrophy(displayName);
                if (entry != null) iconKey = entry.Key;
            }

            // The observation key joins subtype and instance id, e.g. "sighting:Boar:12345"; the
            // cluster distance is clamped to at least 2.
            if (_database.AddSightingObservation(subtype, displayName, position, iconKey, "sighting:" + subtype + ":" + instanceId, Mathf.Max(2f, _config.EnemySightingClusterDistance.Value)) != null)
            {
                _seenLiveInstances.Add(instanceId);
                _scanRemembered++;
            }
        }

        private void RunSpawnerCleanup()
        {
            // The timestamp is taken first, so throttling counts from the start of this run;
            // removal applies the same two spawner tests as ProcessCharacter.
            _lastSpawnerCleanupTime = Time.unscaledTime;
            float exclusion = Mathf.Max(0f, _config.SpawnerSightingExclusionRadius.Value);
            int removed = _database.RemoveSightingMembers((subtype, position) =>
                PhysicalSpawnerIndex.WithinAny(_scanSpawnerFootprints, position, exclusion) ||
                PhysicalSpawnerIndex.Covers(_scanSpawnerFootprints, position, subtype));
            if (_config.DebugLogging.Value && removed > 0)
                _log.LogInfo("Spawner-aware sightings: removed " + removed + " redundant sighting member(s) inside matching physical spawner radii.");
        }

        /// <summary>Drops an in-flight scan (config disable, no player, world swap).</summary>
        private void ResetActiveScan()
        {
            _scanInProgress = false;
            // _nextScanTime is left unchanged, so a reset does not bring the next scan forward.
            _scanCharacters.Clear();
            _scanCursor = 0;
            _scanPlayer = null;
            _scanSpawnerFootprints = null;
            _cleanupAfterScan = false;
        }

        /// <summary>
        /// Accepts only a static IsEnemy whose two parameters both take a Character; other
        /// overloads are skipped and reflection errors leave the result null.
        /// </summary>
        private static MethodInfo FindIsEnemyMethod()
        {
            try
            {
                MethodInfo[] methods = typeof(BaseAI).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (!string.Equals(method.Name, "IsEnemy", StringComparison.Ordinal)) continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (method.IsStatic && parameters.Length == 2 && typeof(Character).IsAssignableFrom(parameters[0].ParameterType) && typeof(Character).IsAssignableFrom(parameters[1].ParameterType))
                        return method;
                }
            }
            catch { }
            return null;
        }

        private static bool IsHostileOrMonster(Character character, Player player)
        {
            if (character == null || player == null || IsEnemyMethod == null) return false;
            try
            {
                // Player first, character second; a non-bool result or exception counts as not
                // hostile.
                object value = IsEnemyMethod.Invoke(null, new object[] { player, character });
                return value is bool && (bool)value;
            }
            catch { return false; }
        }

        private static bool InvokeBool(object instance, MethodInfo method, bool fallback)
        {
            if (instance == null || method == null) return fallback;
            try { object result = method.Invoke(instance, null); return result is bool ? (bool)result : fallback; }
            catch { return fallback; }
        }

        /// <summary>
        /// Starts from the prefab name, replaces it with a non-empty hover name, then localizes; an
        /// empty result falls back to the prefab name.
        /// </summary>
        private static string GetDisplayName(Character character, string fallback)
        {
            string localized = fallback;
            if (character != null && GetHoverNameMethod != null)
            {
                try
                {
                    string raw = GetHoverNameMethod.Invoke(character, null) as string;
                    if (!string.IsNullOrEmpty(raw)) localized = raw;
                }
                catch { }
            }
            try { if (Localization.instance != null) localized = Localization.instance.Localize(localized); }
            catch { }
            return string.IsNullOrEmpty(localized) ? fallback : localized;
        }

        /// <summary>
        /// Prefers Utils.GetPrefabName, otherwise the object name; both strip "(Clone)", so
        /// "Boar(Clone)" becomes "Boar".
        /// </summary>
        private static string GetPrefabName(GameObject gameObject)
        {
            if (gameObject == null) return string.Empty;
            try
            {
                string name = Utils.GetPrefabName(gameObject);
                if (!string.IsNullOrEmpty(name)) return name.Replace("(Clone)", string.Empty).Trim();
            }
            catch { }
            return (gameObject.name ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// With ScanUnexploredAreas off, only explored positions pass; a missing map or method, a
        /// non-bool result or an exception all allow the sighting.
        /// </summary>
        private bool MayReveal(Vector3 position)
        {
            if (_config.ScanUnexploredAreas.Value) return true;
            Minimap map = Minimap.instance;
            if (map == null || IsExploredMethod == null) return true;
            try { object result = IsExploredMethod.Invoke(map, new object[] { position }); return !(result is bool) || (bool)result; }
            catch { return true; }
        }

        /// <summary>
        /// Only x and z count, so height differences do not affect range; offsets of 30 and 40 give
        /// 2500, exactly inside a 50-unit radius.
        /// </summary>
        private static bool WithinHorizontalRadius(Vector3 a, Vector3 b, float radiusSq)
        {
            float x = a.x - b.x;
            float z = a.z - b.z;
            return x * x + z * z <= radiusSq;
        }
    }
}
