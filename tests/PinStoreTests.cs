/*
 * Tests the per-world pin file, kept under the config folder's NorthwindWayfinder/worlds directory
 * and named by world UID. The tests cover saving after the flush interval, unloading when the
 * world's ZNet is destroyed, reloading on a later run, setting an unreadable file aside and
 * importing suppressions from the older .json file.
 */
using System.IO;
using System.Linq;
using CalneMex.Wayfinder.Pins;
using UnityEngine;
using Xunit;

namespace CalneMex.Wayfinder.Tests
{
    /// <summary>The world pin store: load, save, unload and recovery of a world's pin file.</summary>
    public class PinStoreTests
    {
        /// <summary>
        /// For example, uid 1001 gives &lt;ConfigFolder&gt;/NorthwindWayfinder/worlds/1001.wfd.
        /// </summary>
        private static string WorldFile(PluginHost host, long uid, string extension = ".wfd") => Path.Combine(host.ConfigFolder, "NorthwindWayfinder", "worlds", uid + extension);

        [Fact]
        public void SavesAWorldsPinsAndLoadsThemOnTheNextRun()
        {
            using PluginHost host = new PluginHost("Pins.PersistenceFlushInterval = 1").World();
            host.Run(1.1f);
            WayfinderPlugin.PinManager.CreateManualPin("Home", WayfinderPinCategory.Base, new Vector3(5f, 0f, 5f), "wayfinder:custom");
            host.Run(2.5f);
            // The file stores names as Base64 of their UTF-8 bytes, so the test looks for that
            // encoding of "Home".
            Assert.Contains(System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Home")), File.ReadAllText(WorldFile(host, 1001L)));

            // Leaving the world unloads its pins.
            Object.Destroy(ZNet.instance.gameObject);
            host.Run(1.1f);
            Assert.Equal(0L, WayfinderPlugin.Pins.WorldUid);
            Assert.Empty(WayfinderPlugin.Pins.Records);

            // A second run of the same world gets them back; the exit saves the rename.
            host.World();
            host.Run(1.1f);
            WayfinderPinRecord home = WayfinderPlugin.Pins.Records.Single();
            WayfinderPlugin.PinManager.Rename(home.id, "Hearth");
            // No frame runs between the rename and Unload, so "Hearth" after reloading shows that
            // the exit itself saved it.
            host.Unload();
            host.Load();
            host.Run(1.1f);
            Assert.Equal("Hearth", WayfinderPlugin.Pins.Records.Single().displayName);
        }

        [Fact]
        public void KeepsAnUnreadableFileAsideAndStartsTheWorldEmpty()
        {
            using PluginHost host = new PluginHost();
            Directory.CreateDirectory(Path.GetDirectoryName(WorldFile(host, 1001L)));
            File.WriteAllText(WorldFile(host, 1001L), "not a pin file");
            host.World();
            host.Run(1.1f);

            Assert.Equal(1001L, WayfinderPlugin.Pins.WorldUid);
            Assert.Empty(WayfinderPlugin.Pins.Records);
            // The unreadable content survives in exactly one file named 1001.wfd.corrupt-<suffix>,
            // while the world still loads with UID 1001 and no records.
            string kept = Directory.GetFiles(Path.GetDirectoryName(WorldFile(host, 1001L)), "1001.wfd.corrupt-*").Single();
            Assert.Equal("not a pin file", File.ReadAllText(kept));
        }

        [Fact]
        public void ImportsTheLegacyJsonSuppressions()
        {
            using PluginHost host = new PluginHost();
            Directory.CreateDirectory(Path.GetDirectoryName(WorldFile(host, 1001L)));
            // The legacy file lists one suppressed location key. Of the two Crypt locations only
            // Crypt3, at x = -10, becomes a record.
            File.WriteAllText(WorldFile(host, 1001L, ".json"), "{\"worldUid\":1001,\"suppressedKeys\":[\"location:Crypt2@100:0:100\"]}");
            PluginHost.Thing("Crypt2", 10f, 10f).AddComponent<Location>();
            PluginHost.Thing("Crypt3", -10f, -10f).AddComponent<Location>();
            host.World();
            host.Run(3f);

            Assert.Equal(-10f, WayfinderPlugin.Pins.Records.Single().x);
        }
    }
}
