namespace BeltaRa
{
    // Persisted record of mail items that still have to be restored to a player.
    public sealed class MailRecovery
    {
        public string Id { get; set; }
        public MailItem[] Items { get; set; }
        public int[] Delivered { get; set; }
        public bool Applied { get; set; }
    }
}
