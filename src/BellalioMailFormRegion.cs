/*
 * Adds the behavior behind an adjoining Outlook form region. When the region shows, it swaps in a
 * different picture if Outlook's version string starts with "14". Clicking the button moves the
 * open mail to a folder chosen by getFolder, which is the recorded originating folder or else the
 * inbox. It then sets the class to "IPM.Note", saves the item, releases the COM references and
 * clears MailItemReader's entry for the item. Any failure in that sequence is reported in a
 * message box and logged.
 */
using System;
using System.IO.Compression;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Reflection;

namespace DrareVio.Office.FormRegion
{
    partial class BellalioMailFormRegion
    {
        private void BellalioMailFormRegion_FormRegionShowing(object sender, System.EventArgs e)
        {
            // The version string begins with the major version, so "14.0.x" matches and takes the
            // alternate image; any other version keeps the image set by the designer.
            if (Globals.ThisAddIn.Application.Version.StartsWith("14"))
            {
                pictureBox1.Image = DrareVio.Properties.Resources.BellalioMailButton2010;
            }
        }

        private void BellalioMailFormRegion_FormRegionClosed(object sender, System.EventArgs e)
        {
        }

        private void SaveCopyButton_Click(object sender, EventArgs e)
        {
            // OutlookItem can be a non-mail item, in which case the cast yields null and only a
            // log line is written.
            MailItem mail = this.OutlookItem as MailItem;

            if (mail == null)
            {
                BellalioMailAPI.LogInfo(
                    "Unable to find mailitem to save a copy decrypted.");
                return;
            }

            try
            {
                Outlook.NameSpace nameSpace =
                    ThisAddIn.application.GetNamespace("MAPI");
                
                Outlook.MAPIFolder originatingFolder = getFolder(nameSpace, mail);

                // savedItem starts as mail so that if Move throws, the class change and Save still
                // apply to the item in its current folder.
                Outlook.MailItem savedItem = mail;
                try
                {
                   // Move returns the item as it exists in the target folder, and that returned
                   // object is the one saved.
                   savedItem = (Outlook.MailItem)mail.Move(originatingFolder);
                }
                catch (System.Exception)
                {
                    // Ignore when unable to move back.
                }

                // Both references get the new class because after a successful move they are
                // distinct objects.
                mail.MessageClass = "IPM.Note";
                savedItem.MessageClass = "IPM.Note";
                savedItem.Save();

                // The entry ID is read before mail is released, since it is still needed afterward
                // by clear.
                string entryId = mail.EntryID;

                System.Runtime.InteropServices.Marshal.ReleaseComObject(
                    nameSpace);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(
                    originatingFolder);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(
                    mail);
                // After a failed move savedItem is mail itself, already released.
                if (savedItem != mail)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(
                        savedItem);

                MailItemReader.clear(entryId);

                MessageBox.Show("This message has been saved, unencrypted.",
                    "BellalioMail",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
           }
            catch (System.Exception ex)
            {
                MessageBox.Show("Could not save decrypted copy.",
                    "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                BellalioMailAPI.LogInfo("Error saving decrypted copy.");
                BellalioMailAPI.logException(ex);
            }
        }

        // At times the originating folder is not set as noted.
        // In which case, the inbox is assumed.
        private Outlook.MAPIFolder getFolder(
            Outlook.NameSpace ns,
            Outlook.MailItem item)
        {
            try
            {
                // Any exception from this lookup or from GetFolderFromID lands in the catch below,
                // which also returns the inbox.
                string originatingFolderID =
                    MailItemReader.getOriginatingFolderID(item.EntryID);

                Outlook.MAPIFolder originatingFolder =
                    ns.GetFolderFromID(originatingFolderID, System.Type.Missing);

                // A null folder result is handled the same way as a failed lookup.
                if (originatingFolder == null)
                {
                    originatingFolder = ns.GetDefaultFolder(
                        Microsoft.Office.Interop.Outlook.OlDefaultFolders.
                        olFolderInbox);
                }

                return originatingFolder;
            }
            catch (System.Exception)
            {
                return ns.GetDefaultFolder(
                        Microsoft.Office.Interop.Outlook.OlDefaultFolders.
                        olFolderInbox);
            }
        }
    }
}
