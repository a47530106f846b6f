using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
namespace DrareVio {
    /// <summary>
    /// Runs once per instance when the decrypted message is closed, removing it unless it was saved
    /// back as a plain note. Instances wait in closersThatAreNotDone until Run finishes.
    /// </summary>
    public class DecryptCloser {
        private MailItem item;
        private bool hasRunOnce;
        public DecryptCloser(MailItem item) {
            this.item = item;
            ((ItemEvents_10_Event)item).Close += new ItemEvents_10_CloseEventHandler(this.OnClose);
            closersThatAreNotDone.Add(this);
        }
        public void OnClose(ref bool Cancel) {
            if (this.hasRunOnce) {
                return;
            }
            // A separate thread keeps the close handler from waiting on an open dialog; Cancel is
            // never changed, so the close always goes ahead.
            Thread thread = new Thread(new ThreadStart(this.Run));
            thread.Start();
        }
        /**
	 * This method is made to run in it's own thread to prevent it from blocking the current thread.
         * This is necessary because the current thread will block waiting for an open dialog to close.
         * This means that this method will not get called until the dialog is closed if this is run
         * on the callers thread. <p />
	 */
        public void Run() {
            if (this.hasRunOnce) {
                return;
            }
            try {
                // Only items left as "IPM.Note" are kept; any other class, such as the decrypted
                // message class, is deleted, on Outlook's main thread.
                ThisAddIn.mainThread.Send(state => {
                    if (this.item.MessageClass != "IPM.Note") {
                        RealDeleter.getInstance().deleteMailItem(this.item);
                    }
                }, null);
            } catch (System.Exception e) {
                BellalioMailAPI.logException(e);
            }
            // Removal must happen even when deletion fails, or shutDown would loop forever on this
            // entry.
            closersThatAreNotDone.Remove(this);
            this.hasRunOnce = true;
        }
        public static void shutDown() {
            // Run removes each entry from the list, so index 0 advances; an entry never added
            // would be unaffected here.
            while (closersThatAreNotDone.Count > 0) {
                closersThatAreNotDone[0].Run();
            }
        }
        public static List<DecryptCloser> closersThatAreNotDone = new List<DecryptCloser>();
    }
}
