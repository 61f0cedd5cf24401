/*
 * Prefix on the network scene's Destroy(GameObject) that hands the object to the gravestone
 * tracker before the destroy runs; it does nothing while that tracker is unset.
 */
using HarmonyLib;
using UnityEngine;

namespace CalneMex.Wayfinder.Patches
{
    [HarmonyPatch(typeof(ZNetScene), "Destroy", new System.Type[] { typeof(GameObject) })]
    internal static class GravestoneNetworkDestroyPatch
    {
        [HarmonyPrefix]
        private static void Prefix(GameObject __0)
        {
            if (WayfinderPlugin.Gravestones != null)
            {
                WayfinderPlugin.Gravestones.BeforePermanentNetworkDestroy(__0);
            }
        }
    }
}
