using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace DrareVio {
    /// <summary>
    /// Runs a draft search-and-delete on a BackgroundWorker. Only one worker is held at a time, so
    /// starting a second search replaces the reference to the first, and the completion of either
    /// one clears it.
    /// </summary>
    class FindAndDeleteMailItem {
        private BackgroundWorker _deletedItemsWorker;
        /// <summary>
        /// Separator between subjects in a multi-subject string. For example, "A|;|B|;|" splits
        /// into "A" and "B".
        /// </summary>
        public const string MULTISUBJECTSEPERATOR = "|;|";
        

        /// <summary>
        /// Handler for onSaveAndSend delete errors
        /// </summary>
        /// <param name="trackingInfo"></param>
        /// <param name="subject"></param>
        /// <param name="lastModificationTime"></param>
        /// <param name="draftFolderId"></param>
        /// <param name="folderName"></param>
        internal void findAndDeleteOriginallySavedDraftOnSaveAndSendDeleteError(string trackingInfo, string subject, DateTime lastModificationTime, string draftFolderId, string folderName) {
            bool started = false;
            // The subject is taken as the text before the first separator. A tracking string with
            // no separator, or one that starts with the separator, makes no delete attempt and
            // falls through to the manual-removal message.
            int dateDelim = trackingInfo.IndexOf(MULTISUBJECTSEPERATOR);
            if (dateDelim != -1) {
                String subjectSrc = trackingInfo.Substring(0, dateDelim); // Get the subject beginning at 0 going to the index of the date delimiter
                if (!String.IsNullOrEmpty(subjectSrc)) {
                    started = true; // We're only going to make the attempt if we find a data delimiter which means there was an actual Subject field
                    performFindAndDeleteOfMailItem(subjectSrc, lastModificationTime, draftFolderId, false);
                }
            }

            if (!started) {
                BellalioMailAPI.LogInfo("DeleteTracker: Could not setup for background draft delete of item [" + subject + "]");
                MessageBox.Show(String.Format("BellalioMail was unable to remove '{0}' from {1}. " +
                    "In order to remove this message, you must do so manually.", subject, folderName), "Zixmail Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Unlike performFindAndDeleteOfMailItem, this never shows an error: not-found is always
        /// false, and empty input is silently ignored.
        /// </summary>
        internal void performFindAndDeleteOfMailItemTryMultipleTimes(string subjectsString, DateTime lastModifiedTime, string folderId) {
            if (!String.IsNullOrEmpty(subjectsString) && !String.IsNullOrEmpty(folderId)) {
                MailItemToDelete deleteSearchInfo = new MailItemToDelete();
                deleteSearchInfo.Subject = subjectsString;
                deleteSearchInfo.Date = lastModifiedTime;
                deleteSearchInfo.FolderId = folderId;
                deleteSearchInfo.ErrorWhenNotFound = false;

                _deletedItemsWorker = new BackgroundWorker();
                _deletedItemsWorker.DoWork += OnDoWorkMultiTry;
                _deletedItemsWorker.RunWorkerCompleted += OnRunWorkerCompleted;
                _deletedItemsWorker.RunWorkerAsync(deleteSearchInfo);
            }
        }

        /// <summary>
        /// An empty subject or folder id starts no work. When errorWhenNotFound is set, the user is
        /// told to remove the item by hand.
        /// </summary>
        internal void performFindAndDeleteOfMailItem(string subject, DateTime lastModifiedTime, string folderId, bool errorWhenNotFound) {
            if (!String.IsNullOrEmpty(subject) && !String.IsNullOrEmpty(folderId)) {
                MailItemToDelete deleteSearchInfo = new MailItemToDelete();
                deleteSearchInfo.Subject = subject;
                deleteSearchInfo.Date = lastModifiedTime;
                deleteSearchInfo.FolderId = folderId;
                deleteSearchInfo.ErrorWhenNotFound = errorWhenNotFound;

                _deletedItemsWorker = new BackgroundWorker();
                _deletedItemsWorker.DoWork += (worker, work) => ThisAddIn.mainThread.Send(state => OnDoWork(worker, work), null);
                _deletedItemsWorker.RunWorkerCompleted += OnRunWorkerCompleted;
                _deletedItemsWorker.RunWorkerAsync(deleteSearchInfo);
            } else {
                if (errorWhenNotFound) {
                    BellalioMailAPI.LogInfo("DeleteTracker: Could not setup for background delete of item [" + subject + "]");
                    MessageBox.Show(String.Format("BellalioMail was unable to remove '{0}' from Drafts or Deleted Items. " +
                    "In order to remove this message, you must do so manually.", subject), "Zixmail Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void OnRunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e) {
            BellalioMailAPI.LogInfo("SendTracker::OnRunWorkerCompleted BackgroundWorker done");
            if (e.Error != null) {
                BellalioMailAPI.logException(e.Error);
            }
            // Clears the reference after any run, including one that threw in DoWork.
            _deletedItemsWorker = null;
        }

        /// <summary>
        /// Runs on a worker thread, which hands each Outlook call to Outlook's main thread. Each
        /// subject is tried 10 times for the first subject and 2 times for each later one, with a
        /// 1.5 s sleep after each try. For example, three subjects take up to (10+2+2)×1.5 = 21 s.
        /// </summary>
        private static void OnDoWorkMultiTry(Object sender, DoWorkEventArgs e) {
            MailItemToDelete deleteSearchInfo = (MailItemToDelete)e.Argument;
            Outlook.MAPIFolder folder = null;
            ThisAddIn.mainThread.Send(state => {
                Outlook.NameSpace outlookNamespace = ThisAddIn.application.GetNamespace("MAPI");
                folder = outlookNamespace.GetFolderFromID(deleteSearchInfo.FolderId);
            }, null);

            int backoff = 10;
            if (folder != null) {

                bool completed = false;
                string remainingSubject = deleteSearchInfo.Subject;
                List<String> subjectsToDelete = new List<string>();
                int nextDelimPos = 0;
                int startLoc = 0;
                // The loop stops once IndexOf returns -1; empty subjects between separators are
                // skipped.
                do {
                    nextDelimPos = remainingSubject.IndexOf(MULTISUBJECTSEPERATOR, startLoc);
                    if (nextDelimPos >= 0)
                    {
                        if (nextDelimPos > startLoc)
                            subjectsToDelete.Add(remainingSubject.Substring(startLoc, nextDelimPos - startLoc));
                        startLoc = nextDelimPos + MULTISUBJECTSEPERATOR.Length;
                    }
                } while (nextDelimPos >= 0);

                // A string with no separator at all is treated as a single subject.
                if (startLoc == 0 && remainingSubject != String.Empty) subjectsToDelete.Add(remainingSubject);
               
                // work up a list of subjects to try the delete process with.
                foreach (string subjectString in subjectsToDelete)
                {
                    // completed is never set, so every retry runs in full even after a delete
                    // succeeds.
                    for (int i = 0; i < backoff && !completed; i++)
                    {
                        ThisAddIn.mainThread.Send(state => findAndDeleteMultipleWithoutTracker(folder, subjectString, deleteSearchInfo.RecipientAddress, deleteSearchInfo.Date), null);
                        Thread.Sleep(1500); // Give BellalioORM some time to write
                    }

                    backoff = 2; // Change the backoff for the second one
                }
               
                ThisAddIn.mainThread.Send(state => Marshal.ReleaseComObject(folder), null);
            }
        }

        /// <summary>
        /// Handed by the worker to Outlook's main thread, where it makes a single attempt and
        /// raises the message box, when shown.
        /// </summary>
        private static void OnDoWork(Object sender, DoWorkEventArgs e) {
            MailItemToDelete deleteSearchInfo = (MailItemToDelete)e.Argument;
            Outlook.NameSpace outlookNamespace = ThisAddIn.application.GetNamespace("MAPI");
            Outlook.MAPIFolder folder = outlookNamespace.GetFolderFromID(deleteSearchInfo.FolderId);

            if (folder != null) {
                if (!findAndDelete(folder, deleteSearchInfo.Subject, deleteSearchInfo.RecipientAddress, deleteSearchInfo.Date)) {
                    if (deleteSearchInfo.ErrorWhenNotFound) {
                        BellalioMailAPI.LogInfo("DeleteTracker: Could not do a background draft delete of item [" + deleteSearchInfo.Subject + "]");
                        MessageBox.Show(String.Format("BellalioMail was unable to remove '{0}' from {1}. " +
                            "In order to remove this message, you must do so manually.", deleteSearchInfo.Subject, folder.Name), "Zixmail Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                Marshal.ReleaseComObject(folder);
            }
        }

        /// <summary>
        /// Deletes every item in the folder that has this exact subject, was modified today, and
        /// was modified within 120 s of lastModTime. Delete failures are swallowed, and the method
        /// always returns false.
        /// </summary>
        private static Boolean findAndDeleteMultipleWithoutTracker(Outlook.MAPIFolder folder, String subject, String recipient, DateTime lastModTime) {
            bool didDelete = false;

            // Single quotes are doubled so that a subject containing an apostrophe does not end
            // the DASL string literal.
            string subjectFilter = "@SQL=(\"urn:schemas:httpmail:subject\" = '" + subject.Replace("'", "''") + "' AND " +
                                "%today(\"DAV:getlastmodified\")%)";

            Outlook.Items folderItems = folder.Items.Restrict(subjectFilter);

            BellalioMailAPI.LogInfo("DeleteTracker::getItemToDelete Found " + folderItems.Count + " messages");

            foreach (Object item in folderItems) {

                // A non-mail item becomes null here and is skipped.
                Outlook.MailItem folderMail = item as Outlook.MailItem;
                if (folderMail == null) {
                    continue;
                }

                BellalioMailAPI.LogInfo("DeleteTracker::getItemToDelete found Subject: " + folderMail.Subject + ", LastModDate: " + folderMail.LastModificationTime + ", Seeking ModDate: " + lastModTime);

                // this should work regardless.  the modification time seems to be very stable.  It is written to BellalioORM when it is encrypted then
                // it is modified AFTER its been sent, so a difference of more than 2 minutes is right on.
                if (Math.Abs((folderMail.LastModificationTime - lastModTime).TotalSeconds) < 120) {
                    BellalioMailAPI.LogInfo("DeleteTracker::getItemToDelete found perfect match for deletion - deleting");
                    try {
                        folderMail.Delete();
                    } catch (Exception) {
                    }
                }
                Marshal.ReleaseComObject(folderMail);
            }

            Marshal.ReleaseComObject(folderItems);
            return didDelete;
        }

        /// <summary>
        /// Deletes only the first match within 120 s through RealDeleter, and returns true only
        /// when a match was found.
        /// </summary>
        private static Boolean findAndDelete(Outlook.MAPIFolder folder, String subject, String recipient, DateTime lastModTime) {
            bool didDelete = false;
            Outlook.MailItem deleteMailItem = null;

            string subjectFilter = "@SQL=(\"urn:schemas:httpmail:subject\" = '" + subject.Replace("'", "''") + "' AND " +
                                "%today(\"DAV:getlastmodified\")%)";

            Outlook.Items folderItems = folder.Items.Restrict(subjectFilter);

            BellalioMailAPI.LogInfo("DeleteTracker::getItemToDelete Found " + folderItems.Count + " messages");

            foreach (Object item in folderItems) {

                Outlook.MailItem folderMail = item as Outlook.MailItem;
                if (folderMail == null) {
                    continue;
                }

                BellalioMailAPI.LogInfo("DeleteTracker::getItemToDelete found Subject: " + folderMail.Subject + ", LastModDate: " + folderMail.LastModificationTime + ", Seeking ModDate: " + lastModTime);

                // this should work regardless.  the modification time seems to be very stable.  It is written to BellalioORM when it is encrypted then
                // it is modified AFTER its been sent, so a difference of more than 2 minutes is right on.
                if (Math.Abs((folderMail.LastModificationTime - lastModTime).TotalSeconds) < 120) {
                        BellalioMailAPI.LogInfo("DeleteTracker::getItemToDelete found perfect match for deletion");
                        deleteMailItem = folderMail;
                        break;
                }
                Marshal.ReleaseComObject(folderMail);
            }

            if (deleteMailItem != null) {
                BellalioMailAPI.LogInfo("DeleteTracker::getItemToDelete found and deleting draft during encrypt and send");
                RealDeleter.getInstance().deleteMailItem(deleteMailItem);
                Marshal.ReleaseComObject(deleteMailItem);
                didDelete = true;
            }
            Marshal.ReleaseComObject(folderItems);
            return didDelete;
        }
    }
}
