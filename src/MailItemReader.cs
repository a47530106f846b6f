/*
 * Wraps one Outlook mail item and reads what sending needs: the sender, SMTP addresses of To and
 * CC recipients with distribution lists expanded, flags, bodies and attachments. Bodies and
 * attachments are saved through Outlook to temporary files and read back with BellalioIO.
 * brandBody and unbrandBody work as a pair on the same reader, because the second restores the
 * HTML the first saved. A static table shared by all instances maps a mail item's EntryID to a
 * folder ID across calls. release frees the wrapped COM object, so no method should be used after
 * it.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Mail;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace DrareVio
{
    class MailItemReader
    {

        //We need to store the EntryID and the folder name of an email that is actually sent from
        //a different account than the default outlook account.  This is done because moving the
        //mail item to a folder after the mail send triggers an error. The entry ID won't tell us
        //which folder the mail item will be found.
        private static Hashtable originatingFolders = new Hashtable();

        /// <summary>
        /// Writing through the indexer adds the pair, or replaces the folder ID already stored for
        /// the same EntryID; the entry lasts until clear is called for it.
        /// </summary>
        public static void storeOriginatingFolder(String aMailItemEntryID, String aFolderId)
        {
            originatingFolders[aMailItemEntryID] = aFolderId;
        }

        /// <summary>
        /// The Hashtable indexer yields null for an EntryID never stored or already cleared, so
        /// callers get null rather than an exception.
        /// </summary>
        public static String getOriginatingFolderID(String aMailItemEntryID)
        {
            return (String)originatingFolders[aMailItemEntryID];
        }

        /// <summary>
        /// Removing an EntryID that is not in the table leaves it unchanged and raises no error.
        /// </summary>
        public static void clear(String aMailItemEntryID)
        {
            originatingFolders.Remove(aMailItemEntryID);
        }

        private readonly Outlook.MailItem mailItem;
        /// <summary>
        /// Set by brandBody and read back by unbrandBody; it stays null until brandBody runs.
        /// </summary>
        private String originalHtmlBody;

        /// <summary>
        /// MAPI property schema name read through PropertyAccessor to get the SMTP address of a
        /// recipient that is not a distribution list.
        /// </summary>
        const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";

        /// <summary>
        /// Keeps the passed reference itself, and release later calls ReleaseComObject on that same
        /// reference.
        /// </summary>
        public MailItemReader(ref Outlook.MailItem item)
        {
            mailItem = item;
        }

        /// <summary>
        /// The field is readonly and is not cleared, so after this call the reader must not be used
        /// or released again.
        /// </summary>
        public void release()
        {
            if (mailItem != null) {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(mailItem);
            }
        }

        public Outlook.MailItem getMailItem()
        {
            return mailItem;
        }

        /// <summary>
        /// Reading SendUsingAccount can raise a COMException; it is logged in full, with its base
        /// exception, and null is returned, which the last log line describes as using the default
        /// account.
        /// </summary>
        public Outlook.Account getAltSenderAccount()
        {
            BellalioMailAPI.LogInfo("Inside MailItemReader.getAltSenderAccount()");
            try
            {
                return mailItem.SendUsingAccount;
            }
            catch (System.Runtime.InteropServices.COMException exception)
            {
                BellalioMailAPI.LogInfo("COMException caught: " + exception);
                BellalioMailAPI.LogInfo("ErrorCode: <" + exception.ErrorCode + ">");
                BellalioMailAPI.LogInfo("GetType: <" + exception.GetType() + ">");
                BellalioMailAPI.LogInfo("Data: <" + exception.Data + ">");
                BellalioMailAPI.LogInfo("InnerException: <" + exception.InnerException + ">");
                BellalioMailAPI.LogInfo("Message: <" + exception.Message + ">");
                BellalioMailAPI.LogInfo("Source: <" + exception.Source + ">");
                BellalioMailAPI.LogInfo("StackTrace: <" + exception.StackTrace + ">");
                BellalioMailAPI.LogInfo("TargetSite: <" + exception.TargetSite + ">");
                BellalioMailAPI.LogInfo("HelpLink: <" + exception.HelpLink + ">");

                Exception baseException = exception.GetBaseException();
                BellalioMailAPI.LogInfo("BaseException: <" + baseException + ">");
                BellalioMailAPI.LogInfo("BaseException GetType: <" + baseException.GetType() + ">");
                BellalioMailAPI.LogInfo("BaseException StackTrace: <" + baseException.StackTrace + ">");
                BellalioMailAPI.LogInfo("BaseException Message: <" + baseException.Message + ">");
                BellalioMailAPI.LogInfo("BaseException Source: <" + baseException.Source + ">");
                BellalioMailAPI.LogInfo("BaseException Data: <" + baseException.Data + ">");
                BellalioMailAPI.LogInfo("BaseException HelpLink: <" + baseException.HelpLink + ">");
                BellalioMailAPI.LogInfo("BaseException InnerException: <" + baseException.InnerException + ">");
                BellalioMailAPI.LogInfo("BaseException TargetSite: <" + baseException.TargetSite + ">");

                BellalioMailAPI.LogInfo("Will use default sender account instead.");
                return null;
            }
        }

        public string getSenderName()
        {
            return mailItem.SenderName;
        }

        /// <summary>
        /// Senders of type EX carry an Exchange address rather than an SMTP one, so they are
        /// resolved through the address book; any other type returns SenderEmailAddress as stored.
        /// </summary>
        public string getFrom() {
            if (mailItem.SenderEmailType == "EX") {
                return getExchangeSenderAddress();
            } else {
                return mailItem.SenderEmailAddress;
            }
        }

        /// <summary>
        /// Creates a Recipient from the stored Exchange address, takes its AddressEntry and returns
        /// the primary SMTP address of its Exchange user.
        /// </summary>
        private string getExchangeSenderAddress() {
            Outlook.NameSpace outlookNamespace = ThisAddIn.application.GetNamespace("MAPI");
            Outlook.Recipient recipient = outlookNamespace.CreateRecipient(mailItem.SenderEmailAddress);
            Outlook.AddressEntry addressEntry = recipient.AddressEntry;
            Outlook.ExchangeUser exchangeUser = addressEntry.GetExchangeUser();
            return exchangeUser.PrimarySmtpAddress;
        }

        /// <summary>
        /// Stops at the first attachment of type olOLE; an item with no attachments gives false.
        /// </summary>
        public bool hasOleAttachments()
        {
            bool hasOle = false;
                foreach (Outlook.Attachment attachment in mailItem.Attachments)
                {
                    if (attachment.Type == Microsoft.Office.Interop.Outlook.OlAttachmentType.olOLE)
                    {
                        hasOle = true;
                        break;
                    }
                }
            return hasOle;
        }

        /// <summary>
        /// Returns false when Recipients.ResolveAll fails. Otherwise it checks each To and CC
        /// address, after list expansion, with isInvalidEmailAddress and returns false at the first
        /// bad one. BCC addresses are not checked.
        /// </summary>
        public bool hasGoodRecipients() {
            bool recipientsResolve = mailItem.Recipients.ResolveAll();
            if (recipientsResolve) {
                // Make sure they're valid addresses, otherwise just say no
                ArrayList tos = getTORecipients();
                foreach (String toStr in tos)
                {
                    if (isInvalidEmailAddress(toStr))
                    {
                        return false;
                    }
                }

                ArrayList ccs = getCCRecipients();
                foreach (String ccStr in ccs)
                {
                    if (isInvalidEmailAddress(ccStr))
                    {
                        return false;
                    }
                }
            }

            return recipientsResolve;
        }

        /// <summary>
        /// Uses the MailAddress constructor as the parser: a FormatException marks the string
        /// invalid, and any other exception is not caught here.
        /// </summary>
        private static bool isInvalidEmailAddress(string recipient)
        {
            bool isInvalid = false;
            try
            {
                MailAddress address = new MailAddress(recipient);
            }
            catch (FormatException)
            {
                isInvalid = true;
            }
            return isInvalid;
        }


        public bool hasRecipients()
        {
            return (mailItem.Recipients.Count > 0);
        }

        public bool hasBCC()
        {
            bool hasBcc = false;
            foreach (Outlook.Recipient recipient in mailItem.Recipients)
            {
                if (recipient.Type == (int)Outlook.OlMailRecipientType.olBCC)
                {
                    hasBcc = true;
                }
            }

            return hasBcc;
        }

        /// <summary>
        /// Exchange and remote Exchange user entries hold an Exchange address, so their primary
        /// SMTP address is fetched; other entry types return Address directly.
        /// </summary>
        private string getRecipientEmailAddress(Outlook.AddressEntry addressEntry) {
            // Need to convert these into SMTP addresses
            string recipientEmailAddress;
            if ((addressEntry.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry) ||
                (addressEntry.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeRemoteUserAddressEntry)) {
                recipientEmailAddress = addressEntry.GetExchangeUser().PrimarySmtpAddress;
            } else {
                recipientEmailAddress = addressEntry.Address;
            }
            return recipientEmailAddress;
        }

        /// <summary>
        /// Collects To addresses in recipient order. A distribution list is expanded one level,
        /// each member converted by getRecipientEmailAddress; any other To recipient's address
        /// comes from the PR_SMTP_ADDRESS property.
        /// </summary>
        public ArrayList getTORecipients()
        {
            ArrayList addresses = new ArrayList();

            foreach (Outlook.Recipient recipient in mailItem.Recipients)
            {
                if (recipient.Type == (int)Outlook.OlMailRecipientType.olTo)
                {
                    Outlook.AddressEntry entry = recipient.AddressEntry;
                    if (entry.DisplayType == Outlook.OlDisplayType.olDistList ||
                        entry.DisplayType == Outlook.OlDisplayType.olPrivateDistList) {
                        foreach (Outlook.AddressEntry distListMember in entry.Members) {
                            addresses.Add(getRecipientEmailAddress(distListMember));
                        }
                    } else {
                        string recipientEmailAddress = recipient.PropertyAccessor.GetProperty(PR_SMTP_ADDRESS).ToString();
                        addresses.Add(recipientEmailAddress);
                    }
                }
            }
            return addresses;
        }

        /// <summary>
        /// Same steps as getTORecipients, filtered on type olCC.
        /// </summary>
        public ArrayList getCCRecipients()
        {
            ArrayList addresses = new ArrayList();

            foreach (Outlook.Recipient recipient in mailItem.Recipients)
            {
                if (recipient.Type == (int)Outlook.OlMailRecipientType.olCC)
                {
                    Outlook.AddressEntry entry = recipient.AddressEntry;
                    if (entry.DisplayType == Outlook.OlDisplayType.olDistList ||
                        entry.DisplayType == Outlook.OlDisplayType.olPrivateDistList) {
                        foreach (Outlook.AddressEntry distListMember in entry.Members) {
                            addresses.Add(getRecipientEmailAddress(distListMember));
                        }
                    } else {
                        string recipientEmailAddress = recipient.PropertyAccessor.GetProperty(PR_SMTP_ADDRESS).ToString();
                        addresses.Add(recipientEmailAddress);
                    }
                }
            }
            return addresses;
        }

        public string getSubject()
        {
                return mailItem.Subject;
        }

        public int getImportance()
        {
                return (int)mailItem.Importance;
        }

        public bool readReceiptRequested()
        {
                return mailItem.ReadReceiptRequested;
        }

        public bool deliveryReceiptRequested()
        {
                return mailItem.OriginatorDeliveryReportRequested;
        }

        /// <summary>
        /// Saves the current HTMLBody, then finds the first "&lt;/html&gt;" ignoring case and
        /// rebuilds the body from the text before it, a two-line branding block and a new closing
        /// tag. For "&lt;html&gt;hi&lt;/html&gt;" the tag is at 8, so the body becomes
        /// "&lt;html&gt;hi" plus the block plus "&lt;/html&gt;". When the tag is missing or sits at
        /// position 0 the body is left alone, but the saved copy is still updated.
        /// </summary>
        public void brandBody() {
            originalHtmlBody = mailItem.HTMLBody;
            int pos = originalHtmlBody.ToLower().IndexOf("</html>", StringComparison.Ordinal);
            if (pos > 0) {
                String bodyBeforeClosingTag = originalHtmlBody.Substring(0, pos);
                mailItem.HTMLBody = bodyBeforeClosingTag +
                        "<div><span style='font-size:13.0pt;font-family:Arial;color:black;'>This message was secured by <span " +
                        " style='color:#0038A8;font-weight:800;font-family:Times New Roman;'>Bellalio</span><span " +
                        "style='color:#6D5E51;font-weight:800;font-family:Arial;'>Corp</span></div>" +
                        "<div><span style='font-size:10.0pt;font-family:Arial;color:black;'>www.zixcorp.example</span></div></html>";
            }
        }

        /// <summary>
        /// Writes back the copy saved by the last brandBody call on this reader.
        /// </summary>
        public void unbrandBody() {
            mailItem.HTMLBody = originalHtmlBody;
        }

        /// <summary>
        /// Saves the item as plain text to a temp file, makes it writable, reads it and deletes it.
        /// It then drops all text up to and including the first blank line (\r\n\r\n). If that
        /// trimming throws, the message is logged and the body is returned as read.
        /// </summary>
        public String getPlainTextBody()
        {
            String tempFile = BellalioIO.getTempFile();
            mailItem.SaveAs(tempFile, Outlook.OlSaveAsType.olTXT);
            BellalioIO.makeWriteable(tempFile);
            String body = BellalioIO.readFile(tempFile);
            BellalioIO.deleteFile(tempFile);

            try
            {
                body = body.Substring(body.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
            }
            catch (Exception e)
            {
                BellalioMailAPI.LogInfo("Set to plain text because of: " + e.Message);
            }

            return body;
        }

        /// <summary>
        /// Same temp-file round trip as getPlainTextBody but in RTF format, returned whole with no
        /// trimming.
        /// </summary>
        public String getRTFBody()
        {
            String tempFile = BellalioIO.getTempFile();
            mailItem.SaveAs(tempFile, Outlook.OlSaveAsType.olRTF);
            BellalioIO.makeWriteable(tempFile);
            String body = BellalioIO.readFile(tempFile);
            BellalioIO.deleteFile(tempFile);

            return body;
        }

        /// <summary>
        /// Returns the full paths of the saved copies in attachment order; the files are left in
        /// place for the caller.
        /// </summary>
        public ArrayList getAttachments()
        {
            ArrayList attachments = new ArrayList();

            try
            {
                foreach (Outlook.Attachment attachment in mailItem.Attachments)
                {
                    // Each attachment is saved under its file name in a folder of its own, so two
                    // attachments with the same name keep their own files. An exception is logged
                    // and rethrown, so no caller goes on with a partial list.
                    String tempFile = BellalioIO.getTempFile() + "\\";
                    Directory.CreateDirectory(tempFile);
                    // Path.GetFileName drops any directory part of the attachment's file name, so
                    // the copy lands inside the new folder.
                    tempFile += Path.GetFileName(attachment.FileName);
                    attachment.SaveAsFile(tempFile);
                    BellalioIO.makeWriteable(tempFile);
                    attachments.Add(tempFile);
                }
            }
            catch (Exception e)
            {
                BellalioMailAPI.logerror("MailItemReader::getAttachments() there was an exception.");
                BellalioMailAPI.logException(e);
                throw;
            }

            return attachments;
        }

    }// MailItemReader
}
