/*
 * Turns objects that the local player hits or picks, or that an area scan reports, into resource
 * pin observations in the pin database. The inputs are pickables, two kinds of mine rock, visible
 * ore nodes and drop-on-destroy nodes. Each entry point checks config toggles and a loaded world,
 * then maps the object to a representative item prefab, either by normalized name matching or from
 * its drop table. ObserveItemSource then applies the shared filters, picks a canonical subtype and
 * icon key, and records the observation. ApplyLiveFilterCleanup and RepairKnownResourceIcons
 * rework stored records, skipping repeat work until the world or their inputs change.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using CalneMex.Wayfinder.Core;
using CalneMex.Wayfinder.Icons;
using CalneMex.Wayfinder.Pins;
using UnityEngine;

namespace CalneMex.Wayfinder.Discovery
{
    /// <summary>
    /// Holds no per-object state. The only mutable fields are the change markers for the two
    /// maintenance passes, so observations can arrive in any order.
    /// </summary>
    internal sealed class ResourceDiscovery
    {
        /// <summary>
        /// Height threshold: positions with y above this count as dungeon interior, both for live
        /// suppression and for removing stored pins.
        /// </summary>
        private const float DungeonInteriorY = 3000.0f;
        private readonly ManualLogSource _log;
        private readonly WayfinderConfig _config;
        private readonly RuntimeIconRegistry _icons;
        private readonly WayfinderPinDatabase _database;
        /// <summary>
        /// Seeded with long.MinValue so the first cleanup for any loaded world never matches the
        /// marker. A zero world uid returns before the markers are compared.
        /// </summary>
        private long _lastCleanupWorldUid = long.MinValue;
        /// <summary>
        /// Joined toggle values from the last cleanup run. Together with the world uid it decides
        /// whether ApplyLiveFilterCleanup has anything new to do.
        /// </summary>
        private string _lastCleanupSignature = string.Empty;
        /// <summary>
        /// Marker for RepairKnownResourceIcons. With the record count below, it lets repeated calls
        /// skip the full record pass until the world or the number of records changes.
        /// </summary>
        private long _lastIconRepairWorldUid = long.MinValue;
        /// <summary>
        /// -1 can never equal a real count, so the first repair in a world always runs.
        /// </summary>
        private int _lastIconRepairRecordCount = -1;

        internal ResourceDiscovery(
            ManualLogSource log,
            WayfinderConfig config,
            RuntimeIconRegistry icons,
            WayfinderPinDatabase database)
        {
            _log = log;
            _config = config;
            _icons = icons;
            _database = database;
        }

        /// <summary>
        /// Interaction path for pickables. The pickable's own item prefab is the resource, so no
        /// name matching is needed, and the member key uses the "pickable:" prefix.
        /// </summary>
        internal void ObservePickable(Pickable pickable)
        {
            if (!CanDiscoverInteraction() || ShouldSuppressDungeonContents())
            {
                return;
            }

            if (pickable == null || pickable.m_itemPrefab == null)
            {
                return;
            }

            ObserveItemSource(
                pickable.m_itemPrefab,
                pickable.transform.position,
                "pickable:" + StableObjectKey(pickable.gameObject),
                WayfinderPinSource.InteractionDiscovery);
        }

        /// <summary>
        /// Same as ObservePickable but gated by the area-scan toggle and recorded with the AreaScan
        /// source. Both paths build an identical member key for the same object at the same
        /// position.
        /// </summary>
        internal void ObservePickableFromScan(Pickable pickable)
        {
            if (!CanDiscoverAreaScan() || ShouldSuppressDungeonContents())
            {
                return;
            }

            if (pickable == null || pickable.m_itemPrefab == null)
            {
                return;
            }

            ObserveItemSource(
                pickable.m_itemPrefab,
                pickable.transform.position,
                "pickable:" + StableObjectKey(pickable.gameObject),
                WayfinderPinSource.AreaScan);
        }

        /// <summary>
        /// Only hits whose attacker is the local player count; hits by anyone else return early.
        /// </summary>
        internal void ObserveMineRock(MineRock rock, HitData hit)
        {
            if (!CanDiscoverInteraction() || ShouldSuppressDungeonContents())
            {
                return;
            }

            if (rock == null || !WasHitByLocalPlayer(hit))
            {
                return;
            }

            // Maps the rock to an item by its object name plus m_name, falling back to its drop
            // table. A null result means nothing is recorded.
            GameObject dropSource = ResolveMineableResourceItem(rock.gameObject, rock.m_name, rock.m_dropItems);
            if (dropSource != null)
            {
                ObserveItemSource(
                    dropSource,
                    rock.transform.position,
                    "minerock:" + StableObjectKey(rock.gameObject),
                    WayfinderPinSource.InteractionDiscovery);
            }
        }

        /// <summary>
        /// Scan path for MineRock. Unlike the hit path, silver and iron-scrap rocks are skipped
        /// here, so those can be pinned only through a direct local hit.
        /// </summary>
        internal void ObserveMineRockFromScan(MineRock rock)
        {
            if (!CanDiscoverAreaScan() || ShouldSuppressDungeonContents())
            {
                return;
            }

            if (rock == null || IsWishboneOnlyMineable(rock.gameObject, rock.m_name))
            {
                return;
            }

            GameObject dropSource = ResolveMineableResourceItem(rock.gameObject, rock.m_name, rock.m_dropItems);
            if (dropSource != null)
            {
                ObserveItemSource(
                    dropSource,
                    rock.transform.position,
                    "minerock:" + StableObjectKey(rock.gameObject),
                    WayfinderPinSource.AreaScan);
            }
        }

        /// <summary>
        /// MineRock5 counterpart of ObserveMineRock. The "minerock5:" prefix keeps its member keys
        /// apart from MineRock keys for the same name and position.
        /// </summary>
        internal void ObserveMineRock5(MineRock5 rock, HitData hit)
        {
            if (!CanDiscoverInteraction() || ShouldSuppressDungeonContents())
            {
                return;
            }

            if (rock == null || !WasHitByLocalPlayer(hit))
            {
                return;
            }

            GameObject dropSource = ResolveMineableResourceItem(rock.gameObject, rock.m_name, rock.m_dropItems);
            if (dropSource != null)
            {
                ObserveItemSource(
                    dropSource,
                    rock.transform.position,
                    "minerock5:" + StableObjectKey(rock.gameObject),
                    WayfinderPinSource.InteractionDiscovery);
            }
        }

        /// <summary>
        /// Scan counterpart for MineRock5, with the same silver and iron-scrap exclusion as
        /// ObserveMineRockFromScan.
        /// </summary>
        internal void ObserveMineRock5FromScan(MineRock5 rock)
        {
            if (!CanDiscoverAreaScan() || ShouldSuppressDungeonContents())
            {
                return;
            }

            if (rock == null || IsWishboneOnlyMineable(rock.gameObject, rock.m_name))
            {
                return;
            }

            GameObject dropSource = ResolveMineableResourceItem(rock.gameObject, rock.m_name, rock.m_dropItems);
            if (dropSource != null)
            {
                ObserveItemSource(
                    dropSource,
                    rock.transform.position,
                    "minerock5:" + StableObjectKey(rock.gameObject),
                    WayfinderPinSource.AreaScan);
            }
        }

        /// <summary>
        /// Handles scan hits known only by a resource prefab name. Returns true once the
        /// observation reaches ObserveItemSource, which may still drop it, and false when a guard
        /// here rejects it.
        /// </summary>
        internal bool ObserveVisibleMineableFromScan(GameObject sourceObject, string resourcePrefab)
        {
            if (!CanDiscoverAreaScan() || sourceObject == null || string.IsNullOrEmpty(resourcePrefab))
            {
                return false;
            }

            // There is no player-interior check on this path; dungeon filtering rests only on the
            // object's own height.
            Vector3 position = sourceObject.transform.position;
            if (ShouldSuppressResourcePosition(position))
            {
                return false;
            }

            // Exact-name test for silver plus any iron-scrap token after normalizing. For example,
            // "Silver_Ore" normalizes to "silverore" and is rejected.
            if (IsWishboneOnlyResourcePrefab(resourcePrefab))
            {
                return false;
            }

            // Maps the prefab name to an item through ObjectDB. An unmatched name is looked up as
            // an item prefab directly, and null ends the call.
            GameObject itemPrefab = FindRepresentativeResourceItem(resourcePrefab);
            if (itemPrefab == null)
            {
                return false;
            }

            // The key includes the resource prefab, so two different resources reported for one
            // object position stay distinct members.
            ObserveItemSource(itemPrefab, position, "visualore:" + resourcePrefab + ":" + StableObjectKey(sourceObject), WayfinderPinSource.AreaScan);
            return true;
        }

        /// <summary>
        /// Scan path for objects that drop items when destroyed. Only nodes whose name or drop
        /// table names a known ore or material pass, and silver or iron-scrap nodes are then
        /// excluded.
        /// </summary>
        internal bool ObserveDropOnDestroyedFromScan(DropOnDestroyed dropper)
        {
            if (!CanDiscoverAreaScan() || dropper == null)
            {
                return false;
            }

            Vector3 position = dropper.transform.position;
            if (ShouldSuppressResourcePosition(position))
            {
                return false;
            }

            // The drop table is read by reflection and may be null. IsKnownMineableDropNode can
            // still accept the node on its name alone.
            DropTable table = GetDropOnDestroyedTable(dropper);
            if (!IsKnownMineableDropNode(dropper.gameObject, table))
            {
                return false;
            }

            if (IsWishboneOnlyMineable(dropper.gameObject, dropper.gameObject.name))
            {
                return false;
            }

            // Hover text stands in for a configured name, so a node with a generic object name can
            // still match by the text it shows.
            GameObject itemPrefab = ResolveMineableResourceItem(dropper.gameObject, GetHoverTextOrName(dropper.gameObject), table);
            if (itemPrefab == null)
            {
                return false;
            }

            ObserveItemSource(itemPrefab, position, "destroyeddrop:" + StableObjectKey(dropper.gameObject), WayfinderPinSource.AreaScan);
            return true;
        }

        /// <summary>
        /// Interaction path for destructible drop nodes hit by the local player. The
        /// DropOnDestroyed component is searched on the hit object, then its parents, then its
        /// children, since the hit object need not be the one carrying it.
        /// </summary>
        internal void ObserveDestructibleDrop(GameObject hitObject, HitData hit)
        {
            if (!CanDiscoverInteraction() || hitObject == null || !WasHitByLocalPlayer(hit))
            {
                return;
            }

            DropOnDestroyed dropper = hitObject.GetComponent<DropOnDestroyed>();
            if (dropper == null)
            {
                dropper = hitObject.GetComponentInParent<DropOnDestroyed>();
            }
            if (dropper == null)
            {
                dropper = hitObject.GetComponentInChildren<DropOnDestroyed>();
            }
            if (dropper == null)
            {
                return;
            }

            // Position and key come from the dropper, not the hit object, so hits on different
            // parts of one node give the same member key.
            Vector3 position = dropper.transform.position;
            if (ShouldSuppressResourcePosition(position))
            {
                return;
            }

            DropTable table = GetDropOnDestroyedTable(dropper);
            // Unlike the scan path, there is no silver or iron-scrap exclusion here; such sources
            // go on to ObserveItemSource and its rules.
            if (!IsKnownMineableDropNode(dropper.gameObject, table))
            {
                return;
            }

            GameObject itemPrefab = ResolveMineableResourceItem(dropper.gameObject, GetHoverTextOrName(dropper.gameObject), table);
            if (itemPrefab != null)
            {
                ObserveItemSource(
                    itemPrefab,
                    position,
                    "destroyeddrop:" + StableObjectKey(dropper.gameObject),
                    WayfinderPinSource.InteractionDiscovery);
            }
        }

        /// <summary>
        /// Removes stored automatic pins that current settings no longer allow. Re-enabling a
        /// toggle adds nothing back; pins return only through new observations.
        /// </summary>
        internal void ApplyLiveFilterCleanup()
        {
            if (_database.WorldUid == 0L)
            {
                return;
            }

            // Example: stone on, branches off, flint on, dandelions on and dungeon scanning off
            // give "True|False|True|True|False". Any toggle change produces a different string and
            // reruns the cleanup.
            string signature = _config.AutoPinStone.Value + "|" +
                _config.AutoPinBranches.Value + "|" +
                _config.AutoPinFlint.Value + "|" +
                _config.AutoPinDandelions.Value + "|" +
                _config.ScanDungeonContents.Value;
            // Skips when both the world and the settings match the last run, so frequent calls
            // cost only building and comparing the string.
            if (_lastCleanupWorldUid == _database.WorldUid &&
                string.Equals(_lastCleanupSignature, signature, StringComparison.Ordinal))
            {
                return;
            }

            // Markers are updated before the removals, so a removal that throws is not retried for
            // the same world and settings.
            _lastCleanupWorldUid = _database.WorldUid;
            _lastCleanupSignature = signature;

            if (!_config.AutoPinStone.Value)
            {
                _database.RemoveAutoResourceSubtype("Stone");
            }

            if (!_config.AutoPinBranches.Value)
            {
                // Both subtypes fall under the branches toggle, as in ShouldAutoPinResource, which
                // sends "Wood" and any name containing "branch" to the same setting.
                _database.RemoveAutoResourceSubtype("Wood");
                _database.RemoveAutoResourceSubtype("Branch");
            }

            if (!_config.AutoPinFlint.Value)
            {
                _database.RemoveAutoResourceSubtype("Flint");
            }

            if (!_config.AutoPinDandelions.Value)
            {
                _database.RemoveAutoResourceSubtype("Dandelion");
            }

            // Applies to stored pins the rule ObserveItemSource applies to new ones: low-value
            // subtypes within 12 units horizontally of a generated-location pin are dropped.
            _database.RemoveResourceMembers((subtype, position) => IsLowValueResource(subtype) && IsNearGeneratedSite(position, 12f));
            // Silver and iron-scrap pins added by area scan are purged under both name spellings,
            // leaving only those from direct interaction.
            _database.RemoveAutoResourceSubtypeBySource("Silver", WayfinderPinSource.AreaScan);
            _database.RemoveAutoResourceSubtypeBySource("SilverOre", WayfinderPinSource.AreaScan);
            _database.RemoveAutoResourceSubtypeBySource("IronScrap", WayfinderPinSource.AreaScan);
            _database.RemoveAutoResourceSubtypeBySource("ScrapIron", WayfinderPinSource.AreaScan);
            // Iron scrap above the dungeon height is removed whatever its source and even with
            // dungeon scanning enabled, matching ShouldSuppressOreObservation.
            _database.RemoveAutoResourceSubtypeAboveY("IronScrap", DungeonInteriorY);
            _database.RemoveAutoResourceSubtypeAboveY("ScrapIron", DungeonInteriorY);
            // Runs only with dungeon scanning off, applying ShouldSuppressResourcePosition's
            // height rule to pins stored before the setting changed.
            if (!_config.ScanDungeonContents.Value)
            {
                _database.RemoveAutoDungeonResources(DungeonInteriorY);
            }
        }

        /// <summary>
        /// All three must hold. A zero world uid blocks observation, as it does in
        /// ApplyLiveFilterCleanup and RepairKnownResourceIcons.
        /// </summary>
        private bool CanDiscoverInteraction()
        {
            return _config.Enabled.Value && _config.InteractionDiscovery.Value && _database.WorldUid != 0L;
        }

        /// <summary>
        /// Same gate for the scan paths, using the area-scanning toggle instead of the interaction
        /// toggle.
        /// </summary>
        private bool CanDiscoverAreaScan()
        {
            return _config.Enabled.Value && _config.AreaScanning.Value && _database.WorldUid != 0L;
        }

        /// <summary>
        /// Decides by where the player stands rather than where the object is. With no local player
        /// it does not suppress, leaving only the per-position check.
        /// </summary>
        private bool ShouldSuppressDungeonContents()
        {
            if (_config.ScanDungeonContents.Value)
            {
                return false;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }

            // If InInterior throws, the player's own height is compared with DungeonInteriorY
            // instead.
            try
            {
                return player.InInterior();
            }
            catch
            {
                return player.transform != null && player.transform.position.y > DungeonInteriorY;
            }
        }

        /// <summary>
        /// Shared sink for every observe path. Filters run in order: object height, a usable
        /// ItemDrop, per-resource toggles, silver and iron rules, then low-value-near-site. Only
        /// then are the subtype and icon chosen and the observation recorded.
        /// </summary>
        private void ObserveItemSource(GameObject itemPrefab, Vector3 position, string memberKey, WayfinderPinSource source)
        {
            if (itemPrefab == null)
            {
                return;
            }

            if (ShouldSuppressResourcePosition(position))
            {
                return;
            }

            // The item's shared data supplies the display-name token below, so prefabs without it
            // are ignored.
            ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                return;
            }

            // Example: "CopperOre(Clone)" becomes "CopperOre", which passes the toggles and is
            // stored under the canonical key "Copper".
            string resourceName = CleanPrefabName(itemPrefab.name ?? string.Empty);
            if (string.IsNullOrEmpty(resourceName) || !ShouldAutoPinResource(resourceName))
            {
                return;
            }

            if (ShouldSuppressOreObservation(resourceName, position, source))
            {
                return;
            }

            string displayName = Localize(itemDrop.m_itemData.m_shared.m_name, resourceName);
            // Several spellings map to one subtype: "TinOre" and "Tin" both become "Tin", so
            // differently named sources of one material share a resource type.
            string canonicalKey = CanonicalResourceKey(resourceName);
            // Low-value names have no canonical mapping and pass through unchanged, so "Stone" is
            // tested here as "Stone".
            if (IsLowValueResource(canonicalKey) && IsNearGeneratedSite(position, 12f))
            {
                return;
            }

            // Empty means the icon registry is not built or found no match. The record then gets a
            // plain "item:" key, and the registry is marked dirty when that key has no sprite yet.
            // RepairKnownResourceIcons later rewrites the key once a resolved one exists.
            string iconKey = ResolveResourceIconKey(resourceName);
            if (string.IsNullOrEmpty(iconKey))
            {
                iconKey = "item:" + resourceName;
                Sprite found;
                if (!_icons.TryGet(iconKey, out found))
                {
                    _icons.MarkDirty();
                }
            }

            // The member key identifies this source object within the record the database returns.
            // That record, possibly null, is used here only for logging.
            WayfinderPinRecord record = _database.AddResourceObservation(
                canonicalKey,
                displayName,
                position,
                iconKey,
                source,
                memberKey);

            // Needs both debug and verbose logging, since this fires on every accepted
            // observation.
            if (_config.DebugLogging.Value && _config.VerboseRuntimeLogging.Value && record != null)
            {
                _log.LogInfo("Remembered resource: " + displayName + " (cluster count " + record.count +
                             ", icon " + iconKey +
                             ", pos " + position.x.ToString("0.0") + "," + position.z.ToString("0.0") +
                             ", member " + memberKey + ")");
            }
        }

        /// <summary>
        /// Rewrites stored resource records whose icon key or subtype disagrees with current
        /// resolution, then saves each changed record once. Without force it runs only when the
        /// world or the record count differs from the last run.
        /// </summary>
        internal void RepairKnownResourceIcons(bool force = false)
        {
            if (!_icons.IsBuilt || _database.WorldUid == 0L)
            {
                return;
            }

            int recordCount = _database.Records != null ? _database.Records.Count : 0;
            if (!force && _lastIconRepairWorldUid == _database.WorldUid && _lastIconRepairRecordCount == recordCount)
            {
                return;
            }

            _lastIconRepairWorldUid = _database.WorldUid;
            _lastIconRepairRecordCount = recordCount;

            // A record can be added twice, once for its icon and once for its subtype; the id set
            // below writes it back only once.
            List<WayfinderPinRecord> changed = new List<WayfinderPinRecord>();
            var records = _database.Records;
            for (int i = 0; i < records.Count; i++)
            {
                WayfinderPinRecord record = records[i];
                if (record == null || record.category != WayfinderPinCategory.Resource)
                {
                    continue;
                }

                // Resolution starts from the stored subtype. A record saved as "TinOre" with a
                // fallback "item:TinOre" key gets the registry's resolved key and the subtype
                // "Tin".
                string resolved = ResolveResourceIconKey(record.subtype);
                if (string.IsNullOrEmpty(resolved))
                {
                    continue;
                }

                // The comparison ignores case, so keys that differ only in casing are left as
                // stored.
                if (!string.Equals(record.iconKey, resolved, StringComparison.OrdinalIgnoreCase))
                {
                    record.iconKey = resolved;
                    changed.Add(record);
                }

                string canonicalSubtype = CanonicalResourceKey(record.subtype);
                if (!string.IsNullOrEmpty(canonicalSubtype) &&
                    !string.Equals(record.subtype, canonicalSubtype, StringComparison.OrdinalIgnoreCase))
                {
                    record.subtype = canonicalSubtype;
                    changed.Add(record);
                }
            }

            // Records without an id keep their in-memory changes but are not passed to
            // AddOrUpdate.
            HashSet<string> changedIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < changed.Count; i++)
            {
                WayfinderPinRecord record = changed[i];
                if (record != null && !string.IsNullOrEmpty(record.id) && changedIds.Add(record.id))
                {
                    _database.AddOrUpdate(record);
                }
            }

            if (_config.DebugLogging.Value && changedIds.Count > 0)
            {
                _log.LogInfo("Repaired " + changedIds.Count + " persisted resource icon records.");
            }
        }

        /// <summary>
        /// Uses horizontal distance only, so height is ignored. Example with radius 12: a site at x
        /// 100, z 100 and a resource at 108, 109 give 64 + 81 = 145, which exceeds 144, so it is
        /// not near.
        /// </summary>
        private bool IsNearGeneratedSite(Vector3 position, float radius)
        {
            var records = _database.Records;
            if (records == null || radius <= 0.0f)
            {
                return false;
            }

            float radiusSquared = radius * radius;
            for (int i = 0; i < records.Count; i++)
            {
                WayfinderPinRecord record = records[i];
                if (record == null || !WayfinderIconPolicy.IsGeneratedLocationCategory(record.category))
                {
                    continue;
                }

                float dx = record.Position.x - position.x;
                float dz = record.Position.z - position.z;
                if (dx * dx + dz * dz <= radiusSquared)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The subtype is normalized before comparing, so "Stone", "STONE" and "Wood " all match.
        /// </summary>
        private static bool IsLowValueResource(string subtype)
        {
            string normalized = Normalize(subtype);
            return normalized == "stone" ||
                normalized == "wood" ||
                normalized == "branch" ||
                normalized == "flint" ||
                normalized == "dandelion";
        }

        /// <summary>
        /// Families are tested by substring in a fixed order, and the first hit wins. Each prefers
        /// an exact "item:&lt;prefab&gt;" sprite, then the registry's best match over the listed
        /// candidates. Names matching no family go to the registry's best match for the raw name,
        /// and the result is empty while the registry is not built.
        /// </summary>
        private string ResolveResourceIconKey(string resourceName)
        {
            if (!_icons.IsBuilt || string.IsNullOrEmpty(resourceName))
            {
                return string.Empty;
            }

            string normalized = Normalize(resourceName);

            if (normalized.Contains("copper"))
            {
                string exact = ExactIconKey("CopperOre");
                return string.IsNullOrEmpty(exact) ? _icons.FindBestItemKey("CopperOre", "$item_copperore", "Copper") : exact;
            }

            // Checked after copper, so a name containing both resolves to the copper icon.
            if (normalized.Contains("tin"))
            {
                string exact = ExactIconKey("TinOre");
                return string.IsNullOrEmpty(exact) ? _icons.FindBestItemKey("TinOre", "$item_tinore", "Tin") : exact;
            }

            if (normalized.Contains("obsidian"))
            {
                string exact = ExactIconKey("Obsidian");
                return string.IsNullOrEmpty(exact) ? _icons.FindBestItemKey("Obsidian") : exact;
            }

            if (normalized.Contains("silver"))
            {
                string exact = ExactIconKey("SilverOre");
                return string.IsNullOrEmpty(exact) ? _icons.FindBestItemKey("SilverOre", "$item_silverore", "Silver") : exact;
            }

            // The "muddy" token sends muddy scrap piles here even when the name does not say iron.
            if (normalized.Contains("ironscrap") || normalized.Contains("scrapiron") || normalized.Contains("muddy"))
            {
                string exact = ExactIconKey("IronScrap");
                return string.IsNullOrEmpty(exact) ? _icons.FindBestItemKey("IronScrap", "ScrapIron") : exact;
            }

            if (normalized.Contains("flametal"))
            {
                // Flametal Ore New must win over the old FlametalOre prefab. Prefer the exact new icon and fall back
                // only when this Valheim build does not have the New prefab available.
                string exact = ExactIconKey("FlametalOreNew");
                if (string.IsNullOrEmpty(exact))
                {
                    exact = ExactIconKey("FlametalOre");
                }
                return string.IsNullOrEmpty(exact) ? _icons.FindBestItemKey("FlametalOreNew", "FlametalOre", "FlametalNew", "Flametal") : exact;
            }

            if (normalized.Contains("blackmarble"))
            {
                return ExactOrBest("BlackMarble");
            }

            if (normalized.Contains("softtissue"))
            {
                return ExactOrBest("SoftTissue");
            }

            if (normalized.Contains("crystal"))
            {
                return ExactOrBest("Crystal");
            }

            if (normalized.Contains("guck"))
            {
                return ExactOrBest("Guck");
            }

            // Names outside every family are resolved by the registry unchanged, with no exact-key
            // step.
            return _icons.FindBestItemKey(resourceName);
        }

        /// <summary>
        /// Returns the exact key when a sprite exists under "item:" plus the name, else the
        /// registry's best match for that name.
        /// </summary>
        private string ExactOrBest(string prefabName)
        {
            string exact = ExactIconKey(prefabName);
            return string.IsNullOrEmpty(exact) ? _icons.FindBestItemKey(prefabName) : exact;
        }

        /// <summary>
        /// Returns the key only when the registry holds a non-null sprite for it, so callers can
        /// test for empty to choose a fallback.
        /// </summary>
        private string ExactIconKey(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return string.Empty;
            }

            string key = "item:" + prefabName;
            Sprite sprite;
            return _icons.TryGet(key, out sprite) && sprite != null ? key : string.Empty;
        }

        /// <summary>
        /// Collapses ore and material spellings to one subtype name, using the same family order as
        /// ResolveResourceIconKey. Anything else, including null or empty input, comes back
        /// unchanged. Examples: "SilverOre" gives "Silver" and "MuddyScrapPile" gives "IronScrap".
        /// </summary>
        private static string CanonicalResourceKey(string resourceName)
        {
            if (string.IsNullOrEmpty(resourceName))
            {
                return resourceName;
            }

            string normalized = Normalize(resourceName);
            if (normalized.Contains("copper")) return "Copper";
            if (normalized.Contains("tin")) return "Tin";
            if (normalized.Contains("obsidian")) return "Obsidian";
            if (normalized.Contains("silver")) return "Silver";
            if (normalized.Contains("ironscrap") || normalized.Contains("scrapiron") || normalized.Contains("muddy")) return "IronScrap";
            if (normalized.Contains("flametal")) return "Flametal";
            if (normalized.Contains("blackmarble")) return "BlackMarble";
            if (normalized.Contains("softtissue")) return "SoftTissue";
            if (normalized.Contains("crystal")) return "Crystal";
            if (normalized.Contains("guck")) return "Guck";
            return resourceName;
        }

        /// <summary>
        /// Per-resource toggles for low-value items, matched on the cleaned prefab name ignoring
        /// case; any other name is allowed. Example: "BeechBranch" contains "branch" and follows
        /// the branches toggle.
        /// </summary>
        private bool ShouldAutoPinResource(string prefabName)
        {
            if (string.Equals(prefabName, "Stone", StringComparison.OrdinalIgnoreCase))
            {
                return _config.AutoPinStone.Value;
            }

            if (string.Equals(prefabName, "Wood", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Branch", StringComparison.OrdinalIgnoreCase) ||
                prefabName.IndexOf("branch", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return _config.AutoPinBranches.Value;
            }

            if (string.Equals(prefabName, "Flint", StringComparison.OrdinalIgnoreCase))
            {
                return _config.AutoPinFlint.Value;
            }

            if (string.Equals(prefabName, "Dandelion", StringComparison.OrdinalIgnoreCase))
            {
                return _config.AutoPinDandelions.Value;
            }

            return true;
        }

        /// <summary>
        /// Object-height counterpart of ShouldSuppressDungeonContents, applied regardless of where
        /// the player stands.
        /// </summary>
        private bool ShouldSuppressResourcePosition(Vector3 position)
        {
            return !_config.ScanDungeonContents.Value && position.y > DungeonInteriorY;
        }

        /// <summary>
        /// Reads the drop table by reflection. It tries the field named m_dropWhenDestroyed first,
        /// then any instance field of DropTable type with a non-null value, in the order reflection
        /// lists them. Any exception yields null.
        /// </summary>
        private static DropTable GetDropOnDestroyedTable(DropOnDestroyed dropper)
        {
            if (dropper == null)
            {
                return null;
            }

            try
            {
                const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                FieldInfo named = typeof(DropOnDestroyed).GetField("m_dropWhenDestroyed", flags);
                if (named != null)
                {
                    DropTable value = named.GetValue(dropper) as DropTable;
                    if (value != null)
                    {
                        return value;
                    }
                }

                FieldInfo[] fields = typeof(DropOnDestroyed).GetFields(flags);
                for (int i = 0; i < fields.Length; i++)
                {
                    if (typeof(DropTable).IsAssignableFrom(fields[i].FieldType))
                    {
                        DropTable value = fields[i].GetValue(dropper) as DropTable;
                        if (value != null)
                        {
                            return value;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Accepts a node if its cleaned object name contains a known ore or material token, else
        /// if any drop in its table does. The drop check uses longer tokens such as "tinore" and
        /// "copperore", and has no "meteorite" or "muddy" token.
        /// </summary>
        private static bool IsKnownMineableDropNode(GameObject worldObject, DropTable table)
        {
            string objectName = Normalize(worldObject == null ? string.Empty : CleanPrefabName(worldObject.name ?? string.Empty));
            if (objectName.Contains("tin") ||
                objectName.Contains("copper") ||
                objectName.Contains("silver") ||
                objectName.Contains("obsidian") ||
                objectName.Contains("flametal") ||
                objectName.Contains("meteorite") ||
                objectName.Contains("muddy") ||
                objectName.Contains("scrapiron") ||
                objectName.Contains("ironscrap") ||
                objectName.Contains("blackmarble") ||
                objectName.Contains("softtissue") ||
                objectName.Contains("crystal") ||
                objectName.Contains("guck"))
            {
                return true;
            }

            if (table == null || table.m_drops == null)
            {
                return false;
            }

            for (int i = 0; i < table.m_drops.Count; i++)
            {
                GameObject item = table.m_drops[i].m_item;
                if (item == null)
                {
                    continue;
                }

                string itemName = Normalize(CleanPrefabName(item.name ?? string.Empty));
                if (itemName.Contains("tinore") ||
                    itemName.Contains("copperore") ||
                    itemName.Contains("silverore") ||
                    itemName.Contains("obsidian") ||
                    itemName.Contains("flametal") ||
                    itemName.Contains("ironscrap") ||
                    itemName.Contains("scrapiron") ||
                    itemName.Contains("blackmarble") ||
                    itemName.Contains("softtissue") ||
                    itemName.Contains("crystal") ||
                    itemName.Contains("guck"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Prefers text from the HoverText component's parameterless GetHoverText, invoked by
        /// reflection. Any failure or empty text falls back to the raw object name, which is not
        /// cleaned here and may still carry "(Clone)".
        /// </summary>
        private static string GetHoverTextOrName(GameObject gameObject)
        {
            if (gameObject == null)
            {
                return string.Empty;
            }

            try
            {
                HoverText hover = gameObject.GetComponent<HoverText>();
                if (hover != null)
                {
                    MethodInfo method = typeof(HoverText).GetMethod("GetHoverText", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (method != null && method.GetParameters().Length == 0)
                    {
                        string hoverText = method.Invoke(hover, null) as string;
                        if (!string.IsNullOrEmpty(hoverText))
                        {
                            return hoverText;
                        }
                    }
                }
            }
            catch
            {
            }

            return gameObject.name ?? string.Empty;
        }

        /// <summary>
        /// Maps a resource prefab name to an item prefab. Silver and iron are tested last here,
        /// after crystal and guck, and unmatched names are looked up as given.
        /// </summary>
        private static GameObject FindRepresentativeResourceItem(string resourcePrefab)
        {
            string normalized = Normalize(resourcePrefab);
            if (normalized.Contains("copper")) return FindObjectDbItem("CopperOre", "Copper");
            if (normalized.Contains("tin")) return FindObjectDbItem("TinOre", "Tin");
            if (normalized.Contains("obsidian")) return FindObjectDbItem("Obsidian");
            if (normalized.Contains("flametal")) return FindObjectDbItem("FlametalOreNew", "FlametalOre", "FlametalNew", "Flametal");
            if (normalized.Contains("blackmarble")) return FindObjectDbItem("BlackMarble");
            if (normalized.Contains("softtissue")) return FindObjectDbItem("SoftTissue");
            if (normalized.Contains("crystal")) return FindObjectDbItem("Crystal");
            if (normalized.Contains("guck")) return FindObjectDbItem("Guck");
            if (normalized.Contains("silver")) return FindObjectDbItem("SilverOre", "Silver");
            if (IsIronIdentity(normalized)) return FindObjectDbItem("IronScrap", "ScrapIron");
            return FindObjectDbItem(resourcePrefab);
        }

        /// <summary>
        /// Silver or iron-scrap nodes, judged from the cleaned object name joined with the
        /// configured name, are the ones the scan paths leave out.
        /// </summary>
        private static bool IsWishboneOnlyMineable(GameObject worldObject, string configuredName)
        {
            string normalized = Normalize((worldObject == null ? string.Empty : CleanPrefabName(worldObject.name ?? string.Empty)) + " " + (configuredName ?? string.Empty));
            return normalized.Contains("silver") || IsIronIdentity(normalized);
        }

        /// <summary>
        /// Name-only variant: silver must match exactly, while iron-scrap tokens may appear
        /// anywhere in the name.
        /// </summary>
        private static bool IsWishboneOnlyResourcePrefab(string prefabName)
        {
            string normalized = Normalize(prefabName);
            return normalized == "silver" || normalized == "silverore" || IsIronIdentity(normalized);
        }

        /// <summary>
        /// Expects already normalized input of lowercase letters and digits; empty input is never
        /// iron.
        /// </summary>
        private static bool IsIronIdentity(string normalized)
        {
            if (string.IsNullOrEmpty(normalized))
            {
                return false;
            }

            return normalized.Contains("ironscrap") || normalized.Contains("scrapiron") ||
                   normalized.Contains("muddyscrap") || normalized.Contains("muddypile") ||
                   normalized.Contains("muddy") || normalized.Contains("buriediron");
        }

        /// <summary>
        /// Two rules apply. Area scans never record silver or iron scrap, and iron scrap above
        /// DungeonInteriorY is dropped from any source, even with dungeon scanning enabled.
        /// </summary>
        private bool ShouldSuppressOreObservation(string prefabName, Vector3 position, WayfinderPinSource source)
        {
            string normalized = Normalize(prefabName);

            if (source == WayfinderPinSource.AreaScan)
            {
                if (normalized == "silver" || normalized == "silverore" || IsIronIdentity(normalized))
                {
                    return true;
                }
            }

            if (IsIronIdentity(normalized) && position.y > DungeonInteriorY)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The object name and configured name are joined, so a family match in either counts. The
        /// drop table decides only when no family matches or ObjectDB lacks the expected item.
        /// </summary>
        private static GameObject ResolveMineableResourceItem(GameObject worldObject, string configuredName, DropTable table)
        {
            string name = Normalize((worldObject == null ? string.Empty : CleanPrefabName(worldObject.name ?? string.Empty)) + " " + (configuredName ?? string.Empty));
            GameObject expected = null;

            if (name.Contains("copper")) expected = FindObjectDbItem("CopperOre", "Copper");
            else if (name.Contains("tin")) expected = FindObjectDbItem("TinOre", "Tin");
            else if (name.Contains("silver")) expected = FindObjectDbItem("SilverOre", "Silver");
            else if (name.Contains("obsidian")) expected = FindObjectDbItem("Obsidian");
            else if (name.Contains("flametal")) expected = FindObjectDbItem("FlametalOreNew", "FlametalOre", "FlametalNew", "Flametal");
            else if (name.Contains("muddy") || name.Contains("scrapiron") || name.Contains("ironscrap")) expected = FindObjectDbItem("IronScrap", "ScrapIron");
            else if (name.Contains("blackmarble")) expected = FindObjectDbItem("BlackMarble");
            else if (name.Contains("softtissue")) expected = FindObjectDbItem("SoftTissue");
            else if (name.Contains("crystal")) expected = FindObjectDbItem("Crystal");
            else if (name.Contains("guck")) expected = FindObjectDbItem("Guck");

            return expected != null ? expected : FindPrimaryDrop(table);
        }

        /// <summary>
        /// Tries each candidate name in turn and returns the first hit, so earlier names win, e.g.
        /// "FlametalOreNew" before "FlametalOre". Per name, GetItemPrefab is tried first, then a
        /// case-insensitive scan of m_items by cleaned name. Returns null while ObjectDB has no
        /// instance.
        /// </summary>
        private static GameObject FindObjectDbItem(params string[] prefabNames)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || prefabNames == null)
            {
                return null;
            }

            foreach (string prefabName in prefabNames)
            {
                if (string.IsNullOrEmpty(prefabName))
                {
                    continue;
                }

                // Exceptions from the direct lookup are swallowed, so the linear scan still runs
                // for this name.
                try
                {
                    GameObject direct = db.GetItemPrefab(prefabName);
                    if (direct != null)
                    {
                        return direct;
                    }
                }
                catch
                {
                }

                if (db.m_items == null)
                {
                    continue;
                }

                for (int i = 0; i < db.m_items.Count; i++)
                {
                    GameObject item = db.m_items[i];
                    if (item == null)
                    {
                        continue;
                    }

                    if (string.Equals(CleanPrefabName(item.name ?? string.Empty), prefabName, StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same joined-name test as IsWishboneOnlyMineable but checks silver only.
        /// </summary>
        private static bool IsSilverMineable(GameObject worldObject, string configuredName)
        {
            string name = Normalize((worldObject == null ? string.Empty : CleanPrefabName(worldObject.name ?? string.Empty)) + " " + (configuredName ?? string.Empty));
            return name.Contains("silver");
        }

        /// <summary>
        /// Matches only the exact silver names, without the iron-scrap tokens of
        /// IsWishboneOnlyResourcePrefab.
        /// </summary>
        private static bool IsSilverResourcePrefab(string prefabName)
        {
            string normalized = Normalize(prefabName);
            return normalized == "silver" || normalized == "silverore";
        }

        /// <summary>
        /// Prefers the first drop that is not Stone, else the first usable one. Examples: [Stone,
        /// CopperOre] gives CopperOre, [Stone] gives Stone, and an empty or all-null table gives
        /// null.
        /// </summary>
        private static GameObject FindPrimaryDrop(DropTable table)
        {
            if (table == null || table.m_drops == null || table.m_drops.Count == 0)
            {
                return null;
            }

            GameObject firstUsable = null;
            for (int i = 0; i < table.m_drops.Count; i++)
            {
                DropTable.DropData drop = table.m_drops[i];
                if (drop.m_item == null)
                {
                    continue;
                }

                if (firstUsable == null)
                {
                    firstUsable = drop.m_item;
                }

                string rawName = CleanPrefabName(drop.m_item.name ?? string.Empty);
                if (!IsGenericRockByproduct(rawName))
                {
                    return drop.m_item;
                }
            }

            return firstUsable;
        }

        /// <summary>
        /// Only "Stone", ignoring case, counts as a byproduct.
        /// </summary>
        private static bool IsGenericRockByproduct(string prefabName)
        {
            return prefabName.Equals("Stone", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the attacker with the local player by reference. A null hit or no local player
        /// means the hit is not the player's.
        /// </summary>
        private static bool WasHitByLocalPlayer(HitData hit)
        {
            if (hit == null || Player.m_localPlayer == null)
            {
                return false;
            }

            return hit.GetAttacker() == Player.m_localPlayer;
        }

        /// <summary>
        /// An empty token returns the fallback prefab name. Otherwise it returns the localized
        /// text, or the raw token when localization is missing or throws.
        /// </summary>
        private static string Localize(string rawName, string fallback)
        {
            if (string.IsNullOrEmpty(rawName))
            {
                return fallback;
            }

            try
            {
                if (Localization.instance != null)
                {
                    return Localization.instance.Localize(rawName);
                }
            }
            catch
            {
            }

            return rawName;
        }

        /// <summary>
        /// Builds a key from the cleaned name and the position rounded to tenths, so reports of one
        /// object at a fixed spot give the same key each time. Example: "rock4_copper(Clone)" at
        /// (12.34, 30.06, -5.57) gives "rock4_copper@123:301:-56".
        /// </summary>
        private static string StableObjectKey(GameObject gameObject)
        {
            if (gameObject == null)
            {
                return "missing";
            }

            Vector3 position = gameObject.transform.position;
            return CleanPrefabName(gameObject.name ?? "resource") + "@" +
                Mathf.RoundToInt(position.x * 10.0f) + ":" +
                Mathf.RoundToInt(position.y * 10.0f) + ":" +
                Mathf.RoundToInt(position.z * 10.0f);
        }

        private static string CleanPrefabName(string value)
        {
            // Removes every "(Clone)" occurrence, then trims; null or empty input gives an empty
            // string.
            return string.IsNullOrEmpty(value) ? string.Empty : value.Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// Lowercases with the invariant culture and drops anything that is not a letter or digit.
        /// "Copper Ore (Clone)" becomes "copperoreclone"; every substring test in this class relies
        /// on this form.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // The buffer is sized to the input, since the output can only be as long or shorter.
            char[] buffer = new char[value.Length];
            int used = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = char.ToLowerInvariant(value[i]);
                if (char.IsLetterOrDigit(c))
                {
                    buffer[used++] = c;
                }
            }

            return new string(buffer, 0, used);
        }
    }
}
