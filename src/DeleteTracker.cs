/*
 * Deletes a mail item by first appending "delete" to its subject, saving it and recording that
 * subject through setWatchedSubject, then calling Delete. For IMAP items, when firstDelete is
 * asked to search for remnants, it looks up the sending account's Deleted Items folder ID before
 * deleting. After the delete it has FindAndDeleteMailItem remove the saved draft and any leftover
 * copies in that folder, matched by original subject or tracking info and the original
 * modification time. On failure it either runs that same remnant search, or restores the subject,
 * discards the item and tells the user to remove it by hand.
 */
using Microsoft.Office.Interop.Outlook;
using System;
using System.Runtime.InteropServices;
using System.Linq;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace DrareVio
{
    /// <summary>
    /// Holds the subject most recently marked for deletion; the constructor only stores the Deleted
    /// Items folder it is given.
    /// </summary>
    public class DeleteTracker
    {
        /// <summary>
        /// Last subject passed to setWatchedSubject; firstDelete sets it to the suffixed subject
        /// just before the item is deleted.
        /// </summary>
        private string watchSubject;

        // deletedItems is never assigned to, and will always have its default value null
        private readonly MAPIFolder deletedItemsFolder;
        private readonly Items deletedItems;

        public DeleteTracker(MAPIFolder deletedItemsFolder)
        {
            this.deletedItemsFolder = deletedItemsFolder;
        }

        /// <summary>
        /// Convenience overload that never runs the IMAP remnant search.
        /// </summary>
        public void firstDelete(MailItem item)
        {
            firstDelete(item, false);
        }

        public void firstDelete(MailItem item, bool whenEncryptingSearchForRemnants)
        {
            string subject = item.Subject;
            // An item counts as IMAP only when its sending account is set and is of IMAP type, so
            // with no SendUsingAccount the remnant search is skipped entirely.
            bool isImapItem = (item.SendUsingAccount != null) && (item.SendUsingAccount.AccountType == OlAccountType.olImap);
            // The parent folder's ID and name are captured before anything changes, so the cleanup
            // and error paths can still search the original folder after the item is deleted.
            string mailItemDraftFolderDeletedFrom = (item.Parent as Folder).EntryID;
            string mailItemDraftFolderName = (item.Parent as Folder).Name;
            string trashFolderId = null;
            // The trash folder is resolved before deleting; getTrashFolderId also turns on
            // InAppFolderSyncObject for that folder.
            if(isImapItem && whenEncryptingSearchForRemnants)
            {
                trashFolderId = getTrashFolderId(item);
            }

            // get the tracking info from the mail item in case we need to save it.
            String trackingInfo = (new SentItemAttachmentUtil()).getSendingMailItemInDraftsTracking(item);

            // Read before the rename and save below, so the search helpers get the item's original
            // modification time.
            DateTime origLastModTime = item.LastModificationTime;

            try
            {
                BellalioMailAPI.LogInfo("DeleteTracker: Doing a first delete of item [" + subject + "]");
                // An IMAP item whose subject already ends with "delete" is deleted as is, so
                // repeated attempts do not stack the suffix; otherwise "Report" becomes
                // "Reportdelete" (no space) and is saved first, and a null subject becomes just
                // "delete".
                if (isImapItem && subject != null && subject.EndsWith("delete"))
                {
                    setWatchedSubject(item.Subject);
                }
                else
                {
                    item.Subject = subject + "delete";
                    setWatchedSubject(item.Subject);
                    item.Save();
                }
                item.Delete();

                if(whenEncryptingSearchForRemnants && isImapItem)
                {
                    // Cleanup searches with the original subject, not the suffixed one.
                    cleanupImap(subject, trackingInfo, origLastModTime, mailItemDraftFolderDeletedFrom, trashFolderId);
                }
            }
            catch (System.Exception e)
            {
                BellalioMailAPI.LogInfo("DeleteTracker: Delete caused exception");
                BellalioMailAPI.logException(e);

                try
                {
                    // This check only adds a log line; the branch below still decides how to
                    // recover.
                    if (e.Message.Contains("message has been changed"))
                    {
                        BellalioMailAPI.LogInfo("DeleteTracker: the reason is the message has been changed");
                    }
                    // With remnant search on and the item already deleted or moved, the open item
                    // is discarded, the originally saved draft is searched for by tracking info,
                    // subject, time and folder, and the usual IMAP cleanup runs.
                    if (isImapItem && whenEncryptingSearchForRemnants && e.Message.Contains("already deleted or moved"))
                    {
                        ((_MailItem)item).Close(OlInspectorClose.olDiscard);
                        (new FindAndDeleteMailItem()).findAndDeleteOriginallySavedDraftOnSaveAndSendDeleteError(trackingInfo, subject, origLastModTime, mailItemDraftFolderDeletedFrom, mailItemDraftFolderName);
                        cleanupImap(subject, trackingInfo, origLastModTime, mailItemDraftFolderDeletedFrom, trashFolderId);
                    }
                    else
                    {
                        // Otherwise the captured subject is restored and saved to undo the rename,
                        // the folder name is read for the dialog, and the item is discarded before
                        // the user is told to delete it manually.
                        BellalioMailAPI.LogInfo("DeleteTracker: Could not do a first delete of item [" + item.Subject + "]");
                        item.Subject = subject;
                        item.Save();
                        string name = findLocation(item);
                        ((_MailItem)item).Close(OlInspectorClose.olDiscard);
                        MessageBox.Show(String.Format("BellalioMail was unable to remove '{0}' from {1}. In order to remove this message, you must do so manually.", subject, name), "Zixmail Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                } catch (System.Exception e2)
                {
                    // Exceptions from the delete or its recovery are logged here and not rethrown.
                    BellalioMailAPI.LogInfo("DeleteTracker:firstDelete exception in exception handling");
                    BellalioMailAPI.logException(e2);
                }
            }
        }

        /// <summary>
        /// Runs three searches in order: the saved draft by original subject in its drafts folder,
        /// then trash remnants by tracking info and by subject, the last two through the retrying
        /// variant.
        /// </summary>
        private void cleanupImap(String subject, String trackingInfo, DateTime lastModTime, String draftFolderId, String trashFolderId)
        {
            // Find and delete the saved draft version of the email.
            (new FindAndDeleteMailItem()).performFindAndDeleteOfMailItem(subject, lastModTime, draftFolderId, false);

            // Now try to find and delete any remnants of the send process that have been left in Trash.
            (new FindAndDeleteMailItem()).performFindAndDeleteOfMailItemTryMultipleTimes(trackingInfo, lastModTime, trashFolderId);
            (new FindAndDeleteMailItem()).performFindAndDeleteOfMailItemTryMultipleTimes(subject, lastModTime, trashFolderId);
        }

        /// <summary>
        /// Gets the folder that is the Deleted Items folder of the account we are using to send the email.
        /// Sets the InAppFolderSyncObject of that Deleted Items folder.
        /// Returns the EntryID of that Deleted Items folder.
        /// </summary>
        private String getTrashFolderId(MailItem item)
        {
            String ret = null;
            MAPIFolder trashFolder = getTrashFolder(item);
            if (trashFolder != null)
            {
                trashFolder.InAppFolderSyncObject = true;
                ret = trashFolder.EntryID;
                // Only the EntryID string outlives this call, because the folder COM object is
                // released here; when no folder is found the result is null.
                Marshal.ReleaseComObject(trashFolder);
            }

            return ret;
        }

        /// <summary>
        /// Gets the folder that is the Deleted Items folder of the account we are using to send the email.
        /// </summary>
        private MAPIFolder getTrashFolder(MailItem item)
        {
            // Prefers the sending account's delivery store; otherwise it falls back to the
            // session's default Deleted Items folder through the MAPI namespace, releasing the
            // namespace but leaving the returned folder for the caller to release.
            if(item.SendUsingAccount != null && item.SendUsingAccount.DeliveryStore != null)
            {
                return item.SendUsingAccount.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            }
            NameSpace outlookNamespace = null;
            MAPIFolder deletedItemsFolder = null;
            try
            {
                outlookNamespace = ThisAddIn.application.GetNamespace("MAPI");
                deletedItemsFolder = outlookNamespace.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            }
            finally
            {
                Marshal.ReleaseComObject(outlookNamespace);
            }
            return deletedItemsFolder;
        }

        /// <summary>
        /// Returns the display name of the item's parent folder, shown in the manual-removal
        /// dialog.
        /// </summary>
        private string findLocation(MailItem item)
        {
            return ((MAPIFolder)item.Parent).Name;
        }

        /// <summary>
        /// Overwrites any earlier watched subject.
        /// </summary>
        public void setWatchedSubject(string subject)
        {
            watchSubject = subject;
        }
    }
}
