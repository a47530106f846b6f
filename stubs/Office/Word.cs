// Stand-in for Word's editor inside an Outlook inspector (Microsoft.Office.Interop.Word), not
// Microsoft's code: the document is the mail item's body; InsertFile puts a file's text (an RTF
// file read through the framework's RichTextBox) in place of the selection.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using OfficeStandIn;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Microsoft.Office.Interop.Word
{
    public enum WdUnits { wdStory = 6 }
    public enum WdMovementType { wdMove = 0 }

    public class Document : ComStandIn
    {
        static Document() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        internal Document(Outlook.MailItem item)
        {
            Content = new Range(item);
            Application = new Application(new Selection(item));
        }

        public Application Application { get; private set; }

        public Range Content { get; private set; }

        /// <summary>The stand-in's documents carry no protection, so there is nothing to lift.</summary>
        public void Unprotect(ref object Password)
        {
        }
    }

    public class Application : ComStandIn
    {
        static Application() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        internal Application(Selection selection) { Selection = selection; }

        public Selection Selection { get; private set; }
    }

    public class Range : ComStandIn
    {
        static Range() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        private readonly Outlook.MailItem item;

        internal Range(Outlook.MailItem item) { this.item = item; }

        public int End { get { return item.Body.Length; } }
    }

    public class Selection : ComStandIn
    {
        static Selection() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        private readonly Outlook.MailItem item;
        private int start;
        private int end;

        internal Selection(Outlook.MailItem item) { this.item = item; }

        public void SetRange(int Start, int End)
        {
            start = Start;
            end = End;
        }

        public void InsertFile(string FileName, ref object Range, ref object ConfirmConversions, ref object Link, ref object Attachment)
        {
            string text = File.ReadAllText(FileName, Encoding.GetEncoding(1252));
            if (text.StartsWith("{\\rtf", StringComparison.Ordinal))
                using (var reader = new RichTextBox { Rtf = text })
                    text = reader.Text;
            string body = item.Body;
            item.Body = body.Substring(0, Math.Min(start, body.Length)) + text + body.Substring(Math.Min(end, body.Length));
            start = end = start + text.Length;
        }

        /// <summary>Moves to the start of the story (the only unit the stand-in has).</summary>
        public void HomeKey(ref object Unit, ref object Extend)
        {
            start = end = 0;
        }
    }
}
