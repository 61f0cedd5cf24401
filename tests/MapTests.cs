/*
 * Exercises the plugin's map controller through PluginHost: each test builds a world, advances
 * frames with Run and then inspects the minimap's pin list, the drawn labels or private map parts.
 * The plugin's pins are picked out as the Icon3-type pins (OwnPins). Game pins are added straight
 * through Minimap.AddPin to check which ones the plugin restyles, renames or leaves alone. The
 * tests read static plugin state (PinManager, Settings, Pins), so each test opens its own host in
 * a using block and disposes it at the end.
 */
using System.Linq;
using CalneMex.Wayfinder.Icons;
using CalneMex.Wayfinder.Pins;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CalneMex.Wayfinder.Tests
{
    /// <summary>The map controller: the pin database shown on the game's map.</summary>
    public class MapTests
    {
        /// <summary>
        /// Creates a manual pin at ground height (y = 0), so tests can find its map pin by x and z
        /// alone.
        /// </summary>
        private static WayfinderPinRecord Pin(string name, WayfinderPinCategory category, float x, float z, string icon)
        {
            return WayfinderPlugin.PinManager.CreateManualPin(name, category, new Vector3(x, 0f, z), icon);
        }

        /// <summary>A part of the game's map, read as the plugin reads it.</summary>
        private static GameObject MapPart(PluginHost host, string field) => (GameObject)HarmonyLib.AccessTools.Field(typeof(Minimap), field).GetValue(host.Map);

        /// <summary>
        /// One world walks through the whole pin lifecycle. Records become native pins, and
        /// tracking, hiding a category, deleting, creating and switching worlds each change the pin
        /// set after a short Run.
        /// </summary>
        [Fact]
        public void ShowsEachVisibleRecordAsOneStyledNativePinAndFollowsChanges()
        {
            using PluginHost host = new PluginHost().World();
            host.Run(1.1f);
            WayfinderPinRecord camp = Pin("Camp", WayfinderPinCategory.Camp, 10f, 20f, "wayfinder:camp");
            WayfinderPinRecord farm = Pin("Farm", WayfinderPinCategory.Farm, -5f, 5f, "wayfinder:farm");
            // Pure red, so the farm pin's green channel must read 0 below.
            WayfinderPlugin.PinManager.SetColor(farm.id, new Color(1f, 0f, 0f, 1f));
            host.Run(0.1f);

            // Single also proves that the camp record produced exactly one map pin at (10, 20).
            Minimap.PinData campPin = host.OwnPins.Single(p => p.m_pos.x == 10f && p.m_pos.z == 20f);
            Assert.Equal("Wayfinder Camp", campPin.m_icon.name);
            // The record's name is not copied into the native pin's m_name.
            Assert.Equal(string.Empty, campPin.m_name);
            // The expected size is the map's small pin size times the icon policy's scale,
            // compared to 3 decimal places.
            Assert.Equal(host.Map.m_pinSizeSmall * WayfinderIconPolicy.GetVisualScale(camp, "wayfinder:camp"), campPin.m_size, 3);
            Assert.Equal(0f, host.OwnPins.Single(p => p.m_pos.x == -5f).m_color.g);

            // Tracking tints the pin in its slot colour and adds the waypoint overlay.
            WayfinderPlugin.PinManager.SetTracked(camp.id, true);
            // Called directly, so the overlay exists without waiting for a frame.
            WayfinderPlugin.Map.RefreshTrackedOverlays();
            Color slot = Tracking.TrackedColorPalette.GetColor(camp.trackSlot, 1f);
            // Three pins: camp, farm and the waypoint overlay added for the tracked camp.
            Assert.Equal(3, host.OwnPins.Count);
            // campPin was fetched before tracking, so the slot tint must land on that same pin
            // object.
            Assert.Equal(slot.g, campPin.m_color.g);
            Assert.Contains(host.OwnPins, p => p.m_icon != null && p.m_icon.name == "Wayfinder Active Waypoint" && p.m_color.r == slot.r);

            // A hidden category, a delete and a new discovery show at once.
            WayfinderPlugin.Settings.HiddenCategories.Value = "Farm";
            WayfinderPlugin.PinManager.Delete(camp.id);
            Pin("Dock", WayfinderPinCategory.Dock, 40f, 40f, "wayfinder:dock");
            // After one 0.1 s run, Farm is hidden and Camp is deleted, which leaves only Dock at x
            // = 40.
            host.Run(0.1f);
            Assert.Equal(new[] { 40f }, host.OwnPins.Select(p => p.m_pos.x));

            // A custom pin takes a resource icon only when its name names one: "hunting" is no tin.
            host.Item("TinOre", "$item_tinore");
            Pin("Hunting spot", WayfinderPinCategory.Custom, 50f, 40f, "wayfinder:custom");
            host.Run(1.1f);
            Assert.Equal("Wayfinder Custom", host.OwnPins.Single(p => p.m_pos.x == 50f).m_icon.name);

            // Another world brings its own pins.
            ZNet.instance.m_worldUID = 2002L;
            host.Run(1.1f);
            Assert.Empty(host.OwnPins);
        }

        /// <summary>
        /// Crypt2 becomes a Dungeon record that right-click removes. The portal's record refuses
        /// removal, the game's own Mine pin is removed as usual, and object-based RemovePin spares
        /// only the plugin's pin.
        /// </summary>
        [Fact]
        public void RightClickDeletesThePluginPinButNeverAPortalAndLeavesTheGamesPins()
        {
            using PluginHost host = new PluginHost().World();
            PluginHost.Thing("Crypt2", 10f, 10f).AddComponent<Location>();
            host.Run(1.1f);
            GameObject portal = PluginHost.Thing("portal_wood", 50f, 50f);
            portal.AddComponent<ZNetView>();
            portal.AddComponent<TeleportWorld>().SetText("Gate");
            // Death and Icon0 are game pin types, so these pins are not counted among OwnPins.
            Minimap.PinData death = host.Map.AddPin(new Vector3(-30f, 0f, -30f), Minimap.PinType.Death, "$map_death", true, false);
            Minimap.PinData mine = host.Map.AddPin(new Vector3(-60f, 0f, 0f), Minimap.PinType.Icon0, "Mine", true, false);
            host.Run(2f);

            Assert.Contains(WayfinderPlugin.Pins.Records, r => r.category == WayfinderPinCategory.Dungeon);
            // (11, 9) is about 1.4 m from the dungeon pin at (10, 10), inside the 5 m radius.
            Assert.True(host.Map.RemovePin(new Vector3(11f, 0f, 9f), 5f));
            host.Run(3f);
            Assert.DoesNotContain(WayfinderPlugin.Pins.Records, r => r.category == WayfinderPinCategory.Dungeon);
            // False: the click lands on the portal pin at (50, 50), but the portal's record stays.
            Assert.False(host.Map.RemovePin(new Vector3(50f, 0f, 50f), 5f));
            Assert.Contains(WayfinderPlugin.Pins.Records, r => r.displayName == "Gate");
            // (-60, 1) is 1 m from the game's Mine pin, so the game removes it and returns true.
            Assert.True(host.Map.RemovePin(new Vector3(-60f, 0f, 1f), 5f));
            Assert.DoesNotContain(mine, host.Map.GetPins());

            // Outside code can't remove the plugin's pins, the game's own go.
            host.Run(0.1f);
            // With the dungeon record gone, the portal's pin is the only Icon3 pin left.
            Minimap.PinData gate = host.OwnPins.Single();
            host.Map.RemovePin(gate);
            host.Map.RemovePin(death);
            Assert.Contains(gate, host.Map.GetPins());
            Assert.DoesNotContain(death, host.Map.GetPins());
        }

        /// <summary>
        /// Labels are drawn only on the large map, along with the pin panel. Boss pins take
        /// configured names only while the override setting is on.
        /// </summary>
        [Fact]
        public void LargeMapShowsLabelsTheToolbarPanelAndConfiguredBossNames()
        {
            using PluginHost host = new PluginHost().World();
            host.Run(1.1f);
            Pin("Home", WayfinderPinCategory.Base, 20f, 10f, "wayfinder:custom");
            Minimap.PinData boss = host.Map.AddPin(new Vector3(300f, 0f, 0f), Minimap.PinType.Boss, "$enemy_eikthyr", true, false);
            // On the small map the frame run by Labels draws no "Home" label.
            Assert.DoesNotContain("Home", host.Labels());

            host.Map.SetMapMode(Minimap.MapMode.Large);
            Assert.Contains("Home", host.Labels());
            Assert.True(MapPart(host, "m_pinPanel").activeInHierarchy);
            Rect panel = host.Map.m_pinPanelRect;
            Assert.True(WayfinderPlugin.Map.TryGetPersistentPinPanelGuiRect(out Rect rect));
            // GUI rects measure y from the top and m_pinPanelRect from the bottom. For example,
            // with a screen height of 1080, a panel y of 100 and a height of 200, rect.y is 1080 -
            // 100 - 200 = 780.
            Assert.Equal(Screen.height - panel.y - panel.height, rect.y);

            WayfinderPlugin.Settings.OverrideVanillaBossNames.Value = true;
            // "Name=Override" entries. The boss pin carrying the "$enemy_eikthyr" token takes
            // "Stag King".
            WayfinderPlugin.Settings.BossNameOverrides.Value = "Eikthyr=Stag King";
            host.Run(0.1f);
            Assert.Equal("Stag King", boss.m_name);
            WayfinderPlugin.Settings.OverrideVanillaBossNames.Value = false;
            host.Run(0.1f);
            // Turning the option off puts the original token back.
            Assert.Equal("$enemy_eikthyr", boss.m_name);
        }

        /// <summary>
        /// With a Ship in the world and TrackBoats at its default, the game's ship marker is
        /// deactivated; setting TrackBoats to false makes it active again.
        /// </summary>
        [Fact]
        public void HidesTheGamesShipMarkerWhileTrackingBoats()
        {
            using PluginHost host = new PluginHost().World();
            PluginHost.Thing("Karve", 5f, 5f).AddComponent<Ship>();
            host.Run(0.1f);
            Assert.False(MapPart(host, "m_shipMarker").activeSelf);

            WayfinderPlugin.Settings.TrackBoats.Value = false;
            host.Run(0.1f);
            Assert.True(MapPart(host, "m_shipMarker").activeSelf);
        }

        /// <summary>
        /// Disabling removes every plugin pin, label and restyle and gives the ship marker back.
        /// Enabling restores them without a Run.
        /// </summary>
        [Fact]
        public void DisablingRemovesEverythingTheControllerMadeAndEnablingBringsItBack()
        {
            using PluginHost host = new PluginHost().World();
            PluginHost.Thing("Karve", 5f, 5f).AddComponent<Ship>();
            host.Run(1.1f);
            Pin("Home", WayfinderPinCategory.Base, 20f, 10f, "wayfinder:custom");
            Minimap.PinData death = host.Map.AddPin(new Vector3(-30f, 0f, -30f), Minimap.PinType.Death, "$map_death", true, false);
            host.Run(0.1f);
            // The game's death pin is restyled with the plugin's gravestone icon.
            Assert.Equal("Wayfinder Gravestone", death.m_icon.name);
            Assert.NotEmpty(host.OwnPins);

            WayfinderPlugin.Settings.Enabled.Value = false;
            // Large mode, so Labels would show "Home" if the plugin still drew labels.
            host.Map.SetMapMode(Minimap.MapMode.Large);
            Assert.Empty(host.Labels());
            Assert.Empty(host.OwnPins);
            // The restyled icon is taken off the game's death pin, which leaves m_icon null.
            Assert.Null(death.m_icon);
            Assert.True(MapPart(host, "m_shipMarker").activeSelf);

            WayfinderPlugin.Settings.Enabled.Value = true;
            Assert.Contains("Home", host.Labels());
            // Right after re-enabling, exactly one plugin pin exists again, and it has an icon.
            Assert.NotNull(host.OwnPins.Single().m_icon);
        }
    }
}
