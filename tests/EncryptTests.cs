/*
 * Drives the compose ribbon's EncryptButton and checks where items end up in the Outbox, Sent
 * Items, Drafts and Deleted Items. Sending is checked with several recipients, for each refusal,
 * for an expired or soon-expiring key, for a plain duplicate appearing in Sent Items, and for IMAP
 * draft tracking. Tests that move the key folder, rewrite the key file or switch the account type
 * restore them in finally, because every class in the collection shares them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using DrareVio;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Tests
{
    [Collection("AddIn")]
    public class EncryptTests
    {
        /// <summary>
        /// Named property on the draft holding the tracked subjects, each followed by the |;|
        /// separator after a leading one.
        /// </summary>
        private const string DraftsTracking = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/x-zmo-draft";
        private readonly AddInFixture addIn;

        public EncryptTests(AddInFixture addIn) { this.addIn = addIn; }

        [Fact]
        public void EncryptSendsACopyPerRecipient_KeepsTheRepairedFirst_AndRemovesTheDraft()
        {
            string subject = "Figures " + Guid.NewGuid();
            var draft = addIn.NewDraft(subject, new[] { "ann@example.com", "bob@example.com" }, new[] { "cy@example.com" });
            draft.Attachments.Add(AddInFixture.TempFile("figures.csv", "1,2,3"));

            Assert.Empty(addIn.ClickCompose(draft, "EncryptButton"));

            var sent = addIn.Items(Outlook.OlDefaultFolders.olFolderOutbox, subject);
            // Each Outbox copy has a single address, either in To or in CC, so joining the two
            // gives that address; sorting keeps the check independent of send order.
            Assert.Equal(new[] { "ann@example.com", "bob@example.com", "cy@example.com" }, sent.Select(item => item.To + item.CC).OrderBy(address => address));
            Assert.All(sent, item => Assert.Equal("SecureMessage.bellalio", Assert.Single(item.Attachments.Cast<Outlook.Attachment>()).FileName));
            var kept = Assert.Single(addIn.Items(Outlook.OlDefaultFolders.olFolderSentMail, subject));
            Assert.Equal("IPM.Note.BellalioMailWrapper", kept.MessageClass);
            Assert.Equal("ann@example.com; bob@example.com", kept.To);
            Assert.Equal("cy@example.com", kept.CC);
            // The Sent Items copy keeps the original To and CC, carries the same payload as the
            // first Outbox copy, and has no SentItemDAO record left under its id.
            Assert.Equal(AddInFixture.Text(sent[0].Attachments[1]), AddInFixture.Text(kept.Attachments[1]));
            Assert.Null(SentItemDAO.getInstance().get((string)kept.PropertyAccessor.GetProperty(AddInFixture.SentItemIdProperty)));
            Assert.Empty(addIn.Items(Outlook.OlDefaultFolders.olFolderDrafts, subject));
            // The draft is gone from Drafts, and one item whose subject is the draft's with delete
            // appended sits in Deleted Items.
            Assert.Single(addIn.Items(Outlook.OlDefaultFolders.olFolderDeletedItems, subject + "delete"));
        }

        [Fact]
        public void EachRefusalShowsItsMessageAndSendsNothing()
        {
            // Each case pairs the text the single refusal box must contain with the change made to
            // a draft that starts with no recipients; the empty action leaves it with none.
            var cases = new Tuple<string, Action<Outlook.MailItem>>[]
            {
                Tuple.Create<string, Action<Outlook.MailItem>>("There must be at least one recipient", draft => { }),
                Tuple.Create<string, Action<Outlook.MailItem>>("Invalid email address format", draft => draft.Recipients.Add("ann at example")),
                Tuple.Create<string, Action<Outlook.MailItem>>("does not support Bcc", draft =>
                {
                    draft.Recipients.Add("ann@example.com");
                    draft.Recipients.Add("eve@example.com").Type = (int)Outlook.OlMailRecipientType.olBCC;
                }),
                Tuple.Create<string, Action<Outlook.MailItem>>("does not support OLE attachments", draft =>
                {
                    draft.Recipients.Add("ann@example.com");
                    draft.Attachments.Add(AddInFixture.TempFile("chart.bin", "ole"), Outlook.OlAttachmentType.olOLE);
                }),
            };
            foreach (var refusal in cases)
            {
                string subject = "Refused " + Guid.NewGuid();
                var draft = addIn.NewDraft(subject, new string[0]);
                refusal.Item2(draft);
                // After each refusal nothing is in the Outbox and the draft is still in Drafts.
                Assert.Contains(refusal.Item1, Assert.Single(addIn.ClickCompose(draft, "EncryptButton")));
                Assert.Empty(addIn.Items(Outlook.OlDefaultFolders.olFolderOutbox, subject));
                Assert.Single(addIn.Items(Outlook.OlDefaultFolders.olFolderDrafts, subject));
            }

            string noKey = "No key " + Guid.NewGuid();
            var unsent = addIn.NewDraft(noKey, new[] { "ann@example.com" });
            // Moving the key folder aside leaves no key to find; it is moved back in finally so
            // later tests can encrypt.
            System.IO.Directory.Move(AddInFixture.KeyFolder, AddInFixture.KeyFolder + ".away");
            try
            {
                // After the message the signature manager is started; Mono cannot shell-execute it.
                var failure = Assert.Throws<TargetInvocationException>(() =>
                    Assert.Contains("No BellalioSignature was detected", Assert.Single(addIn.ClickCompose(unsent, "EncryptButton"))));
                Assert.IsType<Win32Exception>(failure.InnerException);
            }
            finally
            {
                System.IO.Directory.Move(AddInFixture.KeyFolder + ".away", AddInFixture.KeyFolder);
            }
            Assert.Empty(addIn.Items(Outlook.OlDefaultFolders.olFolderOutbox, noKey));
        }

        [Fact]
        public void AnExpiredKeyIsRefused_AndAnExpiringOneStartsTheHelperFirst()
        {
            try
            {
                // A key dated yesterday is refused. The HTML body read before the click must come
                // back unchanged, and the same captured body serves the second draft because
                // NewDraft gives every draft the same body.
                AddInFixture.WriteKey(DateTime.Today.AddDays(-1), "secret");
                string expired = "Expired " + Guid.NewGuid();
                var draft = addIn.NewDraft(expired, new[] { "ann@example.com" });
                string body = draft.HTMLBody;
                Assert.Contains("key you used has expired", Assert.Single(addIn.ClickCompose(draft, "EncryptButton")));
                Assert.Empty(addIn.Items(Outlook.OlDefaultFolders.olFolderOutbox, expired));
                Assert.Equal(body, draft.HTMLBody);

                // Within 30 days the helper is started with the address and date before encrypting;
                // Mono cannot shell-execute it, so the send stops there with an error.
                AddInFixture.WriteKey(DateTime.Today.AddDays(10), "secret");
                string expiring = "Expiring " + Guid.NewGuid();
                draft = addIn.NewDraft(expiring, new[] { "ann@example.com" });
                Assert.Contains("Cannot find the specified file", Assert.Single(addIn.ClickCompose(draft, "EncryptButton")));
                Assert.Empty(addIn.Items(Outlook.OlDefaultFolders.olFolderOutbox, expiring));
                Assert.Equal(body, draft.HTMLBody);
            }
            finally
            {
                // The one-year key is written back even if an assertion fails.
                AddInFixture.WriteKey(DateTime.Today.AddYears(1), "secret");
            }
        }

        [Fact]
        public void ThePlainDuplicateAnImapServerAddsToSentItemsIsDeleted()
        {
            string subject = "Duplicated " + Guid.NewGuid();
            Assert.Empty(addIn.ClickCompose(addIn.NewDraft(subject, new[] { "ann@example.com" }), "EncryptButton"));

            // A plain draft with the same subject is moved into Sent Items beside the encrypted
            // copy. The add-in must delete it, leaving the wrapper class as the only match and the
            // duplicate renamed with delete appended.
            var duplicate = addIn.NewDraft(subject, new[] { "ann@example.com" });
            duplicate.Move(addIn.Folder(Outlook.OlDefaultFolders.olFolderSentMail));

            Assert.True(AddInFixture.WaitUntil(() => addIn.Items(Outlook.OlDefaultFolders.olFolderSentMail, subject).Count == 1));
            Assert.Equal("IPM.Note.BellalioMailWrapper", addIn.Items(Outlook.OlDefaultFolders.olFolderSentMail, subject)[0].MessageClass);
            Assert.StartsWith(subject + "delete", duplicate.Subject);
        }

        [Fact]
        public void OnImapTheDraftIsTrackedAndItsRemnantsAreSearchedFor()
        {
            // The shared account is switched to IMAP for this test and back to POP3 in finally.
            addIn.OutlookApp.Session.Account.AccountType = Outlook.OlAccountType.olImap;
            try
            {
                string subject = "Imap " + Guid.NewGuid();
                var draft = addIn.NewDraft(subject, new string[0]);
                draft.SendUsingAccount = addIn.OutlookApp.Session.Account;
                draft.PropertyAccessor.SetProperty(DraftsTracking, "|;|Earlier|;|");
                // Both clicks are refused for lack of recipients, yet the first appends the
                // subject to the tracking string and the second leaves it unchanged, so a subject
                // is tracked once.
                addIn.ClickCompose(draft, "EncryptButton");
                Assert.Equal("|;|Earlier|;|" + subject + "|;|", draft.PropertyAccessor.GetProperty(DraftsTracking));
                addIn.ClickCompose(draft, "EncryptButton");
                Assert.Equal("|;|Earlier|;|" + subject + "|;|", draft.PropertyAccessor.GetProperty(DraftsTracking));

                draft.Recipients.Add("ann@example.com");
                // Remnants are laid out: a saved draft with the same subject in Drafts, and in
                // Deleted Items one item with the same subject, one with the earlier tracked
                // subject and one with an empty subject.
                var savedDraft = addIn.NewDraft(subject, new[] { "ann@example.com" });
                var trashRemnant = addIn.NewDraft(subject, new[] { "ann@example.com" });
                var earlierRemnant = addIn.NewDraft("Earlier", new[] { "ann@example.com" });
                var untitled = addIn.NewDraft("", new[] { "ann@example.com" });
                foreach (var item in new[] { trashRemnant, earlierRemnant, untitled })
                    item.Move(addIn.Folder(Outlook.OlDefaultFolders.olFolderDeletedItems));
                Assert.Empty(addIn.ClickCompose(draft, "EncryptButton"));

                Assert.Equal("|;|Earlier|;|" + subject + "|;|", draft.PropertyAccessor.GetProperty(DraftsTracking));
                // After the send the tracking string is unchanged, Deleted Items is marked for
                // sync, and both folders lose every match. The same-subject remnant goes at once
                // and the earlier one after waiting, while the untitled item stays and the saved
                // draft is renamed with delete appended.
                Assert.True(addIn.Folder(Outlook.OlDefaultFolders.olFolderDeletedItems).InAppFolderSyncObject);
                Assert.True(AddInFixture.WaitUntil(() => addIn.Items(Outlook.OlDefaultFolders.olFolderDrafts, subject).Count == 0
                    && addIn.Items(Outlook.OlDefaultFolders.olFolderDeletedItems, subject).Count == 0));
                Assert.Null(trashRemnant.Parent);
                Assert.True(AddInFixture.WaitUntil(() => earlierRemnant.Parent == null));
                Assert.NotNull(untitled.Parent);
                Assert.Equal(subject + "delete", savedDraft.Subject);
            }
            finally
            {
                addIn.OutlookApp.Session.Account.AccountType = Outlook.OlAccountType.olPop3;
            }
        }
    }
}
