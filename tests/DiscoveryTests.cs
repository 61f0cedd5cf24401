using System.Linq;
using CalneMex.Wayfinder.Pins;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CalneMex.Wayfinder.Tests
{
    /// <summary>Resources, structures, traders, spawners, runestones and the icon registry.</summary>
    public class DiscoveryTests
    {
        /// <summary>
        /// Reads the plugin's current pin records in one category. Most checks read them after
        /// host.Run, so the plugin has had frames to act.
        /// </summary>
        private static WayfinderPinRecord[] Records(WayfinderPinCategory category) => PluginHost.Records(category);

        /// <summary>
        /// Places a pickable object always named "RaspberryBush" at (x, z) that yields the given
        /// item prefab. Only the item passed in tells the cases apart, such as stone, raspberries
        /// or unregistered blueberries.
        /// </summary>
        private static Pickable Bush(GameObject item, float x, float z)
        {
            Pickable pickable = PluginHost.Thing("RaspberryBush", x, z).AddComponent<Pickable>();
            pickable.m_itemPrefab = item;
            return pickable;
        }

        [Fact]
        public void PickingAndMiningByThePlayerPinsResourcesInClusters()
        {
            using PluginHost host = new PluginHost("Discovery.AreaScanning = false").World();
            GameObject raspberry = host.Item("Raspberry", "$item_raspberries");
            GameObject copper = host.Item("CopperOre", "$item_copperore");
            // Maps the token to "Raspberries", the display name that the record is later looked up
            // by.
            Localization.instance.m_translations["item_raspberries"] = "Raspberries";
            host.Run(1.1f);

            // Two player picks 4 units apart (x = 10 and x = 14) are expected to merge into one
            // record with count 2. The pick at x = 80 has no character and should add nothing.
            Bush(raspberry, 10f, 10f).Interact(host.Player, false, false);
            Bush(raspberry, 14f, 10f).Interact(host.Player, false, false);
            Bush(raspberry, 80f, 10f).Interact(null, false, false);
            MineRock5 rock = PluginHost.Thing("rock4_copper", -20f, 0f).AddComponent<MineRock5>();
            rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = copper });
            // A hit from a character that is not the player must not pin the rock, so the Resource
            // category still holds only the berry cluster.
            rock.Damage(new HitData { m_attacker = new GameObject("Greyling").AddComponent<Character>() });
            Assert.Single(Records(WayfinderPinCategory.Resource));
            rock.Damage(new HitData { m_attacker = host.Player });
            // Only after the player's own hit and half a second of frames does the rock at x = -20
            // show up as a second Resource record.
            host.Run(0.5f);

            WayfinderPinRecord berries = Records(WayfinderPinCategory.Resource).Single(r => r.displayName == "Raspberries");
            Assert.Equal(2, berries.count);
            // The berry pin on the minimap is expected to carry a sprite named "Raspberry icon".
            Assert.Equal("Raspberry icon", host.OwnPins.Select(p => p.m_icon.name).First(n => n.StartsWith("Rasp")));
            Assert.Contains(Records(WayfinderPinCategory.Resource), r => r.x == -20f);
        }

        [Fact]
        public void AreaScanPinsExploredResourcesAndFollowsTheAutoPinSettings()
        {
            using PluginHost host = new PluginHost("Discovery.MatchAreaScanToMapRevealRadius = false", "Discovery.AreaScanRadius = 300", "Exploration.ExpandedExploration = false").World();
            GameObject raspberry = host.Item("Raspberry", "Raspberries");
            GameObject stone = host.Item("Stone", "Stone");
            Bush(raspberry, 30f, 0f);
            Bush(raspberry, 200f, 0f);
            Pickable pebble = Bush(stone, -30f, 0f);
            host.Run(3f);
            // The first scans pin the bush at 30 and the stone at -30, but not the bush at 200,
            // even though 200 lies inside the radius.
            Assert.Equal(new[] { -30f, 30f }, Records(WayfinderPinCategory.Resource).Select(r => r.x).OrderBy(x => x));

            // A person's rename outlasts the next scans.
            WayfinderPinRecord berries = Records(WayfinderPinCategory.Resource).Single(r => r.x == 30f);
            WayfinderPlugin.PinManager.Rename(berries.id, "Berry patch");
            // Both settings change at run time. The stone pin at -30 is expected to disappear, not
            // just stop being added. Scanning unexplored areas is expected to reach the bush at
            // 200.
            WayfinderPlugin.Settings.AutoPinStone.Value = false;
            WayfinderPlugin.Settings.ScanUnexploredAreas.Value = true;
            host.Run(3f);
            Assert.Equal(new[] { 30f, 200f }, Records(WayfinderPinCategory.Resource).Select(r => r.x).OrderBy(x => x));
            // The same record object still carries the rename after the rescans.
            Assert.Equal("Berry patch", berries.displayName);
        }

        [Fact]
        public void NothingIsScannedInsideADungeonUnlessDungeonContentsAreScanned()
        {
            using PluginHost host = new PluginHost("Discovery.ScanDungeonContents = false").World();
            Bush(host.Item("Raspberry", "Raspberries"), 30f, 0f);
            // Marks the player as inside an interior, which this test expects the scan to treat as
            // a dungeon while the setting is off.
            host.Player.m_inInterior = true;
            host.Run(3f);
            Assert.Empty(Records(WayfinderPinCategory.Resource));

            // Turning the setting on at run time is enough: the next scans pin the bush without a
            // new host.
            WayfinderPlugin.Settings.ScanDungeonContents.Value = true;
            host.Run(3f);
            Assert.Single(Records(WayfinderPinCategory.Resource));
        }

        [Fact]
        public void LocationsBecomeStructurePinsAndBossAltarsBossPinsUnlessTheMapShowsTheBoss()
        {
            using PluginHost host = new PluginHost().World();
            host.Item("TrophyEikthyr", "$item_trophy_eikthyr");
            PluginHost.Thing("Crypt2", 30f, -25f).AddComponent<Location>();
            PluginHost.Thing("Eikthyrnir", -40f, 20f).AddComponent<Location>();
            PluginHost.Thing("GDKing", 40f, 40f).AddComponent<Location>();
            PluginHost.Thing("Mistlands_DvergrBossEntrance1", -10f, 20f).AddComponent<Location>();
            // Crypt3 at x = 500 is expected to stay unpinned, so Single below finds only Crypt2 at
            // x = 30.
            PluginHost.Thing("Crypt3", 500f, 0f).AddComponent<Location>();
            // A boss pin already on the map at the GDKing site means no Boss record is made there.
            // That is why the expected Boss list holds only Eikthyr and The Queen.
            host.Map.AddPin(new Vector3(40f, 0f, 40f), Minimap.PinType.Boss, "$enemy_gdking", true, false);
            host.Run(3f);

            WayfinderPinRecord crypt = Records(WayfinderPinCategory.Dungeon).Single();
            Assert.Equal(("Burial Chamber", "wayfinder:dungeon"), (crypt.displayName, crypt.iconKey));
            WayfinderPlugin.PinManager.Rename(crypt.id, "Old crypt");
            // Fifteen more seconds of scans must not overwrite the rename.
            host.Run(15f);
            Assert.Equal("Old crypt", crypt.displayName);
            // A boss with no trophy among the items keeps its site's icon: the citadel is a dungeon.
            Assert.Equal(new[] { ("Eikthyr", "item:TrophyEikthyr"), ("The Queen", "wayfinder:dungeon") }, Records(WayfinderPinCategory.Boss).OrderBy(r => r.x).Select(r => (r.displayName, r.iconKey)));
        }

        [Fact]
        public void ATraderCampIsPossibleUntilTheTraderIsMet()
        {
            using PluginHost host = new PluginHost().World();
            // A trader location with no Trader component yet is expected to give a record named
            // "Possible Haldor Camp".
            GameObject camp = PluginHost.Thing("Vendor_BlackForest", 40f, 0f);
            camp.AddComponent<Location>();
            host.Run(3f);
            Assert.Equal("Possible Haldor Camp", Records(WayfinderPinCategory.Trader).Single().displayName);

            GameObject haldor = PluginHost.Thing("Haldor", 41f, 1f);
            // The trader is added as a child of the camp, one unit off its position. After 16 s
            // the one Trader record is renamed "Haldor" instead of a second record being added.
            haldor.transform.parent = camp.transform;
            haldor.AddComponent<Trader>();
            host.Run(16f);
            Assert.Equal("Haldor", Records(WayfinderPinCategory.Trader).Single().displayName);
        }

        [Fact]
        public void SpawnAreasBecomeSpawnerPinsNamedAfterWhatTheySpawn()
        {
            using PluginHost host = new PluginHost("Discovery.AutoPinSurtlingSpawners = false");
            // The nest wakes before the world is joined, as the zones round the player load.
            SpawnArea nest = PluginHost.Thing("Spawner_GreydwarfNest", 30f, 0f).AddComponent<SpawnArea>();
            // The nest and its Greydwarf prefab exist before World is called, yet the nest is
            // still expected to be pinned.
            nest.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = new GameObject("Greydwarf") });
            host.World();
            host.Run(1.1f);
            // This fire spawner makes Surtlings. With the setting off, only the nest at x = 30 is
            // expected in the Spawner category.
            SpawnArea fire = PluginHost.Thing("Spawner_imp_fire", -30f, 0f).AddComponent<SpawnArea>();
            fire.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = new GameObject("Surtling") });
            host.Run(13f);

            WayfinderPinRecord spawner = Records(WayfinderPinCategory.Spawner).Single();
            Assert.Equal(30f, spawner.x);
            Assert.Contains("Greydwarf", spawner.displayName);
        }

        [Fact]
        public void RunestonesNearThePlayerBecomePointsOfInterest()
        {
            using PluginHost host = new PluginHost().World();
            GameObject ruin = PluginHost.Thing("Runestone_Meadows", 20f, 20f);
            GameObject stone = PluginHost.Thing("RuneStone_Boars", 21f, 20f);
            // The runestone is a child of the ruin location, one unit away. The Point of Interest
            // record is expected at the stone's own x = 21, named "Runestone".
            stone.transform.parent = ruin.transform;
            stone.AddComponent<RuneStone>();
            ruin.AddComponent<Location>();
            // A Vegvisir that carries its own Location is expected to give a second point of
            // interest, at x = -21.
            GameObject guide = PluginHost.Thing("Vegvisir", -21f, 20f);
            guide.AddComponent<Vegvisir>();
            guide.AddComponent<Location>();
            host.Run(5f);

            WayfinderPinRecord[] found = Records(WayfinderPinCategory.PointOfInterest);
            Assert.Contains(found, r => r.x == 21f && r.displayName == "Runestone");
            Assert.Contains(found, r => r.x == -21f);
            // The minimap pin at the stone uses a sprite named "Wayfinder Runestone".
            Assert.Equal("Wayfinder Runestone", host.OwnPins.Single(p => p.m_pos.x == 21f).m_icon.name);
        }

        [Fact]
        public void IconRegistryIsRebuiltAfterTheItemsRegisterAndRepairsResourceIcons()
        {
            using PluginHost host = new PluginHost("Discovery.AreaScanning = false").World();
            host.Run(1.1f);
            // After the first scan, the registry already holds the plugin's own dungeon icon key.
            Assert.True(WayfinderPlugin.Icons.TryGet("wayfinder:dungeon", out _));

            // Blueberries are picked before the item registers: the pin has no item icon yet.
            GameObject blueberries = new GameObject("Blueberries");
            blueberries.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "Blueberries";
            Bush(blueberries, 10f, 0f).Interact(host.Player, false, false);
            host.Run(0.1f);
            Assert.Null(host.OwnPins.Single().m_icon);

            // The unregistered object is destroyed before the registered item of the same name is
            // added. After 1.1 s, the record's icon key becomes "item:Blueberries" and the minimap
            // pin's sprite is the one the registry returns.
            Object.Destroy(blueberries);
            host.Item("Blueberries", "Blueberries");
            host.Run(1.1f);
            Assert.True(WayfinderPlugin.Icons.TryGetItem("Blueberries", out Sprite icon));
            Assert.Equal("item:Blueberries", WayfinderPlugin.Pins.Records.Single().iconKey);
            Assert.Equal(icon, host.OwnPins.Single().m_icon);
        }
    }
}
