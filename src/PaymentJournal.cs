/*
 * Holds one payment's token, stage, prefabs and amounts. The stage is stored as a plain string,
 * and Status converts it to and from PaymentStage through four fixed names.
 */
using System;

namespace BeltaRa
{
    public sealed class PaymentJournal
    {
        private const string TakingPaymentName = "TakingPayment";
        private const string PaidName = "Paid";
        private const string ApplyingOutcomeName = "ApplyingOutcome";
        private const string AppliedName = "Applied";

        public long Token { get; set; }
        public string Stage { get; set; }
        internal PaymentStage Status
        {
            get
            {
                // A null or unrecognized Stage reads as Unknown instead of throwing.
                switch (Stage)
                {
                    case TakingPaymentName: return PaymentStage.TakingPayment;
                    case PaidName: return PaymentStage.Paid;
                    case ApplyingOutcomeName: return PaymentStage.ApplyingOutcome;
                    case AppliedName: return PaymentStage.Applied;
                    default: return PaymentStage.Unknown;
                }
            }
            set
            {
                switch (value)
                {
                    case PaymentStage.TakingPayment: Stage = TakingPaymentName; break;
                    case PaymentStage.Paid: Stage = PaidName; break;
                    case PaymentStage.ApplyingOutcome: Stage = ApplyingOutcomeName; break;
                    case PaymentStage.Applied: Stage = AppliedName; break;
                    // Setting Unknown or an undefined value throws and leaves Stage unchanged, so
                    // Status only ever writes one of the four names.
                    default: throw new ArgumentOutOfRangeException("value");
                }
            }
        }
        public string[] Prefabs { get; set; }
        public int[] Amounts { get; set; }
    }

    internal enum PaymentStage
    {
        /// <summary>
        /// Zero is the default value, so an unset PaymentStage reads as Unknown.
        /// </summary>
        Unknown = 0,
        TakingPayment,
        Paid,
        ApplyingOutcome,
        Applied
    }
}
