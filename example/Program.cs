// The start: does the host's part and no more. It points the loader's config folder at a folder of
// its own, adds the plugin to a GameObject as the loader does, sets up a small world in the game
// stand-in, runs frames and prints what the plugin logged and what the map shows.
using System;
using System.IO;
using BepInEx;
using CalneMex.Wayfinder;
using UnityEngine;
using Object = UnityEngine.Object;

string configFolder = Path.Combine(Path.GetTempPath(), "wayfinder-example");
if (Directory.Exists(configFolder)) Directory.Delete(configFolder, true);
Paths.ConfigPath = configFolder;

GameObject manager = new GameObject("BepInEx_Manager");
manager.AddComponent<WayfinderPlugin>();

// The world: its network, the local player, the map and the items.
GameObject world = new GameObject("_GameMain");
ZNet net = world.AddComponent<ZNet>();
net.m_worldUID = 424242L;
net.m_worldName = "Example";
world.AddComponent<ZNetScene>();
ObjectDB objectDb = world.AddComponent<ObjectDB>();
GameObject raspberry = Item("Raspberry", "$item_raspberries");
GameObject copperOre = Item("CopperOre", "$item_copperore");
objectDb.UpdateRegisters();
Localization.instance.m_translations["item_raspberries"] = "Raspberries";
Localization.instance.m_translations["item_copperore"] = "Copper ore";

GameObject playerObject = new GameObject("Player");
Player.m_localPlayer = playerObject.AddComponent<Player>();
new GameObject("_Map").AddComponent<Minimap>();

// Things to discover near the player.
GameObject bush = Thing("RaspberryBush", new Vector3(12f, 0f, 8f));
bush.AddComponent<Pickable>().m_itemPrefab = raspberry;
GameObject deposit = Thing("rock4_copper", new Vector3(-20f, 0f, 15f));
deposit.AddComponent<MineRock5>().m_dropItems.m_drops.Add(new DropTable.DropData { m_item = copperOre });
Thing("Crypt2", new Vector3(30f, 0f, -25f)).AddComponent<Location>();

Host.RunFor(8f);

Console.WriteLine();
Console.WriteLine("Pins on the map:");
Minimap.instance.SetMapMode(Minimap.MapMode.Large);
Host.RunFrame();
foreach (Minimap.PinData pin in Minimap.instance.GetPins())
{
    Console.WriteLine("  " + pin.m_type + " at " + pin.m_pos + " icon=" + (pin.m_icon != null ? pin.m_icon.name : "-") + " colour=" + pin.m_color);
}

Console.WriteLine("Labels on the large map:");
foreach (DrawnControl control in Host.Drawn)
{
    if (control.Kind == "Label") Console.WriteLine("  " + control.Text);
}

Object.Destroy(manager);
Console.WriteLine("World pin file: " + string.Join(", ", Directory.GetFiles(configFolder, "*.wfd", SearchOption.AllDirectories)));

static GameObject Item(string prefabName, string token)
{
    GameObject item = new GameObject(prefabName);
    ItemDrop drop = item.AddComponent<ItemDrop>();
    drop.m_itemData.m_shared.m_name = token;
    Sprite icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), Vector2.zero, 100f);
    icon.name = prefabName + " icon";
    drop.m_itemData.m_shared.m_icons = new[] { icon };
    ObjectDB.instance.m_items.Add(item);
    item.SetActive(false);
    return item;
}

static GameObject Thing(string name, Vector3 position)
{
    GameObject thing = new GameObject(name);
    thing.transform.position = position;
    thing.AddComponent<Collider>();
    return thing;
}
