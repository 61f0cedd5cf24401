/*
 * Drives the pin manager window, toolbar, compass, tracking beams and input hooks through Host's
 * simulated input: key presses, clicks by control text or position, typing into named text fields
 * and moving sliders. Results are read from Host.Drawn, the controls drawn in recent frames, and
 * from the pin records. Each helper pairs an action with a short Run so the GUI handles it before
 * assertions. Most tests start from OpenMap, because the window closes when the map leaves large
 * mode.
 */
using System.IO;
using System.Linq;
using CalneMex.Wayfinder.Icons;
using CalneMex.Wayfinder.Pins;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CalneMex.Wayfinder.Tests
{
    /// <summary>The pin manager window, tracking beacons, the compass and input capture.</summary>
    public class UiTests
    {
        /// <summary>
        /// After 1.1 s in the world the map switches to Large, and 0.1 s more lets the toolbar
        /// draw.
        /// </summary>
        private static PluginHost OpenMap(params string[] settings)
        {
            PluginHost host = new PluginHost(settings).World();
            host.Run(1.1f);
            host.Map.SetMapMode(Minimap.MapMode.Large);
            host.Run(0.1f);
            return host;
        }

        private static void PressToggle(PluginHost host)
        {
            // F7 is the default PinManagerToggleKey, and half a second lets the toggle take
            // effect.
            Host.PressKey(KeyCode.F7);
            host.Run(0.5f);
        }

        private static void Click(PluginHost host, string text)
        {
            // Host.Click finds a control by its text; the 0.05 s run lets the GUI act on it.
            Host.Click(text);
            host.Run(0.05f);
        }

        /// <summary>Clicks the pin list's entry for the named pin.</summary>
        private static void ClickEntry(PluginHost host, string name)
        {
            // List entries show the name followed by two spaces and "[", so this picks the first
            // button whose text contains that pattern.
            Click(host, Host.Drawn.First(c => c.Kind == "Button" && c.Text.Contains(name + "  [")).Text);
        }

        private static void ClickToolbar(PluginHost host, string icon)
        {
            // The toolbar draws each icon texture right after its button, so the control before
            // the texture holds the clickable rect. The click lands 2 px inside its top-left
            // corner.
            int index = Host.Drawn.FindIndex(c => c.Kind == "Texture" && c.Text == icon);
            Rect rect = Host.Drawn[index - 1].Rect.Value;
            Host.ClickAt(new Vector2(rect.x + 2f, rect.y + 2f));
            host.Run(0.3f);
        }

        private static bool Drawn(string kind, string text) => Host.Drawn.Any(c => c.Kind == kind && c.Text == text);

        /// <summary>
        /// A Base-category manual pin at ground level with the custom icon.
        /// </summary>
        private static WayfinderPinRecord Pin(string name, float x, float z) => WayfinderPlugin.PinManager.CreateManualPin(name, WayfinderPinCategory.Base, new Vector3(x, 0f, z), "wayfinder:custom");

        /// <summary>
        /// The toggle key opens the full window (visibility and create sections). Each toolbar icon
        /// opens one view, and the small map hides the window entirely.
        /// </summary>
        [Fact]
        public void TheKeyAndToolbarOpenTheWindowInItsViewsAndClosingTheMapHidesIt()
        {
            using PluginHost host = OpenMap();
            PressToggle(host);
            Assert.True(Drawn("Label", "VISIBILITY") && Drawn("Label", "CREATE PIN"));
            PressToggle(host);
            Assert.False(WayfinderPlugin.PinManagerUI.Visible);

            ClickToolbar(host, "JW Add Pin");
            Assert.True(Drawn("Label", "QUICK HELP"));
            ClickToolbar(host, "JW Visibility");
            Assert.True(Drawn("Label", "VISIBILITY") && !Drawn("Label", "CREATE PIN"));

            host.Map.SetMapMode(Minimap.MapMode.Small);
            host.Run(0.5f);
            Assert.False(WayfinderPlugin.PinManagerUI.Visible);
            // No Window control is drawn once the map is small.
            Assert.DoesNotContain(Host.Drawn, c => c.Kind == "Window");
        }

        /// <summary>
        /// The nearby list leaves out distant pins until a search names them. Each edit in the
        /// detail view changes the record, and deletion needs confirmation and is saved.
        /// </summary>
        [Fact]
        public void ThePinsListEditsTheSelectedPinAndSavesEachChange()
        {
            using PluginHost host = OpenMap("Pins.PersistenceFlushInterval = 0.5");
            WayfinderPinRecord home = Pin("Home", 5f, 5f);
            WayfinderPlugin.PinManager.CreateManualPin("Far Copper", WayfinderPinCategory.Resource, new Vector3(2000f, 0f, 0f), "wayfinder:resource");
            ClickToolbar(host, "JW Pins");
            Assert.Contains(Host.Drawn, c => c.Text.StartsWith("Home"));
            // Far Copper at x = 2000 lies outside the default 300 m nearby radius, while Home at
            // (5, 5) lies inside it.
            Assert.DoesNotContain(Host.Drawn, c => c.Text.StartsWith("Far Copper"));
            // A search shows matching pins whatever their distance; clearing the search restores
            // the nearby list.
            Host.TypeText("JW_TEXT_pin_search", "copper");
            host.Run(0.05f);
            Assert.Contains(Host.Drawn, c => c.Text.StartsWith("Far Copper"));
            Host.TypeText("JW_TEXT_pin_search", string.Empty);
            host.Run(0.05f);

            ClickToolbar(host, "JW Pin Manager Button");
            ClickEntry(host, "Home");
            Host.TypeText("JW_TEXT_rename_full", "Hearth");
            Click(host, "Rename");
            Click(host, "Favorite");
            // Slider 0 is set to 2, and "Apply Scale" commits it to the record.
            Host.SetSlider(0, 2f);
            Click(host, "Apply Scale");
            Click(host, "Red");
            // A single step moves the category from Base to Custom, as the tuple below checks.
            Click(host, "Category >");
            Assert.Equal(("Hearth", true, 2f, 0.95f, WayfinderPinCategory.Custom), (home.displayName, home.favorite, home.scale, home.colorR, home.category));

            // The favourites filter keeps only favourites.
            Click(host, "Favorites");
            // The filter hides Far Copper, which was never marked favourite.
            Assert.DoesNotContain(Host.Drawn, c => c.Text.StartsWith("Far Copper"));

            Host.TypeText("JW_TEXT_edit_icon_search", "dock");
            host.Run(0.05f);
            // The create section above lists the same icon first.
            Host.Click("Wayfinder Dock", 1);
            host.Run(0.05f);
            // The record's icon key changes at once, and after 0.1 s the native pin shows the dock
            // icon in the red set earlier (0.95).
            Assert.Equal("wayfinder:dock", WayfinderIconPolicy.GetEffectiveIconKey(home));
            host.Run(0.1f);
            Assert.Contains(host.OwnPins, p => p.m_icon.name == "Wayfinder Dock" && p.m_color.r == 0.95f);

            // Icon and colour go back to their defaults (the icon tile of that name sits between).
            Click(host, "Default");
            Host.Click("Default", 1);
            host.Run(0.05f);
            // After both resets the key is back to the custom icon and the red channel to 1.
            Assert.Equal(("wayfinder:custom", 1f), (WayfinderIconPolicy.GetEffectiveIconKey(home), home.colorR));

            Click(host, "Delete Pin");
            // The first click only asks for confirmation, and the record remains.
            Assert.NotNull(WayfinderPlugin.PinManager.Find(home.id));
            Click(host, "YES");
            Assert.Null(WayfinderPlugin.PinManager.Find(home.id));
            host.Run(2f);
            string file = File.ReadAllText(Path.Combine(host.ConfigFolder, "NorthwindWayfinder", "worlds", "1001.wfd"));
            // After 2 s with a 0.5 s flush, the saved file no longer holds the encoded "Hearth".
            Assert.DoesNotContain(System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Hearth")), file);
        }

        /// <summary>
        /// Portal and vehicle pins have their own rename fields. One button renames them back from
        /// the portal's tag, the other back to the name their record was discovered with.
        /// </summary>
        [Fact]
        public void PortalAndVehiclePinsCanBeRenamedAndNamedBackFromTheirTagOrType()
        {
            using PluginHost host = OpenMap();
            GameObject portal = PluginHost.Thing("portal_wood", 20f, 0f);
            portal.AddComponent<ZNetView>();
            portal.AddComponent<TeleportWorld>().SetText("home");
            GameObject ship = PluginHost.Thing("Karve", -20f, 0f);
            ship.AddComponent<ZNetView>();
            ship.AddComponent<Ship>();
            // Three seconds let the plugin discover the portal and the ship as records.
            host.Run(3f);
            WayfinderPinRecord gate = WayfinderPlugin.Pins.Records.Single(r => r.category == WayfinderPinCategory.Portal);
            WayfinderPinRecord boat = WayfinderPlugin.Pins.Records.Single(r => r.category == WayfinderPinCategory.Vehicle);
            string boatName = boat.displayName;
            PressToggle(host);
            // The Portals filter shows the portal's entry and hides the boat's; the second click
            // turns the filter off again.
            Click(host, "Portals");
            Assert.Contains(Host.Drawn, c => c.Text.Contains("home  ["));
            Assert.DoesNotContain(Host.Drawn, c => c.Text.Contains(boatName + "  ["));
            Click(host, "Portals");

            ClickEntry(host, "home");
            Host.TypeText("JW_TEXT_rename_full_portal", "Gate");
            Click(host, "Apply");
            Assert.Equal("Gate", gate.displayName);
            Click(host, "Use Portal Tag as Label");
            // The tag "home" passed to SetText becomes the label again.
            Assert.Equal("home", gate.displayName);

            ClickEntry(host, boatName);
            Host.TypeText("JW_TEXT_rename_full_vehicle", "Old Boat");
            Click(host, "Apply");
            Assert.Equal("Old Boat", boat.displayName);
            Click(host, "Use Vehicle Type as Label");
            // The name captured before the rename comes back.
            Assert.Equal(boatName, boat.displayName);
        }

        /// <summary>
        /// "Create Here" uses the player's position, and a blank name falls back to a default. In
        /// placement mode a still click on the map places the pin and a drag does not. A
        /// double-click selects a nearby pin.
        /// </summary>
        [Fact]
        public void CreatesPinsAtThePlayerOrWithOneClickOnTheMapButADragPans()
        {
            using PluginHost host = OpenMap();
            // The player at x = 7 is where "Create Here" puts the pin.
            host.Player.transform.position = new Vector3(7f, 0f, 3f);
            ClickToolbar(host, "JW Add Pin");
            Host.TypeText("JW_TEXT_new_pin_name", "Camp");
            host.Run(0.05f);
            // This click chooses the Camp category, which the tuple below checks.
            Click(host, "Camp");
            Click(host, "Create Here");
            WayfinderPinRecord camp = WayfinderPlugin.Pins.Records.Single();
            Assert.Equal(("Camp", WayfinderPinCategory.Camp, 7f), (camp.displayName, camp.category, camp.x));
            // A whitespace-only name produces "Wayfinder Pin".
            Host.TypeText("JW_TEXT_new_pin_name", "  ");
            host.Run(0.05f);
            Click(host, "Create Here");
            Assert.Equal("Wayfinder Pin", WayfinderPlugin.Pins.Records.Last().displayName);
            WayfinderPlugin.PinManager.Delete(WayfinderPlugin.Pins.Records.Last().id);

            // A press and release 50 px apart pans the map; a still click places the pin.
            Host.TypeText("JW_TEXT_new_pin_name", "Lookout");
            Click(host, "Place on Map");
            Input.mousePosition = new Vector3(1300f, 500f, 0f);
            host.Map.OnMapLeftDown();
            Input.mousePosition = new Vector3(1350f, 500f, 0f);
            host.Map.OnMapLeftClick();
            // The 50 px move between press and release counted as a pan, so no record was added.
            Assert.Single(WayfinderPlugin.Pins.Records);
            // Press and release both at x = 1350 count as a still click and place the pin.
            host.Map.OnMapLeftDown();
            host.Map.OnMapLeftClick();
            WayfinderPinRecord placed = WayfinderPlugin.Pins.Records.Single(r => r.displayName == "Lookout");
            // The pin's x is the map centre's x plus the click's offset from screen centre. For
            // example, on a 1920 px screen with centre x 0: 1350 - 960 = 390.
            Assert.Equal(host.Map.m_largeMapCenter.x + 1350f - Screen.width * 0.5f, placed.x, 2);

            // A double-click near a pin selects it in the window.
            Input.mousePosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            host.Map.OnMapDblClick();
            host.Run(0.5f);
            // The selection fills the compact rename field with Camp's name.
            Assert.Contains(Host.Drawn, c => c.ControlName == "JW_TEXT_rename_compact" && c.Text == "Camp");
        }

        /// <summary>
        /// Visibility toggles write the HiddenCategories setting and hide the pins at once. The
        /// boss-name buttons switch boss pins between plugin names and the game's tokens.
        /// </summary>
        [Fact]
        public void VisibilityTogglesAndBossLabelControlsChangeTheMap()
        {
            using PluginHost host = OpenMap();
            Pin("Home", 5f, 5f);
            Minimap.PinData boss = host.Map.AddPin(new Vector3(300f, 0f, 0f), Minimap.PinType.Boss, "$enemy_eikthyr", true, false);
            ClickToolbar(host, "JW Visibility");
            // Turning Base off writes "Base" to HiddenCategories and removes Home's pin.
            Click(host, "[ON] Base");
            host.Run(0.1f);
            Assert.Empty(host.OwnPins);
            Assert.Equal("Base", WayfinderPlugin.Settings.HiddenCategories.Value);

            PressToggle(host);
            Click(host, "Use Wayfinder Names");
            host.Run(0.1f);
            // With no override configured, plugin names turn "$enemy_eikthyr" into "Eikthyr".
            Assert.Equal("Eikthyr", boss.m_name);
            Click(host, "Vanilla Names");
            host.Run(0.1f);
            Assert.Equal("$enemy_eikthyr", boss.m_name);
        }

        /// <summary>
        /// At most MaxTrackedPins pins track, each in its own slot colour with a beam. Lowering the
        /// limit untracks the extra pin, and stopping the last one removes every beam.
        /// </summary>
        [Fact]
        public void TrackedPinsGetTheirOwnColourAndABeamUpToTheLimit()
        {
            using PluginHost host = OpenMap("Tracking.MaxTrackedPins = 2");
            WayfinderPinRecord[] pins = { Pin("Alpha", 10f, 0f), Pin("Bravo", 20f, 0f), Pin("Charlie", 30f, 0f) };
            PressToggle(host);
            foreach (WayfinderPinRecord pin in pins)
            {
                ClickEntry(host, pin.displayName);
                Click(host, "Track Pin");
            }

            // The third request exceeds the limit of 2, so Charlie stays untracked.
            Assert.Equal(new[] { true, true, false }, pins.Select(p => p.tracked));
            Assert.NotEqual(pins[0].trackSlot, pins[1].trackSlot);
            host.Run(0.5f);
            LineRenderer[] beams = Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None);
            // The beam endpoints are read from each LineRenderer's private _positions field.
            Vector3[][] ends = beams.Select(b => (Vector3[])HarmonyLib.AccessTools.Field(typeof(LineRenderer), "_positions").GetValue(b)).ToArray();
            Assert.Equal(new[] { 10f, 20f }, ends.Select(e => e[0].x).OrderBy(x => x));
            // The beams start at the tracked pins' x (10 and 20) and rise between 110 and 130
            // units.
            Assert.InRange(ends[0][1].y - ends[0][0].y, 110f, 130f);

            // A lower limit untracks the second pin and takes its map overlay away.
            WayfinderPlugin.Settings.MaxTrackedPins.Value = 1;
            host.Run(0.5f);
            // With a limit of 1, Bravo, the second pin, is untracked and only one waypoint overlay
            // remains.
            Assert.False(pins[1].tracked);
            Assert.Single(host.OwnPins, p => p.m_icon != null && p.m_icon.name == "Wayfinder Active Waypoint");
            ClickEntry(host, "Alpha");
            Click(host, "Stop Tracking");
            host.Run(0.5f);
            Assert.Empty(Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None));
        }

        /// <summary>
        /// With the player at the origin, a tracked pin straight ahead is drawn at screen centre,
        /// and one behind is held 250 to 360 px off centre with its distance shown. Turning
        /// clamping off drops it.
        /// </summary>
        [Fact]
        public void TheCompassShowsCardinalsAndTrackedPinsAtTheirBearingAndHoldsThoseBehindAtTheEdge()
        {
            using PluginHost host = new PluginHost().World();
            host.Run(1.1f);
            WayfinderPlugin.PinManager.SetTracked(Pin("Ahead", 0f, 50f).id, true);
            WayfinderPlugin.PinManager.SetTracked(Pin("Behind", 0f, -80f).id, true);
            host.Run(0.5f);

            // The horizontal centre of the first label with the given text.
            float Centre(string text) => Host.Drawn.Where(c => c.Kind == "Label" && c.Text == text).Select(c => c.Rect.Value.x + c.Rect.Value.width * 0.5f).First();
            Assert.True(Drawn("Texture", "Wayfinder HQ Cardinal N"));
            // Ahead at (0, 50) is centred within 4 px.
            Assert.InRange(Centre("Ahead"), Screen.width * 0.5f - 4f, Screen.width * 0.5f + 4f);
            Assert.InRange(System.Math.Abs(Centre("Behind") - Screen.width * 0.5f), 250f, 360f);
            // Behind at (0, -80) is 80 m from the origin.
            Assert.Contains(Host.Drawn, c => c.Kind == "Label" && c.Text.Contains("80m"));

            WayfinderPlugin.Settings.CompassClampOffscreenTracked.Value = false;
            host.Run(0.1f);
            Assert.False(Drawn("Label", "Behind"));
        }

        /// <summary>
        /// With the window open on the large map, the plugin swallows game buttons, player input,
        /// scroll and clicks over the window. Disabled or closed, it passes them all through.
        /// </summary>
        [Fact]
        public void InputIsCapturedOnlyWhileTheWindowIsOpenOnTheLargeMap()
        {
            using PluginHost host = OpenMap();
            // Jump is pressed and the scroll wheel reads 1, as the game would see them.
            ZInput.s_buttonsDown.Add("Jump");
            ZInput.s_scrollWheel = 1f;
            Assert.True(ZInput.GetButtonDown("Jump") && host.Player.TakeInput());

            PressToggle(host);
            // While the window is open, GetButtonDown and TakeInput both report false.
            Assert.False(ZInput.GetButtonDown("Jump"));
            Assert.False(host.Player.TakeInput());

            // A click over the window does not reach the map; elsewhere it does.
            Minimap.PinData mine = host.Map.AddPin(new Vector3(0f, 0f, 0f), Minimap.PinType.Icon0, "Mine", true, false);
            Rect window = Host.Drawn.First(c => c.Kind == "Window").Rect.Value;
            // GUI y runs from the top and mouse y from the bottom, so this puts the mouse 10 px
            // inside the window's top-left corner.
            Input.mousePosition = new Vector3(window.x + 10f, Screen.height - window.y - 10f, 0f);
            Assert.Equal(0f, ZInput.GetMouseScrollWheel());
            host.Map.OnMapLeftClick();
            // The click over the window never reaches the map, so the Mine pin stays unchecked.
            Assert.False(mine.m_checked);

            // Disabled, the plugin leaves every click and the scroll to the map, where the window stood too.
            WayfinderPlugin.Settings.Enabled.Value = false;
            host.Run(0.1f);
            host.Map.OnMapMiddleClick();
            host.Map.OnMapDblClick();
            Assert.Equal(1f, ZInput.GetMouseScrollWheel());
            // With the plugin disabled, the middle click adds a Ping and the double-click adds an
            // Icon0 pin after Mine.
            Assert.Equal(new[] { Minimap.PinType.Icon0, Minimap.PinType.Ping, Minimap.PinType.Icon0 }, host.Map.GetPins().Select(p => p.m_type).Where(t => t != Minimap.PinType.Icon3));
            WayfinderPlugin.Settings.Enabled.Value = true;

            PressToggle(host);
            // Once the window is closed, buttons and player input flow again.
            Assert.True(ZInput.GetButtonDown("Jump") && host.Player.TakeInput());
            Input.mousePosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            host.Map.OnMapLeftClick();
            // A click away from the window reaches the map and checks the Mine pin.
            Assert.True(mine.m_checked);
            // Resets the static scroll value, so later tests do not inherit it.
            ZInput.s_scrollWheel = 0f;
        }
    }
}
