/*
 * Records a sent message's id and recipients and keeps its own copy of a file in the temporary
 * folder supplied by BellalioIO, which delete later removes.
 */
using System.Collections;

namespace DrareVio
{
    public class SentMessage
    {
        private readonly string bellalioFilename;
        private readonly string bellalioFilePath;
        private readonly string messageId;

        private readonly ArrayList toRecipients = new ArrayList();
        private readonly ArrayList ccRecipients = new ArrayList();

        /// <summary>
        /// Recipients are copied element by element, so later changes to the caller's lists don't
        /// reach this object. Each element must be a string, or the foreach cast throws
        /// InvalidCastException.
        /// </summary>
        public SentMessage(string id, ArrayList to, ArrayList cc, string path, string fn)
        {
            foreach(string t in to)
            {
                this.toRecipients.Add(t);
            }

            foreach (string c in cc)
            {
                this.ccRecipients.Add(c);
            }

            string tmpPath = BellalioIO.getBellalioTempPath();
            // The name is joined by plain concatenation, so any directory separator has to come
            // from the temp path itself.
            tmpPath = tmpPath + fn;
            BellalioIO.copyFile(path, tmpPath);
            this.bellalioFilename = fn;
            this.bellalioFilePath = tmpPath;
            this.messageId = id;
        }

        public void delete()
        {
            BellalioIO.deleteFile(this.bellalioFilePath);
        }

        /// <summary>
        /// Returns the internal list itself, so a caller that modifies it changes this object's
        /// recipients.
        /// </summary>
        public ArrayList getToRecipients()
        {
            return this.toRecipients;
        }

        public ArrayList getCCRecipients()
        {
            return this.ccRecipients;
        }

        public string getMessageId()
        {
            return this.messageId;
        }

        public string getBellalioFileName()
        {
            return this.bellalioFilename;
        }

        public string getBellalioFilePath()
        {
            return this.bellalioFilePath;
        }

    }
}
