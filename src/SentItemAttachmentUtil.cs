/*
 * Reads the add-in's named string properties from mail items and repairs sent messages from
 * records kept by SentItemDAO. The properties are an id, a no-sent-items marker and a
 * drafts-tracking value. A repair restores To and CC, replaces the first attachment with the
 * stored file and resets the message class. fixAttachment repairs one item by its id.
 * checkForSentItemsThatNeedFixing walks every pending record and finds its item in the recorded
 * folder. It archives a record when the folder, the item or the repair fails, and deletes the
 * record after a successful swap.
 */
using System;
using System.Collections.Generic;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace DrareVio
{
    class SentItemAttachmentUtil
    {
        /// <summary>
        /// These are named properties in the PS_PUBLIC_STRINGS set, addressed by their DASL names.
        /// </summary>
        private const string HEADER_OF_SENTITEM_ID = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/x-zmo-id";
        private const string HEADER_OF_SENTITEM_NOSI = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/x-zmo-nosi";
        private const string HEADER_OF_SENTITEM_DRAFT = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/x-zmo-draft";
        private const string MESSAGE_CLASS_ATTACHMENT = "IPM.Note.BellalioMailWrapper";

        /// <summary>
        /// GetProperty throws when the property is absent; the exception is logged at info level
        /// and null is returned. The two readers below use the same pattern.
        /// </summary>
        public String getGUIDFromItem(Outlook.MailItem anItem)
        {
            String returnString = null;
            try
            {
                returnString = (String)anItem.PropertyAccessor.GetProperty(HEADER_OF_SENTITEM_ID);
            }
            catch (Exception e)
            {
                BellalioMailAPI.LogInfo(e.Message);
            }

            return returnString;
        }

        public bool hasNoSentItemsGUIDInItem(Outlook.MailItem anItem)
        {
            String returnString = null;
            try
            {
                returnString = (String)anItem.PropertyAccessor.GetProperty(HEADER_OF_SENTITEM_NOSI);
            }
            catch (Exception e)
            {
                BellalioMailAPI.LogInfo(e.Message);
            }

            // Only the property's presence matters; its value is ignored.
            return returnString != null;
        }

        public String getSendingMailItemInDraftsTracking(Outlook.MailItem anItem)
        {
            String returnString = null;
            try
            {
                returnString = (String)anItem.PropertyAccessor.GetProperty(HEADER_OF_SENTITEM_DRAFT);
            }
            catch (Exception e)
            {
                BellalioMailAPI.LogInfo(e.Message);
            }

            return returnString;
        }

        public void fixAttachment(Outlook.MailItem item)
        {
            try
            {
                string sentItemGuid = getGUIDFromItem(item);
                // Live records are searched first, and the archive only when the id has no live
                // record.
                SentItemRecord sentItem = SentItemDAO.getInstance().get(sentItemGuid) ?? SentItemDAO.getInstance().getFromArchive(sentItemGuid);

                if (sentItem != null)
                {
                    doAttachmentSwap(item, sentItem);

                    SentItemDAO.getInstance().delete(sentItem);
                }
            }
            catch (Exception)
            {
                // Any failure, including one from the swap, is logged and leaves the record as it
                // was.
                BellalioMailAPI.LogInfo("Error trying to fix attachment during decrypt, but this is normal for non-sent items.");
            }
        }

        public void checkForSentItemsThatNeedFixing()
        {
            BellalioMailAPI.LogInfo("Checking for sent items to convert");
            List<SentItemRecord> sentItemRecords = SentItemDAO.getInstance().getAll();
            Outlook.NameSpace ns = ThisAddIn.application.GetNamespace("MAPI");
            foreach (SentItemRecord sentItemRecord in sentItemRecords)
            {
                Outlook.Items itemCollection;
                try
                {
                    itemCollection = ns.GetFolderFromID(sentItemRecord.SentFolderId).Items;
                }
                catch (Exception e)
                {
                    BellalioMailAPI.LogInfo("Folder [" + sentItemRecord.SentFolderId + "] does not exist in outlook.");
                    BellalioMailAPI.logException(e);
                    SentItemDAO.getInstance().archive(sentItemRecord);
                    continue;
                }

                // The /0x0000001f suffix types the property as a Unicode string for DASL. A null
                // GUID is searched as an empty string.
                string filter = "@SQL=\"" + HEADER_OF_SENTITEM_ID + "/0x0000001f\" = '" + (sentItemRecord.BellalioGUID ?? "").Replace("'", "''") + "'";
                
                // Find returns the first matching item, or null when none matches.
                object item = itemCollection.Find(filter);

                if (item == null)
                {
                    SentItemDAO.getInstance().archive(sentItemRecord);
                    continue;
                }

                Outlook.MailItem mailItem = item as Outlook.MailItem;
                // A match that is not a mail item is neither swapped nor archived, so its record
                // stays for the next pass.
                if (mailItem != null)
                {
                    try
                    {
                        doAttachmentSwap(mailItem, sentItemRecord);

                        SentItemDAO.getInstance().delete(sentItemRecord);
                    }
                    catch (Exception e)
                    {
                        // A record that cannot be repaired is archived like one whose item is
                        // gone, so it does not stop the records after it or come back every pass.
                        BellalioMailAPI.logException(e);
                        SentItemDAO.getInstance().archive(sentItemRecord);
                    }
                }
            }
        }

        private void doAttachmentSwap(Outlook.MailItem item, SentItemRecord record)
        {
            BellalioMailAPI.LogInfo("Converting sent item attachment");
            item.To = record.To;
            item.CC = record.Cc;
            // Attachments is one-based, so this replaces the first attachment. An item without
            // attachments throws here, and the callers catch it.
            item.Attachments.Remove(1);
            item.Attachments.Add(record.StorageLocation, 1, Type.Missing, record.AttachmentName);
            item.MessageClass = MESSAGE_CLASS_ATTACHMENT;
            // Nothing changed above is kept until Save is called.
            item.Save();
        }
    }
}
