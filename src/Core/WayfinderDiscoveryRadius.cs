namespace CalneMex.Wayfinder.Core
{
    internal static class WayfinderDiscoveryRadius
    {
        /// <summary>
        /// The area-scan radius in metres: the map's reveal radius (widened on foot as the
        /// exploration patch widens it) when the scan follows the map, else the manual setting.
        /// Without a map the manual setting is used.
        /// </summary>
        internal static float GetEffectiveAreaScanRadius(WayfinderConfig config)
        {
            if (!config.MatchAreaScanToMapRevealRadius.Value || Minimap.instance == null)
            {
                return UnityEngine.Mathf.Max(1f, config.AreaScanRadius.Value);
            }

            float radius = Minimap.instance.m_exploreRadius;
            if (config.ExpandedExploration.Value)
            {
                radius *= UnityEngine.Mathf.Max(0f, config.WalkingExploreMultiplier.Value);
            }

            return UnityEngine.Mathf.Max(1f, radius);
        }
    }
}
