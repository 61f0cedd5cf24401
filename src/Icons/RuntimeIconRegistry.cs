/*
 * Builds a searchable catalogue of icon sprites from the game's item database and from icon images
 * embedded in this assembly, then answers lookups and ranked searches against it. Build must run
 * first: it clears and refills every lookup table on each call. It walks the ObjectDB items and
 * then appends the embedded icons, which are decoded only once and then reused. Every lookup path
 * reduces names with Normalize before comparing. The lookups are TryGet and TryGetItem, the
 * best-match finders for items, creature trophies and boss trophies, and the category-filtered
 * Search used by a picker.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using CalneMex.Wayfinder.Core;
using UnityEngine;

namespace CalneMex.Wayfinder.Icons
{
    internal sealed class RuntimeIconRegistry
    {
        /// <summary>
        /// Only used for warnings and the optional build summary.
        /// </summary>
        private readonly ManualLogSource _log;
        /// <summary>
        /// May be null; Build checks for null before reading the logging switches.
        /// </summary>
        private readonly WayfinderConfig _config;

        /// <summary>
        /// Keyed by "item:&lt;prefab&gt;" for game items and by "wayfinder:&lt;name&gt;" for
        /// embedded icons, so TryGet reaches both kinds; lookups ignore case.
        /// </summary>
        private readonly Dictionary<string, WayfinderIconEntry> _byKey =
            new Dictionary<string, WayfinderIconEntry>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds only game items, never embedded icons, so TryGetItem and FindByPrefab cannot
        /// return an embedded icon even though those entries store their key as PrefabName.
        /// </summary>
        private readonly Dictionary<string, WayfinderIconEntry> _byPrefab =
            new Dictionary<string, WayfinderIconEntry>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Game items in ObjectDB order, followed by embedded icons in registration order; search
        /// and best-match scans walk this list.
        /// </summary>
        private readonly List<WayfinderIconEntry> _all = new List<WayfinderIconEntry>();
        /// <summary>
        /// Subset of the game items flagged as trophies; embedded icons are never added here.
        /// </summary>
        private readonly List<WayfinderIconEntry> _trophies = new List<WayfinderIconEntry>();
        // Embedded art never changes, so each rebuild reuses the entries made the first time
        // instead of creating textures and sprites that nothing would release.
        private readonly Dictionary<string, WayfinderIconEntry> _embedded =
            new Dictionary<string, WayfinderIconEntry>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set by the first completed Build and never cleared afterwards.
        /// </summary>
        internal bool IsBuilt { get; private set; }
        /// <summary>
        /// Build does not read this flag; it only clears it. Construction and MarkDirty set it.
        /// </summary>
        internal bool IsDirty { get; private set; }

        internal IReadOnlyList<WayfinderIconEntry> All => _all;
        internal IReadOnlyList<WayfinderIconEntry> Trophies => _trophies;

        /// <summary>
        /// The registry starts dirty and empty, so nothing resolves until Build has run once.
        /// </summary>
        internal RuntimeIconRegistry(ManualLogSource log, WayfinderConfig config)
        {
            _log = log;
            _config = config;
            IsDirty = true;
        }

        internal void MarkDirty()
        {
            IsDirty = true;
        }

        /// <summary>
        /// Repopulates all tables from the given database. A null database or item list returns at
        /// once and leaves the previous contents, IsBuilt and IsDirty untouched.
        /// </summary>
        internal void Build(ObjectDB objectDb)
        {
            if (objectDb == null || objectDb.m_items == null)
            {
                return;
            }

            // Clearing first means a rebuild reflects only the current database. The embedded
            // cache is deliberately left alone.
            _byKey.Clear();
            _byPrefab.Clear();
            _all.Clear();
            _trophies.Clear();

            for (int i = 0; i < objectDb.m_items.Count; i++)
            {
                GameObject go = objectDb.m_items[i];
                if (go == null)
                {
                    continue;
                }

                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                {
                    continue;
                }

                Sprite[] icons = drop.m_itemData.m_shared.m_icons;
                // Items without a usable first icon are skipped entirely, so every entry from this
                // loop carries a non-null Sprite at build time.
                if (icons == null || icons.Length == 0 || icons[0] == null)
                {
                    continue;
                }

                string prefabName = go.name ?? string.Empty;
                // Falls back to the prefab name when the shared item has no display token.
                string name = drop.m_itemData.m_shared.m_name ?? prefabName;
                // An item counts as a trophy if its prefab name starts with "Trophy" or its
                // display token contains "trophy", both ignoring case. Either test alone is
                // enough.
                bool isTrophy = prefabName.StartsWith("Trophy", System.StringComparison.OrdinalIgnoreCase)
                                || name.IndexOf("trophy", System.StringComparison.OrdinalIgnoreCase) >= 0;

                WayfinderIconEntry entry = new WayfinderIconEntry
                {
                    Key = "item:" + prefabName,
                    PrefabName = prefabName,
                    RawName = name,
                    Sprite = icons[0],
                    IsTrophy = isTrophy,
                    ItemTypeName = drop.m_itemData.m_shared.m_itemType.ToString()
                };

                // When two items share a prefab name, both stay in _all, but the later one
                // replaces the earlier in both dictionaries.
                _all.Add(entry);
                _byKey[entry.Key] = entry;
                _byPrefab[prefabName] = entry;

                if (isTrophy)
                {
                    _trophies.Add(entry);
                }
            }

            // Embedded icons are registered after the items, so a "wayfinder:" key always maps to
            // the embedded entry. Each is a raw 96×96 RGBA image.
            RegisterEmbeddedRgbaIcon("wayfinder:dungeon", "CalneMex.Wayfinder.Assets.wayfinder_dungeon.rgba", "Wayfinder Dungeon", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:poi", "CalneMex.Wayfinder.Assets.wayfinder_poi.rgba", "Wayfinder POI", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:spawner", "CalneMex.Wayfinder.Assets.wayfinder_spawner.rgba", "Wayfinder Spawner", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:structure", "CalneMex.Wayfinder.Assets.wayfinder_structure.rgba", "Wayfinder Structure", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:runestone", "CalneMex.Wayfinder.Assets.wayfinder_runestone.rgba", "Wayfinder Runestone", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:outpost", "CalneMex.Wayfinder.Assets.wayfinder_outpost.rgba", "Wayfinder Outpost", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:farm", "CalneMex.Wayfinder.Assets.wayfinder_farm.rgba", "Wayfinder Farm", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:dock", "CalneMex.Wayfinder.Assets.wayfinder_dock.rgba", "Wayfinder Dock", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:road", "CalneMex.Wayfinder.Assets.wayfinder_road.rgba", "Wayfinder Road", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:bridge", "CalneMex.Wayfinder.Assets.wayfinder_bridge.rgba", "Wayfinder Bridge", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:camp", "CalneMex.Wayfinder.Assets.wayfinder_camp.rgba", "Wayfinder Camp", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:storage", "CalneMex.Wayfinder.Assets.wayfinder_storage.rgba", "Wayfinder Storage", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:portal", "CalneMex.Wayfinder.Assets.wayfinder_portal.rgba", "Wayfinder Portal", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:vehicle", "CalneMex.Wayfinder.Assets.wayfinder_vehicle.rgba", "Wayfinder Vehicle", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:boat", "CalneMex.Wayfinder.Assets.wayfinder_boat.rgba", "Wayfinder Boat", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:cart", "CalneMex.Wayfinder.Assets.wayfinder_cart.rgba", "Wayfinder Cart", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:trader", "CalneMex.Wayfinder.Assets.wayfinder_trader.rgba", "Wayfinder Trader", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:habitat", "CalneMex.Wayfinder.Assets.wayfinder_habitat.rgba", "Wayfinder Habitat", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:sighting", "CalneMex.Wayfinder.Assets.wayfinder_sighting.rgba", "Wayfinder Sighting", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:creature", "CalneMex.Wayfinder.Assets.wayfinder_creature.rgba", "Wayfinder Creature", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:danger", "CalneMex.Wayfinder.Assets.wayfinder_danger.rgba", "Wayfinder Danger", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:gravestone", "CalneMex.Wayfinder.Assets.wayfinder_gravestone.rgba", "Wayfinder Gravestone", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:custom", "CalneMex.Wayfinder.Assets.wayfinder_custom.rgba", "Wayfinder Custom", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:resource", "CalneMex.Wayfinder.Assets.wayfinder_resource.rgba", "Wayfinder Resource", 96, 96);
            RegisterEmbeddedRgbaIcon("wayfinder:active_waypoint", "CalneMex.Wayfinder.Assets.wayfinder_active_waypoint.rgba", "Wayfinder Active Waypoint", 96, 96);

            // These flags are set even if some embedded icons failed to load; those icons are
            // simply absent.
            IsBuilt = true;
            IsDirty = false;

            // The summary is logged only when both debug and verbose runtime logging are on.
            if (_config != null && _config.DebugLogging.Value && _config.VerboseRuntimeLogging.Value)
            {
                _log.LogInfo("Wayfinder runtime icon registry built: " + _all.Count + " icons total, "
                             + _trophies.Count + " trophy candidates (including embedded Wayfinder UI icons).");
            }
        }

        /// <summary>
        /// Looks up by full key, such as "item:Wood" or "wayfinder:portal", ignoring case. It
        /// returns false for null or empty keys, unknown keys, or entries without a sprite.
        /// </summary>
        internal bool TryGet(string key, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            WayfinderIconEntry entry;
            if (_byKey.TryGetValue(key, out entry) && entry.Sprite != null)
            {
                sprite = entry.Sprite;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Like TryGet, but takes a bare prefab name and searches game items only.
        /// </summary>
        internal bool TryGetItem(string prefabName, out Sprite sprite)
        {
            sprite = null;
            WayfinderIconEntry entry;
            if (!string.IsNullOrEmpty(prefabName) && _byPrefab.TryGetValue(prefabName, out entry) && entry.Sprite != null)
            {
                sprite = entry.Sprite;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Adds one embedded icon under the given key, decoding it only the first time. A missing
        /// resource, a wrong byte count or any exception is logged as a warning and the icon is
        /// skipped. Failed icons are not cached, so the next Build tries them again.
        /// </summary>
        private void RegisterEmbeddedRgbaIcon(string key, string resourceName, string displayName, int width, int height)
        {
            WayfinderIconEntry cached;
            // On later builds the cached entry is put back into the freshly cleared tables,
            // reusing the same texture and sprite.
            if (_embedded.TryGetValue(key, out cached))
            {
                _byKey[key] = cached;
                _all.Add(cached);
                return;
            }

            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        _log.LogWarning("Embedded Wayfinder icon was not found: " + resourceName);
                        return;
                    }

                    // With 96×96 this is 96·96·4 = 36864 bytes. The checked multiplication turns
                    // an overflow into an exception, which the catch below logs.
                    int expected = checked(width * height * 4);
                    byte[] rgba = new byte[expected];
                    int read = 0;
                    // A single Read may return fewer bytes than requested, so reading loops until
                    // the buffer is full or the stream ends. Any bytes after the expected length
                    // are never read.
                    while (read < rgba.Length)
                    {
                        int n = stream.Read(rgba, read, rgba.Length - read);
                        if (n <= 0)
                        {
                            break;
                        }

                        read += n;
                    }

                    // A resource shorter than width·height·4 bytes is rejected rather than shown
                    // as a partly blank image.
                    if (read != expected)
                    {
                        _log.LogWarning("Embedded Wayfinder icon had unexpected RGBA byte length: " + resourceName);
                        return;
                    }

                    Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                    texture.name = displayName + " Texture";
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;

                    Color32[] pixels = new Color32[width * height];
                    for (int y = 0; y < height; y++)
                    {
                        int srcRow = y * width * 4;
                        // The resource rows run top to bottom, but SetPixels32 fills from the
                        // bottom row up. Source row 0 therefore goes to texture row 95 and row 95
                        // to row 0, which keeps the image upright.
                        int dstRow = (height - 1 - y) * width;
                        for (int x = 0; x < width; x++)
                        {
                            int s = srcRow + x * 4;
                            pixels[dstRow + x] = new Color32(rgba[s], rgba[s + 1], rgba[s + 2], rgba[s + 3]);
                        }
                    }

                    texture.SetPixels32(pixels);
                    texture.Apply(false, false);

                    // The sprite covers the whole texture, pivots at its centre and uses 100
                    // pixels per unit.
                    Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                    sprite.name = displayName;

                    WayfinderIconEntry entry = new WayfinderIconEntry
                    {
                        Key = key,
                        PrefabName = key,
                        RawName = displayName,
                        Sprite = sprite,
                        IsTrophy = false,
                        ItemTypeName = "Wayfinder"
                    };

                    _byKey[key] = entry;
                    _all.Add(entry);
                    // The entry is cached only after it has been built completely.
                    _embedded[key] = entry;
                }
            }
            catch (System.Exception ex)
            {
                _log.LogWarning("Could not load embedded Wayfinder icon " + resourceName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the best non-trophy entry for a list of name candidates, or null. An exact
        /// prefab match on any candidate, checked in the given order, wins outright. Otherwise
        /// every non-trophy entry in _all is scored against each candidate separately, and the
        /// single highest entry/candidate score wins.
        /// </summary>
        internal WayfinderIconEntry FindBestItem(params string[] candidates)
        {
            if (candidates == null || candidates.Length == 0)
            {
                return null;
            }

            // Exact prefab match wins first.
            for (int i = 0; i < candidates.Length; i++)
            {
                string candidate = candidates[i];
                WayfinderIconEntry exact;
                // This exact pass uses _byPrefab, so only game items qualify here. Embedded icons
                // can still win in the scored pass below.
                if (!string.IsNullOrEmpty(candidate) && _byPrefab.TryGetValue(candidate, out exact) && exact != null && exact.Sprite != null)
                {
                    return exact;
                }
            }

            // Fallback: search raw names and normalized names.
            WayfinderIconEntry best = null;
            int bestScore = int.MinValue;

            for (int i = 0; i < _all.Count; i++)
            {
                WayfinderIconEntry entry = _all[i];
                // Trophies are never offered as item icons.
                if (entry == null || entry.Sprite == null || entry.IsTrophy)
                {
                    continue;
                }

                string prefab = Normalize(entry.PrefabName);
                string raw = Normalize(entry.RawName);
                string local = string.Empty;

                // Localization failures are ignored; the localized name just stays empty and
                // cannot score.
                try
                {
                    if (Localization.instance != null && !string.IsNullOrEmpty(entry.RawName))
                    {
                        local = Normalize(Localization.instance.Localize(entry.RawName));
                    }
                }
                catch
                {
                }

                // Scores are not added across candidates. Each candidate is judged on its own, and
                // ties keep the entry found first because the comparison is strictly greater.
                for (int c = 0; c < candidates.Length; c++)
                {
                    string candidate = Normalize(candidates[c]);
                    if (string.IsNullOrEmpty(candidate))
                    {
                        continue;
                    }

                    // Traced on prefabs alone for candidate "spear": prefab "Spear" scores 2000 +
                    // 705 + 305 = 3010, while "SpearBronze" scores only 305 from the contains
                    // check. An entry matching on all three names can collect up to 5700 plus
                    // three times the candidate length.
                    int score = 0;
                    // Direct exact-name matches must beat generic substring matches.
                    // Example: while looking for a spear, Prefab=Spear should never
                    // lose to SpearBronze from loaded mods.
                    if (prefab == candidate) score += 2000;
                    if (local == candidate) score += 1900;
                    if (raw == candidate) score += 1800;

                    // Strong word-boundary preference: Spear -> Spear, not SpearBronze.
                    if (prefab.EndsWith(candidate, System.StringComparison.Ordinal)) score += 700 + candidate.Length;
                    if (local.EndsWith(candidate, System.StringComparison.Ordinal)) score += 650 + candidate.Length;
                    if (raw.EndsWith(candidate, System.StringComparison.Ordinal)) score += 600 + candidate.Length;

                    // Weaker contains matches only matter when there is no better exact/boundary match.
                    if (prefab.Contains(candidate)) score += 300 + candidate.Length;
                    if (local.Contains(candidate)) score += 280 + candidate.Length;
                    if (raw.Contains(candidate)) score += 260 + candidate.Length;

                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = entry;
                    }
                }
            }

            // bestScore starts at int.MinValue, so an entry scoring 0 can be held as best. This
            // check turns "nothing matched" into null.
            return bestScore > 0 ? best : null;
        }

        /// <summary>
        /// Returns the key of the FindBestItem result, or an empty string when nothing matches.
        /// </summary>
        internal string FindBestItemKey(params string[] candidates)
        {
            WayfinderIconEntry entry = FindBestItem(candidates);
            return entry != null ? entry.Key : string.Empty;
        }

        /// <summary>
        /// Maps a creature prefab name to a trophy entry. A few name patterns map straight to fixed
        /// trophies first, and anything else goes to the general trophy scorer. Each mapping only
        /// applies if that trophy prefab exists in the current build; otherwise the scorer is used.
        /// </summary>
        internal WayfinderIconEntry FindBestTrophy(string creaturePrefabName)
        {
            if (!string.IsNullOrEmpty(creaturePrefabName))
            {
                string creature = Normalize(creaturePrefabName);

                // Explicit high-confidence boss transformations. These cover base-game
                // spawns such as SummonedTroll, which should reuse TrophyFrostTroll.
                if (creature == "troll" || creature.Contains("summonedtroll") || creature.Contains("trollclone"))
                {
                    WayfinderIconEntry troll = FindByPrefab("TrophyFrostTroll");
                    if (troll != null) return troll;
                }
                // Any name containing "greyling" gets the greydwarf trophy.
                if (creature.Contains("greyling"))
                {
                    WayfinderIconEntry shaman = FindByPrefab("TrophyGreydwarf");
                    if (shaman != null) return shaman;
                }
                // "golem" must match exactly, while "stonegolem" may appear anywhere in the name.
                if (creature.Contains("stonegolem") || creature == "golem")
                {
                    WayfinderIconEntry golem = FindByPrefab("TrophySGolem");
                    if (golem != null) return golem;
                }
                if (creature.Contains("greydwarfbrute"))
                {
                    WayfinderIconEntry brute = FindByPrefab("TrophyGreydwarfBrute");
                    if (brute != null) return brute;
                }
            }

            // A null or empty name reaches this call and returns null there.
            return FindBestTrophyInternal(creaturePrefabName, true);
        }

        /// <summary>
        /// Resolves a boss pin's label to a boss trophy. Both the localized text and the original
        /// token are checked for known boss names, and the label falls back to trophy scoring if no
        /// known trophy with a sprite is found.
        /// </summary>
        internal WayfinderIconEntry FindBestBossTrophy(string bossPinName)
        {
            if (string.IsNullOrEmpty(bossPinName))
            {
                return null;
            }

            string localized = bossPinName;
            try
            {
                if (Localization.instance != null)
                {
                    localized = Localization.instance.Localize(bossPinName);
                }
            }
            catch
            {
            }

            // Joining both forms lets either the raw token or its translation trigger a match.
            // Normalize removes the separating space.
            string n = Normalize(localized + " " + bossPinName);
            WayfinderIconEntry target = null;

            // The order of checks matters. "dragonqueen" is tested before the plain "queen" test,
            // so it picks the dragon trophy. Any other text containing "queen" falls to the seeker
            // trophy. A label containing "elder" matches before any later check.
            if (n.Contains("eikthyr")) target = FindByPrefab("TrophyEikthyr");
            else if (n.Contains("elder") || n.Contains("gdking")) target = FindByPrefab("TrophyTheElder");
            else if (n.Contains("bonemass")) target = FindByPrefab("TrophyBonemass");
            else if (n.Contains("moder") || n.Contains("dragonqueen")) target = FindByPrefab("TrophyDragonQueen");
            else if (n.Contains("yagluth") || n.Contains("goblinking")) target = FindByPrefab("TrophyGoblinKing");
            else if (n.Contains("queen") || n.Contains("seekerqueen")) target = FindByPrefab("TrophySeekerQueen");
            else if (n.Contains("fader")) target = FindByPrefab("TrophyFader");

            // The fallback scores only the localized text, not the joined string.
            return target != null && target.Sprite != null ? target : FindBestTrophyInternal(localized, true);
        }

        /// <summary>
        /// Uses the Custom category, which is not a case in IsCompatibleWithCategory. Every entry
        /// therefore passes the filter, and every entry gets the same base priority of 100.
        /// </summary>
        internal List<WayfinderIconEntry> Search(string query, int maxResults)
        {
            return Search(query, Pins.WayfinderPinCategory.Custom, maxResults);
        }

        /// <summary>
        /// Returns up to maxResults entries that fit the category and contain the query. Ranking is
        /// by category priority plus name-match bonuses, highest first, with ties ordered by prefab
        /// name ignoring case.
        /// </summary>
        internal List<WayfinderIconEntry> Search(string query, Pins.WayfinderPinCategory category, int maxResults)
        {
            List<ScoredIcon> scored = new List<ScoredIcon>();
            // The empty-registry check comes before any normalizing or localizing work.
            if (_all.Count == 0)
            {
                return new List<WayfinderIconEntry>();
            }

            string needle = Normalize(query ?? string.Empty);
            // Zero or a negative value means a default cap of 40 results.
            int limit = maxResults <= 0 ? 40 : maxResults;

            for (int i = 0; i < _all.Count; i++)
            {
                WayfinderIconEntry entry = _all[i];
                if (entry == null || entry.Sprite == null)
                {
                    continue;
                }

                // The category filter runs before text matching, so an incompatible icon is never
                // returned, however well it matches.
                if (!IsCompatibleWithCategory(entry, category))
                {
                    continue;
                }

                string local = string.Empty;
                try
                {
                    if (Localization.instance != null && !string.IsNullOrEmpty(entry.RawName))
                    {
                        local = Localization.instance.Localize(entry.RawName);
                    }
                }
                catch
                {
                }

                // Tag words are added to the text being searched. A query of "trophy" or "boss"
                // then finds all trophies, and "resource" or "item" finds every non-trophy,
                // including embedded icons.
                string haystack = Normalize((entry.Key ?? string.Empty) + " "
                    + (entry.PrefabName ?? string.Empty) + " "
                    + (entry.RawName ?? string.Empty) + " "
                    + local + " "
                    + (entry.IsTrophy ? " trophy creature enemy boss" : " item resource icon"));

                // An empty query keeps every compatible entry, which is then ordered by category
                // priority alone.
                if (!string.IsNullOrEmpty(needle) && !haystack.Contains(needle))
                {
                    continue;
                }

                // The base priority can be outweighed: a lower-priority entry whose names match
                // the query exactly and as prefixes can gain up to 16800.
                int score = CategoryPriority(entry, category);

                if (!string.IsNullOrEmpty(needle))
                {
                    string prefabLower = Normalize(entry.PrefabName);
                    string rawLower = Normalize(entry.RawName);
                    string localLower = Normalize(local);
                    if (prefabLower == needle) score += 5000;
                    if (localLower == needle) score += 4500;
                    if (rawLower == needle) score += 4000;
                    if (prefabLower.StartsWith(needle, System.StringComparison.Ordinal)) score += 1200;
                    if (localLower.StartsWith(needle, System.StringComparison.Ordinal)) score += 1100;
                    if (rawLower.StartsWith(needle, System.StringComparison.Ordinal)) score += 1000;
                }

                scored.Add(new ScoredIcon { Entry = entry, Score = score });
            }

            // Sorts by descending score, then by prefab name ascending, ignoring case, so equal
            // scores come out in a stable alphabetical order.
            scored.Sort(delegate(ScoredIcon a, ScoredIcon b)
            {
                int compare = b.Score.CompareTo(a.Score);
                if (compare == 0)
                {
                    return string.Compare(a.Entry == null ? string.Empty : a.Entry.PrefabName, b.Entry == null ? string.Empty : b.Entry.PrefabName, System.StringComparison.OrdinalIgnoreCase);
                }

                return compare;
            });

            List<WayfinderIconEntry> result = new List<WayfinderIconEntry>();
            for (int i = 0; i < scored.Count && result.Count < limit; i++)
            {
                result.Add(scored[i].Entry);
            }

            return result;
        }


        /// <summary>
        /// Decides whether an icon may be offered for a pin category. Categories not listed here
        /// accept every entry.
        /// </summary>
        internal bool IsCompatibleWithCategory(WayfinderIconEntry entry, Pins.WayfinderPinCategory category)
        {
            if (entry == null)
            {
                return false;
            }

            // Embedded icons are kept out of keyword matching. For example, "wayfinder:runestone"
            // contains "stone", which would otherwise put it under Base, Road or Bridge.
            bool isWayfinder = !string.IsNullOrEmpty(entry.Key) && entry.Key.StartsWith("wayfinder:", System.StringComparison.OrdinalIgnoreCase);

            switch (category)
            {
                // Only the fixed boss trophies pass here, and no embedded icon does.
                case Pins.WayfinderPinCategory.Boss:
                    return IsBossTrophy(entry);
                case Pins.WayfinderPinCategory.Creature:
                    // The creature-like categories accept their own embedded icon plus any
                    // non-boss trophy.
                    return string.Equals(entry.Key, "wayfinder:creature", System.StringComparison.OrdinalIgnoreCase) || (entry.IsTrophy && !IsBossTrophy(entry));
                case Pins.WayfinderPinCategory.Sighting:
                    return string.Equals(entry.Key, "wayfinder:sighting", System.StringComparison.OrdinalIgnoreCase) || (entry.IsTrophy && !IsBossTrophy(entry));
                case Pins.WayfinderPinCategory.Habitat:
                    return string.Equals(entry.Key, "wayfinder:habitat", System.StringComparison.OrdinalIgnoreCase) || (entry.IsTrophy && !IsBossTrophy(entry));
                case Pins.WayfinderPinCategory.Spawner:
                    return string.Equals(entry.Key, "wayfinder:spawner", System.StringComparison.OrdinalIgnoreCase) || (entry.IsTrophy && !IsBossTrophy(entry));
                // Besides its embedded icon, Resource accepts any non-trophy game item whose item
                // type is not gear, weapons, tools and similar.
                case Pins.WayfinderPinCategory.Resource:
                    return string.Equals(entry.Key, "wayfinder:resource", System.StringComparison.OrdinalIgnoreCase)
                        || (!entry.IsTrophy && !isWayfinder && IsResourceLikeItem(entry));
                // Dungeon pins can only use the embedded dungeon icon.
                case Pins.WayfinderPinCategory.Dungeon:
                    return string.Equals(entry.Key, "wayfinder:dungeon", System.StringComparison.OrdinalIgnoreCase);
                case Pins.WayfinderPinCategory.PointOfInterest:
                    // POIs/runestones should not offer boss trophies, creature trophies,
                    // resources, or unrelated Valheim items as their generic icon.
                    return string.Equals(entry.Key, "wayfinder:structure", System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(entry.Key, "wayfinder:poi", System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(entry.Key, "wayfinder:runestone", System.StringComparison.OrdinalIgnoreCase);

                // From here on, a category accepts its own embedded icon(s) plus any non-trophy
                // game item whose names contain one of the listed words.
                case Pins.WayfinderPinCategory.Vehicle:
                    return string.Equals(entry.Key, "wayfinder:vehicle", System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(entry.Key, "wayfinder:boat", System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(entry.Key, "wayfinder:cart", System.StringComparison.OrdinalIgnoreCase)
                        || (!entry.IsTrophy && !isWayfinder && EntryMatchesAny(entry, "boat", "ship", "raft", "karve", "longship", "drakkar", "cart"));
                case Pins.WayfinderPinCategory.Trader:
                    return string.Equals(entry.Key, "wayfinder:trader", System.StringComparison.OrdinalIgnoreCase)
                        || (!entry.IsTrophy && !isWayfinder && EntryMatchesAny(entry, "coin", "amber", "ruby", "silvernecklace", "gold"));
                case Pins.WayfinderPinCategory.Portal:
                    return string.Equals(entry.Key, "wayfinder:portal", System.StringComparison.OrdinalIgnoreCase)
                        || (!entry.IsTrophy && !isWayfinder && EntryMatchesAny(entry, "portal", "surtlingcore", "greydwarfeye"));
                // Base shares the embedded structure icon with PointOfInterest.
                case Pins.WayfinderPinCategory.Base:
                    return string.Equals(entry.Key, "wayfinder:structure", System.StringComparison.OrdinalIgnoreCase)
                        || (!entry.IsTrophy && !isWayfinder && EntryMatchesAny(entry, "hammer", "wood", "stone", "workbench", "bed", "fire", "chest", "banner"));
                case Pins.WayfinderPinCategory.Outpost:
                    return string.Equals(entry.Key, "wayfinder:outpost", System.StringComparison.OrdinalIgnoreCase)
                        || (!entry.IsTrophy && !isWayfinder && EntryMatchesAny(entry, "tower", "fort", "keep", "banner", "torch", "stone", "wood"));
                case Pins.WayfinderPinCategory.Farm:
                    return string.Equals(entry.Key, "wayfinder:farm", System.StringComparison.OrdinalIgnoreCase)
                        || (!entry.IsTrophy && !isWayfinder && EntryMatchesAny(entry, "seed", "carrot", "turnip", "onion", "barley", "flax", "cultivator", "hoe", "mushroom", "berry", "raspberry", "blueberry"));
                case Pins.WayfinderPinCategory.Dock:
                    return string.Equals(entry.Key, "wayfinder:dock", System.StringComparison.OrdinalIgnoreCase)
                        || (!entry.IsTrophy && !isWayfinder && EntryMatchesAny(entry, "anchor", "boat", "ship", "raft", "karve", "longship", "drakkar", "wood", "iron"));
                case Pins.WayfinderPinCategory.Road:
                    return string.Equals(entry.Key, "wayfinder:road", System.StringComparison.OrdinalIgnoreCase)
                        || (!entry.IsTrophy && !isWayfinder && EntryMatchesAny(entry, "hoe", "stone", "wood", "pickaxe"));
                case Pins.WayfinderPinCategory.Bridge:
                    return string.Equals(entry.Key, "wayfinder:bridge", System.StringComparison.OrdinalIgnoreCase)
                        || (!entry.IsTrophy && !isWayfinder && EntryMatchesAny(entry, "wood", "stone", "iron"));
                case Pins.WayfinderPinCategory.Camp:
                    return string.Equals(entry.Key, "wayfinder:camp", System.StringComparison.OrdinalIgnoreCase)
                        || (!entry.IsTrophy && !isWayfinder && EntryMatchesAny(entry, "fire", "torch", "bed", "wood", "tent", "banner"));
                case Pins.WayfinderPinCategory.Storage:
                    return string.Equals(entry.Key, "wayfinder:storage", System.StringComparison.OrdinalIgnoreCase)
                        || (!entry.IsTrophy && !isWayfinder && EntryMatchesAny(entry, "chest", "crate", "barrel", "box", "coin"));
                case Pins.WayfinderPinCategory.Danger:
                    return string.Equals(entry.Key, "wayfinder:danger", System.StringComparison.OrdinalIgnoreCase)
                        || (entry.IsTrophy && !IsBossTrophy(entry));
                default:
                    return true;
            }
        }



        /// <summary>
        /// True only for trophy entries whose normalized prefab equals one of the seven fixed boss
        /// trophy names. Partial matches don't count.
        /// </summary>
        internal static bool IsBossTrophy(WayfinderIconEntry entry)
        {
            if (entry == null || !entry.IsTrophy)
            {
                return false;
            }

            string prefab = Normalize(entry.PrefabName);
            return prefab == Normalize("TrophyEikthyr")
                || prefab == Normalize("TrophyTheElder")
                || prefab == Normalize("TrophyBonemass")
                || prefab == Normalize("TrophyDragonQueen")
                || prefab == Normalize("TrophyGoblinKing")
                || prefab == Normalize("TrophySeekerQueen")
                || prefab == Normalize("TrophyFader");
        }

        /// <summary>
        /// Filters the Resource picker by the item's type name. Types that mention weapons, armor
        /// pieces, shields, bows, tools, torches, ammo or utility are rejected.
        /// </summary>
        private static bool IsResourceLikeItem(WayfinderIconEntry entry)
        {
            if (entry == null)
            {
                return false;
            }

            // Validate resource choices by loaded ItemData type. Weapons and gear
            // are not resources, so they must not surface in the Resource picker.
            string type = Normalize(entry.ItemTypeName);
            // An entry with no type name is accepted rather than rejected.
            if (string.IsNullOrEmpty(type))
            {
                return true;
            }

            // Substring checks on the normalized enum name. For example, "OneHandedWeapon" becomes
            // "onehandedweapon" and fails on "weapon", while "Material" passes.
            if (type.Contains("weapon") || type.Contains("armor") || type.Contains("helmet") ||
                type.Contains("chest") || type.Contains("legs") || type.Contains("hands") ||
                type.Contains("shoulder") || type.Contains("shield") || type.Contains("bow") ||
                type.Contains("tool") || type.Contains("torch") || type.Contains("ammo") ||
                type.Contains("utility"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True if any needle occurs anywhere in the entry's normalized key, prefab, token or
        /// localized name. Matching is by substring, so "wood" also matches longer names that
        /// merely contain it.
        /// </summary>
        private static bool EntryMatchesAny(WayfinderIconEntry entry, params string[] needles)
        {
            if (entry == null || needles == null || needles.Length == 0)
            {
                return false;
            }

            string local = string.Empty;
            try
            {
                if (Localization.instance != null && !string.IsNullOrEmpty(entry.RawName))
                {
                    local = Localization.instance.Localize(entry.RawName);
                }
            }
            catch
            {
            }

            // Normalize drops the separating spaces, so a needle could match across the boundary
            // between two joined names.
            string haystack = Normalize((entry.Key ?? string.Empty) + " "
                + (entry.PrefabName ?? string.Empty) + " "
                + (entry.RawName ?? string.Empty) + " "
                + local);

            for (int i = 0; i < needles.Length; i++)
            {
                string needle = Normalize(needles[i]);
                if (!string.IsNullOrEmpty(needle) && haystack.Contains(needle))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the base score Search gives an entry for a category. It is 15000 for the
        /// category's own embedded icon, 14000 for the runestone under PointOfInterest, 12000 for a
        /// boss trophy under Boss, 5000 for a trophy under a creature-like category, and 100
        /// otherwise.
        /// </summary>
        private static int CategoryPriority(WayfinderIconEntry entry, Pins.WayfinderPinCategory category)
        {
            if (entry == null)
            {
                return 0;
            }

            string expectedKey = string.Empty;
            switch (category)
            {
                case Pins.WayfinderPinCategory.Resource: expectedKey = "wayfinder:resource"; break;
                case Pins.WayfinderPinCategory.Creature: expectedKey = "wayfinder:creature"; break;
                case Pins.WayfinderPinCategory.Dungeon: expectedKey = "wayfinder:dungeon"; break;
                case Pins.WayfinderPinCategory.PointOfInterest: expectedKey = "wayfinder:structure"; break;
                case Pins.WayfinderPinCategory.Spawner: expectedKey = "wayfinder:spawner"; break;
                case Pins.WayfinderPinCategory.Habitat: expectedKey = "wayfinder:habitat"; break;
                case Pins.WayfinderPinCategory.Sighting: expectedKey = "wayfinder:sighting"; break;
                case Pins.WayfinderPinCategory.Vehicle: expectedKey = "wayfinder:vehicle"; break;
                case Pins.WayfinderPinCategory.Trader: expectedKey = "wayfinder:trader"; break;
                case Pins.WayfinderPinCategory.Portal: expectedKey = "wayfinder:portal"; break;
                case Pins.WayfinderPinCategory.Base: expectedKey = "wayfinder:structure"; break;
                case Pins.WayfinderPinCategory.Outpost: expectedKey = "wayfinder:outpost"; break;
                case Pins.WayfinderPinCategory.Farm: expectedKey = "wayfinder:farm"; break;
                case Pins.WayfinderPinCategory.Dock: expectedKey = "wayfinder:dock"; break;
                case Pins.WayfinderPinCategory.Road: expectedKey = "wayfinder:road"; break;
                case Pins.WayfinderPinCategory.Bridge: expectedKey = "wayfinder:bridge"; break;
                case Pins.WayfinderPinCategory.Camp: expectedKey = "wayfinder:camp"; break;
                case Pins.WayfinderPinCategory.Storage: expectedKey = "wayfinder:storage"; break;
                case Pins.WayfinderPinCategory.Danger: expectedKey = "wayfinder:danger"; break;
            }

            // For PointOfInterest the expected key is the structure icon. "wayfinder:poi"
            // therefore falls through to the base of 100.
            if (!string.IsNullOrEmpty(expectedKey) && string.Equals(entry.Key, expectedKey, System.StringComparison.OrdinalIgnoreCase))
            {
                return 15000;
            }

            if (category == Pins.WayfinderPinCategory.PointOfInterest && string.Equals(entry.Key, "wayfinder:runestone", System.StringComparison.OrdinalIgnoreCase))
            {
                return 14000;
            }

            if (category == Pins.WayfinderPinCategory.Boss && IsBossTrophy(entry))
            {
                return 12000;
            }

            if (entry.IsTrophy && (category == Pins.WayfinderPinCategory.Creature || category == Pins.WayfinderPinCategory.Sighting || category == Pins.WayfinderPinCategory.Habitat || category == Pins.WayfinderPinCategory.Spawner || category == Pins.WayfinderPinCategory.Danger))
            {
                return 5000;
            }

            // Also returned for Custom and any category without a case above.
            return 100;
        }

        /// <summary>
        /// Scores every trophy against a creature name and returns the highest scorer, or null if
        /// none scores above zero. Both callers here pass true, so the display token and its
        /// localized text are always compared as well.
        /// </summary>
        private WayfinderIconEntry FindBestTrophyInternal(string creatureName, bool compareRawName)
        {
            if (string.IsNullOrEmpty(creatureName))
            {
                return null;
            }

            string normalizedCreature = Normalize(creatureName);
            WayfinderIconEntry best = null;
            int bestScore = int.MinValue;

            for (int i = 0; i < _trophies.Count; i++)
            {
                WayfinderIconEntry entry = _trophies[i];
                // "Trophy" is removed case-sensitively before normalizing, so "TrophyGreydwarf" is
                // compared as "greydwarf".
                string prefab = Normalize(entry.PrefabName.Replace("Trophy", string.Empty));
                string raw = compareRawName ? Normalize(entry.RawName) : string.Empty;
                string local = string.Empty;

                if (compareRawName)
                {
                    try
                    {
                        if (Localization.instance != null && !string.IsNullOrEmpty(entry.RawName))
                        {
                            local = Normalize(Localization.instance.Localize(entry.RawName));
                        }
                    }
                    catch
                    {
                    }
                }

                // Skips a trophy whose prefab was only the word "Trophy", since an empty string is
                // contained in every name.
                if (prefab.Length == 0)
                {
                    continue;
                }

                int score = 0;
                if (prefab == normalizedCreature)
                {
                    score += 1000;
                }

                // Traced on prefabs for creature "Greydwarf_Elite", normalized to
                // "greydwarfelite": "greydwarf" scores 200 + 9 = 209. "greydwarfbrute" is neither
                // contained in it nor contains it, so it scores 0.
                if (normalizedCreature.Contains(prefab))
                {
                    score += 200 + prefab.Length;
                }

                if (prefab.Contains(normalizedCreature))
                {
                    score += 100 + normalizedCreature.Length;
                }

                if (compareRawName && raw.Contains(normalizedCreature))
                {
                    score += 300 + normalizedCreature.Length;
                }

                if (compareRawName && local.Contains(normalizedCreature))
                {
                    score += 500 + normalizedCreature.Length;
                }

                // The length guard stops an empty or very short localized name from matching every
                // creature, since an empty string is contained in any string.
                if (compareRawName && normalizedCreature.Contains(local) && local.Length > 3)
                {
                    score += 350 + local.Length;
                }

                // With strict greater-than, ties keep the trophy found earlier in _trophies.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = entry;
                }
            }

            return bestScore > 0 ? best : null;
        }

        /// <summary>
        /// Returns the game item with this exact prefab name, ignoring case, or null. It does not
        /// re-check the sprite.
        /// </summary>
        private WayfinderIconEntry FindByPrefab(string prefabName)
        {
            WayfinderIconEntry entry;
            return _byPrefab.TryGetValue(prefabName, out entry) ? entry : null;
        }

        /// <summary>
        /// Lowercases with the invariant culture and keeps only letters and digits. For example,
        /// "$item_wood" becomes "itemwood", and null or empty gives an empty string.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            char[] chars = new char[value.Length];
            int index = 0;

            for (int i = 0; i < value.Length; i++)
            {
                char c = char.ToLowerInvariant(value[i]);
                if (char.IsLetterOrDigit(c))
                {
                    chars[index++] = c;
                }
            }

            return new string(chars, 0, index);
        }

        /// <summary>
        /// Pairs an entry with its search score so Search can sort them together.
        /// </summary>
        private sealed class ScoredIcon
        {
            internal WayfinderIconEntry Entry;
            internal int Score;
        }
    }
}
