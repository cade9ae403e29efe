/*
 * Translates Request and Reply values to their wire names and back. Each reverse table is built
 * from its forward table with ordinal comparison, so wire names are case-sensitive. Reading is
 * lenient and returns Unknown for anything unlisted. Writing is strict and throws for values that
 * have no name. The two tables are separate, so the same string can name both a request and a
 * reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeltaRa
{
    internal static class Protocol
    {
        /// <summary>
        /// Names must be unique within this table, or ToDictionary throws during static
        /// initialization and makes Protocol unusable; Unknown deliberately has no entry.
        /// </summary>
        private static readonly Dictionary<Request, string> RequestNames = new Dictionary<Request, string>
        {
            { Request.Sync, "SYNC" },
            { Request.Check, "CHECK" },
            { Request.TxRecover, "TX_RECOVER" },
            { Request.TxAck, "TX_ACK" },
            { Request.Commit, "COMMIT" },
            { Request.Abort, "ABORT" },
            { Request.ResetUpgrades, "RESET_UPGRADES" },
            { Request.ViewBounty, "VIEW_BOUNTY" },
            { Request.MailAck, "MAIL_ACK" },
            { Request.MailQuote, "MAIL_QUOTE" },
            { Request.MailDiscard, "MAIL_DISCARD" },
            { Request.MailClaim, "MAIL_CLAIM" },
            { Request.MailCart, "MAIL_CART" },
            { Request.MailDepositCommission, "MAIL_DEPOSIT_COMMISSION" },
            { Request.MailTrade, "MAIL_TRADE" },
            { Request.Buy, "BUY" },
            { Request.DepositCommission, "DEPOSIT_COMMISSION" },
            { Request.Trade, "TRADE" },
            { Request.AdjustUpgrade, "ADJUST_UPGRADE" },
            { Request.Upgrade, "UPGRADE" }
        };

        /// <summary>
        /// With ordinal comparison, ReadRequest("sync") returns Unknown, not Sync.
        /// </summary>
        private static readonly Dictionary<string, Request> RequestValues =
            RequestNames.ToDictionary(pair => pair.Value, pair => pair.Key, StringComparer.Ordinal);

        private static readonly Dictionary<Reply, string> ReplyNames = new Dictionary<Reply, string>
        {
            { Reply.State, "STATE" },
            { Reply.MailQuote, "MAIL_QUOTE" },
            { Reply.TxAcked, "TX_ACKED" },
            { Reply.TxNotCommitted, "TX_NOT_COMMITTED" },
            { Reply.MailSent, "MAIL_SENT" },
            { Reply.MailDiscarded, "MAIL_DISCARDED" },
            { Reply.MailOffer, "MAIL_OFFER" },
            { Reply.MailAcked, "MAIL_ACKED" },
            { Reply.Unchanged, "UNCHANGED" },
            { Reply.Revision, "REVISION" },
            { Reply.StockRefreshNotice, "STOCK_REFRESH_NOTICE" },
            { Reply.MerchantNotice, "MERCHANT_NOTICE" },
            { Reply.ContractChanged, "CONTRACT_CHANGED" },
            { Reply.Error, "ERROR" },
            { Reply.Prepared, "PREPARED" },
            { Reply.UpgradesReset, "UPGRADES_RESET" },
            { Reply.Upgraded, "UPGRADED" },
            { Reply.Completed, "COMPLETED" }
        };

        /// <summary>
        /// "MAIL_QUOTE" is also a request name; which enum it maps to depends only on whether
        /// ReadRequest or ReadReply is called.
        /// </summary>
        private static readonly Dictionary<string, Reply> ReplyValues =
            ReplyNames.ToDictionary(pair => pair.Value, pair => pair.Key, StringComparer.Ordinal);

        internal static bool IsPostal(Request action)
        {
            // Only these two requests count as postal; the other Mail requests return false.
            return action == Request.MailCart || action == Request.MailTrade;
        }

        internal static Request ReadRequest(string name)
        {
            Request result;
            // A null or unlisted name yields Unknown, so callers must handle Unknown rather than
            // catch an exception.
            return name != null && RequestValues.TryGetValue(name, out result) ?
                result : Request.Unknown;
        }

        internal static string Name(Request value)
        {
            string result;
            // Unknown, or any int cast to Request without a table entry, throws
            // ArgumentOutOfRangeException.
            if (!RequestNames.TryGetValue(value, out result))
            {
                throw new ArgumentOutOfRangeException("value");
            }
            return result;
        }

        internal static Reply ReadReply(string name)
        {
            Reply result;
            return name != null && ReplyValues.TryGetValue(name, out result) ?
                result : Reply.Unknown;
        }

        internal static string Name(Reply value)
        {
            string result;
            if (!ReplyNames.TryGetValue(value, out result))
            {
                throw new ArgumentOutOfRangeException("value");
            }
            return result;
        }
    }

    internal enum Request
    {
        Unknown = 0,
        Sync,
        Check,
        TxRecover,
        TxAck,
        Commit,
        Abort,
        ResetUpgrades,
        ViewBounty,
        MailAck,
        MailQuote,
        MailDiscard,
        MailClaim,
        MailCart,
        MailDepositCommission,
        MailTrade,
        Buy,
        DepositCommission,
        Trade,
        AdjustUpgrade,
        Upgrade,
        /// <summary>
        /// These aliases share the values of Buy and Upgrade, so Name(DirectBrowse) returns "BUY"
        /// and ReadRequest("UPGRADE") equals DirectSettle.
        /// </summary>
        DirectBrowse = Buy,
        DirectSettle = Upgrade
    }

    internal enum Reply
    {
        Unknown = 0,
        State,
        MailQuote,
        TxAcked,
        TxNotCommitted,
        MailSent,
        MailDiscarded,
        MailOffer,
        MailAcked,
        Unchanged,
        Revision,
        StockRefreshNotice,
        MerchantNotice,
        ContractChanged,
        Error,
        Prepared,
        UpgradesReset,
        Upgraded,
        Completed
    }

    // Sent on the wire as an int, so both peers need the same values.
    internal enum ErrorCode
    {
        General = 0,
        WaitingForCharacter = 1
    }
}
