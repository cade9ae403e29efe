/*
 * Makes objects that belong to a managed stall indestructible and inert for players. Wear, damage
 * and removal of stall pieces are blocked, and those pieces are left out of comfort counts.
 * Interaction, item use and hover text are suppressed on containers, item stands, beds, fireplaces
 * and armour-stand switches. Managed fireplaces stay lit with full fuel: weather and cover checks
 * are skipped, the burning state and fuel are forced, and their ignite and snow-melt updates do
 * not run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace BeltaRa
{
    internal static class StallProtection
    {
        private static bool IsDecorative(Component component)
        {
            // A switch counts as decorative only under an armour stand, so other switches on a
            // stall stay usable. Every other listed type is decorative whenever it is managed.
            if (component is Switch && component.GetComponentInParent<ArmorStand>() == null) return false;
            return StallInteractables.IsManaged(component);
        }

        /// <summary>
        /// These are the types whose Interact, UseItem and GetHoverText methods are patched below.
        /// </summary>
        private static readonly Type[] DecorativeTypes = { typeof(Container), typeof(ItemStand), typeof(Bed), typeof(Fireplace), typeof(Switch) };

        [HarmonyPatch]
        private static class Wear
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(WearNTear), "UpdateWear");
                yield return AccessTools.Method(typeof(WearNTear), "RPC_Damage");
                yield return AccessTools.Method(typeof(WearNTear), "RPC_Remove");
            }

            [HarmonyPrefix]
            private static bool Prefix(ZNetView ___m_nview) => ___m_nview == null || !StallInteractables.IsManaged(___m_nview.GetZDO());
        }

        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        private static class DestructibleDamage
        {
            [HarmonyPrefix]
            private static bool Prefix(Destructible __instance) => !StallInteractables.IsManaged(__instance);
        }

        [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
        private static class Removal
        {
            [HarmonyPrefix]
            private static bool Prefix(Piece __instance, ref bool __result)
            {
                if (!StallInteractables.IsManaged(__instance)) return true;
                // Forcing false and skipping the original keeps managed pieces from being
                // deconstructed.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Piece), "GetAllComfortPiecesInRadius")]
        private static class Comfort
        {
            [HarmonyPostfix]
            private static void Postfix(List<Piece> pieces)
            {
                // Runs after the search, so nearby managed pieces add no comfort; null entries are
                // kept.
                pieces.RemoveAll(piece => piece != null && StallInteractables.IsManaged(piece));
            }
        }

        [HarmonyPatch]
        private static class Decorative
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (Type type in DecorativeTypes)
                {
                    yield return AccessTools.Method(type, "Interact");
                    yield return AccessTools.Method(type, "UseItem");
                }
            }

            [HarmonyPrefix]
            private static bool Prefix(Component __instance, ref bool __result)
            {
                if (!StallProtection.IsDecorative(__instance)) return true;
                // Reports the call as not handled and skips the original.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch]
        private static class DecorativeHover
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (Type type in DecorativeTypes) yield return AccessTools.Method(type, "GetHoverText");
            }

            /// <summary>
            /// Last priority makes this run after other postfixes, so the blank text is what
            /// remains.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Component __instance, ref string __result)
            {
                if (StallProtection.IsDecorative(__instance)) __result = string.Empty;
            }
        }

        [HarmonyPatch(typeof(Fireplace), "CheckEnv")]
        private static class FireWeather
        {
            [HarmonyPrefix]
            private static bool Prefix(Fireplace __instance, ref bool ___m_blocked, ref bool ___m_wet)
            {
                if (!StallInteractables.IsManaged(__instance)) return true;
                // Clearing both flags treats the fire as sheltered and dry, and the original check
                // is skipped.
                ___m_blocked = false;
                ___m_wet = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
        private static class FireFuel
        {
            [HarmonyPrefix]
            private static void Prefix(Fireplace __instance)
            {
                ZNetView view = __instance.GetComponentInParent<ZNetView>();
                if (view == null || !StallInteractables.IsManaged(view.GetZDO())) return;
                // These flags are set on every update on every peer; only the owner below writes
                // to the ZDO.
                __instance.m_infiniteFuel = true;
                __instance.m_disableCoverCheck = true;
                __instance.m_canTurnOff = false;
                __instance.m_canRefill = false;
                if (!view.IsOwner()) return;
                ZDO zdo = view.GetZDO();
                // The ZDO is written only when the state is not 1 or the fuel is not at maximum,
                // so an unchanged fire causes no writes.
                if (zdo.GetInt(ZDOVars.s_state, 1) != 1) zdo.Set(ZDOVars.s_state, 1, false);
                if (zdo.GetFloat(ZDOVars.s_fuel, 0f) != __instance.m_maxFuel) zdo.Set(ZDOVars.s_fuel, __instance.m_maxFuel);
            }
        }

        [HarmonyPatch]
        private static class FireSpread
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Fireplace), "UpdateIgnite");
                yield return AccessTools.Method(typeof(Fireplace), "UpdateSnowMelt");
            }

            /// <summary>
            /// Skips ignition and snow-melt updates for managed fireplaces.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(Fireplace __instance) => !StallInteractables.IsManaged(__instance);
        }
    }
}
