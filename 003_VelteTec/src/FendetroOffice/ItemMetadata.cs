namespace FendetroOffice
{
    /// <summary>What the DLP evaluation needs of an outgoing item; recipients are ';'-joined addresses.</summary>
    public sealed class ItemMetadata
    {
        public string ItemType;
        public string Subject;
        public string ToRecipients;
        public string CcRecipients;
        public string BccRecipients;
        public string SenderAddress;
    }
}
