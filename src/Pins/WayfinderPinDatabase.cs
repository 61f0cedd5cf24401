/*
 * Keeps one world's map pins in memory and saves them to a per-world .wfd file under the BepInEx
 * config folder. If that file fails to load, it falls back to a .bak copy; if no .wfd exists, it
 * takes the suppressed keys from an older .json file. LoadWorld first saves any pending changes,
 * then reads or recovers the file, runs a fixed chain of repair and schema migrations, and
 * rebuilds the suppression cache. UnloadWorld saves and then clears everything. Discovery, portal
 * and dynamic-entity callers change pins through the Add, Upsert, Collapse and Remove methods,
 * which mark the data dirty, schedule a delayed save, and in most cases bump Revision. Tick writes
 * the file once the scheduled time passes, and Records exposes a cached list that is rebuilt only
 * when Revision has moved and that leaves out unverified portals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using CalneMex.Wayfinder.Core;
using UnityEngine;

namespace CalneMex.Wayfinder.Pins;

/// <summary>
/// All state belongs to one loaded world at a time. LoadWorld and UnloadWorld swap _data,
/// _filePath, the suppression cache and the save schedule together, so no method should keep a
/// reference to _data.pins across a world change.
/// </summary>
internal sealed class WayfinderPinDatabase
{
    /// <summary>
    /// Horizontal radius, in world units, used only by AddResourceObservation. A new resource point
    /// this close to an existing member of the same subtype counts as that spot, so the existing
    /// record is returned with only its metadata refreshed.
    /// </summary>
    private const float DuplicatePositionTolerance = 0.25f;
    /// <summary>
    /// Marker string kept inside the suppressed-key list once the portal suppression cleanup has
    /// run. Because it is saved with the world, RepairPre1350PortalRightClickSuppressions sees it
    /// on every later load and skips the cleanup.
    /// </summary>
    private const string PortalRightClickProtectionMigrationSentinel = "__jw_1350_portal_rightclick_protection__";
    private readonly ManualLogSource _log;
    private readonly WayfinderConfig _config;
    private WayfinderWorldData _data = new();
    /// <summary>
    /// Set copy of the non-empty entries of _data.suppressedKeys, so IsSuppressed can check a key
    /// in constant time. It only stays in step automatically through SuppressMembers; any other
    /// edit to the list needs RebuildSuppressionCache afterwards.
    /// </summary>
    private readonly HashSet<string> _suppressedKeyCache = new(StringComparer.Ordinal);
    /// <summary>
    /// The list behind Records and the Revision it was built for. The revision starts at -1 and
    /// Revision starts at 0, so the first read of Records always builds the list.
    /// </summary>
    private readonly List<WayfinderPinRecord> _visibleRecords = new();
    private int _visibleRecordsRevision = -1;
    /// <summary>
    /// Full path of the loaded world's .wfd file. It is null while no world is loaded, and then
    /// Save returns true without writing and ScheduleSave schedules nothing.
    /// </summary>
    private string? _filePath;
    /// <summary>
    /// Set by every change that must reach disk. It is cleared only by a successful write or by
    /// loading or unloading a world.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Unscaled-time deadline for the next write, where 0 means nothing is scheduled. ScheduleSave
    /// waits at least 0.5 seconds, so a real deadline is never confused with the 0 "unscheduled"
    /// value.
    /// </summary>
    private float _nextScheduledSaveTime;

    internal WayfinderPinDatabase(ManualLogSource log, WayfinderConfig config)
    {
        _log = log;
        _config = config;
    }

    /// <summary>
    /// Returns the shared cached list, not a copy. The list holds the same record objects as
    /// _data.pins, so field edits show up at once; only adding or removing pins, or changing a
    /// portal's verification, needs a Revision bump before the list is rebuilt. Null entries and
    /// portals whose portalVerified is false are left out.
    /// </summary>
    internal IReadOnlyList<WayfinderPinRecord> Records
    {
        get
        {
            if (_visibleRecordsRevision != Revision)
            {
                _visibleRecords.Clear();
                if (_data != null && _data.pins != null)
                {
                    for (int i = 0; i < _data.pins.Count; i++)
                    {
                        WayfinderPinRecord record = _data.pins[i];
                        if (record == null)
                        {
                            continue;
                        }

                        if (record.category != WayfinderPinCategory.Portal || record.portalVerified)
                        {
                            _visibleRecords.Add(record);
                        }
                    }
                }

                _visibleRecordsRevision = Revision;
            }

            return _visibleRecords;
        }
    }
    /// <summary>
    /// Reads the uid stored in the loaded data. After UnloadWorld this is whatever a fresh
    /// WayfinderWorldData holds, and UnloadWorld itself treats 0 as "no world".
    /// </summary>
    internal long WorldUid => _data.worldUid;
    /// <summary>
    /// Bumped when pins are added, removed or merged, or when visible fields change in the Upsert
    /// paths. Timestamp-only updates, movement-only updates and MarkMetadataChanged save the data
    /// but leave Revision alone, so consumers that compare revisions do not rebuild for them.
    /// </summary>
    internal int Revision { get; private set; }

    /// <summary>
    /// Returns false, with the current world and its unsaved records left untouched, when the
    /// previous world cannot be written. Otherwise it replaces all state and returns true, even
    /// when the files for the new world were unreadable and it starts from an empty database.
    /// </summary>
    internal bool LoadWorld(long worldUid, string? worldName)
    {
        if (!Save())
        {
            _log.LogWarning("Wayfinder postponed world switch because the previous world database could not be saved. The in-memory records were kept and the save/switch will retry automatically.");
            return false;
        }

        // For world uid 42 the primary file is 42.wfd, its safety copy is 42.wfd.bak, and the
        // older file checked below is 42.json, all in the NorthwindWayfinder/worlds folder under
        // the BepInEx config path.
        string root = Path.Combine(Paths.ConfigPath, "NorthwindWayfinder", "worlds");
        Directory.CreateDirectory(root);
        string path = Path.Combine(root, worldUid + ".wfd");
        // The default result if nothing valid is found: an empty database stamped with the
        // requested uid and name, where a null name is stored as an empty string.
        WayfinderWorldData replacement = new()
        {
            worldUid = worldUid,
            worldName = worldName ?? string.Empty
        };
        bool recoveredFromBackup = false;
        bool restoreBackupFailed = false;
        bool loadFailed = false;
        if (File.Exists(path))
        {
            WayfinderWorldData? candidate = null;
            try { candidate = WayfinderSaveCodec.Read(path, worldUid, worldName); }
            catch (Exception exception)
            {
                loadFailed = true;
                _log.LogWarning("Could not read the primary Wayfinder world database: " + exception.Message);
            }

            // A file that reads fine but holds a different uid is rejected as a failed load, so
            // data copied in from another world is never adopted as this one.
            if (candidate == null || candidate.worldUid != worldUid)
            {
                candidate = null;
                loadFailed = true;
            }

            if (candidate == null)
            {
                // The backup is tried only when the primary produced nothing usable. An exception
                // here is logged, and candidate stays null.
                string backupPath = path + ".bak";
                if (File.Exists(backupPath))
                {
                    try
                    {
                        candidate = WayfinderSaveCodec.Read(backupPath, worldUid, worldName);
                        // Only swap to the backup when it produced a valid world database for this exact UID.
                        if (candidate != null && candidate.worldUid == worldUid)
                        {
                            recoveredFromBackup = true;
                            try
                            {
                                // Overwrites the primary with the backup so the next load reads
                                // good data directly. If the copy fails, the recovered data is
                                // still used, and a save is scheduled further down to rewrite the
                                // primary.
                                File.Copy(backupPath, path, true);
                            }
                            catch (Exception restoreException)
                            {
                                restoreBackupFailed = true;
                                _log.LogWarning("Wayfinder loaded the backup database but could not restore it over the primary file yet: " + restoreException.Message);
                            }
                        }
                    }
                    catch (Exception backupException)
                    {
                        _log.LogWarning("Could not read the Wayfinder backup database: " + backupException.Message);
                    }
                }
            }

            // Inside this branch a null candidate always comes with loadFailed set. The else
            // branch is therefore reached exactly when both the primary and the backup failed, and
            // then the unreadable file is copied aside before the empty replacement is used.
            if (candidate != null && candidate.worldUid == worldUid)
            {
                replacement = candidate;
            }
            else if (loadFailed)
            {
                // No valid database emerged from the primary or its backup. Preserve the
                // unreadable primary instead of overwriting it with an empty in-memory database.
                PreserveUnreadableWorldFile(path);
                _log.LogWarning("Wayfinder could not validate either the primary world database or its backup. The unreadable primary was preserved before starting a clean in-memory database for this world.");
            }
        }
        else
        {
            // Used only when no .wfd exists. Just the suppressed keys of the old JSON file are
            // carried over, its pins are not, and the JSON file stays on disk, so this step runs
            // again on each load until a .wfd has been written.
            string legacyJson = Path.Combine(root, worldUid + ".json");
            if (File.Exists(legacyJson))
            {
                try
                {
                    WayfinderWorldData? legacy = JsonUtility.FromJson<WayfinderWorldData>(File.ReadAllText(legacyJson));
                    if (legacy != null && legacy.worldUid == worldUid && legacy.suppressedKeys != null)
                    {
                        replacement.suppressedKeys = new List<string>(legacy.suppressedKeys);
                    }
                }
                catch (Exception exception)
                {
                    _log.LogWarning("Could not migrate legacy Wayfinder suppression data: " + exception.Message);
                }
            }
        }

        // From here on the new world is active. _filePath has to be set before any ScheduleSave
        // call below, because ScheduleSave ignores requests while no path is known.
        _filePath = path;
        _data = replacement;
        // Null lists from the file are replaced here, so later methods can index _data.pins and
        // _data.suppressedKeys without null checks.
        _data.pins ??= new List<WayfinderPinRecord>();
        _data.suppressedKeys ??= new List<string>();
        if (_data.schemaVersion < 2)
        {
            _data.schemaVersion = 2;
        }

        // Cleared before the migrations. Each repair step below sets it again only when it reports
        // work, so a clean load leaves no write pending.
        _dirty = false;
        _nextScheduledSaveTime = 0f;
        if (restoreBackupFailed)
        {
            // Schedule a normal save of the recovered in-memory database once the
            // active file is writable again.
            _dirty = true;
            ScheduleSave();
        }
        // The order matters. Pin ids and member keys are cleaned first, so duplicate detection
        // compares clean member lists. Then come the portal suppression cleanup, the vehicle-name
        // migration (schema below 9, stamping 10) and the portal verification (schema below 11,
        // stamping 11); since the vehicle step stamps 10, the portal step still runs on the same
        // load.
        int repairedIntegrity = RepairLoadedPersistenceIntegrity(out int repairedMemberIds, out int repairedMembers, out int repairedSuppressions);
        if (repairedIntegrity > 0)
        {
            _dirty = true;
            ScheduleSave();
        }

        int repairedDiscovery = RepairLoadedDiscoveryDuplicates(out int mergedResourceRecords, out int removedStaticPointRecords);
        if (repairedDiscovery > 0)
        {
            _dirty = true;
            ScheduleSave();
        }

        // The method returns -1 when the sentinel is already present. Any other value, including
        // 0, means the sentinel was just appended and must be saved, which is why the test is >= 0
        // and not > 0.
        int restoredPreviouslySuppressedPortals = RepairPre1350PortalRightClickSuppressions();
        if (restoredPreviouslySuppressedPortals >= 0)
        {
            _dirty = true;
            ScheduleSave();
        }

        // The method returns -1 when the schema is already 9 or higher. A result of 0 still stamps
        // schema 10 and saves it, so the migration does not run again.
        int repairedVehicleNames = RepairPre1351VehicleNaming(out int preservedVehicleCustomNames);
        if (repairedVehicleNames >= 0)
        {
            _data.schemaVersion = 10;
            _dirty = true;
            ScheduleSave();
        }

        int quarantinedAmbiguousPortals = MigratePortalVerification();
        if (quarantinedAmbiguousPortals >= 0)
        {
            _dirty = true;
            ScheduleSave();
        }

        // Rebuilt only after all migrations, because the integrity and portal steps edit
        // _data.suppressedKeys directly, without going through the cache.
        RebuildSuppressionCache();
        // Bumping the revision makes the next Records read rebuild the list from the new world's
        // pins.
        Revision++;
        _log.LogInfo("Wayfinder world database ready: " + _data.pins.Count + " records for " + (_data.worldName ?? worldUid.ToString()) + ".");
        if (recoveredFromBackup)
        {
            _log.LogWarning("Recovered this world's Wayfinder database from the .bak safety copy after the primary file failed validation.");
        }

        if (repairedIntegrity > 0)
        {
            _log.LogInfo("Persistence integrity repaired " + repairedMemberIds + " pin id(s), " + repairedMembers + " invalid/duplicate member(s), and " + repairedSuppressions + " invalid/duplicate suppression key(s).");
        }

        if (repairedDiscovery > 0)
        {
            _log.LogInfo("Discovery regression cleanup merged " + mergedResourceRecords + " exact duplicate resource cluster record(s) and removed " + removedStaticPointRecords + " exact duplicate generated-location/spawner record(s).");
        }

        if (restoredPreviouslySuppressedPortals > 0)
        {
            _log.LogInfo("Portal recovery restored " + restoredPreviouslySuppressedPortals + " previously suppressed portal pin(s). Map right-click can no longer permanently suppress managed portals; deliberate removal remains available from the Pins panel.");
        }

        if (quarantinedAmbiguousPortals > 0)
        {
            _log.LogWarning("Portal migration quarantined " + quarantinedAmbiguousPortals + " legacy position-only portal record(s). They are preserved in the .wfd file but hidden until a valid live portal confirms them; matching records recover their names, favorites, icon overrides, and tracking state in place.");
        }

        if (repairedVehicleNames > 0 || preservedVehicleCustomNames > 0)
        {
            _log.LogInfo("Vehicle-name migration repaired " + repairedVehicleNames + " automatic vehicle label(s) and preserved " + preservedVehicleCustomNames + " existing custom label(s).");
        }

        return true;
    }

    /// <summary>
    /// Copies the file to &lt;path&gt;.corrupt- followed by a UTC yyyyMMdd-HHmmss stamp, and leaves
    /// the original where it is. Overwriting is off, so a second failure within the same second
    /// throws, is swallowed, and keeps the earlier copy. The unreadable primary itself is replaced
    /// the next time this world is saved.
    /// </summary>
    private void PreserveUnreadableWorldFile(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            string target = path + ".corrupt-" + stamp;
            File.Copy(path, target, false);
        }
        catch
        {
            // Preservation is best-effort.
        }
    }

    // Repairs missing/duplicate pin ids, drops empty or duplicate member keys and empty or
    // duplicate suppression keys. Clusters that lost members are recalculated.
    private int RepairLoadedPersistenceIntegrity(out int repairedIds, out int repairedMembers, out int repairedSuppressions)
    {
        // Returns the total number of changes and reports the count of each kind through the out
        // parameters. Null pins are skipped, not removed. A null member list is replaced with an
        // empty one without being counted, and in that case the pin's id is still checked.
        repairedIds = 0;
        repairedMembers = 0;
        repairedSuppressions = 0;
        if (_data == null) return 0;
        _data.pins ??= new List<WayfinderPinRecord>();
        _data.suppressedKeys ??= new List<string>();

        HashSet<string> seenPinIds = new(StringComparer.Ordinal);
        for (int pinIndex = 0; pinIndex < _data.pins.Count; pinIndex++)
        {
            WayfinderPinRecord? pin = _data.pins[pinIndex];
            if (pin == null) continue;
            // When two pins share an id, the first one in list order keeps it and the later one
            // gets a new 32-character GUID, so ids stay unique while existing references to the
            // first pin remain valid.
            if (string.IsNullOrEmpty(pin.id) || seenPinIds.Contains(pin.id))
            {
                pin.id = Guid.NewGuid().ToString("N");
                repairedIds++;
            }

            seenPinIds.Add(pin.id);
            if (pin.members == null)
            {
                pin.members = new List<WayfinderClusterMember>();
                continue;
            }

            HashSet<string> seenMembers = new(StringComparer.Ordinal);
            bool removedMember = false;
            // Scanning from the end keeps the last copy of a repeated key. For members [a, b, a],
            // index 2 is kept and index 0 is removed, leaving [b, a]. A null member has a null key
            // and is removed as well.
            for (int memberIndex = pin.members.Count - 1; memberIndex >= 0; memberIndex--)
            {
                string key = pin.members[memberIndex]?.key!;
                if (string.IsNullOrEmpty(key) || seenMembers.Contains(key))
                {
                    pin.members.RemoveAt(memberIndex);
                    repairedMembers++;
                    removedMember = true;
                    continue;
                }

                seenMembers.Add(key);
            }

            // Only Resource and Sighting records take their position and count from their members.
            // Pins of other categories keep their stored position even after members are dropped.
            if (removedMember && (pin.category == WayfinderPinCategory.Resource || pin.category == WayfinderPinCategory.Sighting))
            {
                RecalculateCluster(pin);
            }
        }

        HashSet<string> seenSuppressions = new(StringComparer.Ordinal);
        // Same last-copy-wins scan for suppression keys. Empty keys are removed, and the portal
        // sentinel survives because it is not empty.
        for (int suppressionIndex = _data.suppressedKeys.Count - 1; suppressionIndex >= 0; suppressionIndex--)
        {
            string key = _data.suppressedKeys[suppressionIndex];
            if (string.IsNullOrEmpty(key) || seenSuppressions.Contains(key))
            {
                _data.suppressedKeys.RemoveAt(suppressionIndex);
                repairedSuppressions++;
                continue;
            }

            seenSuppressions.Add(key);
        }

        return repairedIds + repairedMembers + repairedSuppressions;
    }

    // Historical records can contain several exact resource-cluster records for the same gather spot,
    // or several static location/spawner pins for the same place. Repair those exact duplicates
    // without using radius clustering.
    private int RepairLoadedDiscoveryDuplicates(out int mergedResourceRecords, out int removedStaticPointRecords)
    {
        // Walks the pins in order, so the earlier record of each duplicate pair owns the pair and
        // later ones are merged into it or removed. Both lookup maps compare keys
        // case-insensitively. With fewer than two pins nothing can be a duplicate, so it returns 0
        // at once.
        mergedResourceRecords = 0;
        removedStaticPointRecords = 0;
        if (_data == null || _data.pins == null || _data.pins.Count < 2)
        {
            return 0;
        }

        // Resource owners are keyed by lowercased subtype, a pipe and the member key, so two
        // records match only when they share a subtype and at least one exact member key. A nearby
        // position alone is not enough.
        Dictionary<string, WayfinderPinRecord> resourceOwnerByMember = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, WayfinderPinRecord> staticOwnerByIdentity = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < _data.pins.Count; i++)
        {
            WayfinderPinRecord? record = _data.pins[i];
            // User, imported, vanilla and dynamic records, and records without members, are never
            // merged or removed by this pass.
            if (!IsRepairableAutoDiscoveryRecord(record) || record!.members == null || record.members.Count == 0)
            {
                continue;
            }

            if (record.category == WayfinderPinCategory.Resource)
            {
                WayfinderPinRecord? exactOwner = FindExistingResourceOwner(record, resourceOwnerByMember);
                if (exactOwner != null && !ReferenceEquals(exactOwner, record))
                {
                    // After the merge the current record is removed and i is decreased, so the
                    // next pass of the loop looks at the same index again, which now holds the
                    // record that followed.
                    MergeExactDuplicateResourceRecord(exactOwner, record);
                    _data.pins.RemoveAt(i);
                    i--;
                    mergedResourceRecords++;
                    // The owner is indexed again because it has just taken in the duplicate's
                    // members. A third record sharing only one of those new members will then find
                    // the same owner.
                    IndexResourceMembers(exactOwner, resourceOwnerByMember);
                    continue;
                }

                IndexResourceMembers(record, resourceOwnerByMember);
                continue;
            }

            // A non-resource record takes part only when one of its member keys starts with
            // location: or spawner:, compared case-insensitively.
            if (!IsStaticGeneratedOrSpawnerRecord(record))
            {
                continue;
            }

            string staticIdentity = GetExactStaticIdentityKey(record);
            if (string.IsNullOrEmpty(staticIdentity))
            {
                continue;
            }

            if (!staticOwnerByIdentity.TryGetValue(staticIdentity, out WayfinderPinRecord? owner))
            {
                staticOwnerByIdentity[staticIdentity] = record;
                continue;
            }

            if (!ReferenceEquals(owner, record))
            {
                // Only favorite, icon override and tracking move to the owner. The duplicate's own
                // members, name and position are discarded along with it.
                PreserveDuplicateUserState(owner, record);
                _data.pins.RemoveAt(i);
                i--;
                removedStaticPointRecords++;
            }
        }

        return mergedResourceRecords + removedStaticPointRecords;
    }

    /// <summary>
    /// Counts as automatic discovery any non-null record whose source is none of the four excluded
    /// sources.
    /// </summary>
    private static bool IsRepairableAutoDiscoveryRecord(WayfinderPinRecord? record)
    {
        return record != null &&
               record.source != WayfinderPinSource.User &&
               record.source != WayfinderPinSource.Imported &&
               record.source != WayfinderPinSource.Vanilla &&
               record.source != WayfinderPinSource.Dynamic;
    }

    /// <summary>
    /// True when at least one non-empty member key starts with location: or spawner:,
    /// case-insensitively. Null members are read as empty keys and skipped.
    /// </summary>
    private static bool IsStaticGeneratedOrSpawnerRecord(WayfinderPinRecord? record)
    {
        if (record == null || record.members == null)
        {
            return false;
        }

        for (int i = 0; i < record.members.Count; i++)
        {
            string key = record.members[i] == null ? string.Empty : record.members[i].key;
            if (string.IsNullOrEmpty(key))
            {
                continue;
            }

            if (key.StartsWith("location:", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("spawner:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first matching location: or spawner: key, or null if there is none. Two static
    /// records are therefore treated as one place only when those first keys are equal, compared
    /// case-insensitively by the dictionary in RepairLoadedDiscoveryDuplicates.
    /// </summary>
    private static string GetExactStaticIdentityKey(WayfinderPinRecord? record)
    {
        if (record == null || record.members == null)
        {
            return null;
        }

        for (int i = 0; i < record.members.Count; i++)
        {
            string key = record.members[i] == null ? string.Empty : record.members[i].key;
            if (string.IsNullOrEmpty(key))
            {
                continue;
            }

            if (key.StartsWith("location:", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("spawner:", StringComparison.OrdinalIgnoreCase))
            {
                return key;
            }
        }

        return null;
    }

    /// <summary>
    /// Example: subtype CopperDeposit with member key rock:7 gives copperdeposit|rock:7. The member
    /// key keeps its case, and the pipe separates the two parts. Returns null when the member or
    /// its key is missing.
    /// </summary>
    private static string BuildResourceMemberIdentity(WayfinderPinRecord record, WayfinderClusterMember member)
    {
        if (record == null || member == null || string.IsNullOrEmpty(member.key))
        {
            return null;
        }

        return (record.subtype ?? string.Empty).ToLowerInvariant() + "|" + member.key;
    }

    /// <summary>
    /// Returns the first other record that already owns any of this record's member identities. A
    /// record never matches itself, because it may have been indexed earlier.
    /// </summary>
    private static WayfinderPinRecord FindExistingResourceOwner(WayfinderPinRecord record, Dictionary<string, WayfinderPinRecord> ownerByMember)
    {
        if (record == null || record.members == null || ownerByMember == null)
        {
            return null;
        }

        for (int i = 0; i < record.members.Count; i++)
        {
            string identity = BuildResourceMemberIdentity(record, record.members[i]);
            if (!string.IsNullOrEmpty(identity) &&
                ownerByMember.TryGetValue(identity, out WayfinderPinRecord owner) &&
                owner != null &&
                !ReferenceEquals(owner, record))
            {
                return owner;
            }
        }

        return null;
    }

    /// <summary>
    /// Later calls overwrite earlier entries, so for an identity shared by several records the one
    /// indexed last is the owner.
    /// </summary>
    private static void IndexResourceMembers(WayfinderPinRecord record, Dictionary<string, WayfinderPinRecord> ownerByMember)
    {
        if (record == null || record.members == null || ownerByMember == null)
        {
            return;
        }

        for (int i = 0; i < record.members.Count; i++)
        {
            string identity = BuildResourceMemberIdentity(record, record.members[i]);
            if (!string.IsNullOrEmpty(identity))
            {
                ownerByMember[identity] = record;
            }
        }
    }

    /// <summary>
    /// Adds the duplicate's members whose key is not already on the kept record, using an exact
    /// ordinal comparison. It also copies user state, upgrades the source to InteractionDiscovery
    /// when the duplicate had it, and fills in an empty name or icon. Finally it recomputes the
    /// centroid and count from the combined members.
    /// </summary>
    private void MergeExactDuplicateResourceRecord(WayfinderPinRecord keep, WayfinderPinRecord duplicate)
    {
        if (keep == null || duplicate == null)
        {
            return;
        }

        keep.members ??= new List<WayfinderClusterMember>();
        if (duplicate.members != null)
        {
            for (int i = 0; i < duplicate.members.Count; i++)
            {
                WayfinderClusterMember member = duplicate.members[i];
                if (member == null || string.IsNullOrEmpty(member.key) || HasResourceMember(keep, member.key))
                {
                    continue;
                }

                keep.members.Add(member);
            }
        }

        PreserveDuplicateUserState(keep, duplicate);
        if (duplicate.source == WayfinderPinSource.InteractionDiscovery)
        {
            keep.source = WayfinderPinSource.InteractionDiscovery;
        }

        if (string.IsNullOrEmpty(keep.displayName) && !string.IsNullOrEmpty(duplicate.displayName))
        {
            keep.displayName = duplicate.displayName;
        }

        if (string.IsNullOrEmpty(keep.iconKey) && !string.IsNullOrEmpty(duplicate.iconKey))
        {
            keep.iconKey = duplicate.iconKey;
        }

        RecalculateCluster(keep);
    }

    /// <summary>
    /// Linear scan with an ordinal, case-sensitive key comparison. It returns false for a null
    /// record, null members or an empty key.
    /// </summary>
    private static bool HasResourceMember(WayfinderPinRecord record, string memberKey)
    {
        if (record == null || record.members == null || string.IsNullOrEmpty(memberKey))
        {
            return false;
        }

        for (int i = 0; i < record.members.Count; i++)
        {
            WayfinderClusterMember member = record.members[i];
            if (member != null && string.Equals(member.key, memberKey, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Favorite and icon override are carried over only when the kept record does not already have
    /// them. For tracking, the kept record ends up with the lowest non-negative slot of the two:
    /// keep at slot 3 with a duplicate at slot 1 gives 1, and keep at -1 with a duplicate at 2
    /// gives 2.
    /// </summary>
    private static void PreserveDuplicateUserState(WayfinderPinRecord keep, WayfinderPinRecord duplicate)
    {
        if (keep == null || duplicate == null)
        {
            return;
        }

        if (duplicate.favorite)
        {
            keep.favorite = true;
        }

        if (duplicate.iconOverride && !keep.iconOverride)
        {
            keep.iconOverride = true;
            keep.iconOverrideKey = duplicate.iconOverrideKey ?? string.Empty;
        }

        if (duplicate.tracked)
        {
            if (!keep.tracked)
            {
                keep.tracked = true;
                keep.trackSlot = duplicate.trackSlot;
            }
            else if (duplicate.trackSlot >= 0 && (keep.trackSlot < 0 || duplicate.trackSlot < keep.trackSlot))
            {
                keep.trackSlot = duplicate.trackSlot;
            }
        }
    }

    /// <summary>
    /// Clears the cache before refilling it, so keys that have left _data.suppressedKeys stop
    /// counting as suppressed, and empty keys are never added.
    /// </summary>
    private void RebuildSuppressionCache()
    {
        _suppressedKeyCache.Clear();
        if (_data == null || _data.suppressedKeys == null)
        {
            return;
        }

        for (int i = 0; i < _data.suppressedKeys.Count; i++)
        {
            string key = _data.suppressedKeys[i];
            if (!string.IsNullOrEmpty(key))
            {
                _suppressedKeyCache.Add(key);
            }
        }
    }

    // Build 1.3.50 used right-click on the map as permanent pin removal for every
    // pin category, including portals. One-time-migrate any stored portal suppression
    // keys so those portals reappear.
    private int RepairPre1350PortalRightClickSuppressions()
    {
        // -1 means there is nothing to do, either because there is no list or because the sentinel
        // shows the cleanup already ran for this world.
        if (_data == null || _data.suppressedKeys == null)
        {
            return -1;
        }

        for (int i = 0; i < _data.suppressedKeys.Count; i++)
        {
            if (string.Equals(_data.suppressedKeys[i], PortalRightClickProtectionMigrationSentinel, StringComparison.Ordinal))
            {
                return -1;
            }
        }

        int restored = 0;
        // Removes, from the end backwards, every key starting with portal: in any case, including
        // portal:zdo: keys. It then appends the sentinel, so this runs at most once per saved
        // world.
        for (int i = _data.suppressedKeys.Count - 1; i >= 0; i--)
        {
            string key = _data.suppressedKeys[i];
            if (string.IsNullOrEmpty(key) || !key.StartsWith("portal:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            _data.suppressedKeys.RemoveAt(i);
            restored++;
        }

        _data.suppressedKeys.Add(PortalRightClickProtectionMigrationSentinel);
        return restored;
    }

    /// <summary>
    /// Runs only for schemas below 11. It sets portalVerified on every portal record and returns
    /// how many came out unverified, or -1 when skipped.
    /// </summary>
    private int MigratePortalVerification()
    {
        if (_data == null || _data.pins == null || _data.schemaVersion >= 11)
        {
            return -1;
        }

        int quarantined = 0;
        for (int i = 0; i < _data.pins.Count; i++)
        {
            WayfinderPinRecord? record = _data.pins[i];
            if (record == null || record.category != WayfinderPinCategory.Portal)
            {
                continue;
            }

            // Unverified portals are not deleted. They stay in the file, Records hides them, and
            // UpsertPortalObservation can adopt one within 3 units so that its user state is kept.
            record.portalVerified = HasStablePortalIdentity(record);
            if (!record.portalVerified)
            {
                quarantined++;
            }
        }

        _data.schemaVersion = 11;
        return quarantined;
    }

    /// <summary>
    /// Only a member key starting with portal:zdo:, compared case-sensitively, counts as a stable
    /// identity. Position-only keys do not.
    /// </summary>
    private static bool HasStablePortalIdentity(WayfinderPinRecord record)
    {
        if (record == null || record.members == null)
        {
            return false;
        }

        for (int i = 0; i < record.members.Count; i++)
        {
            WayfinderClusterMember member = record.members[i];
            if (member != null && !string.IsNullOrEmpty(member.key) && member.key.StartsWith("portal:zdo:", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// For dynamic vehicle records, WayfinderVehicleNaming decides whether the stored label is
    /// automatic. Automatic labels lose their override flag and are reset to the current automatic
    /// name, which is counted only when the text actually changes. Any other label is flagged as a
    /// user rename and counted in preservedCustomNames.
    /// </summary>
    private int RepairPre1351VehicleNaming(out int preservedCustomNames)
    {
        preservedCustomNames = 0;
        if (_data == null || _data.pins == null || _data.schemaVersion >= 9)
        {
            return -1;
        }

        int changed = 0;
        for (int i = 0; i < _data.pins.Count; i++)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category != WayfinderPinCategory.Vehicle || record.source != WayfinderPinSource.Dynamic)
            {
                continue;
            }

            if (WayfinderVehicleNaming.LooksLikeAutomaticOrLegacyName(record))
            {
                record.vehicleNameOverride = false;
                string automatic = WayfinderVehicleNaming.GetAutomaticDisplayName(record);
                if (!string.Equals(record.displayName ?? string.Empty, automatic, StringComparison.Ordinal))
                {
                    record.displayName = automatic;
                    changed++;
                }
            }
            else
            {
                record.vehicleNameOverride = true;
                preservedCustomNames++;
            }
        }

        return changed;
    }
    
    /// <summary>
    /// Saves first and returns false without clearing anything when that save fails, so no unsaved
    /// record is ever thrown away. On success every piece of per-world state goes back to its empty
    /// form.
    /// </summary>
    internal bool UnloadWorld()
    {
        int oldCount = _data != null && _data.pins != null ? _data.pins.Count : 0;
        long oldUid = _data == null ? 0L : _data.worldUid;
        if (!Save())
        {
            return false;
        }

        _data = new WayfinderWorldData();
        _filePath = null;
        _dirty = false;
        _suppressedKeyCache.Clear();
        _nextScheduledSaveTime = 0f;
        Revision++;
        if (oldUid != 0L)
        {
            _log.LogInfo("Wayfinder world session closed after saving " + oldCount + " records.");
        }

        return true;
    }

    /// <summary>
    /// Writes only when the data is dirty, a deadline is set, and that deadline has passed in
    /// unscaled time, so game pauses and time scaling do not delay it. A failed write inside Save
    /// sets the next retry deadline.
    /// </summary>
    internal void Tick()
    {
        if (_dirty && _nextScheduledSaveTime > 0f && Time.unscaledTime >= _nextScheduledSaveTime)
        {
            Save();
        }
    }

    /// <summary>
    /// Keeps a deadline that is already set, so changes made later do not push the write back. With
    /// a 5-second interval and changes at t=10 and t=13, the write happens at t=15.
    /// </summary>
    private void ScheduleSave()
    {
        if (!_dirty || string.IsNullOrEmpty(_filePath) || _nextScheduledSaveTime > 0f)
        {
            return;
        }

        _nextScheduledSaveTime = Time.unscaledTime + Mathf.Max(0.5f, _config.PersistenceFlushInterval.Value);
    }

    /// <summary>
    /// Returns true when there was nothing to write or the write succeeded. On failure the data
    /// stays dirty and the retry is set at least 1 second ahead, which is longer than
    /// ScheduleSave's 0.5-second minimum. The old deadline is never simply cleared while changes
    /// are pending.
    /// </summary>
    internal bool Save()
    {
        if (!_dirty || string.IsNullOrEmpty(_filePath))
        {
            _nextScheduledSaveTime = 0f;
            return true;
        }

        try
        {
            WayfinderSaveCodec.Write(_filePath, _data);
            _dirty = false;
            _nextScheduledSaveTime = 0f;
            if (_config.DebugLogging.Value && _config.VerboseRuntimeLogging.Value)
            {
                _log.LogInfo("Wayfinder persisted " + _data.pins.Count + " pins to " + _filePath);
            }
            return true;
        }
        catch (Exception exception)
        {
            _dirty = true;
            _nextScheduledSaveTime = Time.unscaledTime + Mathf.Max(1f, _config.PersistenceFlushInterval.Value);
            _log.LogWarning("Could not save Wayfinder world database; keeping changes in memory and retrying automatically: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Unlike the other Add methods, an empty resource key throws instead of returning null. A
    /// suppressed member key returns null. An existing match returns that record with only its
    /// metadata refreshed. Otherwise the point joins the clusters it touches or starts a new
    /// record.
    /// </summary>
    internal WayfinderPinRecord AddResourceObservation(string resourceKey, string displayName, Vector3 position, string iconKey, WayfinderPinSource source, string memberKey = null, float? linkDistanceOverride = null)
    {
        if (string.IsNullOrEmpty(resourceKey))
        {
            throw new ArgumentException("resourceKey is required", nameof(resourceKey));
        }

        // Without a caller-supplied key the identity is derived from the rounded position, so the
        // same resource seen twice at the same spot maps to the same key.
        memberKey = string.IsNullOrEmpty(memberKey) ? BuildPositionKey(resourceKey, position) : memberKey;
        if (IsSuppressed(memberKey))
        {
            return null!;
        }

        // The duplicate check only looks at records with the exact same subtype string (ordinal
        // comparison). Within those, it matches either the same member key or a member within 0.25
        // units horizontally.
        for (int i = 0; i < _data.pins.Count; i++)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record.category != WayfinderPinCategory.Resource || record.subtype != resourceKey || record.members == null)
            {
                continue;
            }

            for (int m = 0; m < record.members.Count; m++)
            {
                WayfinderClusterMember member = record.members[m];
                // Exact duplicates keep the existing record, but fill in a name not yet
                // resolved and refresh its icon and source in place.
                if (member.key == memberKey || HorizontalDistance(member.Position, position) <= DuplicatePositionTolerance)
                {
                    RepairResourceMetadata(record, displayName, iconKey, source);
                    return record;
                }
            }
        }
        // When clustering is turned off, the link distance is forced to 0, which skips the
        // matching below, so every new point becomes its own record.
        float linkDistance = linkDistanceOverride ?? _config.ResourceClusterLinkDistance.Value;
        if (!_config.ResourceClustering.Value)
        {
            linkDistance = 0f;
        }

        List<WayfinderPinRecord> matches = new();
        if (linkDistance > 0f)
        {
            for (int i = 0; i < _data.pins.Count; i++)
            {
                WayfinderPinRecord record = _data.pins[i];
                if (record.category != WayfinderPinCategory.Resource || record.subtype != resourceKey)
                {
                    continue;
                }

                if (ClusterTouches(record, position, linkDistance))
                {
                    matches.Add(record);
                }
            }
        }

        WayfinderPinRecord resource;
        if (matches.Count == 0)
        {
            resource = NewResourceRecord(resourceKey, displayName, position, iconKey, source);
            resource.members.Add(new WayfinderClusterMember(memberKey, position));
            _data.pins.Add(resource);
        }
        else
        {
            // The first matching record absorbs the new point and every other matching record.
            // Example: clusters A and B both lie within link distance of the new point, so the
            // point and all of B's members go into A, B is removed, and A is re-centered. A single
            // observation can therefore join two clusters into one.
            resource = matches[0];
            resource.members.Add(new WayfinderClusterMember(memberKey, position));
            if (!string.IsNullOrEmpty(displayName))
            {
                resource.displayName = displayName;
            }

            if (!string.IsNullOrEmpty(iconKey))
            {
                resource.iconKey = iconKey;
            }

            if (source == WayfinderPinSource.InteractionDiscovery)
            {
                resource.source = source;
            }

            for (int i = 1; i < matches.Count; i++)
            {
                WayfinderPinRecord other = matches[i];
                if (other.members != null)
                {
                    resource.members.AddRange(other.members);
                }

                // Removal is by reference. The absorbed records' ids disappear, and their user
                // flags are not copied to the surviving record.
                _data.pins.Remove(other);
            }
        }

        RecalculateCluster(resource);
        _dirty = true;
        Revision++;
        ScheduleSave();
        return resource;
    }

    /// <summary>
    /// Returns null for an empty creature key or a suppressed member key. The record it creates or
    /// updates always has source Dynamic, so methods that filter on that source, such as the
    /// dynamic observation passes, also apply to sightings.
    /// </summary>
    internal WayfinderPinRecord AddSightingObservation(string creatureKey, string displayName, Vector3 position, string iconKey, string memberKey, float linkDistance)
    {
        if (string.IsNullOrEmpty(creatureKey))
        {
            return null!;
        }

        // The sighting: prefix keeps position-derived sighting keys apart from resource or point
        // keys built for the same name at the same spot.
        memberKey = string.IsNullOrEmpty(memberKey) ? BuildPositionKey("sighting:" + creatureKey, position) : memberKey;
        // A pin the player explicitly removed stays gone across reloads (mirrors AddPointObservation).
        if (IsSuppressed(memberKey))
        {
            return null!;
        }
        // Unlike resources, an existing sighting matches only by exact member key; there is no
        // position tolerance. The subtype is compared case-insensitively.
        for (int i = 0; i < _data.pins.Count; i++)
        {
            WayfinderPinRecord existing = _data.pins[i];
            if (existing == null || existing.category != WayfinderPinCategory.Sighting || !string.Equals(existing.subtype, creatureKey, StringComparison.OrdinalIgnoreCase) || existing.members == null)
            {
                continue;
            }

            for (int m = 0; m < existing.members.Count; m++)
            {
                WayfinderClusterMember member = existing.members[m];
                if (member != null && member.key == memberKey)
                {
                    RepairPointMetadata(existing, displayName, iconKey, WayfinderPinSource.Dynamic);
                    return existing;
                }
            }
        }

        // Records of the same creature within linkDistance of the point, measured horizontally to
        // any member, are merged. With a linkDistance of 0 or less, only a record at exactly the
        // same horizontal position can match.
        List<WayfinderPinRecord> matches = new();
        for (int i = 0; i < _data.pins.Count; i++)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category != WayfinderPinCategory.Sighting || !string.Equals(record.subtype, creatureKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (ClusterTouches(record, position, linkDistance))
            {
                matches.Add(record);
            }
        }

        WayfinderPinRecord sighting;
        if (matches.Count == 0)
        {
            sighting = new WayfinderPinRecord();
            sighting.id = Guid.NewGuid().ToString("N");
            sighting.displayName = displayName ?? creatureKey;
            sighting.subtype = creatureKey;
            sighting.iconKey = iconKey ?? string.Empty;
            sighting.category = WayfinderPinCategory.Sighting;
            sighting.source = WayfinderPinSource.Dynamic;
            sighting.Position = position;
            sighting.count = 1;
            sighting.isCluster = false;
            // Creature markers are secondary and drawn slightly smaller.
            sighting.scale = 0.9f;
            sighting.members.Add(new WayfinderClusterMember(memberKey, position));
            _data.pins.Add(sighting);
        }
        else
        {
            sighting = matches[0];
            sighting.members.Add(new WayfinderClusterMember(memberKey, position));
            if (!string.IsNullOrEmpty(displayName))
            {
                sighting.displayName = displayName;
            }

            if (!string.IsNullOrEmpty(iconKey))
            {
                sighting.iconKey = iconKey;
            }

            for (int i = 1; i < matches.Count; i++)
            {
                WayfinderPinRecord other = matches[i];
                if (other.members != null)
                {
                    sighting.members.AddRange(other.members);
                }

                _data.pins.Remove(other);
            }
        }

        RecalculateCluster(sighting);
        _dirty = true;
        Revision++;
        ScheduleSave();
        return sighting;
    }

    /// <summary>
    /// Removes automatic pins that lie within radius of an earlier kept pin in the same group,
    /// where the caller's selector decides the group, and returns how many were removed. Portals
    /// and user, imported or dynamic pins are never touched; vanilla pins are included. A null
    /// selector or a radius of 0 or less does nothing.
    /// </summary>
    internal int CollapseNearbyAutoPoints(Func<WayfinderPinRecord, string> groupSelector, float radius)
    {
        if (groupSelector == null || radius <= 0f)
        {
            return 0;
        }

        float radiusSqr = radius * radius;
        // cellSize is the number of grid cells per world unit, so the cell index is
        // floor(coordinate / radius). With a radius of 10, x = 25 lands in cell 2 and x = -3 in
        // cell -1.
        float cellSize = 1f / radius;
        Dictionary<string, Dictionary<long, List<WayfinderPinRecord>>> spatial = new(StringComparer.OrdinalIgnoreCase);
        HashSet<WayfinderPinRecord> redundant = new();
        for (int i = 0; i < _data.pins.Count; i++)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category == WayfinderPinCategory.Portal ||
                record.source == WayfinderPinSource.User || record.source == WayfinderPinSource.Imported || record.source == WayfinderPinSource.Dynamic)
            {
                continue;
            }
            string key;
            // A selector that throws, or returns an empty key, leaves the record out of the grid
            // and the record is kept.
            try { key = groupSelector(record); } catch { key = null; }
            if (string.IsNullOrEmpty(key))
            {
                continue;
            }
            int originX = Mathf.FloorToInt(record.Position.x * cellSize);
            int originZ = Mathf.FloorToInt(record.Position.z * cellSize);
            if (!spatial.TryGetValue(key, out Dictionary<long, List<WayfinderPinRecord>> cells))
            {
                cells = spatial[key] = new Dictionary<long, List<WayfinderPinRecord>>();
            }
            bool nearby = false;
            // Every cell is one radius wide, so any earlier kept pin within radius lies in the
            // record's own cell or one of the eight cells around it, and only those cells are
            // searched.
            for (int dz = -1; dz <= 1 && !nearby; dz++)
            {
                for (int dx = -1; dx <= 1 && !nearby; dx++)
                {
                    long cellKey = BuildSpatialCellKey(originX + dx, originZ + dz);
                    if (!cells.TryGetValue(cellKey, out List<WayfinderPinRecord> existingInCell))
                    {
                        continue;
                    }
                    for (int e = 0; e < existingInCell.Count; e++)
                    {
                        WayfinderPinRecord existing = existingInCell[e];
                        if (existing == null)
                        {
                            continue;
                        }
                        float ddx = existing.Position.x - record.Position.x;
                        float ddz = existing.Position.z - record.Position.z;
                        if (ddx * ddx + ddz * ddz <= radiusSqr) { nearby = true; break; }
                    }
                }
            }
            // Only kept pins are added to the grid. Example with a radius of 10: A at 0, B at 8
            // and C at 16. B is removed because it is near A, but C is compared only with A, lies
            // 16 away, and is kept.
            if (nearby)
            {
                redundant.Add(record);
                continue;
            }
            long insertKey = BuildSpatialCellKey(originX, originZ);
            if (!cells.TryGetValue(insertKey, out List<WayfinderPinRecord> list))
            {
                list = cells[insertKey] = new List<WayfinderPinRecord>();
            }
            list.Add(record);
        }
        int removed = 0;
        if (redundant.Count > 0)
        {
            // Removal waits until the scan is done, so the grid never points at a pin that has
            // been taken out, and iterating from the end keeps indices valid.
            for (int i = _data.pins.Count - 1; i >= 0; i--)
            {
                if (redundant.Contains(_data.pins[i])) { _data.pins.RemoveAt(i); removed++; }
            }
        }
        if (removed > 0)
        {
            _dirty = true;
            Revision++;
            ScheduleSave();
        }
        return removed;
    }

    /// <summary>
    /// Puts x in the high 32 bits and z, as an unsigned value, in the low 32 bits, so a negative z
    /// does not spill sign bits into x. For x=2 and z=-1 the key is 0x2FFFFFFFF.
    /// </summary>
    private static long BuildSpatialCellKey(int x, int z)
    {
        return ((long)x << 32) ^ (uint)z;
    }
    /// <summary>
    /// Records a single discovered point, never a cluster. It returns null for an empty subtype or
    /// a suppressed key, returns an existing match after refreshing its metadata, and otherwise
    /// adds a new record. Boss pins are drawn at the configured boss scale, never below 1.
    /// </summary>
    internal WayfinderPinRecord AddPointObservation(string subtype, string displayName, Vector3 position, string iconKey, WayfinderPinCategory category, WayfinderPinSource source, string memberKey)
    {
        if (string.IsNullOrEmpty(subtype))
        {
            return null!;
        }

        memberKey = string.IsNullOrEmpty(memberKey) ? BuildPositionKey(subtype, position) : memberKey;
        if (IsSuppressed(memberKey))
        {
            return null!;
        }

        for (int i = 0; i < _data.pins.Count; i++)
        {
            WayfinderPinRecord record = _data.pins[i];
            // Only records of the same category and exactly the same subtype string are
            // considered.
            if (record == null || record.category != category || record.subtype != subtype)
            {
                continue;
            }

            if (record.members != null)
            {
                for (int m = 0; m < record.members.Count; m++)
                {
                    WayfinderClusterMember member = record.members[m];
                    // A match is either the same member key or a member within 0.75 units
                    // horizontally, which is a wider tolerance than the 0.25 used for resources.
                    if (member.key == memberKey || HorizontalDistance(member.Position, position) <= 0.75f)
                    {
                        RepairPointMetadata(record, displayName, iconKey, source);
                        return record;
                    }
                }
            }

            // A record without members, or whose members all lie farther away, can still match
            // through its own stored position.
            if (HorizontalDistance(record.Position, position) <= 0.75f)
            {
                RepairPointMetadata(record, displayName, iconKey, source);
                return record;
            }
        }

        WayfinderPinRecord point = new WayfinderPinRecord();
        point.id = Guid.NewGuid().ToString("N");
        point.displayName = displayName ?? subtype;
        point.subtype = subtype;
        point.iconKey = iconKey ?? string.Empty;
        point.category = category;
        point.source = source;
        point.Position = position;
        point.count = 1;
        point.isCluster = false;
        // Points of interest and dungeons are frequent discoveries; draw them slightly smaller.
        point.scale = category == WayfinderPinCategory.Boss
            ? Mathf.Max(1f, _config.BossPinScale.Value)
            : (category == WayfinderPinCategory.PointOfInterest || category == WayfinderPinCategory.Dungeon ? 0.95f : 1f);
        WayfinderPinRecord newPoint = point;
        newPoint.members.Add(new WayfinderClusterMember(memberKey, position));
        _data.pins.Add(newPoint);
        _dirty = true;
        Revision++;
        ScheduleSave();
        return newPoint;
    }

    /// <summary>
    /// Marks every portal as not live without marking the data dirty. After the calling pass,
    /// portals that UpsertPortalObservation has not set live again keep portalLive false.
    /// </summary>
    internal void BeginPortalObservationPass()
    {
        if (_data == null || _data.pins == null)
        {
            return;
        }

        for (int i = 0; i < _data.pins.Count; i++)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record != null && record.category == WayfinderPinCategory.Portal)
            {
                record.portalLive = false;
            }
        }
    }

    /// <summary>
    /// Matches a seen portal to a stored record, or creates one, and keeps that record's tag, name,
    /// connection state, position and two member keys up to date. action reports suppressed,
    /// created, updated or matched, with ;merged=N added when nearby duplicates were absorbed, for
    /// example updated;merged=2.
    /// </summary>
    internal WayfinderPinRecord UpsertPortalObservation(string subtype, string portalTag, Vector3 position, string stableMemberKey, string positionMemberKey, bool connectionKnown, bool connected, bool syncDisplayName, out string action)
    {
        action = "rejected";
        if (string.IsNullOrEmpty(subtype))
        {
            subtype = "Portal";
        }

        // The default position key uses the portal-pos: prefix and the rounded position, so a
        // portal that has not moved keeps the same key.
        positionMemberKey = string.IsNullOrEmpty(positionMemberKey) ? BuildPositionKey("portal-pos:" + subtype, position) : positionMemberKey;
        // A portal with no stable key is refused, and the outcome is also reported as suppressed.
        // A suppressed stable or position key means the user deliberately removed the portal, so
        // nothing is recreated.
        if (string.IsNullOrEmpty(stableMemberKey) || IsSuppressed(stableMemberKey) || IsSuppressed(positionMemberKey))
        {
            action = "suppressed";
            return null!;
        }

        WayfinderPinRecord existing = null!;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < _data.pins.Count; i++)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category != WayfinderPinCategory.Portal)
            {
                continue;
            }

            float position2DDistance = HorizontalDistance(record.Position, position);
            // A shared stable key counts only within 3 units horizontally, so a reused identifier
            // at a distant spot is not matched. A shared position key matches at any distance and
            // ends the search at once.
            bool sameStable = RecordHasMemberKey(record, stableMemberKey) && position2DDistance <= 3f;
            bool sameMergedPosition = RecordHasMemberKey(record, positionMemberKey);
            if (sameStable || sameMergedPosition)
            {
                existing = record;
                break;
            }

            // Otherwise adopt the nearest portal of the same subtype: unverified legacy
            // records within 3 units, verified ones within 1 unit.
            float maxAdoptionDistance = record.portalVerified ? 1f : 3f;
            // Otherwise, the nearest portal of the same subtype (compared case-insensitively)
            // within the adoption distance is remembered. Example: a verified record 0.8 units
            // away is adopted but one 1.5 units away is not, while an unverified legacy record 2.5
            // units away is adopted.
            if (position2DDistance > maxAdoptionDistance || position2DDistance >= bestDistance)
            {
                continue;
            }

            bool sameSubtypeFamily = string.Equals(record.subtype ?? string.Empty, subtype, StringComparison.OrdinalIgnoreCase);
            if (sameSubtypeFamily)
            {
                existing = record;
                bestDistance = position2DDistance;
            }
        }

        string tag = string.IsNullOrEmpty(portalTag) ? string.Empty : portalTag.Trim();
        string fallbackName = string.IsNullOrEmpty(tag) ? "Portal" : tag;
        long now = WayfinderDynamicState.NowUnixSeconds();
        if (existing == null)
        {
            WayfinderPinRecord point = new WayfinderPinRecord();
            point.id = Guid.NewGuid().ToString("N");
            point.displayName = fallbackName;
            point.subtype = subtype;
            point.iconKey = "wayfinder:portal";
            point.category = WayfinderPinCategory.Portal;
            point.source = WayfinderPinSource.InteractionDiscovery;
            point.Position = position;
            point.count = 1;
            point.isCluster = false;
            point.scale = 1f;
            point.portalTag = tag;
            point.portalConnectionKnown = connectionKnown;
            // A connection state is stored only when it is known, and the status time is stamped
            // only then; otherwise it stays 0.
            point.portalConnected = connectionKnown && connected;
            point.portalStatusSeenUnix = connectionKnown ? now : 0L;
            point.portalLive = true;
            point.portalVerified = true;
            point.members.Add(new WayfinderClusterMember(stableMemberKey, position));
            point.members.Add(new WayfinderClusterMember(positionMemberKey, position));
            _data.pins.Add(point);
            _dirty = true;
            Revision++;
            if (_config != null)
            {
                ScheduleSave();
            }

            action = "created";
            return point;
        }

        // changed is for visible edits, which bump Revision. liveWriteNeeded is for a timestamp
        // refresh, which only needs saving.
        bool changed = false;
        bool liveWriteNeeded = false;
        // The live flag is set in memory only. It does not count as a change by itself.
        existing.portalLive = true;
        if (!existing.portalVerified)
        {
            existing.portalVerified = true;
            changed = true;
        }

        if (existing.category != WayfinderPinCategory.Portal)
        {
            existing.category = WayfinderPinCategory.Portal;
            changed = true;
        }

        if (existing.source != WayfinderPinSource.InteractionDiscovery)
        {
            existing.source = WayfinderPinSource.InteractionDiscovery;
            changed = true;
        }

        if (!string.Equals(existing.subtype, subtype, StringComparison.Ordinal))
        {
            existing.subtype = subtype;
            changed = true;
        }

        if (!string.Equals(existing.iconKey, "wayfinder:portal", StringComparison.OrdinalIgnoreCase))
        {
            existing.iconKey = "wayfinder:portal";
            changed = true;
        }

        if (!string.Equals(existing.portalTag ?? string.Empty, tag, StringComparison.Ordinal))
        {
            existing.portalTag = tag;
            changed = true;
        }

        // When syncing is requested and the user has not renamed the portal, the name follows the
        // tag, or Portal when the tag is empty. Otherwise an empty name is still filled in, and a
        // user-chosen name is never overwritten here.
        if (syncDisplayName && !existing.portalNameOverride && !string.Equals(existing.displayName, fallbackName, StringComparison.Ordinal))
        {
            existing.displayName = fallbackName;
            changed = true;
        }
        else if (string.IsNullOrEmpty(existing.displayName))
        {
            existing.displayName = fallbackName;
            changed = true;
        }

        if (connectionKnown)
        {
            if (!existing.portalConnectionKnown || existing.portalConnected != connected)
            {
                existing.portalConnectionKnown = true;
                existing.portalConnected = connected;
                changed = true;
            }

            // The status time is saved at most once every 5 seconds. If it was stamped at 100, a
            // sighting at 103 leaves it alone and one at 105 stamps it again.
            if (now > 0L && (existing.portalStatusSeenUnix <= 0L || now - existing.portalStatusSeenUnix >= 5L))
            {
                existing.portalStatusSeenUnix = now;
                liveWriteNeeded = true;
            }
        }
        else if (existing.portalConnectionKnown)
        {
            // A connection that can no longer be read clears the known flag, and the last
            // portalConnected value is left as it was.
            existing.portalConnectionKnown = false;
            changed = true;
        }

        // Horizontal and vertical drift are checked separately, so moving 0.01 units or less in
        // both does not count as a change.
        if (HorizontalDistance(existing.Position, position) > 0.01f || Mathf.Abs(existing.y - position.y) > 0.01f)
        {
            existing.Position = position;
            changed = true;
        }

        // Members other than the two current keys are removed, and any missing key is added back,
        // so afterwards the record holds exactly these two identities.
        existing.members ??= new List<WayfinderClusterMember>();
        // Keep only the stable and position keys, editing the member list in place so
        // favorites, custom names and icon overrides survive.
        for (int i = existing.members.Count - 1; i >= 0; i--)
        {
            WayfinderClusterMember member = existing.members[i];
            if (member == null ||
                (!string.Equals(member.key, stableMemberKey, StringComparison.Ordinal) &&
                 !string.Equals(member.key, positionMemberKey, StringComparison.Ordinal)))
            {
                existing.members.RemoveAt(i);
                changed = true;
            }
        }

        if (!RecordHasMemberKey(existing, stableMemberKey))
        {
            existing.members.Add(new WayfinderClusterMember(stableMemberKey, position));
            changed = true;
        }

        if (!RecordHasMemberKey(existing, positionMemberKey))
        {
            existing.members.Add(new WayfinderClusterMember(positionMemberKey, position));
            changed = true;
        }

        // Merging duplicates comes last, so it compares against the final keys and position of the
        // kept record.
        int merged = MergePortalDuplicates(existing, stableMemberKey, positionMemberKey, position, subtype);
        if (merged > 0)
        {
            changed = true;
        }

        if (changed || liveWriteNeeded)
        {
            _dirty = true;
            if (_config != null)
            {
                ScheduleSave();
            }

            if (changed)
            {
                Revision++;
            }
        }

        action = (changed ? "updated" : "matched") + (merged > 0 ? ";merged=" + merged : string.Empty);
        return existing;
    }

    private static bool RecordHasMemberKey(WayfinderPinRecord record, string key)
    {
        if (record == null || record.members == null || string.IsNullOrEmpty(key))
        {
            return false;
        }

        for (int i = 0; i < record.members.Count; i++)
        {
            WayfinderClusterMember member = record.members[i];
            if (member != null && string.Equals(member.key, key, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Removes every other portal that shares the stable key within 3 units, shares the position
    /// key, or is an unverified record of the same subtype within 3 units. Each removed record's
    /// user state is copied to the kept one first. Iterating from the end keeps indices valid.
    /// </summary>
    private int MergePortalDuplicates(WayfinderPinRecord keep, string stableKey, string positionKey, Vector3 position, string subtype)
    {
        int removed = 0;
        for (int i = _data.pins.Count - 1; i >= 0; i--)
        {
            WayfinderPinRecord other = _data.pins[i];
            if (other == null || ReferenceEquals(other, keep) || other.category != WayfinderPinCategory.Portal)
            {
                continue;
            }

            float distance = HorizontalDistance(other.Position, position);
            bool stableDuplicate = RecordHasMemberKey(other, stableKey) && distance <= 3f;
            bool samePositionDuplicate = RecordHasMemberKey(other, positionKey);
            bool ambiguousLegacyDuplicate = !other.portalVerified && distance <= 3f && string.Equals(other.subtype ?? string.Empty, subtype, StringComparison.OrdinalIgnoreCase);
            if (!stableDuplicate && !samePositionDuplicate && !ambiguousLegacyDuplicate)
            {
                continue;
            }

            MergePortalUserState(keep, other);
            _data.pins.RemoveAt(i);
            removed++;
        }

        return removed;
    }

    /// <summary>
    /// Copies favorite, tracking, icon override and a user-set portal name to the kept record, but
    /// only where the kept record does not already have them. Unlike PreserveDuplicateUserState, a
    /// tracked kept record keeps its own slot.
    /// </summary>
    private static void MergePortalUserState(WayfinderPinRecord keep, WayfinderPinRecord duplicate)
    {
        if (duplicate.favorite)
        {
            keep.favorite = true;
        }

        if (duplicate.tracked && !keep.tracked)
        {
            keep.tracked = true;
            keep.trackSlot = duplicate.trackSlot;
        }

        if (duplicate.iconOverride && !keep.iconOverride)
        {
            keep.iconOverride = true;
            keep.iconOverrideKey = duplicate.iconOverrideKey;
        }

        if (duplicate.portalNameOverride && !keep.portalNameOverride)
        {
            keep.portalNameOverride = true;
            keep.displayName = duplicate.displayName;
        }
    }

    /// <summary>
    /// Removes the first portal found, searching from the end, that shares the stable key within 3
    /// units, shares the position key, or is a verified portal within 1 unit. No keys are
    /// suppressed, so the same portal can be found and added again later.
    /// </summary>
    internal bool RemovePortalObservation(string stableMemberKey, string positionMemberKey, Vector3 position)
    {
        for (int i = _data.pins.Count - 1; i >= 0; i--)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category != WayfinderPinCategory.Portal)
            {
                continue;
            }

            float distance = HorizontalDistance(record.Position, position);
            bool sameStable = RecordHasMemberKey(record, stableMemberKey) && distance <= 3f;
            bool samePosition = RecordHasMemberKey(record, positionMemberKey) || (record.portalVerified && distance <= 1f);
            if (!sameStable && !samePosition)
            {
                continue;
            }

            _data.pins.RemoveAt(i);
            _dirty = true;
            Revision++;
            if (_config != null)
            {
                ScheduleSave();
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Removes the first record of the category, searching from the end, that has the member key
    /// exactly, whatever its source. Its keys are not suppressed.
    /// </summary>
    internal bool RemovePointByMemberKey(WayfinderPinCategory category, string memberKey)
    {
        if (string.IsNullOrEmpty(memberKey))
        {
            return false;
        }

        for (int i = _data.pins.Count - 1; i >= 0; i--)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category != category || record.members == null)
            {
                continue;
            }

            for (int m = 0; m < record.members.Count; m++)
            {
                WayfinderClusterMember member = record.members[m];
                if (member != null && string.Equals(member.key, memberKey, StringComparison.Ordinal))
                {
                    _data.pins.RemoveAt(i);
                    _dirty = true;
                    Revision++;
                    ScheduleSave();
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Clears the live flag on every dynamic record of the category, in memory only. Later calls to
    /// UpsertDynamicPoint set it again for the entities still present.
    /// </summary>
    internal void BeginDynamicObservationPass(WayfinderPinCategory category)
    {
        if (_data == null || _data.pins == null)
        {
            return;
        }

        for (int i = 0; i < _data.pins.Count; i++)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record != null && record.category == category && record.source == WayfinderPinSource.Dynamic)
            {
                record.dynamicLive = false;
            }
        }
    }

    /// <summary>
    /// Read-only check for a dynamic record of the category that has the exact member key.
    /// </summary>
    internal bool HasDynamicPointByMemberKey(WayfinderPinCategory category, string memberKey)
    {
        if (string.IsNullOrEmpty(memberKey) || _data == null || _data.pins == null)
        {
            return false;
        }

        for (int i = 0; i < _data.pins.Count; i++)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category != category || record.source != WayfinderPinSource.Dynamic || record.members == null)
            {
                continue;
            }

            for (int m = 0; m < record.members.Count; m++)
            {
                WayfinderClusterMember member = record.members[m];
                if (member != null && string.Equals(member.key, memberKey, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// For dynamic records of the category whose keys are missing from seenMemberKeys but that are
    /// still live, the live flag is cleared once their last observation is older than the grace
    /// period. It returns how many were cleared, and does not save or bump Revision.
    /// </summary>
    internal int FinalizeDynamicObservationPass(WayfinderPinCategory category, HashSet<string> seenMemberKeys, float staleGraceSeconds)
    {
        if (_data == null || _data.pins == null)
        {
            return 0;
        }

        float now = Time.unscaledTime;
        float grace = Mathf.Max(0f, staleGraceSeconds);
        int cleared = 0;
        for (int i = 0; i < _data.pins.Count; i++)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category != category || record.source != WayfinderPinSource.Dynamic)
            {
                continue;
            }

            bool seen = false;
            if (record.members != null && seenMemberKeys != null)
            {
                for (int m = 0; m < record.members.Count; m++)
                {
                    WayfinderClusterMember member = record.members[m];
                    if (member != null && seenMemberKeys.Contains(member.key))
                    {
                        seen = true;
                        break;
                    }
                }
            }

            if (seen || !record.dynamicLive)
            {
                continue;
            }

            float lastObserved = record.dynamicLastObservedRealtime;
            // Example with a 5-second grace: last observed at 98, the record stays live at 101 but
            // is cleared at 104. A record never observed in this session has 0 and is cleared at
            // once.
            if (lastObserved > 0f && now - lastObserved < grace)
            {
                continue;
            }

            record.dynamicLive = false;
            cleared++;
        }

        return cleared;
    }

    /// <summary>
    /// Creates or updates one dynamic entity, found by its exact member key. It returns null for an
    /// empty subtype, an empty key or a suppressed key.
    /// </summary>
    internal WayfinderPinRecord UpsertDynamicPoint(string subtype, string displayName, Vector3 position, string iconKey, WayfinderPinCategory category, string memberKey, float movementTolerance)
    {
        if (string.IsNullOrEmpty(subtype) || string.IsNullOrEmpty(memberKey))
        {
            return null!;
        }

        if (IsSuppressed(memberKey))
        {
            return null!;
        }

        WayfinderPinRecord existing = null!;
        WayfinderClusterMember existingMember = null!;
        // The search covers dynamic records of every category, so a key seen under a new category
        // moves its record there instead of creating a second one.
        for (int i = 0; i < _data.pins.Count; i++)
        {
            if (existing != null)
            {
                break;
            }

            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.source != WayfinderPinSource.Dynamic || record.members == null)
            {
                continue;
            }

            for (int m = 0; m < record.members.Count; m++)
            {
                WayfinderClusterMember member = record.members[m];
                if (member != null && string.Equals(member.key, memberKey, StringComparison.Ordinal))
                {
                    existing = record;
                    existingMember = member;
                    break;
                }
            }
        }

        float tolerance = Mathf.Max(0f, movementTolerance);
        if (existing == null)
        {
            WayfinderPinRecord dynamicPoint = new WayfinderPinRecord();
            dynamicPoint.id = Guid.NewGuid().ToString("N");
            dynamicPoint.displayName = string.IsNullOrEmpty(displayName) ? subtype : displayName;
            dynamicPoint.subtype = subtype;
            dynamicPoint.iconKey = iconKey ?? string.Empty;
            dynamicPoint.category = category;
            dynamicPoint.source = WayfinderPinSource.Dynamic;
            dynamicPoint.Position = position;
            dynamicPoint.count = 1;
            dynamicPoint.isCluster = false;
            dynamicPoint.scale = 1f;
            dynamicPoint.lastSeenUnix = WayfinderDynamicState.NowUnixSeconds();
            dynamicPoint.vehicleNameOverride = false;
            dynamicPoint.dynamicLive = true;
            dynamicPoint.dynamicLastObservedRealtime = Time.unscaledTime;
            dynamicPoint.members.Add(new WayfinderClusterMember(memberKey, position));
            _data.pins.Add(dynamicPoint);
            _dirty = true;
            Revision++;
            ScheduleSave();
            return dynamicPoint;
        }

        bool changed = false;
        bool moved = false;
        // Re-observations mark the pin live; the last-seen time is only persisted every few seconds.
        bool liveWriteNeeded = false;
        existing.dynamicLive = true;
        existing.dynamicLastObservedRealtime = Time.unscaledTime;
        long now = WayfinderDynamicState.NowUnixSeconds();
        // The last-seen wall-clock time is saved at most once every 5 seconds. Stamped at 200, a
        // sighting at 203 leaves it alone and one at 205 stamps it again.
        if (now > 0L && (existing.lastSeenUnix <= 0L || now - existing.lastSeenUnix >= 5L))
        {
            existing.lastSeenUnix = now;
            liveWriteNeeded = true;
        }

        // Vehicle labels follow the latest name unless the user renamed them; other
        // categories keep their name once set.
        if (category == WayfinderPinCategory.Vehicle)
        {
            if (!existing.vehicleNameOverride && !string.IsNullOrEmpty(displayName) && !string.Equals(existing.displayName, displayName, StringComparison.Ordinal))
            {
                existing.displayName = displayName;
                changed = true;
            }
        }
        else if (string.IsNullOrEmpty(existing.displayName) && !string.IsNullOrEmpty(displayName))
        {
            existing.displayName = displayName;
            changed = true;
        }

        if (!string.Equals(existing.subtype, subtype, StringComparison.Ordinal))
        {
            existing.subtype = subtype;
            changed = true;
        }

        if (!string.IsNullOrEmpty(iconKey) && !string.Equals(existing.iconKey, iconKey, StringComparison.OrdinalIgnoreCase))
        {
            existing.iconKey = iconKey;
            changed = true;
        }

        if (existing.category != category)
        {
            existing.category = category;
            changed = true;
        }

        if (existing.source != WayfinderPinSource.Dynamic)
        {
            existing.source = WayfinderPinSource.Dynamic;
            changed = true;
        }

        float dx = existing.Position.x - position.x;
        float dy = existing.Position.y - position.y;
        float dz = existing.Position.z - position.z;
        // Movement is measured in 3D against the tolerance squared. With a tolerance of 2, an
        // offset of (1,1,1) gives 3, which is at most 4, so it is ignored, while (2,1,0) gives 5,
        // which is more than 4, so the position and member are updated.
        if (dx * dx + dy * dy + dz * dz > tolerance * tolerance)
        {
            existing.Position = position;
            if (existingMember == null)
            {
                existingMember = new WayfinderClusterMember(memberKey, position);
                existing.members.Add(existingMember);
                changed = true;
            }
            else
            {
                // Update the member coordinates only when the tracked entity actually moved.
                existingMember.x = position.x;
                existingMember.y = position.y;
                existingMember.z = position.z;
            }

            moved = true;
        }

        // Movement and timestamp updates are saved without bumping Revision. The record object
        // already in Records shows the new position without a rebuild.
        if (changed || moved || liveWriteNeeded)
        {
            _dirty = true;
            ScheduleSave();
            if (changed)
            {
                Revision++;
            }
        }

        return existing;
    }


    // Collapses dynamic records of one category that share their first member key. User state
    // (tracked/favorite/icon/custom vehicle name) is merged into the retained record.
    internal int CollapseDuplicateDynamicMemberKeys(WayfinderPinCategory category)
    {
        // Records are grouped by their first member key only. Scanning from the end means the
        // record kept for each key is the last one in list order, and earlier copies are merged
        // into it. When any were removed, the data is marked dirty, saved later and Revision is
        // bumped.
        Dictionary<string, WayfinderPinRecord> byMemberKey = new Dictionary<string, WayfinderPinRecord>(StringComparer.Ordinal);
        int removed = 0;

        // Iterate backwards so removing duplicates never disturbs the remaining indices.
        for (int i = _data.pins.Count - 1; i >= 0; i--)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category != category || record.source != WayfinderPinSource.Dynamic || record.members == null || record.members.Count == 0)
            {
                continue;
            }

            string memberKey = record.members[0] == null ? null : record.members[0].key;
            if (string.IsNullOrEmpty(memberKey))
            {
                continue;
            }

            if (!byMemberKey.TryGetValue(memberKey, out WayfinderPinRecord retained))
            {
                byMemberKey[memberKey] = record;
                continue;
            }

            if (record.tracked && !retained.tracked)
            {
                retained.tracked = true;
                retained.trackSlot = record.trackSlot;
            }

            if (record.favorite)
            {
                retained.favorite = true;
            }

            if (record.iconOverride && !retained.iconOverride)
            {
                retained.iconOverride = true;
                retained.iconOverrideKey = record.iconOverrideKey ?? string.Empty;
            }

            // The kept record takes the latest last-seen time and the latest observation time of
            // the two, so merging does not make it look stale.
            if (record.lastSeenUnix > retained.lastSeenUnix)
            {
                retained.lastSeenUnix = record.lastSeenUnix;
            }

            // A duplicate row that is still live makes the retained row live too.
            if (record.dynamicLive)
            {
                retained.dynamicLive = true;
            }

            if (record.dynamicLastObservedRealtime > retained.dynamicLastObservedRealtime)
            {
                retained.dynamicLastObservedRealtime = record.dynamicLastObservedRealtime;
            }

            if (category == WayfinderPinCategory.Vehicle && record.vehicleNameOverride && !retained.vehicleNameOverride)
            {
                retained.vehicleNameOverride = true;
                retained.displayName = record.displayName;
            }

            _data.pins.RemoveAt(i);
            removed++;
        }

        if (removed > 0)
        {
            _dirty = true;
            Revision++;
            ScheduleSave();
        }

        return removed;
    }

    /// <summary>
    /// Removes dynamic records of the category that lie within radius in 3D of the live entity,
    /// match the subtype prefix if one is given, and have a first key that is neither the current
    /// key nor any key in liveMemberKeys. It returns how many were removed.
    /// </summary>
    internal int RemoveStaleDynamicAliasesNear(WayfinderPinCategory category, Vector3 livePosition, float radius, string subtypePrefix, string currentMemberKey, HashSet<string> liveMemberKeys)
    {
        float effectiveRadius = Mathf.Max(0f, radius);
        float radiusSqr = effectiveRadius * effectiveRadius;
        int removed = 0;
        for (int i = _data.pins.Count - 1; i >= 0; i--)
        {
            WayfinderPinRecord candidate = _data.pins[i];
            if (candidate == null || candidate.category != category || candidate.source != WayfinderPinSource.Dynamic || candidate.members == null || candidate.members.Count == 0)
            {
                continue;
            }

            if (!string.IsNullOrEmpty(subtypePrefix) && (candidate.subtype == null || !candidate.subtype.StartsWith(subtypePrefix, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            string candidateKey = candidate.members[0] == null ? null : candidate.members[0].key;
            if (string.IsNullOrEmpty(candidateKey) || string.Equals(candidateKey, currentMemberKey, StringComparison.Ordinal))
            {
                continue;
            }

            if (liveMemberKeys != null && liveMemberKeys.Contains(candidateKey))
            {
                continue;
            }

            float dx = candidate.Position.x - livePosition.x;
            float dy = candidate.Position.y - livePosition.y;
            float dz = candidate.Position.z - livePosition.z;
            if (dx * dx + dy * dy + dz * dz > radiusSqr)
            {
                continue;
            }

            // For each alias, the record that has the current key, in any category or source, is
            // looked up again. The alias's user state goes to that record when it exists, and the
            // alias is removed either way.
            WayfinderPinRecord keep = null;
            for (int k = 0; k < _data.pins.Count; k++)
            {
                WayfinderPinRecord record = _data.pins[k];
                if (record == null || record.members == null)
                {
                    continue;
                }

                for (int m = 0; m < record.members.Count; m++)
                {
                    WayfinderClusterMember member = record.members[m];
                    if (member != null && string.Equals(member.key, currentMemberKey, StringComparison.Ordinal))
                    {
                        keep = record;
                        break;
                    }
                }

                if (keep != null)
                {
                    break;
                }
            }

            if (keep != null)
            {
                if (candidate.tracked && !keep.tracked)
                {
                    keep.tracked = true;
                    keep.trackSlot = candidate.trackSlot;
                }

                if (candidate.favorite)
                {
                    keep.favorite = true;
                }

                if (candidate.iconOverride && !keep.iconOverride)
                {
                    keep.iconOverride = true;
                    keep.iconOverrideKey = candidate.iconOverrideKey ?? string.Empty;
                }

                if (candidate.lastSeenUnix > keep.lastSeenUnix)
                {
                    keep.lastSeenUnix = candidate.lastSeenUnix;
                }

                // For vehicles, a user rename on the alias replaces the kept record's automatic
                // name, but never an existing rename on the kept record.
                if (category == WayfinderPinCategory.Vehicle && candidate.vehicleNameOverride && !keep.vehicleNameOverride)
                {
                    keep.vehicleNameOverride = true;
                    keep.displayName = candidate.displayName;
                }
            }

            _data.pins.RemoveAt(i);
            removed++;
        }

        if (removed > 0)
        {
            _dirty = true;
            Revision++;
            ScheduleSave();
        }

        return removed;
    }

    /// <summary>
    /// Same as RemovePointByMemberKey, but only dynamic records are considered.
    /// </summary>
    internal bool RemoveDynamicPointByMemberKey(WayfinderPinCategory category, string memberKey)
    {
        if (string.IsNullOrEmpty(memberKey))
        {
            return false;
        }

        for (int i = _data.pins.Count - 1; i >= 0; i--)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category != category || record.source != WayfinderPinSource.Dynamic || record.members == null)
            {
                continue;
            }

            for (int m = 0; m < record.members.Count; m++)
            {
                WayfinderClusterMember member = record.members[m];
                if (member != null && string.Equals(member.key, memberKey, StringComparison.Ordinal))
                {
                    _data.pins.RemoveAt(i);
                    _dirty = true;
                    Revision++;
                    ScheduleSave();
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Removes only the single closest dynamic record of the category within radius in 3D. The
    /// search starts at the radius squared, so nothing beyond the radius can win. User state is not
    /// carried anywhere, and nothing is suppressed.
    /// </summary>
    internal bool RemoveNearestDynamicPoint(WayfinderPinCategory category, Vector3 position, float radius, string subtypePrefix)
    {
        float effectiveRadius = Mathf.Max(0f, radius);
        float radiusSqr = effectiveRadius * effectiveRadius;
        int bestIndex = -1;
        float bestDistanceSqr = radiusSqr;
        for (int i = 0; i < _data.pins.Count; i++)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category != category || record.source != WayfinderPinSource.Dynamic)
            {
                continue;
            }

            if (!string.IsNullOrEmpty(subtypePrefix) && (record.subtype == null || !record.subtype.StartsWith(subtypePrefix, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            float dx = record.Position.x - position.x;
            float dy = record.Position.y - position.y;
            float dz = record.Position.z - position.z;
            float distanceSqr = dx * dx + dy * dy + dz * dz;
            // With <=, a tie goes to the later record in the list.
            if (distanceSqr <= bestDistanceSqr)
            {
                bestDistanceSqr = distanceSqr;
                bestIndex = i;
            }
        }

        if (bestIndex < 0)
        {
            return false;
        }

        _data.pins.RemoveAt(bestIndex);
        _dirty = true;
        Revision++;
        ScheduleSave();
        return true;
    }

    /// <summary>
    /// Removes dynamic records of the category that are neither in the seen set nor live. A null
    /// set counts as nothing seen, so every non-live record of the category goes.
    /// </summary>
    internal int RemoveUnseenDynamicPoints(WayfinderPinCategory category, HashSet<string> seenMemberKeys)
    {
        int removed = 0;
        for (int i = _data.pins.Count - 1; i >= 0; i--)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category != category || record.source != WayfinderPinSource.Dynamic)
            {
                continue;
            }

            bool seen = false;
            if (record.members != null)
            {
                for (int m = 0; m < record.members.Count; m++)
                {
                    WayfinderClusterMember member = record.members[m];
                    if (member != null && seenMemberKeys != null && seenMemberKeys.Contains(member.key))
                    {
                        seen = true;
                        break;
                    }
                }
            }

            if (!seen && !record.dynamicLive)
            {
                _data.pins.RemoveAt(i);
                removed++;
            }
        }

        if (removed > 0)
        {
            _dirty = true;
            Revision++;
            ScheduleSave();
        }

        return removed;
    }

    /// <summary>
    /// For callers that edited record fields in place. It saves the edit but does not bump
    /// Revision, so Records is not rebuilt, which is fine because it already holds those objects.
    /// </summary>
    internal void MarkMetadataChanged()
    {
        _dirty = true;
        ScheduleSave();
    }

    /// <summary>
    /// A record without an id gets a new GUID. A record whose id matches replaces the stored object
    /// in the same slot, and anything else is appended.
    /// </summary>
    internal void AddOrUpdate(WayfinderPinRecord record)
    {
        if (record == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(record.id))
        {
            record.id = Guid.NewGuid().ToString("N");
        }

        int index = _data.pins.FindIndex(delegate(WayfinderPinRecord existing) { return existing.id == record.id; });
        if (index >= 0)
        {
            _data.pins[index] = record;
        }
        else
        {
            _data.pins.Add(record);
        }

        _dirty = true;
        Revision++;
        ScheduleSave();
    }

    /// <summary>
    /// Uses the configured suppression setting to decide whether the removed pin may be found
    /// again.
    /// </summary>
    internal bool Remove(string id)
    {
        return Remove(id, _config.SuppressRemovedAutoPins.Value);
    }

    internal bool Remove(string id, bool suppressAutoRediscovery)
    {
        WayfinderPinRecord record = _data.pins.Find(delegate(WayfinderPinRecord p) { return p != null && p.id == id; });
        if (record == null)
        {
            return false;
        }

        // Only automatic sources, including dynamic records and portals, have their member keys
        // suppressed. User, vanilla and imported pins are removed without suppression.
        if (suppressAutoRediscovery && record.source != WayfinderPinSource.User && record.source != WayfinderPinSource.Vanilla && record.source != WayfinderPinSource.Imported)
        {
            SuppressMembers(record);
        }

        _data.pins.Remove(record);
        _dirty = true;
        Revision++;
        ScheduleSave();
        return true;
    }

    // Resource pins that the supplied predicate says are fully covered are removed; a cluster with at least
    // one uncovered point survives with the covered members removed. Persist only when something actually
    // changed so the steady-state filter costs nothing beyond a scan.
    internal int RemoveResourceMembers(Func<string, Vector3, bool> covered)
    {
        // The predicate gets the resource subtype and a position. An exception counts as not
        // covered. The return value counts removed members, plus pins that had no members and were
        // covered, not the number of pins removed.
        if (covered == null) { return 0; }
        int removed = 0;
        bool changed = false;
        for (int i = _data.pins.Count - 1; i >= 0; i--)
        {
            WayfinderPinRecord pin = _data.pins[i];
            if (pin == null || pin.category != WayfinderPinCategory.Resource) { continue; }
            if (pin.members == null || pin.members.Count == 0)
            {
                bool pinCovered = false;
                try { pinCovered = covered(pin.subtype, pin.Position); } catch { }
                if (pinCovered) { _data.pins.RemoveAt(i); removed++; changed = true; }
                continue;
            }

            bool trimmed = false;
            for (int m = pin.members.Count - 1; m >= 0; m--)
            {
                WayfinderClusterMember member = pin.members[m];
                if (member == null) { continue; }
                bool memberCovered = false;
                try { memberCovered = covered(pin.subtype, member.Position); } catch { }
                if (!memberCovered) { continue; }
                pin.members.RemoveAt(m);
                removed++;
                changed = true;
                trimmed = true;
            }

            // A cluster whose members are all covered is removed completely; a partly covered one
            // is re-centered on the members that remain.
            if (pin.members.Count == 0) { _data.pins.RemoveAt(i); }
            else if (trimmed) { RecalculateCluster(pin); }
        }

        if (changed)
        {
            _dirty = true;
            Revision++;
            ScheduleSave();
        }

        return removed;
    }

    // Sighting members that the predicate reports as covered are removed; a sighting left
    // without members is dropped, otherwise its cluster is recalculated.
    internal int RemoveSightingMembers(Func<string, Vector3, bool> covered)
    {
        // Counts removed members plus covered pins without members, the same way
        // RemoveResourceMembers does.
        if (covered == null) return 0;
        int changedCount = 0;
        bool changed = false;
        for (int i = _data.pins.Count - 1; i >= 0; i--)
        {
            WayfinderPinRecord pin = _data.pins[i];
            if (pin == null || pin.category != WayfinderPinCategory.Sighting) continue;
            if (pin.members == null || pin.members.Count == 0)
            {
                bool pinCovered = false;
                try { pinCovered = covered(pin.subtype, pin.Position); } catch { }
                if (pinCovered) { _data.pins.RemoveAt(i); changedCount++; changed = true; }
                continue;
            }
            bool trimmed = false;
            for (int m = pin.members.Count - 1; m >= 0; m--)
            {
                WayfinderClusterMember member = pin.members[m];
                if (member == null) continue;
                bool memberCovered = false;
                try { memberCovered = covered(pin.subtype, member.Position); } catch { }
                if (!memberCovered) continue;
                pin.members.RemoveAt(m);
                changedCount++;
                changed = true;
                trimmed = true;
            }
            if (pin.members.Count == 0) _data.pins.RemoveAt(i);
            else if (trimmed) RecalculateCluster(pin);
        }
        if (changed)
        {
            _dirty = true;
            Revision++;
            ScheduleSave();
        }
        return changedCount;
    }

    /// <summary>
    /// Removes every resource record of the subtype (compared case-insensitively) except user and
    /// imported ones; vanilla records are removed too. Nothing is suppressed, so later discovery
    /// can add them again.
    /// </summary>
    internal int RemoveAutoResourceSubtype(string subtype)
    {
        if (string.IsNullOrEmpty(subtype))
        {
            return 0;
        }

        int removed = 0;
        for (int i = _data.pins.Count - 1; i >= 0; i--)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category != WayfinderPinCategory.Resource || !string.Equals(record.subtype, subtype, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (record.source == WayfinderPinSource.User || record.source == WayfinderPinSource.Imported)
            {
                continue;
            }

            _data.pins.RemoveAt(i);
            removed++;
        }

        if (removed > 0)
        {
            _dirty = true;
            Revision++;
            ScheduleSave();
        }

        return removed;
    }

    /// <summary>
    /// Removes resource records of the subtype with exactly the given source. Unlike the method
    /// above, passing User or Imported removes those as well.
    /// </summary>
    internal int RemoveAutoResourceSubtypeBySource(string subtype, WayfinderPinSource source)
    {
        if (string.IsNullOrEmpty(subtype))
        {
            return 0;
        }

        int removed = 0;
        for (int i = _data.pins.Count - 1; i >= 0; i--)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category != WayfinderPinCategory.Resource || !string.Equals(record.subtype, subtype, StringComparison.OrdinalIgnoreCase) || record.source != source)
            {
                continue;
            }

            _data.pins.RemoveAt(i);
            removed++;
        }

        if (removed > 0)
        {
            _dirty = true;
            Revision++;
            ScheduleSave();
        }

        return removed;
    }

    /// <summary>
    /// Removes automatic point-of-interest and dungeon records whose normalized subtype contains
    /// any normalized needle. Example: the needle Troll Cave becomes trollcave, which is found in
    /// trollcave02 from TrollCave02. A needle that normalizes to empty, such as "--", is skipped.
    /// </summary>
    internal int RemoveAutoPointSubtypesContaining(params string[] normalizedNeedles)
    {
        if (normalizedNeedles == null || normalizedNeedles.Length == 0)
        {
            return 0;
        }

        int removed = 0;
        for (int i = _data.pins.Count - 1; i >= 0; i--)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || (record.category != WayfinderPinCategory.PointOfInterest && record.category != WayfinderPinCategory.Dungeon) ||
                record.source == WayfinderPinSource.User || record.source == WayfinderPinSource.Imported || record.source == WayfinderPinSource.Vanilla)
            {
                continue;
            }

            string key = NormalizeKey(record.subtype);
            bool match = false;
            for (int n = 0; n < normalizedNeedles.Length; n++)
            {
                string needle = NormalizeKey(normalizedNeedles[n]);
                if (!string.IsNullOrEmpty(needle) && key.Contains(needle))
                {
                    match = true;
                    break;
                }
            }

            if (!match)
            {
                continue;
            }

            _data.pins.RemoveAt(i);
            removed++;
        }

        if (removed > 0)
        {
            _dirty = true;
            Revision++;
            ScheduleSave();
        }

        return removed;
    }

    /// <summary>
    /// Trims members of the subtype's automatic resource clusters that lie strictly above the
    /// height threshold, and counts removed members, not pins. A record without members is judged
    /// by its own height.
    /// </summary>
    internal int RemoveAutoResourceSubtypeAboveY(string subtype, float yThreshold)
    {
        if (string.IsNullOrEmpty(subtype))
        {
            return 0;
        }

        int removed = 0;
        bool changed = false;
        for (int i = _data.pins.Count - 1; i >= 0; i--)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category != WayfinderPinCategory.Resource || !string.Equals(record.subtype, subtype, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (record.source == WayfinderPinSource.User || record.source == WayfinderPinSource.Imported)
            {
                continue;
            }

            if (record.members == null || record.members.Count == 0)
            {
                if (record.Position.y > yThreshold)
                {
                    _data.pins.RemoveAt(i);
                    removed++;
                    changed = true;
                }

                continue;
            }

            bool trimmed = false;
            for (int m = record.members.Count - 1; m >= 0; m--)
            {
                WayfinderClusterMember member = record.members[m];
                if (member == null || member.Position.y <= yThreshold)
                {
                    continue;
                }

                record.members.RemoveAt(m);
                removed++;
                changed = true;
                trimmed = true;
            }

            if (record.members.Count == 0)
            {
                _data.pins.RemoveAt(i);
            }
            else if (trimmed)
            {
                RecalculateCluster(record);
            }
        }

        if (changed)
        {
            _dirty = true;
            Revision++;
            ScheduleSave();
        }

        return removed;
    }


    /// <summary>
    /// Same height trim as RemoveAutoResourceSubtypeAboveY, but for automatic resource records of
    /// every subtype.
    /// </summary>
    internal int RemoveAutoDungeonResources(float interiorYThreshold)
    {
        int removed = 0;
        bool changed = false;
        for (int i = _data.pins.Count - 1; i >= 0; i--)
        {
            WayfinderPinRecord record = _data.pins[i];
            if (record == null || record.category != WayfinderPinCategory.Resource ||
                record.source == WayfinderPinSource.User || record.source == WayfinderPinSource.Imported)
            {
                continue;
            }

            if (record.members == null || record.members.Count == 0)
            {
                if (record.Position.y > interiorYThreshold)
                {
                    _data.pins.RemoveAt(i);
                    removed++;
                    changed = true;
                }

                continue;
            }

            bool trimmed = false;
            for (int m = record.members.Count - 1; m >= 0; m--)
            {
                WayfinderClusterMember member = record.members[m];
                if (member == null || member.Position.y <= interiorYThreshold)
                {
                    continue;
                }

                record.members.RemoveAt(m);
                removed++;
                changed = true;
                trimmed = true;
            }

            if (record.members.Count == 0)
            {
                _data.pins.RemoveAt(i);
            }
            else if (trimmed)
            {
                RecalculateCluster(record);
            }
        }

        if (changed)
        {
            _dirty = true;
            Revision++;
            ScheduleSave();
        }

        return removed;
    }

    /// <summary>
    /// Returns false when the setting is off or missing, so stored suppressions stay on disk but
    /// are ignored until the setting is turned back on.
    /// </summary>
    internal bool IsSuppressed(string memberKey)
    {
        if (_config == null || _config.SuppressRemovedAutoPins == null || !_config.SuppressRemovedAutoPins.Value)
        {
            return false;
        }

        if (string.IsNullOrEmpty(memberKey))
        {
            return false;
        }

        return _suppressedKeyCache.Contains(memberKey);
    }

    /// <summary>
    /// Fills in the name only when it is empty or starts with $. Replaces the icon when it differs
    /// ignoring case. Upgrades the source to InteractionDiscovery, but never downgrades it. Any
    /// change bumps Revision and schedules a save.
    /// </summary>
    private void RepairResourceMetadata(WayfinderPinRecord record, string displayName, string iconKey, WayfinderPinSource source)
    {
        if (record == null)
        {
            return;
        }

        bool changed = false;
        // Only a name not yet resolved (empty or a $ token) is filled in; a person's rename stays.
        if (!string.IsNullOrEmpty(displayName) && (string.IsNullOrEmpty(record.displayName) || record.displayName.StartsWith("$", StringComparison.Ordinal)) && !string.Equals(record.displayName, displayName, StringComparison.Ordinal))
        {
            record.displayName = displayName;
            changed = true;
        }

        if (!string.IsNullOrEmpty(iconKey) && !string.Equals(record.iconKey, iconKey, StringComparison.OrdinalIgnoreCase))
        {
            record.iconKey = iconKey;
            changed = true;
        }

        if (source == WayfinderPinSource.InteractionDiscovery && record.source != source)
        {
            record.source = source;
            changed = true;
        }

        if (changed)
        {
            _dirty = true;
            Revision++;
            ScheduleSave();
        }
    }

    /// <summary>
    /// Same rules as RepairResourceMetadata, applied to single points and sightings.
    /// </summary>
    private void RepairPointMetadata(WayfinderPinRecord record, string displayName, string iconKey, WayfinderPinSource source)
    {
        if (record == null)
        {
            return;
        }

        bool changed = false;
        // Only a name not yet resolved (empty or a $ token) is filled in; a person's rename stays.
        if (!string.IsNullOrEmpty(displayName) && (string.IsNullOrEmpty(record.displayName) || record.displayName.StartsWith("$", StringComparison.Ordinal)) && !string.Equals(record.displayName, displayName, StringComparison.Ordinal))
        {
            record.displayName = displayName;
            changed = true;
        }

        if (!string.IsNullOrEmpty(iconKey) && !string.Equals(record.iconKey, iconKey, StringComparison.OrdinalIgnoreCase))
        {
            record.iconKey = iconKey;
            changed = true;
        }

        if (source == WayfinderPinSource.InteractionDiscovery && record.source != source)
        {
            record.source = source;
            changed = true;
        }

        if (changed)
        {
            _dirty = true;
            Revision++;
            ScheduleSave();
        }
    }

    /// <summary>
    /// Lowercases and keeps only letters and digits, so Stone_Tower-2 becomes stonetower2. A null
    /// or empty value gives an empty string.
    /// </summary>
    private static string NormalizeKey(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        char[] chars = new char[value.Length];
        int write = 0;
        for (int i = 0; i < value.Length; i++)
        {
            char ch = char.ToLowerInvariant(value[i]);
            if (char.IsLetterOrDigit(ch))
            {
                chars[write++] = ch;
            }
        }

        return new string(chars, 0, write);
    }

    /// <summary>
    /// Adds every non-empty member key that is not yet suppressed to both the saved list and the
    /// cache. Because IsSuppressed returns false while the setting is off, keys added in that state
    /// are not checked for duplicates; the integrity repair on the next load removes any repeats.
    /// </summary>
    private void SuppressMembers(WayfinderPinRecord record)
    {
        if (_data.suppressedKeys == null)
        {
            _data.suppressedKeys = new List<string>();
        }

        if (record.members == null)
        {
            return;
        }

        for (int i = 0; i < record.members.Count; i++)
        {
            string key = record.members[i] == null ? null : record.members[i].key;
            if (!string.IsNullOrEmpty(key) && !IsSuppressed(key))
            {
                _data.suppressedKeys.Add(key);
                _suppressedKeyCache.Add(key);
            }
        }
    }

    /// <summary>
    /// Creates a record that is not a cluster and has a count of 1, using the key as the name when
    /// no display name is given. The caller adds the first member and calls RecalculateCluster.
    /// </summary>
    private static WayfinderPinRecord NewResourceRecord(string resourceKey, string displayName, Vector3 position, string iconKey, WayfinderPinSource source)
    {
        return new WayfinderPinRecord
        {
            id = Guid.NewGuid().ToString("N"),
            displayName = displayName ?? resourceKey,
            subtype = resourceKey,
            iconKey = iconKey ?? string.Empty,
            category = WayfinderPinCategory.Resource,
            source = source,
            Position = position,
            isCluster = false,
            count = 1
        };
    }

    /// <summary>
    /// True when any member lies within linkDistance horizontally. A record without members is
    /// tested by its own position.
    /// </summary>
    private static bool ClusterTouches(WayfinderPinRecord record, Vector3 position, float linkDistance)
    {
        if (record.members == null || record.members.Count == 0)
        {
            return HorizontalDistance(record.Position, position) <= linkDistance;
        }

        for (int i = 0; i < record.members.Count; i++)
        {
            if (HorizontalDistance(record.members[i].Position, position) <= linkDistance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sets the position to the 3D average of the members. For members at x = 0, 10 and 20 that
    /// gives x = 10, a count of 3 and isCluster true. A record without members gets a count of 1
    /// and keeps its position.
    /// </summary>
    private static void RecalculateCluster(WayfinderPinRecord record)
    {
        if (record.members == null || record.members.Count == 0)
        {
            record.count = 1;
            record.isCluster = false;
            return;
        }

        Vector3 sum = Vector3.zero;
        for (int i = 0; i < record.members.Count; i++)
        {
            sum += record.members[i].Position;
        }

        record.Position = sum / record.members.Count;
        record.count = record.members.Count;
        record.isCluster = record.count > 1;
    }

    /// <summary>
    /// Distance on the ground plane (x and z). Height is ignored, so points stacked vertically
    /// count as the same spot.
    /// </summary>
    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Rounds each coordinate to 0.1 units. Key copper at (12.34, 5.0, -7.06) gives
    /// copper@123:50:-71, so observations less than about 0.05 units apart along each axis share a
    /// key.
    /// </summary>
    private static string BuildPositionKey(string key, Vector3 position)
    {
        int x = Mathf.RoundToInt(position.x * 10f);
        int y = Mathf.RoundToInt(position.y * 10f);
        int z = Mathf.RoundToInt(position.z * 10f);
        return key + "@" + x + ":" + y + ":" + z;
    }
}
