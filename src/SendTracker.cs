/*
 * Watches one Sent Items folder for newly added messages. A message carrying the add-in's id
 * property gets its stored original swapped back in. A BackgroundWorker then retries a search of
 * the same folder for a plain copy without that property, and deletes it through RealDeleter.
 * Every Outlook call made from the worker thread is passed to ThisAddIn.mainThread. The folder id
 * and Items collection are static, so constructing another SendTracker replaces them for all
 * instances.
 */
using System;
using System.ComponentModel;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Threading;
using System.Runtime.InteropServices;

namespace DrareVio
{
    public partial class SendTracker
    {
        private BackgroundWorker _worker;

        private static Outlook.Items items;
        private static string sentFolderId;

        public SendTracker(string sentFolderId)
        {
            SendTracker.sentFolderId = sentFolderId;
            // Keeping the Items collection in a field keeps the COM object alive, and with it the
            // ItemAdd subscription on the next line.
            items = ThisAddIn.application.GetNamespace("MAPI").GetFolderFromID(sentFolderId).Items;
            items.ItemAdd += new Outlook.ItemsEvents_ItemAddEventHandler(onItemAddCallback);
        }

        /// <summary>
        /// Catches everything so that no exception escapes from the handler back into Outlook's
        /// event dispatch.
        /// </summary>
        public void onItemAddCallback(object o)
        {
            try
            {
                doCallback(o);
            }
            catch (Exception e)
            {
                BellalioMailAPI.logerror("Exception caught in SendTracker.");
                BellalioMailAPI.logException(e);
            }
        }

        public void doCallback(object o)
        {
            BellalioMailAPI.LogInfo("SendTracker::doCallback called");
            // Items that are not mail messages, such as reports, give null here and are ignored.
            Outlook.MailItem item = o as Outlook.MailItem;

            if (item != null)
            {
                SentItemAttachmentUtil attachmentUtil = new SentItemAttachmentUtil();
                var checkGUID = attachmentUtil.getGUIDFromItem(item);
                // Only messages that carry the add-in's id property are repaired; ordinary sent
                // mail passes through untouched.
                if (checkGUID != null)
                {
                    BellalioMailAPI.LogInfo("SendTracker::doCallback calling fixSentItem to fix the Sent Items message attachment");
                    fixSentItem(item);
                }
            }
        }

        /// <summary>
        /// Swaps the stored original back in, then searches the sent folder in the background for
        /// the plain duplicate some IMAP servers add, read by the subject, the single recipient
        /// and the creation time this copy had before the swap.
        /// </summary>
        private void fixSentItem(Outlook.MailItem item)
        {
            // The values are read before fixAttachment, because the swap rewrites To and CC and
            // saves the item. Recipients is one-based, and an item with no recipients throws here,
            // which is caught in onItemAddCallback.
            MailItemToDelete itemToDelete = new MailItemToDelete();
            itemToDelete.Subject = item.Subject;
            itemToDelete.RecipientAddress = item.Recipients[1].AddressEntry.Address;
            itemToDelete.Date = item.CreationTime;
            itemToDelete.FolderId = sentFolderId;

            new SentItemAttachmentUtil().fixAttachment(item);

            _worker = new BackgroundWorker();
            _worker.DoWork += OnDoWork;
            _worker.RunWorkerCompleted += OnRunWorkerCompleted;
            _worker.RunWorkerAsync(itemToDelete);
        }

        /// <summary>
        /// Runs on a worker thread, which hands each Outlook call to Outlook's main thread.
        /// </summary>
        private static void OnDoWork(object sender, DoWorkEventArgs e)
        {
            MailItemToDelete item = (MailItemToDelete)e.Argument;
            Outlook.MAPIFolder folder = null;
            // folder is read right after this call, so the code relies on the delegate having run
            // by the time Send returns.
            ThisAddIn.mainThread.Send(state => folder = ThisAddIn.application.GetNamespace("MAPI").GetFolderFromID(item.FolderId), null);

            if (folder != null)
            {
                bool foundit = false;
                try
                {
                    // Up to ten attempts with a 1.5 s sleep after each miss, so a duplicate that
                    // never appears ends the worker after about 15 s of sleeping. The sleeps run
                    // on the worker thread, not on Outlook's thread.
                    for (int i = 0; i < 10 && !foundit; i++)
                    {
                        ThisAddIn.mainThread.Send(state => foundit = getItemToDelete(folder, item.Subject, item.RecipientAddress, item.Date), null);
                        if (!foundit)
                        {
                            Thread.Sleep(1500);
                        }
                    }
                }
                finally
                {
                    // The folder was obtained on the main thread and is released there too, even
                    // if a search throws.
                    ThisAddIn.mainThread.Send(state => Marshal.ReleaseComObject(folder), null);
                }
            }
        }

        private void OnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BellalioMailAPI.LogInfo("SendTracker::OnRunWorkerCompleted BackgroundWorker done");
            // An exception thrown in OnDoWork arrives here as e.Error rather than being raised.
            if (e.Error != null)
            {
                BellalioMailAPI.logException(e.Error);
            }
            _worker = null;
        }

        private static Boolean getItemToDelete(Outlook.MAPIFolder folder, string subject, string recipient, DateTime createDate)
        {
            Boolean result = false;
            Outlook.MailItem resultItem = null;

            // Single quotes are doubled for the SQL string, so Bob's becomes 'Bob''s'. The %today%
            // clause keeps only messages dated today, so a copy dated on a different day is not
            // found.
            string filter = "@SQL=(\"urn:schemas:httpmail:subject\" = '" + subject.Replace("'", "''") + "' AND %today(\"urn:schemas:httpmail:date\")%)";

            Outlook.Items restrictedItems = folder.Items.Restrict(filter);
            BellalioMailAPI.LogInfo("SendTracker::getItemToDelete Found " + restrictedItems.Count + " messages");
            SentItemAttachmentUtil sentItemUtil = new SentItemAttachmentUtil();
            foreach (object objit in restrictedItems)
            {
                Outlook.MailItem it = objit as Outlook.MailItem;
                // A candidate needs exactly one recipient whose address matches by ordinal,
                // case-sensitive comparison.
                if (it != null && it.Recipients.Count == 1 && it.Recipients[1].AddressEntry.Address.Equals(recipient, StringComparison.Ordinal))
                {
                    // Creation times within 30 s either way match: 12:00:00 against 12:00:25
                    // passes, while 12:00:35 does not.
                    if (Math.Abs((it.CreationTime - createDate).TotalSeconds) < 30)
                    {
                        BellalioMailAPI.LogInfo("SendTracker::getItemToDelete found perfect match, next is to check if it is the duplicate that gmail put there");
                        var sentID = sentItemUtil.getGUIDFromItem(it);
                        // A copy with no id property is the plain duplicate; the add-in's own
                        // repaired copy still has one and is skipped.
                        if (sentID == null)
                        {
                            resultItem = it;
                            break;
                        }
                    }
                }
            }

            if (resultItem != null)
            {
                BellalioMailAPI.LogInfo("SendTracker::getItemToDelete found and deleting duplicate Sent Item");
                RealDeleter.getInstance().deleteMailItem(resultItem);
                // The item is released only after the delete call has finished with it.
                Marshal.ReleaseComObject(resultItem);
                result = true;
            }

            Marshal.ReleaseComObject(restrictedItems);
            return result;
        }
    }
}
