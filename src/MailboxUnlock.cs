/*
 * Ties the mailbox build piece to Plugin.MailboxAvailable. Update caches the scene's mailbox Piece
 * and sets its m_enabled to match availability. After each change of scene, player or availability
 * it refreshes the local player's known pieces once, by calling two private Player methods through
 * reflection. Two Harmony prefixes make HaveRequirements and TryPlacePiece return false for the
 * mailbox while it is unavailable.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BeltaRa
{
    // Enables the mailbox build piece only while the mailbox is available.
    internal static class MailboxUnlock
    {
        internal const string PrefabName = "YAMM_Mailbox";

        /// <summary>
        /// Resolved once by reflection; either may be null, which Update handles by logging once
        /// and giving up.
        /// </summary>
        private static readonly MethodInfo Discover = AccessTools.Method(typeof(Player), "AddKnownPiece", new Type[] { typeof(Piece) });
        private static readonly MethodInfo Refresh = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList", Type.EmptyTypes);

        private static ZNetScene _scene;
        private static Piece _piece;
        private static Player _player;
        private static bool _applied;
        private static bool _refreshed;
        private static bool _warned;

        internal static bool Available
        {
            get { return Plugin.Instance != null && Plugin.Instance.MailboxAvailable; }
        }

        internal static void Update()
        {
            // A new or vanished scene drops the cached piece and player and forces a fresh
            // refresh.
            if (_scene != ZNetScene.instance || _scene == null)
            {
                _scene = ZNetScene.instance;
                _piece = null;
                _player = null;
                _refreshed = false;
            }
            if (_scene == null)
            {
                return;
            }
            if (_piece == null)
            {
                GameObject prefab = _scene.GetPrefab(PrefabName);
                if (prefab == null)
                {
                    return;
                }
                _piece = prefab.GetComponent<Piece>();
                if (_piece == null)
                {
                    return;
                }
                _refreshed = false;
            }
            bool available = Available;
            // Reapplied when availability flips, or when m_enabled no longer matches it.
            if (_applied != available || _piece.m_enabled != available)
            {
                _piece.m_enabled = available;
                _applied = available;
                _refreshed = false;
            }
            Player player = Player.m_localPlayer;
            if (_player != player)
            {
                _player = player;
                _refreshed = false;
            }
            // While the player, game or HUD objects are missing, _refreshed stays false, so the
            // refresh is retried on each later call.
            if (_refreshed || player == null || Game.instance == null || Hud.instance == null || Hud.instance.m_buildUi == null || MessageHud.instance == null)
            {
                return;
            }
            // Missing methods are logged once and marked as refreshed, which stops further
            // attempts.
            if (Discover == null || Refresh == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogError("Mailbox discovery methods unavailable in this Valheim assembly.");
                }
                _refreshed = true;
                return;
            }
            try
            {
                // The piece is made known only when it is available and not yet known. The list
                // refresh runs in either case.
                if (available && !player.IsRecipeKnown(_piece.m_name))
                {
                    Discover.Invoke(player, new object[] { _piece });
                }
                Refresh.Invoke(player, null);
                _refreshed = true;
            }
            catch (Exception exception)
            {
                // A failed refresh is also marked done, so the error is logged once per change
                // rather than on every call.
                _refreshed = true;
                Plugin.Log.LogError(string.Format("Mailbox recipe refresh failed: {0}", exception));
            }
        }

        private static bool Locked(Piece piece)
        {
            // Compares the prefab name given by Utils.GetPrefabName; true only for the mailbox
            // while it is unavailable.
            return piece != null && Utils.GetPrefabName(piece.gameObject.name) == PrefabName && !Available;
        }

        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class Requirements
        {
            // Returning false skips the original method and forces its result to false.
            [HarmonyPrefix]
            private static bool Prefix(Piece piece, ref bool __result)
            {
                if (!MailboxUnlock.Locked(piece))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) })]
        private static class Placement
        {
            [HarmonyPrefix]
            private static bool Prefix(Piece piece, ref bool __result)
            {
                if (!MailboxUnlock.Locked(piece))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }
    }
}
