/*
 * Tests of the Wayfinder plugin's world features, run inside a PluginHost world. Each test builds
 * scene objects with PluginHost.Thing plus the game components under test, then advances simulated
 * time with Run. Afterwards it checks the pin records for one category, the host's own map pins,
 * the minimap's pin list or the host log. Each host is disposed by its using declaration at the
 * end of the test, and settings changed on WayfinderPlugin.Settings stay within that test.
 */
using System.Linq;
using CalneMex.Wayfinder.Pins;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CalneMex.Wayfinder.Tests
{
    /// <summary>Portals, vehicles, enemy sightings, graves, wider exploration and ore diagnostics.</summary>
    public class WorldTests
    {
        /// <summary>
        /// Shortcut to the host's records for one category. The tests query again after each Run so
        /// that records added or removed since the last query are seen.
        /// </summary>
        private static WayfinderPinRecord[] Records(WayfinderPinCategory category) => PluginHost.Records(category);

        /// <summary>
        /// Builds a tombstone at (x, 0, z) with a ZNetView and a TombStone set up for "Ari" with id
        /// 1L. The grave tests destroy it through ZNetScene.instance.
        /// </summary>
        private static GameObject Grave(float x, float z)
        {
            GameObject grave = PluginHost.Thing("Player_tombstone", x, z);
            grave.AddComponent<ZNetView>();
            grave.AddComponent<TombStone>().Setup("Ari", 1L);
            return grave;
        }

        /// <summary>
        /// Builds a wooden portal carrying the given tag. WearNTear is attached so the test can
        /// destroy the portal with WearNTear.Destroy. The TeleportWorld is returned so the tag can
        /// be changed later.
        /// </summary>
        private static TeleportWorld Portal(float x, float z, string tag)
        {
            GameObject portal = PluginHost.Thing("portal_wood", x, z);
            portal.AddComponent<ZNetView>();
            portal.AddComponent<WearNTear>();
            TeleportWorld world = portal.AddComponent<TeleportWorld>();
            world.SetText(tag);
            return world;
        }

        [Fact]
        public void PortalsArePinnedByTagWithTheirConnectionAndFollowTagsAndDestruction()
        {
            using PluginHost host = new PluginHost().World();
            host.Run(1.1f);
            TeleportWorld home = Portal(20f, 0f, "home");
            Portal(-20f, 0f, "home");
            TeleportWorld untagged = Portal(0f, 30f, string.Empty);
            host.Run(3f);

            WayfinderPinRecord[] portals = Records(WayfinderPinCategory.Portal);
            Assert.Equal(3, portals.Length);
            // Pins are picked by position: the tagged portal placed at x = 20 and the untagged one
            // at z = 30. The two "home" portals pair with each other, which gives the live
            // connection label.
            WayfinderPinRecord homePin = portals.Single(r => r.x == 20f);
            Assert.Equal("home", homePin.displayName);
            Assert.Equal("Connected (live)", WayfinderPortalState.GetConnectionLabel(homePin));
            Assert.Equal("Untagged", WayfinderPortalState.GetTagLabel(portals.Single(r => r.z == 30f)));

            // The rename reaches the same record's displayName without another Run.
            home.SetText("mine");
            Assert.Equal("mine", homePin.displayName);

            // The untagged portal is destroyed, and after the next Run three portal records drop
            // to two.
            untagged.GetComponent<WearNTear>().Destroy();
            host.Run(1.1f);
            Assert.Equal(2, Records(WayfinderPinCategory.Portal).Length);
        }

        [Fact]
        public void VehiclesAreLiveInRangeLastKnownWhenGoneAndRemovedWhenDestroyed()
        {
            using PluginHost host = new PluginHost().World();
            host.Run(1.1f);
            GameObject ship = PluginHost.Thing("Karve", 20f, 0f);
            ship.AddComponent<ZNetView>();
            ship.AddComponent<Ship>();
            GameObject cart = PluginHost.Thing("Cart", -20f, 0f);
            cart.AddComponent<ZNetView>();
            cart.AddComponent<WearNTear>();
            cart.AddComponent<Vagon>();
            // The raft stands 300 units out, and only the two nearby vehicles at x = -20 and 20
            // are expected, so it gets no record.
            PluginHost.Thing("Raft", 300f, 0f).AddComponent<ZNetView>().gameObject.AddComponent<Ship>();
            host.Run(2f);

            WayfinderPinRecord[] vehicles = Records(WayfinderPinCategory.Vehicle);
            Assert.Equal(new[] { -20f, 20f }, vehicles.Select(r => r.x).OrderBy(x => x));
            Assert.All(vehicles, r => Assert.True(WayfinderDynamicState.IsLiveVehicle(r)));

            // The map pin follows the live ship.
            ship.transform.position = new Vector3(25f, 0f, 0f);
            host.Run(1f);
            // A live vehicle's map pin has full alpha, 1.
            Assert.Equal(1f, host.OwnPins.Single(p => p.m_pos.x == 25f).m_color.a);

            // The ship's zone unloads and loads again: last known and faded where it was seen, live after.
            ship.SetActive(false);
            // Deactivating the ship and removing its Ship component stands in for an unloaded
            // zone. The record stays at the last seen x = 25.
            Object.Destroy(ship.GetComponent<Ship>());
            host.Run(2f);
            WayfinderPinRecord shipPin = Records(WayfinderPinCategory.Vehicle).Single(r => r.x == 25f);
            Assert.True(WayfinderDynamicState.IsLastKnownVehicle(shipPin));
            // A last-known vehicle's pin is drawn at half alpha, 0.5.
            Assert.Equal(0.5f, host.OwnPins.Single(p => p.m_pos.x == 25f).m_color.a, 3);
            ship.SetActive(true);
            ship.AddComponent<Ship>();
            host.Run(2f);
            // The same record object becomes live again once the Ship component is back.
            Assert.True(WayfinderDynamicState.IsLiveVehicle(shipPin));

            cart.GetComponent<WearNTear>().Destroy();
            host.Run(2f);
            // The destroyed cart's record goes, and only the ship at x = 25 remains.
            Assert.Equal(new[] { 25f }, Records(WayfinderPinCategory.Vehicle).Select(r => r.x));
        }

        [Fact]
        public void HostileCreaturesLeaveClusteredSightingsOutsideSpawners()
        {
            using PluginHost host = new PluginHost().World();
            host.Run(1.1f);
            SpawnArea nest = PluginHost.Thing("Spawner_GreydwarfNest", 0f, -30f).AddComponent<SpawnArea>();
            nest.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = new GameObject("Greydwarf") });
            // Of these five only the two Greylings should count. They stand about 4.5 units apart
            // and merge into one sighting with count 2. The Greydwarf stands 1 unit from a nest
            // that spawns Greydwarfs, the Boar is tamed and Eikthyr is a boss.
            foreach ((string name, float x, float z) in new[] { ("Greyling", 20f, 0f), ("Greyling", 24f, 2f), ("Greydwarf", 0f, -31f), ("Boar", -20f, 10f), ("Eikthyr", 10f, 10f) })
            {
                Character character = PluginHost.Thing(name, x, z).AddComponent<Character>();
                character.m_tamed = name == "Boar";
                character.m_boss = name == "Eikthyr";
            }

            // A long Run gives the sightings time to be gathered.
            host.Run(14f);

            WayfinderPinRecord sighting = Records(WayfinderPinCategory.Sighting).Single();
            Assert.Equal("Greyling", sighting.subtype);
            Assert.Equal(2, sighting.count);
        }

        [Fact]
        public void AGraveTakesTheNearestDeathPinAndRemovesItWhenDestroyedForGood()
        {
            using PluginHost host = new PluginHost().World();
            host.Run(1.1f);
            Minimap.PinData death = host.Map.AddPin(new Vector3(10f, 0f, 10f), Minimap.PinType.Death, "$map_death", true, false);
            GameObject first = Grave(10f, 10f);
            // Both graves lie near the death pin at (10, 0, 10), and the first sits exactly on it.
            GameObject second = Grave(11f, 10f);
            host.Run(1.1f);

            // Two graves never share one pin.
            ZNetScene.instance.Destroy(second);
            Assert.Contains(death, host.Map.GetPins());
            ZNetScene.instance.Destroy(first);
            Assert.DoesNotContain(death, host.Map.GetPins());
        }

        [Fact]
        public void AGraveFromAnotherWorldNoLongerHoldsItsDeathPin()
        {
            using PluginHost host = new PluginHost().World();
            host.Run(1.1f);
            Minimap.PinData death = host.Map.AddPin(new Vector3(10f, 0f, 10f), Minimap.PinType.Death, "$map_death", true, false);
            GameObject old = Grave(10f, 10f);
            host.Run(1.1f);

            // Changing m_worldUID makes the earlier grave belong to another world. A grave placed
            // afterwards takes the pin instead, so destroying that grave removes it.
            ZNet.instance.m_worldUID = 2002L;
            host.Run(1.1f);
            GameObject grave = Grave(11f, 10f);
            host.Run(1.1f);
            ZNetScene.instance.Destroy(grave);
            Assert.DoesNotContain(death, host.Map.GetPins());
        }

        [Fact]
        public void ExploringRevealsTheWidenedRadiusAndRestoresTheGamesRadius()
        {
            using PluginHost host = new PluginHost().World();
            host.Run(0.1f);
            // IsExplored is not public, so it is reached through Harmony's AccessTools and called
            // by reflection.
            System.Reflection.MethodInfo isExplored = HarmonyLib.AccessTools.Method(typeof(Minimap), "IsExplored");
            bool Explored(float x) => (bool)isExplored.Invoke(host.Map, new object[] { new Vector3(x, 0f, 0f) });

            // Here 140 units out is explored and 160 is not, while m_exploreRadius itself still
            // reads 100.
            Assert.True(Explored(140f));
            Assert.False(Explored(160f));
            Assert.Equal(100f, host.Map.m_exploreRadius);

            // On a ship the revealed radius grows further, so 190 units out becomes explored.
            host.Player.m_attachedToShip = true;
            host.Player.transform.position = new Vector3(1f, 0f, 0f);
            host.Run(0.1f);
            Assert.True(Explored(190f));

            // With expanded exploration turned off, a point 110 units from the player at x = -300
            // stays hidden, which matches a radius of 100.
            WayfinderPlugin.Settings.ExpandedExploration.Value = false;
            host.Player.transform.position = new Vector3(-300f, 0f, 0f);
            host.Run(0.1f);
            Assert.False(Explored(-410f));
        }

        [Fact]
        public void OreDiagnosticsLogHitsAndScansWithVerboseLogging()
        {
            using PluginHost host = new PluginHost("General.DebugLogging = true", "General.VerboseRuntimeLogging = true").World();
            MineRock rock = PluginHost.Thing("MineRock_Tin", 8f, 0f).AddComponent<MineRock>();
            host.Run(1.1f);
            // The area scan logs an "ORE-DIAG" line that names the rock's prefab.
            Assert.Contains(host.Log, l => l.StartsWith("ORE-DIAG") && l.Contains("MineRock_Tin"));

            // A hit from the player is logged as well, as a "MineRock.Damage" line naming the
            // prefab.
            rock.Damage(new HitData { m_attacker = host.Player });
            Assert.Contains(host.Log, l => l.Contains("MineRock.Damage") && l.Contains("MineRock_Tin"));
        }

        [Fact]
        public void DriftedArtIsRepairedOncePerWorld()
        {
            using PluginHost host = new PluginHost().World();
            host.Run(1.1f);
            // The runestone is recorded with the generic "wayfinder:poi" icon key, and the unload
            // and reload below let the repair run.
            WayfinderPlugin.Pins.AddPointObservation("RuneStone_Boars", "Runestone", new Vector3(5f, 0f, 5f), "wayfinder:poi", WayfinderPinCategory.PointOfInterest, WayfinderPinSource.AreaScan, "runestone:test");
            host.Unload();
            host.Load();
            host.Run(1.1f);

            // After the reload the single record carries the runestone icon key.
            Assert.Equal("wayfinder:runestone", WayfinderPlugin.Pins.Records.Single().iconKey);
        }
    }
}
