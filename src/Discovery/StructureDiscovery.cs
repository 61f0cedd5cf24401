/*
 * Finds the game's generated Location objects near the local player and records them as automatic
 * pins in the pin database. The work is spread across calls under a time budget. TickBudgeted
 * drives a resumable scan. BeginScan snapshots a cached location list and, once per world, purges
 * and normalizes existing records. ProcessLocation filters and records each location, and
 * FinishScan collapses overlapping markers. Scan progress lives in fields and is dropped when the
 * feature is disabled, the player is absent or the world uid changes, and private minimap members
 * are read through reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using CalneMex.Wayfinder.Core;
using CalneMex.Wayfinder.Icons;
using CalneMex.Wayfinder.Pins;
using UnityEngine;

namespace CalneMex.Wayfinder.Discovery
{
    internal sealed class StructureDiscovery
    {
        /// <summary>
        /// Resolved once through AccessTools; if it comes back null, MayReveal reports every
        /// position as unrevealable whenever unexplored scanning is off.
        /// </summary>
        private static readonly MethodInfo IsExploredMethod = AccessTools.Method(typeof(Minimap), "IsExplored", new Type[] { typeof(Vector3) });
        /// <summary>
        /// Reflected minimap pin list; a null field makes HasVanillaBossPinNear always answer
        /// false.
        /// </summary>
        private static readonly FieldInfo PinsField = AccessTools.Field(typeof(Minimap), "m_pins");

        private readonly ManualLogSource _log;
        private readonly WayfinderConfig _config;
        private readonly WayfinderPinDatabase _database;
        private readonly RuntimeIconRegistry _icons;
        /// <summary>
        /// Unscaled time before which no new scan may start; it is set in BeginScan, so the
        /// interval counts from the start of a scan.
        /// </summary>
        private float _nextScanTime;
        /// <summary>
        /// Horizontal position the location cache was taken at, used by GetCachedLocations to
        /// detect large moves.
        /// </summary>
        private Vector3 _locationCacheCenter;
        private float _nextLocationCacheRefresh;
        private bool _locationCacheInitialized;
        private Location[] _cachedLocations = new Location[0];
        /// <summary>
        /// Resumable scan state: the location array, the next index to read, the fixed centre and
        /// squared radius, the remembered count and the database revision before the scan.
        /// </summary>
        private bool _scanInProgress;
        private Location[] _scanLocations = new Location[0];
        private int _scanCursor;
        private Vector3 _scanCenter;
        private float _scanRadiusSq;
        private int _scanRemembered;
        private int _scanRevisionBefore;
        /// <summary>
        /// Set once every location has been read, so a call that runs out of budget before
        /// FinishScan resumes straight at FinishScan.
        /// </summary>
        private bool _scanFinishPending;
        /// <summary>
        /// long.MinValue never equals a real uid, so the first tick of any world counts as a world
        /// change.
        /// </summary>
        private long _scanWorldUid = long.MinValue;
        /// <summary>
        /// World for which the one-time purge, normalization and collapse pass in BeginScan has
        /// already run.
        /// </summary>
        private long _cleanupWorldUid = long.MinValue;

        internal StructureDiscovery(ManualLogSource log, WayfinderConfig config, WayfinderPinDatabase database, RuntimeIconRegistry icons)
        {
            _log = log;
            _config = config;
            _database = database;
            _icons = icons;
        }

        /// <summary>
        /// Uses a 1000 ms budget, which in practice lets a whole scan finish in one call unless it
        /// runs longer than a second.
        /// </summary>
        internal void Tick()
        {
            TickBudgeted(1000d);
        }

        /// <summary>
        /// Returns true only when the budget ran out with work still pending, so the caller knows
        /// to call again; it returns false when idle, gated off or just finished.
        /// </summary>
        internal bool TickBudgeted(double budgetMs)
        {
            // Any failed precondition discards a partially done scan rather than pausing it.
            if (!_config.Enabled.Value || !_config.RememberGeneratedStructures.Value || _database.WorldUid == 0L || Player.m_localPlayer == null)
            {
                ResetActiveScan();
                return false;
            }

            // A scan begun in another world holds that world's locations, so it is thrown away.
            if (_scanWorldUid != _database.WorldUid)
            {
                _scanWorldUid = _database.WorldUid;
                ResetActiveScan();
            }

            long workStarted = DiscoveryWorkBudget.Start();
            if (!_scanInProgress)
            {
                if (Time.unscaledTime < _nextScanTime)
                    return false;

                BeginScan();
                // BeginScan can be costly on the first scan of a world; returning here leaves
                // _scanInProgress set, so the next call continues with the loop.
                if (DiscoveryWorkBudget.Expired(workStarted, budgetMs))
                    return true;
            }

            // The cursor advances before processing, so a location is read once even when the
            // budget expires right after it.
            while (!_scanFinishPending && _scanCursor < _scanLocations.Length)
            {
                Location location = _scanLocations[_scanCursor++];
                ProcessLocation(location);

                if (DiscoveryWorkBudget.Expired(workStarted, budgetMs))
                    return true;
            }

            _scanFinishPending = true;
            if (DiscoveryWorkBudget.Expired(workStarted, budgetMs))
                return true;

            FinishScan();
            return false;
        }

        private void BeginScan()
        {
            // The interval is floored at one second; a configured 0.2 gives a scan at most once
            // per second.
            _nextScanTime = Time.unscaledTime + Mathf.Max(1f, _config.StaticDiscoveryInterval.Value);

            // One-time cleanup per world, before the first scan there.
            if (_cleanupWorldUid != _database.WorldUid)
            {
                _cleanupWorldUid = _database.WorldUid;
                // Forces GetCachedLocations to take a fresh snapshot for the new world.
                _locationCacheInitialized = false;
                // Strips previously stored auto points of the spawner-like kinds that
                // LooksLikePhysicalSpawner now filters out of new scans.
                _database.RemoveAutoPointSubtypesContaining(new string[] { "greydwarfnest", "spawner", "bonepile", "bodypile", "monumentoftorment", "elite monument of torment", "effigyofmalice", "firehole", "surtling" });

                int normalized = NormalizeExistingGeneratedLocationMetadata();
                if (_config.DebugLogging.Value && normalized > 0)
                    _log.LogInfo("Normalized " + normalized + " existing generated-location category/name/art record(s).");

                // The delegate gives each record a grouping key, or null to leave it out. Portals,
                // categories that are not generated locations and records without a default icon
                // key get null. The rest get "generated:" plus their icon key. 18 is the distance
                // passed to the collapse.
                int collapsed = _database.CollapseNearbyAutoPoints(delegate(WayfinderPinRecord record)
                {
                    if (record == null || record.category == WayfinderPinCategory.Portal || !WayfinderIconPolicy.IsGeneratedLocationCategory(record.category))
                        return null;

                    string key = WayfinderIconPolicy.GetDefaultIconKey(record);
                    return string.IsNullOrEmpty(key) ? null : "generated:" + key;
                }, 18f);

                if (_config.DebugLogging.Value && collapsed > 0)
                    _log.LogInfo("Collapsed " + collapsed + " overlapping generated-location marker(s) into one site marker.");
            }

            // The centre is fixed for the whole scan, so player movement during a multi-call scan
            // does not shift the radius test.
            _scanCenter = Player.m_localPlayer.transform.position;
            // The radius is floored at 5 and squared so the per-location test needs no square
            // root.
            float radius = Mathf.Max(5f, _config.StructureDiscoveryRadius.Value);
            _scanRadiusSq = radius * radius;
            // Lets FinishScan skip the collapse pass when the scan added or changed nothing.
            _scanRevisionBefore = _database.Revision;
            _scanLocations = GetCachedLocations(_scanCenter);
            if (_scanLocations == null)
                _scanLocations = new Location[0];
            _scanCursor = 0;
            _scanRemembered = 0;
            _scanFinishPending = false;
            _scanInProgress = true;
        }

        private void ProcessLocation(Location location)
        {
            // Unity's overloaded null check also catches locations whose objects were destroyed
            // since the snapshot.
            if (location == null || location.gameObject == null)
                return;

            Vector3 position = location.transform.position;
            // Only horizontal distance counts; height differences never exclude a location.
            if (!WithinHorizontalRadius(_scanCenter, position, _scanRadiusSq) || !MayReveal(position))
                return;

            string prefabName = GetLocationPrefabName(location);
            if (string.IsNullOrEmpty(prefabName) || ShouldLeaveToVanillaPins(prefabName) || LooksLikePhysicalSpawner(prefabName))
                return;

            // The position is rounded to tenths, so the same prefab at the same spot yields the
            // same key on every scan. For example, "Crypt2" at (123.456, 30.04, -7.26) gives
            // "location:Crypt2@1235:300:-73".
            string locationKey = BuildLocationKey(prefabName, position);
            WayfinderPinCategory category = WayfinderIconPolicy.ClassifyGeneratedLocation(prefabName);
            string displayName = WayfinderIconPolicy.GetGeneratedLocationDisplayName(prefabName);
            string iconKey = WayfinderIconPolicy.GetGeneratedLocationIconKey(prefabName, category);

            string bossDisplayName;
            string trophyLookup;
            // A boss match overrides the category and name the icon policy chose.
            if (TryGetBossInfo(prefabName, out bossDisplayName, out trophyLookup))
            {
                category = WayfinderPinCategory.Boss;
                displayName = bossDisplayName;

                // Boss portal rooms already receive vanilla boss pins. Keep them out of the database so
                // we do not duplicate the boss marker.
                if (HasVanillaBossPinNear(position, 30f))
                    return;

                // Without a built registry, or without a matching trophy, the policy icon key from
                // above is kept.
                if (_icons != null && _icons.IsBuilt)
                {
                    WayfinderIconEntry trophy = _icons.FindBestBossTrophy(trophyLookup);
                    if (trophy != null)
                        iconKey = trophy.Key;
                }
            }

            // Counts every observation that returns a record, which includes confirmations of
            // sites already stored.
            if (_database.AddPointObservation(prefabName, displayName, position, iconKey, category, WayfinderPinSource.InteractionDiscovery, locationKey) != null)
                _scanRemembered++;
        }

        private void FinishScan()
        {
            int collapsed = 0;
            // The collapse runs only if the database revision moved since BeginScan.
            if (_database.Revision != _scanRevisionBefore)
            {
                collapsed = _database.CollapseNearbyAutoPoints(delegate(WayfinderPinRecord record)
                {
                    if (record == null || record.category == WayfinderPinCategory.Portal || !WayfinderIconPolicy.IsGeneratedLocationCategory(record.category))
                        return null;

                    string key = WayfinderIconPolicy.GetDefaultIconKey(record);
                    return string.IsNullOrEmpty(key) ? null : "generated:" + key;
                }, 18f);
            }

            // This summary needs both debug switches and a non-zero result.
            if (_config.DebugLogging.Value && _config.VerboseRuntimeLogging.Value && (_scanRemembered > 0 || collapsed > 0))
                _log.LogInfo("Structure discovery remembered/confirmed " + _scanRemembered + " generated POIs and collapsed " + collapsed + " overlapping site marker(s).");

            // Clearing the array drops the reference to the shared location snapshot;
            // _nextScanTime is left as BeginScan set it.
            _scanInProgress = false;
            _scanFinishPending = false;
            _scanLocations = new Location[0];
            _scanCursor = 0;
        }

        /// <summary>
        /// Clears scan progress without logging or collapsing and leaves _nextScanTime untouched,
        /// so a new scan still waits for the time already set.
        /// </summary>
        private void ResetActiveScan()
        {
            _scanInProgress = false;
            _scanFinishPending = false;
            _scanLocations = new Location[0];
            _scanCursor = 0;
        }

        private Location[] GetCachedLocations(Vector3 center)
        {
            // The snapshot is refreshed on first use, when it is null, after its interval, or
            // after a horizontal move of at least 64 units. The interval is the larger of 12 s and
            // three scan intervals: an interval of 5 gives 15 s, and an interval of 2 gives 12 s.
            float dx = center.x - _locationCacheCenter.x;
            float dz = center.z - _locationCacheCenter.z;
            bool movedSignificantly = (dx * dx + dz * dz) >= 64f * 64f;
            if (!_locationCacheInitialized || _cachedLocations == null || Time.unscaledTime >= _nextLocationCacheRefresh || movedSignificantly)
            {
                _cachedLocations = LiveDiscoveryRegistry.SnapshotLocations();
                _locationCacheInitialized = true;
                _locationCacheCenter = center;
                float interval = Mathf.Max(12f, _config.StaticDiscoveryInterval.Value * 3f);
                _nextLocationCacheRefresh = Time.unscaledTime + interval;
            }

            return _cachedLocations;
        }

        /// <summary>
        /// Prefers Utils.GetPrefabName and falls back to the GameObject name when that throws or
        /// returns empty; both are cleaned, so "Crypt2(Clone)" becomes "Crypt2".
        /// </summary>
        private static string GetLocationPrefabName(Location location)
        {
            if (location == null || location.gameObject == null)
                return string.Empty;

            try
            {
                string prefabName = Utils.GetPrefabName(location.gameObject);
                if (!string.IsNullOrEmpty(prefabName))
                    return CleanPrefabName(prefabName);
            }
            catch
            {
            }

            return CleanPrefabName(location.gameObject.name ?? string.Empty);
        }

        private static string CleanPrefabName(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            return value.Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// With unexplored scanning on, every position may be revealed; otherwise the minimap's
        /// private IsExplored decides.
        /// </summary>
        private bool MayReveal(Vector3 position)
        {
            if (_config.ScanUnexploredAreas.Value)
                return true;

            Minimap map = Minimap.instance;
            if (map == null || IsExploredMethod == null)
                return false;

            // When unexplored scanning is off, only remember structures the minimap has already explored.
            try
            {
                object value = IsExploredMethod.Invoke(map, new object[] { position });
                // A failed call or a non-bool result is treated as unexplored.
                return value is bool && (bool)value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs once per world from BeginScan. It rewrites category, name and icon on stored auto
        /// records that came from generated locations. It also purges ignored noise and boss sites
        /// that now have a vanilla boss pin. Manual, imported and vanilla-sourced records are never
        /// touched. Removals and updates are collected first and applied after the loop, so the
        /// list being walked is not altered mid-iteration. The result is changes plus purges.
        /// </summary>
        private int NormalizeExistingGeneratedLocationMetadata()
        {
            IReadOnlyList<WayfinderPinRecord> records = _database.Records;
            if (records == null)
                return 0;

            List<WayfinderPinRecord> changed = new List<WayfinderPinRecord>();
            List<string> purged = new List<string>();
            for (int i = 0; i < records.Count; i++)
            {
                WayfinderPinRecord record = records[i];
                if (record == null || record.source == WayfinderPinSource.Manual || record.source == WayfinderPinSource.Imported || record.source == WayfinderPinSource.Vanilla)
                    continue;
                if (!IsGeneratedLocationRecord(record))
                    continue;
                if (IsIgnoredGeneratedLocationNoise(record.subtype))
                {
                    if (!string.IsNullOrEmpty(record.id))
                        purged.Add(record.id);
                    continue;
                }
                // Records in these categories, and runestones, keep their stored metadata
                // unchanged; a boss record still goes on to the purge below once the map shows
                // that boss.
                if ((record.category == WayfinderPinCategory.Boss && !(TryGetBossInfo(record.subtype, out _, out _) && HasVanillaBossPinNear(record.Position, 30f))) || record.category == WayfinderPinCategory.Trader || record.category == WayfinderPinCategory.Portal || record.category == WayfinderPinCategory.Spawner || WayfinderIconPolicy.IsRunestoneName(record.subtype) || string.Equals(record.iconKey, "wayfinder:runestone", StringComparison.OrdinalIgnoreCase) || TraderIdentity.IsTraderLocationPrefab(record.subtype))
                    continue;

                string bossDisplayName;
                string trophyLookup;
                WayfinderPinCategory category;
                string displayName;
                string iconKey;
                if (TryGetBossInfo(record.subtype, out bossDisplayName, out trophyLookup))
                {
                    // Let the real vanilla Boss pin own this location and remove any duplicate auto marker near that boss.
                    if (HasVanillaBossPinNear(record.Position, 30f))
                    {
                        if (!string.IsNullOrEmpty(record.id))
                            purged.Add(record.id);
                        continue;
                    }

                    category = WayfinderPinCategory.Boss;
                    displayName = bossDisplayName;
                    iconKey = record.iconKey;
                    if (_icons != null && _icons.IsBuilt)
                    {
                        WayfinderIconEntry trophy = _icons.FindBestBossTrophy(trophyLookup);
                        if (trophy != null && !string.IsNullOrEmpty(trophy.Key))
                            iconKey = trophy.Key;
                    }
                    // A boss record with no stored icon and no trophy still gets a creature icon.
                    if (string.IsNullOrEmpty(iconKey))
                        iconKey = "wayfinder:creature";
                }
                else
                {
                    category = WayfinderIconPolicy.ClassifyGeneratedLocation(record.subtype);
                    displayName = WayfinderIconPolicy.GetGeneratedLocationDisplayName(record.subtype);
                    iconKey = WayfinderIconPolicy.GetGeneratedLocationIconKey(record.subtype, category);
                }

                // Fields are written only when they differ, and an empty computed name or icon
                // never overwrites the stored value.
                bool recordChanged = false;
                if (record.category != category)
                {
                    record.category = category;
                    recordChanged = true;
                }
                // Names compare case-sensitively, but icon keys ignore case, so a case-only icon
                // difference is not a change.
                if (!string.IsNullOrEmpty(displayName) && !string.Equals(record.displayName, displayName, StringComparison.Ordinal))
                {
                    record.displayName = displayName;
                    recordChanged = true;
                }
                if (!string.IsNullOrEmpty(iconKey) && !string.Equals(record.iconKey, iconKey, StringComparison.OrdinalIgnoreCase))
                {
                    record.iconKey = iconKey;
                    recordChanged = true;
                }

                if (recordChanged)
                    changed.Add(record);
            }

            for (int i = 0; i < purged.Count; i++)
                _database.Remove(purged[i], false);
            for (int i = 0; i < changed.Count; i++)
                _database.AddOrUpdate(changed[i]);
            return changed.Count + purged.Count;
        }

        /// <summary>
        /// A record counts as a generated location if any cluster member key starts with
        /// "location:", the prefix BuildLocationKey writes.
        /// </summary>
        private static bool IsGeneratedLocationRecord(WayfinderPinRecord record)
        {
            if (record == null || record.members == null)
                return false;

            for (int i = 0; i < record.members.Count; i++)
            {
                WayfinderClusterMember member = record.members[i];
                if (member != null && !string.IsNullOrEmpty(member.key) && member.key.StartsWith("location:", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True means skip. Empty names, ignored noise, vegvisirs, the start temple, sacrificial
        /// stones, boss-guidance runestones and trader or merchant sites are all left to the game's
        /// own pins.
        /// </summary>
        private static bool ShouldLeaveToVanillaPins(string prefabName)
        {
            string n = Normalize(prefabName);
            if (n.Length == 0)
                return true;
            if (IsIgnoredGeneratedLocationNoise(prefabName))
                return true;

            // Vegvisirs, the start temple, sacrificial stones and boss-guidance runestones are never saved automatically.
            if (WayfinderIconPolicy.IsVegvisirName(prefabName))
                return true;
            if (n.Contains("starttemple") || n.Contains("sacrificial") || WayfinderIconPolicy.IsBossGuidanceRunestoneName(prefabName))
                return true;

            if (TraderIdentity.IsTraderLocationPrefab(prefabName) || n.Contains("merchant") || n.Contains("haldor") || n.Contains("hildir") || n.Contains("bogwitch"))
                return true;

            return false;
        }

        private static bool IsIgnoredGeneratedLocationNoise(string prefabName)
        {
            string n = Normalize(prefabName);
            if (n.Length == 0)
                return false;

            // Infested trees and greydwarf camp archetypes are kept out of automatic discovery.
            return n.Contains("infestedtree") || n.Contains("greydwarfcamp");
        }

        /// <summary>
        /// These substrings match the list BeginScan purges from stored records, so stale and new
        /// spawner sites are treated alike.
        /// </summary>
        private static bool LooksLikePhysicalSpawner(string prefabName)
        {
            string n = Normalize(prefabName);
            if (n.Length == 0)
                return false;
            return n.Contains("greydwarfnest") || n.Contains("spawner") || n.Contains("bonepile") || n.Contains("bodypile")
                || n.Contains("monumentoftorment") || n.Contains("effigyofmalice") || n.Contains("firehole") || n.Contains("surtling");
        }

        /// <summary>
        /// Matches substrings of the normalized name, with the first matching boss winning.
        /// "Eikthyrnir" normalizes to "eikthyrnir" and maps to Eikthyr. "elder" must be the whole
        /// normalized name, while "theelder" may appear anywhere. The trophy lookup is the short
        /// name passed to FindBestBossTrophy.
        /// </summary>
        private static bool TryGetBossInfo(string prefabName, out string displayName, out string trophyLookup)
        {
            displayName = string.Empty;
            trophyLookup = string.Empty;
            string n = Normalize(prefabName);

            if (n.Contains("eikthyrnir") || n.Contains("eikthyr"))
            {
                displayName = "Eikthyr";
                trophyLookup = "Eikthyr";
                return true;
            }

            if (n.Contains("gdking") || n.Contains("theelder") || n == "elder")
            {
                displayName = "The Elder";
                trophyLookup = "Elder";
                return true;
            }

            if (n.Contains("bonemass"))
            {
                displayName = "Bonemass";
                trophyLookup = "Bonemass";
                return true;
            }

            if (n.Contains("dragonqueen") || n.Contains("moder"))
            {
                displayName = "Moder";
                trophyLookup = "Moder";
                return true;
            }

            if (n.Contains("goblinking") || n.Contains("yagluth"))
            {
                displayName = "Yagluth";
                trophyLookup = "Yagluth";
                return true;
            }

            if (n.Contains("seekerqueen") || n.Contains("queenboss") || n.Contains("mistlandsdvergrbossentrance") || n.Contains("dvergrbossentrance"))
            {
                displayName = "The Queen";
                trophyLookup = "Queen";
                return true;
            }

            if (n.Contains("fader") || n.Contains("faderboss"))
            {
                displayName = "Fader";
                trophyLookup = "Fader";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks only Boss-type pins on the horizontal plane. With a radius of 30, a pin 20 units
        /// east and 25 north lies at a squared distance of 1025, which is over 900, so it does not
        /// count. Reflection failures are swallowed and reported as false.
        /// </summary>
        private static bool HasVanillaBossPinNear(Vector3 position, float radius)
        {
            Minimap map = Minimap.instance;
            if (map == null || PinsField == null)
                return false;

            try
            {
                List<Minimap.PinData> pins = PinsField.GetValue(map) as List<Minimap.PinData>;
                if (pins == null)
                    return false;

                float radiusSq = radius * radius;
                for (int i = 0; i < pins.Count; i++)
                {
                    Minimap.PinData pin = pins[i];
                    if (pin == null || pin.m_type != Minimap.PinType.Boss)
                        continue;

                    float dx = pin.m_pos.x - position.x;
                    float dz = pin.m_pos.z - position.z;
                    if ((dx * dx + dz * dz) <= radiusSq)
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Any dungeon-like substring in the normalized name gives Dungeon; everything else is a
        /// PointOfInterest.
        /// </summary>
        private static WayfinderPinCategory ClassifyLocation(string prefabName)
        {
            string n = Normalize(prefabName);
            if (n.Contains("crypt") || n.Contains("burial") || n.Contains("cave") || n.Contains("mine") || n.Contains("tomb") ||
                n.Contains("dungeon") || n.Contains("citadel") || n.Contains("sealedtower") || n.Contains("howlingcavern") ||
                n.Contains("putridhole"))
            {
                return WayfinderPinCategory.Dungeon;
            }

            return WayfinderPinCategory.PointOfInterest;
        }

        /// <summary>
        /// Underscores become spaces, then a space is inserted before an uppercase letter that
        /// follows a lowercase one and before a digit that follows a non-digit. For example,
        /// "Mountain_Cave02" becomes "Mountain Cave 02", and empty input gives "Point of Interest".
        /// </summary>
        private static string HumanizePrefabName(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
                return "Point of Interest";

            string raw = prefabName.Replace("(Clone)", string.Empty).Replace('_', ' ').Trim();
            StringBuilder sb = new StringBuilder(raw.Length + 8);
            char previous = '\0';
            for (int i = 0; i < raw.Length; i++)
            {
                char ch = raw[i];
                if (i > 0 && ch != ' ' && previous != ' ')
                {
                    if ((char.IsUpper(ch) && char.IsLower(previous)) || (char.IsDigit(ch) && !char.IsDigit(previous)))
                        sb.Append(' ');
                }
                sb.Append(ch);
                previous = ch;
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Zero-valued coordinates give zeros in the key; negative ones keep their minus sign.
        /// </summary>
        private static string BuildLocationKey(string prefabName, Vector3 position)
        {
            return "location:" + prefabName + "@" + Mathf.RoundToInt(position.x * 10f) + ":" + Mathf.RoundToInt(position.y * 10f) + ":" + Mathf.RoundToInt(position.z * 10f);
        }

        private static bool WithinHorizontalRadius(Vector3 a, Vector3 b, float radiusSq)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return (dx * dx + dz * dz) <= radiusSq;
        }

        /// <summary>
        /// Lowercases invariantly and keeps only letters and digits, so "Dragonqueen_Altar(Clone)"
        /// becomes "dragonqueenaltarclone". Every substring test in this class runs on this form.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            char[] chars = new char[value.Length];
            int count = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char lower = char.ToLowerInvariant(value[i]);
                if (char.IsLetterOrDigit(lower))
                    chars[count++] = lower;
            }
            return new string(chars, 0, count);
        }
    }
}
