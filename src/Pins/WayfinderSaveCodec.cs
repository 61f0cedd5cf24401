/*
 * Reads and writes a world's pin data as a line-based text file: a header with marker, version,
 * world id and name, then one S line per suppressed key, one P line per pin, and M lines for each
 * pin's cluster members right after it. Fields are separated by '|' and every free-text value is
 * stored as Base64 of its UTF-8 bytes, so pipes and line breaks in names cannot split a line.
 * Write goes through a temporary file and keeps a .bak of the file it replaces. Read rejects a
 * file whose header or world id doesn't match and gives defaults to any trailing pin fields a line
 * lacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CalneMex.Wayfinder.Pins
{
    internal static class WayfinderSaveCodec
    {
        private const string Magic = "WAYFINDER_PINS";
        private const int FormatVersion = 11;

        internal static void Write(string path, WayfinderWorldData data)
        {
            // Silently does nothing for an empty path or null data; null entries in the key, pin
            // and member lists are skipped, as are empty suppressed keys.
            if (string.IsNullOrEmpty(path) || data == null)
            {
                return;
            }

            StringBuilder sb = new StringBuilder(8192);
            // Header fields go out as marker, format version, world id and encoded name, which
            // Read indexes as header[0] to header[3]; the id uses invariant digits so Read's
            // invariant parse gets it back exactly.
            sb.Append(Magic).Append('|')
              .Append(FormatVersion).Append('|')
              .Append(data.worldUid.ToString(CultureInfo.InvariantCulture)).Append('|')
              .Append(Encode(data.worldName))
              .AppendLine();

            if (data.suppressedKeys != null)
            {
                for (int i = 0; i < data.suppressedKeys.Count; i++)
                {
                    string key = data.suppressedKeys[i];
                    if (!string.IsNullOrEmpty(key))
                    {
                        sb.Append("S|").Append(Encode(key)).AppendLine();
                    }
                }
            }

            if (data.pins != null)
            {
                for (int i = 0; i < data.pins.Count; i++)
                {
                    WayfinderPinRecord r = data.pins[i];
                    if (r == null)
                    {
                        continue;
                    }
                    // A P line has 30 fields including the tag, in a fixed order that Read
                    // addresses by index, so a new field has to go at the end and be read behind a
                    // length check like the portal and override fields. Booleans are written as
                    // "1" or "0".
                    sb.Append("P|")
                      .Append(Encode(r.id)).Append('|')
                      .Append(Encode(r.displayName)).Append('|')
                      .Append(Encode(r.subtype)).Append('|')
                      .Append(Encode(r.iconKey)).Append('|')
                      .Append(((int)r.category).ToString(CultureInfo.InvariantCulture)).Append('|')
                      .Append(((int)r.source).ToString(CultureInfo.InvariantCulture)).Append('|')
                      .Append(FormatFloat(r.x)).Append('|')
                      .Append(FormatFloat(r.y)).Append('|')
                      .Append(FormatFloat(r.z)).Append('|')
                      .Append(FormatFloat(r.scale)).Append('|')
                      .Append(FormatFloat(r.colorR)).Append('|')
                      .Append(FormatFloat(r.colorG)).Append('|')
                      .Append(FormatFloat(r.colorB)).Append('|')
                      .Append(FormatFloat(r.colorA)).Append('|')
                      .Append(r.count.ToString(CultureInfo.InvariantCulture)).Append('|')
                      .Append(r.isCluster ? "1" : "0").Append('|')
                      .Append(r.favorite ? "1" : "0").Append('|')
                          .Append(r.tracked ? "1" : "0").Append('|')
                .Append(r.trackSlot.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(r.lastSeenUnix.ToString(CultureInfo.InvariantCulture)).Append('|')
                // Portal extension
                .Append(Encode(r.portalTag)).Append('|')
                .Append(r.portalConnectionKnown ? "1" : "0").Append('|')
                .Append(r.portalConnected ? "1" : "0").Append('|')
                .Append(r.portalStatusSeenUnix.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(r.portalNameOverride ? "1" : "0").Append('|')
                .Append(r.vehicleNameOverride ? "1" : "0").Append('|')
                .Append(r.iconOverride ? "1" : "0").Append('|')
                .Append(Encode(r.iconOverrideKey)).Append('|')
                .Append(r.portalVerified ? "1" : "0")
                      .AppendLine();

                    if (r.members != null)
                    {
                        for (int j = 0; j < r.members.Count; j++)
                        {
                            WayfinderClusterMember m = r.members[j];
                            if (m == null)
                            {
                                continue;
                            }
                            // Each member line carries its pin's id and follows that pin, because
                            // Read only attaches an M line to a pin it has already seen.
                            sb.Append("M|")
                              .Append(Encode(r.id)).Append('|')
                              .Append(Encode(m.key)).Append('|')
                              .Append(FormatFloat(m.x)).Append('|')
                              .Append(FormatFloat(m.y)).Append('|')
                              .Append(FormatFloat(m.z))
                              .AppendLine();
                        }
                    }
                }
            }

            // The complete text goes to a side file first, so the target is only replaced once the
            // new content has been fully written.
            string tmp = path + ".tmp";
            // UTF-8 without a byte order mark.
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                string bak = path + ".bak";
                try
                {
                    // Swaps the new file in and moves the old one to .bak in one call; the last
                    // argument ignores metadata merge errors.
                    File.Replace(tmp, path, bak, true);
                }
                catch
                {
                    // When Replace fails, the old file is copied to .bak best-effort, with a
                    // failed backup ignored; the temp file is then copied over the target and
                    // deleted, and a failure there propagates to the caller.
                    try
                    {
                        File.Copy(path, bak, true);
                    }
                    catch
                    {
                    }

                    try
                    {
                        File.Copy(tmp, path, true);
                        File.Delete(tmp);
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            else
            {
                // No existing file to back up, so the temp file is simply renamed.
                File.Move(tmp, path);
            }
        }

        internal static WayfinderWorldData Read(string path, long expectedWorldUid, string fallbackWorldName)
        {
            // Returns null when the file is missing or empty, the header has fewer than four
            // fields or the wrong marker, or the world id doesn't parse or differs from
            // expectedWorldUid; an expected id of 0 accepts any world.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            string[] lines = File.ReadAllLines(path);
            if (lines == null || lines.Length == 0)
            {
                return null;
            }

            string[] header = lines[0].Split('|');
            if (header.Length < 4 || !string.Equals(header[0], Magic, StringComparison.Ordinal))
            {
                return null;
            }

            long uid;
            if (!long.TryParse(header[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out uid))
            {
                return null;
            }

            if (expectedWorldUid != 0L && uid != expectedWorldUid)
            {
                return null;
            }

            // An unparsable version becomes 1; it is only stored, since field parsing below
            // depends on each line's field count.
            int schemaVersion = ParseInt(header[1], 1);
            WayfinderWorldData data = new WayfinderWorldData();
            data.schemaVersion = schemaVersion;
            data.worldUid = uid;
            data.worldName = Decode(header[3]);
            // An empty or undecodable name falls back to the caller's name.
            if (string.IsNullOrEmpty(data.worldName))
            {
                data.worldName = fallbackWorldName ?? string.Empty;
            }

            data.pins = new List<WayfinderPinRecord>();
            data.suppressedKeys = new List<string>();

            // Ordinal map from pin id to record so M lines can find their owner.
            Dictionary<string, WayfinderPinRecord> byId = new Dictionary<string, WayfinderPinRecord>(StringComparer.Ordinal);

            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }

                // Base64 text never contains '|', so splitting on it cannot cut an encoded value
                // apart.
                string[] p = line.Split('|');
                if (p.Length == 0)
                {
                    continue;
                }

                // Lines with an unknown tag or too few fields for their tag are skipped.
                if (p[0] == "S" && p.Length >= 2)
                {
                    string key = Decode(p[1]);
                    if (!string.IsNullOrEmpty(key))
                    {
                        data.suppressedKeys.Add(key);
                    }
                    continue;
                }

                // The first 18 fields are required, and each later one is read only when the line
                // is long enough. E.g. a 21-field line keeps tracked, trackSlot and lastSeenUnix
                // but gets an empty portal tag, no overrides and an empty icon override key.
                if (p[0] == "P" && p.Length >= 18)
                {
                    WayfinderPinRecord rec = new WayfinderPinRecord();
                    rec.id = Decode(p[1]);
                    rec.displayName = Decode(p[2]);
                    rec.subtype = Decode(p[3]);
                    rec.iconKey = Decode(p[4]);
                    // Unparsable numbers fall back per field: 0 for category, source and position,
                    // 1 for scale, color and count.
                    rec.category = (WayfinderPinCategory)ParseInt(p[5], 0);
                    rec.source = (WayfinderPinSource)ParseInt(p[6], 0);
                    rec.x = ParseFloat(p[7], 0f);
                    rec.y = ParseFloat(p[8], 0f);
                    rec.z = ParseFloat(p[9], 0f);
                    rec.scale = ParseFloat(p[10], 1f);
                    rec.colorR = ParseFloat(p[11], 1f);
                    rec.colorG = ParseFloat(p[12], 1f);
                    rec.colorB = ParseFloat(p[13], 1f);
                    rec.colorA = ParseFloat(p[14], 1f);
                    rec.count = ParseInt(p[15], 1);
                    // Any text other than "1" reads as false.
                    rec.isCluster = p[16] == "1";
                    rec.favorite = p[17] == "1";
                    rec.tracked = p.Length >= 19 && p[18] == "1";
                    rec.trackSlot = p.Length >= 20 ? ParseInt(p[19], -1) : -1;
                    rec.lastSeenUnix = p.Length >= 21 ? ParseLong(p[20], 0L) : 0L;
                    rec.dynamicLive = false;
                    rec.portalTag = p.Length >= 22 ? Decode(p[21]) : string.Empty;
                    rec.portalConnectionKnown = p.Length >= 23 && p[22] == "1";
                    rec.portalConnected = p.Length >= 24 && p[23] == "1";
                    rec.portalStatusSeenUnix = p.Length >= 25 ? ParseLong(p[24], 0L) : 0L;
                    rec.portalNameOverride = p.Length >= 26 && p[25] == "1";
                    rec.vehicleNameOverride = p.Length >= 27 && p[26] == "1";
                    rec.iconOverride = p.Length >= 28 && p[27] == "1";
                    rec.iconOverrideKey = p.Length >= 29 ? Decode(p[28]) : string.Empty;
                    // Non-portal pins always count as verified; a portal line without a 30th field
                    // comes back unverified.
                    rec.portalVerified = rec.category != WayfinderPinCategory.Portal
                        || (p.Length >= 30 && p[29] == "1");
                    rec.portalLive = false;
                    // An untracked pin never keeps a slot, whatever the file says.
                    if (!rec.tracked)
                    {
                        rec.trackSlot = -1;
                    }

                    rec.members = new List<WayfinderClusterMember>();

                    // A pin with no id gets a fresh GUID so it still has a key in byId.
                    if (string.IsNullOrEmpty(rec.id))
                    {
                        rec.id = Guid.NewGuid().ToString("N");
                    }

                    data.pins.Add(rec);
                    // With duplicate ids both records stay in the list but the map points at the
                    // later one, so the M lines that follow attach to it.
                    byId[rec.id] = rec;
                    continue;
                }

                if (p[0] == "M" && p.Length >= 6)
                {
                    string ownerId = Decode(p[1]);
                    WayfinderPinRecord owner;
                    // A member whose owner id hasn't appeared in an earlier P line is dropped.
                    if (byId.TryGetValue(ownerId, out owner) && owner != null)
                    {
                        owner.members.Add(new WayfinderClusterMember
                        {
                            key = Decode(p[2]),
                            x = ParseFloat(p[3], 0f),
                            y = ParseFloat(p[4], 0f),
                            z = ParseFloat(p[5], 0f)
                        });
                    }
                }
            }

            return data;
        }

        private static string Encode(string value)
        {
            // Null and empty both encode as an empty field and decode as empty, so a null string
            // reads back as "".
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Text that isn't valid Base64 decodes to empty instead of failing the whole read.
        /// </summary>
        private static string Decode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            try
            {
                byte[] bytes = Convert.FromBase64String(value);
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string FormatFloat(float value)
        {
            // "R" writes text that parses back to the same float, and the invariant culture keeps
            // '.' as the decimal point, never a locale comma that Read would reject.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every parser here uses the invariant culture, so any unparsable or empty field yields
        /// the caller's fallback.
        /// </summary>
        private static float ParseFloat(string value, float fallback)
        {
            float parsed;
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        private static int ParseInt(string value, int fallback)
        {
            int parsed;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        private static long ParseLong(string value, long fallback)
        {
            long parsed;
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }
    }
}
