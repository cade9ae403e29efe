/*
 * Gives the mod's merchant locations a map pin using the vanilla trader icon and the merchant's
 * name. While Minimap.UpdateLocationPins runs, a prefix raises _refreshing. A GetLocationIcons
 * postfix then captures the position-to-location dictionary, and a GetLocationIcon postfix
 * supplies the trader sprite for merchant location names. An AddPin prefix names unnamed pins at
 * captured positions after their merchant. The finalizer clears the shared state when the refresh
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BeltaRa
{
    // Shows merchant locations on the map with the trader icon and the merchant's name.
    internal static class MapPins
    {
        private const string TraderLocation = "Vendor_BlackForest";
        private const string TraderSprite = "mapicon_trader";

        /// <summary>
        /// Maps location prefab names to merchant names; for example "YAMM_Location_Woodland" maps
        /// to "Woodland".
        /// </summary>
        private static readonly Dictionary<string, string> Names = MerchantIdentity.Names().ToDictionary(Prefabs.Location, name => name, StringComparer.Ordinal);

        private static bool _missingIcon;
        private static bool _refreshing;
        private static Dictionary<Vector3, string> _locations;

        [HarmonyPatch(typeof(Minimap), "UpdateLocationPins")]
        private static class PinRefresh
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                MapPins._refreshing = true;
            }

            /// <summary>
            /// The finalizer runs whether or not the refresh throws. Returning __exception passes
            /// any original exception on unchanged.
            /// </summary>
            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                MapPins._locations = null;
                MapPins._refreshing = false;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "GetLocationIcons")]
        private static class LocationIcons
        {
            [HarmonyPostfix]
            private static void Postfix(Dictionary<Vector3, string> icons)
            {
                // Only the first dictionary seen during a refresh is kept.
                if (MapPins._refreshing && MapPins._locations == null)
                {
                    MapPins._locations = icons;
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), "GetLocationIcon")]
        private static class MerchantIcon
        {
            [HarmonyPostfix]
            private static void Postfix(Minimap __instance, string name, ref Sprite __result)
            {
                // An icon the game already found is left alone; only known merchant location names
                // are handled.
                if (__result != null || name == null || !MapPins.Names.ContainsKey(name))
                {
                    return;
                }
                foreach (Minimap.LocationSpriteData data in __instance.m_locationIcons)
                {
                    if (data.m_icon == null)
                    {
                        continue;
                    }
                    // An entry is accepted by the vanilla trader location name or by the trader
                    // sprite name.
                    if (data.m_name == TraderLocation || data.m_icon.name == TraderSprite)
                    {
                        __result = data.m_icon;
                        return;
                    }
                }
                // The warning is logged only once.
                if (MapPins._missingIcon)
                {
                    return;
                }
                MapPins._missingIcon = true;
                Plugin.Log.LogWarning("Vanilla trader map icon unavailable; merchant map pins cannot be displayed.");
            }
        }

        [HarmonyPatch(typeof(Minimap), "AddPin")]
        private static class MerchantLabel
        {
            [HarmonyPrefix]
            private static void Prefix(Vector3 pos, Minimap.PinType type, ref string name, bool save)
            {
                // Only unsaved, unnamed pins of type None are labelled, and only while a refresh's
                // locations are captured. The position must equal a captured key exactly.
                if (type != Minimap.PinType.None || save || !string.IsNullOrEmpty(name) || MapPins._locations == null)
                {
                    return;
                }
                string location, merchant;
                if (MapPins._locations.TryGetValue(pos, out location) && MapPins.Names.TryGetValue(location, out merchant))
                {
                    name = merchant;
                }
            }
        }
    }
}
