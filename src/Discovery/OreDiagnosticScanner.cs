/*
 * Writes debug log lines describing objects that look like ore or mineable deposits, listing each
 * one's prefab, hierarchy, components, materials and selected fields. Nothing runs unless both
 * debug logging and verbose runtime logging are enabled and a local player exists. Tick scans
 * colliders around the player at most once every four seconds, climbs from each collider through a
 * few ancestors, and logs each object that passes LooksOreLike once per scanner instance. LogHit
 * logs an object on every call when it is within 35 units horizontally. Both paths share
 * LogCandidate, which assembles one line from reflection and Unity queries and catches its own
 * failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using CalneMex.Wayfinder.Core;
using UnityEngine;

namespace CalneMex.Wayfinder.Discovery
{
    internal sealed class OreDiagnosticScanner
    {
        private readonly ManualLogSource _log;
        private readonly WayfinderConfig _config;
        private float _nextScanTime;
        /// <summary>
        /// Instance IDs already logged by Tick. Entries are only ever added, so the scan reports an
        /// object at most once while this scanner lives; LogHit neither reads nor fills this set.
        /// </summary>
        private readonly HashSet<int> _loggedCandidates = new HashSet<int>();

        internal OreDiagnosticScanner(ManualLogSource log, WayfinderConfig config)
        {
            _log = log;
            _config = config;
        }

        /// <summary>
        /// Most calls return at the gate. A scan runs only once unscaled time passes _nextScanTime.
        /// </summary>
        internal void Tick()
        {
            if (!_config.DebugLogging.Value || !_config.VerboseRuntimeLogging.Value || Player.m_localPlayer == null || Time.unscaledTime < _nextScanTime)
            {
                return;
            }

            // Unscaled time keeps the four-second interval steady when the game's time scale
            // changes.
            _nextScanTime = Time.unscaledTime + 4f;
            // A mask of ~0 covers every layer, and Collide includes trigger colliders, so the
            // 22-unit sphere catches any collider near the player.
            Collider[] overlaps = Physics.OverlapSphere(Player.m_localPlayer.transform.position, 22f, ~0, QueryTriggerInteraction.Collide);
            // seenRoots lives for one scan only. Several colliders can share the same parents, and
            // this set stops one GameObject from being tested more than once in the same pass.
            HashSet<int> seenRoots = new HashSet<int>();
            int logged = 0;
            for (int i = 0; i < overlaps.Length; i++)
            {
                Collider overlap = overlaps[i];
                if (overlap == null)
                {
                    continue;
                }

                Transform candidate = overlap.transform;
                // Checks the collider's own object and up to four ancestors (five transforms in
                // all), so a match on a parent is found too.
                for (int depth = 0; candidate != null && depth < 5; depth++, candidate = candidate.parent)
                {
                    GameObject go = candidate.gameObject;
                    // Skips objects without a valid scene; continue still moves on to the parent
                    // through the loop's step.
                    if (go == null || !go.scene.IsValid())
                    {
                        continue;
                    }

                    int id = go.GetInstanceID();
                    // An object that failed LooksOreLike is never added to _loggedCandidates, so
                    // it is tested again on later scans.
                    if (!seenRoots.Add(id) || _loggedCandidates.Contains(id))
                    {
                        continue;
                    }

                    string reason;
                    if (!LooksOreLike(go, out reason))
                    {
                        continue;
                    }

                    _loggedCandidates.Add(id);
                    LogCandidate(go, "nearby:" + reason);
                    logged++;
                    // Output is capped at 12 new candidates per scan. The same check repeats on
                    // the outer loop so that both loops are left.
                    if (logged >= 12)
                    {
                        break;
                    }
                }

                if (logged >= 12)
                {
                    break;
                }
            }

            if (logged > 0)
            {
                _log.LogInfo("ORE-DIAG logged " + logged + " new nearby ore/deposit candidate(s).");
            }
        }

        /// <summary>
        /// Logs an object involved in a hit, with hook labelling the source in the log line. Unlike
        /// Tick, it ignores _loggedCandidates, so the same object is logged on every hit.
        /// </summary>
        internal void LogHit(GameObject gameObject, HitData hit, string hook)
        {
            if (!_config.DebugLogging.Value || !_config.VerboseRuntimeLogging.Value || gameObject == null || Player.m_localPlayer == null)
            {
                return;
            }

            try
            {
                Vector3 position = gameObject.transform.position;
                Vector3 playerPosition = Player.m_localPlayer.transform.position;
                float dx = position.x - playerPosition.x;
                float dz = position.z - playerPosition.z;
                // Uses horizontal distance only, compared squared so no square root is needed.
                // Example: dx 30 and dz 20 give 1300, which is above 1225, so that hit is skipped.
                if ((dx * dx) + (dz * dz) > 35f * 35f)
                {
                    return;
                }
            }
            catch
            {
                // A failed distance check still logs the hit.
            }

            LogCandidate(gameObject, "HIT:" + (hook ?? "unknown"));
        }

        /// <summary>
        /// Builds one line in a fixed order: prefab, object name, hierarchy, position, active flags
        /// and components. Hover, visuals and fields are appended only when non-empty. Any
        /// exception becomes a warning, so one odd object does not stop the scan or the hit path.
        /// </summary>
        private void LogCandidate(GameObject go, string reason)
        {
            if (go == null)
            {
                return;
            }

            try
            {
                StringBuilder message = new StringBuilder(1024);
                message.Append("ORE-DIAG ").Append(reason)
                    .Append(" | prefab='").Append(GetPrefabName(go)).Append("'")
                    .Append(" object='").Append(go.name ?? string.Empty).Append("'")
                    .Append(" hierarchy='").Append(GetHierarchy(go.transform)).Append("'")
                    .Append(" pos=")
                    .Append(go.transform.position.x.ToString("0.0")).Append(",")
                    .Append(go.transform.position.y.ToString("0.0")).Append(",")
                    .Append(go.transform.position.z.ToString("0.0"))
                    .Append(" activeSelf=").Append(go.activeSelf)
                    .Append(" activeHierarchy=").Append(go.activeInHierarchy)
                    .Append(" components=[").Append(GetComponentNames(go)).Append("]");
                string hover = TryGetHoverName(go);
                if (!string.IsNullOrEmpty(hover))
                {
                    message.Append(" hover='").Append(hover).Append("'");
                }
                string visuals = GetVisualHints(go);
                if (!string.IsNullOrEmpty(visuals))
                {
                    message.Append(" visuals=[").Append(visuals).Append("]");
                }
                string fields = GetInterestingComponentFields(go);
                if (!string.IsNullOrEmpty(fields))
                {
                    message.Append(" fields=[").Append(fields).Append("]");
                }
                _log.LogInfo(message.ToString());
            }
            catch (Exception ex)
            {
                _log.LogWarning("ORE-DIAG failed to describe candidate: " + ex.Message);
            }
        }

        /// <summary>
        /// Tests in a fixed order and returns on the first match: the object's name plus its
        /// hierarchy path, then a component type containing "minerock", then material names on any
        /// renderer below it, then mesh names. reason records which test matched, with the raw name
        /// for the last three.
        /// </summary>
        private static bool LooksOreLike(GameObject go, out string reason)
        {
            reason = string.Empty;
            if (go == null)
            {
                return false;
            }

            // Normalization strips case and punctuation, so "MineRock_Copper (Clone)" becomes
            // "minerockcopperclone". Tokens match as substrings anywhere in the joined string,
            // ancestor names included.
            string name = Normalize((go.name ?? string.Empty) + " " + GetHierarchy(go.transform));
            if (ContainsOreToken(name))
            {
                reason = "name";
                return true;
            }

            Component[] components = go.GetComponents<Component>();
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null)
                {
                    continue;
                }

                string typeName = Normalize(component.GetType().Name);
                if (typeName.Contains("minerock"))
                {
                    reason = "component:" + component.GetType().Name;
                    return true;
                }
            }

            // The true argument includes inactive child renderers. sharedMaterials reads the
            // material assets without creating per-renderer copies.
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                if (materials == null)
                {
                    continue;
                }

                for (int j = 0; j < materials.Length; j++)
                {
                    Material material = materials[j];
                    if (material == null)
                    {
                        continue;
                    }

                    string materialName = Normalize(material.name ?? string.Empty);
                    if (ContainsOreToken(materialName))
                    {
                        reason = "material:" + material.name;
                        return true;
                    }
                }
            }

            MeshFilter[] filters = go.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }

                string meshName = Normalize(filter.sharedMesh.name ?? string.Empty);
                if (ContainsOreToken(meshName))
                {
                    reason = "mesh:" + filter.sharedMesh.name;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Expects normalized input, and a null or empty string never matches. Tokens are plain
        /// substring tests, so short ones like "tin" and "ore" also match inside longer words.
        /// </summary>
        private static bool ContainsOreToken(string normalized)
        {
            if (string.IsNullOrEmpty(normalized))
            {
                return false;
            }

            return normalized.Contains("copper")
                || normalized.Contains("tin")
                || normalized.Contains("silver")
                || normalized.Contains("obsidian")
                || normalized.Contains("flametal")
                || normalized.Contains("deposit")
                || normalized.Contains("ore")
                || normalized.Contains("minerock");
        }

        /// <summary>
        /// Comma-separated component type names in GetComponents order; null entries are skipped.
        /// </summary>
        private static string GetComponentNames(GameObject go)
        {
            Component[] components = go.GetComponents<Component>();
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null)
                {
                    continue;
                }
                if (builder.Length > 0)
                {
                    builder.Append(",");
                }
                builder.Append(component.GetType().Name);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Dumps selected fields of components whose normalized type name mentions mine, drop,
        /// destruct, pickable, wear or health. Within each such component, only fields named with
        /// name, drop, item, prefab, health or destroy are rendered, and at most eight non-empty
        /// ones are written; the count restarts for each component. Entries read as
        /// "Type.field=value", separated by "; ".
        /// </summary>
        private static string GetInterestingComponentFields(GameObject go)
        {
            Component[] components = go.GetComponents<Component>();
            StringBuilder builder = new StringBuilder();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null)
                {
                    continue;
                }

                string typeName = component.GetType().Name;
                string normalizedType = Normalize(typeName);
                if (!normalizedType.Contains("mine") && !normalizedType.Contains("drop") && !normalizedType.Contains("destruct") && !normalizedType.Contains("pickable") && !normalizedType.Contains("wear") && !normalizedType.Contains("health"))
                {
                    continue;
                }

                FieldInfo[] fields;
                try
                {
                    fields = component.GetType().GetFields(flags);
                }
                catch
                {
                    continue;
                }

                int fieldCount = 0;
                for (int j = 0; j < fields.Length && fieldCount < 8; j++)
                {
                    FieldInfo field = fields[j];
                    string fieldName = Normalize(field.Name);
                    if (!fieldName.Contains("name") && !fieldName.Contains("drop") && !fieldName.Contains("item") && !fieldName.Contains("prefab") && !fieldName.Contains("health") && !fieldName.Contains("destroy"))
                    {
                        continue;
                    }

                    object value = null;
                    try
                    {
                        value = field.GetValue(component);
                    }
                    catch
                    {
                        // An unreadable field is treated as empty.
                    }

                    string rendered = RenderValue(value);
                    // Null values and empty strings render as empty and are left out without using
                    // one of the eight slots.
                    if (string.IsNullOrEmpty(rendered))
                    {
                        continue;
                    }

                    if (builder.Length > 0)
                    {
                        builder.Append("; ");
                    }
                    builder.Append(typeName).Append(".").Append(field.Name).Append("=").Append(rendered);
                    fieldCount++;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Turns a field value into short text, checking in this order: null gives empty; a string
        /// is returned as is; a GameObject becomes GameObject(prefab); any other Unity object
        /// becomes Type(name); a type named like DropTable is unpacked through its drop or item
        /// list; other enumerables list their contents; primitives and decimal use invariant
        /// formatting; anything else falls back to its type name.
        /// </summary>
        private static string RenderValue(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // Strings are handled before the enumerable test because a string is itself an
            // IEnumerable of chars.
            string text = value as string;
            if (text != null)
            {
                return text;
            }

            GameObject go = value as GameObject;
            if (go != null)
            {
                return "GameObject(" + GetPrefabName(go) + ")";
            }

            UnityEngine.Object unityObject = value as UnityEngine.Object;
            if (unityObject != null)
            {
                return unityObject.GetType().Name + "(" + (unityObject.name ?? string.Empty) + ")";
            }

            Type valueType = value.GetType();
            string typeName = valueType.Name;
            // This branch always returns, so a DropTable-like type shows at least its type name
            // when no list inside it can be described.
            if (typeName.IndexOf("DropTable", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string dropDescription = TryDescribeDropContainer(value);
                if (!string.IsNullOrEmpty(dropDescription))
                {
                    return typeName + "(" + dropDescription + ")";
                }
                return typeName;
            }

            IEnumerable enumerable = value as IEnumerable;
            if (enumerable != null && !(value is string))
            {
                string enumerableDescription = TryDescribeEnumerable(enumerable);
                if (!string.IsNullOrEmpty(enumerableDescription))
                {
                    return typeName + "(" + enumerableDescription + ")";
                }
            }

            // Invariant culture prints a value like 1.5 with a dot regardless of the system
            // locale.
            if (valueType.IsPrimitive || value is decimal)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            return typeName;
        }

        /// <summary>
        /// Returns the description of the first field named with drop or item that holds a
        /// non-string collection and describes as non-empty. Fields that fail to read are skipped.
        /// </summary>
        private static string TryDescribeDropContainer(object container)
        {
            if (container == null)
            {
                return string.Empty;
            }

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo[] fields;
            try
            {
                fields = container.GetType().GetFields(flags);
            }
            catch
            {
                return string.Empty;
            }

            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo field = fields[i];
                string fieldName = Normalize(field.Name);
                if (!fieldName.Contains("drop") && !fieldName.Contains("item"))
                {
                    continue;
                }

                object value = null;
                try
                {
                    value = field.GetValue(container);
                }
                catch
                {
                    continue;
                }

                IEnumerable enumerable = value as IEnumerable;
                if (enumerable == null || value is string)
                {
                    continue;
                }

                string description = TryDescribeEnumerable(enumerable);
                if (!string.IsNullOrEmpty(description))
                {
                    return description;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Lists up to eight prefab names from a collection. A GameObject entry is named directly;
        /// for any other entry, the first set GameObject-typed field named with item, prefab or
        /// drop is used. Null entries and entries past the eighth are skipped, though enumeration
        /// runs to the end.
        /// </summary>
        private static string TryDescribeEnumerable(IEnumerable enumerable)
        {
            if (enumerable == null)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            int count = 0;
            foreach (object entry in enumerable)
            {
                if (entry == null || count >= 8)
                {
                    continue;
                }

                GameObject direct = entry as GameObject;
                if (direct != null)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(",");
                    }
                    builder.Append(GetPrefabName(direct));
                    count++;
                    continue;
                }

                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo[] fields;
                try
                {
                    fields = entry.GetType().GetFields(flags);
                }
                catch
                {
                    continue;
                }

                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    if (!typeof(GameObject).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }

                    string fieldName = Normalize(field.Name);
                    if (!fieldName.Contains("item") && !fieldName.Contains("prefab") && !fieldName.Contains("drop"))
                    {
                        continue;
                    }

                    GameObject item = null;
                    try
                    {
                        item = field.GetValue(entry) as GameObject;
                    }
                    catch
                    {
                        // A failed optional field should not block the rest of the ore diagnostic line.
                    }
                    if (item == null)
                    {
                        continue;
                    }

                    if (builder.Length > 0)
                    {
                        builder.Append(",");
                    }
                    builder.Append(GetPrefabName(item));
                    count++;
                    // Only one GameObject field counts per entry, so an entry with several
                    // matching fields adds one name.
                    break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Searches the object and its ancestors, inactive ones included, for a component with a
        /// parameterless GetHoverName that returns string. It returns the first non-empty result,
        /// localized when a Localization instance exists. A method that throws moves the search to
        /// the next component, and no match yields an empty string.
        /// </summary>
        private static string TryGetHoverName(GameObject go)
        {
            Component[] components = go.GetComponentsInParent<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null)
                {
                    continue;
                }

                MethodInfo method = component.GetType().GetMethod("GetHoverName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method == null || method.ReturnType != typeof(string))
                {
                    continue;
                }

                try
                {
                    string value = method.Invoke(component, null) as string;
                    if (string.IsNullOrEmpty(value))
                    {
                        continue;
                    }

                    try
                    {
                        if (Localization.instance != null)
                        {
                            return Localization.instance.Localize(value);
                        }
                    }
                    catch
                    {
                        // Localization can be unavailable while diagnostics are unrelated to UI text.
                    }
                    return value;
                }
                catch
                {
                    // A game method may reject optional state; the generic prefab diagnostic still captures position and name.
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Lists up to eight distinct material names, compared case-insensitively, then adds mesh
        /// names until there are twelve entries in total. Example: with three materials, up to nine
        /// mesh names follow; with ten, only eight materials are written and four meshes fill the
        /// rest. Mesh names are not deduplicated.
        /// </summary>
        private static string GetVisualHints(GameObject go)
        {
            StringBuilder builder = new StringBuilder();
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            HashSet<string> materials = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer.sharedMaterials == null)
                {
                    continue;
                }
                for (int j = 0; j < renderer.sharedMaterials.Length; j++)
                {
                    Material material = renderer.sharedMaterials[j];
                    if (material != null && !string.IsNullOrEmpty(material.name))
                    {
                        materials.Add(material.name);
                    }
                }
            }

            int appended = 0;
            foreach (string materialName in materials)
            {
                if (appended >= 8)
                {
                    break;
                }
                if (builder.Length > 0)
                {
                    builder.Append(",");
                }
                builder.Append("mat:").Append(materialName);
                appended++;
            }

            MeshFilter[] filters = go.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length && appended < 12; i++)
            {
                MeshFilter filter = filters[i];
                if (filter == null || filter.sharedMesh == null || string.IsNullOrEmpty(filter.sharedMesh.name))
                {
                    continue;
                }
                if (builder.Length > 0)
                {
                    builder.Append(",");
                }
                builder.Append("mesh:").Append(filter.sharedMesh.name);
                appended++;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Builds a root-first path of at most eight names joined by "/". Names are collected from
        /// the object upward and then reversed, so Rock under Parent under Root gives
        /// "Root/Parent/Rock". In deeper trees, the topmost ancestors are the ones cut off.
        /// </summary>
        private static string GetHierarchy(Transform transform)
        {
            if (transform == null)
            {
                return string.Empty;
            }

            List<string> names = new List<string>();
            Transform cursor = transform;
            for (int depth = 0; cursor != null && depth < 8; cursor = cursor.parent, depth++)
            {
                names.Add(cursor.name ?? string.Empty);
            }
            names.Reverse();
            return string.Join("/", names.ToArray());
        }

        /// <summary>
        /// Prefers the game's Utils.GetPrefabName with "(Clone)" stripped. If that throws or
        /// returns empty, the object's own name is cleaned the same way.
        /// </summary>
        private static string GetPrefabName(GameObject gameObject)
        {
            if (gameObject == null)
            {
                return string.Empty;
            }

            try
            {
                string name = Utils.GetPrefabName(gameObject);
                if (!string.IsNullOrEmpty(name))
                {
                    return name.Replace("(Clone)", string.Empty).Trim();
                }
            }
            catch
            {
                // Plain GameObject.name is the fallback.
            }

            return (gameObject.name ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// Lower-cases with the invariant culture and keeps only letters and digits, so "Mine_Rock
        /// 5" becomes "minerock5"; null or empty input gives an empty string. The buffer is sized
        /// to the input, since the output can never be longer.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            char[] buffer = new char[value.Length];
            int length = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = char.ToLowerInvariant(value[i]);
                if (char.IsLetterOrDigit(c))
                {
                    buffer[length++] = c;
                }
            }
            return new string(buffer, 0, length);
        }
    }
}
