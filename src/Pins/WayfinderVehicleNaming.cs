/*
 * Derives vehicle pin names from a kind and a prefab name, both normalized to lowercase letters
 * and digits, and decides whether a stored name is one of those automatic labels rather than a
 * player's rename. The record overload splits the pin's subtype into kind and prefab parts and
 * passes them to the string overload. LooksLikeAutomaticOrLegacyName compares the trimmed display
 * name with that result and a few fixed generic labels, ignoring case.
 */
using System;

namespace CalneMex.Wayfinder.Pins
{
    /// <summary>
    /// Pure helpers for vehicle display names. Kept free of Unity/Valheim
    /// references so they are testable without game context.
    /// 
    /// Automatic names always describe the vehicle type (Cart, Raft, Boat,
    /// Karve, Longship, Drakkar).
    /// </summary>
    internal static class WayfinderVehicleNaming
    {
        /// <summary>
        /// Best display name for a vehicle prefab/kind. Specific ship types
        /// override the generic "Boat" label.
        /// </summary>
        internal static string GetAutomaticDisplayName(string kind, string prefabName)
        {
            // Checks run in a fixed order and the first match wins, with cart ahead of every ship
            // type. E.g. "VikingShip_Ashlands" normalizes to "vikingshipashlands", which hits the
            // Drakkar check before the Longship one.
            string k = Normalize(kind);
            string p = Normalize(prefabName);

            if (k == "cart" || p.Contains("vagon") || p.Contains("cart"))
            {
                return "Cart";
            }

            if (p.Contains("raft"))
            {
                return "Raft";
            }
            if (p.Contains("karve"))
            {
                return "Karve";
            }
            if (p.Contains("drakkar") || p.Contains("ashland") || p.Contains("ashlands"))
            {
                return "Drakkar";
            }
            if (p.Contains("longship") || p.Contains("vikingship") || p.Contains("viking"))
            {
                return "Longship";
            }

            // Prefabs that match no pattern, including an empty one, get the generic Boat label.
            return k == "cart" ? "Cart" : "Boat";
        }

        /// <summary>
        /// Convenience overload that extracts the kind and prefab from a
        /// stored vehicle pin record's subtype.
        /// </summary>
        internal static string GetAutomaticDisplayName(WayfinderPinRecord record)
        {
            if (record == null)
            {
                // "Vehicle" is also one of the labels LooksLikeAutomaticOrLegacyName accepts as
                // automatic.
                return "Vehicle";
            }

            string kind = GetKindFromSubtype(record.subtype);
            string prefab = GetPrefabFromSubtype(record.subtype);
            return GetAutomaticDisplayName(kind, prefab);
        }

        /// <summary>
        /// Returns true when a vehicle pin's displayName matches a known
        /// automatic or legacy generic label rather than a player custom
        /// rename.
        /// </summary>
        internal static bool LooksLikeAutomaticOrLegacyName(WayfinderPinRecord record)
        {
            if (record == null)
            {
                // Null records and blank or whitespace-only names count as automatic.
                return true;
            }

            // Surrounding whitespace is ignored, so " Karve " still matches an automatic Karve.
            string display = string.IsNullOrEmpty(record.displayName) ? string.Empty : record.displayName.Trim();
            if (string.IsNullOrEmpty(display))
            {
                return true;
            }

            string automatic = GetAutomaticDisplayName(record);
            if (string.Equals(display, automatic, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(display, "Vehicle", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Known legacy generic labels.
            string kind = GetKindFromSubtype(record.subtype);
            if (string.Equals(kind, "boat", StringComparison.OrdinalIgnoreCase)
                && string.Equals(display, "Boat", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(kind, "cart", StringComparison.OrdinalIgnoreCase)
                && string.Equals(display, "Cart", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A subtype shaped like vehicle:kind:prefab yields the kind as written, e.g.
        /// "vehicle:Cart:x" gives "Cart", which callers compare case-insensitively or normalize.
        /// Any other subtype is searched for cart or vagon and otherwise gives boat, as an empty
        /// subtype does.
        /// </summary>
        private static string GetKindFromSubtype(string subtype)
        {
            if (string.IsNullOrEmpty(subtype))
            {
                return "boat";
            }

            string[] parts = subtype.Split(':');
            if (parts.Length >= 2 && string.Equals(parts[0], "vehicle", StringComparison.OrdinalIgnoreCase))
            {
                return parts[1];
            }

            string n = Normalize(subtype);
            if (n.Contains("cart") || n.Contains("vagon"))
            {
                return "cart";
            }
            return "boat";
        }

        /// <summary>
        /// Returns everything after the second colon, including any later colons, so
        /// "vehicle:boat:Karve" gives "Karve". With fewer than two colons, or nothing after the
        /// second, the whole subtype is returned and its text is matched instead.
        /// </summary>
        private static string GetPrefabFromSubtype(string subtype)
        {
            if (string.IsNullOrEmpty(subtype))
            {
                return string.Empty;
            }

            int first = subtype.IndexOf(':');
            if (first < 0)
            {
                return subtype;
            }

            int second = subtype.IndexOf(':', first + 1);
            if (second < 0 || second + 1 >= subtype.Length)
            {
                return subtype;
            }

            return subtype.Substring(second + 1);
        }

        /// <summary>
        /// Lowercases with invariant rules and keeps only letters and digits, so "Karve(Clone)"
        /// becomes "karveclone" and the substring checks ignore case, spaces and underscores.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            char[] chars = new char[value.Length];
            int n = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = char.ToLowerInvariant(value[i]);
                if (char.IsLetterOrDigit(c))
                {
                    chars[n++] = c;
                }
            }

            return new string(chars, 0, n);
        }
    }
}
