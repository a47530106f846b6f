/*
 * Plain data holder for one sent-attachment entry that SentItemDAO fills, saves and reads back; it
 * performs no checks itself.
 */
namespace DrareVio
{
    public class SentItemRecord
    {
        public string SentFolderId { get; set; }
        public string BellalioGUID { get; set; }
        public string AttachmentName { get; set; }
        public string OriginalLocation { get; set; }
        public string StorageLocation { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
    }
}
