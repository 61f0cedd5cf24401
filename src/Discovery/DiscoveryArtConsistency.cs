/*
 * Goes once through the pin records loaded for the current world. It deletes non-boss records that
 * read as boss-guidance runestones and rewrites automatic icon keys: trophy icons for sightings,
 * the runestone icon, then the policy's default icon. Changed records are written back through the
 * database. It runs again only after ResetSession or when the world UID changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using CalneMex.Wayfinder.Core;
using CalneMex.Wayfinder.Icons;
using CalneMex.Wayfinder.Pins;

namespace CalneMex.Wayfinder.Discovery;

/// <summary>
/// Runtime consistency pass for already-saved/discovered markers. It only repairs records currently loaded
/// for the active world.
/// </summary>
internal sealed class DiscoveryArtConsistency
{
    private readonly ManualLogSource _log;
    private readonly WayfinderConfig _config;
    private readonly RuntimeIconRegistry _icons;
    private readonly WayfinderPinDatabase _database;
    /// <summary>
    /// long.MinValue means no world has been processed yet. Tick compares this against the
    /// database's WorldUid.
    /// </summary>
    private long _processedWorldUid = long.MinValue;

    internal DiscoveryArtConsistency(ManualLogSource log, WayfinderConfig config, RuntimeIconRegistry icons, WayfinderPinDatabase database)
    {
        _log = log;
        _config = config;
        _icons = icons;
        _database = database;
    }

    internal void ResetSession()
    {
        _processedWorldUid = long.MinValue;
    }

    internal void Tick()
    {
        // The pass waits until a world UID is set and the icon registry is built. The UID is
        // stored before the record check, so a world with no records is also marked done.
        if (!_config.Enabled.Value || _database.WorldUid == 0L || _processedWorldUid == _database.WorldUid || _icons == null || !_icons.IsBuilt) return;
        _processedWorldUid = _database.WorldUid;

        IReadOnlyList<WayfinderPinRecord> snapshot = _database.Records;
        if (snapshot == null || snapshot.Count == 0) return;

        List<WayfinderPinRecord> dirty = new List<WayfinderPinRecord>();
        List<string> removeIds = new List<string>();
        int runestoneCount = 0, trophyCount = 0, semanticCount = 0;

        for (int i = 0; i < snapshot.Count; i++)
        {
            WayfinderPinRecord record = snapshot[i];
            // Only automatic records are touched; records whose source is Manual, Imported or
            // Vanilla are left as they are.
            if (record == null || record.source == WayfinderPinSource.Manual || record.source == WayfinderPinSource.Imported || record.source == WayfinderPinSource.Vanilla) continue;
            string semanticIdentity = (record.subtype ?? string.Empty) + " " + (record.displayName ?? string.Empty);
            if (record.category != WayfinderPinCategory.Boss && WayfinderIconPolicy.IsBossGuidanceRunestoneName(semanticIdentity))
            {
                if (!string.IsNullOrEmpty(record.id)) removeIds.Add(record.id);
                continue;
            }
            bool changed = false;

            if (record.category == WayfinderPinCategory.Sighting && (record.iconOverride || string.IsNullOrEmpty(record.iconKey) || string.Equals(record.iconKey, "wayfinder:sighting", StringComparison.OrdinalIgnoreCase)))
            {
                // The trophy is looked up by subtype first, then by display name.
                WayfinderIconEntry trophy = _icons.FindBestTrophy(record.subtype);
                if (trophy == null) trophy = _icons.FindBestTrophy(record.displayName);
                if (trophy != null && !string.IsNullOrEmpty(trophy.Key) && !string.Equals(record.iconKey, trophy.Key, StringComparison.OrdinalIgnoreCase))
                {
                    record.iconKey = trophy.Key;
                    changed = true;
                    trophyCount++;
                }
            }

            if (WayfinderIconPolicy.IsRunestoneName(semanticIdentity) && !string.Equals(record.iconKey, "wayfinder:runestone", StringComparison.OrdinalIgnoreCase))
            {
                record.iconKey = "wayfinder:runestone";
                changed = true;
                runestoneCount++;
            }

            // The default key is applied last, so when it is non-empty it overrides a trophy or
            // runestone key set above. A record can then be counted under more than one total.
            string semanticIcon = WayfinderIconPolicy.GetDefaultIconKey(record);
            if (!string.IsNullOrEmpty(semanticIcon) && !string.Equals(record.iconKey, semanticIcon, StringComparison.OrdinalIgnoreCase))
            {
                record.iconKey = semanticIcon;
                changed = true;
                semanticCount++;
            }

            if (changed) dirty.Add(record);
        }

        // Removals and updates are applied only after the whole snapshot has been examined.
        for (int i = 0; i < removeIds.Count; i++) _database.Remove(removeIds[i], false);
        for (int i = 0; i < dirty.Count; i++) _database.AddOrUpdate(dirty[i]);

        if (_config.DebugLogging.Value)
        {
            _log.LogInfo("Art/discovery consistency pass: removed " + removeIds.Count + " obsolete boss-guidance marker(s), normalized " + runestoneCount + " runestone icon record(s), restored " + trophyCount + " enemy sighting trophy icon(s), repaired " + semanticCount + " other automatic semantic icon key(s). Manual/imported/vanilla records were untouched.");
        }
    }
}
