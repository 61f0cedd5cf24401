/*
 * Loads the plugin once and checks the config file the settings binding writes, the load messages
 * in the captured log and that each listed game method carries a Harmony patch. Unloading must
 * then leave no patch registered under the plugin's GUID.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace CalneMex.Wayfinder.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadsBindsSettingsAndPatchesTheGame()
        {
            using PluginHost host = new PluginHost();

            string config = File.ReadAllText(host.ConfigPath);
            Assert.Contains("Enabled = True", config);
            Assert.Contains("PinManagerToggleKey = F7", config);
            // Within the Interface section (no "[" in between), the radius description must
            // precede NearbyDiscoveryListRadius with its default of 300.
            Assert.Matches(@"\[Interface\][^\[]*# Metres round the player within which the pin manager's Pins list[^\[]*NearbyDiscoveryListRadius = 300", config);
            Assert.Contains("Ari's Wayfinder 1.1.1 loaded.", host.Log);
            string hooks = host.Log.Single(l => l.Contains("input hooks installed"));
            // The hooks message must not report that zero hooks were installed.
            Assert.DoesNotContain("installed: 0.", hooks);

            // Every patch class takes effect on the game stand-in.
            string[] patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
            foreach (string target in new[] { "Minimap.Start", "Minimap.Update", "Minimap.UpdatePins", "Minimap.RemovePin", "Minimap.OnMapRightClick", "Minimap.UpdateExplore",
                "ObjectDB.UpdateRegisters", "TeleportWorld.SetText", "TeleportWorld.Awake", "Pickable.Interact", "MineRock.Damage", "MineRock5.Damage", "Destructible.Damage",
                "WearNTear.Damage", "WearNTear.Destroy", "TombStone.Awake", "TombStone.Setup", "Location.Awake", "Location.OnDestroy", "SpawnArea.Awake", "Trader.Start",
                "Ship.OnEnable", "Ship.OnDisable", "Vagon.Awake", "Vagon.OnDestroy", "ZNetScene.Destroy", "ZInput.GetMouseScrollWheel", "ZInput.GetButtonDown", "Player.TakeInput" })
            {
                Assert.Contains(target, patched);
            }

            host.Unload();
            // Owner-based check: unloading removed every patch registered under the plugin's GUID.
            Assert.False(Harmony.HasAnyPatches(WayfinderPlugin.PluginGuid));
        }
    }
}
