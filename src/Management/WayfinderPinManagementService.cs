/*
 * Serves a pin database to its callers: it searches and sorts records, renames them, pairs portals
 * by tag, edits favourite, scale, category, colour and icon, creates and deletes manual pins, and
 * manages tracked pins and hidden categories. Tracking is stored as a slot on each record.
 * EnsureTrackedSlots runs before the tracking reads and before SetTracked, so slots are distinct
 * and in range before they are counted or assigned. Hidden categories live in a text setting; a
 * parsed set is cached, reparsed only when that text changes, and written back on each change.
 * Record edits are saved through AddOrUpdate, and tracking changes through MarkMetadataChanged.
 */
using CalneMex.Wayfinder.Core;
using CalneMex.Wayfinder.Pins;
using CalneMex.Wayfinder.Tracking;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalneMex.Wayfinder.Management
{
    internal sealed class WayfinderPinManagementService
    {
        private readonly WayfinderConfig _config;
        private readonly WayfinderPinDatabase _database;
        /// <summary>
        /// Parsed copy of the HiddenCategories setting. _lastHiddenValue is the text it was parsed
        /// from, so an outside edit of the setting is picked up on the next read.
        /// </summary>
        private readonly HashSet<WayfinderPinCategory> _hidden = new HashSet<WayfinderPinCategory>();
        private string _lastHiddenValue;

        internal WayfinderPinManagementService(WayfinderConfig config, WayfinderPinDatabase database)
        {
            _config = config;
            _database = database;
        }

        internal IReadOnlyList<WayfinderPinRecord> Records
        {
            get
            {
                return _database.Records;
            }
        }

        internal int MaxTrackedPins
        {
            get
            {
                // Tracking is limited to 1–5 slots, whatever the setting holds: one per colour of
                // the tracking palette, the size of the occupied arrays below.
                return Mathf.Clamp(_config.MaxTrackedPins.Value, 1, TrackedColorPalette.SlotCount);
            }
        }

        /// <summary>
        /// Runs the slot check first, which can untrack records that no longer fit. The count
        /// therefore matches the pins that hold a slot and never exceeds MaxTrackedPins.
        /// </summary>
        internal int TrackedCount
        {
            get
            {
                EnsureTrackedSlots();

                int count = 0;
                IReadOnlyList<WayfinderPinRecord> records = _database.Records;

                for (int i = 0; i < records.Count; i++)
                {
                    WayfinderPinRecord record = records[i];

                    if (record != null && record.tracked)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        internal bool IsCategoryVisible(WayfinderPinCategory category)
        {
            RefreshHiddenCache();
            return !_hidden.Contains(category);
        }

        /// <summary>
        /// Reloads the cache before the change so it edits the current setting rather than a stale
        /// set, then writes the whole set back.
        /// </summary>
        internal void SetCategoryVisible(WayfinderPinCategory category, bool visible)
        {
            RefreshHiddenCache();

            if (visible)
            {
                _hidden.Remove(category);
            }
            else
            {
                _hidden.Add(category);
            }

            PersistHiddenCategories();
        }

        internal List<WayfinderPinRecord> Search(string query, bool favoritesOnly, int maxResults)
        {
            return Search(query, favoritesOnly, null, maxResults);
        }

        /// <summary>
        /// The query is trimmed, lowercased and matched as a substring of the name, subtype,
        /// category name and portal tag. An empty query keeps every record that passes the
        /// favourite and category filters. Example: " Port " becomes "port" and matches every
        /// Portal record through its category name. Results are sorted before they are cut, so the
        /// kept ones come first by CompareRecords; a maxResults of zero or less means no limit.
        /// </summary>
        internal List<WayfinderPinRecord> Search(string query, bool favoritesOnly, WayfinderPinCategory? categoryOnly, int maxResults)
        {
            List<WayfinderPinRecord> result = new List<WayfinderPinRecord>();
            string text = string.IsNullOrEmpty(query) ? string.Empty : query.Trim().ToLowerInvariant();

            IReadOnlyList<WayfinderPinRecord> records = _database.Records;
            for (int i = 0; i < records.Count; i++)
            {
                WayfinderPinRecord record = records[i];

                if (record == null)
                {
                    continue;
                }

                if (favoritesOnly && !record.favorite)
                {
                    continue;
                }

                if (categoryOnly != null && record.category != categoryOnly.Value)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(text))
                {
                    string name = (record.displayName ?? string.Empty).ToLowerInvariant();
                    string subtype = (record.subtype ?? string.Empty).ToLowerInvariant();
                    string category = record.category.ToString().ToLowerInvariant();
                    string tag = (record.portalTag ?? string.Empty).ToLowerInvariant();

                    if (name.Contains(text) || subtype.Contains(text) || category.Contains(text) || tag.Contains(text))
                    {
                        result.Add(record);
                    }
                }
                else
                {
                    result.Add(record);
                }
            }

            result.Sort(CompareRecords);

            if (maxResults > 0 && result.Count > maxResults)
            {
                result.RemoveRange(maxResults, result.Count - maxResults);
            }

            return result;
        }

        /// <summary>
        /// Counts other portals whose tag equals this one, ignoring case; the portal itself is
        /// skipped by reference. Example: three portals tagged "Home", "home" and "HOME" give 2 for
        /// each. Non-portals and untagged portals give 0.
        /// </summary>
        internal int CountOtherPortalsWithTag(WayfinderPinRecord portal)
        {
            if (portal == null || portal.category != WayfinderPinCategory.Portal || string.IsNullOrEmpty(portal.portalTag))
            {
                return 0;
            }

            int count = 0;
            IReadOnlyList<WayfinderPinRecord> records = _database.Records;

            for (int i = 0; i < records.Count; i++)
            {
                WayfinderPinRecord other = records[i];

                if (other == null || ReferenceEquals(other, portal) || other.category != WayfinderPinCategory.Portal)
                {
                    continue;
                }

                if (string.Equals(other.portalTag ?? string.Empty, portal.portalTag, StringComparison.OrdinalIgnoreCase))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Uses the same tag matching as CountOtherPortalsWithTag and returns null when no partner
        /// exists.
        /// </summary>
        internal WayfinderPinRecord FindNearestPortalTagPartner(WayfinderPinRecord portal)
        {
            if (portal == null || portal.category != WayfinderPinCategory.Portal || string.IsNullOrEmpty(portal.portalTag))
            {
                return null;
            }

            WayfinderPinRecord nearest = null;
            float nearestDistance = float.MaxValue;

            IReadOnlyList<WayfinderPinRecord> records = _database.Records;
            for (int i = 0; i < records.Count; i++)
            {
                WayfinderPinRecord other = records[i];

                if (other == null || ReferenceEquals(other, portal) || other.category != WayfinderPinCategory.Portal)
                {
                    continue;
                }

                if (!string.Equals(other.portalTag ?? string.Empty, portal.portalTag, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Distance is measured on x and z only, so height is ignored, and it is left
                // squared because only the order matters. On a tie the earlier record stays, since
                // the test is strict.
                float dx = other.Position.x - portal.Position.x;
                float dz = other.Position.z - portal.Position.z;
                float distance = dx * dx + dz * dz;

                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = other;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Linear scan with an exact, case-sensitive id match that returns the first match.
        /// </summary>
        internal WayfinderPinRecord Find(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            IReadOnlyList<WayfinderPinRecord> records = _database.Records;

            for (int i = 0; i < records.Count; i++)
            {
                WayfinderPinRecord record = records[i];

                if (record != null && record.id == id)
                {
                    return record;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false only for an unknown id. An empty or blank name falls back by kind:
        /// "Portal" for portals, the automatic name for dynamic vehicles, and the subtype for
        /// everything else. The portal and vehicle override flags are set even when the fallback
        /// name is used.
        /// </summary>
        internal bool Rename(string id, string newName)
        {
            WayfinderPinRecord record = Find(id);

            if (record == null)
            {
                return false;
            }

            string clean = string.IsNullOrEmpty(newName) ? string.Empty : newName.Trim();

            if (record.category == WayfinderPinCategory.Portal)
            {
                record.portalNameOverride = true;
                record.displayName = string.IsNullOrEmpty(clean) ? "Portal" : clean;
            }
            else if (record.category == WayfinderPinCategory.Vehicle && record.source == WayfinderPinSource.Dynamic)
            {
                record.vehicleNameOverride = true;
                record.displayName = string.IsNullOrEmpty(clean) ? WayfinderVehicleNaming.GetAutomaticDisplayName(record) : clean;
            }
            else
            {
                record.displayName = string.IsNullOrEmpty(clean) ? record.subtype : clean;
            }

            _database.AddOrUpdate(record);
            return true;
        }

        /// <summary>
        /// Clears the portal override and names the portal after its tag, or "Portal" when it has
        /// none. Returns false for unknown ids and for non-portals.
        /// </summary>
        internal bool UsePortalTagName(string id)
        {
            WayfinderPinRecord record = Find(id);

            if (record == null || record.category != WayfinderPinCategory.Portal)
            {
                return false;
            }

            record.portalNameOverride = false;
            record.displayName = string.IsNullOrEmpty(record.portalTag) ? "Portal" : record.portalTag;
            _database.AddOrUpdate(record);
            return true;
        }

        /// <summary>
        /// Works only on dynamic vehicle records, the same ones Rename gives an automatic name.
        /// </summary>
        internal bool UseVehicleTypeName(string id)
        {
            WayfinderPinRecord record = Find(id);

            if (record == null || record.category != WayfinderPinCategory.Vehicle || record.source != WayfinderPinSource.Dynamic)
            {
                return false;
            }

            record.vehicleNameOverride = false;
            record.displayName = WayfinderVehicleNaming.GetAutomaticDisplayName(record);
            _database.AddOrUpdate(record);
            return true;
        }

        /// <summary>
        /// Returned in slot order, with CompareRecords deciding only when two records share a slot.
        /// </summary>
        internal List<WayfinderPinRecord> GetTrackedPins()
        {
            EnsureTrackedSlots();

            List<WayfinderPinRecord> result = new List<WayfinderPinRecord>();

            IReadOnlyList<WayfinderPinRecord> records = _database.Records;
            for (int i = 0; i < records.Count; i++)
            {
                WayfinderPinRecord record = records[i];

                if (record != null && record.tracked)
                {
                    result.Add(record);
                }
            }

            result.Sort(delegate(WayfinderPinRecord a, WayfinderPinRecord b)
            {
                int left = a != null ? a.trackSlot : 999;
                int right = b != null ? b.trackSlot : 999;
                int slotCompare = left.CompareTo(right);

                if (slotCompare != 0)
                {
                    return slotCompare;
                }

                return CompareRecords(a, b);
            });

            return result;
        }

        /// <summary>
        /// Untracking always succeeds for a known id, even when the pin was not tracked. Tracking a
        /// pin that is already tracked keeps its slot and returns true. A new pin fails when the
        /// limit is reached or no slot is free, and the record is left unchanged.
        /// </summary>
        internal bool SetTracked(string id, bool tracked)
        {
            EnsureTrackedSlots();

            WayfinderPinRecord record = Find(id);

            if (record == null)
            {
                return false;
            }

            if (!tracked)
            {
                record.tracked = false;
                record.trackSlot = -1;
                _database.MarkMetadataChanged();
                return true;
            }

            if (record.tracked)
            {
                return true;
            }

            // TrackedCount reruns the slot check, so the count reflects any pins that check
            // untracked.
            if (TrackedCount >= MaxTrackedPins)
            {
                return false;
            }

            int freeSlot = FindFirstFreeTrackSlot();

            if (freeSlot < 0)
            {
                return false;
            }

            record.tracked = true;
            record.trackSlot = freeSlot;
            _database.MarkMetadataChanged();
            return true;
        }

        /// <summary>
        /// Returns the lowest slot below the limit that no tracked record holds, or -1. Example:
        /// with a limit of 3 and slots 0 and 2 held, it gives 1.
        /// </summary>
        private int FindFirstFreeTrackSlot()
        {
            bool[] occupied = new bool[TrackedColorPalette.SlotCount];

            IReadOnlyList<WayfinderPinRecord> records = _database.Records;
            for (int i = 0; i < records.Count; i++)
            {
                WayfinderPinRecord record = records[i];

                // Slots outside the palette are ignored rather than indexing past the array.
                if (record != null && record.tracked && record.trackSlot >= 0 && record.trackSlot < occupied.Length)
                {
                    occupied[record.trackSlot] = true;
                }
            }

            int count = Mathf.Min(MaxTrackedPins, occupied.Length);

            for (int i = 0; i < count; i++)
            {
                if (!occupied[i])
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Brings tracking into a consistent state. Untracked records get slot -1, each tracked
        /// record ends with a distinct slot below the limit, and tracked records that cannot get a
        /// slot are untracked. Tracked records are sorted with valid slots first, then by slot,
        /// then by CompareRecords. A first pass gives each valid slot to the first record holding
        /// it, and a second pass moves the rest to the lowest free slot.
        /// </summary>
        private void EnsureTrackedSlots()
        {
            IReadOnlyList<WayfinderPinRecord> records = _database.Records;

            if (records == null)
            {
                return;
            }

            List<WayfinderPinRecord> trackedRecords = new List<WayfinderPinRecord>();
            bool changed = false;

            for (int i = 0; i < records.Count; i++)
            {
                WayfinderPinRecord record = records[i];

                if (record == null)
                {
                    continue;
                }

                if (!record.tracked)
                {
                    if (record.trackSlot != -1)
                    {
                        record.trackSlot = -1;
                        changed = true;
                    }

                    continue;
                }

                trackedRecords.Add(record);
            }

            trackedRecords.Sort(delegate(WayfinderPinRecord a, WayfinderPinRecord b)
            {
                // A slot at or above the limit counts as invalid even if it fits in the palette,
                // so lowering the limit pushes those pins to free slots or untracks them.
                bool aHasValidSlot = a != null && a.trackSlot >= 0 && a.trackSlot < MaxTrackedPins;
                bool bHasValidSlot = b != null && b.trackSlot >= 0 && b.trackSlot < MaxTrackedPins;

                if (aHasValidSlot != bHasValidSlot)
                {
                    return aHasValidSlot ? -1 : 1;
                }

                if (aHasValidSlot && bHasValidSlot && a.trackSlot != b.trackSlot)
                {
                    return a.trackSlot.CompareTo(b.trackSlot);
                }

                return CompareRecords(a, b);
            });

            // Holds the slots taken so far. It starts with the claimed slots and grows as records
            // are moved.
            bool[] occupied = new bool[TrackedColorPalette.SlotCount];
            // Each valid slot is claimed first by the record that sorts first with it, so a
            // duplicate moved to a free slot never takes a slot that another record holds.
            WayfinderPinRecord[] owners = new WayfinderPinRecord[occupied.Length];

            for (int i = 0; i < trackedRecords.Count; i++)
            {
                WayfinderPinRecord record = trackedRecords[i];

                if (record != null && record.trackSlot >= 0 && record.trackSlot < Mathf.Min(MaxTrackedPins, occupied.Length) && owners[record.trackSlot] == null)
                {
                    owners[record.trackSlot] = record;
                    occupied[record.trackSlot] = true;
                }
            }

            // Example: with a limit of 2, A and B both at slot 0 and C at slot 4, A sorts first by
            // CompareRecords and keeps 0. B moves to 1, and C finds no free slot and is untracked.
            for (int i = 0; i < trackedRecords.Count; i++)
            {
                WayfinderPinRecord record = trackedRecords[i];

                if (record == null)
                {
                    continue;
                }

                int slot = record.trackSlot;

                if (slot < 0 || slot >= MaxTrackedPins || slot >= occupied.Length || owners[slot] != record)
                {
                    slot = -1;

                    int allowed = Mathf.Min(MaxTrackedPins, occupied.Length);

                    for (int j = 0; j < allowed; j++)
                    {
                        if (!occupied[j])
                        {
                            slot = j;
                            break;
                        }
                    }

                    if (slot < 0)
                    {
                        record.tracked = false;
                        record.trackSlot = -1;
                        changed = true;
                        continue;
                    }

                    if (record.trackSlot != slot)
                    {
                        record.trackSlot = slot;
                        changed = true;
                    }
                }

                // Marks the slot, including a newly assigned one, so a later record in the list
                // cannot be given it too.
                occupied[slot] = true;
            }

            // Saves only when a slot or tracked flag actually changed, so the frequent calls from
            // the getters write nothing otherwise.
            if (changed)
            {
                _database.MarkMetadataChanged();
            }
        }

        /// <summary>
        /// Favourites sort ahead of other pins in CompareRecords, so this also moves the pin within
        /// Search results.
        /// </summary>
        internal bool SetFavorite(string id, bool favorite)
        {
            WayfinderPinRecord record = Find(id);

            if (record == null)
            {
                return false;
            }

            record.favorite = favorite;
            _database.AddOrUpdate(record);
            return true;
        }

        internal bool SetScale(string id, float scale)
        {
            WayfinderPinRecord record = Find(id);

            if (record == null)
            {
                return false;
            }

            // Example: 3.0 is stored as 2.5 and 0.2 as 0.5.
            record.scale = Mathf.Clamp(scale, 0.5f, 2.5f);
            _database.AddOrUpdate(record);
            return true;
        }

        internal bool SetCategory(string id, WayfinderPinCategory category)
        {
            WayfinderPinRecord record = Find(id);

            if (record == null)
            {
                return false;
            }

            // Only the category changes and the subtype is kept, so a manual pin keeps the
            // "manual:" subtype it was created with.
            record.category = category;
            _database.AddOrUpdate(record);
            return true;
        }

        internal bool SetColor(string id, Color color)
        {
            WayfinderPinRecord record = Find(id);

            if (record == null)
            {
                return false;
            }

            record.Color = color;
            _database.AddOrUpdate(record);
            return true;
        }

        internal bool ResetColorToDefault(string id)
        {
            WayfinderPinRecord record = Find(id);

            if (record == null)
            {
                return false;
            }

            // The default colour used here is white.
            record.Color = Color.white;
            _database.AddOrUpdate(record);
            return true;
        }

        internal bool SetIcon(string id, string iconKey)
        {
            WayfinderPinRecord record = Find(id);

            if (record == null)
            {
                return false;
            }

            // The override is turned on even for a null or empty key, which is stored as an empty
            // key.
            record.iconOverride = true;
            record.iconOverrideKey = iconKey ?? string.Empty;
            _database.AddOrUpdate(record);
            return true;
        }

        internal bool ResetIconToDefault(string id)
        {
            WayfinderPinRecord record = Find(id);

            if (record == null)
            {
                return false;
            }

            record.iconOverride = false;
            record.iconOverrideKey = string.Empty;
            _database.AddOrUpdate(record);
            return true;
        }

        /// <summary>
        /// A null, empty or whitespace-only name becomes "Wayfinder Pin". The id is a new GUID in
        /// "N" format, 32 hex digits without hyphens, and the subtype is "manual:" plus the
        /// lowercased category name. The record starts untracked with slot -1, scale 1 and a count
        /// of 1.
        /// </summary>
        internal WayfinderPinRecord CreateManualPin(string displayName, WayfinderPinCategory category, Vector3 position, string iconKey)
        {
            string name = string.IsNullOrEmpty(displayName) ? "Wayfinder Pin" : displayName.Trim();

            WayfinderPinRecord record = new WayfinderPinRecord
            {
                id = Guid.NewGuid().ToString("N"),
                displayName = string.IsNullOrEmpty(name) ? "Wayfinder Pin" : name,
                subtype = "manual:" + category.ToString().ToLowerInvariant(),
                iconKey = iconKey ?? string.Empty,
                category = category,
                source = WayfinderPinSource.Manual,
                Position = position,
                count = 1,
                isCluster = false,
                scale = 1f,
                favorite = false,
                tracked = false,
                trackSlot = -1
            };

            // The pin gets a single member at its own position, keyed by "manual:" plus its id.
            record.members.Add(new WayfinderClusterMember("manual:" + record.id, position));
            _database.AddOrUpdate(record);
            return record;
        }

        internal bool Delete(string id)
        {
            return _database.Remove(id);
        }

        /// <summary>
        /// Reparses only when the setting text differs from the text last parsed. Entries may be
        /// split by ',' or ';' and are matched to category names ignoring case; names that do not
        /// parse are dropped.
        /// </summary>
        private void RefreshHiddenCache()
        {
            string value = _config.HiddenCategories.Value ?? string.Empty;

            if (string.Equals(value, _lastHiddenValue, StringComparison.Ordinal))
            {
                return;
            }

            _lastHiddenValue = value;
            _hidden.Clear();

            string[] parts = value.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < parts.Length; i++)
            {
                WayfinderPinCategory category;

                if (Enum.TryParse(parts[i].Trim(), true, out category))
                {
                    _hidden.Add(category);
                }
            }
        }

        /// <summary>
        /// Writes the set as category names sorted ignoring case and joined by commas. It then
        /// records the stored text so the next refresh does not reparse it.
        /// </summary>
        private void PersistHiddenCategories()
        {
            List<string> values = new List<string>();

            foreach (WayfinderPinCategory category in _hidden)
            {
                values.Add(category.ToString());
            }

            values.Sort(StringComparer.OrdinalIgnoreCase);

            _config.HiddenCategories.Value = string.Join(",", values.ToArray());
            _lastHiddenValue = _config.HiddenCategories.Value ?? string.Empty;
        }

        /// <summary>
        /// Sorts nulls last and favourites first, then by display name ignoring case (the subtype
        /// when the name is empty), then by id. The id tie-break gives pins with the same name a
        /// fixed order. Example: a favourite "zeta" sorts before a non-favourite "Alpha".
        /// </summary>
        private static int CompareRecords(WayfinderPinRecord a, WayfinderPinRecord b)
        {
            if (ReferenceEquals(a, b))
            {
                return 0;
            }

            if (a == null)
            {
                return 1;
            }

            if (b == null)
            {
                return -1;
            }

            if (a.favorite != b.favorite)
            {
                return a.favorite ? -1 : 1;
            }

            string left = string.IsNullOrEmpty(a.displayName) ? a.subtype : a.displayName;
            string right = string.IsNullOrEmpty(b.displayName) ? b.subtype : b.displayName;

            int nameCompare = string.Compare(left, right, StringComparison.OrdinalIgnoreCase);

            if (nameCompare != 0)
            {
                return nameCompare;
            }

            return string.Compare(a.id, b.id, StringComparison.Ordinal);
        }
    }
}
