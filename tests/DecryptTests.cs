/*
 * Checks how the add-in opens encrypted mail: each test gets an encrypted item into the Inbox,
 * displays it and inspects the decrypted copy the inspector shows instead. It checks the copy's
 * class, recipients, body, attachments and form region, then what the options file, the Save
 * button, closing, shutdown and a wrong key do to it. Tests that change the shared options file or
 * key file restore them in finally, since later tests in the collection read them.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using DrareVio;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Tests
{
    [Collection("AddIn")]
    public class DecryptTests
    {
        private readonly AddInFixture addIn;

        public DecryptTests(AddInFixture addIn) { this.addIn = addIn; }

        /// <summary>
        /// The active inspector must hold an item whose EntryID differs from the displayed one,
        /// which shows the add-in opened a separate copy rather than the received item.
        /// </summary>
        private Outlook.MailItem OpenDecrypted(Outlook.MailItem received)
        {
            received.Display();
            var copy = (Outlook.MailItem)addIn.OutlookApp.ActiveInspector().CurrentItem;
            Assert.NotEqual(received.EntryID, copy.EntryID);
            return copy;
        }

        [Fact]
        public void OpeningAnEncryptedMessageShowsItsDecryptedCopy()
        {
            string subject = "Decrypt " + Guid.NewGuid();
            var received = addIn.ReceiveEncrypted(subject, "notes.txt", "the notes");
            var copy = OpenDecrypted(received);

            Assert.Equal("IPM.Note.BellalioMailMessage", copy.MessageClass);
            Assert.Equal(AddInFixture.User, copy.To);
            Assert.Equal("cy@example.com", copy.CC);
            Assert.Equal(subject, copy.Subject);
            Assert.Equal(Outlook.OlBodyFormat.olFormatHTML, copy.BodyFormat);
            Assert.Contains("Dear all,", copy.Body);
            Assert.Contains("the figures are attached.", copy.Body);
            // The body ends with the signature line once trailing whitespace is trimmed; the
            // received item keeps only the encrypted attachment and stays in the Inbox.
            Assert.EndsWith("This message was signed by " + AddInFixture.User, copy.Body.TrimEnd());
            var attachment = Assert.Single(copy.Attachments.Cast<Outlook.Attachment>());
            Assert.Equal("notes.txt", attachment.FileName);
            Assert.Equal("the notes", AddInFixture.Text(attachment));
            Assert.NotNull(Globals.FormRegions[addIn.OutlookApp.ActiveInspector()].BellalioMailFormRegion);
            Assert.Equal("SecureMessage.bellalio", received.Attachments[1].FileName);
            Assert.Equal(addIn.Folder(Outlook.OlDefaultFolders.olFolderInbox).EntryID, ((Outlook.MAPIFolder)received.Parent).EntryID);
        }

        [Fact]
        public void AttachmentsThatShareAFileNameKeepTheirOwnContent()
        {
            string subject = "Two photos " + Guid.NewGuid();
            var draft = addIn.NewDraft(subject, new[] { AddInFixture.User });
            // Both attachments are named photo.txt; TempFile gives each its own folder, and the
            // copy must return first and second in order, with neither overwriting the other.
            foreach (string text in new[] { "first", "second" })
                draft.Attachments.Add(AddInFixture.TempFile("photo.txt", text));
            Assert.Empty(addIn.ClickCompose(draft, "EncryptButton"));
            var received = addIn.Items(Outlook.OlDefaultFolders.olFolderOutbox, subject).Single();
            received.Move(addIn.Folder(Outlook.OlDefaultFolders.olFolderInbox));

            var copy = OpenDecrypted(received);
            Assert.Equal(new[] { "first", "second" }, copy.Attachments.Cast<Outlook.Attachment>().Select(AddInFixture.Text));
        }

        [Fact]
        public void ThePlainTextAndAlwaysSaveOptionsShapeTheCopy()
        {
            AddInFixture.WriteOptions("plainTextOnly=true\nalwaysSave=true\n");
            try
            {
                var copy = OpenDecrypted(addIn.ReceiveEncrypted("Plain " + Guid.NewGuid(), "a.txt", "a"));
                Assert.Equal(Outlook.OlBodyFormat.olFormatPlain, copy.BodyFormat);
                Assert.EndsWith("\nThis message was signed by " + AddInFixture.User, copy.Body);
                Assert.Equal("IPM.Note", copy.MessageClass);
                Assert.Null(Globals.FormRegions[addIn.OutlookApp.ActiveInspector()].BellalioMailFormRegion);
            }
            finally
            {
                // Deleting the options file returns later tests to the default HTML copy with a
                // form region.
                AddInFixture.WriteOptions(null);
            }
        }

        [Fact]
        public void SaveDecryptedCopyKeepsTheCopyInItsFolder()
        {
            var copy = OpenDecrypted(addIn.ReceiveEncrypted("Saved " + Guid.NewGuid(), "a.txt", "a"));
            Outlook.Inspector inspector = addIn.OutlookApp.ActiveInspector();
            var region = Globals.FormRegions[inspector].BellalioMailFormRegion;

            var shown = AddInFixture.Dialogs(() => ((Button)region.Controls["SaveCopyButton"]).PerformClick());

            Assert.Equal(new[] { "This message has been saved, unencrypted." }, shown);
            Assert.Equal("IPM.Note", copy.MessageClass);
            // The closer count is read just before closing because closers left by other tests may
            // still be pending; closing must finish exactly one, and the saved copy then stays in
            // the Inbox rather than being deleted.
            int pending = DecryptCloser.closersThatAreNotDone.Count;
            inspector.Window.Close();
            Assert.True(AddInFixture.WaitUntil(() => DecryptCloser.closersThatAreNotDone.Count == pending - 1));
            Assert.Equal(addIn.Folder(Outlook.OlDefaultFolders.olFolderInbox).EntryID, ((Outlook.MAPIFolder)copy.Parent).EntryID);
        }

        [Fact]
        public void AnUnsavedCopyIsDeletedWhenClosed_OrAtShutdownWhenStillOpen()
        {
            string deletedItems = addIn.Folder(Outlook.OlDefaultFolders.olFolderDeletedItems).EntryID;
            var closed = OpenDecrypted(addIn.ReceiveEncrypted("Closed " + Guid.NewGuid(), "a.txt", "a"));
            addIn.OutlookApp.ActiveInspector().Window.Close();
            // The unsaved copy reaches Deleted Items some time after its window closes, so the
            // test waits; a copy still open when RealDeleter shuts down is already there when
            // shutdown returns.
            Assert.True(AddInFixture.WaitUntil(() => ((Outlook.MAPIFolder)closed.Parent).EntryID == deletedItems));

            var open = OpenDecrypted(addIn.ReceiveEncrypted("Open " + Guid.NewGuid(), "a.txt", "a"));
            RealDeleter.getInstance().shutdown();
            Assert.Equal(deletedItems, ((Outlook.MAPIFolder)open.Parent).EntryID);
        }

        [Fact]
        public void APayloadForAnotherKeyReachesTheErrorCallbackAndLeavesNoCopy()
        {
            string subject = "Wrong key " + Guid.NewGuid();
            var received = addIn.ReceiveEncrypted(subject, "a.txt", "a");
            // The key is rewritten with another secret after encryption, so the payload no longer
            // matches it; displaying the item shows exactly one error box, and the Inbox ends with
            // only the received item.
            AddInFixture.WriteKey(DateTime.Today.AddYears(1), "another secret");
            try
            {
                var shown = AddInFixture.Dialogs(() => received.Display());
                Assert.Equal(new[] { "BellalioMail has encountered an error:\n\nThe message could not be decrypted with your BellalioSignature." }, shown);
            }
            finally
            {
                // The usual secret is written back even if an assertion fails, since later tests
                // encrypt and decrypt with it.
                AddInFixture.WriteKey(DateTime.Today.AddYears(1), "secret");
            }
            Assert.Equal(new[] { received }, addIn.Items(Outlook.OlDefaultFolders.olFolderInbox, subject));
        }
    }
}
