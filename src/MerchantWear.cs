/*
 * Removes the game's wear-and-tear component from merchant, mailbox and leaderboard objects so
 * they cannot decay, take damage or show worn or broken models. Prefabs whose names match the
 * economy list are stripped just before the scene instantiates an object from them. Any WearNTear
 * that still wakes up under one of the four stall or terminal controllers is disabled and
 * destroyed, and its normal Awake is skipped. Before each removal the intact model is switched on
 * and the worn and broken models are switched off, so the object keeps its undamaged look.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BeltaRa
{
    // Remove upstream construction/debris state from runtime economy objects.
    internal static class MerchantWear
    {
        /// <summary>
        /// Set after the first runtime removal, so the warning is logged only once however many
        /// objects are hit.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Merchant prefabs match by ordinal prefix, and the mailbox and leaderboard match by exact
        /// name; a null name never matches.
        /// </summary>
        internal static bool IsEconomyPrefab(string name)
        {
            return name != null && (name.StartsWith(Prefabs.MerchantPrefix, StringComparison.Ordinal) ||
                name == MailboxUnlock.PrefabName || name == Prefabs.Leaderboard);
        }

        internal static void Strip(GameObject root)
        {
            // The true argument includes inactive children, so wear components under disabled
            // sub-objects are removed too.
            foreach (WearNTear wear in root.GetComponentsInChildren<WearNTear>(true))
            {
                if (wear == null) continue;
                RestoreVisual(wear);
                UnityEngine.Object.DestroyImmediate(wear);
            }
        }

        /// <summary>
        /// Worn and broken models are hidden only when they are distinct children and not ancestors
        /// of the intact model, since hiding an ancestor would hide the intact model as well; the
        /// root object itself is never toggled.
        /// </summary>
        private static void RestoreVisual(WearNTear wear)
        {
            if (wear.m_new == null) return;
            if (wear.m_worn != null && wear.m_worn != wear.m_new && wear.m_worn != wear.gameObject &&
                wear.m_worn.transform.IsChildOf(wear.transform) && !wear.m_new.transform.IsChildOf(wear.m_worn.transform))
                wear.m_worn.SetActive(false);
            if (wear.m_broken != null && wear.m_broken != wear.m_new && wear.m_broken != wear.gameObject &&
                wear.m_broken.transform.IsChildOf(wear.transform) &&
                !wear.m_new.transform.IsChildOf(wear.m_broken.transform))
                wear.m_broken.SetActive(false);
            if (wear.m_new != wear.gameObject && wear.m_new.transform.IsChildOf(wear.transform)) wear.m_new.SetActive(true);
        }

        private static bool IsEconomyObject(Component component)
        {
            // Checks the component's own transform and then each parent up to the scene root, so a
            // wear component anywhere under a controller counts.
            for (Transform current = component.transform; current != null; current = current.parent)
            {
                if (current.GetComponent<MerchantStallController>() != null ||
                    current.GetComponent<MerchantTerminal>() != null ||
                    current.GetComponent<MailboxTerminal>() != null ||
                    current.GetComponent<LeaderboardTerminal>() != null) return true;
            }
            return false;
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        private static class Restore
        {
            [HarmonyPrefix]
            private static void Prefix(ZNetScene __instance, ZDO zdo)
            {
                // This strips the shared prefab template itself, so every later instance of it is
                // created without WearNTear.
                GameObject prefab = __instance.GetPrefab(zdo.GetPrefab());
                if (prefab != null && MerchantWear.IsEconomyPrefab(prefab.name)) MerchantWear.Strip(prefab);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Awake")]
        private static class Initialize
        {
            /// <summary>
            /// Very high priority makes this run before other Awake prefixes, and returning false
            /// skips the original Awake. Destroy only takes effect at the end of the frame, so the
            /// component is disabled first.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            private static bool Prefix(WearNTear __instance)
            {
                if (!IsEconomyObject(__instance)) return true;
                MerchantWear.RestoreVisual(__instance);
                __instance.enabled = false;
                UnityEngine.Object.Destroy(__instance);
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning($"Removed unexpected runtime WearNTear from economy object: {__instance.name}");
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Start")]
        private static class Start
        {
            /// <summary>
            /// Start is skipped for wear components under economy objects, covering any that have
            /// not yet been destroyed.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(WearNTear __instance) => !IsEconomyObject(__instance);
        }

        [HarmonyPatch(typeof(WearNTear), "Damage")]
        private static class Damage
        {
            /// <summary>
            /// Damage is ignored for the same objects.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(WearNTear __instance) => !IsEconomyObject(__instance);
        }
    }
}
