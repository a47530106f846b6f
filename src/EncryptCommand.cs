/*
 * Encrypts an Outlook message through a native BellalioMailDLL session: encryptMessage validates
 * the item through MailItemReader, registers callbacks, copies recipients, subject, flags, bodies
 * and attachments into the session and calls encrypt. Each time the native side reports a
 * processed message, messageProcessedCallback builds a plain-text Outlook item carrying its first
 * attachment, saves it and queues it. Only the first of these items records a generated ID and the
 * folder that keeps a sent copy. messagePostProcessedCallback then stores a SentItemRecord when
 * that folder is known and sends all queued items. Static fields carry this state from
 * encryptMessage through both callbacks, which is why they are reset just before encrypt.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using System.Reflection;

using Microsoft.Office.Interop.Outlook;
using System.Collections;

namespace DrareVio
{
    /// <summary>
    /// Inherits BellalioMailAPI for setup, the session ID, logging, shared native calls and the
    /// error and key-expiry callbacks.
    /// </summary>
    class EncryptCommand : BellalioMailAPI
    {
        /// <summary>
        /// The delegates live in static readonly fields so they stay reachable, and are not garbage
        /// collected, while native code holds the function pointers registered in encryptMessage.
        /// </summary>
        private static readonly CallBack_MessageCB cbProcessed = new CallBack_MessageCB(messageProcessedCallback);
        private static readonly CallBack_MessageCB cbPostProcessed = new CallBack_MessageCB(messagePostProcessedCallback);

        /// <summary>
        /// Set on each encryptMessage call and applied to every built item; when null,
        /// SendUsingAccount is left unset.
        /// </summary>
        private static Account altSenderAccount;
        /// <summary>
        /// Items built during encrypt; they are sent and the list is cleared in the post-processed
        /// callback.
        /// </summary>
        private static readonly ArrayList encryptedMailItems = new ArrayList();

        /// <summary>
        /// Native entry points take the session ID first; string arguments use DllImport's default
        /// ANSI marshalling.
        /// </summary>
        [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setMessagePostProcessedCallback(string sessionId, CallBack_MessageCB cb);
        [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void addTORecipient(string sessionId, string recipientEmail);
        [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void addCCRecipient(string sessionId, string recipientEmail);
        [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setSubject(string id, string subject);
        [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setImportance(string id, int importance);
        [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setReceipt(string id);
        [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setDeliveryReceipt(string id);
        [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setPlainTextBody(string sessionId, string body);
        [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setRTFBody(string sessionId, string body);
        /// <summary>
        /// Returns whether encryption took place; the processed callbacks run while this call is in
        /// progress.
        /// </summary>
        [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool encrypt(string sessionId);

        /// <summary>
        /// Number of items built in the current encryption; 0 marks the first callback, the only
        /// one whose item is not flagged for deletion after submit.
        /// </summary>
        static int messagesSent;

        /// <summary>
        /// ID generated for the first processed message, then written onto that item and into the
        /// SentItemRecord.
        /// </summary>
        static String sentMessageId;
        /// <summary>
        /// Entry ID of the folder that keeps the first item's sent copy; null means no record is
        /// stored and no SendTracker is started.
        /// </summary>
        static String sentFolderId;

        /// <summary>
        /// Returns true only when every check passes and native encrypt reports success; each
        /// failed check shows a dialog and returns false without calling encrypt, and exceptions
        /// are logged and rethrown.
        /// </summary>
        public static bool encryptMessage(MailItemReader itemReader)
        {

            try
            {
                Boolean doEncrypt = true;   // true to encrypt, false to display warning.

                // Ensure that BellalioMail library is initialized.
                BellalioMailAPI.LogInfo("encryptMessage calling setup");
                setup();

                BellalioMailAPI.LogInfo("getting alt sender account");
                // Get alternative sender
                altSenderAccount = itemReader.getAltSenderAccount();

                // Check for OLE attachments. OLE is not supported by the API.
                BellalioMailAPI.LogInfo("checking if itemReader has OLE attachments");
                // Checks run in a fixed order and only the first failure is reported: OLE
                // attachments, then no recipients, then a badly formatted address, then any BCC.
                if (itemReader.hasOleAttachments())
                {
                    MessageBox.Show("BellalioMail does not support OLE attachments. Remove the OLE object and try again using Attach File.", "BellalioMail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    BellalioMailAPI.LogInfo("BellalioMail does not support OLE attachments");
                    doEncrypt = false;
                }
                else if (!itemReader.hasRecipients()) // Make sure there are recipients.
                {
                    MessageBox.Show("There must be at least one recipient to send this email message. Add a recipient before sending the message.", "BellalioMail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    doEncrypt = false;
                } else if (!itemReader.hasGoodRecipients()) // Check recipient email is valid email format.
                {
                    MessageBox.Show("Invalid email address format. Check the recipient email addresses and correct any incorrect formats.", "BellalioMail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    doEncrypt = false;
                }
                else if (itemReader.hasBCC())       // Make sure there are no BCC recipients.
                {
                    MessageBox.Show("BellalioMail does not support Bcc email recipients. Remove any Bcc email addresses and try again.", "BellalioMail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    doEncrypt = false;
                }
                else
                {
                    BellalioMailAPI.LogInfo("setting up callbacks");
                    // All callbacks are registered on the session before any message data is
                    // added, so they are in place when encrypt triggers them.
                    setMessageProcessedCallback(BellalioMailAPI.sessionId, cbProcessed);
                    setMessagePostProcessedCallback(BellalioMailAPI.sessionId, cbPostProcessed);
                    setErrorCallback(BellalioMailAPI.sessionId, BellalioMailAPI.cbError);
                    setKeyExpirationWarningCallback(BellalioMailAPI.sessionId, BellalioMailAPI.cbExpirationWarningCallback);
                    setKeyExpiredWarningCallback(BellalioMailAPI.sessionId, BellalioMailAPI.cbExpiredWarningCallback);
                    BellalioMailAPI.LogInfo("callbacks setup successfully");

                    AddRecipients(itemReader);

                    BellalioMailAPI.LogInfo("setting subject");
                    setSubject(BellalioMailAPI.sessionId, itemReader.getSubject());

                    BellalioMailAPI.LogInfo("setting importance");
                    setImportance(BellalioMailAPI.sessionId, itemReader.getImportance());
                    if (itemReader.readReceiptRequested())
                    {
                        BellalioMailAPI.LogInfo("setting read recipt");
                        setReceipt(BellalioMailAPI.sessionId);
                    }
                    if (itemReader.deliveryReceiptRequested())
                    {
                        BellalioMailAPI.LogInfo("settng delivery receipt");
                        setDeliveryReceipt(BellalioMailAPI.sessionId);
                    }

                    BellalioMailAPI.LogInfo("branding body");
                    // The body is branded before it is copied into the session, and the branding
                    // is undone below when encrypt returns false.
                    itemReader.brandBody();

                    BellalioMailAPI.LogInfo("setting plaintext body");
                    setPlainTextBody(BellalioMailAPI.sessionId, itemReader.getPlainTextBody());
                    BellalioMailAPI.LogInfo("setting RTF body");
                    setRTFBody(BellalioMailAPI.sessionId, itemReader.getRTFBody());

                    BellalioMailAPI.LogInfo("about to add attachments");
                    // Each string from getAttachments goes to the session with its own native
                    // call, in the reader's order.
                    foreach (string attach in itemReader.getAttachments())
                    {
                        BellalioMailAPI.LogInfo("adding attachment");
                        BellalioMailAPI.addAttachment(BellalioMailAPI.sessionId, attach);
                        BellalioMailAPI.LogInfo("attachment added");
                    }
                    BellalioMailAPI.LogInfo("all attachments added");

                    // Counters and the sent folder are reset just before encrypt, because the
                    // processed callbacks that run during encrypt depend on them.
                    messagesSent = 0;
                    sentFolderId = null;
                    encryptedMailItems.Clear();
                    BellalioMailAPI.LogInfo("");
                    bool encrypted = encrypt(BellalioMailAPI.sessionId);
                    throwNativeError();
                    // A false result unbrands the body and makes encryptMessage return false.
                    if (!encrypted)
                    {
                        BellalioMailAPI.LogInfo("encryption did not occur");
                        itemReader.unbrandBody();
                        doEncrypt = false;
                    }
                    else
                    {
                        BellalioMailAPI.LogInfo("encryption success");
                    }
                }

                BellalioMailAPI.LogInfo("returning: " + doEncrypt);
                return doEncrypt;
            }
            catch (System.Exception e)
            {
                BellalioMailAPI.logException(e);
                throw;
            }
        }

        /// <summary>
        /// Builds one outgoing item from what the native side reports: To and CC recipients,
        /// resolved together, plus subject, importance, an optional delivery report, a plain-text
        /// body and the first attachment path with its display name. Read receipt is always turned
        /// off on the built item. The item is saved and queued rather than sent; sending waits for
        /// messagePostProcessedCallback.
        /// </summary>
        public static void messageProcessedCallback(string sender, int toCount, IntPtr to, int ccCount, IntPtr cc, string subject, int importance, bool wantsDeliveryReceipt, string plainTextBody, string rtfBody, int attachmentCount, IntPtr attachmentPaths, IntPtr attachmentNames)
        {
            BellalioMailAPI.LogInfo("EncryptCommand::messageProcessedCallback starting....");

            MailItem maker = (MailItem)ThisAddIn.application.CreateItem(OlItemType.olMailItem);
            if (altSenderAccount != null)
            {
                maker.SendUsingAccount = altSenderAccount;
            }
            maker.ReadReceiptRequested = false;

            foreach (String recipient in extractItems(toCount, to))
            {
                maker.Recipients.Add(recipient).Type = (int)Microsoft.Office.Interop.Outlook.OlMailRecipientType.olTo;
            }
            foreach (String recipient in extractItems(ccCount, cc))
            {
                maker.Recipients.Add(recipient).Type = (int)Microsoft.Office.Interop.Outlook.OlMailRecipientType.olCC;
            }
            maker.Recipients.ResolveAll();

            maker.Subject = subject;
            // The native int is cast straight to OlImportance, so it must follow Outlook's
            // numbering (0 low, 1 normal, 2 high).
            maker.Importance = (OlImportance)importance;
            if (wantsDeliveryReceipt)
            {
                maker.OriginatorDeliveryReportRequested = true;
            }

            maker.BodyFormat = OlBodyFormat.olFormatPlain;
            maker.Body = plainTextBody;

            // Only index 0 of the path and name lists is used, so this relies on attachmentCount
            // being at least 1.
            ArrayList attachments = extractItems(attachmentCount, attachmentPaths);
            ArrayList attachNames = extractItems(attachmentCount, attachmentNames);
            // The attachment goes one character past the end of the body; a 120-character body
            // puts it at position 121.
            int pos = maker.Body.Length + 1;
            maker.Attachments.Add((String)attachments[0], OlAttachmentType.olByValue, pos, (String)attachNames[0]);

            maker.Save();

            // Every item after the first is flagged to be deleted after submit, so only the first
            // processed message can leave a copy in a sent folder.
            if (messagesSent > 0)
            {
                maker.DeleteAfterSubmit = true;
            }
            else
            {
                // This is the first message, we may need to do some work with the saved item COM interface
                // in the message post processed callback; otherwise we can do what SaveSentFolder(...) does
                // inside this chunk of code and skip the work pertaining to SentMessage objects.
                sentMessageId = SentItemDAO.getInstance().generateGUID();
                try
                {
                    // If reading the item's SaveSentMessageFolder fails,
                    // determineSentItemFolderWhenNotConfigured may set sentFolderId and redirect
                    // the save; the extra x-zmo-nosi property is written only on that path.
                    sentFolderId = maker.SaveSentMessageFolder.EntryID;
                }
                catch (System.Exception)// Not configured to save item anywhere, this is an edge case
                {
                    determineSentItemFolderWhenNotConfigured(maker);

                    if (sentFolderId != null)
                    {
                        maker.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/x-zmo-nosi", sentMessageId);
                    }
                }

                // for null sent folder, don't bother writing out the information ...
                if (sentFolderId != null)
                {
                    BellalioMailAPI.LogInfo("Generated GUID: " + sentMessageId);
                    // The same ID goes into the SentItemRecord built in
                    // messagePostProcessedCallback.
                    maker.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/x-zmo-id", sentMessageId);
                }
            }
            // Incremented after the check, so the first call sees 0 and every later call sees 1 or
            // more.
            messagesSent++;

            encryptedMailItems.Add(maker);
        }

        /// <summary>
        /// Looks for a folder only when the item has a SendUsingAccount: first the delivery store's
        /// Sent Items entry through locateFolder, then, if none is found and the user answers Yes,
        /// a folder picker. A found folder becomes the item's SaveSentMessageFolder,
        /// DeleteAfterSubmit is cleared and sentFolderId is set; with no folder, sentFolderId stays
        /// null.
        /// </summary>
        private static void determineSentItemFolderWhenNotConfigured(MailItem mailItem)
        {
            BellalioMailAPI.LogInfo("Could not get Sent Items folder from Message, attempting to search for it");
            String propertyNameOfFolder = "http://schemas.microsoft.com/mapi/proptag/0x35E40102";   // Sent Items folder.

            Folder folder = null;
            if (mailItem.SendUsingAccount != null)
            {
                // try to look at the SendUsingAccount.DeliveryStore for the Sent Items folder
                folder = locateFolder(mailItem.SendUsingAccount.DeliveryStore, propertyNameOfFolder);

                // lets ask the user if they want to save the item
                if (folder == null)
                {
                    BellalioMailAPI.LogInfo("Could not find a Sent Items folder, presenting folder picker option to user");
                    bool saveSentItem = MessageBox.Show("This sending account is not configured to save a copy of sent items. Do you want to save a copy of this email anyway? Selecting Yes allows you to choose a folder.", "Save Sent Item Anyway", MessageBoxButtons.YesNo) == DialogResult.Yes;
                    if (saveSentItem)
                    {
                        // present the folder picker
                        folder = ThisAddIn.application.Session.PickFolder() as Folder;
                    }
                }
            }
            // now lets try to save this sent item if possible.
            if (folder != null)
            {
                mailItem.SaveSentMessageFolder = folder;
                mailItem.DeleteAfterSubmit = false;
                sentFolderId = folder.EntryID;

                // Only the entry ID is kept; the folder object is released once the item holds it
                // as SaveSentMessageFolder.
                Marshal.ReleaseComObject(folder);
            }

        }

        /// <summary>
        /// Reads a binary folder entry ID from the store, converts it to a string and compares it
        /// with the EntryID of each top-level folder and then each of its direct children, stopping
        /// at the first match; deeper levels are not searched. It releases the store it is given,
        /// as well as the accessor and folder lists, so callers must not reuse that store object;
        /// the matching folder is returned unreleased for the caller to release.
        /// </summary>
        internal static Folder locateFolder(Store deliveryStore, String propertyNameOfFolder)
        {
            Folder sentItemsFolder = null;
            PropertyAccessor accessor = deliveryStore.PropertyAccessor;
            // get the entry id of the sent items folder
            object eid = accessor.GetProperty(propertyNameOfFolder);
            String sii = accessor.BinaryToString(eid);
            Folder rootFolder = deliveryStore.GetRootFolder() as Folder;
            Folders rootLevelFolders = rootFolder.Folders;
            // An empty converted ID skips the search, and null is returned.
            if (!String.IsNullOrEmpty(sii))
            {
                // Find the root level folders and iterate over each of them
                // see if their entry id's match
                for (int i = 1; ((i <= (rootLevelFolders.Count)) && sentItemsFolder == null); i++)
                {
                    Folder aFolder = rootLevelFolders[i] as Folder;
                    
                    if (aFolder.EntryID == sii)
                    {
                        sentItemsFolder = aFolder;
                    }
                    else
                    {
                        // go over children folders as well
                        Folders childFolders = aFolder.Folders;
                        for (int j = 1; j <= childFolders.Count && sentItemsFolder == null; j++)
                        {
                            Folder cf = childFolders[j] as Folder;
                            if (cf.EntryID == sii)
                            {
                                sentItemsFolder = cf;
                            }
                            else
                            {
                                Marshal.ReleaseComObject(cf);
                            }
                        }
                        // Non-matching parents are released after their children are checked; a
                        // top-level match is returned directly without this release.
                        Marshal.ReleaseComObject(aFolder);
                        Marshal.ReleaseComObject(childFolders);
                    }
                }
            }
            Marshal.ReleaseComObject(accessor);
            Marshal.ReleaseComObject(rootLevelFolders);
            Marshal.ReleaseComObject(rootFolder);
            Marshal.ReleaseComObject(deliveryStore);
            return sentItemsFolder;
        }

        /// <summary>
        /// The native side's post-processed callback: it builds a SentItemRecord from the generated
        /// ID, the sent folder, the first attachment path and name, and To and CC lists each ending
        /// in ";" (a and b give "a;b;"). The record is inserted and a SendTracker started only when
        /// sentFolderId is set. Then every queued item is sent in build order and the queue is
        /// cleared.
        /// </summary>
        public static void messagePostProcessedCallback(string sender, int toCount, IntPtr to, int ccCount, IntPtr cc, string subject, int importance, bool wantsDeliveryReceipt, string plainTextBody, string rtfBody, int attachmentCount, IntPtr attachmentPaths, IntPtr attachmentNames)
        {
            ArrayList toAr = extractItems(toCount, to);
            ArrayList ccAr = extractItems(ccCount, cc);
            ArrayList attachments = extractItems(attachmentCount, attachmentPaths);
            ArrayList attachNames = extractItems(attachmentCount, attachmentNames);

            SentMessage msg = new SentMessage(sentMessageId, toAr, ccAr, (string)attachments[0], (string)attachNames[0]);

            SentItemRecord rec = new SentItemRecord();
            rec.BellalioGUID = sentMessageId;
            rec.SentFolderId = sentFolderId;
            rec.OriginalLocation = (String)attachments[0];

            rec.AttachmentName = (String)attachNames[0];
            string toList = "";
            string ccList = "";
            foreach (string recip in toAr)
            {
                toList += recip;
                toList += ";";
            }

            rec.To = toList;
            foreach (string recip in ccAr)
            {
                ccList += recip;
                ccList += ";";
            }
            rec.Cc = ccList;

            if (sentFolderId != null)
            {
                SentItemDAO.getInstance().insert(rec);

                new SendTracker(sentFolderId);
            }


            // Items are sent only after the record has been inserted, and in the order the
            // processed callbacks built them.
            foreach (MailItem theMessage in encryptedMailItems)
            {
                theMessage.Send();
            }
            encryptedMailItems.Clear();
        }

        /// <summary>
        /// Copies To addresses and then CC addresses into the session, one native call each; BCC is
        /// never copied because encryptMessage rejects messages that have it.
        /// </summary>
        static private void AddRecipients(MailItemReader itemReader)
        {
            foreach (string recipient in itemReader.getTORecipients())
            {
                BellalioMailAPI.LogInfo("adding to recipient");
                addTORecipient(BellalioMailAPI.sessionId, recipient);
            }

            foreach (string recipient in itemReader.getCCRecipients())
            {
                BellalioMailAPI.LogInfo("adding CC recipient");
                addCCRecipient(BellalioMailAPI.sessionId, recipient);
            }
        }
    }
}
