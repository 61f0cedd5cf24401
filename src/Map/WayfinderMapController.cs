using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

using CalneMex.Wayfinder.Core;
using CalneMex.Wayfinder.Discovery;
using CalneMex.Wayfinder.Icons;
using CalneMex.Wayfinder.Management;
using CalneMex.Wayfinder.Pins;
using CalneMex.Wayfinder.Tracking;

namespace CalneMex.Wayfinder.Map
{
    /// <summary>
    /// Shows the pin database on the game's own map as native pins. The pins carry no names, so
    /// code that reads the map's pins by name or type never takes them for the game's own; names
    /// are drawn as labels on the large map instead.
    /// </summary>
    internal sealed class WayfinderMapController
    {
        /// <summary>A plain icon type that no discovery code reads as a trader, boss or death pin.</summary>
        private const Minimap.PinType OwnPinType = Minimap.PinType.Icon3;
        private const string TrackedOverlayIconKey = "wayfinder:active_waypoint";

        private static readonly FieldInfo PinsField = AccessTools.Field(typeof(Minimap), "m_pins");
        private static readonly FieldInfo ShipMarkerField = AccessTools.Field(typeof(Minimap), "m_shipMarker");
        private static readonly FieldInfo PinPanelField = AccessTools.Field(typeof(Minimap), "m_pinPanel");
        private static readonly FieldInfo PinPanelRectField = AccessTools.Field(typeof(Minimap), "m_pinPanelRect");

        private readonly ManualLogSource _log;
        private readonly WayfinderConfig _config;
        private readonly RuntimeIconRegistry _icons;
        private readonly WayfinderPinDatabase _pins;
        private readonly WayfinderPinManagementService _manager;

        private readonly Dictionary<Minimap.PinData, WayfinderPinRecord> _recordByPin = new Dictionary<Minimap.PinData, WayfinderPinRecord>();
        private readonly Dictionary<WayfinderPinRecord, Minimap.PinData> _overlayByRecord = new Dictionary<WayfinderPinRecord, Minimap.PinData>();
        private readonly HashSet<Minimap.PinData> _ownPins = new HashSet<Minimap.PinData>();
        private readonly Dictionary<Minimap.PinData, Sprite> _deathPinOriginalIcons = new Dictionary<Minimap.PinData, Sprite>();
        private readonly Dictionary<Minimap.PinData, string> _bossPinOriginalNames = new Dictionary<Minimap.PinData, string>();

        private Minimap _map;
        private bool _refreshRequested = true;
        private int _builtRevision = -1;
        private long _builtWorldUid;
        private long _builtVisibility = -1;
        private bool _removingOwnPins;
        private GameObject _hiddenShipMarker;
        private GameObject _shownPinPanel;
        private GUIStyle _labelStyle;

        internal WayfinderMapController(ManualLogSource log, WayfinderConfig config, RuntimeIconRegistry icons, WayfinderPinDatabase pins, WayfinderPinManagementService manager)
        {
            _log = log;
            _config = config;
            _icons = icons;
            _pins = pins;
            _manager = manager;
        }

        /// <summary>
        /// Keeps the native pins in step with the records: rebuilds when the records, the world,
        /// the map or the category visibility changed, or after ForceRefresh; overlays follow
        /// the tracked records on every call.
        /// </summary>
        internal void Tick()
        {
            Minimap map = Minimap.instance;
            if (map == null)
            {
                DropPinReferences();
                _map = null;
                return;
            }

            if (map != _map)
            {
                DropPinReferences();
                _map = map;
                _refreshRequested = true;
            }

            long visibility = GetVisibilityMask();
            if (_refreshRequested || _builtRevision != _pins.Revision || _builtWorldUid != _pins.WorldUid || _builtVisibility != visibility)
            {
                Rebuild(map, visibility);
            }

            // Tracking changes bump no revision (a lower limit untracks pins), so overlays follow each frame.
            SyncTrackedOverlays(map);
            ApplyVanillaBossNames(map);
        }

