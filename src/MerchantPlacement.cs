/*
 * Restricts every prefab whose name starts with the merchant prefix to admins or the host. For
 * anyone else, a late postfix strips such pieces from the build menu lists after
 * PieceTable.UpdateAvailable. Prefixes on TryPlacePiece and PlacePiece refuse the placement.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BeltaRa
{
    // Only admins or the host may see and place merchant pieces.
    internal static class MerchantPlacement
    {
        private static bool IsAdmin
        {
            // With no network instance, the player counts as not an admin.
            get { return ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost(); }
        }

        private static bool Restricted(Piece piece)
        {
            return piece != null && Prefabs.RequiresAdmin(Utils.GetPrefabName(piece.gameObject));
        }

        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        private static class BuildMenu
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(PieceTable __instance, List<List<Piece>> ___m_availablePiecesByCategory)
            {
                if (MerchantPlacement.IsAdmin)
                {
                    return;
                }
                __instance.m_enabledPieces.RemoveWhere(MerchantPlacement.Restricted);
                __instance.m_availablePieces.RemoveWhere(MerchantPlacement.Restricted);
                foreach (List<Piece> category in ___m_availablePiecesByCategory)
                {
                    category.RemoveAll(MerchantPlacement.Restricted);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) })]
        private static class TryPlacement
        {
            [HarmonyPrefix]
            private static bool Prefix(Piece piece, ref bool __result)
            {
                if (!MerchantPlacement.Restricted(piece) || MerchantPlacement.IsAdmin)
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece", new Type[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) })]
        private static class Place
        {
            [HarmonyPrefix]
            private static bool Prefix(Piece piece)
            {
                // Returning false skips the original PlacePiece.
                return !MerchantPlacement.Restricted(piece) || MerchantPlacement.IsAdmin;
            }
        }
    }
}
