/*
 * Maps location prefab names and pin records to a category, an icon key, a display label and a
 * minimum draw scale. The matching methods first run their text through Normalize, which
 * lowercases it and drops everything but letters and digits. They then test substrings in a fixed
 * order where the first match wins, so moving a test changes results. GetEffectiveIconKey defers
 * to GetDefaultIconKey unless the record carries an override. GetDefaultIconKey reuses
 * ClassifyGeneratedLocation and GetGeneratedLocationIconKey for site-like text, and
 * ResolveAutoResourceIconKey for resource text. The class holds no state.
 */
using UnityEngine;
using CalneMex.Wayfinder.Pins;
using System.Text;

namespace CalneMex.Wayfinder.Icons
{
    internal static class WayfinderIconPolicy
    {
        /// <summary>
        /// Returns the first category whose words occur in the normalized name, else
        /// PointOfInterest. For example "MistlandsHarbour1" becomes "mistlandsharbour1", passes
        /// every earlier test and hits "harbour", giving Dock. "StoneTowerRuins05" stops at "tower"
        /// and is Outpost.
        /// </summary>
        internal static WayfinderPinCategory ClassifyGeneratedLocation(string prefabName)
        {
            string value = Normalize(prefabName);

            // These five names would otherwise fall through to later rules ("hildirplainsfortress"
            // contains "fort", the two Dvergr entrances contain no dungeon word), so they are
            // pinned to Dungeon first.
            if (ContainsAny(value, "hildircave", "hildircrypt", "hildirplainsfortress", "mistlandsdvergrtownentrance", "mistlandsdvergrbossentrance"))
                return WayfinderPinCategory.Dungeon;

            // Tested before the dungeon and site words, so any name holding "tarpit" that gets
            // past the first test is Danger, whatever else it contains.
            if (value.Contains("tarpit"))
                return WayfinderPinCategory.Danger;

            if (IsDungeon(value))
                return WayfinderPinCategory.Dungeon;

            // Runs after the dungeon test, so a nest name that also held a dungeon word would be
            // Dungeon rather than Habitat.
            if (ContainsAny(value, "drakenest", "volturenest"))
                return WayfinderPinCategory.Habitat;

            // The broad words "tower" and "fort" also catch ruins such as "fortressruins" and
            // "stonetowerruins", which therefore classify as Outpost.
            if (ContainsAny(value, "watchtower", "tower", "outpost", "fort", "keep", "lighthouse"))
                return WayfinderPinCategory.Outpost;

            if (ContainsAny(value, "farm", "field", "barley", "flax"))
                return WayfinderPinCategory.Farm;

            if (ContainsAny(value, "dock", "harbor", "harbour", "pier", "shipyard"))
                return WayfinderPinCategory.Dock;

            if (value.Contains("bridge") || value.Contains("viaduct"))
                return WayfinderPinCategory.Bridge;

            if (ContainsAny(value, "road", "path", "causeway"))
                return WayfinderPinCategory.Road;

            if (ContainsAny(value, "camp", "campsite", "tent", "village", "settlement"))
                return WayfinderPinCategory.Camp;

            if (ContainsAny(value, "storage", "warehouse", "storehouse"))
                return WayfinderPinCategory.Storage;

            if (value.Contains("portal"))
                return WayfinderPinCategory.Portal;

            // A null or empty name ends here too: Normalize gives an empty string, and every test
            // above rejects it.
            return WayfinderPinCategory.PointOfInterest;
        }

