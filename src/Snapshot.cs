/*
 * Builds per-player XML snapshots of the economy, leaving out the mail, receipt, reservation,
 * claim and acknowledgement lists. SnapshotCache stores the bytes for each player for the current
 * revision only.
 */
using System.IO;
using System.Xml.Serialization;

namespace BeltaRa
{
    internal static class Snapshot
    {
        /// <summary>
        /// Each XmlIgnore override drops one EconomyState member by name from the shared output.
        /// The serializer is created once and kept in a static field.
        /// </summary>
        private static XmlSerializer CreateSharedEconomySerializer()
        {
            var overrides = new XmlAttributeOverrides();
            foreach (var name in new[] { "Mail", "TransactionReceipts", "StockReservations", "MailClaims", "MailAcknowledgements" })
                overrides.Add(typeof(EconomyState), name, new XmlAttributes { XmlIgnore = true });
            return new XmlSerializer(typeof(EconomyState), overrides);
        }
        private static readonly XmlSerializer SharedEconomyXml = CreateSharedEconomySerializer();
        internal static string Serialize(EconomyState state, long player)
        { using (var writer = new StringWriter()) { SharedEconomyXml.Serialize(writer, state.ForPlayer(player)); return writer.ToString(); } }
    }
    internal sealed class SnapshotCache
    {
        private const int Capacity = 32;
        private readonly System.Collections.Generic.Dictionary<long, byte[]> _snapshots = new System.Collections.Generic.Dictionary<long, byte[]>();
        private int _revision;
        internal byte[] Get(int revision, long player, System.Func<long, byte[]> build)
        {
            // A change in revision empties the whole cache, so a stored snapshot is only ever
            // returned for the revision it was built at.
            if (_revision != revision) { Clear(); _revision = revision; }
            if (_snapshots.TryGetValue(player, out var cached)) return cached;
            var snapshot = build(player);
            // When 32 snapshots are held, the cache is emptied instead of evicting a single entry.
            // The same array is returned to every caller for that player.
            if (_snapshots.Count >= Capacity) Clear();
            _snapshots.Add(player, snapshot); return snapshot;
        }
        internal void Clear() => _snapshots.Clear();
    }
}
