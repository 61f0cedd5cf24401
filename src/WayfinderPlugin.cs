/*
 * BepInEx plugin entry point that builds every subsystem once in Awake, exposes each one as a
 * static property, installs Harmony patches and drives them all from Unity's frame callbacks.
 * Update runs the per-frame ticks, then one round-robin discovery slice under a frame-time budget,
 * then a bootstrap once per second that loads or unloads per-world pin data when the world id
 * changes. LateUpdate enforces marker visibility and OnGUI draws the overlays. Disabling the
 * plugin suspends runtime state once, and enabling it again forces a map refresh and a vehicle
 * session reset.
 */
using System;
using System.Diagnostics;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

using CalneMex.Wayfinder.Core;
using CalneMex.Wayfinder.Discovery;
using CalneMex.Wayfinder.HUD;
using CalneMex.Wayfinder.Icons;
using CalneMex.Wayfinder.Map;
using CalneMex.Wayfinder.Patches;
using CalneMex.Wayfinder.Pins;
using CalneMex.Wayfinder.Tracking;
using CalneMex.Wayfinder.Management;

namespace CalneMex.Wayfinder
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class WayfinderPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.calnemex.wayfinder";
        public const string PluginName = "Ari's Wayfinder";
        public const string PluginVersion = "1.1.1";
        /// <summary>
        /// Minimum gap in unscaled seconds between discovery slices; SlowDiscoveryWarningMs is the
        /// slice duration at which a debug performance warning is logged.
        /// </summary>
        private const float DiscoverySliceSpacing = 0.005f;
        private const double SlowDiscoveryWarningMs = 4.0;

        internal static WayfinderPlugin Instance { get; private set; }
        internal static Harmony Harmony { get; private set; }
        internal static WayfinderConfig Settings { get; private set; }
        internal static RuntimeIconRegistry Icons { get; private set; }
        internal static WayfinderPinDatabase Pins { get; private set; }
        internal static WayfinderPinManagementService PinManager { get; private set; }
        internal static WayfinderPinManagerUI PinManagerUI { get; private set; }
        internal static WayfinderMapController Map { get; private set; }
        internal static ResourceDiscovery Discovery { get; private set; }
        internal static AreaScanner Scanner { get; private set; }
        internal static StructureDiscovery Structures { get; private set; }
        internal static TraderDiscovery Traders { get; private set; }
        internal static SpawnerDiscovery Spawners { get; private set; }
        internal static RunestoneDiscovery Runestones { get; private set; }
        internal static PortalDiscovery Portals { get; private set; }
        internal static VehicleDiscovery Vehicles { get; private set; }
        internal static EnemySightingDiscovery Sightings { get; private set; }
        internal static OreDiagnosticScanner OreDiagnostics { get; private set; }
        internal static DiscoveryArtConsistency ArtConsistency { get; private set; }
        internal static TrackedBeaconController TrackingBeacons { get; private set; }
        internal static WayfinderCompassHUD CompassHUD { get; private set; }
        internal static GravestoneIntegration Gravestones { get; private set; }

        /// <summary>
        /// long.MinValue marks that no world is loaded, which keeps it apart from the 0 id that the
        /// bootstrap treats as invalid.
        /// </summary>
        private long _loadedWorldUid = long.MinValue;
        private float _nextBootstrapCheck;
        private float _nextDiscoverySliceTime;
        /// <summary>
        /// Index from 0 to 5 of the discovery system that runs in the next slice; it advances once
        /// per executed slice, even when that slice throws.
        /// </summary>
        private int _discoverySlicePhase;
        private bool _runtimeSuspended;

        private void Awake()
        {
            Instance = this;

            // Each subsystem receives instances built on the lines above it, so moving a
            // constructor above one of its inputs would pass it null.
            Settings = new WayfinderConfig(Config);
            Icons = new RuntimeIconRegistry(Logger, Settings);
            Pins = new WayfinderPinDatabase(Logger, Settings);
            PinManager = new WayfinderPinManagementService(Settings, Pins);
            Map = new WayfinderMapController(Logger, Settings, Icons, Pins, PinManager);
            PinManagerUI = new WayfinderPinManagerUI(Logger, Settings, PinManager, Icons);
            Discovery = new ResourceDiscovery(Logger, Settings, Icons, Pins);
            Scanner = new AreaScanner(Logger, Settings, Discovery);
            Structures = new StructureDiscovery(Logger, Settings, Pins, Icons);
            Traders = new TraderDiscovery(Logger, Settings, Pins);
            Spawners = new SpawnerDiscovery(Logger, Settings, Pins, Icons);
            Runestones = new RunestoneDiscovery(Logger, Settings, Pins);
            Portals = new PortalDiscovery(Logger, Settings, Pins);
            Vehicles = new VehicleDiscovery(Logger, Settings, Pins);
            Sightings = new EnemySightingDiscovery(Logger, Settings, Icons, Pins);
            OreDiagnostics = new OreDiagnosticScanner(Logger, Settings);
            ArtConsistency = new DiscoveryArtConsistency(Logger, Settings, Icons, Pins);
            TrackingBeacons = new TrackedBeaconController(Logger, Settings, PinManager);
            CompassHUD = new WayfinderCompassHUD(Logger, Settings, PinManager, Icons);
            Gravestones = new GravestoneIntegration(Logger, Settings, Icons);

            Harmony = new Harmony(PluginGuid);

            // PatchAll applies the attribute-declared patches in this assembly; the input-capture
            // installer then returns a count that is logged below.
            Harmony.PatchAll(typeof(WayfinderPlugin).Assembly);
            int gameplayInputHooks = WayfinderGameplayInputCaptureInstaller.Install(Harmony);

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
            Logger.LogInfo("Client-side Wayfinder systems initialized. No server installation is required. Runtime-safe input hooks installed: " + gameplayInputHooks.ToString() + ".");
        }

        private void Update()
        {
            if (Settings == null || !Settings.Enabled.Value)
            {
                SuspendRuntime();
                return;
            }

            // On the first enabled frame after a suspension, zeroing both timers makes bootstrap
            // and discovery run at once, and the map and vehicle session are rebuilt after
            // SuspendRuntime suspended and cleared them.
            if (_runtimeSuspended)
            {
                _runtimeSuspended = false;
                _nextBootstrapCheck = 0f;
                _nextDiscoverySliceTime = 0f;

                if (Map != null) Map.ForceRefresh();
                if (Vehicles != null) Vehicles.ResetSession();
            }

            // These ticks run on every enabled frame, before the discovery slice and ahead of the
            // once-per-second bootstrap gate below.
            if (PinManagerUI != null) PinManagerUI.TickInput();
            if (TrackingBeacons != null) TrackingBeacons.Tick();
            if (Vehicles != null) Vehicles.Tick();
            if (Gravestones != null) Gravestones.Tick();
            if (Map != null) Map.RefreshDynamicVehiclePositions();
            if (Map != null) Map.Tick();
            TickDiscoveryWorkSlice();

            if (Time.unscaledTime < _nextBootstrapCheck)
            {
                return;
            }

            _nextBootstrapCheck = Time.unscaledTime + 1.0f;

            // An exception stops the remaining bootstrap steps for this round and is logged only
            // when debug logging is on; the next attempt comes one second later.
            try
            {
                BootstrapWorldState();
                BootstrapIconRegistry();
                Discovery.RepairKnownResourceIcons(false);
                Discovery.ApplyLiveFilterCleanup();
                if (ArtConsistency != null) ArtConsistency.Tick();
                Portals.Tick();
                OreDiagnostics.Tick();
                Pins.Tick();
            }
            catch (Exception ex)
            {
                if (Settings.DebugLogging.Value)
                {
                    Logger.LogWarning("Bootstrap check failed: " + ex);
                }
            }
        }

        private void TickDiscoveryWorkSlice()
        {
            if (Settings == null || !Settings.Enabled.Value)
            {
                return;
            }

            if (Time.unscaledTime < _nextDiscoverySliceTime)
            {
                return;
            }

            // The next slice time is set before any work runs, so a slice that throws still waits
            // the full gap.
            _nextDiscoverySliceTime = Time.unscaledTime + DiscoverySliceSpacing;

            // The budget comes from the previous frame's unscaled duration; for example a 16 ms
            // frame gives 1.40 ms, and a 45 ms frame gives 0, so the slice is skipped.
            double previousFrameMs = Time.unscaledDeltaTime * 1000.0;
            double slotBudgetMs = GetAdaptiveDiscoveryBudgetMs(previousFrameMs);

            // A skipped slice returns before the try block and its finally, so the phase does not
            // advance and the same system gets the next turn.
            if (slotBudgetMs <= 0.0)
            {
                return;
            }

            string phaseName = string.Empty;
            bool pendingWork = false;

            long startedAt = Stopwatch.GetTimestamp();

            try
            {
                switch (_discoverySlicePhase)
                {
                    case 0:
                        phaseName = "AreaScanner";
                        if (Scanner != null) pendingWork = Scanner.TickBudgeted(slotBudgetMs);
                        break;
                    case 1:
                        phaseName = "EnemySightings";
                        if (Sightings != null) pendingWork = Sightings.TickBudgeted(slotBudgetMs);
                        break;
                    case 2:
                        phaseName = "Structures";
                        if (Structures != null) pendingWork = Structures.TickBudgeted(slotBudgetMs);
                        break;
                    case 3:
                        phaseName = "Spawners";
                        if (Spawners != null) pendingWork = Spawners.TickBudgeted(slotBudgetMs);
                        break;
                    case 4:
                        phaseName = "Runestones";
                        if (Runestones != null) pendingWork = Runestones.TickBudgeted(slotBudgetMs);
                        break;
                    // Phase 5 reaches the default case and runs traders; pendingWork is read only
                    // by the performance log below.
                    default:
                        phaseName = "Traders";
                        if (Traders != null) pendingWork = Traders.TickBudgeted(slotBudgetMs);
                        break;
                }
            }
            catch (Exception sliceEx)
            {
                if (Settings != null && Settings.DebugLogging.Value)
                {
                    Logger.LogWarning("Discovery slice " + phaseName + " failed: " + sliceEx);
                }
            }
            finally
            {
                // The phases cycle through six systems, with 0 for the area scanner, 1 for
                // sightings, 2 for structures, 3 for spawners, 4 for runestones and 5 for traders,
                // then return to 0.
                _discoverySlicePhase++;
                if (_discoverySlicePhase > 5) _discoverySlicePhase = 0;
            }

            if (Settings != null && Settings.DebugLogging.Value)
            {
                // Stopwatch ticks are converted to milliseconds with Stopwatch.Frequency, and the
                // measured time includes any exception handling and logging above.
                double elapsedMs = (Stopwatch.GetTimestamp() - startedAt) * 1000.0 / Stopwatch.Frequency;

                if (elapsedMs >= SlowDiscoveryWarningMs)
                {
                    string extraDetail = string.Empty;

                    if (phaseName == "AreaScanner" && Scanner != null)
                    {
                        extraDetail = Scanner.GetPerfDetail();
                    }

                    Logger.LogWarning("JW PERF: " + phaseName + " slice took " + elapsedMs.ToString("0.00") + " ms (budget=" + slotBudgetMs.ToString("0.00") + "ms, pending=" + pendingWork.ToString() + ", prevFrame=" + previousFrameMs.ToString("0.00") + "ms)." + extraDetail);
                }
            }
        }

        /// <summary>
        /// Longer frames get smaller budgets: at 40 ms or more discovery pauses completely, while a
        /// frame under 10 ms allows 2.75 ms per slice.
        /// </summary>
        private static double GetAdaptiveDiscoveryBudgetMs(double previousFrameMs)
        {
            if (previousFrameMs >= 40.0) return 0.0;
            if (previousFrameMs >= 25.0) return 0.75;
            if (previousFrameMs >= 18.0) return 1.00;
            if (previousFrameMs >= 14.0) return 1.40;
            if (previousFrameMs >= 10.0) return 2.00;
            return 2.75;
        }

        /// <summary>
        /// Any failure to read a non-zero world id is treated as leaving the world, which unloads
        /// pin data if a world was loaded.
        /// </summary>
        private void BootstrapWorldState()
        {
            if (ZNet.instance == null)
            {
                CloseWorldSessionIfNeeded();
                return;
            }

            long worldUid = 0;

            try
            {
                worldUid = ZNet.instance.GetWorldUID();
            }
            catch
            {
                CloseWorldSessionIfNeeded();
                return;
            }

            if (worldUid == 0)
            {
                CloseWorldSessionIfNeeded();
                return;
            }

            // Reloads when either the remembered id or the database's id differs from the live id,
            // so the two are brought back in step if they drift apart.
            if (worldUid != _loadedWorldUid || Pins.WorldUid != worldUid)
            {
                // _loadedWorldUid changes only after a successful load, so a failed load is tried
                // again at the next one-second bootstrap.
                if (Pins.LoadWorld(worldUid, ZNet.instance.GetWorldName()))
                {
                    _loadedWorldUid = worldUid;
                    // Registries are reset before they are resynced from the loaded locations,
                    // vehicles, portals and spawn areas, so entries from the previous world are not
                    // carried over.
                    LiveDiscoveryRegistry.ResetForWorld(worldUid);
                    PhysicalSpawnerIndex.Reset();
                    LiveDiscoveryRegistry.SyncFromLoadedLocations();
                    LiveDiscoveryRegistry.SyncVehiclesFromGameInstances();
                    LiveDiscoveryRegistry.SeedLoadedPortals();
                    LiveDiscoveryRegistry.SeedLoadedSpawnAreas();
                    if (Vehicles != null) Vehicles.ResetSession();
                    if (Portals != null) Portals.ResetSession();
                    if (Traders != null) Traders.ResetSession();
                    if (ArtConsistency != null) ArtConsistency.ResetSession();
                    if (Gravestones != null) Gravestones.ResetSession();
                    Map.ForceRefresh();
                }
            }
        }

        /// <summary>
        /// Teardown runs only when a world is recorded as loaded and UnloadWorld reports success;
        /// otherwise nothing changes and the next bootstrap tries again.
        /// </summary>
        private void CloseWorldSessionIfNeeded()
        {
            if (_loadedWorldUid != long.MinValue || Pins.WorldUid != 0)
            {
                if (Pins.UnloadWorld())
                {
                    if (TrackingBeacons != null) TrackingBeacons.Clear();
                    if (Vehicles != null) Vehicles.ClearSession();
                    if (Portals != null) Portals.ClearSession();
                    if (Traders != null) Traders.ResetSession();
                    if (ArtConsistency != null) ArtConsistency.ResetSession();
                    if (Gravestones != null) Gravestones.ClearSession();
                    LiveDiscoveryRegistry.ResetForWorld(0);
                    PhysicalSpawnerIndex.Reset();
                    _loadedWorldUid = long.MinValue;
                    Map.ForceRefresh();
                }
            }
        }

        /// <summary>
        /// Icons are built only after the item database has items, and again whenever the registry
        /// is marked dirty; each build triggers a forced icon repair and a map refresh.
        /// </summary>
        private void BootstrapIconRegistry()
        {
            if (ObjectDB.instance == null)
            {
                return;
            }

            if (ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0)
            {
                return;
            }

            if (Icons.IsBuilt && !Icons.IsDirty)
            {
                return;
            }

            Icons.Build(ObjectDB.instance);
            Discovery.RepairKnownResourceIcons(true);
            Map.ForceRefresh();
        }

        private void LateUpdate()
        {
            // Runs after Minimap.Update has queued/performed its native vanilla marker work.
            if (Settings != null && Settings.Enabled.Value && Map != null && Minimap.instance != null)
            {
                Map.EnforceNativeShipMarkerVisibility(Minimap.instance);
                Map.EnforceVanillaPersistentPinUiVisibility(Minimap.instance);
            }
        }

        /// <summary>
        /// Draw order sets layering, so name labels are drawn first, then the compass and the
        /// manager button, with the manager window last and on top.
        /// </summary>
        private void OnGUI()
        {
            if (Settings == null || !Settings.Enabled.Value)
            {
                return;
            }

            if (Map != null) Map.DrawLargeMapNameLabels();
            if (CompassHUD != null) CompassHUD.Draw();
            if (PinManagerUI != null) PinManagerUI.DrawMapButton();
            if (PinManagerUI != null) PinManagerUI.Draw();
        }

        /// <summary>
        /// Calling this more than once has no further effect: beacons and the vehicle session are
        /// cleared and the map is suspended once, then skipped until Update resets the flag on
        /// re-enable.
        /// </summary>
        private void SuspendRuntime()
        {
            if (_runtimeSuspended)
            {
                return;
            }

            _runtimeSuspended = true;

            if (TrackingBeacons != null) TrackingBeacons.Clear();
            if (Vehicles != null) Vehicles.ClearSession();
            if (Map != null) Map.Suspend();
        }

        /// <summary>
        /// Clears beacons, saves pins and removes this plugin's Harmony patches; every exception is
        /// swallowed, so a failure in one step silently skips the steps after it.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (TrackingBeacons != null) TrackingBeacons.Clear();
                if (Pins != null) Pins.Save();
                if (Harmony != null) Harmony.UnpatchSelf();
            }
            catch
            {
            }
        }
    }
}