        /// <summary>
        /// A runestone-like name gets the runestone icon whatever the category. Otherwise each
        /// listed category maps to its own key, and any category without a case here, such as
        /// PointOfInterest, gets the generic structure icon.
        /// </summary>
        internal static string GetGeneratedLocationIconKey(string prefabName, WayfinderPinCategory category)
        {
            string value = Normalize(prefabName);

            if (IsRunestone(value))
                return "wayfinder:runestone";

            switch (category)
            {
                case WayfinderPinCategory.Dungeon:
                    return "wayfinder:dungeon";

                case WayfinderPinCategory.Habitat:
                    return "wayfinder:habitat";

                case WayfinderPinCategory.Outpost:
                    return "wayfinder:outpost";

                case WayfinderPinCategory.Farm:
                    return "wayfinder:farm";

                case WayfinderPinCategory.Dock:
                    return "wayfinder:dock";

                case WayfinderPinCategory.Road:
                    return "wayfinder:road";

                case WayfinderPinCategory.Bridge:
                    return "wayfinder:bridge";

                case WayfinderPinCategory.Camp:
                    return "wayfinder:camp";

                case WayfinderPinCategory.Storage:
                    return "wayfinder:storage";

                case WayfinderPinCategory.Portal:
                    return "wayfinder:portal";

                case WayfinderPinCategory.Danger:
                    return "wayfinder:danger";

                default:
                    return "wayfinder:structure";
            }
        }

        /// <summary>
        /// Compares prefixes of the normalized name, so case, punctuation and a "(Clone)" suffix do
        /// not matter: "Crypt4(Clone)" normalizes to "crypt4clone" and yields "Burial Chamber".
        /// Where two prefixes share a start, the more specific one comes first, as the ruined guard
        /// tower before the plain one and "stonetowerruins" before "stonetower".
        /// </summary>
        internal static string GetGeneratedLocationDisplayName(string prefabName)
        {
            string value = Normalize(prefabName);

            if (value.StartsWith("crypt")) return "Burial Chamber";
            if (value.StartsWith("trollcave")) return "Troll Cave";
            if (value.StartsWith("mountaincave")) return "Frost Cave";
            if (value.StartsWith("sunkencrypt")) return "Sunken Crypt";
            if (value.StartsWith("hildircave")) return "Howling Caverns";
            if (value.StartsWith("hildircrypt")) return "Smouldering Tombs";
            if (value.StartsWith("hildirplainsfortress")) return "Sealed Tower";
            if (value.StartsWith("mistlandsdvergrtownentrance")) return "Infested Mine";
            if (value.StartsWith("mistlandsdvergrbossentrance")) return "Infested Citadel";
            if (value.StartsWith("goblincamp")) return "Fuling Village";
            if (value.StartsWith("greydwarfcamp")) return "Greydwarf Camp";
            if (value.StartsWith("drakenest")) return "Drake Nest";
            if (value.StartsWith("volturenest")) return "Volture Nest";
            if (value.StartsWith("morgenhole")) return "Morgen Cave";
            if (value.StartsWith("mistlandsguardtower") && value.Contains("ruined")) return "Ruined Dvergr Guard Tower";
            if (value.StartsWith("mistlandsguardtower")) return "Dvergr Guard Tower";
            if (value.StartsWith("mistlandslighthouse")) return "Dvergr Lighthouse";
            if (value.StartsWith("mistlandsexcavation")) return "Dvergr Excavation";
            if (value.StartsWith("mistlandsstatuegroup") || value.StartsWith("mistlandsstatue")) return "Mistlands Statue";
            if (value.StartsWith("stonetowerruins")) return "Ruined Stone Tower";
            if (value.StartsWith("stonetower")) return "Stone Tower";
            if (value.StartsWith("stonehouse")) return "Stone House";
            if (value.StartsWith("woodhouse")) return "Abandoned House";
            if (value.StartsWith("abandonedlogcabin")) return "Abandoned Cabin";
            if (value.StartsWith("charredtowerruins")) return "Ruined Charred Tower";
            if (value.StartsWith("charredruins")) return "Charred Ruins";
            if (value.StartsWith("ashlandruins")) return "Ashlands Ruins";
            if (value.StartsWith("fortressruins")) return "Fortress Ruins";
            if (value.StartsWith("shipwreck")) return "Shipwreck";
            if (value.StartsWith("shipsetting")) return "Viking Graveyard";
            if (value.StartsWith("tarpit")) return "Tar Pit";
            if (value.StartsWith("dolmen")) return "Dolmen";
            if (value.StartsWith("stonecircle")) return "Ancient Stone Circle";
            if (value.StartsWith("mountaingrave")) return "Mountain Grave";
            if (value.StartsWith("swampwell") || value.StartsWith("mountainwell")) return "Inverted Tower";
            if (value.StartsWith("bigrockclearing")) return "Big Rock Clearing";
            if (value.StartsWith("mistlandsharbour")) return "Dvergr Harbour";
            if (value.StartsWith("mistlandsviaduct")) return "Dvergr Viaduct";
            if (value.StartsWith("mistlandsroadpost")) return "Dvergr Road Post";

            // Unknown worldgen prefab: turn the prefab name into a readable label
            // rather than labelling it Point of Interest.
            return HumanizePrefabName(prefabName);
        }

