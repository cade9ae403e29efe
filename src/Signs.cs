/*
 * Registers two Hammer pieces, both cloned from the sign prefab that is passed in: the first gets
 * a LeaderboardTerminal, and the second gets a MailboxModel build, a material cost taken from
 * Tuning.Mail and a MailboxTerminal. Each clone stays inactive while components are stripped and
 * added. It is enabled before its icon is set and it is handed to PieceManager. A clone that fails
 * any check is logged and destroyed instead of registered.
 */
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BeltaRa
{
    /// <summary>
    /// Clones the vanilla sign into the leaderboard and mailbox pieces of the Hammer, set up as
    /// RegisterMerchantPrefabs sets up the stalls. The mailbox costs Mail.xml's materials and stays
    /// locked until MailboxUnlock allows it.
    /// </summary>
    internal static class Signs
    {
        internal static void Register(ZNetScene scene, GameObject sign)
        {
            Register(scene, sign, Prefabs.Leaderboard, "Economy Leaderboard", "Shows the leading traders of the economy", false);
            Register(scene, sign, MailboxUnlock.PrefabName, "Munin Mailbox", "Trades with merchants that have Mail Orders", true);
        }

        private static void Register(ZNetScene scene, GameObject source, string name, string label, string description, bool mailbox)
        {
            // Awake can run again on a later scene load, so a registered name is skipped.
            if (scene.m_prefabs.Any(p => p != null && p.name == name))
                return;
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (clone == null)
            {
                Plugin.Log.LogError($"Unable to clone {name}");
                return;
            }
            // Deactivating first keeps the terminal components added below from running Awake
            // until the clone is fully assembled and switched on again.
            clone.SetActive(false);
            RegisterMerchantPrefabs.RemoveSign(clone);
            RegisterMerchantPrefabs.StripTerrainComponents(clone);
            Piece piece = clone.GetComponent<Piece>();
            // Because && binds tighter than ||, MailboxModel.Build runs only for the mailbox and
            // only after the Piece and ZNetView checks pass; a false from it destroys the clone
            // like a missing component does.
            if (piece == null || clone.GetComponent<ZNetView>() == null || mailbox && !MailboxModel.Build(scene, clone))
            {
                Plugin.Log.LogError($"{name} could not be built");
                UnityEngine.Object.DestroyImmediate(clone);
                return;
            }
            if (mailbox)
            {
                // Each Mail material becomes one requirement; while ObjectDB.instance is null, or
                // when a prefab name has no ItemDrop, that requirement's m_resItem stays null.
                piece.m_resources = Tuning.Mail.Materials.Select(material => new Piece.Requirement
                {
                    m_resItem = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(material.Prefab)?.GetComponent<ItemDrop>(),
                    m_amount = material.Amount,
                    m_recover = material.Recover
                }).ToArray();
                clone.AddComponent<MailboxTerminal>();
            }
            else clone.AddComponent<LeaderboardTerminal>();
            RegisterMerchantPrefabs.ConfigurePiecePlacement(piece);
            MerchantWear.Strip(clone);
            clone.SetActive(true);
            // Runs after activation but before the PieceConfig reads piece.m_icon, so the config
            // carries whatever icon this step leaves.
            RegisterMerchantPrefabs.SetFallbackIcon(scene, piece);
            PieceConfig config = new PieceConfig
            {
                Name = label, Description = description, PieceTable = Prefabs.Hammer, Category = "Misc", Icon = piece.m_icon
            };
            if (!PieceManager.Instance.AddPiece(new CustomPiece(clone, fixReference: false, config)))
                Plugin.Log.LogError($"Failed to register {name} in Hammer");
        }
    }
}
