/*
 * Supplies Outlook's ribbon: GetCustomUI returns embedded ribbon XML for the mail compose and
 * explorer windows, GetBellalioImage supplies button images, and click callbacks act on the open
 * message or open menu dialogs. Encrypting saves the draft, recording its subject in a tracking
 * property for IMAP accounts, then wraps it in a MailItemReader, encrypts it, and deletes the
 * original only on success. An inline reply is instead reopened in its own window, after an
 * optional confirmation dialog.
 */
using System;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using DrareVio.Properties;
using DrareVio.Office.Registry;
using System.Drawing;

namespace DrareVio
{	
    /// <summary>
    /// Exposed to COM because Office calls the IRibbonExtensibility methods and the ribbon
    /// callbacks through COM.
    /// </summary>
    [ComVisible(true)]
    public class BellalioMailRibbon : Microsoft.Office.Core.IRibbonExtensibility
    {
		/// <summary>
		/// Set by Ribbon_Load once Office has built the ribbon.
		/// </summary>
		private IRibbonUI ribbon;
        #region IRibbonExtensibility Members
		
		/// <summary>
		/// Encrypts the message open in the active inspector. Items that are not mail items are
		/// only logged, and a failed key check stops before anything is saved.
		/// </summary>
		public void EncryptButton_Click(IRibbonControl control)
		{
            BellalioMailAPI.LogInfo("Ribbon::EncryptButton_Click()");   
			Inspector activeInspector = ThisAddIn.application.ActiveInspector();
			Microsoft.Office.Interop.Outlook.MailItem item = activeInspector.CurrentItem as Microsoft.Office.Interop.Outlook.MailItem;
			if (item != null)
			{
                if (!BellalioMailAPI.keyCheck())
                {
                    return;
                }
                // The draft is saved before the reader wraps it, along with any tracking property
                // that saveItem sets.
                saveItem(item);
                BellalioMailAPI.LogInfo("BellalioMailRibbon: creating item reader");
                MailItemReader reader = new MailItemReader(ref item);
                try
				{
                    BellalioMailAPI.LogInfo("BellalioMailRibbon: encrypting message");
                    // A false result leaves the original item in place: the reader and inspector
                    // are released and the method returns without deleting.
                    if (!EncryptCommand.encryptMessage(reader))
                    {
                        BellalioMailAPI.LogInfo("item not encrypted");
                        reader.release();
                        Marshal.ReleaseComObject(activeInspector);
                        return;
                    }
                    // The original item is removed only after a successful encryption.
                    RealDeleter.getInstance().deleteMailItem(item, whenEncryptingSearchIfDeleteFails: true);
                    reader.release();
                }
                catch (Exception ex)
                {
                    BellalioMailAPI.logException(ex);
                    // Any exception, including one from the delete, is logged, the body is passed
                    // to unbrandBody, and the error text is shown in a stop dialog before the
                    // reader is released.
                    reader.unbrandBody();

                    System.Windows.Forms.MessageBox.Show(ex.Message, "BellalioMail Error", System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Stop);
                    reader.release();
                }
            }
            else
            {
                BellalioMailAPI.LogInfo("not a mailitem");
            }
            // Reached on the mail and non-mail paths; the false-result path releases the inspector
            // itself before returning.
            Marshal.ReleaseComObject(activeInspector);
            BellalioMailAPI.LogInfo("BellalioMailRibbon::EncryptButton_Click done");
		}

        // save any customizations associated with the draft item
        private void saveItem(MailItem item)
        {
            BellalioMailAPI.LogInfo("BellalioMailRibbon:saveItem");
            string subject = item.Subject;
            // might need to update drafts tracking
            if (item.SendUsingAccount != null && item.SendUsingAccount.AccountType == OlAccountType.olImap)
            {
                SentItemAttachmentUtil util = new SentItemAttachmentUtil();
                // A null tracked value is treated as an empty list.
                string drafts = util.getSendingMailItemInDraftsTracking(item);
                string eom = FindAndDeleteMailItem.MULTISUBJECTSEPERATOR;
                if (drafts == null) drafts = "";
                // The subject is appended only when it is non-empty and is not already the last
                // tracked segment, so repeated saves do not add duplicates. Example: tracked
                // "A"+eom+"B"+eom with subject "B" is left alone; with subject "C" it becomes
                // "A"+eom+"B"+eom+"C"+eom.
                if (!String.IsNullOrEmpty(subject) && !getLastTrackedInfoSegment(drafts, eom).Equals(subject))
                {
                    item.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/x-zmo-draft", drafts + subject + eom);
                }
            }
            BellalioMailAPI.LogInfo("BellalioMailRibbon: saving mailitem");
            // Runs for every account type and persists the tracking property set above.
            item.Save();
        }

        //  trackedInfo: segment1 + eom + segment2 + eom + ... + segment(n-1) + eom + segment(n) + eom,
        //  return segment(n)
        private string getLastTrackedInfoSegment(string trackedInfo, string seperator)
        {
            string originalTrackingInfo = null;

            // Input no longer than the separator yields "", which never equals the non-empty
            // subject checked by the caller.
            if (trackedInfo.Length > seperator.Length)
            {
                // Example: "A"+eom+"B"+eom loses its trailing separator, leaving "A"+eom+"B", and
                // "B" is returned. A single segment "A"+eom leaves no separator, so "A" is
                // returned whole.
                originalTrackingInfo = trackedInfo.Substring(0, trackedInfo.Length - seperator.Length);
                int lastSepratorIndex = originalTrackingInfo.LastIndexOf(seperator);
                // An index of 0 is not treated as a split, so a remainder that starts with the
                // separator is returned unchanged.
                if (lastSepratorIndex > 0)
                {
                    originalTrackingInfo = originalTrackingInfo.Substring(lastSepratorIndex + seperator.Length,
                        originalTrackingInfo.Length - (lastSepratorIndex + seperator.Length));
                }
            }
            else
            {
                originalTrackingInfo = "";
            }
            return originalTrackingInfo;
        }

