/*
 * Checks the effects of add-in startup and of the pass that repairs sent items. The first test
 * reads the registry and the log, and it uses the StartupWork that the fixture captured during
 * startup. The second test builds its own records and calls checkForSentItemsThatNeedFixing
 * directly. SentItemDAO keeps the sent-item records: get finds live ones and getFromArchive finds
 * archived ones, so the tests can tell a record that was removed after repair from one that was
 * moved aside.
 */
using System;
using System.IO;
using System.Linq;
using DrareVio;
using Microsoft.Win32;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Tests
{
    [Collection("AddIn")]
    public class StartupTests
    {
        private readonly AddInFixture addIn;

        public StartupTests(AddInFixture addIn) { this.addIn = addIn; }

        [Fact]
        public void StartupRegistersResiliency_ChecksPreviousVersionsOnce_AndRecoversLeftovers()
        {
            using (RegistryKey resiliency = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\16.0\\Outlook\\Resiliency\\DoNotDisableAddinList"))
                Assert.Equal(1, resiliency.GetValue("DalreRen.DrareVio"));
            // A runOnceCheck value of "true" together with the log entry shows that the
            // previous-version check ran and was marked as done.
            using (RegistryKey product = Registry.CurrentUser.OpenSubKey("Software\\DalreRen\\ZMO"))
                Assert.Equal("true", product.GetValue("runOnceCheck"));
            Assert.Contains("checkPreviousVersion", File.ReadAllText(Path.Combine(AddInFixture.BellalioHome, "bellalio.log")));

            StartupWork work = addIn.StartupWork;
            // The folders are compared by EntryID, not by object, so the test checks that the
            // leftover item ended up in Deleted Items.
            Assert.Equal(addIn.Folder(Outlook.OlDefaultFolders.olFolderDeletedItems).EntryID, ((Outlook.MAPIFolder)work.LingeringItem.Parent).EntryID);
            Assert.Equal("Lingeringdelete", work.LingeringItem.Subject);

            // The repaired sent item is wrapped again: it has the wrapper message class, its To
            // and CC are restored from the record, and its one attachment holds the stored
            // original.
            Assert.Equal("IPM.Note.BellalioMailWrapper", work.SentItem.MessageClass);
            Assert.Equal("ann@example.com; bob@example.com", work.SentItem.To);
            Assert.Equal("cy@example.com", work.SentItem.CC);
            Assert.Equal("stored original", AddInFixture.Text(Assert.IsType<Outlook.Attachment>(work.SentItem.Attachments[1])));
            Assert.Equal(1, work.SentItem.Attachments.Count);
            // The record of a repaired item is deleted, not archived.
            Assert.Null(SentItemDAO.getInstance().get(work.SentItemGuid));

            // A record that could not be matched is moved to the archive instead of being deleted.
            Assert.Null(SentItemDAO.getInstance().get(work.LostGuid));
            Assert.NotNull(SentItemDAO.getInstance().getFromArchive(work.LostGuid));
        }

        [Fact]
        public void ARecordThatCannotBeReadOrRepairedDoesNotStopTheOthers()
        {
            // A Data directory named by a GUID with nothing readable in it plays the unreadable
            // record.
            string unreadable = Guid.NewGuid().ToString();
            Directory.CreateDirectory(SentItemDAO.getDefaultLocation() + "\\Data\\" + unreadable);
            // The "no attachment" item cannot be repaired, while "repairable" carries a
            // SecureMessage.bellalio attachment that can be replaced.
            var records = new[] { "no attachment", "repairable" }.Select(subject =>
            {
                var item = (Outlook.MailItem)addIn.OutlookApp.CreateItem(Outlook.OlItemType.olMailItem);
                item.Subject = subject;
                if (subject == "repairable")
                    item.Attachments.Add(AddInFixture.TempFile("SecureMessage.bellalio", "payload"));
                var record = new SentItemRecord
                {
                    BellalioGUID = Guid.NewGuid().ToString(),
                    SentFolderId = addIn.Folder(Outlook.OlDefaultFolders.olFolderSentMail).EntryID,
                    OriginalLocation = AddInFixture.TempFile("SecureMessage.bellalio", "original"),
                    AttachmentName = "SecureMessage.bellalio",
                    To = "ann@example.com;",
                    Cc = "",
                };
                // This property ties the mail item to its record's GUID.
                item.PropertyAccessor.SetProperty(AddInFixture.SentItemIdProperty, record.BellalioGUID);
                item.Move(addIn.Folder(Outlook.OlDefaultFolders.olFolderSentMail));
                SentItemDAO.getInstance().insert(record);
                return Tuple.Create(item, record.BellalioGUID);
            }).ToList();

            // A single pass must get past the unreadable directory and still handle both records.
            new SentItemAttachmentUtil().checkForSentItemsThatNeedFixing();

            // The record that cannot be repaired is archived.
            Assert.Null(SentItemDAO.getInstance().get(records[0].Item2));
            Assert.NotNull(SentItemDAO.getInstance().getFromArchive(records[0].Item2));
            // The repaired item's attachment now holds the original file's content, and its record
            // is gone.
            Assert.Equal("IPM.Note.BellalioMailWrapper", records[1].Item1.MessageClass);
            Assert.Equal("original", AddInFixture.Text(records[1].Item1.Attachments[1]));
            Assert.Null(SentItemDAO.getInstance().get(records[1].Item2));
        }
    }
}
