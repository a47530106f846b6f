/*
 * Hands an Outlook mail item to a DeleteTracker built around the Deleted Items folder of the store
 * that holds the item. A single lazily created instance serves all callers. getDeleteFolder goes
 * from the item to its parent folder, then to that folder's store, then to the store's default
 * deleted-items folder, and releases the two intermediate COM objects on the way. Lookup failures
 * are logged, and the methods return null instead of throwing. shutdown passes straight on to
 * DecryptCloser.
 */
using System;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;

namespace DrareVio
{
    public class RealDeleter
    {
        private static RealDeleter instance;

        /// <summary>
        /// Creates the shared instance on the first call and returns that same object on every
        /// later call.
        /// </summary>
        public static RealDeleter getInstance()
        {
            if (instance == null)
            {
                instance = new RealDeleter();
            }

            return instance; 
        }

        public void deleteMailItem(Outlook.MailItem item)
        {
            // Each call builds a fresh tracker for the item's own store, so items from different
            // accounts reach their own Deleted Items folder.
            getDeleteTrackerOfMailItem(item).firstDelete(item);
        }

        public void deleteMailItem(Outlook.MailItem item, bool whenEncryptingSearchIfDeleteFails)
        {
            // Same as the overload above, but passes the caller's flag on to the tracker
            // unchanged.
            getDeleteTrackerOfMailItem(item).firstDelete(item, whenEncryptingSearchIfDeleteFails);
        }

        private DeleteTracker getDeleteTrackerOfMailItem(Outlook.MailItem item)
        {
            return new DeleteTracker(getDeleteFolder(item));
        }

        public Outlook.MAPIFolder getCurrentFolder(Outlook.MailItem item)
        {
            Outlook.MAPIFolder returnMAPIFolder = null;

            try
            {
                // If Parent is not a folder, the cast throws; the exception is logged and null is
                // returned.
                returnMAPIFolder = (Outlook.MAPIFolder)item.Parent;
            }
            catch(Exception e)
            {
                BellalioMailAPI.logException(e);
            }

            return returnMAPIFolder;
        }

        public Outlook.MAPIFolder getDeleteFolder(Outlook.MailItem item)
        {
            Outlook.MAPIFolder currentFolder = null;
            Outlook.Store store = null;
            Outlook.MAPIFolder deleteFolder = null;
            try
            {
                // If getCurrentFolder returned null, reading Store throws; the catch logs it and
                // the method returns null with nothing to release.
                store = (currentFolder = getCurrentFolder(item)).Store;
                deleteFolder = store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderDeletedItems);
            }
            catch (Exception e)
            {
                BellalioMailAPI.logException(e);
            }
            finally
            {
                // Store and current folder are released even on failure; the returned folder is not
                // released and belongs to the caller.
                if (store != null)
                {
                    Marshal.ReleaseComObject(store);
                }
                if (currentFolder != null)
                {
                    Marshal.ReleaseComObject(currentFolder);
                }
            }

            return deleteFolder;
        }

        public void shutdown()
        {
            // Shutdown work is left entirely to DecryptCloser.
            DecryptCloser.shutDown();
        }
    }
}
