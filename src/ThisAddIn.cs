using System;
using System.Threading;
using System.Windows.Forms;
using DrareVio.Office.Registry;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace DrareVio
{
    public partial class ThisAddIn
    {
        /// <summary>
        /// Kept in a field so the NewInspector subscription lives as long as the add-in.
        /// </summary>
        private Outlook.Inspectors inspectors;

        /// <summary>
        /// Outlook's main thread, the one thread its object model may be called on: background
        /// searches hand their Outlook calls to it.
        /// </summary>
        internal static SynchronizationContext mainThread;

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            mainThread = new WindowsFormsSynchronizationContext();
            BellalioRegistry.initializeResiliency();
            if (!BellalioRegistry.RunOnceCheck())
            {
                BellalioMailAPI.checkForPreviousVersions();
            }
            DeleteItemDAO.getInstance().killAllMailItemsLingeringInTheDeleteItemDAO();
            new SentItemAttachmentUtil().checkForSentItemsThatNeedFixing();

            inspectors = this.Application.Inspectors;
            inspectors.NewInspector += new Outlook.InspectorsEvents_NewInspectorEventHandler(Inspectors_NewInspector);
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            RealDeleter.getInstance().shutdown();
            BellalioMailAPI.shutdown();
        }

        /// <summary>
        /// An opened mail item whose first attachment is a .bellalio payload is shown as a
        /// decrypted copy instead; the copy is deleted when closed unless it is saved.
        /// </summary>
        private void Inspectors_NewInspector(Outlook.Inspector inspector)
        {
            Outlook.MailItem item = inspector.CurrentItem as Outlook.MailItem;
            if (item == null || item.Attachments.Count == 0 || !item.Attachments[1].FileName.EndsWith(".bellalio")
                || !BellalioMailAPI.keyCheck())
            {
                return;
            }
            Outlook.MailItem copy = (Outlook.MailItem)item.Copy();
            MailItemReader.storeOriginatingFolder(copy.EntryID, ((Outlook.MAPIFolder)item.Parent).EntryID);
            ((Outlook._MailItem)item).Close(Outlook.OlInspectorClose.olDiscard);
            new DecryptCloser(copy);
            try
            {
                DecryptCommand.decryptMessage(new MailItemReader(ref copy));
            }
            catch (Exception ex)
            {
                // decryptMessage has logged it; a copy that could not be decrypted is not kept.
                RealDeleter.getInstance().deleteMailItem(copy);
                MessageBox.Show(ex.Message, "BellalioMail Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new BellalioMailRibbon();
        }

        #region VSTO generated code

        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        #endregion
    }
}
