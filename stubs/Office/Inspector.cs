// Stand-in for Outlook's inspector (Microsoft.Office.Interop.Outlook), not Microsoft's code: a
// plain Windows Forms window showing the item's To, Cc, Subject, attachments and body, with the
// loaded add-in's adjoining form regions for the item's message class below it.
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Tools.Outlook;
using OfficeStandIn;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Unlike Outlook's Inspector, this one has no Close(SaveMode); it closes only through its
    /// window or the item's Close.
    /// </summary>
    public class Inspector : ComStandIn
    {
        static Inspector() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        private readonly MailItem item;
        private Form window;

        internal Inspector(MailItem item)
        {
            this.item = item;
            IsOpen = true;
        }

        public object CurrentItem { get { return item; } }

        public object WordEditor { get { return new Word.Document(item); } }

        /// <summary>The stand-in's window, as a user sees and closes it.</summary>
        public Form Window { get { return window; } }

        internal bool IsOpen { get; private set; }

        internal void Show()
        {
            if (!IsOpen)
                return;
            OutlookAddInBase addIn = OutlookAddInBase.Loaded;
            var regions = addIn == null ? new FormRegionBase[0] : addIn.OpenFormRegions(Self, item).ToArray();
            var body = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
            var regionPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            regionPanel.Controls.AddRange(regions);
            window = new Form { Size = new Size(640, 420), StartPosition = FormStartPosition.CenterScreen };
            window.Controls.Add(body);
            window.Controls.Add(regionPanel);
            var refresh = new Timer { Interval = 250 };
            refresh.Tick += (sender, e) => Render(body);
            window.FormClosing += OnWindowClosing;
            window.FormClosed += (sender, e) => refresh.Dispose();
            Render(body);
            refresh.Start();
            foreach (FormRegionBase region in regions)
                region.OnShowing();
            window.Show();
        }

        internal void CloseWindow()
        {
            Closed();
            if (window != null)
                window.Close();
        }

        private void Render(TextBox body)
        {
            window.Text = item.Subject + " - Message";
            string view = "To: " + item.To + "\r\nCc: " + item.CC + "\r\nSubject: " + item.Subject + "\r\nAttachments: "
                + string.Join(", ", item.Attachments.Cast<Attachment>().Select(attachment => attachment.FileName))
                + "\r\n\r\n" + item.Body.Replace("\r\n", "\n").Replace("\n", "\r\n");
            if (body.Text != view)
                body.Text = view;
        }

        private void OnWindowClosing(object sender, FormClosingEventArgs e)
        {
            if (!IsOpen)
                return;
            if (!item.RaiseClose())
                e.Cancel = true;
            else
                Closed();
        }

        private void Closed()
        {
            IsOpen = false;
            if (OutlookAddInBase.Loaded != null)
                OutlookAddInBase.Loaded.CloseFormRegions(Self);
        }
    }

    /// <summary>The Outlook side of one form region: the item it shows.</summary>
    public class FormRegion
    {
        internal FormRegion(object item)
        {
            Item = item;
        }

        public object Item { get; private set; }
    }
}
