/*
 * Finds creature spawn areas near the local player on a timer and records them as spawner pins.
 * TickBudgeted starts a scan at most every StaticDiscoveryInterval seconds and fixes the player
 * position and a cached spawn-area array for it. It walks that array with a cursor that survives
 * budget-limited calls. For each area it reads the spawned prefabs by reflection over SpawnArea's
 * fields and derives a creature family, subtype and display name from the first recognizable
 * prefab. It then stores an observation keyed by subtype and rounded position. Areas that are too
 * high, too far or unexplored are skipped.
 */
using System;
using System.Collections;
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
    internal sealed class SpawnerDiscovery
    {
        /// <summary>
        /// Spawn areas whose Y is above this value are ignored entirely.
        /// </summary>
        private const float DungeonInteriorY = 3000.0f;
        /// <summary>
        /// Resolved once by reflection. When null, MayReveal rejects every position unless
        /// unexplored scanning is enabled.
        /// </summary>
        private static readonly MethodInfo IsExploredMethod = AccessTools.Method(typeof(Minimap), "IsExplored", new Type[] { typeof(Vector3) });
        /// <summary>
        /// All public and non-public instance fields of SpawnArea, read once. ExtractSpawnPrefabs
        /// inspects every one rather than relying on specific field names.
        /// </summary>
        private static readonly FieldInfo[] SpawnAreaFields = typeof(SpawnArea).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private readonly ManualLogSource _log;
        private readonly WayfinderConfig _config;
        private readonly WayfinderPinDatabase _database;
        private readonly RuntimeIconRegistry _icons;
        private float _nextScanTime;
        private Vector3 _spawnAreaCacheCenter;
        private float _nextSpawnAreaCacheRefresh;
        private bool _spawnAreaCacheInitialized;
        /// <summary>
        /// World uid the spawn-area snapshot was taken in. A mismatch forces a new snapshot.
        /// </summary>
        private long _spawnAreaCacheWorldUid = long.MinValue;
        private SpawnArea[] _cachedSpawnAreas = new SpawnArea[0];

        private bool _scanInProgress;
        private int _scanCursor;
        private Vector3 _scanCenter;
        private float _scanRadiusSq;
        private int _scanRemembered;
        /// <summary>
        /// The array the current scan walks, fixed at BeginScan. It is swapped for an empty array
        /// when the scan ends or is reset, which drops references to the areas.
        /// </summary>
        private SpawnArea[] _scanAreas = new SpawnArea[0];
        private long _scanWorldUid = long.MinValue;

        internal SpawnerDiscovery(ManualLogSource log, WayfinderConfig config, WayfinderPinDatabase database, RuntimeIconRegistry icons)
        {
            _log = log;
            _config = config;
            _database = database;
            _icons = icons;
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
        /// Returns true when the budget expired with areas left. Returns false when idle, not yet
        /// due, or just finished. Unlike runestone discovery there is no per-world cleanup step.
        /// </summary>
        internal bool TickBudgeted(double budgetMs)
        {
            // A disabled switch, a world uid of 0 or a missing local player aborts any scan in
            // progress, so the next eligible call starts fresh.
            if (!_config.Enabled.Value || !_config.RememberPhysicalSpawners.Value || _database.WorldUid == 0L || Player.m_localPlayer == null)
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

            if (!_scanInProgress)
            {
                // Measured in unscaled time, so the game's time scale does not affect the scan
                // rate.
                if (Time.unscaledTime < _nextScanTime) return false;
                BeginScan();
                if (DiscoveryWorkBudget.Expired(start, budgetMs)) return true;
            }

            int processed = 0;
            // The budget is checked after every area. An early return leaves _scanCursor at the
            // next area to process.
            while (_scanCursor < _scanAreas.Length)
            {
                SpawnArea area = _scanAreas[_scanCursor++];
                processed++;
                ProcessSpawnArea(area);
                if (DiscoveryWorkBudget.Expired(start, budgetMs)) return true;
            }

            if (_config.DebugLogging.Value && _config.VerboseRuntimeLogging.Value && _scanRemembered > 0)
            {
                _log.LogInfo("Physical spawner discovery remembered/confirmed " + _scanRemembered + " spawner locations.");
            }

            _scanInProgress = false;
            _scanAreas = new SpawnArea[0];
            _scanCursor = 0;
            return false;
        }

        private void BeginScan()
        {
            // The next scan time counts from this scan's start, with at least 1 s between starts.
            _nextScanTime = Time.unscaledTime + Mathf.Max(1.0f, _config.StaticDiscoveryInterval.Value);
            _scanCenter = Player.m_localPlayer.transform.position;
            // The radius is clamped to at least 5 units and squared once for root-free distance
            // checks.
            float radius = Mathf.Max(5.0f, _config.SpawnerDiscoveryRadius.Value);
            _scanRadiusSq = radius * radius;
            // The ?? guards a null snapshot so the loop always has an array to walk.
            _scanAreas = GetCachedSpawnAreas(_scanCenter) ?? new SpawnArea[0];
            _scanCursor = 0;
            _scanRemembered = 0;
            _scanInProgress = true;
        }

        /// <summary>
        /// Cheap filters (height, distance, explored) run before the reflection-heavy prefab
        /// extraction.
        /// </summary>
        private void ProcessSpawnArea(SpawnArea area)
        {
            if (area == null || area.gameObject == null) return;

            Vector3 position = area.transform.position;
            // Applied before any other check, so an area at Y 3500 is skipped whatever its
            // distance.
            if (position.y > DungeonInteriorY) return;
            if (!WithinHorizontalRadius(_scanCenter, position, _scanRadiusSq)) return;
            if (!MayReveal(position)) return;

            List<GameObject> spawnPrefabs = ExtractSpawnPrefabs(area);
            // An area with no discoverable GameObject in any field produces no pin.
            if (spawnPrefabs.Count == 0) return;

            string creatureLookup;
            string subtype;
            string displayName;
            if (!TryGetSpawnerIdentity(area.gameObject, spawnPrefabs, out creatureLookup, out subtype, out displayName)) return;
            // Surtling spawners are identified first and then dropped when auto-pinning them is
            // off.
            if (string.Equals(creatureLookup, "Surtling", StringComparison.OrdinalIgnoreCase) && !_config.AutoPinSurtlingSpawners.Value) return;

            // The key is built from subtype and rounded position, so the same area seen again maps
            // to the same key.
            WayfinderPinRecord record = _database.AddPointObservation(
                subtype,
                displayName,
                position,
                "wayfinder:spawner",
                WayfinderPinCategory.Spawner,
                WayfinderPinSource.InteractionDiscovery,
                BuildSpawnerKey(subtype, position));

            if (record != null) _scanRemembered++;
        }

        private void ResetActiveScan()
        {
            _scanInProgress = false;
            _scanAreas = new SpawnArea[0];
            _scanCursor = 0;
        }

        /// <summary>
        /// Refreshes the snapshot when it was never filled, belongs to another world, is null, is
        /// past its refresh time, or the player moved 64 or more horizontal units. For example, a
        /// move of (30,60) gives 4500 and triggers a refresh, while (30,50) gives 3400 and does
        /// not.
        /// </summary>
        private SpawnArea[] GetCachedSpawnAreas(Vector3 center)
        {
            float dx = center.x - _spawnAreaCacheCenter.x;
            float dz = center.z - _spawnAreaCacheCenter.z;
            bool movedMaterially = dx * dx + dz * dz >= 64.0f * 64.0f;

            if (!_spawnAreaCacheInitialized ||
                _spawnAreaCacheWorldUid != _database.WorldUid ||
                _cachedSpawnAreas == null ||
                Time.unscaledTime >= _nextSpawnAreaCacheRefresh ||
                movedMaterially)
            {
                _cachedSpawnAreas = LiveDiscoveryRegistry.SnapshotSpawnAreas();
                _spawnAreaCacheInitialized = true;
                _spawnAreaCacheWorldUid = _database.WorldUid;
                _spawnAreaCacheCenter = center;
                // The refresh interval is three scan intervals with a floor of 12 s, so a 5 s scan
                // interval gives 15 s.
                float interval = Mathf.Max(12.0f, _config.StaticDiscoveryInterval.Value * 3.0f);
                _nextSpawnAreaCacheRefresh = Time.unscaledTime + interval;
            }

            return _cachedSpawnAreas;
        }

        /// <summary>
        /// A field that throws on read is treated as null. Any other failure returns whatever
        /// prefabs were gathered up to that point.
        /// </summary>
        private static List<GameObject> ExtractSpawnPrefabs(SpawnArea area)
        {
            List<GameObject> result = new List<GameObject>();
            if (area == null) return result;

            try
            {
                for (int fieldIndex = 0; fieldIndex < SpawnAreaFields.Length; fieldIndex++)
                {
                    object value = null;
                    try { value = SpawnAreaFields[fieldIndex].GetValue(area); }
                    catch { }

                    AddSpawnPrefabsFromValue(value, result);
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// A GameObject value is added directly, and any other IEnumerable is walked. Strings are
        /// excluded first because they enumerate as characters, and other values are ignored.
        /// </summary>
        private static void AddSpawnPrefabsFromValue(object value, List<GameObject> result)
        {
            if (value == null || result == null) return;
            if (value is string) return;

            GameObject directPrefab = value as GameObject;
            if (directPrefab != null)
            {
                AddUnique(result, directPrefab);
                return;
            }

            IEnumerable enumerable = value as IEnumerable;
            if (enumerable == null) return;

            // Each element is either a GameObject or an object whose GameObject-typed fields and
            // readable properties are read. A member is read only when its normalized name
            // contains prefab, creature or spawn; a field m_prefab normalizes to mprefab and
            // matches.
            foreach (object item in enumerable)
            {
                if (item == null) continue;

                GameObject itemPrefab = item as GameObject;
                if (itemPrefab != null)
                {
                    AddUnique(result, itemPrefab);
                    continue;
                }

                Type type = item.GetType();
                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int fieldIndex = 0; fieldIndex < fields.Length; fieldIndex++)
                {
                    FieldInfo field = fields[fieldIndex];
                    if (!typeof(GameObject).IsAssignableFrom(field.FieldType)) continue;

                    string lowerName = Normalize(field.Name);
                    if (lowerName.Contains("prefab") || lowerName.Contains("creature") || lowerName.Contains("spawn"))
                    {
                        try
                        {
                            GameObject prefab = field.GetValue(item) as GameObject;
                            if (prefab != null) AddUnique(result, prefab);
                        }
                        catch
                        {
                        }
                    }
                }

                PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int propertyIndex = 0; propertyIndex < properties.Length; propertyIndex++)
                {
                    PropertyInfo property = properties[propertyIndex];
                    if (!property.CanRead || !typeof(GameObject).IsAssignableFrom(property.PropertyType)) continue;

                    string lowerName = Normalize(property.Name);
                    if (lowerName.Contains("prefab") || lowerName.Contains("creature") || lowerName.Contains("spawn"))
                    {
                        try
                        {
                            GameObject prefab = property.GetValue(item, null) as GameObject;
                            if (prefab != null) AddUnique(result, prefab);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deduplicates by reference and keeps first-seen order. The order matters because
        /// TryGetSpawnerIdentity picks the first prefab that matches a known family.
        /// </summary>
        private static void AddUnique(List<GameObject> list, GameObject value)
        {
            if (value == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                if (object.ReferenceEquals(list[i], value)) return;
            }

            list.Add(value);
        }

        /// <summary>
        /// Walks prefabs in order and returns on the first whose normalized name contains a family
        /// key. Within one prefab the checks run surtling, greydwarf, skeleton/rancidremains,
        /// draugr, then charred/twitcher, so a name with two keys takes the earlier one. If nothing
        /// matches, the first named prefab becomes a generic fallback. It returns false only when
        /// no prefab has a name.
        /// </summary>
        private static bool TryGetSpawnerIdentity(GameObject worldObject, List<GameObject> spawnPrefabs, out string creatureLookup, out string subtype, out string displayName)
        {
            creatureLookup = string.Empty;
            subtype = string.Empty;
            displayName = string.Empty;

            if (spawnPrefabs == null || spawnPrefabs.Count == 0) return false;

            string worldName = GetPrefabName(worldObject);
            string normalizedWorldName = Normalize(worldName);
            string fallbackCreature = string.Empty;

            for (int i = 0; i < spawnPrefabs.Count; i++)
            {
                GameObject prefab = spawnPrefabs[i];
                if (prefab == null) continue;

                string creatureName = GetPrefabName(prefab);
                if (string.IsNullOrEmpty(creatureName)) continue;
                // The fallback comes from the first prefab with a non-empty name, even if later
                // prefabs match a family.
                if (string.IsNullOrEmpty(fallbackCreature)) fallbackCreature = HumanizeCreatureName(creatureName);

                string normalizedCreature = Normalize(creatureName);

                if (normalizedCreature.Contains("surtling"))
                {
                    creatureLookup = "Surtling";
                    subtype = "SurtlingSpawner";
                    displayName = "Surtling Spawner";
                    return true;
                }

                if (normalizedCreature.Contains("greydwarf"))
                {
                    creatureLookup = "Greydwarf";
                    subtype = "GreydwarfNest";
                    displayName = "Greydwarf Nest";
                    return true;
                }

                if (normalizedCreature.Contains("skeleton") || normalizedCreature.Contains("rancidremains"))
                {
                    creatureLookup = "Skeleton";
                    subtype = "SkeletonSpawner";
                    // Skeleton and draugr get fixed labels unless the spawner's own normalized
                    // name contains bonepile or bodypile.
                    displayName = normalizedWorldName.Contains("bonepile") ? "Evil Bone Pile" : "Skeleton Spawner";
                    return true;
                }

                if (normalizedCreature.Contains("draugr"))
                {
                    creatureLookup = "Draugr";
                    subtype = "DraugrSpawner";
                    displayName = normalizedWorldName.Contains("bodypile") ? "Body Pile" : "Draugr Spawner";
                    return true;
                }

                if (normalizedCreature.Contains("charred") || normalizedCreature.Contains("twitcher"))
                {
                    creatureLookup = "Charred";
                    subtype = "CharredSpawner";
                    // Charred spawners take their label from the world object name when it is a
                    // known structure.
                    displayName = HumanizeSpawnerWorldName(worldName, "Charred Spawner");
                    return true;
                }
            }

            if (string.IsNullOrEmpty(fallbackCreature)) return false;

            // For example, a sole prefab named Wolf_Cub gives creature Wolf Cub and subtype
            // wolfcubSpawner, because Normalize lowercases and drops the space. The display name
            // is Wolf Cub Spawner unless the world name matches a known structure.
            creatureLookup = fallbackCreature;
            subtype = Normalize(fallbackCreature) + "Spawner";
            displayName = HumanizeSpawnerWorldName(worldName, fallbackCreature + " Spawner");
            return true;
        }

        /// <summary>
        /// Maps known structure names, matched in this order against the normalized world object
        /// name, to fixed labels. Any other name returns the supplied fallback.
        /// </summary>
        private static string HumanizeSpawnerWorldName(string worldName, string fallback)
        {
            string normalized = Normalize(worldName);

            if (normalized.Contains("monumentoftorment")) return "Monument of Torment";
            if (normalized.Contains("effigyofmalice")) return "Effigy of Malice";
            if (normalized.Contains("greydwarfnest")) return "Greydwarf Nest";
            if (normalized.Contains("bonepile")) return "Evil Bone Pile";
            if (normalized.Contains("bodypile")) return "Body Pile";

            return fallback;
        }

        /// <summary>
        /// Strips "(Clone)", turns underscores into spaces and collapses four families to their
        /// base name, so Greydwarf_Elite becomes Greydwarf. Other names pass through, so Wolf_Cub
        /// becomes Wolf Cub, and empty input yields Creature.
        /// </summary>
        private static string HumanizeCreatureName(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return "Creature";
            string value = prefabName.Replace("(Clone)", string.Empty).Replace('_', ' ').Trim();
            if (value.IndexOf("Greydwarf", StringComparison.OrdinalIgnoreCase) >= 0) return "Greydwarf";
            if (value.IndexOf("Surtling", StringComparison.OrdinalIgnoreCase) >= 0) return "Surtling";
            if (value.IndexOf("Skeleton", StringComparison.OrdinalIgnoreCase) >= 0) return "Skeleton";
            if (value.IndexOf("Draugr", StringComparison.OrdinalIgnoreCase) >= 0) return "Draugr";
            return value;
        }

        /// <summary>
        /// Prefers Utils.GetPrefabName and falls back to the object name when that throws or
        /// returns empty. "(Clone)" is removed and whitespace trimmed in both cases.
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
        /// Every position passes when unexplored scanning is on. Otherwise a missing minimap or
        /// method, an exception or a non-bool result from IsExplored all count as not explored.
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
        /// Coordinates are rounded to tenths, so a GreydwarfNest at (12.34, 5.0, -7.06) gives
        /// spawner:GreydwarfNest@123:50:-71.
        /// </summary>
        private static string BuildSpawnerKey(string type, Vector3 position)
        {
            return "spawner:" + type + "@" + Mathf.RoundToInt(position.x * 10.0f) + ":" + Mathf.RoundToInt(position.y * 10.0f) + ":" + Mathf.RoundToInt(position.z * 10.0f);
        }

        /// <summary>
        /// Compares on the X/Z plane only, so height never excludes an area. A point exactly on the
        /// radius counts.
        /// </summary>
        private static bool WithinHorizontalRadius(Vector3 a, Vector3 b, float radiusSq)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz <= radiusSq;
        }

        /// <summary>
        /// Lowercases invariantly and keeps only letters and digits, so spaces, underscores and the
        /// brackets of "(Clone)" vanish; "Bone_Pile (Clone)" becomes bonepileclone. Null or empty
        /// input gives an empty string.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            char[] chars = new char[value.Length];
            int c = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char ch = char.ToLowerInvariant(value[i]);
                if (char.IsLetterOrDigit(ch)) chars[c++] = ch;
            }

            return new string(chars, 0, c);
        }
    }
}
