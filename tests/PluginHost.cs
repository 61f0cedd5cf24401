/*
 * Runs the plugin the way the mod loader would inside a test. Each host gets a fresh temp config
 * folder, optional settings are written as an INI-style file before the plugin component is added,
 * and console output is captured for log checks. World() builds the game objects a world needs.
 * Frames and drawing go through the static Host, which the constructor and Dispose both clear.
 * Because that state is shared, the assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalneMex.Wayfinder.Tests
{
    /// <summary>
    /// Hosts the plugin as the loader and the game do: a config folder of its own, the plugin added
    /// to a GameObject, a world in the game stand-in, and frames.
    /// </summary>
    internal sealed class PluginHost : IDisposable
    {
        /// <summary>
        /// A dashless GUID keeps each host's folder unique under the temp directory.
        /// </summary>
        internal readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "wayfinder-tests", Guid.NewGuid().ToString("N"));
        private readonly StringWriter _console = new StringWriter();
        /// <summary>
        /// Saved so that Dispose can restore the console after redirecting it.
        /// </summary>
        private readonly TextWriter _consoleBefore = Console.Out;
        internal GameObject Manager;
        internal ObjectDB Items;
        internal Player Player;

        /// <summary>Settings written to the config file before the plugin loads, as "Section.Key = value".</summary>
        internal PluginHost(params string[] settings)
        {
            // Clears shared frame, drawing and button state left by an earlier test before the
            // plugin loads.
            Host.Clear();
            ZInput.s_buttonsDown.Clear();
            Localization.instance = new Localization();
            Directory.CreateDirectory(ConfigFolder);
            // Points the loader's config path at the temp folder, so ConfigPath and the plugin's
            // world files land there.
            Paths.ConfigPath = ConfigFolder;
            if (settings.Length > 0)
            {
                // Groups entries by the text before their first dot and writes a section header
                // and then each entry without its prefix. For example,
                // "Pins.PersistenceFlushInterval = 1" becomes "[Pins]" followed by
                // "PersistenceFlushInterval = 1".
                File.WriteAllLines(ConfigPath, settings.GroupBy(s => s.Split('.')[0]).SelectMany(g => new[] { "[" + g.Key + "]" }.Concat(g.Select(s => s.Substring(g.Key.Length + 1)))));
            }

            // Redirected before Load, so the plugin's load messages reach Log.
            Console.SetOut(_console);
            Load();
        }

        internal string ConfigPath => Path.Combine(ConfigFolder, WayfinderPlugin.PluginGuid + ".cfg");

        internal Minimap Map => Minimap.instance;

        internal void Load()
        {
            // Adding the component starts the plugin. Load can run again after Unload to simulate
            // a second game run.
            Manager = new GameObject("BepInEx_Manager");
            Manager.AddComponent<WayfinderPlugin>();
        }

        /// <summary>Unloads the plugin as the game's exit does: OnDestroy saves and unpatches.</summary>
        internal void Unload()
        {
            Object.Destroy(Manager);
        }

        /// <summary>A world with its network, items, local player at the origin and map.</summary>
        internal PluginHost World(long uid = 1001L, string name = "Test")
        {
            // ZNet carries the world UID and name, ObjectDB the item registry, and Player is set
            // as the local player. A Minimap is created, and one item is registered.
            GameObject main = new GameObject("_GameMain");
            ZNet net = main.AddComponent<ZNet>();
            net.m_worldUID = uid;
            net.m_worldName = name;
            main.AddComponent<ZNetScene>();
            Items = main.AddComponent<ObjectDB>();
            Player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = Player;
            new GameObject("_Map").AddComponent<Minimap>();
            Item("Wood", "$item_wood");
            return this;
        }

        internal GameObject Item(string prefabName, string displayName)
        {
            // An inactive prefab with an ItemDrop whose display name and single 8x8 sprite (named
            // "<prefab> icon") are set. It needs World() first, because Items is assigned there.
            GameObject item = new GameObject(prefabName);
            ItemDrop drop = item.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = displayName;
            Sprite icon = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0f, 0f, 8f, 8f), Vector2.zero, 100f);
            icon.name = prefabName + " icon";
            drop.m_itemData.m_shared.m_icons = new[] { icon };
            item.SetActive(false);
            Items.m_items.Add(item);
            // Rebuilds the item registers after the add, so the new item is registered.
            Items.UpdateRegisters();
            return item;
        }

        /// <summary>
        /// A named object at (x, 0, z), with a Collider unless collider is false.
        /// </summary>
        internal static GameObject Thing(string name, float x, float z, bool collider = true)
        {
            GameObject thing = new GameObject(name);
            thing.transform.position = new Vector3(x, 0f, z);
            if (collider) thing.AddComponent<Collider>();
            return thing;
        }

        internal void Run(float seconds) => Host.RunFor(seconds);

        internal static Pins.WayfinderPinRecord[] Records(Pins.WayfinderPinCategory category) => WayfinderPlugin.Pins.Records.Where(r => r.category == category).ToArray();

        /// <summary>
        /// Icon3 is the pin type the plugin's pins use, so this filters the map's list down to
        /// them.
        /// </summary>
        internal List<Minimap.PinData> OwnPins => Map.GetPins().Where(p => p.m_type == Minimap.PinType.Icon3).ToList();

        internal List<string> Labels()
        {
            // One frame runs first, so the list reflects the current map mode and settings.
            Host.RunFrame();
            return Host.Drawn.Where(c => c.Kind == "Label").Select(c => c.Text).ToList();
        }

        /// <summary>What the plugin logged to the console, without the logger's "[Level: Source] " prefix.</summary>
        internal List<string> Log => _console.ToString().Split(Environment.NewLine).Where(l => l.StartsWith("[")).Select(l => l.Substring(l.IndexOf("] ") + 2)).ToList();

        public void Dispose()
        {
            // Unloads the plugin if the test has not, so OnDestroy saves and unpatches before the
            // folder is deleted.
            if (Manager != null) Unload();
            Console.SetOut(_consoleBefore);
            Host.Clear();
            try
            {
                // An IOException here is swallowed, so a folder that cannot be deleted does not
                // fail the test.
                Directory.Delete(ConfigFolder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
