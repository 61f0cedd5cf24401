/*
 * Keeps a short-lived list of spawner footprints and answers two questions against it. Each
 * footprint holds a position, a padded radius and the normalized names of the creatures one spawn
 * area produces. Build turns LiveDiscoveryRegistry's snapshot of spawn areas into footprints,
 * reading each SpawnArea's radius and creature prefabs by reflecting over its fields. GetCached
 * wraps Build in a cache keyed on time and padding, held in static fields that Reset clears.
 * Covers asks whether a point lies inside a footprint that spawns a given creature, while
 * WithinAny asks only whether it lies near any footprint's centre.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalneMex.Wayfinder.Discovery
{
    internal static class PhysicalSpawnerIndex
    {
        /// <summary>
        /// GetCached returns this list as is, so every caller within one cache period receives the
        /// same instance.
        /// </summary>
        private static List<PhysicalSpawnerFootprint> _cached = new List<PhysicalSpawnerFootprint>();
        private static float _cacheExpiresAt;
        /// <summary>
        /// No real call passes float.MinValue as a padding. The first GetCached after startup or
        /// Reset therefore never matches it and always builds.
        /// </summary>
        private static float _cachedPadding = float.MinValue;

        internal static void Reset()
        {
            _cached = new List<PhysicalSpawnerFootprint>();
            _cacheExpiresAt = 0f;
            _cachedPadding = float.MinValue;
        }

        internal static List<PhysicalSpawnerFootprint> GetCached(float padding, float cacheSeconds)
        {
            // The list is reused only while the unscaled clock is before the expiry and the
            // padding is within 0.01 of the last one. Built at time 100 with padding 10 and 5
            // cache seconds, a call at 103 with padding 10.005 reuses it. Padding 12, or any call
            // at 105 or later, rebuilds.
            if (_cached != null &&
                Time.unscaledTime < _cacheExpiresAt &&
                Mathf.Abs(_cachedPadding - padding) < 0.01f)
            {
                return _cached;
            }

            _cachedPadding = padding;
            _cached = Build(padding);
            // Durations below 1 second, including 0 or negative ones, still cache for 1 second.
            _cacheExpiresAt = Time.unscaledTime + Mathf.Max(1f, cacheSeconds);
            return _cached;
        }

        internal static List<PhysicalSpawnerFootprint> Build(float padding)
        {
            var result = new List<PhysicalSpawnerFootprint>();
            foreach (var spawnArea in LiveDiscoveryRegistry.SnapshotSpawnAreas())
            {
                // Prefab assets and destroyed objects are dropped here, leaving only areas placed
                // in a loaded scene.
                if (!IsLiveSceneObject(spawnArea))
                {
                    continue;
                }
                var prefabs = ExtractSpawnPrefabs(spawnArea);
                if (prefabs.Count == 0)
                {
                    continue;
                }
                var footprint = new PhysicalSpawnerFootprint();
                footprint.Position = spawnArea.transform.position;
                // The padded radius has a 1-metre floor. A read radius of 20 with padding 10 gives
                // 30, and a padding of -5 counts as 0, giving 20.
                footprint.Radius = Mathf.Max(1f, ReadSpawnRadius(spawnArea) + Mathf.Max(0f, padding));
                for (var i = 0; i < prefabs.Count; i++)
                {
                    var creaturePrefab = Normalize(GetPrefabName(prefabs[i]));
                    if (!string.IsNullOrEmpty(creaturePrefab))
                    {
                        footprint.CreaturePrefabs.Add(creaturePrefab);
                    }
                }
                if (footprint.CreaturePrefabs.Count > 0)
                {
                    result.Add(footprint);
                }
            }
            return result;
        }

        internal static bool Covers(
            List<PhysicalSpawnerFootprint> footprints,
            Vector3 position,
            string creaturePrefab)
        {
            if (footprints == null || footprints.Count == 0 || string.IsNullOrEmpty(creaturePrefab))
            {
                return false;
            }
            var normalizedCreature = Normalize(creaturePrefab);
            if (string.IsNullOrEmpty(normalizedCreature))
            {
                return false;
            }
            for (var i = 0; i < footprints.Count; i++)
            {
                var footprint = footprints[i];
                if (footprint == null)
                {
                    continue;
                }
                var dx = footprint.Position.x - position.x;
                var dz = footprint.Position.z - position.z;
                var r = footprint.Radius;
                // Distance is measured horizontally only, so height is ignored, and squares are
                // compared to avoid a square root. A point exactly on the edge counts as inside:
                // with radius 30, dx 18 and dz 24 give 324 + 576 = 900, which is not above 900.
                if (dx * dx + dz * dz > r * r)
                {
                    continue;
                }
                foreach (var spawned in footprint.CreaturePrefabs)
                {
                    if (spawned == normalizedCreature)
                    {
                        return true;
                    }
                    // Names also match by prefix in either direction when the stored name has at
                    // least 4 characters, so a stored skeleton matches skeletonpoison. The length
                    // test applies only to the stored name.
                    if (spawned.Length >= 4 && (
                        normalizedCreature.StartsWith(spawned, StringComparison.Ordinal) ||
                        spawned.StartsWith(normalizedCreature, StringComparison.Ordinal)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static bool WithinAny(
            List<PhysicalSpawnerFootprint> footprints,
            Vector3 position,
            float exclusionRadius)
        {
            if (footprints == null || footprints.Count == 0 || exclusionRadius <= 0f)
            {
                return false;
            }
            // Unlike Covers, this ignores each footprint's own radius and creatures and looks only
            // at ground distance to each centre. With an exclusion radius of 15, dx 9 and dz 12
            // give exactly 225 and match.
            var effective = Mathf.Max(1f, exclusionRadius);
            var limitSq = effective * effective;
            for (var i = 0; i < footprints.Count; i++)
            {
                var footprint = footprints[i];
                if (footprint == null)
                {
                    continue;
                }
                var dx = footprint.Position.x - position.x;
                var dz = footprint.Position.z - position.z;
                if (dx * dx + dz * dz <= limitSq)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsLiveSceneObject(Component component)
        {
            if (component == null || component.gameObject == null)
            {
                return false;
            }
            try
            {
                var scene = component.gameObject.scene;
                // A prefab asset outside any scene reports an invalid scene here, which keeps such
                // prefabs out. Any exception also counts as not live.
                return scene.IsValid();
            }
            catch
            {
                return false;
            }
        }

        private static float ReadSpawnRadius(SpawnArea area)
        {
            try
            {
                const System.Reflection.BindingFlags flags =
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic;
                // Scans every instance float field, public or not, and picks by normalized name:
                // one containing spawnradius or equal to mradius. The first such field with a
                // value strictly between 0 and 250 wins. GetFields has no guaranteed order, so
                // when several fields qualify, which one wins is not fixed.
                var fields = typeof(SpawnArea).GetFields(flags);
                foreach (var field in fields)
                {
                    if (field.FieldType != typeof(float))
                    {
                        continue;
                    }
                    var name = Normalize(field.Name);
                    if (!name.Contains("spawnradius") && name != "mradius")
                    {
                        continue;
                    }
                    var value = (float)field.GetValue(area);
                    if (value > 0f && value < 250f)
                    {
                        return value;
                    }
                }
            }
            catch
            {
            }
            // Falls back to 20 metres when no field qualifies or reflection throws.
            return 20f;
        }

        private static List<GameObject> ExtractSpawnPrefabs(SpawnArea area)
        {
            var result = new List<GameObject>();
            if (area == null)
            {
                return result;
            }
            try
            {
                const System.Reflection.BindingFlags flags =
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic;
                var fields = typeof(SpawnArea).GetFields(flags);
                foreach (var field in fields)
                {
                    object value = null;
                    // Each field is read inside its own try, so one failing read does not stop the
                    // scan. The outer catch covers GetFields itself, and whatever was collected
                    // before a failure is still returned.
                    try
                    {
                        value = field.GetValue(area);
                    }
                    catch
                    {
                    }
                    AddSpawnPrefabsFromValue(value, result);
                }
            }
            catch
            {
            }
            return result;
        }

        private static void AddSpawnPrefabsFromValue(object value, List<GameObject> result)
        {
            // Strings are excluded first because a string is itself an IEnumerable of chars and
            // would otherwise be walked.
            if (value == null || result == null || value is string)
            {
                return;
            }
            // A GameObject held directly in a field is taken whatever the field is called. The
            // name filter further down applies only to the fields of list items.
            var directGameObject = value as GameObject;
            if (directGameObject != null)
            {
                AddUnique(result, directGameObject);
                return;
            }
            var enumerable = value as System.Collections.IEnumerable;
            if (enumerable == null)
            {
                return;
            }
            foreach (var item in enumerable)
            {
                if (item == null)
                {
                    continue;
                }
                var itemGameObject = item as GameObject;
                if (itemGameObject != null)
                {
                    AddUnique(result, itemGameObject);
                    continue;
                }
                const System.Reflection.BindingFlags flags =
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic;
                var itemType = item.GetType();
                var fields = itemType.GetFields(flags);
                for (var i = 0; i < fields.Length; i++)
                {
                    // For a non-GameObject item, only one level of its fields is searched. A field
                    // qualifies if it is GameObject-typed and its normalized name contains prefab,
                    // creature or spawn.
                    if (!typeof(GameObject).IsAssignableFrom(fields[i].FieldType))
                    {
                        continue;
                    }
                    var name = Normalize(fields[i].Name);
                    if (!name.Contains("prefab") && !name.Contains("creature") && !name.Contains("spawn"))
                    {
                        continue;
                    }
                    try
                    {
                        var go = fields[i].GetValue(item) as GameObject;
                        if (go != null)
                        {
                            AddUnique(result, go);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static void AddUnique(List<GameObject> list, GameObject value)
        {
            if (value == null)
            {
                return;
            }
            for (var i = 0; i < list.Count; i++)
            {
                // Comparing by identity stops the same prefab, reached through two fields, from
                // being counted twice.
                if (ReferenceEquals(list[i], value))
                {
                    return;
                }
            }
            list.Add(value);
        }

        private static string GetPrefabName(GameObject gameObject)
        {
            if (gameObject == null)
            {
                return string.Empty;
            }
            try
            {
                var prefab = Utils.GetPrefabName(gameObject);
                if (!string.IsNullOrEmpty(prefab))
                {
                    // Unity appends (Clone) to instantiated copies, so removing it lets a scene
                    // instance and its prefab give the same name. The object's own name is the
                    // fallback when the game helper throws or returns nothing.
                    return prefab.Replace("(Clone)", string.Empty).Trim();
                }
            }
            catch
            {
            }
            return (gameObject.name ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
        }

        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            var chars = new char[value.Length];
            var count = 0;
            for (var i = 0; i < value.Length; i++)
            {
                // Keeps only lowercased letters and digits, so Skeleton_Poison becomes
                // skeletonpoison and m_radius becomes mradius. Names that normalize alike
                // therefore match in Covers and ReadSpawnRadius.
                var c = char.ToLowerInvariant(value[i]);
                if (char.IsLetterOrDigit(c))
                {
                    chars[count++] = c;
                }
            }
            return new string(chars, 0, count);
        }
    }
}
