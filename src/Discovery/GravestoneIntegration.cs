/*
 * Tracks loaded gravestones by a stable network id, pairs each with the nearest unclaimed native
 * death pin on the minimap, and removes that pin when the gravestone is permanently destroyed.
 * RegisterLoadedGrave records a grave's key and position and tries to bind a pin. Tick, at most
 * every quarter second, unbinds pins that have left the minimap's list and retries binding for
 * unbound graves. Two dictionaries hold the binding state: graves by key and keys by pin, the
 * second stopping one pin from being claimed by two graves. The pin list and network ids are read
 * by reflection, and missing members or exceptions leave graves unbound.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using CalneMex.Wayfinder.Core;
using CalneMex.Wayfinder.Icons;
using UnityEngine;

namespace CalneMex.Wayfinder.Discovery
{
    /// <summary>
    /// Removes Wayfinder's gravestone-pin ownership and native death-marker binding only when the
    /// Valheim gravestone is permanently destroyed. Character death deliberately does not clean up.
    /// </summary>
    internal sealed class GravestoneIntegration
    {
        /// <summary>
        /// Read directly to search existing pins; if the field is missing, GetPins returns null and
        /// no grave is ever bound.
        /// </summary>
        private static readonly FieldInfo PinsField = AccessTools.Field(typeof(Minimap), "m_pins");
        /// <summary>
        /// Resolved by name; if it is null, no view component is found and no grave is tracked.
        /// </summary>
        private static readonly Type ZNetViewType = AccessTools.TypeByName("ZNetView");
        private static readonly MethodInfo GetZdoIdMethod = FindOptionalInstanceMethod(ZNetViewType, "GetZDOID");
        private static readonly MethodInfo GetZdoMethod = FindOptionalInstanceMethod(ZNetViewType, "GetZDO");

        /// <summary>
        /// Per-grave record: stable key, last known position used for pin matching, and the bound
        /// native pin or null.
        /// </summary>
        private sealed class GraveState
        {
            internal string Key;
            internal Vector3 Position;
            internal Minimap.PinData Pin;
        }

        private readonly ManualLogSource _log;
        private readonly WayfinderConfig _config;
        private readonly RuntimeIconRegistry _icons;
        private readonly Dictionary<string, GraveState> _graves = new Dictionary<string, GraveState>(StringComparer.Ordinal);
        /// <summary>
        /// Reverse index of bound pins; binding skips any pin already here, so a pin belongs to at
        /// most one grave.
        /// </summary>
        private readonly Dictionary<Minimap.PinData, string> _graveKeyByPin = new Dictionary<Minimap.PinData, string>();
        private float _nextBindTime;

        internal GravestoneIntegration(ManualLogSource log, WayfinderConfig config, RuntimeIconRegistry icons)
        {
            _log = log;
            _config = config;
            _icons = icons;
        }

        /// <summary>
        /// Forgets graves and bindings without touching minimap pins, and zeroes the timer so the
        /// next Tick runs at once.
        /// </summary>
        internal void ResetSession()
        {
            _graves.Clear();
            _graveKeyByPin.Clear();
            _nextBindTime = 0f;
        }

        internal void ClearSession() { ResetSession(); }

        internal void RegisterLoadedGrave(TombStone tombstone)
        {
            if (tombstone == null) return;
            Component view = null;
            try { if (ZNetViewType != null) view = tombstone.GetComponent(ZNetViewType); }
            catch { }
            if (view == null) return;

            // Graves without a usable network id are never tracked.
            string key = GetStableGraveKey(view);
            if (string.IsNullOrEmpty(key)) return;
            GraveState state;
            // Re-registering the same grave reuses its state, keeping any existing binding and
            // only refreshing the position.
            if (!_graves.TryGetValue(key, out state) || state == null)
            {
                state = new GraveState { Key = key };
                _graves[key] = state;
            }
            try { state.Position = tombstone.transform.position; }
            catch { }
            TryBindStateToNativeDeathPin(state, Minimap.instance);
        }

        /// <summary>
        /// Also handles graves that were never registered: a temporary state is built from the
        /// current position and a nearby death pin is bound just for this removal.
        /// </summary>
        internal void BeforePermanentNetworkDestroy(GameObject gameObject)
        {
            if (gameObject == null) return;
            TombStone tombstone = null;
            try { tombstone = gameObject.GetComponent<TombStone>(); }
            catch { }
            if (tombstone == null) return;

            Component view = null;
            try { if (ZNetViewType != null) view = gameObject.GetComponent(ZNetViewType); }
            catch { }
            if (view == null) return;

            string key = GetStableGraveKey(view);
            Vector3 position = Vector3.zero;
            try { position = tombstone.transform.position; }
            catch { }
            GraveState state = null;
            if (!string.IsNullOrEmpty(key)) _graves.TryGetValue(key, out state);
            if (state == null) state = new GraveState { Key = key ?? string.Empty, Position = position };
            else state.Position = position;
            Minimap map = Minimap.instance;
            if (state.Pin == null) TryBindStateToNativeDeathPin(state, map);

            Minimap.PinData pin = state.Pin;
            if (pin != null && map != null)
            {
                try
                {
                    // Removal from the minimap comes first; the tracking entries are dropped below
                    // even if it threw, so a failed removal is not retried.
                    map.RemovePin(pin);
                    if (_config != null && _config.DebugLogging.Value && _config.VerboseRuntimeLogging.Value)
                        _log.LogInfo("Gravestone permanently disappeared; removed its associated native death marker (" + (string.IsNullOrEmpty(key) ? "unkeyed" : key) + ").");
                }
                catch (Exception ex)
                {
                    if (_config != null && _config.DebugLogging.Value)
                        _log.LogWarning("Could not remove cleaned-up gravestone marker: " + ex.Message);
                }
            }
            if (pin != null) _graveKeyByPin.Remove(pin);
            if (!string.IsNullOrEmpty(key)) _graves.Remove(key);
        }

        internal void Tick()
        {
            // The timer advances before the map and grave checks, so even an idle call waits
            // another 0.25 seconds.
            if (_config == null || !_config.Enabled.Value || Time.unscaledTime < _nextBindTime) return;
            _nextBindTime = Time.unscaledTime + 0.25f;
            Minimap map = Minimap.instance;
            if (map == null || _graves.Count == 0) return;
            List<Minimap.PinData> pins = GetPins(map);
            if (pins == null) return;

            List<string> missing = null;
            // First pass: a bound pin no longer in the minimap's list is unbound in both
            // dictionaries.
            foreach (KeyValuePair<string, GraveState> pair in _graves)
            {
                GraveState state = pair.Value;
                if (state != null && state.Pin != null && !pins.Contains(state.Pin))
                {
                    _graveKeyByPin.Remove(state.Pin);
                    state.Pin = null;
                    if (missing == null) missing = new List<string>();
                    missing.Add(pair.Key);
                }
            }
            // Second pass retries every unbound grave, including those just unbound, so a grave
            // can pick up another nearby death pin.
            foreach (KeyValuePair<string, GraveState> pair in _graves)
            {
                GraveState state = pair.Value;
                if (state != null && state.Pin == null) TryBindStateToNativeDeathPin(state, map);
            }
        }

        internal bool TryGetGravestoneSprite(out Sprite sprite)
        {
            sprite = null;
            // True only when the registry holds a non-null sprite under the gravestone key.
            return _icons != null && _icons.TryGet("wayfinder:gravestone", out sprite) && sprite != null;
        }

        /// <summary>
        /// A pin counts as a death pin if its type name contains "death" in any case, or its name
        /// equals one of three death-marker strings ignoring case.
        /// </summary>
        internal static bool IsNativeDeathPin(Minimap.PinData pin)
        {
            if (pin == null) return false;
            string type = string.Empty;
            try { type = pin.m_type.ToString(); } catch { }
            if (!string.IsNullOrEmpty(type) && type.IndexOf("death", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            string name = pin.m_name ?? string.Empty;
            return string.Equals(name, "$msg_mapmarker_death", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "$map_death", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "Death", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Chooses the closest unclaimed death pin within 12 units horizontally, compared squared
        /// (144); with pins at 5 and 9 units the 5-unit one wins, and a pin at 13 units is never
        /// bound.
        /// </summary>
        private void TryBindStateToNativeDeathPin(GraveState state, Minimap map)
        {
            if (state == null || state.Pin != null || map == null) return;
            List<Minimap.PinData> pins = GetPins(map);
            if (pins == null) return;
            Minimap.PinData best = null;
            float bestDistanceSq = 12f * 12f;
            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData pin = pins[i];
                if (!IsNativeDeathPin(pin) || _graveKeyByPin.ContainsKey(pin)) continue;
                float x = pin.m_pos.x - state.Position.x;
                float z = pin.m_pos.z - state.Position.z;
                float d = x * x + z * z;
                // Because of <=, a later pin at an equal distance replaces an earlier one.
                if (d <= bestDistanceSq) { bestDistanceSq = d; best = pin; }
            }
            // Both directions of the binding are recorded; a null key is stored as empty.
            if (best != null) { state.Pin = best; _graveKeyByPin[best] = state.Key ?? string.Empty; }
        }

        private static List<Minimap.PinData> GetPins(Minimap map)
        {
            if (map == null || PinsField == null) return null;
            try { return PinsField.GetValue(map) as List<Minimap.PinData>; }
            catch { return null; }
        }

        /// <summary>
        /// Uses GetZDOID, otherwise the m_uid field of GetZDO; an id whose text is empty, "0",
        /// "0:0" or "0_0" gives an empty key, so it is not tracked. A user part 42 and id 7 give
        /// "grave:42:7".
        /// </summary>
        private static string GetStableGraveKey(Component view)
        {
            if (view == null) return string.Empty;
            object id = null;
            if (GetZdoIdMethod != null) { try { id = GetZdoIdMethod.Invoke(view, null); } catch { id = null; } }
            if (id == null && GetZdoMethod != null)
            {
                try
                {
                    object zdo = GetZdoMethod.Invoke(view, null);
                    if (zdo != null)
                    {
                        FieldInfo uid = zdo.GetType().GetField("m_uid", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (uid != null) id = uid.GetValue(zdo);
                    }
                }
                catch { id = null; }
            }
            string raw = StableIdToString(id);
            return string.IsNullOrEmpty(raw) || raw == "0" || raw == "0:0" || raw == "0_0" ? string.Empty : "grave:" + raw;
        }

        /// <summary>
        /// Matches only parameterless instance methods; a missing type or name or a failed lookup
        /// yields null.
        /// </summary>
        private static MethodInfo FindOptionalInstanceMethod(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            try { return type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null); }
            catch { return null; }
        }

        /// <summary>
        /// Reads user and id members under several spellings and joins them as "user:id"; if either
        /// is absent or empty, it falls back to the object's ToString.
        /// </summary>
        private static string StableIdToString(object id)
        {
            if (id == null) return string.Empty;
            try
            {
                Type type = id.GetType();
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                object user = ReadSilentMember(type, id, flags, "m_userID", "userID", "UserID");
                object zid = ReadSilentMember(type, id, flags, "m_id", "id", "ID");
                if (user != null && zid != null)
                {
                    string u = Convert.ToString(user);
                    string z = Convert.ToString(zid);
                    if (!string.IsNullOrEmpty(u) && !string.IsNullOrEmpty(z)) return u + ":" + z;
                }
            }
            catch { }
            try { return id.ToString(); } catch { return string.Empty; }
        }

        /// <summary>
        /// For each name in order, a field is tried before a property, and indexed properties are
        /// ignored; the first match's value is returned, and errors move on to the next name.
        /// </summary>
        private static object ReadSilentMember(Type type, object instance, BindingFlags flags, params string[] names)
        {
            if (type == null || instance == null || names == null) return null;
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                if (string.IsNullOrEmpty(name)) continue;
                try { FieldInfo field = type.GetField(name, flags); if (field != null) return field.GetValue(instance); }
                catch { }
                try { PropertyInfo property = type.GetProperty(name, flags); if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(instance, null); }
                catch { }
            }
            return null;
        }
    }
}