        /// <summary>
        /// The override flag wins even when its key is null, giving an empty key rather than the
        /// default. A null record also gives an empty key.
        /// </summary>
        internal static string GetEffectiveIconKey(WayfinderPinRecord record)
        {
            if (record == null)
                return string.Empty;

            if (record.iconOverride)
                return record.iconOverrideKey ?? string.Empty;

            return GetDefaultIconKey(record);
        }

        internal static string GetDefaultIconKey(WayfinderPinRecord record)
        {
            if (record == null)
                return string.Empty;

            // Built-in and imported pins keep their stored key untouched; only pins from other
            // sources have their key derived from their text below.
            if (record.source == WayfinderPinSource.SystemBuiltIn || record.source == WayfinderPinSource.Imported)
                return record.iconKey ?? string.Empty;

            string subtype = record.subtype ?? string.Empty;
            string displayName = record.displayName ?? string.Empty;
            // Normalize drops the joining space, so subtype and name are matched as one run:
            // subtype "Drake" with name "Nest" gives "drakenest", which the next test treats as a
            // habitat.
            string value = Normalize(subtype + " " + displayName);

            // Habitat is settled before the spawner test, whose bare "nest" word would otherwise
            // give every drake or volture nest the spawner icon.
            if (record.category == WayfinderPinCategory.Habitat || ContainsAny(value, "drakenest", "volturenest"))
                return "wayfinder:habitat";
            // Runestones are tested first, as "runestone" holds the spawner test's "nest".
            if (string.Equals(record.iconKey, "wayfinder:runestone", System.StringComparison.OrdinalIgnoreCase))
                return "wayfinder:runestone";
            if (IsRunestone(value))
                return "wayfinder:runestone";
            // Spawner is tested before portal and dungeon, so a name such as "cavenest" gets the
            // spawner icon.
            if (IsSpawnerLike(value))
                return "wayfinder:spawner";
            if (value.Contains("portal"))
                return "wayfinder:portal";
            // Either a Dungeon category or a dungeon word in the text is enough, so a Custom pin
            // named "Troll cave" also gets the dungeon icon.
            if (record.category == WayfinderPinCategory.Dungeon || IsDungeon(value))
                return "wayfinder:dungeon";
            // The raw joined text is passed on because GetGeneratedLocationIconKey normalizes it
            // itself.
            if (IsGeneratedLocationCategory(record.category))
                return GetGeneratedLocationIconKey(subtype + " " + displayName, record.category);

            // Other named categories are classified again from their text and take a site icon
            // only if the text also reads as a site. For example a Custom pin "Woodhouse"
            // classifies as PointOfInterest and matches "house", so it returns wayfinder:structure
            // before the resource test can map "wood" to item:Wood.
            if (record.category != WayfinderPinCategory.Unknown)
            {
                WayfinderPinCategory generatedCategory = ClassifyGeneratedLocation(subtype + " " + displayName);
                // ClassifyGeneratedLocation falls back to PointOfInterest, which counts as
                // generated, so the site-word test is what keeps a plain name such as a Base
                // called "Home" off this path.
                if (IsGeneratedLocationCategory(generatedCategory) && LooksLikeGeneratedSite(value))
                    return GetGeneratedLocationIconKey(subtype + " " + displayName, generatedCategory);
            }

            if (record.category == WayfinderPinCategory.Unknown)
            {
                // ResolveAutoResourceIconKey never returns an empty string, so an Unknown record
                // that reaches this point always ends here with an item: key or
                // wayfinder:resource.
                string autoResource = ResolveAutoResourceIconKey(value, record.iconKey);
                if (!string.IsNullOrEmpty(autoResource))
                    return autoResource;
            }
            // A Custom pin gets a resource icon only when its text names a listed material;
            // otherwise it keeps its own key or gets the custom icon further down.
            if (record.category == WayfinderPinCategory.Unknown || record.category == WayfinderPinCategory.Custom)
            {
                if (LooksLikeResource(value))
                {
                    string resourceIcon = ResolveAutoResourceIconKey(value, record.iconKey);
                    if (!string.IsNullOrEmpty(resourceIcon))
                        return resourceIcon;
                }
            }

            // Cart words are tried before boat words, and a vehicle matching neither gets the
            // generic vehicle icon.
            if (record.category == WayfinderPinCategory.Vehicle)
            {
                if (ContainsAny(value, "cart", "vagon", "wagon"))
                    return "wayfinder:cart";
                if (ContainsAny(value, "boat", "ship", "raft", "karve", "longship", "vikingship", "drakkar", "ashland"))
                    return "wayfinder:boat";
                return "wayfinder:vehicle";
            }

            switch (record.category)
            {
                case WayfinderPinCategory.Spawner:
                    return "wayfinder:spawner";
                case WayfinderPinCategory.Habitat:
                    return "wayfinder:habitat";
                case WayfinderPinCategory.Sighting:
                    // Sighting and Custom pins keep whatever key they were given and fall back to
                    // their category icon only when that key is empty.
                    if (!string.IsNullOrEmpty(record.iconKey))
                        return record.iconKey;
                    return "wayfinder:sighting";
                case WayfinderPinCategory.Trader:
                    return "wayfinder:trader";
                case WayfinderPinCategory.Danger:
                    return "wayfinder:danger";
                case WayfinderPinCategory.Base:
                    return "wayfinder:structure";
                case WayfinderPinCategory.Custom:
                    if (!string.IsNullOrEmpty(record.iconKey))
                        return record.iconKey;
                    return "wayfinder:custom";
            }

            // Categories not matched above fall back to the stored key, or to an empty string when
            // it is null.
            return record.iconKey ?? string.Empty;
        }

