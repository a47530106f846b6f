/*
 * Decrypts an Outlook mail item by handing it to a native library and rebuilding the item from the
 * callback's results. decryptMessage prepares a native session, registers callbacks, passes the
 * reader's attachment paths, stores the item in the static readItem, and calls decrypt.
 * messageDecryptProcessedCallback then works on readItem: it releases the session, strips the
 * first attachment and all recipients, adds the decrypted recipients, reply-to, body and
 * attachments, and saves. Because readItem is a single static field, only one decryption can be
 * tracked at a time, and it must be set before decrypt is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Word;
namespace DrareVio {
    internal class DecryptCommand : BellalioMailAPI {
        /// <summary>
        /// Keeping the delegate in a static field keeps it reachable for as long as the native
        /// library may call it back; a delegate that has been garbage-collected cannot be called
        /// from native code.
        /// </summary>
        protected static readonly CallBack_MessageCB cbDecryptProcessed =
            messageDecryptProcessedCallback;
        protected static MailItem readItem;
        [DllImport("BellalioMailDLL.dll", EntryPoint = "cleanup", CallingConvention = CallingConvention.Cdecl)]
        protected static extern void cleanup(string id);
        [DllImport("BellalioMailDLL.dll", EntryPoint = "decrypt", CallingConvention = CallingConvention.Cdecl)]
        protected static extern void decrypt(string sessionId);
        /// <summary>
        /// method decrypt callback that replaces the message wih
        /// the decrypted equivalent.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="toCount"></param>
        /// <param name="to"></param>
        /// <param name="ccCount"></param>
        /// <param name="cc"></param>
        /// <param name="subject"></param>
        /// <param name="importance"></param>
        /// <param name="wantsDeliveryReceipt"></param>
        /// <param name="plainTextBody"></param>
        /// <param name="rtfBody"></param>
        /// <param name="attachmentCount"></param>
        /// <param name="attachmentPaths"></param>
        /// <param name="attachmentNames"></param>
        public static void messageDecryptProcessedCallback(string sender, int toCount, IntPtr to, int ccCount,
            IntPtr cc,
            string subject, int importance, bool wantsDeliveryReceipt,
            string plainTextBody, string rtfBody, int attachmentCount, IntPtr attachmentPaths, IntPtr attachmentNames) {
            BellalioMailAPI.LogInfo("BellalioMailAPI.cs::messageDecryptProcessedCallback begin");
            // The native session is cleaned up before the mail item is touched, so later failures
            // in rebuilding the item do not leave the session open.
            cleanup(sessionId);
            MailItem mailItem = readItem;
            mailItem.UnRead = false;
            // Old parts are removed before the decrypted ones are added; in the reverse order the
            // new recipients would be wiped by the removal loop.
            removeEncryptedParts();
            addDecryptedParts(mailItem, sender, toCount, to, ccCount, cc,
                plainTextBody, rtfBody, attachmentCount, attachmentPaths, attachmentNames);
            mailItem.Save();
            BellalioMailAPI.LogInfo("BellalioMailAPI.cs::messageDecryptProcessedCallback end");
        }
        private static void removeEncryptedParts() {
            BellalioMailAPI.LogInfo("removing attachment");
            // Outlook collections are 1-based, so this removes only the first attachment.
            readItem.Attachments.Remove(1);
            BellalioMailAPI.LogInfo("removing recipients");
            // Index 1 is removed repeatedly because the remaining recipients shift down after each
            // removal, until the count reaches zero.
            while (readItem.Recipients.Count > 0) {
                readItem.Recipients.Remove(1);
            }
        }
        private static void addDecryptedParts(MailItem mailItem, string sender, int toCount, IntPtr to,
            int ccCount, IntPtr cc,
            string plainTextBody, string rtfBody, int attachmentCount, IntPtr attachmentPaths,
            IntPtr attachmentNames) {
            BellalioMailAPI.LogInfo("extracting to/cc/att stuff");
            ArrayList toArray = extractItems(toCount, to);
            ArrayList ccArray = extractItems(ccCount, cc);
            // Paths and names are read with the same attachmentCount, so the two lists are
            // parallel and addAttachments pairs them by index.
            ArrayList attPathArray = extractItems(attachmentCount, attachmentPaths);
            ArrayList attNameArray = extractItems(attachmentCount, attachmentNames);
            buildDecryptedMessage(mailItem, sender, plainTextBody, rtfBody, toArray, ccArray, attPathArray,
                attNameArray);
        }
        private static void buildDecryptedMessage(MailItem mailItem, string sender,
            string plainTextBody, string rtfBody
            , ArrayList toRecips, ArrayList ccRecips, ArrayList attPathArray, ArrayList attNameArray) {
            BellalioMailAPI.LogInfo("adding recipients to moved item");
            addRecipients(mailItem, toRecips, (int) OlMailRecipientType.olTo);
            addRecipients(mailItem, ccRecips, (int) OlMailRecipientType.olCC);
            setReplyTo(mailItem, sender);
            addBody(mailItem, sender, plainTextBody, rtfBody);
            addAttachments(mailItem, attPathArray, attNameArray);
        }
        private static void addRecipients(MailItem mailItem, ArrayList toRecips, int recipientType) {
            foreach (string recip in toRecips) {
                Recipient recipient = mailItem.Recipients.Add(recip);
                recipient.Type = recipientType;
            }
        }
        private static void setReplyTo(MailItem mailItem, string sender) {
            // Only a single existing reply recipient is replaced by the sender; with zero or
            // several, the reply list is left unchanged. ResolveAll resolves the new entry against
            // the address book.
            if (mailItem.ReplyRecipients.Count == 1) {
                mailItem.ReplyRecipients.Remove(1);
                mailItem.ReplyRecipients.Add(sender);
                mailItem.ReplyRecipients.ResolveAll();
            }
        }
        private static void addBody(MailItem mailItem, string sender, string plainTextBody, string rtfBody) {
            removeZccMessageIdPortionIfExists(ref plainTextBody);
            removeZccMessageIdPortionIfExists(ref rtfBody);
            // The message class decides the item's fate on close: DecryptCloser deletes any item
            // whose class is not "IPM.Note", so with AlwaysSaveDecrypted off the decrypted item is
            // removed when it is closed.
            mailItem.MessageClass = AlwaysSaveDecrypted ? "IPM.Note" : "IPM.Note.BellalioMailMessage";
            BellalioMailAPI.LogInfo("checking to see if RTF or plaintext");
            // The item is displayed before its body is written; the RTF path edits the body
            // through this item's inspector and Word editor.
            mailItem.Display();
            // RTF is tried only if Outlook is not set for plain text, the plain-text-only option
            // is off, and rtfBody is non-empty; for example, an empty rtfBody goes straight to
            // plain text.
            bool useRtf = !isOutlookSetForPlaintext && !OptionsPlainTextOnly && rtfBody.Length > 0;
            bool usePlainText = !useRtf;
            if (useRtf) {
                addRtfContent(mailItem, sender, rtfBody, ref usePlainText);
            }
            // addRtfContent can set usePlainText through its ref parameter, so this also serves as
            // the fallback when the RTF insert fails.
            if (usePlainText) {
                addPlainTextContent(mailItem, sender, plainTextBody);
            }
        }
        private static void removeZccMessageIdPortionIfExists(ref string bodyText) {
            // Replace removes every occurrence of the marker sentence, not only the first.
            if (bodyText.Contains("To confirm the Message ID - Open your ZCC: of the message sent.")) {
                bodyText = bodyText.Replace("To confirm the Message ID - Open your ZCC: of the message sent.", "");
            }
        }
        private static void addRtfContent(MailItem mailItem, string sender, string rtfBody, ref bool usePlainText) {
            BellalioMailAPI.LogInfo("using RTF");
            string filePath = null;
            Document doc = null;
            Microsoft.Office.Interop.Word.Application app = null;
            try {
                // if anything goes wrong, we can still display 
                // with the plain text body
                mailItem.BodyFormat = OlBodyFormat.olFormatHTML;
                Inspector inspector = mailItem.GetInspector;
                // The RTF text is written to a temporary file because Selection.InsertFile reads
                // its content from a file; the finally block deletes it.
                filePath = BellalioIO.getTempRTFFile();
                BellalioIO.writeFile(filePath, rtfBody);
                doc = inspector.WordEditor as Document;
                app = doc.Application;
                Microsoft.Office.Interop.Word.Selection selection = app.Selection;

                if (selection == null) {
                    // Without a selection nothing is inserted, so the plain-text body is used as
                    // well.
                    usePlainText = true;
                } else {
                    // Selecting the whole content makes the insert replace the existing body
                    // rather than add to it.
                    selection.SetRange(0, doc.Content.End);

                    object oMissing = Type.Missing;
                    // A link value of false inserts the file's contents instead of a link to the
                    // temporary file, which is deleted afterwards.
                    object link = false;

                    doc.Unprotect(ref oMissing);
                    selection.InsertFile(filePath, ref oMissing, ref oMissing, ref oMissing, ref link);
                    object unit = WdUnits.wdStory;
                    object extend = WdMovementType.wdMove;
                    // wdStory with wdMove puts the cursor at the start of the document without
                    // extending the selection.
                    selection.HomeKey(ref unit, ref extend);
                    Marshal.ReleaseComObject(selection);
                }

                mailItem.HTMLBody = postpendHtmlMessage(mailItem.HTMLBody, sender);
            } catch (System.Exception e) {
                BellalioMailAPI.logException(e);
                // Any failure in the RTF path falls back to the plain-text body.
                usePlainText = true;
            } finally {
                // The decrypted file is deleted and the COM references released on every path.
                if (filePath != null) {
                    BellalioMailAPI.LogInfo("deleting file");
                    BellalioIO.deleteFile(filePath);
                }
                // release com references
                if (app != null) {
                    Marshal.ReleaseComObject(app);
                }
                if (doc != null) {
                    Marshal.ReleaseComObject(doc);
                }

                // collect the garbage
                GC.Collect();
            }
        }
        private static void addPlainTextContent(MailItem mailItem, string sender, string plainTextBody) {
            mailItem.Body = postpendPlaintextMessage(plainTextBody, sender);
            mailItem.BodyFormat = OlBodyFormat.olFormatPlain;
        }
        private static void addAttachments(MailItem mailItem, ArrayList attPathArray, ArrayList attNameArray) {
            BellalioMailAPI.LogInfo("adding attachments");
            for (int i = 0; i < attPathArray.Count; ++i) {
                string attPath = attPathArray[i] as string;
                string attName = attNameArray[i] as string;
                // olByValue embeds a copy of the file's contents; attName is the attachment's
                // display name.
                mailItem.Attachments.Add(attPath, (int) OlAttachmentType.olByValue, Type.Missing, attName);
            }
        }
        /// <summary>
        /// For example, text "Hi" and sender "a@b" give "Hi\nThis message was signed by a@b".
        /// </summary>
        private static string postpendPlaintextMessage(string text, string sender) {
            string msg = "\nThis message was signed by " +
                         sender;
            return text + msg;
        }
        private static string postpendHtmlMessage(string html, string sender) {
            string ret = html;
            string msg = "<div><span style='font-size:13.0pt;font-family:Arial;color:black;'>This message was signed by " +
                         System.Net.WebUtility.HtmlEncode(sender) + "</span></div></html>";
            // The search is case-insensitive through ToLower and finds the first "</html>". For
            // "<html><body>x</body></html>" everything from that tag onward is replaced by msg,
            // which closes the html again. If the tag is missing or at index 0, the HTML is
            // returned unchanged.
            int ind = html.ToLower().IndexOf("</html>", StringComparison.Ordinal);
            if (ind > 0) {
                ret = html.Substring(0, ind) + msg;
            }
            return ret;
        }

        /// <summary>
        /// Method to decrypt the given mail item
        /// </summary>
        /// <param name="itemReader"> The given mail item reader</param>
        public static void decryptMessage(MailItemReader itemReader) {
            try {
                BellalioMailAPI.setup();
                BellalioMailAPI.LogInfo("setting callbacks");
                // Callbacks are registered on the session before decrypt is called, so the native
                // side has them when it reports results, errors or key warnings.
                BellalioMailAPI.setMessageProcessedCallback(BellalioMailAPI.sessionId, cbDecryptProcessed);
                BellalioMailAPI.setErrorCallback(BellalioMailAPI.sessionId, BellalioMailAPI.cbError);
                BellalioMailAPI.setKeyExpirationWarningCallback(BellalioMailAPI.sessionId, BellalioMailAPI.cbExpirationWarningCallback);
                BellalioMailAPI.setKeyExpiredWarningCallback(BellalioMailAPI.sessionId, BellalioMailAPI.cbExpiredWarningCallback); 
                AddAttachments(itemReader);
                // readItem is set before decrypt because the processed callback reads it rather
                // than taking the item as a parameter.
                readItem = itemReader.getMailItem();
                BellalioMailAPI.LogInfo("calling decrypt");
                decrypt(BellalioMailAPI.sessionId);
                // After decrypt returns, throwNativeError is called to check for an error reported
                // by the native side.
                throwNativeError();
            } catch (System.Exception e) {
                logException(e);
                // A plain throw rethrows the logged exception with its original stack trace.
                throw;
            }
        }
        private static void AddAttachments(MailItemReader itemReader) {
            BellalioMailAPI.LogInfo("getting attachments");
            ArrayList attachments = itemReader.getAttachments();
            // Each attachment path from the reader is registered with the current session so the
            // native decrypt can read the encrypted content.
            foreach (string attPath in attachments) {
                BellalioMailAPI.addAttachment(BellalioMailAPI.sessionId, attPath);
            }
        }
    }
}