        /// <summary>Marks everything for the next Tick to rebuild: visibility, icons, names, boss labels.</summary>
        internal void ForceRefresh()
        {
            _refreshRequested = true;
        }

        /// <summary>
        /// Moves vehicle pins to their records' positions and restyles them live or last known;
        /// neither change bumps the database revision.
        /// </summary>
        internal void RefreshDynamicVehiclePositions()
        {
            foreach (KeyValuePair<Minimap.PinData, WayfinderPinRecord> pair in _recordByPin)
            {
                if (WayfinderDynamicState.IsDynamicVehicle(pair.Value))
                {
                    pair.Key.m_pos = pair.Value.Position;
                    ApplyIconAndColor(pair.Key, pair.Value);
                }
            }

            foreach (KeyValuePair<WayfinderPinRecord, Minimap.PinData> pair in _overlayByRecord)
            {
                if (WayfinderDynamicState.IsDynamicVehicle(pair.Key))
                {
                    pair.Value.m_pos = pair.Key.Position;
                }
            }
        }

        /// <summary>
        /// Removes every pin the controller made and restores what it changed on the game's map;
        /// ForceRefresh brings them back.
        /// </summary>
        internal void Suspend()
        {
            foreach (KeyValuePair<Minimap.PinData, Sprite> pair in _deathPinOriginalIcons)
            {
                pair.Key.m_icon = pair.Value;
            }

            foreach (KeyValuePair<Minimap.PinData, string> pair in _bossPinOriginalNames)
            {
                pair.Key.m_name = pair.Value;
            }

            if (_hiddenShipMarker != null)
            {
                _hiddenShipMarker.SetActive(true);
            }

            if (_shownPinPanel != null)
            {
                _shownPinPanel.SetActive(false);
            }

            if (_map != null)
            {
                RemoveOwnPins(_map);
            }

            _deathPinOriginalIcons.Clear();
            _bossPinOriginalNames.Clear();
            _hiddenShipMarker = null;
            _shownPinPanel = null;
            _refreshRequested = true;
        }

        /// <summary>
        /// A map started: pins this controller put on it earlier are removed, those of an earlier
        /// map went with that map, and the next Tick rebuilds.
        /// </summary>
        internal void OnMinimapStarted(Minimap map)
        {
            if (map == _map)
            {
                RemoveOwnPins(map);
            }

            DropPinReferences();
            _map = map;
            _refreshRequested = true;
        }

        /// <summary>
        /// Applies each pin's look after the game has laid out its pins, and shows the game's death
        /// pins with the gravestone icon.
        /// </summary>
        internal void AfterUpdatePins(Minimap map)
        {
            if (map == null || map != _map || !_config.Enabled.Value)
            {
                return;
            }

            foreach (KeyValuePair<Minimap.PinData, WayfinderPinRecord> pair in _recordByPin)
            {
                ApplyIconAndColor(pair.Key, pair.Value);
                pair.Key.m_size *= WayfinderIconPolicy.GetVisualScale(pair.Value, WayfinderIconPolicy.GetEffectiveIconKey(pair.Value));
            }

            foreach (KeyValuePair<WayfinderPinRecord, Minimap.PinData> pair in _overlayByRecord)
            {
                ApplyTrackedOverlay(pair.Value, pair.Key);
            }

            List<Minimap.PinData> pins = GetMapPins(map);
            Sprite gravestone;
            if (pins == null || WayfinderPlugin.Gravestones == null || !WayfinderPlugin.Gravestones.TryGetGravestoneSprite(out gravestone))
            {
                return;
            }

            foreach (Minimap.PinData pin in pins)
            {
                if (!_ownPins.Contains(pin) && GravestoneIntegration.IsNativeDeathPin(pin))
                {
                    if (!_deathPinOriginalIcons.ContainsKey(pin))
                    {
                        _deathPinOriginalIcons[pin] = pin.m_icon;
                    }

                    pin.m_icon = gravestone;
                }
            }
        }

