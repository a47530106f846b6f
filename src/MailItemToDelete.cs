using System;

namespace DrareVio {
    /// <summary>
    /// Arguments passed to the delete BackgroundWorker. RecipientAddress is set only by
    /// SendTracker.
    /// </summary>
    class MailItemToDelete
    {
        public string Subject { get; set; }
        public string RecipientAddress { get; set; }
        public DateTime Date { get; set; }
        public string FolderId { get; set; }
        public Boolean ErrorWhenNotFound { get; set; }
    }
}
