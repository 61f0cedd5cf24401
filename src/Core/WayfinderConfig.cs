/*
 * Creates one BepInEx config entry for each setting and exposes them as read-only properties. Each
 * entry is bound under a section and a key in the loader's config file, with a default and a
 * description. All binding happens in the one constructor, so every entry exists as soon as an
 * instance is built. The section names group the keys in the file in the same way the
 * constructor's comments group them.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CalneMex.Wayfinder.Core
{
    /// <summary>
    /// Every setting of the plugin, bound in the loader's config file with its default. Callers read
    /// each entry's Value, so a change in the file or the pin manager takes effect at once.
    /// </summary>
    internal sealed class WayfinderConfig
    {
        /// <summary>
        /// Bind reads a saved value when the file already has that section and key, and uses the
        /// default otherwise. Renaming a section or key therefore creates a new setting and leaves
        /// the user's old value unread. The C# type of each default sets the entry's type: 2f gives
        /// ConfigEntry&lt;float&gt; and 5 gives ConfigEntry&lt;int&gt;. A float default written
        /// without the f suffix would bind an int that no longer matches its property.
        /// </summary>
        internal WayfinderConfig(ConfigFile config)
        {
            // General
            Enabled = config.Bind("General", "Enabled", true, "Master switch; off suspends the plugin and removes its map pins.");
            DebugLogging = config.Bind("General", "DebugLogging", false, "Logs discovery and bootstrap details.");
            VerboseRuntimeLogging = config.Bind("General", "VerboseRuntimeLogging", false, "Logs per-object diagnostics; needs DebugLogging.");

            // Discovery
            AreaScanning = config.Bind("Discovery", "AreaScanning", true, "Pins resources near the player without interaction.");
            // The interval and radius floats are bound without an AcceptableValueRange, so the
            // file accepts zero or negative numbers. GetEffectiveAreaScanRadius is one reader that
            // floors the scan radius at 1 metre.
            AreaScanInterval = config.Bind("Discovery", "AreaScanInterval", 2f, "Seconds between area scans.");
            // GetEffectiveAreaScanRadius uses this value only when MatchAreaScanToMapRevealRadius
            // is off or no Minimap exists. A setting of 0.5 comes out as 1 metre there.
            AreaScanRadius = config.Bind("Discovery", "AreaScanRadius", 50f, "Area-scan radius in metres when it does not follow the map's reveal radius.");
            // When this is on and a Minimap exists, the scan radius becomes the map's
            // m_exploreRadius, times WalkingExploreMultiplier if ExpandedExploration is on. A
            // reveal radius of 100 with the default 1.5 gives 150 metres, and AreaScanRadius is
            // then ignored.
            MatchAreaScanToMapRevealRadius = config.Bind("Discovery", "MatchAreaScanToMapRevealRadius", true, "Area scans reach as far as the map reveals.");
            ScanUnexploredAreas = config.Bind("Discovery", "ScanUnexploredAreas", false, "Area scans also pin what lies on unexplored ground.");
            ScanDungeonContents = config.Bind("Discovery", "ScanDungeonContents", true, "Discovery also runs inside dungeons.");
            InteractionDiscovery = config.Bind("Discovery", "InteractionDiscovery", true, "Pins resources the player picks or mines.");
            AutoPinStone = config.Bind("Discovery", "AutoPinStone", true, "Pins stone.");
            AutoPinFlint = config.Bind("Discovery", "AutoPinFlint", true, "Pins flint.");
            AutoPinBranches = config.Bind("Discovery", "AutoPinBranches", true, "Pins branches.");
            AutoPinDandelions = config.Bind("Discovery", "AutoPinDandelions", true, "Pins dandelions.");
            ResourceClustering = config.Bind("Discovery", "ResourceClustering", true, "Joins nearby resources of one kind into one pin.");
            ResourceClusterLinkDistance = config.Bind("Discovery", "ResourceClusterLinkDistance", 12f, "Metres within which resources of one kind join a cluster.");
            StaticDiscoveryInterval = config.Bind("Discovery", "StaticDiscoveryInterval", 2f, "Seconds between scans for structures, spawners, runestones and traders.");
            RememberGeneratedStructures = config.Bind("Discovery", "RememberGeneratedStructures", true, "Pins dungeons, camps and other generated locations.");
            StructureDiscoveryRadius = config.Bind("Discovery", "StructureDiscoveryRadius", 60f, "Metres within which locations are pinned.");
            RememberPhysicalSpawners = config.Bind("Discovery", "RememberPhysicalSpawners", true, "Pins spawners.");
            SpawnerDiscoveryRadius = config.Bind("Discovery", "SpawnerDiscoveryRadius", 50f, "Metres within which spawners are pinned.");
            AutoPinSurtlingSpawners = config.Bind("Discovery", "AutoPinSurtlingSpawners", true, "Pins surtling spawners.");
            // PhysicalSpawnerIndex.GetCached takes a cache length in seconds and never caches for
            // less than 1 second. A value below 1 still reuses the index for a second if it is
            // passed there.
            SpawnerIndexCacheSeconds = config.Bind("Discovery", "SpawnerIndexCacheSeconds", 5f, "Seconds the spawner index is reused.");

            // Portals
            RememberPortals = config.Bind("Portals", "RememberPortals", true, "Pins portals.");
            PortalDiscoveryRadius = config.Bind("Portals", "PortalDiscoveryRadius", 50f, "Metres within which portals are pinned.");
            PortalSyncInterval = config.Bind("Portals", "PortalSyncInterval", 1f, "Seconds between portal tag and connection checks.");
            PortalNameFromTag = config.Bind("Portals", "PortalNameFromTag", true, "Names portal pins after their tag.");
            RemoveDestroyedPortals = config.Bind("Portals", "RemoveDestroyedPortals", true, "Removes the pin of a destroyed portal.");

            // Vehicles
            TrackBoats = config.Bind("Vehicles", "TrackBoats", true, "Pins boats; the game's own ship marker is hidden meanwhile.");
            TrackCarts = config.Bind("Vehicles", "TrackCarts", true, "Pins carts.");
            VehicleDiscoveryRadius = config.Bind("Vehicles", "VehicleDiscoveryRadius", 60f, "Metres within which vehicles are pinned.");
            VehicleUpdateInterval = config.Bind("Vehicles", "VehicleUpdateInterval", 0.5f, "Seconds between vehicle position updates.");
            KeepLastKnownVehiclePosition = config.Bind("Vehicles", "KeepLastKnownVehiclePosition", true, "Keeps a vehicle's pin where it was last seen.");
            LastKnownVehicleOpacity = config.Bind("Vehicles", "LastKnownVehicleOpacity", 0.5f, "Opacity of a vehicle pin at its last known position.");
            RemoveDestroyedVehicles = config.Bind("Vehicles", "RemoveDestroyedVehicles", true, "Removes the pin of a destroyed vehicle.");

            // Sightings
            EnemySightings = config.Bind("Sightings", "EnemySightings", true, "Pins hostile creatures the player sees.");
            EnemySightingInterval = config.Bind("Sightings", "EnemySightingInterval", 2f, "Seconds between sighting scans.");
            EnemySightingRadius = config.Bind("Sightings", "EnemySightingRadius", 40f, "Metres within which creatures are sighted.");
            EnemySightingClusterDistance = config.Bind("Sightings", "EnemySightingClusterDistance", 20f, "Metres within which sightings join one pin.");
            // PhysicalSpawnerIndex.Covers makes a check of this kind. The sighting must lie within
            // a footprint's padded radius, and its creature name must match one that the spawner
            // produces.
            SuppressSightingsInsideSpawnerRadius = config.Bind("Sightings", "SuppressSightingsInsideSpawnerRadius", true, "No sightings inside a known spawner's radius.");
            // PhysicalSpawnerIndex.Build adds a padding like this to each spawner's read radius
            // and treats a negative padding as 0. GetCached rebuilds the index when the padding it
            // is given changes by 0.01 or more.
            SpawnerSightingSuppressionPadding = config.Bind("Sightings", "SpawnerSightingSuppressionPadding", 10f, "Metres added to a spawner's radius for that rule.");
            // PhysicalSpawnerIndex.WithinAny takes an exclusion radius of this kind. Zero or less
            // disables the check, and a value between 0 and 1 is raised to 1. Distance is measured
            // to the spawner's centre on the ground plane, ignoring the spawner's own radius.
            SpawnerSightingExclusionRadius = config.Bind("Sightings", "SpawnerSightingExclusionRadius", 0f, "Metres around a spawner with no sightings; 0 turns it off.");

            // Pins
            SuppressRemovedAutoPins = config.Bind("Pins", "SuppressRemovedAutoPins", true, "A removed discovery is not pinned again.");
            PersistenceFlushInterval = config.Bind("Pins", "PersistenceFlushInterval", 5f, "Seconds between saves of changed pins.");
            BossPinScale = config.Bind("Pins", "BossPinScale", 1.5f, "Size of boss pins.");
            // Stored as one plain string, and the entry does no splitting itself. Readers of Value
            // must split on commas and deal with any spacing.
            HiddenCategories = config.Bind("Pins", "HiddenCategories", "", "Categories hidden on the map, separated by commas.");
            OverrideVanillaBossNames = config.Bind("Pins", "OverrideVanillaBossNames", false, "The game's boss pins show the names below.");
            // Also one plain string, and the entry does not check that it follows the
            // Key=Value;Key=Value form.
            BossNameOverrides = config.Bind("Pins", "BossNameOverrides", "", "Boss names as Key=Value;Key=Value (Eikthyr, TheElder, Bonemass, Moder, Yagluth, Queen, Fader).");

            // Exploration
            ExpandedExploration = config.Bind("Exploration", "ExpandedExploration", true, "The map reveals a wider radius.");
            // GetEffectiveAreaScanRadius applies this factor only while ExpandedExploration is on.
            // A negative factor counts as 0 there, so the result falls to the 1-metre floor.
            WalkingExploreMultiplier = config.Bind("Exploration", "WalkingExploreMultiplier", 1.5f, "Reveal radius factor on foot.");
            SailingExploreMultiplier = config.Bind("Exploration", "SailingExploreMultiplier", 2f, "Reveal radius factor while sailing.");

            // Tracking
            MaxTrackedPins = config.Bind("Tracking", "MaxTrackedPins", 5, "How many pins can be tracked at once (1 to 5).");
            BeaconEnabled = config.Bind("Tracking", "BeaconEnabled", true, "Tracked pins get a beam of light in the world.");
            BeaconOpacity = config.Bind("Tracking", "BeaconOpacity", 0.6f, "Opacity of a beam.");
            BeaconWidth = config.Bind("Tracking", "BeaconWidth", 0.6f, "Width of a beam in metres.");
            BeaconHeight = config.Bind("Tracking", "BeaconHeight", 120f, "Height of a beam in metres.");
            WaypointShowVerticalDifference = config.Bind("Tracking", "WaypointShowVerticalDifference", true, "Shows how far above or below a tracked pin is.");

            // Compass
            CompassEnabled = config.Bind("Compass", "CompassEnabled", true, "Shows the compass bar.");
            CompassShowCardinals = config.Bind("Compass", "CompassShowCardinals", true, "Shows N, E, S and W.");
            CompassShowDistance = config.Bind("Compass", "CompassShowDistance", true, "Shows distances.");
            CompassShowNames = config.Bind("Compass", "CompassShowNames", true, "Shows names.");
            CompassClampOffscreenTracked = config.Bind("Compass", "CompassClampOffscreenTracked", true, "Holds tracked pins behind the player at the compass edge.");
            CompassWidth = config.Bind("Compass", "CompassWidth", 720f, "Width in pixels.");
            CompassTopOffset = config.Bind("Compass", "CompassTopOffset", 12f, "Pixels from the top of the screen.");
            CompassArcDegrees = config.Bind("Compass", "CompassArcDegrees", 180f, "Degrees of view the compass spans.");
            CompassOpacity = config.Bind("Compass", "CompassOpacity", 0.9f, "Opacity of the compass.");

            // Interface
            PinManagerToggleKey = config.Bind("Interface", "PinManagerToggleKey", new KeyboardShortcut(KeyCode.F7), "Opens and closes the pin manager on the large map.");
            ShowPinManagerMapButton = config.Bind("Interface", "ShowPinManagerMapButton", true, "Shows the toolbar on the large map.");
            // The binding does not enforce the stated minimum of 25 metres either.
            NearbyDiscoveryListRadius = config.Bind("Interface", "NearbyDiscoveryListRadius", 300f, "Metres round the player within which the pin manager's Pins list shows resources, sightings and habitats while nothing is searched (at least 25).");
        }

        /// <summary>
        /// Each property is get-only and set once in the constructor, so the entry objects never
        /// change. Only their Value changes, whether from the file or at run time.
        /// </summary>
        internal ConfigEntry<bool> Enabled { get; }
        internal ConfigEntry<bool> DebugLogging { get; }
        internal ConfigEntry<bool> VerboseRuntimeLogging { get; }
        internal ConfigEntry<bool> AreaScanning { get; }
        internal ConfigEntry<float> AreaScanInterval { get; }
        internal ConfigEntry<float> AreaScanRadius { get; }
        internal ConfigEntry<bool> MatchAreaScanToMapRevealRadius { get; }
        internal ConfigEntry<bool> ScanUnexploredAreas { get; }
        internal ConfigEntry<bool> ScanDungeonContents { get; }
        internal ConfigEntry<bool> InteractionDiscovery { get; }
        internal ConfigEntry<bool> AutoPinStone { get; }
        internal ConfigEntry<bool> AutoPinFlint { get; }
        internal ConfigEntry<bool> AutoPinBranches { get; }
        internal ConfigEntry<bool> AutoPinDandelions { get; }
        internal ConfigEntry<bool> ResourceClustering { get; }
        internal ConfigEntry<float> ResourceClusterLinkDistance { get; }
        internal ConfigEntry<float> StaticDiscoveryInterval { get; }
        internal ConfigEntry<bool> RememberGeneratedStructures { get; }
        internal ConfigEntry<float> StructureDiscoveryRadius { get; }
        internal ConfigEntry<bool> RememberPhysicalSpawners { get; }
        internal ConfigEntry<float> SpawnerDiscoveryRadius { get; }
        internal ConfigEntry<bool> AutoPinSurtlingSpawners { get; }
        internal ConfigEntry<float> SpawnerIndexCacheSeconds { get; }
        internal ConfigEntry<bool> RememberPortals { get; }
        internal ConfigEntry<float> PortalDiscoveryRadius { get; }
        internal ConfigEntry<float> PortalSyncInterval { get; }
        internal ConfigEntry<bool> PortalNameFromTag { get; }
        internal ConfigEntry<bool> RemoveDestroyedPortals { get; }
        internal ConfigEntry<bool> TrackBoats { get; }
        internal ConfigEntry<bool> TrackCarts { get; }
        internal ConfigEntry<float> VehicleDiscoveryRadius { get; }
        internal ConfigEntry<float> VehicleUpdateInterval { get; }
        internal ConfigEntry<bool> KeepLastKnownVehiclePosition { get; }
        internal ConfigEntry<float> LastKnownVehicleOpacity { get; }
        internal ConfigEntry<bool> RemoveDestroyedVehicles { get; }
        internal ConfigEntry<bool> EnemySightings { get; }
        internal ConfigEntry<float> EnemySightingInterval { get; }
        internal ConfigEntry<float> EnemySightingRadius { get; }
        internal ConfigEntry<float> EnemySightingClusterDistance { get; }
        internal ConfigEntry<bool> SuppressSightingsInsideSpawnerRadius { get; }
        internal ConfigEntry<float> SpawnerSightingSuppressionPadding { get; }
        internal ConfigEntry<float> SpawnerSightingExclusionRadius { get; }
        internal ConfigEntry<bool> SuppressRemovedAutoPins { get; }
        internal ConfigEntry<float> PersistenceFlushInterval { get; }
        internal ConfigEntry<float> BossPinScale { get; }
        internal ConfigEntry<string> HiddenCategories { get; }
        internal ConfigEntry<bool> OverrideVanillaBossNames { get; }
        internal ConfigEntry<string> BossNameOverrides { get; }
        internal ConfigEntry<bool> ExpandedExploration { get; }
        internal ConfigEntry<float> WalkingExploreMultiplier { get; }
        internal ConfigEntry<float> SailingExploreMultiplier { get; }
        internal ConfigEntry<int> MaxTrackedPins { get; }
        internal ConfigEntry<bool> BeaconEnabled { get; }
        internal ConfigEntry<float> BeaconOpacity { get; }
        internal ConfigEntry<float> BeaconWidth { get; }
        internal ConfigEntry<float> BeaconHeight { get; }
        internal ConfigEntry<bool> WaypointShowVerticalDifference { get; }
        internal ConfigEntry<bool> CompassEnabled { get; }
        internal ConfigEntry<bool> CompassShowCardinals { get; }
        internal ConfigEntry<bool> CompassShowDistance { get; }
        internal ConfigEntry<bool> CompassShowNames { get; }
        internal ConfigEntry<bool> CompassClampOffscreenTracked { get; }
        internal ConfigEntry<float> CompassWidth { get; }
        internal ConfigEntry<float> CompassTopOffset { get; }
        internal ConfigEntry<float> CompassArcDegrees { get; }
        internal ConfigEntry<float> CompassOpacity { get; }
        internal ConfigEntry<KeyboardShortcut> PinManagerToggleKey { get; }
        internal ConfigEntry<bool> ShowPinManagerMapButton { get; }
        internal ConfigEntry<float> NearbyDiscoveryListRadius { get; }
    }
}