        /// <summary>
        /// The map's right-click removal. When one of this controller's pins is nearest, it is
        /// handled here: a portal pin stays (it is removed from the Pins panel only), any other pin
        /// is deleted through the pin manager. Otherwise the game's own removal runs.
        /// </summary>
        internal bool BeforeRemovePinAt(Vector3 pos, float radius, ref bool result)
        {
            List<Minimap.PinData> pins = _map != null ? GetMapPins(_map) : null;
            if (pins == null || _recordByPin.Count == 0)
            {
                return true;
            }

            Minimap.PinData nearest = null;
            float nearestSq = radius * radius;
            bool nearestIsOwn = false;
            foreach (Minimap.PinData pin in pins)
            {
                bool own = _recordByPin.ContainsKey(pin);
                if (!own && (!pin.m_save || _ownPins.Contains(pin)))
                {
                    continue;
                }

                float dx = pin.m_pos.x - pos.x;
                float dz = pin.m_pos.z - pos.z;
                float distanceSq = dx * dx + dz * dz;
                // The nearest pin wins; on a tie this controller's pin does.
                if (distanceSq > nearestSq || (nearest != null && distanceSq == nearestSq && !own))
                {
                    continue;
                }

                nearest = pin;
                nearestSq = distanceSq;
                nearestIsOwn = own;
            }

            if (nearest == null || !nearestIsOwn)
            {
                return true;
            }

            WayfinderPinRecord record = _recordByPin[nearest];
            if (WayfinderPortalState.IsPortal(record))
            {
                result = false;
                return false;
            }

            result = _manager.Delete(record.id);
            if (result && _config.DebugLogging.Value)
            {
                _log.LogInfo("Removed Wayfinder pin '" + GetLabel(record) + "' from the map.");
            }

            return false;
        }

        /// <summary>Outside code can't remove this controller's pins; the game's own pins go as before.</summary>
        internal bool BeforeRemovePin(Minimap.PinData pin)
        {
            return _removingOwnPins || pin == null || !_ownPins.Contains(pin);
        }

        /// <summary>Hides the game's own ship marker while the plugin shows boats itself.</summary>
        internal void EnforceNativeShipMarkerVisibility(Minimap map)
        {
            if (map == null || !_config.TrackBoats.Value || ShipMarkerField == null)
            {
                return;
            }

            GameObject marker = ShipMarkerField.GetValue(map) as GameObject;
            if (marker != null && marker.activeSelf)
            {
                marker.SetActive(false);
                _hiddenShipMarker = marker;
            }
        }

        /// <summary>
        /// Keeps the game's pin panel on the large map shown while the pin manager toolbar sits in
        /// it.
        /// </summary>
        internal void EnforceVanillaPersistentPinUiVisibility(Minimap map)
        {
            if (map == null || !_config.ShowPinManagerMapButton.Value || !WayfinderPinManagerUI.IsLargeMapOpen() || PinPanelField == null)
            {
                return;
            }

            GameObject panel = PinPanelField.GetValue(map) as GameObject;
            if (panel != null && !panel.activeSelf)
            {
                panel.SetActive(true);
                _shownPinPanel = panel;
            }
        }

        /// <summary>Draws the names of this controller's pins on the open large map.</summary>
        internal void DrawLargeMapNameLabels()
        {
            if (_map == null || _recordByPin.Count == 0 || !WayfinderPinManagerUI.IsLargeMapOpen())
            {
                return;
            }

            // The world point under the screen origin and the world step of one pixel right and up.
            Vector3 origin;
            Vector3 right;
            Vector3 up;
            if (!WayfinderPinManagerUI.TryScreenPointToWorld(Vector3.zero, out origin)
                || !WayfinderPinManagerUI.TryScreenPointToWorld(new Vector3(1f, 0f, 0f), out right)
                || !WayfinderPinManagerUI.TryScreenPointToWorld(new Vector3(0f, 1f, 0f), out up))
            {
                return;
            }

            // Inverts the map's linear screen-to-world mapping on the ground plane.
            Vector3 stepX = right - origin;
            Vector3 stepY = up - origin;
            float determinant = stepX.x * stepY.z - stepY.x * stepX.z;
            if (Mathf.Abs(determinant) < 1e-6f)
            {
                return;
            }

            if (_labelStyle == null)
            {
                _labelStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 13, clipping = TextClipping.Clip };
            }

