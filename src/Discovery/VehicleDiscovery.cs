/*
 * Tracks boats and carts near the local player as dynamic map points in the pin database, each
 * keyed by the vehicle's network ZDO identity. Tick runs on a throttle and pulls component
 * snapshots from LiveDiscoveryRegistry. It records each vehicle that is inside the horizontal
 * radius or already has a record, then passes the set of seen keys to the database for alias
 * cleanup, stale pruning and optional removal of unseen points. The Ship, Vagon and ZNetView types
 * and the ZNetView methods are looked up by reflection in the constructor; when any are missing,
 * identity resolution returns null and that vehicle is skipped. NotifyDestroyed removes a record
 * by its key, or else the nearest record of the same kind.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using CalneMex.Wayfinder.Core;
using CalneMex.Wayfinder.Pins;
using UnityEngine;

namespace CalneMex.Wayfinder.Discovery
{
    internal sealed class VehicleDiscovery
    {
        private readonly ManualLogSource _log;
        private readonly WayfinderConfig _config;
        private readonly WayfinderPinDatabase _database;

        /// <summary>
        /// Resolved by name once. A null type disables the matching snapshot scan and the destroy
        /// lookup for that kind.
        /// </summary>
        private readonly Type _shipType;
        private readonly Type _cartType;
        private readonly Type _znetViewType;
        private readonly MethodInfo _getZdoIdMethod;
        private readonly MethodInfo _getZdoMethod;
        private readonly MethodInfo _isValidMethod;
        /// <summary>
        /// Deadline on the unscaled clock; zero lets the next Tick scan at once.
        /// </summary>
        private float _nextScanTime;
        /// <summary>
        /// Set on the first miss even when debug logging is off, so the warning is tried only once
        /// per instance; turning logging on later will not show it.
        /// </summary>
        private bool _warnedMissingShipType;
        private bool _warnedMissingCartType;

        internal VehicleDiscovery(ManualLogSource log, WayfinderConfig config, WayfinderPinDatabase database)
        {
            _log = log;
            _config = config;
            _database = database;
            _shipType = AccessTools.TypeByName("Ship");
            _cartType = AccessTools.TypeByName("Vagon");
            _znetViewType = AccessTools.TypeByName("ZNetView");
            // Each lookup looks for a parameterless instance method, public or not. A missing one
            // stays null and BuildStableVehicleKey moves to the next route.
            _getZdoIdMethod = FindOptionalInstanceMethod(_znetViewType, "GetZDOID");
            _getZdoMethod = FindOptionalInstanceMethod(_znetViewType, "GetZDO");
            _isValidMethod = FindOptionalInstanceMethod(_znetViewType, "IsValid");
        }

        /// <summary>
        /// Besides resetting the throttle, asks the database to merge vehicle records that share a
        /// member key; the returned count is only used for logging.
        /// </summary>
        internal void ResetSession()
        {
            _nextScanTime = 0f;
            int removed = _database.CollapseDuplicateDynamicMemberKeys(WayfinderPinCategory.Vehicle);
            if (removed > 0 && _config.DebugLogging.Value)
            {
                _log.LogInfo("Collapsed " + removed + " duplicate dynamic vehicle record(s) sharing the same stable ZDO identity.");
            }
        }

        /// <summary>
        /// Resets only the throttle and leaves stored records alone.
        /// </summary>
        internal void ClearSession()
        {
            _nextScanTime = 0f;
        }

        internal void Tick()
        {
            // A zero WorldUid, a missing local player or a missing ZNet instance stops the pass
            // before the throttle is touched, so the first valid Tick scans at once.
            if (!_config.Enabled.Value || _database.WorldUid == 0L || Player.m_localPlayer == null || ZNet.instance == null)
            {
                return;
            }

            if (!_config.TrackBoats.Value && !_config.TrackCarts.Value)
            {
                return;
            }

            // The unscaled clock keeps the scan rate independent of Time.timeScale.
            if (Time.unscaledTime < _nextScanTime)
            {
                return;
            }

            // The interval is floored at 0.1 s: a setting of 0.5 schedules the next scan 0.5 s
            // later, while 0 or a negative value gives 0.1 s.
            _nextScanTime = Time.unscaledTime + Mathf.Max(0.1f, _config.VehicleUpdateInterval.Value);

            Vector3 playerPosition = Player.m_localPlayer.transform.position;
            // The radius is floored at 10 and compared squared to avoid a square root; 50 becomes
            // 2500.
            float radius = Mathf.Max(10f, _config.VehicleDiscoveryRadius.Value);
            float radiusSq = radius * radius;
            // One ordinal set is shared by the boat and cart scans and gathers every key recorded
            // this pass; both the alias cleanup and the database pruning read it.
            HashSet<string> seenKeys = new HashSet<string>(StringComparer.Ordinal);

            // Boats and carts come from the live discovery registry rather than a scene-wide search.
            List<LiveVehicleObservation> observations = new List<LiveVehicleObservation>();
            if (_config.TrackBoats.Value)
            {
                ScanSnapshot(LiveDiscoveryRegistry.SnapshotShips(), "boat", playerPosition, radiusSq, seenKeys, observations);
            }

            if (_config.TrackCarts.Value)
            {
                ScanSnapshot(LiveDiscoveryRegistry.SnapshotCarts(), "cart", playerPosition, radiusSq, seenKeys, observations);
            }

            // Runs after both scans so the live key set is complete before aliases near live
            // vehicles are removed.
            CleanupStaleAliases(observations, seenKeys);

            // A vehicle ZDO can be missed for a single pass during ownership/prefab renames.
            // Give the matching stable ZDO key room to reappear before pruning the class.
            float staleAfterSeconds = Mathf.Max(1.25f, Mathf.Max(0.1f, _config.VehicleUpdateInterval.Value) * 3f);
            _database.FinalizeDynamicObservationPass(WayfinderPinCategory.Vehicle, seenKeys, staleAfterSeconds);

            // Keys not in seenKeys are passed here: vehicles absent from the snapshots, inactive,
            // or without a stable identity. Recorded vehicles outside the radius still count as
            // seen.
            if (!_config.KeepLastKnownVehiclePosition.Value)
            {
                _database.RemoveUnseenDynamicPoints(WayfinderPinCategory.Vehicle, seenKeys);
            }
        }

        /// <summary>
        /// Records each active vehicle in the snapshot under its stable key and appends an
        /// observation for the alias pass. Nothing is written when the vehicle's reflected type is
        /// missing or the array is null.
        /// </summary>
        private void ScanSnapshot(Component[] array, string kind, Vector3 playerPosition, float radiusSq, HashSet<string> seenKeys, List<LiveVehicleObservation> observations)
        {
            // A missing type ends the scan even if the snapshot holds components; the warning
            // fires at most once per kind.
            if ((kind == "boat" && _shipType == null) || (kind == "cart" && _cartType == null))
            {
                if (kind == "boat" && !_warnedMissingShipType)
                {
                    _warnedMissingShipType = true;
                    if (_config.DebugLogging.Value) _log.LogWarning("Vehicle tracker could not resolve Valheim Ship type.");
                }
                else if (kind == "cart" && !_warnedMissingCartType)
                {
                    _warnedMissingCartType = true;
                    if (_config.DebugLogging.Value) _log.LogWarning("Vehicle tracker could not resolve Valheim Vagon type.");
                }
                return;
            }

            if (array == null)
            {
                return;
            }

            for (int index = 0; index < array.Length; index++)
            {
                Component vehicle = array[index];
                // Inactive or destroyed entries are skipped and do not land in seenKeys, so the
                // later pruning treats them as unseen.
                if (vehicle == null || vehicle.gameObject == null || !vehicle.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Vector3 position = vehicle.transform.position;
                // Height is ignored, so a boat directly below the player on the water still counts
                // as near.
                bool withinRadius = WithinHorizontalRadius(playerPosition, position, radiusSq);
                string memberKey = BuildStableVehicleKey(vehicle, kind);
                if (string.IsNullOrEmpty(memberKey))
                {
                    // Never guess a per-object identity from instance ID. If ZDO identity is unavailable,
                    // this vehicle is not recorded and no unstable transient alias is created.
                    if (withinRadius && _config.DebugLogging.Value)
                    {
                        _log.LogWarning("Skipping loaded " + kind + " because a stable ZDO identity was not available: " + GetPrefabName(vehicle.gameObject));
                    }
                    continue;
                }

                // A vehicle that already has a record keeps being updated wherever it is in the
                // snapshot; only new vehicles must be inside the radius to get a record.
                bool stableRecordExists = _database.HasDynamicPointByMemberKey(WayfinderPinCategory.Vehicle, memberKey);
                if (!withinRadius && !stableRecordExists)
                {
                    continue;
                }

                seenKeys.Add(memberKey);

                string prefab = GetPrefabName(vehicle.gameObject);
                string displayName = GetDisplayName(kind, prefab);
                // The subtype carries the kind and the prefab name, or the display name when the
                // prefab name is empty; the alias and destroy paths match on its "vehicle:kind:"
                // prefix.
                string subtype = "vehicle:" + kind + ":" + (string.IsNullOrEmpty(prefab) ? displayName : prefab);
                string icon = kind == "cart" ? "wayfinder:cart" : "wayfinder:boat";

                // Exactly one persistent record per stable Valheim vehicle instance; the memberKey never changes.
                _database.UpsertDynamicPoint(subtype, displayName, position, icon, WayfinderPinCategory.Vehicle, memberKey, 0.08f);
                if (observations != null)
                {
                    observations.Add(new LiveVehicleObservation { Kind = kind, StableKey = memberKey, Subtype = subtype, Position = position });
                }
            }
        }

        /// <summary>
        /// Passes each observed position to the database with a 1.35 radius, the kind prefix, the
        /// vehicle's own key and the live key set, and sums the removed counts for the log.
        /// </summary>
        private void CleanupStaleAliases(List<LiveVehicleObservation> observations, HashSet<string> liveMemberKeys)
        {
            if (observations == null || observations.Count == 0)
            {
                return;
            }

            int removed = 0;
            for (int i = 0; i < observations.Count; i++)
            {
                LiveVehicleObservation observation = observations[i];
                // Entries without a stable key are skipped; ScanSnapshot never creates these, but
                // the guard keeps the call arguments valid.
                if (observation == null || string.IsNullOrEmpty(observation.StableKey))
                {
                    continue;
                }

                removed += _database.RemoveStaleDynamicAliasesNear(WayfinderPinCategory.Vehicle, observation.Position, 1.35f, "vehicle:" + observation.Kind + ":", observation.StableKey, liveMemberKeys);
            }

            if (removed > 0 && _config.DebugLogging.Value)
            {
                _log.LogInfo("Removed " + removed + " stale dynamic vehicle alias record(s) near live vehicles.");
            }
        }

        /// <summary>
        /// Searches the source object and its ancestors for a Ship first and then a Vagon; kind
        /// follows whichever type matched.
        /// </summary>
        internal void NotifyDestroyed(GameObject source)
        {
            if (source == null || !_config.RemoveDestroyedVehicles.Value || _database.WorldUid == 0L)
            {
                return;
            }

            Component vehicle = FindVehicleInParents(source, _shipType);
            string kind = "boat";
            if (vehicle == null)
            {
                vehicle = FindVehicleInParents(source, _cartType);
                kind = "cart";
            }

            if (vehicle == null)
            {
                return;
            }

            string memberKey = BuildStableVehicleKey(vehicle, kind);
            bool removed = false;
            // The key can be null when the network view is already invalid during destruction,
            // which leaves only the proximity fallback.
            if (!string.IsNullOrEmpty(memberKey))
            {
                removed = _database.RemoveDynamicPointByMemberKey(WayfinderPinCategory.Vehicle, memberKey);
            }

            // Fall back to the nearest record of the same kind when no stable key matched.
            if (!removed)
            {
                // Removes only a record within 2.25 of the vehicle whose subtype carries the same
                // kind prefix.
                removed = _database.RemoveNearestDynamicPoint(WayfinderPinCategory.Vehicle, vehicle.transform.position, 2.25f, "vehicle:" + kind + ":");
            }

            if (removed && _config.DebugLogging.Value)
            {
                _log.LogInfo("Removed destroyed Wayfinder " + kind + " marker.");
            }
        }

        /// <summary>
        /// Finds the vehicle's ZNetView, rejects it when IsValid returns false, then takes the id
        /// from GetZDOID or else from the m_uid field of GetZDO. Returns null on any failure or a
        /// zero-like id, so a vehicle without a stable identity is never recorded.
        /// </summary>
        private string BuildStableVehicleKey(Component component, string kind)
        {
            if (component == null)
            {
                return null;
            }

            Component znetView = FindZNetView(component);
            if (znetView == null)
            {
                return null;
            }

            if (_isValidMethod != null)
            {
                try
                {
                    object valid = _isValidMethod.Invoke(znetView, null);
                    // Only an explicit false rejects; an exception or a non-bool result lets the
                    // id lookup go on.
                    if (valid is bool && !((bool)valid))
                    {
                        return null;
                    }
                }
                catch { }
            }

            object id = null;
            if (_getZdoIdMethod != null)
            {
                try { id = _getZdoIdMethod.Invoke(znetView, null); } catch { id = null; }
            }

            if (id == null && _getZdoMethod != null)
            {
                try
                {
                    object zdo = _getZdoMethod.Invoke(znetView, null);
                    if (zdo != null)
                    {
                        FieldInfo uidField = zdo.GetType().GetField("m_uid", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (uidField != null) id = uidField.GetValue(zdo);
                    }
                }
                catch { id = null; }
            }

            string stableId = StableIdToString(id);
            // Zero-like ids in any of the three separator forms are treated as no identity.
            if (string.IsNullOrEmpty(stableId) || stableId == "0" || stableId == "0:0" || stableId == "0_0")
            {
                return null;
            }

            // For example user 123 and id 45 give "vehicle:boat:123:45".
            return "vehicle:" + kind + ":" + stableId;
        }

        private static MethodInfo FindOptionalInstanceMethod(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            try
            {
                return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// Joins the user and id members as "user:id" when both can be read and are non-empty;
        /// otherwise falls back to the id object's own ToString, or an empty string if that throws.
        /// </summary>
        private static string StableIdToString(object id)
        {
            if (id == null) return string.Empty;
            try
            {
                Type idType = id.GetType();
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                object userObject = ReadSilentMember(idType, id, flags, "m_userID", "userID", "UserID");
                object idObject = ReadSilentMember(idType, id, flags, "m_id", "id", "ID");
                if (userObject != null && idObject != null)
                {
                    string user = Convert.ToString(userObject);
                    string val = Convert.ToString(idObject);
                    if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(val)) return user + ":" + val;
                }
            }
            catch { }
            try { return id.ToString(); } catch { return string.Empty; }
        }

        /// <summary>
        /// For each name in order, a field is tried before a property of that name, and indexed
        /// properties are skipped; the first one found is returned. Exceptions are swallowed, so a
        /// miss or failure gives null.
        /// </summary>
        private static object ReadSilentMember(Type type, object instance, BindingFlags flags, params string[] names)
        {
            if (type == null || instance == null || names == null) return null;
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                if (string.IsNullOrEmpty(name)) continue;
                try
                {
                    FieldInfo field = type.GetField(name, flags);
                    if (field != null) return field.GetValue(instance);
                }
                catch { }
                try
                {
                    PropertyInfo property = type.GetProperty(name, flags);
                    if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(instance, null);
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Searches the component's own object first, then walks up its ancestors, then searches
        /// its descendants including inactive ones, returning the first ZNetView found.
        /// </summary>
        private Component FindZNetView(Component component)
        {
            if (component == null || _znetViewType == null)
            {
                return null;
            }

            try
            {
                Component same = component.gameObject.GetComponent(_znetViewType);
                if (same != null)
                {
                    return same;
                }
            }
            catch { }

            // The walk starts at the component's own transform, so this repeats the first check
            // before moving to the parents.
            for (Transform current = component.transform; current != null; current = current.parent)
            {
                try
                {
                    Component candidate = current.gameObject.GetComponent(_znetViewType);
                    if (candidate != null)
                    {
                        return candidate;
                    }
                }
                catch { }
            }

            try
            {
                // The first match in Unity's child search order wins when several children carry a
                // ZNetView.
                Component[] found = component.gameObject.GetComponentsInChildren(_znetViewType, true);
                if (found != null && found.Length > 0)
                {
                    return found[0];
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Walks from the source object up to the root and returns the first component of the given
        /// type, or null.
        /// </summary>
        private static Component FindVehicleInParents(GameObject source, Type vehicleType)
        {
            if (source == null || vehicleType == null)
            {
                return null;
            }

            for (Transform current = source.transform; current != null; current = current.parent)
            {
                try
                {
                    Component component = current.gameObject.GetComponent(vehicleType);
                    if (component != null)
                    {
                        return component;
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Delegates naming to WayfinderVehicleNaming from kind and prefab name.
        /// </summary>
        private static string GetDisplayName(string kind, string prefabName)
        {
            return WayfinderVehicleNaming.GetAutomaticDisplayName(kind, prefabName);
        }

        /// <summary>
        /// Prefers Utils.GetPrefabName and falls back to the object name, stripping "(Clone)" and
        /// trimming on either route.
        /// </summary>
        private static string GetPrefabName(GameObject gameObject)
        {
            if (gameObject == null) return string.Empty;
            try
            {
                string raw = Utils.GetPrefabName(gameObject);
                if (!string.IsNullOrEmpty(raw)) return raw.Replace("(Clone)", string.Empty).Trim();
            }
            catch { }
            return (gameObject.name ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// Squared distance in the XZ plane only; the Y axis is ignored.
        /// </summary>
        private static bool WithinHorizontalRadius(Vector3 a, Vector3 b, float radiusSq)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return (dx * dx + dz * dz) <= radiusSq;
        }

        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            char[] chars = new char[value.Length];
            int count = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = char.ToLowerInvariant(value[i]);
                if (char.IsLetterOrDigit(c)) chars[count++] = c;
            }
            return new string(chars, 0, count);
        }

        /// <summary>
        /// One entry per vehicle recorded in this pass, built only after the vehicle has a stable
        /// key, and read by CleanupStaleAliases.
        /// </summary>
        private sealed class LiveVehicleObservation
        {
            internal string Kind;
            internal string StableKey;
            internal string Subtype;
            internal Vector3 Position;
        }
    }
}
