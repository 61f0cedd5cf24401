/*
 * Keeps a live discovery registry in step with game objects and suppresses gameplay input while
 * the pin manager's text input is active. Locations, portals, spawn areas, traders, ships and
 * carts are registered in postfixes on their start-up methods, after the original has run.
 * Locations, ships and carts are unregistered in prefixes on their teardown methods, before the
 * original runs. When a WearNTear piece is destroyed, the vehicle and portal trackers on
 * WayfinderPlugin are notified. The bool and float ZInput patches and the TakeInput patch have no
 * HarmonyPatch attribute, so they apply only when Install is called. All input patches read the
 * shared WayfinderPlugin.PinManagerUI state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using CalneMex.Wayfinder.Discovery;

namespace CalneMex.Wayfinder.Patches
{
    [HarmonyPatch(typeof(Location), "Awake")]
    internal static class WayfinderLocationRegistryAwakePatch
    {
        /// <summary>
        /// Runs after Location.Awake has finished, so the registry receives an initialized
        /// instance.
        /// </summary>
        private static void Postfix(Location __instance)
        {
            LiveDiscoveryRegistry.RegisterLocation(__instance);
        }
    }

    [HarmonyPatch(typeof(Location), "OnDestroy")]
    internal static class WayfinderLocationRegistryDestroyPatch
    {
        /// <summary>
        /// Runs before the original OnDestroy body, so the instance is unregistered while its state
        /// is still intact.
        /// </summary>
        private static void Prefix(Location __instance)
        {
            LiveDiscoveryRegistry.UnregisterLocation(__instance);
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Awake")]
    internal static class WayfinderPortalRegistryAwakePatch
    {
        private static void Postfix(TeleportWorld __instance)
        {
            LiveDiscoveryRegistry.RegisterPortal(__instance);
        }
    }

    [HarmonyPatch(typeof(SpawnArea), "Awake")]
    internal static class WayfinderSpawnAreaRegistryAwakePatch
    {
        private static void Postfix(SpawnArea __instance)
        {
            LiveDiscoveryRegistry.RegisterSpawnArea(__instance);
        }
    }

    [HarmonyPatch(typeof(Trader), "Start")]
    internal static class WayfinderTraderRegistryStartPatch
    {
        private static void Postfix(Trader __instance)
        {
            LiveDiscoveryRegistry.RegisterTrader(__instance);
        }
    }

    [HarmonyPatch]
    internal static class WayfinderVehicleRegistryAddPatches
    {
        /// <summary>
        /// Types and methods are resolved by name at runtime, and a missing one is skipped. An
        /// absent Ship therefore does not stop Vagon from being patched, and the reverse.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo shipOnEnable = FindOptionalInstanceMethod("Ship", "OnEnable");
            if (shipOnEnable != null)
            {
                yield return shipOnEnable;
            }

            MethodInfo cartAwake = FindOptionalInstanceMethod("Vagon", "Awake");
            if (cartAwake != null)
            {
                yield return cartAwake;
            }
        }

        /// <summary>
        /// __originalMethod identifies which target fired, so one postfix serves both types. For
        /// example, Vagon.Awake gives isCart true and Ship.OnEnable gives false.
        /// </summary>
        private static void Postfix(Component __instance, MethodBase __originalMethod)
        {
            LiveDiscoveryRegistry.RegisterVehicle(__instance, IsCart(__originalMethod));
        }

        internal static MethodInfo FindOptionalInstanceMethod(string typeName, string methodName)
        {
            Type type = AccessTools.TypeByName(typeName);
            // Type.EmptyTypes restricts the lookup to the parameterless overload, and a missing
            // type yields null instead of throwing.
            return type == null ? null : AccessTools.Method(type, methodName, Type.EmptyTypes);
        }

        internal static bool IsCart(MethodBase method)
        {
            // Compares only the declaring type's simple name, ordinally, so the namespace is
            // ignored and a null method returns false.
            return method != null
                && method.DeclaringType != null
                && string.Equals(method.DeclaringType.Name, "Vagon", StringComparison.Ordinal);
        }
    }

    [HarmonyPatch]
    internal static class WayfinderVehicleRegistryRemovePatches
    {
        /// <summary>
        /// Mirrors the add patches in pairs: Ship uses OnEnable with OnDisable, and Vagon uses
        /// Awake with OnDestroy. The isCart flag passed on removal matches the one passed on
        /// registration.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo shipOnDisable = WayfinderVehicleRegistryAddPatches.FindOptionalInstanceMethod("Ship", "OnDisable");
            if (shipOnDisable != null)
            {
                yield return shipOnDisable;
            }

            MethodInfo cartOnDestroy = WayfinderVehicleRegistryAddPatches.FindOptionalInstanceMethod("Vagon", "OnDestroy");
            if (cartOnDestroy != null)
            {
                yield return cartOnDestroy;
            }
        }

        /// <summary>
        /// A prefix, so the vehicle leaves the registry before the original teardown runs.
        /// </summary>
        private static void Prefix(Component __instance, MethodBase __originalMethod)
        {
            LiveDiscoveryRegistry.UnregisterVehicle(__instance, WayfinderVehicleRegistryAddPatches.IsCart(__originalMethod));
        }
    }

    [HarmonyPatch]
    internal static class VehicleDestructionPatches
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            Type wearNTear = AccessTools.TypeByName("WearNTear");
            if (wearNTear == null)
            {
                yield break;
            }

            // Ensures that no MethodBase is handed to Harmony twice from this enumerator.
            HashSet<MethodBase> yielded = new HashSet<MethodBase>();
            MethodInfo destroy = FindOptionalInstanceMethod(wearNTear, "Destroy");
            if (destroy != null && yielded.Add(destroy))
            {
                yield return destroy;
            }

            MethodInfo destroyNow = FindOptionalInstanceMethod(wearNTear, "DestroyNow");
            if (destroyNow != null && yielded.Add(destroyNow))
            {
                yield return destroyNow;
            }
        }

        /// <summary>
        /// Unlike the AccessTools lookup, this matches by name alone, ignoring parameters, and
        /// returns the first match in reflection order. Any reflection exception is turned into
        /// null.
        /// </summary>
        private static MethodInfo FindOptionalInstanceMethod(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            MethodInfo[] methods = null;
            try
            {
                const BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                methods = type.GetMethods(bindingFlags);
            }
            catch
            {
                return null;
            }

            if (methods == null)
            {
                return null;
            }

            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method != null && string.Equals(method.Name, name, StringComparison.Ordinal))
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs for every WearNTear piece destroyed, not only vehicles, and returns early when
        /// neither tracker exists. The gameObject null check uses Unity's overloaded equality,
        /// which also treats already-destroyed objects as null.
        /// </summary>
        private static void Prefix(object __instance)
        {
            if ((WayfinderPlugin.Vehicles == null && WayfinderPlugin.Portals == null) || __instance == null)
            {
                return;
            }

            Component component = __instance as Component;
            if (component == null || component.gameObject == null)
            {
                return;
            }

            // Each tracker is notified inside its own try. A throw from the vehicle tracker still
            // lets the portal tracker be notified, and no exception escapes into the game's
            // destroy path.
            try
            {
                if (WayfinderPlugin.Vehicles != null)
                {
                    WayfinderPlugin.Vehicles.NotifyDestroyed(component.gameObject);
                }
            }
            catch
            {
            }

            try
            {
                if (WayfinderPlugin.Portals != null)
                {
                    WayfinderPlugin.Portals.NotifyDestroyed(component.gameObject);
                }
            }
            catch
            {
            }
        }
    }

    internal static class WayfinderGameplayInputCaptureInstaller
    {
        /// <summary>
        /// Bool ZInput methods are matched by exact ordinal name plus bool return type, so every
        /// declared overload with a listed name gets the bool prefix.
        /// </summary>
        private static readonly string[] BoolMethodNames = new string[]
        {
            "GetButton",
            "GetButtonDown",
            "GetButtonUp",
            "GetKey",
            "GetKeyDown",
            "GetKeyUp",
            "GetMouseButton",
            "GetMouseButtonDown",
            "GetMouseButtonUp"
        };

        /// <summary>
        /// Float ZInput methods are matched the same way by name plus float return type. Each one
        /// is forced to 0 while text input is active.
        /// </summary>
        private static readonly string[] FloatMethodNames = new string[]
        {
            "GetAxis",
            "GetJoyLTrigger",
            "GetJoyRTrigger",
            "GetJoyLeftStickX",
            "GetJoyLeftStickY",
            "GetJoyRightStickX",
            "GetJoyRightStickY",
            "GetButtonLastPressedTimer",
            "GetButtonPressedTimer"
        };

        /// <summary>
        /// Returns how many methods were patched successfully, or 0 when harmony is null.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            if (harmony == null)
            {
                return 0;
            }

            int installed = 0;
            // Shared by the ZInput pass and the Player pass, so any method is patched at most
            // once.
            HashSet<MethodBase> seenMethods = new HashSet<MethodBase>();
            MethodInfo boolPrefix = AccessTools.Method(typeof(WayfinderGameplayBoolInputPatches), "Prefix");
            MethodInfo floatPrefix = AccessTools.Method(typeof(WayfinderGameplayFloatInputPatches), "Prefix");
            MethodInfo playerTakeInputPrefix = AccessTools.Method(typeof(WayfinderPlayerTakeInputPatch), "Prefix");

            // Only methods declared on ZInput itself are considered; inherited ones are not
            // patched.
            List<MethodInfo> zInputMethods = AccessTools.GetDeclaredMethods(typeof(ZInput));
            if (zInputMethods != null)
            {
                for (int i = 0; i < zInputMethods.Count; i++)
                {
                    MethodInfo method = zInputMethods[i];
                    if (method == null || !seenMethods.Add(method))
                    {
                        continue;
                    }

                    // Both the name and the return type must match. For example, a GetKeyDown
                    // returning bool takes the bool prefix, while a listed name with another
                    // return type falls through and is skipped.
                    if (method.ReturnType == typeof(bool) && ContainsName(BoolMethodNames, method.Name))
                    {
                        if (TryPatchPrefix(harmony, method, boolPrefix))
                        {
                            installed++;
                        }

                        continue;
                    }

                    if (method.ReturnType == typeof(float) && ContainsName(FloatMethodNames, method.Name))
                    {
                        if (TryPatchPrefix(harmony, method, floatPrefix))
                        {
                            installed++;
                        }
                    }
                }
            }

            // TakeInput is gated on both Player and PlayerController. Each bool-returning
            // TakeInput declared on either type is patched.
            Type[] playerInputTypes = new Type[]
            {
                typeof(Player),
                typeof(PlayerController)
            };

            for (int typeIndex = 0; typeIndex < playerInputTypes.Length; typeIndex++)
            {
                List<MethodInfo> playerMethods = AccessTools.GetDeclaredMethods(playerInputTypes[typeIndex]);
                if (playerMethods == null)
                {
                    continue;
                }

                for (int i = 0; i < playerMethods.Count; i++)
                {
                    MethodInfo method = playerMethods[i];
                    if (method == null
                        || method.ReturnType != typeof(bool)
                        || !string.Equals(method.Name, "TakeInput", StringComparison.Ordinal)
                        || !seenMethods.Add(method))
                    {
                        continue;
                    }

                    if (TryPatchPrefix(harmony, method, playerTakeInputPrefix))
                    {
                        installed++;
                    }
                }
            }

            return installed;
        }

        /// <summary>
        /// A failed patch is swallowed and reported as false, so one unpatchable overload does not
        /// abort Install, and the returned count includes only successes.
        /// </summary>
        private static bool TryPatchPrefix(Harmony harmony, MethodBase original, MethodInfo prefix)
        {
            if (original == null || prefix == null)
            {
                return false;
            }

            try
            {
                harmony.Patch(original, prefix: new HarmonyMethod(prefix));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ordinal linear scan; a null list or an empty candidate gives false.
        /// </summary>
        private static bool ContainsName(string[] names, string candidate)
        {
            if (names == null || string.IsNullOrEmpty(candidate))
            {
                return false;
            }

            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(names[i], candidate, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(ZInput))]
    internal static class WayfinderZInputPatches
    {
        /// <summary>
        /// The empty Type array selects the parameterless overload. The scroll wheel is zeroed in
        /// two cases: during text input, or when map zoom is blocked. That is a wider condition
        /// than the other input patches use.
        /// </summary>
        [HarmonyPatch("GetMouseScrollWheel", new Type[] { })]
        [HarmonyPrefix]
        private static bool GetMouseScrollWheelPrefix(ref float __result)
        {
            if (WayfinderPlugin.PinManagerUI == null)
            {
                return true;
            }

            if (!WayfinderPlugin.PinManagerUI.ShouldSuppressGameplayInputForTextInput()
                && !WayfinderPlugin.PinManagerUI.ShouldBlockMapZoomInput())
            {
                return true;
            }

            // Returning false makes Harmony skip the original, so callers read a scroll delta of
            // 0.
            __result = 0f;
            return false;
        }
    }

    internal static class WayfinderGameplayBoolInputPatches
    {
        /// <summary>
        /// Returning false skips the original ZInput call, so the caller sees the button or key as
        /// not pressed. A labelled log entry is recorded each time.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (WayfinderPlugin.PinManagerUI == null || !WayfinderPlugin.PinManagerUI.ShouldSuppressGameplayInputForTextInput())
            {
                return true;
            }

            __result = false;
            WayfinderPlugin.PinManagerUI.LogSuppressedGameplayInput("ZInput bool");
            return false;
        }
    }

    internal static class WayfinderGameplayFloatInputPatches
    {
        /// <summary>
        /// The same gate as the bool prefix applies here, with 0 returned, which reads as a neutral
        /// axis, trigger or timer.
        /// </summary>
        private static bool Prefix(ref float __result)
        {
            if (WayfinderPlugin.PinManagerUI == null || !WayfinderPlugin.PinManagerUI.ShouldSuppressGameplayInputForTextInput())
            {
                return true;
            }

            __result = 0f;
            WayfinderPlugin.PinManagerUI.LogSuppressedGameplayInput("ZInput float");
            return false;
        }
    }

    internal static class WayfinderPlayerTakeInputPatch
    {
        /// <summary>
        /// Unlike the ZInput prefixes, this one also requires the plugin's Enabled setting, and a
        /// null Settings lets the original TakeInput run.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (WayfinderPlugin.Settings == null
                || !WayfinderPlugin.Settings.Enabled.Value
                || WayfinderPlugin.PinManagerUI == null
                || !WayfinderPlugin.PinManagerUI.ShouldSuppressGameplayInputForTextInput())
            {
                return true;
            }

            __result = false;
            WayfinderPlugin.PinManagerUI.LogSuppressedGameplayInput("Player.TakeInput");
            return false;
        }
    }
}