        /// <summary>
        /// Takes the record's scale, floored at 0.25, and raises it to a per-icon minimum for some
        /// wayfinder keys. Scale 1.0 with wayfinder:dungeon gives 1.20, while scale 1.5 stays 1.5.
        /// A null record counts as 1.0, and item: or other non-wayfinder keys keep the base scale.
        /// </summary>
        internal static float GetVisualScale(WayfinderPinRecord record, string effectiveIconKey)
        {
            float baseScale = record == null ? 1.0f : Mathf.Max(0.25f, record.scale);
            if (string.IsNullOrEmpty(effectiveIconKey) || !effectiveIconKey.StartsWith("wayfinder:", System.StringComparison.OrdinalIgnoreCase))
                return baseScale;

            switch (effectiveIconKey)
            {
                case "wayfinder:dungeon": return Mathf.Max(baseScale, 1.20f);
                case "wayfinder:spawner": return Mathf.Max(baseScale, 1.18f);
                case "wayfinder:runestone": return Mathf.Max(baseScale, 1.15f);
                case "wayfinder:boat":
                case "wayfinder:cart": return Mathf.Max(baseScale, 1.14f);
                case "wayfinder:outpost":
                case "wayfinder:storage":
                case "wayfinder:structure":
                case "wayfinder:camp":
                case "wayfinder:farm":
                case "wayfinder:dock":
                case "wayfinder:road":
                case "wayfinder:bridge":
                case "wayfinder:portal": return Mathf.Max(baseScale, 1.16f);
                default: return baseScale;
            }
        }

        /// <summary>
        /// Habitat and Danger are left out, so GetDefaultIconKey gives them their own icons rather
        /// than sending them through the location icon table.
        /// </summary>
        internal static bool IsGeneratedLocationCategory(WayfinderPinCategory category)
        {
            return category == WayfinderPinCategory.Dungeon
                || category == WayfinderPinCategory.PointOfInterest
                || category == WayfinderPinCategory.Outpost
                || category == WayfinderPinCategory.Farm
                || category == WayfinderPinCategory.Dock
                || category == WayfinderPinCategory.Road
                || category == WayfinderPinCategory.Bridge
                || category == WayfinderPinCategory.Camp
                || category == WayfinderPinCategory.Storage
                || category == WayfinderPinCategory.Portal;
        }

