/*
 * Maps a track slot index to one of five fixed colours and a display name, with GetColor also
 * applying a clamped alpha.
 */
using UnityEngine;

namespace CalneMex.Wayfinder.Tracking
{
    internal static class TrackedColorPalette
    {
        internal const int SlotCount = 5;

        internal static Color GetColor(int slot, float alpha)
        {
            Color color;

            switch (slot)
            {
                case 0:
                    color = new Color(0.32f, 1.00f, 0.34f, 1f);
                    break;

                case 1:
                    color = new Color(0.18f, 0.82f, 1.00f, 1f);
                    break;

                case 2:
                    color = new Color(1.00f, 0.72f, 0.18f, 1f);
                    break;

                case 3:
                    color = new Color(0.82f, 0.38f, 1.00f, 1f);
                    break;

                case 4:
                    color = new Color(1.00f, 0.28f, 0.22f, 1f);
                    break;

                // Slots outside 0 to 4, including negative ones, fall back to the slot 0 colour,
                // just as GetName falls back to its slot 0 name.
                default:
                    color = new Color(0.32f, 1.00f, 0.34f, 1f);
                    break;
            }

            // Alpha is clamped to the 0 to 1 range here, so callers can pass products such as
            // alpha * 0.15 without checking the range first.
            color.a = Mathf.Clamp01(alpha);
            return color;
        }

        internal static string GetName(int slot)
        {
            switch (slot)
            {
                case 0: return "Green";
                case 1: return "Cyan";
                case 2: return "Gold";
                case 3: return "Violet";
                case 4: return "Red";
                default: return "Green";
            }
        }
    }
}