            foreach (KeyValuePair<Minimap.PinData, WayfinderPinRecord> pair in _recordByPin)
            {
                string label = GetLabel(pair.Value);
                if (string.IsNullOrEmpty(label))
                {
                    continue;
                }

                float wx = pair.Key.m_pos.x - origin.x;
                float wz = pair.Key.m_pos.z - origin.z;
                float sx = (wx * stepY.z - stepY.x * wz) / determinant;
                float sy = (stepX.x * wz - wx * stepX.z) / determinant;
                if (sx < 0f || sy < 0f || sx > Screen.width || sy > Screen.height)
                {
                    continue;
                }

                GUI.Label(new Rect(sx - 90f, Screen.height - sy + 12f, 180f, 20f), label, _labelStyle);
            }
        }

        /// <summary>The IMGUI rect (top-left origin) of the game's pin panel on the open large map.</summary>
        internal bool TryGetPersistentPinPanelGuiRect(out Rect rect)
        {
            rect = default(Rect);
            Minimap map = Minimap.instance;
            if (map == null || !WayfinderPinManagerUI.IsLargeMapOpen() || PinPanelRectField == null)
            {
                return false;
            }

            Rect screenRect = (Rect)PinPanelRectField.GetValue(map);
            if (screenRect.width <= 0f || screenRect.height <= 0f)
            {
                return false;
            }

            rect = new Rect(screenRect.x, Screen.height - screenRect.y - screenRect.height, screenRect.width, screenRect.height);
            return true;
        }

        /// <summary>Restyles tracked and untracked pins at once; tracking does not bump the revision.</summary>
        internal void RefreshTrackedOverlays()
        {
            if (_map == null)
            {
                return;
            }

            foreach (KeyValuePair<Minimap.PinData, WayfinderPinRecord> pair in _recordByPin)
            {
                ApplyIconAndColor(pair.Key, pair.Value);
            }

            SyncTrackedOverlays(_map);
        }

        private void Rebuild(Minimap map, long visibility)
        {
            RemoveOwnPins(map);

            IReadOnlyList<WayfinderPinRecord> records = _pins.Records;
            for (int i = 0; i < records.Count; i++)
            {
                WayfinderPinRecord record = records[i];
                if (record == null || !_manager.IsCategoryVisible(record.category))
                {
                    continue;
                }

                Minimap.PinData pin = AddOwnPin(map, record);
                _recordByPin[pin] = record;
                ApplyIconAndColor(pin, record);
            }

            _refreshRequested = false;
            _builtRevision = _pins.Revision;
            _builtWorldUid = _pins.WorldUid;
            _builtVisibility = visibility;
        }

        /// <summary>Each shown tracked record gets an overlay pin with the waypoint icon in its slot colour.</summary>
        private void SyncTrackedOverlays(Minimap map)
        {
            foreach (WayfinderPinRecord record in new List<WayfinderPinRecord>(_overlayByRecord.Keys))
            {
                if (!record.tracked)
                {
                    RemoveOwnPin(map, _overlayByRecord[record]);
                    _overlayByRecord.Remove(record);
                }
            }

            foreach (WayfinderPinRecord record in _recordByPin.Values)
            {
                if (!record.tracked || _overlayByRecord.ContainsKey(record))
                {
                    continue;
                }

                Minimap.PinData overlay = AddOwnPin(map, record);
                _overlayByRecord[record] = overlay;
                ApplyTrackedOverlay(overlay, record);
            }
        }

        private void ApplyIconAndColor(Minimap.PinData pin, WayfinderPinRecord record)
        {
            Sprite sprite;
            if (_icons != null && _icons.TryGet(WayfinderIconPolicy.GetEffectiveIconKey(record), out sprite))
            {
                pin.m_icon = sprite;
            }

            Color color = record.tracked ? TrackedColorPalette.GetColor(record.trackSlot, 1f) : record.Color;
            if (WayfinderDynamicState.IsLastKnownVehicle(record))
            {
                color.a *= Mathf.Clamp01(_config.LastKnownVehicleOpacity.Value);
            }

            pin.m_color = color;
        }

