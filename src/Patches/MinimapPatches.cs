/*
 * Hooks minimap and other game methods with Harmony and forwards each call to the plugin's
 * services, checking the service it uses for null first. Minimap prefixes ask the pin manager UI
 * or map service whether the game's own update, click and pin-removal code may run, and return
 * false to skip it. Postfixes hand the minimap to the map service after start, after pin updates
 * and after each update to enforce ship marker visibility. Other hooks report picked resources,
 * damaged rocks and destructibles, portal tag changes, item registry updates and loaded tombstones
 * to the discovery, diagnostics, portal, icon and gravestone services.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalneMex.Wayfinder.Patches
{
    [HarmonyPatch(typeof(Minimap))]
    internal static class MinimapPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        private static void StartPostfix(Minimap __instance)
        {
            // Runs after the minimap's own Start, so the map service receives an instance whose
            // setup has already run.
            if (WayfinderPlugin.Map != null)
            {
                WayfinderPlugin.Map.OnMinimapStarted(__instance);
            }
        }

        /// <summary>
        /// Returning false skips the whole Minimap.Update, not only its key handling, while the pin
        /// manager wants the keyboard. Harmony still runs postfixes on a skipped method, so the
        /// ship marker postfix below fires anyway.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("Update")]
        private static bool UpdatePrefix()
        {
            return WayfinderPlugin.PinManagerUI == null || !WayfinderPlugin.PinManagerUI.ShouldBlockMapKeyboardInput();
        }

        /// <summary>
        /// Runs after the game has refreshed its pins, so the map service sees them in their
        /// updated state.
        /// </summary>
        [HarmonyPatch("UpdatePins")]
        [HarmonyPostfix]
        private static void UpdatePinsPostfix(Minimap __instance)
        {
            if (WayfinderPlugin.Map != null)
            {
                WayfinderPlugin.Map.AfterUpdatePins(__instance);
            }
        }

        /// <summary>
        /// Targets the overload taking a position and a radius, whose arguments are bound by index
        /// as __0 and __1. The map service decides whether the original runs; when it returns
        /// false, whatever it stored in __result becomes the call's return value.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("RemovePin", new Type[] { typeof(Vector3), typeof(float) })]
        private static bool RemovePinAtPrefix(Vector3 __0, float __1, ref bool __result)
        {
            if (WayfinderPlugin.Map == null)
            {
                return true;
            }

            return WayfinderPlugin.Map.BeforeRemovePinAt(__0, __1, ref __result);
        }

        /// <summary>
        /// Overload taking the pin itself; a false answer from the map service skips the game's
        /// removal of that pin.
        /// </summary>
        [HarmonyPatch("RemovePin", new Type[] { typeof(Minimap.PinData) })]
        [HarmonyPrefix]
        private static bool RemovePinPrefix(Minimap.PinData __0)
        {
            if (WayfinderPlugin.Map == null)
            {
                return true;
            }

            return WayfinderPlugin.Map.BeforeRemovePin(__0);
        }

        /// <summary>
        /// Double-click, left-down and left-click each consult the pin manager first, and a false
        /// answer keeps the game's handler from running.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("OnMapDblClick")]
        private static bool OnMapDblClickPrefix()
        {
            return WayfinderPlugin.PinManagerUI == null || WayfinderPlugin.PinManagerUI.BeforeVanillaMapDoubleClick();
        }

        [HarmonyPrefix]
        [HarmonyPatch("OnMapLeftDown")]
        private static bool OnMapLeftDownPrefix()
        {
            return WayfinderPlugin.PinManagerUI == null || WayfinderPlugin.PinManagerUI.BeforeVanillaMapLeftDown();
        }

        [HarmonyPrefix]
        [HarmonyPatch("OnMapLeftClick")]
        private static bool OnMapLeftClickPrefix()
        {
            // Without a pin manager the game's left-click handler always runs.
            if (WayfinderPlugin.PinManagerUI == null)
            {
                return true;
            }

            // The pin manager's click hook runs first and may veto on its own; only after that is
            // pointer blocking checked, so the hook is called even when the pointer would be
            // blocked.
            if (!WayfinderPlugin.PinManagerUI.BeforeVanillaMapLeftClick())
            {
                return false;
            }

            return !WayfinderPlugin.PinManagerUI.ShouldBlockMapPointerInput();
        }

        [HarmonyPrefix]
        [HarmonyPatch("OnMapMiddleClick")]
        private static bool OnMapMiddleClickPrefix()
        {
            // Middle click is gated only by pointer blocking, with no separate pre-click hook.
            return WayfinderPlugin.PinManagerUI == null || !WayfinderPlugin.PinManagerUI.ShouldBlockMapPointerInput();
        }
    }

    /// <summary>
    /// Applies the pointer-blocking prefix to whichever of the right-click and remove-under-pointer
    /// methods the minimap has.
    /// </summary>
    [HarmonyPatch]
    internal static class MinimapRightClickCompatibilityPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Guards against yielding the same method twice.
            HashSet<MethodBase> yielded = new HashSet<MethodBase>();

            string[] names = new string[]
            {
                "OnMapRightClick",
                "RemovePinUnderPointer"
            };

            for (int index = 0; index < names.Length; index++)
            {
                // Matches only a parameterless instance method of that name, public or not. A
                // missing method gives null and is skipped, so the patch applies to whatever
                // subset exists.
                MethodInfo method = typeof(Minimap).GetMethod(
                    names[index],
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);

                if (method != null && yielded.Add(method))
                {
                    yield return method;
                }
            }
        }

        private static bool Prefix()
        {
            // Harmony applies this single prefix to every method yielded above.
            return WayfinderPlugin.PinManagerUI == null || !WayfinderPlugin.PinManagerUI.ShouldBlockMapPointerInput();
        }
    }

    /// <summary>
    /// Enforces native ship marker visibility on the minimap after each native
    /// Minimap refresh.
    /// </summary>
    [HarmonyPatch]
    internal static class NativeShipMarkerPatches
    {
        /// <summary>
        /// Update and LateUpdate are each yielded only when present, so the postfix runs after
        /// either or both.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            HashSet<MethodBase> yielded = new HashSet<MethodBase>();

            // Patch each native Minimap refresh path that is present.
            MethodInfo updateMethod = FindOptionalInstanceMethod(typeof(Minimap), "Update");
            if (updateMethod != null && yielded.Add(updateMethod))
            {
                yield return updateMethod;
            }

            MethodInfo lateUpdateMethod = FindOptionalInstanceMethod(typeof(Minimap), "LateUpdate");
            if (lateUpdateMethod != null && yielded.Add(lateUpdateMethod))
            {
                yield return lateUpdateMethod;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the type or name is missing, when no parameterless
        /// method matches, or when reflection itself throws, so TargetMethods can just skip it.
        /// </summary>
        private static MethodInfo FindOptionalInstanceMethod(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            try
            {
                return type.GetMethod(
                    name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);
            }
            catch
            {
                return null;
            }
        }

        private static void Postfix(Minimap __instance)
        {
            // Nothing is enforced while the plugin is disabled or before the map service exists.
            if (__instance == null || WayfinderPlugin.Map == null
                || WayfinderPlugin.Settings == null || !WayfinderPlugin.Settings.Enabled.Value)
            {
                return;
            }

            // Exceptions from enforcement are swallowed so a failure here cannot break the
            // minimap's update, which runs every frame.
            try
            {
                WayfinderPlugin.Map.EnforceNativeShipMarkerVisibility(__instance);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
    internal static class ObjectDBUpdateRegistersPatch
    {
        /// <summary>
        /// Only flags the icon service after the object database re-registers its entries; any
        /// rebuild is left to that service.
        /// </summary>
        private static void Postfix()
        {
            if (WayfinderPlugin.Icons != null)
            {
                WayfinderPlugin.Icons.MarkDirty();
            }
        }
    }

    /// <summary>
    /// Refreshes the portal's state when Valheim sets its tag text.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "SetText")]
    internal static class PortalTagSetTextPatch
    {
        /// <summary>
        /// Resyncs the portal from the instance after its tag is set rather than passing on the
        /// text argument. Exceptions are swallowed so a sync failure cannot fail the tag change.
        /// </summary>
        private static void Postfix(TeleportWorld __instance, string text)
        {
            if (__instance == null || WayfinderPlugin.Portals == null)
            {
                return;
            }

            try
            {
                WayfinderPlugin.Portals.ForceSyncPortal(__instance);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch]
    internal static class ResourceDiscoveryPatches
    {
        [HarmonyPatch(typeof(Pickable), "Interact")]
        [HarmonyPostfix]
        private static void PickableInteractPostfix(Pickable __instance, Humanoid character, bool __result)
        {
            // Counts only interactions that succeeded and were made by the local player; picks by
            // other characters are ignored.
            if (__result && ReferenceEquals(character, Player.m_localPlayer) && WayfinderPlugin.Discovery != null)
            {
                WayfinderPlugin.Discovery.ObservePickable(__instance);
            }
        }

        [HarmonyPatch(typeof(MineRock), "Damage")]
        [HarmonyPostfix]
        private static void MineRockDamagePostfix(MineRock __instance, HitData hit)
        {
            // The hit is logged before discovery runs, so the log entry exists even if the
            // discovery call throws.
            if (WayfinderPlugin.OreDiagnostics != null && __instance != null)
            {
                WayfinderPlugin.OreDiagnostics.LogHit(__instance.gameObject, hit, "MineRock.Damage");
            }

            if (WayfinderPlugin.Discovery != null)
            {
                WayfinderPlugin.Discovery.ObserveMineRock(__instance, hit);
            }
        }

        [HarmonyPatch(typeof(MineRock5), "Damage")]
        [HarmonyPostfix]
        private static void MineRock5DamagePostfix(MineRock5 __instance, HitData hit)
        {
            // Same order as the MineRock hook: diagnostics first, then discovery.
            if (WayfinderPlugin.OreDiagnostics != null && __instance != null)
            {
                WayfinderPlugin.OreDiagnostics.LogHit(__instance.gameObject, hit, "MineRock5.Damage");
            }

            if (WayfinderPlugin.Discovery != null)
            {
                WayfinderPlugin.Discovery.ObserveMineRock5(__instance, hit);
            }
        }

        [HarmonyPatch]
        private static class GenericDestructibleDamageDiagnosticPatch
        {
            /// <summary>
            /// Looks up Destructible and WearNTear by name and skips any that cannot be found.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                string[] typeNames = new string[] { "Destructible", "WearNTear" };
                for (int typeIndex = 0; typeIndex < typeNames.Length; typeIndex++)
                {
                    Type type = HarmonyLib.AccessTools.TypeByName(typeNames[typeIndex]);
                    if (type == null)
                    {
                        continue;
                    }

                    MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int methodIndex = 0; methodIndex < methods.Length; methodIndex++)
                    {
                        MethodInfo method = methods[methodIndex];
                        if (method.Name != "Damage")
                        {
                            continue;
                        }

                        ParameterInfo[] parameters = method.GetParameters();
                        // Only instance Damage methods taking exactly one HitData are patched, so
                        // the postfix's hit parameter always binds.
                        if (parameters.Length == 1 && parameters[0].ParameterType == typeof(HitData))
                        {
                            yield return method;
                        }
                    }
                }
            }

            private static void Postfix(object __instance, HitData hit, MethodBase __originalMethod)
            {
                // __instance is typed as object because one postfix serves both types; anything
                // that isn't a Component is ignored.
                Component component = __instance as Component;
                if (component == null || WayfinderPlugin.OreDiagnostics == null)
                {
                    return;
                }

                // Labels the log entry with the patched method, e.g. "WearNTear.Damage", and falls
                // back to "GenericDamage" when Harmony provides no method.
                string source = __originalMethod == null || __originalMethod.DeclaringType == null
                    ? "GenericDamage"
                    : __originalMethod.DeclaringType.Name + "." + __originalMethod.Name;

                if (WayfinderPlugin.OreDiagnostics != null)
                {
                    WayfinderPlugin.OreDiagnostics.LogHit(component.gameObject, hit, source);
                }

                if (WayfinderPlugin.Discovery != null)
                {
                    WayfinderPlugin.Discovery.ObserveDestructibleDrop(component.gameObject, hit);
                }
            }
        }
    }

    /// <summary>
    /// Awake and Setup both pass the tombstone to the same registration, so one tombstone can be
    /// registered twice: once when its object wakes and again when Setup runs.
    /// </summary>
    [HarmonyPatch(typeof(TombStone), "Awake")]
    internal static class TombStoneAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(TombStone __instance)
        {
            if (WayfinderPlugin.Gravestones != null)
            {
                WayfinderPlugin.Gravestones.RegisterLoadedGrave(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(TombStone), "Setup")]
    internal static class TombStoneSetupPatch
    {
        [HarmonyPostfix]
        private static void Postfix(TombStone __instance)
        {
            if (WayfinderPlugin.Gravestones != null)
            {
                WayfinderPlugin.Gravestones.RegisterLoadedGrave(__instance);
            }
        }
    }
}