        internal static bool IsRunestoneName(string name)
        {
            return IsRunestone(Normalize(name));
        }

        internal static bool IsVegvisirName(string name)
        {
            string value = Normalize(name);
            return !string.IsNullOrEmpty(value) && value.Contains("vegvisir");
        }

        /// <summary>
        /// A null or empty name is false; otherwise one of the boss-stone words is enough, or
        /// "vegvisir" and "eikthyr" together.
        /// </summary>
        internal static bool IsBossGuidanceRunestoneName(string name)
        {
            string value = Normalize(name);
            if (string.IsNullOrEmpty(value))
                return false;

            if (ContainsAny(value, "starttemple", "sacrificial", "bossstone", "bossrune", "bossrunestone"))
                return true;

            return value.Contains("vegvisir") && value.Contains("eikthyr");
        }

        /// <summary>
        /// Expects text that has already been through Normalize, as do the other private tests
        /// below.
        /// </summary>
        private static bool IsRunestone(string n)
        {
            return ContainsAny(n, "runestone", "lorestone", "rune", "vegvisir");
        }

        private static bool IsDungeon(string n)
        {
            return ContainsAny(n, "crypt", "burial", "chamber", "cave", "mine", "tomb", "dungeon", "citadel", "sealedtower", "howlingcavern", "smoulderingtomb", "putridhole", "morgenhole");
        }

        private static bool LooksLikeGeneratedSite(string n)
        {
            return ContainsAny(n, "hut", "house", "tower", "watchtower", "lighthouse", "outpost", "camp", "village", "settlement", "cabin", "farm", "fort", "keep", "ruin", "hall", "bridge", "viaduct", "dock", "harbor", "harbour", "pier", "shipwreck", "building", "structure", "road", "path", "causeway", "portal", "warehouse", "storehouse", "excavation", "grave", "well", "dolmen", "statue");
        }

