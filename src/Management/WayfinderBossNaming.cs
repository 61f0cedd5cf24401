/*
 * Maps boss names from the game to seven fixed boss keys and keeps user-chosen display names for
 * those keys in a single config string. IdentifyBossKey localizes a name, normalizes it and
 * matches it by substring. GetDisplayName and SetDisplayName look a key up in the key=value pairs
 * that Parse splits from the string, and fall back to DefaultDisplayName. SetDisplayName rewrites
 * the whole string from _keys, so each write lists exactly the known keys, in that order.
 */
using CalneMex.Wayfinder.Core;
using System;
using System.Collections.Generic;

namespace CalneMex.Wayfinder.Management
{
    internal static class WayfinderBossNaming
    {
        /// <summary>
        /// The order here is the order SetDisplayName writes entries in, and KnownKeys hands out
        /// this same array.
        /// </summary>
        private static readonly string[] _keys = new string[]
        {
            "Eikthyr", "TheElder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader"
        };

        internal static string[] KnownKeys
        {
            get
            {
                return _keys;
            }
        }

        /// <summary>
        /// Returns one of the known keys or an empty string. The localized text and the raw name
        /// are joined before testing, so a match in either counts. Checks run in order and the
        /// first hit wins. Example: "gd_king" normalizes to text containing "gdking" and gives
        /// "TheElder", unless an earlier check matches the localized part.
        /// </summary>
        internal static string IdentifyBossKey(string sourceName)
        {
            if (string.IsNullOrEmpty(sourceName))
            {
                return string.Empty;
            }

            string localized = sourceName;

            try
            {
                // Any failure from localization leaves the raw name in use, so matching still runs
                // on it.
                if (Localization.instance != null)
                {
                    localized = Localization.instance.Localize(sourceName);
                }
            }
            catch
            {
            }

            string normalized = Normalize(localized + " " + sourceName);

            if (normalized.Contains("eikthyr")) return "Eikthyr";
            if (normalized.Contains("elder") || normalized.Contains("gdking")) return "TheElder";
            if (normalized.Contains("bonemass")) return "Bonemass";
            if (normalized.Contains("moder") || normalized.Contains("dragonqueen")) return "Moder";
            if (normalized.Contains("yagluth") || normalized.Contains("goblinking")) return "Yagluth";
            if (normalized.Contains("seekerqueen") || normalized == "queen" || normalized.Contains("thequeen")) return "Queen";
            if (normalized.Contains("fader")) return "Fader";

            return string.Empty;
        }

        /// <summary>
        /// Unknown non-empty keys come back unchanged, and a null or empty key gives the generic
        /// "Boss".
        /// </summary>
        internal static string DefaultDisplayName(string key)
        {
            switch (key)
            {
                case "Eikthyr": return "Eikthyr";
                case "TheElder": return "The Elder";
                case "Bonemass": return "Bonemass";
                case "Moder": return "Moder";
                case "Yagluth": return "Yagluth";
                case "Queen": return "The Queen";
                case "Fader": return "Fader";
                default: return string.IsNullOrEmpty(key) ? "Boss" : key;
            }
        }

        /// <summary>
        /// Parses the config string on every call. A stored but empty value counts as unset and
        /// falls back to the default name.
        /// </summary>
        internal static string GetDisplayName(WayfinderConfig config, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            Dictionary<string, string> values = Parse(config);
            string storedValue;

            if (values.TryGetValue(key, out storedValue) && !string.IsNullOrEmpty(storedValue))
            {
                return storedValue;
            }

            return DefaultDisplayName(key);
        }

        /// <summary>
        /// A null config or an empty key does nothing. An empty or whitespace-only value resets
        /// that key to its default name.
        /// </summary>
        internal static void SetDisplayName(WayfinderConfig config, string key, string value)
        {
            if (config == null || string.IsNullOrEmpty(key))
            {
                return;
            }

            Dictionary<string, string> values = Parse(config);
            string clean = string.IsNullOrEmpty(value) ? string.Empty : value.Trim();

            values[key] = string.IsNullOrEmpty(clean) ? DefaultDisplayName(key) : clean;
            // Rebuilds the whole string from the known keys, so pairs for any other key in the old
            // text are dropped.
            List<string> parts = new List<string>();

            for (int i = 0; i < _keys.Length; i++)
            {
                string bossKey = _keys[i];
                string bossValue;

                if (!values.TryGetValue(bossKey, out bossValue) || string.IsNullOrEmpty(bossValue))
                {
                    bossValue = DefaultDisplayName(bossKey);
                }

                // ';' and '=' are the separators Parse splits on, so they are blanked out of
                // names. Example: "Drake;Mom" for Moder is stored as "Moder=Drake Mom".
                bossValue = bossValue.Replace(";", " ").Replace("=", " ");
                parts.Add(bossKey + "=" + bossValue);
            }

            config.BossNameOverrides.Value = string.Join(";", parts.ToArray());
        }

        /// <summary>
        /// Returns an empty map for a null config. The map ignores case, so "moder=X" is found
        /// under "Moder". When a key repeats, the later pair wins.
        /// </summary>
        private static Dictionary<string, string> Parse(WayfinderConfig config)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (config == null)
            {
                return result;
            }

            string raw = config.BossNameOverrides.Value ?? string.Empty;
            string[] parts = raw.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < parts.Length; i++)
            {
                int separator = parts[i].IndexOf('=');

                // Skips pieces with no '=' and pieces that start with '=', since neither has a
                // key.
                if (separator <= 0)
                {
                    continue;
                }

                string key = parts[i].Substring(0, separator).Trim();
                string value = parts[i].Substring(separator + 1).Trim();

                if (!string.IsNullOrEmpty(key))
                {
                    result[key] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Lowercases the text and keeps only letters and digits, so spacing and punctuation cannot
        /// block a match. Example: "The Elder!" becomes "theelder".
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            char[] buffer = new char[value.Length];
            int count = 0;

            for (int i = 0; i < value.Length; i++)
            {
                char c = char.ToLowerInvariant(value[i]);

                if (char.IsLetterOrDigit(c))
                {
                    buffer[count++] = c;
                }
            }

            return new string(buffer, 0, count);
        }
    }
}
