/*
 * Temporarily scales the minimap's explore radius for one UpdateExplore call: the prefix saves the
 * radius and multiplies it by the sailing or walking setting, and the postfix puts the saved value
 * back. Harmony carries the saved state from the prefix to the postfix.
 */
using HarmonyLib;
using UnityEngine;

namespace CalneMex.Wayfinder.Patches
{
    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    internal static class ExplorationPatches
    {
        [HarmonyPrefix]
        private static void Prefix(Minimap __instance, Player player, ref ExploreState __state)
        {
            // Cleared first so the postfix leaves the radius alone whenever this prefix returns
            // early.
            __state.Modified = false;
            if (__instance == null || player == null || WayfinderPlugin.Settings == null || !WayfinderPlugin.Settings.Enabled.Value
                || !WayfinderPlugin.Settings.ExpandedExploration.Value)
            {
                return;
            }

            __state.OriginalRadius = __instance.m_exploreRadius;
            __state.Modified = true;

            bool sailing = player.IsAttachedToShip();
            float multiplier = sailing
                ? WayfinderPlugin.Settings.SailingExploreMultiplier.Value
                : WayfinderPlugin.Settings.WalkingExploreMultiplier.Value;
            // E.g. radius 100 with multiplier 2.5 gives 250, and a negative multiplier is clamped
            // to 0. Because the postfix restores 100, repeated calls never compound to 625.
            __instance.m_exploreRadius = __state.OriginalRadius * Mathf.Max(0f, multiplier);
        }

        [HarmonyPostfix]
        private static void Postfix(Minimap __instance, ExploreState __state)
        {
            if (__instance != null && __state.Modified)
            {
                __instance.m_exploreRadius = __state.OriginalRadius;
            }
        }

        private struct ExploreState
        {
            internal bool Modified;
            internal float OriginalRadius;
        }
    }
}