        private void ApplyTrackedOverlay(Minimap.PinData overlay, WayfinderPinRecord record)
        {
            Sprite sprite;
            if (_icons != null && _icons.TryGet(TrackedOverlayIconKey, out sprite))
            {
                overlay.m_icon = sprite;
            }

            overlay.m_color = TrackedColorPalette.GetColor(record.trackSlot, 1f);
        }

        /// <summary>
        /// With the override on, the game's boss pins show the configured names; off, their own
        /// names come back.
        /// </summary>
        private void ApplyVanillaBossNames(Minimap map)
        {
            List<Minimap.PinData> pins = GetMapPins(map);
            if (pins == null)
            {
                return;
            }

            bool overrideNames = _config.OverrideVanillaBossNames.Value;
            foreach (Minimap.PinData pin in pins)
            {
                if (pin == null || pin.m_type != Minimap.PinType.Boss || _ownPins.Contains(pin))
                {
                    continue;
                }

                string original;
                bool known = _bossPinOriginalNames.TryGetValue(pin, out original);
                if (!overrideNames)
                {
                    if (known)
                    {
                        pin.m_name = original;
                        _bossPinOriginalNames.Remove(pin);
                    }

                    continue;
                }

                string key = WayfinderBossNaming.IdentifyBossKey(known ? original : pin.m_name);
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                if (!known)
                {
                    _bossPinOriginalNames[pin] = pin.m_name;
                }

                pin.m_name = WayfinderBossNaming.GetDisplayName(_config, key);
            }
        }

        private static string GetLabel(WayfinderPinRecord record)
        {
            string name = !string.IsNullOrEmpty(record.displayName) ? record.displayName : record.subtype;
            if (WayfinderPortalState.IsPortal(record))
            {
                if (string.IsNullOrEmpty(name))
                {
                    name = WayfinderPortalState.GetTagLabel(record);
                }

                string connection = WayfinderPortalState.GetConnectionLabel(record);
                return string.IsNullOrEmpty(connection) ? name : name + " (" + connection + ")";
            }

            return name ?? string.Empty;
        }

        private long GetVisibilityMask()
        {
            long mask = 0;
            foreach (WayfinderPinCategory category in Enum.GetValues(typeof(WayfinderPinCategory)))
            {
                if (_manager.IsCategoryVisible(category))
                {
                    mask |= 1L << (int)category;
                }
            }

            return mask;
        }

        private Minimap.PinData AddOwnPin(Minimap map, WayfinderPinRecord record)
        {
            Minimap.PinData pin = map.AddPin(record.Position, OwnPinType, string.Empty, false, false);
            _ownPins.Add(pin);
            return pin;
        }

        private void RemoveOwnPins(Minimap map)
        {
            foreach (Minimap.PinData pin in new List<Minimap.PinData>(_ownPins))
            {
                RemoveOwnPin(map, pin);
            }

            _overlayByRecord.Clear();
        }

        private void RemoveOwnPin(Minimap map, Minimap.PinData pin)
        {
            _removingOwnPins = true;
            try
            {
                map.RemovePin(pin);
            }
            finally
            {
                _removingOwnPins = false;
            }

            _ownPins.Remove(pin);
            _recordByPin.Remove(pin);
        }

        /// <summary>Forgets every pin of the current map: this controller's and the game's it changed.</summary>
        private void DropPinReferences()
        {
            _ownPins.Clear();
            _recordByPin.Clear();
            _overlayByRecord.Clear();
            _deathPinOriginalIcons.Clear();
            _bossPinOriginalNames.Clear();
        }

        private static List<Minimap.PinData> GetMapPins(Minimap map)
        {
            return PinsField != null ? PinsField.GetValue(map) as List<Minimap.PinData> : null;
        }
    }
}