        // Make a worldgen prefab name readable: strip the (Clone) suffix,
        // turn underscores into spaces, and insert boundaries between
        // lower/upper case and letter/number ("MistlandsDvergrTownBuilding01"
        // -> "Mistlands Dvergr Town Building 01").
        private static string HumanizePrefabName(string prefabName)
        {
            // A null or empty name gets the generic label. A name of only spaces is not caught
            // here; it trims to an empty string and returns empty.
            if (string.IsNullOrEmpty(prefabName))
                return "Point of Interest";

            // Works on the raw name rather than the normalized one because letter case marks the
            // word breaks.
            string clean = prefabName.Replace("(Clone)", string.Empty).Replace('_', ' ').Trim();
            var builder = new StringBuilder(clean.Length + 8);
            char previous = '\0';

            for (int i = 0; i < clean.Length; i++)
            {
                char c = clean[i];

                // No space is added at the start or beside an existing space, so "Stone_House"
                // gives "Stone House" with one space. A letter after a digit adds no break, so
                // "Ruin01b" gives "Ruin 01b".
                if (i > 0 && c != ' ' && previous != ' ')
                {
                    bool caseBoundary = char.IsUpper(c) && char.IsLower(previous);
                    bool numberBoundary = char.IsDigit(c) && !char.IsDigit(previous);
                    if (caseBoundary || numberBoundary)
                        builder.Append(' ');
                }

                builder.Append(c);
                previous = c;
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// Uses the same material words as ResolveAutoResourceIconKey, so whenever this is true
        /// that method finds a specific item key.
        /// </summary>
        private static bool LooksLikeResource(string n)
        {
            return ContainsTin(n) || ContainsAny(n, "copper", "obsidian", "silver", "ironscrap", "scrapiron", "muddy", "flametal",
                "blackmarble", "softtissue", "crystal", "guck", "branch", "wood", "flint", "stone", "dandelion",
                "raspberries", "blueberries", "thistle", "mushroom");
        }

        /// <summary>
        /// Maps normalized text to the first matching item key, checked top to bottom. With no
        /// match it keeps an existing item: key, else returns the generic resource icon. For
        /// example "flintstone" gives item:Flint because flint precedes stone, and "muddyscrappile"
        /// gives item:IronScrap through "muddy".
        /// </summary>
        private static string ResolveAutoResourceIconKey(string n, string existingKey)
        {
            // Empty text still keeps a stored item: key, so a specific icon is not replaced by the
            // generic one.
            if (string.IsNullOrEmpty(n))
            {
                if (!string.IsNullOrEmpty(existingKey) && existingKey.StartsWith("item:", System.StringComparison.OrdinalIgnoreCase))
                    return existingKey;
                return "wayfinder:resource";
            }

            // First match wins, so "stone" catches "blackmarble"-free stone names only after the
            // rarer materials are tried.
            if (n.Contains("copper")) return "item:CopperOre";
            if (ContainsTin(n)) return "item:TinOre";
            if (n.Contains("obsidian")) return "item:Obsidian";
            if (n.Contains("silver")) return "item:SilverOre";
            if (n.Contains("ironscrap") || n.Contains("scrapiron") || n.Contains("muddy")) return "item:IronScrap";
            if (n.Contains("flametal")) return "item:FlametalOreNew";
            if (n.Contains("blackmarble")) return "item:BlackMarble";
            if (n.Contains("softtissue")) return "item:SoftTissue";
            if (n.Contains("crystal")) return "item:Crystal";
            if (n.Contains("guck")) return "item:Guck";
            if (n.Contains("wood") || n.Contains("branch")) return "item:Wood";
            if (n.Contains("flint")) return "item:Flint";
            if (n.Contains("stone")) return "item:Stone";
            if (n.Contains("dandelion")) return "item:Dandelion";
            // Stems match both singular and plural forms.
            if (n.Contains("raspberr")) return "item:Raspberry";
            if (n.Contains("blueberr")) return "item:Blueberries";
            if (n.Contains("thistle")) return "item:Thistle";
            if (n.Contains("mushroom")) return "item:Mushroom";

            if (!string.IsNullOrEmpty(existingKey) && existingKey.StartsWith("item:", System.StringComparison.OrdinalIgnoreCase))
                return existingKey;
            return "wayfinder:resource";
        }

        /// <summary>
        /// True when "tin" occurs other than as the "ting" of a word such as "hunting" or
        /// "meeting", which names no tin.
        /// </summary>
        private static bool ContainsTin(string n)
        {
            // Visits each occurrence of "tin". In "huntingtin" the one at index 3 is skipped
            // because 'g' follows; the one at index 7 ends the string, so the method returns true.
            for (int i = n.IndexOf("tin", System.StringComparison.Ordinal); i >= 0; i = n.IndexOf("tin", i + 1, System.StringComparison.Ordinal))
            {
                if (i + 3 >= n.Length || n[i + 3] != 'g')
                    return true;
            }
            return false;
        }

        private static bool IsSpawnerLike(string n)
        {
            // The bare "nest" entry makes any nest a spawner here, which is why GetDefaultIconKey
            // checks habitats and runestones first.
            return ContainsAny(n, "spawner", "greydwarfnest", "bonepile", "bodypile", "monumentoftorment", "effigyofmalice", "firehole", "surtling", "nest");
        }

        private static bool ContainsAny(string value, params string[] needles)
        {
            // Empty needles are skipped because every string contains the empty string, which
            // would make any call that held one return true.
            if (string.IsNullOrEmpty(value) || needles == null)
                return false;
            for (int i = 0; i < needles.Length; i++)
            {
                string needle = needles[i];
                if (!string.IsNullOrEmpty(needle) && value.Contains(needle))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Lowercases with the invariant culture and keeps only letters and digits, so
        /// "Crypt4(Clone)" becomes "crypt4clone" and spaces and underscores vanish. A null or empty
        /// value gives an empty string.
        /// </summary>
        internal static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // The buffer is sized to the input because dropping characters never makes the result
            // longer.
            char[] chars = new char[value.Length];
            int count = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = char.ToLowerInvariant(value[i]);
                if (char.IsLetterOrDigit(c))
                    chars[count++] = c;
            }

            return new string(chars, 0, count);
        }
    }
}
