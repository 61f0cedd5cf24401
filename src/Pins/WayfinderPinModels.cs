/*
 * Defines the serializable pin record kept for each world, the per-world container of pins and
 * suppressed keys, and helpers that turn a portal record's tag, connection flags and status time
 * into display labels. Position and color are stored as separate float fields and exposed through
 * properties that build a new value on each read, so changing a returned copy leaves the record
 * untouched. Fields marked non-serialized hold live runtime state; the save codec neither writes
 * them nor keeps them across a load.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalneMex.Wayfinder.Pins
{
    [Serializable]
    internal sealed class WayfinderPinRecord
    {
        public string id;
        public string displayName;
        public string subtype;
        public string iconKey;
        public bool iconOverride;
        public string iconOverrideKey;
        public WayfinderPinCategory category;
        public WayfinderPinSource source;

        public float x;
        public float y;
        public float z;

        public Vector3 Position
        {
            get { return new Vector3(x, y, z); }
            set
            {
                x = value.x;
                y = value.y;
                z = value.z;
            }
        }

        /// <summary>
        /// Defaults give a full-size, opaque white pin counting one item.
        /// </summary>
        public float scale = 1f;
        public float colorR = 1f;
        public float colorG = 1f;
        public float colorB = 1f;
        public float colorA = 1f;

        public Color Color
        {
            get { return new Color(colorR, colorG, colorB, colorA); }
            set
            {
                colorR = value.r;
                colorG = value.g;
                colorB = value.b;
                colorA = value.a;
            }
        }

        public int count = 1;
        public bool isCluster;
        public bool favorite;
        public bool tracked;
        /// <summary>
        /// -1 means no slot; the save reader forces it back to -1 whenever tracked is false.
        /// </summary>
        public int trackSlot = -1;
        /// <summary>
        /// Unix seconds, with 0 meaning not recorded; the save reader uses 0 when the field is
        /// absent.
        /// </summary>
        public long lastSeenUnix;
        public bool vehicleNameOverride;

        [NonSerialized]
        public bool dynamicLive;
        [NonSerialized]
        public float dynamicLastObservedRealtime;

        /// <summary>
        /// Cluster members; the save codec writes them as separate lines straight after their pin.
        /// </summary>
        public List<WayfinderClusterMember> members = new List<WayfinderClusterMember>();

        // Portal extensions
        public string portalTag;
        /// <summary>
        /// portalConnected only matters when portalConnectionKnown is set; GetConnectionLabel
        /// ignores it otherwise.
        /// </summary>
        public bool portalConnectionKnown;
        public bool portalConnected;
        public long portalStatusSeenUnix;
        public bool portalNameOverride;
        /// <summary>
        /// The save reader sets this true for every non-portal record, so only portals can come
        /// back unverified.
        /// </summary>
        public bool portalVerified;
        [NonSerialized]
        public bool portalLive;
    }

    /// <summary>
    /// Portal-specific pure helpers.
    /// </summary>
    internal static class WayfinderPortalState
    {
        internal static bool IsPortal(WayfinderPinRecord record)
        {
            return record != null && record.category == WayfinderPinCategory.Portal;
        }

        internal static string GetTagLabel(WayfinderPinRecord record)
        {
            if (record == null || string.IsNullOrEmpty(record.portalTag))
            {
                return "Untagged";
            }

            return record.portalTag;
        }

        /// <summary>
        /// Produces one of four shapes: empty for non-portals; "Unknown" or "Not currently
        /// verified" when no connection was observed; "Connected (live)" or "Unconnected (live)"
        /// while live; otherwise e.g. "Last observed unconnected — 5m ago", with the age part
        /// dropped when FormatStatusAge returns empty.
        /// </summary>
        internal static string GetConnectionLabel(WayfinderPinRecord record)
        {
            if (!IsPortal(record))
            {
                return string.Empty;
            }

            if (!record.portalConnectionKnown)
            {
                return record.portalLive ? "Unknown" : "Not currently verified";
            }

            string label = record.portalConnected ? "Connected" : "Unconnected";
            if (record.portalLive)
            {
                return label + " (live)";
            }

            string age = FormatStatusAge(record);
            return "Last observed " + label.ToLowerInvariant()
                + (string.IsNullOrEmpty(age) ? string.Empty : " — " + age);
        }

        /// <summary>
        /// Buckets the time since portalStatusSeenUnix into "just now" under 10s, then seconds,
        /// minutes, hours, days, 30-day months and 365-day years, each rounded down. E.g. 3,700s
        /// gives 61 minutes, then 1 hour, so "1h ago"; 364 days gives 12 months but stays under 365
        /// days, so "12mo ago".
        /// </summary>
        internal static string FormatStatusAge(WayfinderPinRecord record)
        {
            if (record == null || record.portalStatusSeenUnix <= 0L)
            {
                return string.Empty;
            }

            long now = WayfinderDynamicState.NowUnixSeconds();
            if (now <= 0L)
            {
                return string.Empty;
            }

            long age = now - record.portalStatusSeenUnix;
            // A status time ahead of the clock is clamped to zero and shown as "just now".
            if (age < 0L)
            {
                age = 0L;
            }

            if (age < 10L)
            {
                return "just now";
            }
            if (age < 60L)
            {
                return age + "s ago";
            }

            long minutes = age / 60L;
            if (minutes < 60L)
            {
                return minutes + "m ago";
            }

            long hours = minutes / 60L;
            if (hours < 24L)
            {
                return hours + "h ago";
            }

            long days = hours / 24L;
            if (days < 30L)
            {
                return days + "d ago";
            }

            long months = days / 30L;
            if (months < 12L || days < 365L)
            {
                return months + "mo ago";
            }

            long years = days / 365L;
            return years + "y ago";
        }
    }

    [Serializable]
    internal sealed class WayfinderWorldData
    {
        public long worldUid;
        public string worldName;
        /// <summary>
        /// Matches the save codec's FormatVersion; the reader overwrites it with the version found
        /// in the file header.
        /// </summary>
        public int schemaVersion = 11;
        public List<WayfinderPinRecord> pins = new List<WayfinderPinRecord>();
        public List<string> suppressedKeys = new List<string>();
    }
}
