/*
 * Keeps per-category caches of live game objects (locations, spawn areas, runestones, vegvisirs,
 * traders, ships, carts and portals), keyed by Unity instance ID, so discovery code can take
 * arrays of them without searching the scene each time. Objects arrive in three ways: through the
 * register calls, through reflection reads of static game lists in the Sync methods, or through
 * scene searches in the Seed methods. Registering a location also registers the matching
 * components beneath it. Destroyed entries are pruned lazily before each snapshot. A shared
 * revision counter rises on each change: a reset to a new world, a new entry, a removal, or a
 * prune that drops entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalneMex.Wayfinder.Discovery
{
    internal static class LiveDiscoveryRegistry
    {
        /// <summary>
        /// Reflection handles to static game members that are not public. Each one is null if the
        /// member cannot be found, and the Sync methods check for that before reading.
        /// </summary>
        private static readonly FieldInfo AllLocationsField = AccessTools.Field(typeof(Location), "s_allLocations");
        private static readonly PropertyInfo ShipInstancesProperty = AccessTools.Property(typeof(Ship), "Instances");
        private static readonly FieldInfo CartInstancesField = AccessTools.Field(typeof(Vagon), "m_instances");

        /// <summary>
        /// There is one dictionary per category, keyed by GetInstanceID so that registering the
        /// same object again is detected. Ships and carts are stored as plain Component, which is
        /// what the vehicle register path accepts.
        /// </summary>
        private static readonly Dictionary<int, Location> Locations = new Dictionary<int, Location>();
        private static readonly Dictionary<int, SpawnArea> SpawnAreas = new Dictionary<int, SpawnArea>();
        private static readonly Dictionary<int, RuneStone> Runestones = new Dictionary<int, RuneStone>();
        private static readonly Dictionary<int, Vegvisir> Vegvisirs = new Dictionary<int, Vegvisir>();
        private static readonly Dictionary<int, Trader> Traders = new Dictionary<int, Trader>();
        private static readonly Dictionary<int, Component> Ships = new Dictionary<int, Component>();
        private static readonly Dictionary<int, Component> Carts = new Dictionary<int, Component>();
        private static readonly Dictionary<int, TeleportWorld> Portals = new Dictionary<int, TeleportWorld>();
        /// <summary>
        /// long.MinValue acts as "no world yet", so the first ResetForWorld with any other UID
        /// clears the registries and bumps the revision.
        /// </summary>
        private static long _worldUid = long.MinValue;
        private static int _revision;

        internal static int Revision { get { return _revision; } }

        /// <summary>
        /// Clears every category when the world UID changes. Calling again with the same UID leaves
        /// the registry untouched, so repeated calls for one world keep their entries.
        /// </summary>
        internal static void ResetForWorld(long worldUid)
        {
            if (_worldUid == worldUid)
            {
                return;
            }

            _worldUid = worldUid;
            Locations.Clear();
            SpawnAreas.Clear();
            Runestones.Clear();
            Vegvisirs.Clear();
            Traders.Clear();
            Ships.Clear();
            Carts.Clear();
            Portals.Clear();
            // A single bump signals the wipe, even when the registries were already empty.
            _revision++;
        }

        /// <summary>
        /// Adds the location and, only the first time it is seen live, walks its children to
        /// register nested spawn areas, runestones, vegvisirs and traders. The true argument
        /// includes inactive children.
        /// </summary>
        internal static void RegisterLocation(Location location)
        {
            // AddLive returns false for null, for a duplicate live entry, or when the ID lookup
            // fails. In each case the child scan is skipped, so repeated Sync calls do not rescan
            // known locations.
            if (!AddLive(Locations, location))
            {
                return;
            }

            // If a child query throws, the categories registered before the failure stay
            // registered and the rest are skipped for this location. Because the location itself
            // is already stored, later calls will not retry its child scan.
            try
            {
                RegisterMany(location.GetComponentsInChildren<SpawnArea>(true), RegisterSpawnArea);
                RegisterMany(location.GetComponentsInChildren<RuneStone>(true), RegisterRunestone);
                RegisterMany(location.GetComponentsInChildren<Vegvisir>(true), RegisterVegvisir);
                RegisterMany(location.GetComponentsInChildren<Trader>(true), RegisterTrader);
            }
            catch
            {
                // A partially probed third-party location should not wedge discovery for the rest of the world.
            }
        }

        /// <summary>
        /// Only the location entry is removed; children registered from it remain until they are
        /// destroyed and pruned.
        /// </summary>
        internal static void UnregisterLocation(Location location)
        {
            RemoveLive(Locations, location);
        }

        internal static void RegisterSpawnArea(SpawnArea area)
        {
            AddLive(SpawnAreas, area);
        }

        internal static void RegisterRunestone(RuneStone stone)
        {
            AddLive(Runestones, stone);
        }

        internal static void RegisterVegvisir(Vegvisir vegvisir)
        {
            AddLive(Vegvisirs, vegvisir);
        }

        internal static void RegisterTrader(Trader trader)
        {
            AddLive(Traders, trader);
        }

        /// <summary>
        /// Unregistering must use the same flag, since removal looks only in the dictionary the
        /// flag selects.
        /// </summary>
        internal static void RegisterVehicle(Component vehicle, bool isCart)
        {
            AddLive(isCart ? Carts : Ships, vehicle);
        }

        internal static void UnregisterVehicle(Component vehicle, bool isCart)
        {
            RemoveLive(isCart ? Carts : Ships, vehicle);
        }

        internal static void RegisterPortal(TeleportWorld portal)
        {
            AddLive(Portals, portal);
        }

        internal static void UnregisterPortal(TeleportWorld portal)
        {
            RemoveLive(Portals, portal);
        }

        /// <summary>
        /// Registers every Location from the game's static list via reflection, then prunes all
        /// categories. If the field was not found, only pruning happens. If reading or enumerating
        /// throws, the entries registered so far are kept and pruning still runs.
        /// </summary>
        internal static void SyncFromLoadedLocations()
        {
            if (AllLocationsField == null)
            {
                PruneDead();
                return;
            }

            try
            {
                // The "as" cast yields null for a value that is not enumerable, which is handled
                // like an empty list.
                IEnumerable values = AllLocationsField.GetValue(null) as IEnumerable;
                if (values != null)
                {
                    foreach (object value in values)
                    {
                        Location location = value as Location;
                        if (location != null)
                        {
                            RegisterLocation(location);
                        }
                    }
                }
            }
            catch
            {
                // The registry keeps operating with the last known good set.
            }

            PruneDead();
        }

        /// <summary>
        /// Reads the static ship and cart collections separately, so a failure on one still lets
        /// the other register; a null collection is skipped. Only the ship and cart registries are
        /// pruned afterwards.
        /// </summary>
        internal static void SyncVehiclesFromGameInstances()
        {
            IEnumerable shipInstances = null;
            IEnumerable cartInstances = null;
            try
            {
                shipInstances = ShipInstancesProperty == null ? null : ShipInstancesProperty.GetValue(null, null) as IEnumerable;
            }
            catch
            {
                // Keep going even if the static ship list is unavailable.
            }

            try
            {
                cartInstances = CartInstancesField == null ? null : CartInstancesField.GetValue(null) as IEnumerable;
            }
            catch
            {
                // Keep going even if the static cart list is unavailable.
            }

            RegisterVehicleCollection(shipInstances, false);
            RegisterVehicleCollection(cartInstances, true);
            PruneDead(Ships);
            PruneDead(Carts);
        }

        /// <summary>
        /// Registers every TeleportWorld the scene search returns, then prunes dead portals. A
        /// failed search leaves existing portal entries in place, and pruning still runs.
        /// </summary>
        internal static void SeedLoadedPortals()
        {
            try
            {
                // Results go into a dictionary with no order, so no sort is requested.
                RegisterMany(UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None), RegisterPortal);
            }
            catch
            {
                // Portals registered elsewhere are kept.
            }

            PruneDead(Portals);
        }

        /// <summary>
        /// Finds every loaded spawn area in the scene, so one that woke before the world loaded is
        /// registered again after the reset.
        /// </summary>
        internal static void SeedLoadedSpawnAreas()
        {
            // AddLive skips objects already held live, so repeating the seed only adds new ones.
            // Unlike the portal seed, exceptions are not caught here and no pruning follows.
            RegisterMany(UnityEngine.Object.FindObjectsByType<SpawnArea>(FindObjectsSortMode.None), RegisterSpawnArea);
        }

        /// <summary>
        /// Registers each Component in a reflection-read collection and ignores items that are not
        /// Components. An exception during enumeration keeps whatever was registered before it.
        /// </summary>
        private static void RegisterVehicleCollection(IEnumerable values, bool isCart)
        {
            if (values == null)
            {
                return;
            }

            try
            {
                foreach (object value in values)
                {
                    Component vehicle = value as Component;
                    if (vehicle != null)
                    {
                        RegisterVehicle(vehicle, isCart);
                    }
                }
            }
            catch
            {
                // A third-party collection mutation should not block the category snapshot.
            }
        }

        /// <summary>
        /// Each snapshot prunes first, then copies the live values into a new array that callers
        /// can hold while the registry changes. The location, spawn area, runestone, vegvisir and
        /// trader snapshots prune all eight categories; the ship, cart and portal snapshots prune
        /// only their own.
        /// </summary>
        internal static Location[] SnapshotLocations()
        {
            PruneDead();
            return Snapshot(Locations);
        }

        internal static SpawnArea[] SnapshotSpawnAreas()
        {
            PruneDead();
            return Snapshot(SpawnAreas);
        }

        internal static RuneStone[] SnapshotRunestones()
        {
            PruneDead();
            return Snapshot(Runestones);
        }

        internal static Vegvisir[] SnapshotVegvisirs()
        {
            PruneDead();
            return Snapshot(Vegvisirs);
        }

        internal static Trader[] SnapshotTraders()
        {
            PruneDead();
            return Snapshot(Traders);
        }

        internal static Component[] SnapshotShips()
        {
            PruneDead(Ships);
            return Snapshot(Ships);
        }

        internal static Component[] SnapshotCarts()
        {
            PruneDead(Carts);
            return Snapshot(Carts);
        }

        internal static TeleportWorld[] SnapshotPortals()
        {
            PruneDead(Portals);
            return Snapshot(Portals);
        }

        /// <summary>
        /// Stores the value under its instance ID and bumps the revision, returning true only for a
        /// new or replacing entry. The null test uses Unity's overloaded equality, so destroyed
        /// objects are rejected.
        /// </summary>
        private static bool AddLive<T>(Dictionary<int, T> registry, T value) where T : UnityEngine.Object
        {
            if (registry == null || value == null)
            {
                return false;
            }

            int id;
            try
            {
                id = value.GetInstanceID();
            }
            catch
            {
                return false;
            }

            T existing;
            // An entry under the same ID that has since been destroyed compares equal to null and
            // is overwritten; a live one makes this a duplicate, and the method returns false.
            // Example: registering the same Trader twice stores it once and bumps the revision
            // once.
            if (registry.TryGetValue(id, out existing) && existing != null)
            {
                return false;
            }

            registry[id] = value;
            _revision++;
            return true;
        }

        /// <summary>
        /// The cast to object tests for a real null only, so a destroyed object still has its ID
        /// looked up rather than being rejected up front.
        /// </summary>
        private static void RemoveLive<T>(Dictionary<int, T> registry, T value) where T : UnityEngine.Object
        {
            if (registry == null || (object)value == null)
            {
                return;
            }

            try
            {
                // The revision changes only if an entry was actually removed.
                if (registry.Remove(value.GetInstanceID()))
                {
                    _revision++;
                }
            }
            catch
            {
                // Destroyed refs are treated the same as a missing registration.
            }
        }

        /// <summary>
        /// Applies the callback to each element. A null array or callback does nothing, and null
        /// elements are passed through for the callback to reject.
        /// </summary>
        private static void RegisterMany<T>(T[] values, System.Action<T> register)
        {
            if (values == null || register == null)
            {
                return;
            }

            for (int index = 0; index < values.Length; index++)
            {
                register(values[index]);
            }
        }

        /// <summary>
        /// Copies live values into a new array and drops destroyed entries in the same pass. Dead
        /// keys are collected first and removed after the loop, because a Dictionary cannot be
        /// modified while it is enumerated. A null or empty registry yields an empty array, never
        /// null.
        /// </summary>
        private static T[] Snapshot<T>(Dictionary<int, T> registry) where T : UnityEngine.Object
        {
            if (registry == null || registry.Count == 0)
            {
                return new T[0];
            }

            List<T> live = new List<T>(registry.Count);
            List<int> dead = null;
            foreach (KeyValuePair<int, T> entry in registry)
            {
                T value = entry.Value;
                if (value == null)
                {
                    if (dead == null)
                    {
                        dead = new List<int>();
                    }

                    dead.Add(entry.Key);
                }
                else
                {
                    live.Add(value);
                }
            }

            if (dead != null)
            {
                for (int index = 0; index < dead.Count; index++)
                {
                    registry.Remove(dead[index]);
                }
                // The revision is bumped once per call, however many entries were dropped.
                _revision++;
            }

            return live.ToArray();
        }

        private static void PruneDead()
        {
            PruneDead(Locations);
            PruneDead(SpawnAreas);
            PruneDead(Runestones);
            PruneDead(Vegvisirs);
            PruneDead(Traders);
            PruneDead(Ships);
            PruneDead(Carts);
            PruneDead(Portals);
        }

        /// <summary>
        /// Removes entries whose object compares equal to null under Unity's overload, which covers
        /// destroyed objects. As in Snapshot, keys are collected before removal, and the revision
        /// rises once only when something was removed.
        /// </summary>
        private static void PruneDead<T>(Dictionary<int, T> registry) where T : UnityEngine.Object
        {
            if (registry == null || registry.Count == 0)
            {
                return;
            }

            List<int> dead = null;
            foreach (KeyValuePair<int, T> entry in registry)
            {
                if (entry.Value != null)
                {
                    continue;
                }

                if (dead == null)
                {
                    dead = new List<int>();
                }
                dead.Add(entry.Key);
            }

            if (dead == null)
            {
                return;
            }

            for (int index = 0; index < dead.Count; index++)
            {
                registry.Remove(dead[index]);
            }
            _revision++;
        }
    }
}
