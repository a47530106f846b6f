// The add-in, started once per run through the stand-in Outlook and VSTO runtime (Globals can be
// set only once), and what a user does around it: drafts, clicks, dialogs, the key file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DrareVio;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Tests
{
    /// <summary>
    /// Every test class marked with the "AddIn" collection shares one AddInFixture, created once
    /// before the first such test and disposed after the last. Classes in one collection also run
    /// one at a time, which the shared folders, key file and options file need.
    /// </summary>
    [CollectionDefinition("AddIn")]
    public class AddInCollection : ICollectionFixture<AddInFixture>
    {
    }

    public sealed class AddInFixture : IDisposable
    {
        public const string User = "user@example.com";
        /// <summary>
        /// Named property on a sent item that holds the id under which SentItemDAO keeps its
        /// record; StartupWork sets it, and EncryptTests reads it back.
        /// </summary>
        public const string SentItemIdProperty = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/x-zmo-id";
        public static readonly string BellalioHome = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".bellalio");
        public static readonly string KeyFolder = Path.Combine(BellalioHome, "keys");

        public AddInFixture()
        {
            // The key must exist before the add-in loads, and StartupWork's records must be in
            // place before AddInLoader.Load so the start-up finds them; the ribbons are loaded
            // last, from the loaded add-in.
            WriteKey(DateTime.Today.AddYears(1), "secret");
            OutlookApp = new Outlook.Application();
            StartupWork = new StartupWork(this);
            Loader = AddInLoader.Load(typeof(ThisAddIn), OutlookApp);
            Explorer = Loader.LoadRibbon("Microsoft.Outlook.Explorer");
            Compose = Loader.LoadRibbon("Microsoft.Outlook.Mail.Compose");
        }

        public Outlook.Application OutlookApp { get; private set; }
        public AddInLoader Loader { get; private set; }
        public IList<RibbonControl> Explorer { get; private set; }
        public IList<RibbonControl> Compose { get; private set; }

        /// <summary>What was left for the start-up to recover.</summary>
        public StartupWork StartupWork { get; private set; }

        public Outlook.MAPIFolder Folder(Outlook.OlDefaultFolders folder)
        {
            return OutlookApp.Session.GetDefaultFolder(folder);
        }

        /// <summary>
        /// Matches the subject exactly; tests build subjects around a fresh Guid, so each one sees
        /// only its own items in folders that all tests share.
        /// </summary>
        public List<Outlook.MailItem> Items(Outlook.OlDefaultFolders folder, string subject)
        {
            return Folder(folder).Items.Cast<Outlook.MailItem>().Where(item => item.Subject == subject).ToList();
        }

        /// <summary>
        /// Addresses in to keep the default recipient type and those in cc are marked CC; the draft
        /// is saved so tests can find it by subject in Drafts.
        /// </summary>
        public Outlook.MailItem NewDraft(string subject, string[] to, string[] cc = null)
        {
            var draft = (Outlook.MailItem)OutlookApp.CreateItem(Outlook.OlItemType.olMailItem);
            draft.Subject = subject;
            draft.Body = "Dear all,\r\nthe figures are attached.";
            foreach (string address in to)
                draft.Recipients.Add(address);
            foreach (string address in cc ?? new string[0])
                draft.Recipients.Add(address).Type = (int)Outlook.OlMailRecipientType.olCC;
            draft.Save();
            return draft;
        }

        /// <summary>Opens the draft and clicks a compose ribbon button; returns the dialogs shown.</summary>
        public List<string> ClickCompose(Outlook.MailItem draft, string controlId)
        {
            draft.Display();
            // The click runs inside Dialogs, so a refusal or error box it raises is closed and its
            // text returned instead of blocking the test.
            return Dialogs(() => Click(Compose, controlId));
        }

        public object Click(IList<RibbonControl> ribbon, string controlId)
        {
            return Loader.Click(ribbon.Single(control => control.Id == controlId));
        }

        /// <summary>Sends a message through the encrypt job and puts the copy for the user into the
        /// Inbox, as if it had been received.</summary>
        public Outlook.MailItem ReceiveEncrypted(string subject, string attachmentName, string attachmentText)
        {
            // The draft goes to User with a CC, so the encrypt job leaves one copy per recipient
            // in the Outbox; the copy addressed to User is moved to the Inbox to play the received
            // message.
            var draft = NewDraft(subject, new[] { User }, new[] { "cy@example.com" });
            draft.Attachments.Add(TempFile(attachmentName, attachmentText));
            Assert.Empty(ClickCompose(draft, "EncryptButton"));
            var received = Items(Outlook.OlDefaultFolders.olFolderOutbox, subject).Single(item => item.To == User);
            received.Move(Folder(Outlook.OlDefaultFolders.olFolderInbox));
            return received;
        }

        /// <summary>Runs the action; each modal window it opens is answered (closed by default).
        /// Returns the text of each.</summary>
        public static List<string> Dialogs(Action action, Action<Form> answer = null)
        {
            var shown = new List<string>();
            // A Windows Forms timer ticks on the thread running the message loop, so it still
            // fires while the action's modal window pumps messages; every 200 ms each modal form
            // then open is recorded and answered. Disposing the timer at the end of the using
            // stops the polling.
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                    {
                        // When the form's type has a private instance field named msgbox_text, its
                        // value is recorded; otherwise the window title is.
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                        shown.Add(text == null ? form.Text : (string)text.GetValue(form));
                        (answer ?? (dialog => dialog.Close()))(form);
                    }
                };
                timer.Start();
                action();
            }
            return shown;
        }

        /// <summary>Waits as Outlook's main thread does: handling what background work hands it.</summary>
        public static bool WaitUntil(Func<bool> condition)
        {
            // Pumps pending messages with DoEvents and sleeps 100 ms, for up to 300 rounds (about
            // 30 seconds), stopping early once the condition holds; the final re-check makes the
            // result true only if the condition held at the end.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            return condition();
        }

        public static string TempFile(string name, string text)
        {
            // Each call gets its own Guid-named folder, so two files with the same name, such as
            // two photo.txt attachments, can exist side by side.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), text);
            return Path.Combine(folder, name);
        }

        public static string Text(Outlook.Attachment attachment)
        {
            string path = TempFile(attachment.FileName, "");
            attachment.SaveAsFile(path);
            return File.ReadAllText(path);
        }

        public static void WriteKey(DateTime expiry, string secret)
        {
            Directory.CreateDirectory(KeyFolder);
            // Three newline-terminated lines: the user's address, the expiry as yyyy-MM-dd and the
            // secret. Each call replaces the file, so tests that write another date or secret
            // rewrite the usual one in finally.
            File.WriteAllText(Path.Combine(KeyFolder, "user.zky"), User + "\n" + expiry.ToString("yyyy-MM-dd") + "\n" + secret + "\n");
        }

        public static void WriteOptions(string lines)
        {
            string path = Path.Combine(BellalioHome, "options");
            // Null removes the options file, which MenuTests expects the Options button to
            // recreate with defaults.
            if (lines == null)
                File.Delete(path);
            else
                File.WriteAllText(path, lines);
        }

        /// <summary>Before the add-in is shut down, Outlook's main thread goes on handling what its
        /// background searches hand it until they have all ended.</summary>
        public void Dispose()
        {
            // running is 1 when Dispose itself runs on a pool thread, so that thread is not
            // counted as busy. The loop ends once the busy worker count (max minus available)
            // falls to it; for example, with max 32 and available 30 on a non-pool thread, two
            // workers are busy and the loop goes on.
            int max, available, io, running = Thread.CurrentThread.IsThreadPoolThread ? 1 : 0;
            do
            {
                Application.DoEvents();
                Thread.Sleep(100);
                ThreadPool.GetMaxThreads(out max, out io);
                ThreadPool.GetAvailableThreads(out available, out io);
            } while (max - available > running);
            Loader.Shutdown();
        }
    }

    /// <summary>Records left by an earlier run: a lingering delete, a sent item still to repair, and a
    /// sent record whose item is gone.</summary>
    public sealed class StartupWork
    {
        public StartupWork(AddInFixture fixture)
        {
            // The item is moved into the Inbox and recorded in DeleteItemDAO, so the start-up
            // finds a pending delete for an item that still exists.
            LingeringItem = (Outlook.MailItem)fixture.OutlookApp.CreateItem(Outlook.OlItemType.olMailItem);
            LingeringItem.Subject = "Lingering";
            LingeringItem.Move(fixture.Folder(Outlook.OlDefaultFolders.olFolderInbox));
            DeleteItemDAO.getInstance().insert(LingeringItem);

            string original = AddInFixture.TempFile("SecureMessage.bellalio", "stored original");
            SentItem = (Outlook.MailItem)fixture.OutlookApp.CreateItem(Outlook.OlItemType.olMailItem);
            SentItem.Subject = "Sent before a crash";
            SentItem.Recipients.Add("ann@example.com");
            SentItem.Attachments.Add(AddInFixture.TempFile("SecureMessage.bellalio", "payload as sent"));
            // SentItemGuid is written to the item's id property and matches the first record;
            // LostGuid gets a record with the same details, but no item carries it.
            SentItemGuid = Guid.NewGuid().ToString();
            SentItem.PropertyAccessor.SetProperty(AddInFixture.SentItemIdProperty, SentItemGuid);
            SentItem.Move(fixture.Folder(Outlook.OlDefaultFolders.olFolderSentMail));
            LostGuid = Guid.NewGuid().ToString();
            foreach (string guid in new[] { SentItemGuid, LostGuid })
                SentItemDAO.getInstance().insert(new SentItemRecord
                {
                    BellalioGUID = guid,
                    SentFolderId = fixture.Folder(Outlook.OlDefaultFolders.olFolderSentMail).EntryID,
                    OriginalLocation = original,
                    AttachmentName = "SecureMessage.bellalio",
                    To = "ann@example.com;bob@example.com;",
                    Cc = "cy@example.com;",
                });
        }

        public Outlook.MailItem LingeringItem { get; private set; }
        public Outlook.MailItem SentItem { get; private set; }
        public string SentItemGuid { get; private set; }
        public string LostGuid { get; private set; }
    }
}
