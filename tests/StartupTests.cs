using System.IO;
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
            using (RegistryKey product = Registry.CurrentUser.OpenSubKey("Software\\DalreRen\\ZMO"))
                Assert.Equal("true", product.GetValue("runOnceCheck"));
            Assert.Contains("checkPreviousVersion", File.ReadAllText(Path.Combine(AddInFixture.BellalioHome, "bellalio.log")));

            StartupWork work = addIn.StartupWork;
            Assert.Equal(addIn.Folder(Outlook.OlDefaultFolders.olFolderDeletedItems).EntryID, ((Outlook.MAPIFolder)work.LingeringItem.Parent).EntryID);
            Assert.Equal("Lingeringdelete", work.LingeringItem.Subject);

            Assert.Equal("IPM.Note.BellalioMailWrapper", work.SentItem.MessageClass);
            Assert.Equal("ann@example.com; bob@example.com", work.SentItem.To);
            Assert.Equal("cy@example.com", work.SentItem.CC);
            Assert.Equal("stored original", AddInFixture.Text(Assert.IsType<Outlook.Attachment>(work.SentItem.Attachments[1])));
            Assert.Equal(1, work.SentItem.Attachments.Count);
            Assert.Null(SentItemDAO.getInstance().get(work.SentItemGuid));

            Assert.Null(SentItemDAO.getInstance().get(work.LostGuid));
            Assert.NotNull(SentItemDAO.getInstance().getFromArchive(work.LostGuid));
        }
    }
}
