/*
 * Classifies pin records as dynamic vehicles that are either live or last-known, and turns their
 * lastSeenUnix stamp into an age and a short label. NowUnixSeconds feeds AgeSeconds, and
 * FormatLastSeen sorts that age into seconds, minutes, hours, days, months or years. Every method
 * accepts a null record and reports failure as 0, -1, an empty string or "unknown" instead of
 * throwing.
 */
using System;

namespace CalneMex.Wayfinder.Pins
{
    internal static class WayfinderDynamicState
    {
        /// <summary>
        /// Tick count of the Unix epoch; subtracting it from DateTime ticks and dividing by ticks
        /// per second gives Unix seconds.
        /// </summary>
        private const long UnixEpochTicks = 621355968000000000L;
        private const long TicksPerSecond = 10000000L;

        internal static bool IsDynamicVehicle(WayfinderPinRecord record)
        {
            return record != null &&
                   record.category == WayfinderPinCategory.Vehicle &&
                   record.source == WayfinderPinSource.Dynamic;
        }

        internal static bool IsLiveVehicle(WayfinderPinRecord record)
        {
            return IsDynamicVehicle(record) && record.dynamicLive;
        }

        internal static bool IsLastKnownVehicle(WayfinderPinRecord record)
        {
            // A non-live vehicle is last-known only with a positive lastSeenUnix, so a vehicle
            // with a zero stamp is neither live nor last-known.
            return IsDynamicVehicle(record) &&
                   !record.dynamicLive &&
                   record.lastSeenUnix > 0;
        }

        /// <summary>
        /// Returns 0 instead of a negative value or an exception, and AgeSeconds treats 0 as time
        /// being unavailable.
        /// </summary>
        internal static long NowUnixSeconds()
        {
            try
            {
                long ticks = DateTime.UtcNow.Ticks - UnixEpochTicks;
                if (ticks <= 0) return 0;
                return ticks / TicksPerSecond;
            }
            catch
            {
                return 0;
            }
        }

        internal static long AgeSeconds(WayfinderPinRecord record)
        {
            if (record == null || record.lastSeenUnix <= 0)
            {
                return -1;
            }

            long now = NowUnixSeconds();
            if (now <= 0)
            {
                return -1;
            }

            // A stamp later than the current time clamps to age 0 instead of going negative.
            long age = now - record.lastSeenUnix;
            return age < 0 ? 0 : age;
        }

        internal static string FormatLastSeen(WayfinderPinRecord record)
        {
            if (record == null)
            {
                return "unknown";
            }

            // Live records return "now" before any age check, even when the record is not a
            // dynamic vehicle.
            if (record.dynamicLive)
            {
                return "now";
            }

            long age = AgeSeconds(record);
            if (age < 0)
            {
                return "unknown";
            }

            if (age < 10)
            {
                return "just now";
            }

            if (age < 60)
            {
                return age + "s ago";
            }

            long minutes = age / 60;
            if (minutes < 60)
            {
                return minutes + "m ago";
            }

            long hours = minutes / 60;
            if (hours < 24)
            {
                return hours + "h ago";
            }

            long days = hours / 24;
            if (days < 30)
            {
                return days + "d ago";
            }

            // Months are 30-day blocks, and the extra days < 365 test keeps days 360 to 364
            // (months = 12) in months, so 362 days reads "12mo ago" while 365 days gives years = 1
            // and "1y ago".
            long months = days / 30;
            if (months < 12 || days < 365)
            {
                return months + "mo ago";
            }

            long years = days / 365;
            return years + "y ago";
        }

        internal static string GetVehicleStateLabel(WayfinderPinRecord record)
        {
            if (!IsDynamicVehicle(record))
            {
                return string.Empty;
            }

            return record.dynamicLive ? "LIVE" : "LAST KNOWN";
        }
    }
}