        public void OptionsButton_Click(IRibbonControl control)
		{
            MenuActions.onOptions();
		}

        public void BellalioSignaturesButton_Click(IRibbonControl control)
        {
            MenuActions.onSigManager();
        }

        public void SigLocationButton_Click(IRibbonControl control)
        {
            MenuActions.onKeyLocation();
        }

        /// <summary>
        /// Reopens the inline message in its own window. The confirmation dialog appears only while
        /// the registry setting allows it. Cancel, or closing the dialog, leaves the message
        /// inline; failures are logged, not shown.
        /// </summary>
        public void InlineEncryptButton_Click(IRibbonControl control)
        {
            try
            {
                bool popMessage=true;
                if (shouldShowPopoutDialog())
                {
                    PopoutFromInlineDialog popout = new PopoutFromInlineDialog();
                    popout.ShowDialog();
                    popMessage = popout.DialogResult == DialogResult.OK;
                }
                if (popMessage)
                {
                    ((_MailItem)ThisAddIn.getActiveInlineMailItem()).Display(Missing.Value);
                }
            }
            catch (Exception ex)
            {
                BellalioMailAPI.logerror("Error popping out inline message: " + ex.Message);
            }


        }

        /// <summary>
        /// Same action as OptionsButton_Click under a second callback name.
        /// </summary>
        public void OptionsButton_Click2(IRibbonControl control)
        {
            MenuActions.onOptions();
        }

        /// <summary>
        /// Same action as BellalioSignaturesButton_Click under a second callback name.
        /// </summary>
        public void BellalioSignatureManagerButton_Click(IRibbonControl control)
        {
            MenuActions.onSigManager();
        }

        /// <summary>
        /// Same action as SigLocationButton_Click under a second callback name.
        /// </summary>
        public void BellalioSignatureLocationButton_Click(IRibbonControl control)
        {
            MenuActions.onKeyLocation();
        }

        public void HelpButton_Click(IRibbonControl control)
        {
            MenuActions.onHelp();
        }

        public void AboutButton_Click(IRibbonControl control)
        {
            MenuActions.onAbout();
        }

        /// <summary>
        /// Returns "2010" when the Outlook version string begins with "14" and "" for any other
        /// version. The result is used as a suffix on image resource names.
        /// </summary>
        private string getOutlookVersion()
        {
            string outlookVersion = Globals.ThisAddIn.Application.Version;
            if (outlookVersion.StartsWith("14"))
                return "2010";
            return "";
        }

        /// <summary>
        /// Maps a ribbon control id to a new Bitmap copied from its image resource; unknown ids get
        /// null. OptionsMenu and OptionsMenu2 share one image.
        /// </summary>
        public Bitmap GetBellalioImage(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "EncryptButton":
                    return new Bitmap(GetTargetedImage("BellalioMailButton"));
                case "OptionsMenu":
                    return new Bitmap(GetTargetedImage("Options"));
                case "OptionsMenu2":
                    return new Bitmap(GetTargetedImage("Options"));
                case "HelpButton":
                    return new Bitmap(GetTargetedImage("Bellalio_Help01"));
                case "AboutButton":
                    return new Bitmap(GetTargetedImage("Bellalio_About01"));
                case "BellalioSignatureManagerButton":
                    return new Bitmap(GetTargetedImage("Sig_manager01"));
                case "BellalioSignatureLocationButton":
                    return new Bitmap(GetTargetedImage("Key_Location01"));
            }
            
            return null;
        }

        /// <summary>
        /// Example: "Options" looks up "Options2010" on a version starting with "14", and "Options"
        /// on any other version.
        /// </summary>
        public Bitmap GetTargetedImage(string baseImageName)
        {
            string outlookVersion = getOutlookVersion();
            string imageName = baseImageName + outlookVersion;
            return (Bitmap)Properties.Resources.ResourceManager.GetObject(imageName, Resources.Culture);
        }

        private bool shouldShowPopoutDialog()
        {
            return BellalioRegistry.shouldShowPopoutDialog();
        }

        /// <summary>
        /// Returns ribbon XML only when Outlook has an active explorer. Otherwise, and for ribbon
        /// ids other than mail compose and explorer, it returns the empty string.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            if (ThisAddIn.application == null || ThisAddIn.application.ActiveExplorer() == null)
                return "";

            switch (ribbonID)
            {
                case "Microsoft.Outlook.Mail.Compose":
                    return GetResourceText("DrareVio.BellalioMailRibbonCompose.xml");
                case "Microsoft.Outlook.Explorer":
                    return GetResourceText("DrareVio.BellalioMailRibbon.xml");
                default:
                    return "";
            }
        }
		
		#endregion

        /// <summary>
        /// Matches the embedded resource name case-insensitively and returns its whole text.
        /// Returns null when no resource matches or the stream is null.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            var asm = Assembly.GetExecutingAssembly();
            foreach (var s in asm.GetManifestResourceNames())
            {
                if (string.Compare(resourceName, s, StringComparison.OrdinalIgnoreCase) != 0)
                    continue;
                using (Stream stream = asm.GetManifestResourceStream(s))
                {
                    if (stream == null) continue;
                    using (StreamReader resourceReader = new StreamReader(stream))
                    {
                        return resourceReader.ReadToEnd();
                    }
                }
            }
            return null;
        }

        #region Helpers

        /// <summary>
        /// Ribbon onLoad callback that Office invokes with the ribbon's IRibbonUI.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUI)
		{
			this.ribbon = ribbonUI;
		}
		
		#endregion
	}
}
