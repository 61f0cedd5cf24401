/*
 * Maps trader identities from three sources onto one of three fixed type keys plus display labels:
 * location prefab names, live Trader components, and native minimap pins. Every comparison runs on
 * Normalize output, so case, spaces, underscores and brackets never affect a match.
 * TryFromTraderObject falls back to TryFromLocationPrefab through the trader's parent Location.
 * The subtype and display-name helpers turn a type key back into strings. All members are static
 * and share no state.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalneMex.Wayfinder.Discovery
{
    internal static class TraderIdentity
    {
        /// <summary>
        /// The type keys are already in normalized form, so Contains and == checks against
        /// normalized input need no extra lowercasing; they are also the suffix ConfirmedSubtype
        /// builds on.
        /// </summary>
        internal const string Haldor = "haldor";
        internal const string Hildir = "hildir";
        internal const string BogWitch = "bogwitch";

        /// <summary>
        /// Only an exact match on the whole normalized prefab name counts, not a substring; for
        /// example "Hildir_camp" becomes "hildircamp" and resolves to Hildir. On a miss all three
        /// outputs are left empty and false is returned.
        /// </summary>
        internal static bool TryFromLocationPrefab(string prefabName, out string traderType, out string displayName, out string possibleDisplayName)
        {
            traderType = string.Empty;
            displayName = string.Empty;
            possibleDisplayName = string.Empty;

            string normalized = Normalize(prefabName);
            switch (normalized)
            {
                case "vendorblackforest":
                    traderType = Haldor;
                    displayName = "Haldor";
                    possibleDisplayName = "Possible Haldor Camp";
                    return true;
                case "hildircamp":
                    traderType = Hildir;
                    displayName = "Hildir";
                    possibleDisplayName = "Possible Hildir Camp";
                    return true;
                case "bogwitchcamp":
                    traderType = BogWitch;
                    displayName = "Bog Witch";
                    possibleDisplayName = "Possible Bog Witch Hut";
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Same exact-name test with the labels discarded, for callers that only need a yes or no.
        /// </summary>
        internal static bool IsTraderLocationPrefab(string prefabName)
        {
            string traderType;
            string displayName;
            string possibleDisplayName;
            return TryFromLocationPrefab(prefabName, out traderType, out displayName, out possibleDisplayName);
        }

        internal static bool TryFromTraderObject(Trader trader, out string traderType, out string displayName)
        {
            traderType = string.Empty;
            displayName = string.Empty;

            if (trader == null || trader.gameObject == null)
            {
                return false;
            }

            // Prefab name and object name are joined with a space, so a match in either one
            // counts. The order of the checks below sets priority: a name containing both "haldor"
            // and "hildir" resolves to Haldor.
            string prefab = Normalize(GetPrefabName(trader.gameObject) + " " + trader.gameObject.name);
            if (prefab.Contains(Haldor))
            {
                traderType = Haldor;
                displayName = "Haldor";
                return true;
            }

            // Names carrying a Hildir quest marker such as "hildircave" skip this branch and fall
            // through to the bog witch test and the parent-location check.
            if (prefab.Contains(Hildir) && !ContainsHildirQuestSuffix(prefab))
            {
                traderType = Hildir;
                displayName = "Hildir";
                return true;
            }

            if (prefab.Contains(BogWitch))
            {
                traderType = BogWitch;
                displayName = "Bog Witch";
                return true;
            }

            // Fallback: inspect the parent Location prefab. This helps if the Trader component name
            // changes or if the concrete component does not include the trader name.
            Location location = null;
            // A failing lookup is swallowed and leaves location null, which skips the fallback.
            try { location = trader.GetComponentInParent<Location>(); } catch { }
            if (location != null && location.gameObject != null)
            {
                string possible;
                // TryFromLocationPrefab writes straight into this method's outputs and clears them
                // on a miss, so a false return here still leaves both empty.
                if (TryFromLocationPrefab(GetPrefabName(location.gameObject), out traderType, out displayName, out possible))
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool TryFromNativePin(Minimap.PinData pin, out string traderType, out string displayName)
        {
            traderType = string.Empty;
            displayName = string.Empty;
            if (pin == null)
            {
                return false;
            }

            // The pin name may be a localization token, so both the raw and the localized text are
            // checked; if localizing throws, the raw name stands in.
            string rawName = pin.m_name ?? string.Empty;
            string localized = rawName;
            try
            {
                if (Localization.instance != null && !string.IsNullOrEmpty(rawName))
                {
                    localized = Localization.instance.Localize(rawName);
                }
            }
            catch { }

            string rawType = string.Empty;
            // The pin type is compared by its enum text; a failure leaves it empty.
            try { rawType = pin.m_type.ToString(); } catch { }

            string nt = Normalize(rawType);
            string nn = Normalize(rawName);
            string nl = Normalize(localized);
            string combined = nt + " " + nn + " " + nl;

            // Strong evidence is tested first: an "npc…" token in the raw name or an exact
            // normalized match. A pin whose type or name is exactly "trader" returns "generic"
            // before the loose substring tests below get a chance.
            if (nn.Contains("npchaldor") || nl == Haldor || nt == Haldor)
            {
                traderType = Haldor;
                displayName = "Haldor";
                return true;
            }

            if (nn.Contains("npchildir") || nl == Hildir || nt == Hildir)
            {
                traderType = Hildir;
                displayName = "Hildir";
                return true;
            }

            if (nn.Contains("npcbogwitch") || nl == BogWitch || nt == BogWitch)
            {
                traderType = BogWitch;
                displayName = "Bog Witch";
                return true;
            }

            if (nt == "trader" || nn == "trader" || nl == "trader")
            {
                traderType = "generic";
                displayName = "Trader";
                return true;
            }

            // Loose substring fallback over all three strings together. Hildir has no loose
            // fallback, so a pin that only mentions "hildir" inside other text returns false.
            if (combined.Contains(Haldor))
            {
                traderType = Haldor;
                displayName = "Haldor";
                return true;
            }

            if (combined.Contains(BogWitch))
            {
                traderType = BogWitch;
                displayName = "Bog Witch";
                return true;
            }

            return false;
        }

        internal static string ConfirmedSubtype(string traderType)
        {
            // For example "hildir" gives "trader:hildir"; null gives "trader:".
            return "trader:" + (traderType ?? string.Empty);
        }

        internal static string CandidateSubtype(string traderType)
        {
            // For example "hildir" gives "trader:hildir:candidate".
            return ConfirmedSubtype(traderType) + ":candidate";
        }

        internal static string GetDisplayName(string traderType)
        {
            // The match ignores case; any other value, including "generic" or null, gets the plain
            // "Trader" label.
            if (string.Equals(traderType, Haldor, StringComparison.OrdinalIgnoreCase)) return "Haldor";
            if (string.Equals(traderType, Hildir, StringComparison.OrdinalIgnoreCase)) return "Hildir";
            if (string.Equals(traderType, BogWitch, StringComparison.OrdinalIgnoreCase)) return "Bog Witch";
            return "Trader";
        }

        /// <summary>
        /// Same lookup as GetDisplayName but returns the tentative label; unknown types get
        /// "Possible Trader Camp".
        /// </summary>
        internal static string GetPossibleDisplayName(string traderType)
        {
            if (string.Equals(traderType, Haldor, StringComparison.OrdinalIgnoreCase)) return "Possible Haldor Camp";
            if (string.Equals(traderType, Hildir, StringComparison.OrdinalIgnoreCase)) return "Possible Hildir Camp";
            if (string.Equals(traderType, BogWitch, StringComparison.OrdinalIgnoreCase)) return "Possible Bog Witch Hut";
            return "Possible Trader Camp";
        }

        /// <summary>
        /// Prefers Utils.GetPrefabName and falls back to the object's own name; "(Clone)" is
        /// stripped and the result trimmed on either route. Null gives an empty string.
        /// </summary>
        internal static string GetPrefabName(GameObject gameObject)
        {
            if (gameObject == null) return string.Empty;
            try
            {
                string raw = Utils.GetPrefabName(gameObject);
                if (!string.IsNullOrEmpty(raw)) return raw.Replace("(Clone)", string.Empty).Trim();
            }
            catch { }
            return (gameObject.name ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// Lowercases each character first and keeps only letters and digits, so
        /// "Vendor_BlackForest (1)" becomes "vendorblackforest1". The buffer is sized to the input
        /// because the output can never be longer.
        /// </summary>
        internal static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            char[] chars = new char[value.Length];
            int j = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = char.ToLowerInvariant(value[i]);
                if (char.IsLetterOrDigit(c)) chars[j++] = c;
            }
            return new string(chars, 0, j);
        }

        /// <summary>
        /// Expects normalized text. "hildircamp" contains none of these markers, so a camp object
        /// still resolves as Hildir.
        /// </summary>
        private static bool ContainsHildirQuestSuffix(string normalized)
        {
            return normalized.Contains("hildir1") ||
                   normalized.Contains("hildir2") ||
                   normalized.Contains("hildir3") ||
                   normalized.Contains("hildircave") ||
                   normalized.Contains("hildircrypt") ||
                   normalized.Contains("hildirplainsfortress");
        }
    }
}
