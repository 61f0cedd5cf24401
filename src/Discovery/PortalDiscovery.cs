/*
 * Tracks teleport portals near the local player and records them in the pin database. Tick is
 * throttled by a timer on unscaled time. It takes a snapshot of the live portal registry and keeps
 * portals inside a horizontal radius that may also be revealed. Each kept portal is checked
 * against its network object, then upserted as an observation with a ZDO-id key and a rounded
 * position key. ForceSyncPortal sends one portal down the same path without the timer or the
 * distance filter. NotifyDestroyed unregisters a destroyed portal and removes its observation. Tag
 * and connection state are read by reflection over several candidate member names, and every
 * reflective failure counts as "not found".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using CalneMex.Wayfinder.Core;
using CalneMex.Wayfinder.Pins;
using UnityEngine;

namespace CalneMex.Wayfinder.Discovery
{
    internal sealed class PortalDiscovery
    {
        /// <summary>
        /// Looked up once by Harmony's AccessTools, matching the Minimap.IsExplored overload that
        /// takes a single Vector3. It stays null if no such method exists, and MayReveal then
        /// refuses every position unless unexplored scanning is on.
        /// </summary>
        private static readonly System.Reflection.MethodInfo IsExploredMethod =
            HarmonyLib.AccessTools.Method(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) });

        private readonly ManualLogSource _log;
        private readonly WayfinderConfig _config;
        private readonly WayfinderPinDatabase _database;
        /// <summary>
        /// Earliest Time.unscaledTime at which Tick may scan again. Unscaled time keeps the
        /// interval independent of the game's time scale. A value of 0 lets the next Tick scan at
        /// once.
        /// </summary>
        private float _nextScanTime;

        internal PortalDiscovery(ManualLogSource log, WayfinderConfig config, WayfinderPinDatabase database)
        {
            _log = log;
            _config = config;
            _database = database;
        }

        /// <summary>
        /// Zeroes the scan timer so the next Tick scans immediately, and asks the database to begin
        /// a new portal observation pass.
        /// </summary>
        internal void ResetSession()
        {
            _nextScanTime = 0f;
            _database.BeginPortalObservationPass();
        }

        /// <summary>
        /// Does the same two steps as ResetSession.
        /// </summary>
        internal void ClearSession()
        {
            _nextScanTime = 0f;
            _database.BeginPortalObservationPass();
        }

        internal void Tick()
        {
            // The checks run from cheapest to most specific. A scan only happens while the feature
            // and portal memory are enabled, the database's WorldUid is nonzero, a local player
            // exists and the throttle time has passed.
            if (!_config.Enabled.Value ||
                !_config.RememberPortals.Value ||
                _database.WorldUid == 0L ||
                Player.m_localPlayer == null ||
                Time.unscaledTime < _nextScanTime)
            {
                return;
            }
            // The interval is clamped to at least 0.25 seconds. With PortalSyncInterval set to 0,
            // a scan still runs at most four times per second. The next time is set before
            // scanning, so a throw later in the scan cannot cause a scan on every frame.
            _nextScanTime = Time.unscaledTime + Mathf.Max(0.25f, _config.PortalSyncInterval.Value);
            _database.BeginPortalObservationPass();
            var playerPosition = Player.m_localPlayer.transform.position;
            // The radius is clamped to at least 5. A configured 3 becomes 5, giving radiusSq 25,
            // so the squared distance compared below needs no square root.
            var radius = Mathf.Max(5f, _config.PortalDiscoveryRadius.Value);
            var radiusSq = radius * radius;
            var confirmed = 0;
            // Iterates over a snapshot, so registry changes during the loop, such as
            // NotifyDestroyed unregistering a portal, do not disturb this scan.
            var portals = LiveDiscoveryRegistry.SnapshotPortals();
            for (var i = 0; i < portals.Length; i++)
            {
                var portal = portals[i];
                // Registry entries may be destroyed Unity objects, which compare equal to null and
                // are skipped.
                if (portal == null || portal.gameObject == null)
                {
                    continue;
                }
                var position = portal.transform.position;
                // The distance test ignores height, so a portal directly above or below the player
                // counts as in range. The cheap distance test runs before the reflective
                // MayReveal.
                if (!WithinHorizontalRadius(playerPosition, position, radiusSq) ||
                    !MayReveal(position))
                {
                    continue;
                }
                // Only portals whose upsert returned a record are counted toward the verbose log
                // total.
                if (SyncPortal(portal, "scan"))
                {
                    confirmed++;
                }
            }
            if (_config.DebugLogging.Value && _config.VerboseRuntimeLogging.Value && confirmed > 0)
            {
                _log.LogInfo("Portal sync confirmed " + confirmed + " loaded portal(s).");
            }
        }

        /// <summary>
        /// Syncs one portal on demand, logging it as a "tag-change". It bypasses the scan throttle
        /// and the player distance check but still respects the enable flags, WorldUid and
        /// MayReveal.
        /// </summary>
        internal void ForceSyncPortal(TeleportWorld portal)
        {
            if (portal == null ||
                portal.gameObject == null ||
                !_config.Enabled.Value ||
                !_config.RememberPortals.Value ||
                _database.WorldUid == 0L)
            {
                return;
            }
            if (MayReveal(portal.transform.position))
            {
                SyncPortal(portal, "tag-change");
            }
        }

        /// <summary>
        /// Validates the portal, then gathers its tag, its optional connection state and two
        /// identity keys, and hands them all to the database upsert. The database's out action
        /// becomes the log verb. Returns true only when the database produced a record.
        /// </summary>
        private bool SyncPortal(TeleportWorld portal, string source)
        {
            ZDO zdo;
            Vector3 position;
            string prefabName;
            string stableKey;
            string rejection;
            if (!TryValidatePortal(portal, out zdo, out position, out prefabName, out stableKey, out rejection))
            {
                // On rejection the position and prefab name are whatever TryValidatePortal had
                // filled before it failed, for example Vector3.zero if the ZDO was missing.
                LogPortal("rejected", portal, null, prefabName, string.Empty, position, source, rejection);
                return false;
            }
            var tag = ReadPortalTag(portal);
            bool connected;
            // hasConnectionState tells the database whether connected holds a real reading or is
            // only the default false.
            var hasConnectionState = TryReadConnectionState(portal, out connected);
            // An empty prefab name cannot reach this point because validation rejects it, so the
            // "Portal" fallback only guards the display name.
            var displayName = string.IsNullOrEmpty(prefabName) ? "Portal" : prefabName;
            // The position key comes from the ZDO position, not the scene transform, so it matches
            // the key rebuilt in NotifyDestroyed for the same portal.
            var observationKey = BuildPortalPositionKey(prefabName, position);
            string action;
            var record = _database.UpsertPortalObservation(displayName, tag, position, stableKey, observationKey, hasConnectionState, connected, _config.PortalNameFromTag.Value, out action);
            LogPortal(action, portal, record, prefabName, tag, position, source, record == null ? "database rejected or deliberately suppressed the identity" : string.Empty);
            return record != null;
        }

        /// <summary>
        /// Handles destruction of a game object that may be the portal itself, a parent or a child
        /// of it. The portal is always unregistered from the live registry once found, even if its
        /// stored observation cannot be matched afterwards.
        /// </summary>
        internal void NotifyDestroyed(GameObject source)
        {
            if (source == null || !_config.RemoveDestroyedPortals.Value || _database.WorldUid == 0L)
            {
                return;
            }
            var portal = FindPortal(source);
            if (portal == null || portal.gameObject == null)
            {
                return;
            }
            LiveDiscoveryRegistry.UnregisterPortal(portal);
            ZDO zdo;
            Vector3 position;
            string prefabName;
            string stableKey;
            string rejection;
            // Removal needs the portal to still pass validation, which means an active object and
            // a valid ZNetView and ZDO. Only then can the same ZDO-id and position keys used at
            // upsert time be rebuilt.
            if (TryValidatePortal(portal, out zdo, out position, out prefabName, out stableKey, out rejection) &&
                _database.RemovePortalObservation(stableKey, BuildPortalPositionKey(prefabName, position), position))
            {
                LogPortal("deleted", portal, null, prefabName, ReadPortalTag(portal), position, "destroy", "physical portal destruction observed");
            }
            else if (_config.DebugLogging.Value)
            {
                // Also reached when validation passed but the database found nothing to remove. In
                // that case rejection is empty and the generic "no matching" reason is logged.
                LogPortal("rejected", portal, null, prefabName, string.Empty, position, "destroy", string.IsNullOrEmpty(rejection) ? "no matching persistent portal record" : rejection);
            }
        }

        /// <summary>
        /// Searches upward first, from the source through each parent, so a destroyed child part
        /// resolves to its owning portal. Only if no ancestor has a TeleportWorld does it search
        /// descendants, inactive ones included, and take the first match.
        /// </summary>
        private static TeleportWorld FindPortal(GameObject source)
        {
            if (source == null)
            {
                return null;
            }
            for (var transform = source.transform; transform != null; transform = transform.parent)
            {
                try
                {
                    var portal = transform.gameObject.GetComponent<TeleportWorld>();
                    if (portal != null)
                    {
                        return portal;
                    }
                }
                catch
                {
                }
            }
            try
            {
                var portals = source.GetComponentsInChildren<TeleportWorld>(true);
                if (portals != null && portals.Length > 0)
                {
                    return portals[0];
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Applies checks in order: object present, then a usable prefab name that is not a dungeon
        /// transition, then an enabled and active component, then a valid ZNetView, then a ZDO with
        /// an id and prefab, then a finite in-bounds position that agrees with the scene transform.
        /// All out values are preset, so callers can log them even after a failure.
        /// </summary>
        private bool TryValidatePortal(TeleportWorld portal, out ZDO zdo, out Vector3 position, out string prefabName, out string stableKey, out string rejection)
        {
            zdo = null;
            position = Vector3.zero;
            prefabName = string.Empty;
            stableKey = string.Empty;
            rejection = string.Empty;
            if (portal == null || portal.gameObject == null)
            {
                rejection = "missing TeleportWorld object";
                return false;
            }
            prefabName = GetPrefabName(portal.gameObject);
            var normalizedName = Normalize(prefabName);
            // The name is normalized first. "Dungeon_Entrance" becomes "dungeonentrance", which
            // contains "dungeon" and is rejected.
            if (string.IsNullOrEmpty(normalizedName) ||
                normalizedName.Contains("dungeon"))
            {
                rejection = "prefab name is empty or is a dungeon transition";
                return false;
            }
            if (!portal.enabled || !portal.gameObject.activeInHierarchy)
            {
                rejection = "portal component is inactive or disabled";
                return false;
            }
            var netView = portal.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid())
            {
                rejection = "missing or invalid ZNetView";
                return false;
            }
            zdo = netView.GetZDO();
            if (zdo == null || !zdo.IsValid() || zdo.m_uid == ZDOID.None || zdo.GetPrefab() == 0)
            {
                rejection = "missing, invalid, or identity-less ZDO";
                return false;
            }
            position = zdo.GetPosition();
            if (!IsFinitePosition(position))
            {
                rejection = "ZDO position is not finite or lies outside Valheim world bounds";
                return false;
            }
            var scenePosition = portal.transform.position;
            // The value 6.25 is a squared distance, so the ZDO and transform may differ by at most
            // 2.5 units horizontally and 5 units vertically. This rejects a freshly spawned object
            // whose network position has not yet been applied to its transform.
            if (!IsFinitePosition(scenePosition) ||
                !WithinHorizontalRadius(position, scenePosition, 6.25f) ||
                Mathf.Abs(position.y - scenePosition.y) > 5f)
            {
                rejection = "ZDO and scene-object positions have not settled to the same portal";
                return false;
            }
            // The stable key depends only on the ZDO id and survives moves. The position key built
            // separately serves as a second identity.
            stableKey = "portal:zdo:" + zdo.m_uid.ToString();
            return true;
        }

        /// <summary>
        /// Rounds each coordinate to a tenth of a unit. For "Portal_Wood" at (123.456, 30.04,
        /// -7.72) the key is "portal-pos:portalwood@1235:300:-77", so jitter below about 0.05 units
        /// maps to the same key.
        /// </summary>
        private static string BuildPortalPositionKey(string prefabName, Vector3 position)
        {
            return "portal-pos:" + Normalize(prefabName) + "@" +
                Mathf.RoundToInt(position.x * 10f) + ":" +
                Mathf.RoundToInt(position.y * 10f) + ":" +
                Mathf.RoundToInt(position.z * 10f);
        }

        /// <summary>
        /// Rejects NaN and infinity on every axis. It also requires |x| and |z| to be at most 20000
        /// and y to lie between -5000 and 10000.
        /// </summary>
        private static bool IsFinitePosition(Vector3 position)
        {
            return !float.IsNaN(position.x) && !float.IsNaN(position.y) && !float.IsNaN(position.z) &&
                   !float.IsInfinity(position.x) && !float.IsInfinity(position.y) && !float.IsInfinity(position.z) &&
                   Mathf.Abs(position.x) <= 20000f && Mathf.Abs(position.z) <= 20000f &&
                   position.y >= -5000f && position.y <= 10000f;
        }

        /// <summary>
        /// Writes nothing unless DebugLogging is on. The ZDO id is read again independently, and
        /// lookup failures only leave it as "none", so logging never throws for a half-built
        /// portal.
        /// </summary>
        private void LogPortal(string action, TeleportWorld portal, WayfinderPinRecord record, string prefabName, string tag, Vector3 position, string source, string reason)
        {
            if (!_config.DebugLogging.Value)
            {
                return;
            }
            var zdoText = "none";
            try
            {
                var netView = portal == null ? null : portal.GetComponent<ZNetView>();
                var zdo = netView == null ? null : netView.GetZDO();
                if (zdo != null)
                {
                    zdoText = zdo.m_uid.ToString();
                }
            }
            catch
            {
            }
            _log.LogInfo("Portal " + action + " prefab='" + (prefabName ?? string.Empty) + "' zdo=" + zdoText + " tag='" + (tag ?? string.Empty) + "' position=" + position.ToString() + " source=" + (source ?? string.Empty) + " record=" + (record == null ? "none" : record.id) + (string.IsNullOrEmpty(reason) ? string.Empty : " reason='" + reason + "'"));
        }

        /// <summary>
        /// Tries sources in order and returns the first non-empty one, trimmed. The order is
        /// GetText, then a fixed list of tag-like field and property names, then the "tag" value
        /// stored in the ZDO, then any string field whose name contains "tag" in any case. If all
        /// fail it returns an empty string, never null.
        /// </summary>
        private static string ReadPortalTag(TeleportWorld portal)
        {
            if (portal == null)
            {
                return string.Empty;
            }
            try
            {
                var text = portal.GetText();
                if (!string.IsNullOrEmpty(text))
                {
                    return text.Trim();
                }
            }
            catch
            {
            }
            var type = portal.GetType();
            const System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic;
            var fromMember = ReadStringMember(type, portal, flags, "m_targetTag", "targetTag", "TargetTag", "m_tag", "m_portalTag", "portalTag", "Tag", "tag");
            if (!string.IsNullOrEmpty(fromMember))
            {
                return fromMember.Trim();
            }
            var fromZdo = ReadTagFromZdo(type, portal, flags);
            if (!string.IsNullOrEmpty(fromZdo))
            {
                return fromZdo.Trim();
            }
            try
            {
                // This last fallback scans fields only, not properties, in the order reflection
                // returns them.
                var fields = type.GetFields(flags);
                foreach (var field in fields)
                {
                    if (field == null || field.FieldType != typeof(string))
                    {
                        continue;
                    }
                    var name = field.Name ?? string.Empty;
                    if (name.IndexOf("tag", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    var value = field.GetValue(portal) as string;
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value.Trim();
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Finds the network view through candidate member names and calls its parameterless
        /// GetZDO. It then first tries GetString with the string key "tag". If that yields nothing,
        /// it tries the integer overload with a hash read from a ZDOVars static member, when that
        /// type and member exist in the portal's assembly.
        /// </summary>
        private static string ReadTagFromZdo(Type portalType, TeleportWorld portal, System.Reflection.BindingFlags flags)
        {
            var nview = ReadObjectMember(portalType, portal, flags, "m_nview", "m_netView", "nview", "NetView");
            if (nview == null)
            {
                return string.Empty;
            }
            object zdo = null;
            try
            {
                var method = nview.GetType().GetMethod("GetZDO", flags, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    zdo = method.Invoke(nview, null);
                }
            }
            catch
            {
            }
            if (zdo == null)
            {
                return string.Empty;
            }
            var zdoType = zdo.GetType();
            try
            {
                // Both lookups require an exact (string, string) or (int, string) signature, and
                // the empty-string default means a missing key reads as not found.
                var getStringMethod = zdoType.GetMethod("GetString", flags, null, new[] { typeof(string), typeof(string) }, null);
                if (getStringMethod != null)
                {
                    var value = getStringMethod.Invoke(zdo, new object[] { "tag", string.Empty }) as string;
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
            }
            catch
            {
            }
            try
            {
                var varsType = portalType.Assembly.GetType("ZDOVars");
                if (varsType != null)
                {
                    var hash = ReadStaticIntMember(varsType, "s_tag", "s_portalTag");
                    if (hash.HasValue)
                    {
                        var getStringByHashMethod = zdoType.GetMethod("GetString", flags, null, new[] { typeof(int), typeof(string) }, null);
                        if (getStringByHashMethod != null)
                        {
                            var value = getStringByHashMethod.Invoke(zdo, new object[] { hash.Value, string.Empty }) as string;
                            if (!string.IsNullOrEmpty(value))
                            {
                                return value;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns true with the reading as soon as one source works. Sources are tried in order:
        /// each parameterless bool method in the name list, then, per candidate name, a bool field
        /// and then a bool property. Returns false with connected left false when none exists.
        /// </summary>
        private static bool TryReadConnectionState(TeleportWorld portal, out bool connected)
        {
            connected = false;
            if (portal == null)
            {
                return false;
            }
            var type = portal.GetType();
            const System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic;
            var methodNames = new[] { "HaveTarget", "TargetFound", "IsConnected", "HasTarget", "HasConnectedPortal" };
            for (var i = 0; i < methodNames.Length; i++)
            {
                try
                {
                    var method = type.GetMethod(methodNames[i], flags, null, Type.EmptyTypes, null);
                    // A method with the right name but a non-bool return type is skipped rather
                    // than guessed at.
                    if (method == null || method.ReturnType != typeof(bool))
                    {
                        continue;
                    }
                    var value = method.Invoke(portal, null);
                    if (value is bool)
                    {
                        connected = (bool)value;
                        return true;
                    }
                }
                catch
                {
                }
            }
            var memberNames = new[] { "m_targetFound", "m_target_found", "m_connected", "m_isConnected", "connected", "IsConnected" };
            for (var i = 0; i < memberNames.Length; i++)
            {
                try
                {
                    var field = type.GetField(memberNames[i], flags);
                    if (field != null && field.FieldType == typeof(bool))
                    {
                        connected = (bool)field.GetValue(portal);
                        return true;
                    }
                }
                catch
                {
                }
                try
                {
                    var property = type.GetProperty(memberNames[i], flags);
                    if (property != null && property.PropertyType == typeof(bool) && property.GetIndexParameters().Length == 0)
                    {
                        connected = (bool)property.GetValue(portal, null);
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// For each name, checks a string field and then a non-indexed string property. A member
        /// that holds null or empty does not end the search, so later names still get a chance.
        /// </summary>
        private static string ReadStringMember(Type type, object instance, System.Reflection.BindingFlags flags, params string[] names)
        {
            if (type == null || instance == null || names == null)
            {
                return string.Empty;
            }
            foreach (var name in names)
            {
                try
                {
                    var field = type.GetField(name, flags);
                    if (field != null && field.FieldType == typeof(string))
                    {
                        var value = field.GetValue(instance) as string;
                        if (!string.IsNullOrEmpty(value))
                        {
                            return value;
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    var property = type.GetProperty(name, flags);
                    if (property != null && property.PropertyType == typeof(string) && property.GetIndexParameters().Length == 0)
                    {
                        var value = property.GetValue(instance, null) as string;
                        if (!string.IsNullOrEmpty(value))
                        {
                            return value;
                        }
                    }
                }
                catch
                {
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Like ReadStringMember but accepts a member of any type. Only a null value moves on to
        /// the next candidate.
        /// </summary>
        private static object ReadObjectMember(Type type, object instance, System.Reflection.BindingFlags flags, params string[] names)
        {
            if (type == null || instance == null || names == null)
            {
                return null;
            }
            for (var i = 0; i < names.Length; i++)
            {
                try
                {
                    var field = type.GetField(names[i], flags);
                    if (field != null)
                    {
                        var value = field.GetValue(instance);
                        if (value != null)
                        {
                            return value;
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    var property = type.GetProperty(names[i], flags);
                    if (property != null && property.GetIndexParameters().Length == 0)
                    {
                        var value = property.GetValue(instance, null);
                        if (value != null)
                        {
                            return value;
                        }
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first static int field or property found, even if its value is 0. Null means
        /// none of the names matched.
        /// </summary>
        private static int? ReadStaticIntMember(Type type, params string[] names)
        {
            if (type == null || names == null)
            {
                return null;
            }
            const System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic;
            for (var i = 0; i < names.Length; i++)
            {
                try
                {
                    var field = type.GetField(names[i], flags);
                    if (field != null && field.FieldType == typeof(int))
                    {
                        return (int)field.GetValue(null);
                    }
                }
                catch
                {
                }
                try
                {
                    var property = type.GetProperty(names[i], flags);
                    if (property != null && property.PropertyType == typeof(int) && property.GetIndexParameters().Length == 0)
                    {
                        return (int)property.GetValue(null, null);
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// With ScanUnexploredAreas on, every position may be revealed. Otherwise the position must
        /// report explored on the live minimap. A missing minimap, a missing method, a non-bool
        /// result or an exception all count as unexplored, so the portal stays hidden.
        /// </summary>
        private bool MayReveal(Vector3 position)
        {
            if (_config.ScanUnexploredAreas.Value)
            {
                return true;
            }
            var minimap = Minimap.instance;
            if (minimap == null || IsExploredMethod == null)
            {
                return false;
            }
            try
            {
                var result = IsExploredMethod.Invoke(minimap, new object[] { position });
                return result is bool && (bool)result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers Utils.GetPrefabName and falls back to the object's own name if that fails or
        /// returns empty. Either way "(Clone)" is removed and whitespace trimmed, so
        /// "portal_wood(Clone)" becomes "portal_wood".
        /// </summary>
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
                    return prefab.Replace("(Clone)", string.Empty).Trim();
                }
            }
            catch
            {
            }
            return (gameObject.name ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
        }

        private static bool WithinHorizontalRadius(Vector3 a, Vector3 b, float radiusSq)
        {
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            return dx * dx + dz * dz <= radiusSq;
        }

        /// <summary>
        /// Lowercases and keeps only letters and digits, so "Portal_Wood (1)" becomes
        /// "portalwood1". Null or empty input returns an empty string.
        /// </summary>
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
