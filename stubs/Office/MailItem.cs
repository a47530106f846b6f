// Stand-in for Outlook's mail items and their parts (Microsoft.Office.Interop.Outlook), not
// Microsoft's code: properties are kept as set, the HTML and plain bodies follow each other, and
// Save, Send, Move, Copy, Delete, SaveAs and Display work on the in-memory profile.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using OfficeStandIn;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ItemEvents_10_CloseEventHandler(ref bool Cancel);

    /// <summary>
    /// Only Close exists here; Outlook's item events also include Open, Write, Send, Reply and
    /// others.
    /// </summary>
    public interface ItemEvents_10_Event
    {
        event ItemEvents_10_CloseEventHandler Close;
    }

    /// <summary>
    /// Only Close and Display are declared here, while Outlook's _MailItem carries every member of
    /// the item.
    /// </summary>
    public interface _MailItem
    {
        void Close(OlInspectorClose SaveMode);

        void Display(object Modal = null);
    }

    public class MailItem : ComStandIn, _MailItem, ItemEvents_10_Event
    {
        static MailItem() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        private readonly NameSpace session;
        private readonly Inspectors inspectors;
        private string body = "";
        private string htmlBody = "<html><body></body></html>";
        private MAPIFolder saveSentMessageFolder;
        private Inspector inspector;
        private ItemEvents_10_CloseEventHandler close;

        private MailItem(NameSpace session, Inspectors inspectors)
        {
            this.session = session;
            this.inspectors = inspectors;
            Subject = "";
            MessageClass = "IPM.Note";
            Importance = OlImportance.olImportanceNormal;
            BodyFormat = OlBodyFormat.olFormatHTML;
            SenderEmailType = "SMTP";
            Recipients = new Recipients();
            ReplyRecipients = new Recipients();
            Attachments = new Attachments();
            PropertyAccessor = new PropertyAccessor();
            CreationTime = LastModificationTime = DateTime.Now;
        }

        internal static MailItem Create(NameSpace session, Inspectors inspectors)
        {
            return Own(new MailItem(session, inspectors));
        }

        event ItemEvents_10_CloseEventHandler ItemEvents_10_Event.Close
        {
            add { close += value; }
            remove { close -= value; }
        }

        public string EntryID { get; private set; }
        public object Parent { get; private set; }
        public string Subject { get; set; }
        public string MessageClass { get; set; }
        public OlImportance Importance { get; set; }
        public OlBodyFormat BodyFormat { get; set; }
        public bool ReadReceiptRequested { get; set; }
        public bool OriginatorDeliveryReportRequested { get; set; }
        public bool DeleteAfterSubmit { get; set; }
        public bool UnRead { get; set; }
        public Account SendUsingAccount { get; set; }
        public string SenderName { get; set; }
        public string SenderEmailAddress { get; set; }
        public string SenderEmailType { get; set; }
        public DateTime CreationTime { get; private set; }
        public DateTime LastModificationTime { get; private set; }
        public Recipients Recipients { get; private set; }
        public Recipients ReplyRecipients { get; private set; }
        public Attachments Attachments { get; private set; }
        public PropertyAccessor PropertyAccessor { get; private set; }

        public string Body
        {
            get { return body; }
            set
            {
                body = value ?? "";
                htmlBody = "<html><body>" + Regex.Replace(WebUtility.HtmlEncode(body), "\r?\n", "<br>") + "</body></html>";
            }
        }

        public string HTMLBody
        {
            get { return htmlBody; }
            set
            {
                htmlBody = value ?? "";
                body = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(htmlBody, "<br\\s*/?>|<div[^>]*>|<p[^>]*>", "\r\n", RegexOptions.IgnoreCase), "<[^>]*>", ""));
            }
        }

        public string To
        {
            get { return Recipients.Names(OlMailRecipientType.olTo); }
            set { Recipients.Replace(OlMailRecipientType.olTo, value); }
        }

        public string CC
        {
            get { return Recipients.Names(OlMailRecipientType.olCC); }
            set { Recipients.Replace(OlMailRecipientType.olCC, value); }
        }

        public MAPIFolder SaveSentMessageFolder
        {
            get { return saveSentMessageFolder ?? session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail); }
            set { saveSentMessageFolder = value; }
        }

        public Inspector GetInspector
        {
            get { return inspector ?? (inspector = Own(new Inspector((MailItem)Self))); }
        }

        /// <summary>A new item is filed in Drafts.</summary>
        public void Save()
        {
            if (Parent == null)
                FileIn(session.GetDefaultFolder(OlDefaultFolders.olFolderDrafts));
            LastModificationTime = DateTime.Now;
        }

        /// <summary>Puts the item in the Outbox and, unless DeleteAfterSubmit, a copy in its sent folder.</summary>
        public void Send()
        {
            MailItem sent = DeleteAfterSubmit ? null : CopyOf();
            MoveTo(session.GetDefaultFolder(OlDefaultFolders.olFolderOutbox));
            if (sent != null)
                sent.FileIn(SaveSentMessageFolder);
        }

        public object Move(MAPIFolder DestFldr)
        {
            MoveTo(DestFldr);
            return Self;
        }

        public object Copy()
        {
            MailItem copy = CopyOf();
            copy.FileIn((MAPIFolder)Parent ?? session.GetDefaultFolder(OlDefaultFolders.olFolderDrafts));
            return copy;
        }

        /// <summary>Moves the item to Deleted Items; an item already there is gone for good.</summary>
        public void Delete()
        {
            MAPIFolder deletedItems = session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            MAPIFolder parent = (MAPIFolder)Parent;
            if (parent == null)
                throw new COMException("The item was already deleted or moved.");
            if (parent.EntryID != deletedItems.EntryID)
            {
                MoveTo(deletedItems);
                return;
            }
            parent.Items.Remove(Self);
            Parent = null;
        }

        /// <summary>
        /// Outlook writes the format Type names, such as an .msg file for olMSG or HTML for olHTML.
        /// This stub writes RTF for olRTF and, for every other type, a plain From/To/Cc/Subject
        /// header followed by the body, always in code page 1252.
        /// </summary>
        public void SaveAs(string Path, object Type = null)
        {
            Encoding ansi = Encoding.GetEncoding(1252);
            if (Type != null && Convert.ToInt32(Type) == (int)OlSaveAsType.olRTF)
            {
                var rtf = new StringBuilder("{\\rtf1\\ansi\\ansicpg1252\\deff0{\\fonttbl{\\f0 Calibri;}}\\f0\\fs22 ");
                foreach (char c in body.Replace("\r\n", "\n"))
                    rtf.Append(c == '\n' ? "\\par\r\n" : c == '\\' || c == '{' || c == '}' ? "\\" + c : c > 127 ? "\\'" + ansi.GetBytes(new[] { c })[0].ToString("x2") : c.ToString());
                File.WriteAllText(Path, rtf.Append("}").ToString(), ansi);
                return;
            }
            File.WriteAllText(Path, "From:\t" + SenderName + "\r\nTo:\t" + To + "\r\nCc:\t" + CC + "\r\nSubject:\t" + Subject
                + "\r\n\r\n" + Regex.Replace(body, "\r?\n", "\r\n"), ansi);
        }

        /// <summary>Opens the item in an inspector window, raising NewInspector first.</summary>
        public void Display(object Modal = null)
        {
            if (inspector != null && inspector.IsOpen && inspector.Window != null)
                return;
            inspector = Own(new Inspector((MailItem)Self));
            inspectors.Open(inspector);
            inspector.Show();
        }

        /// <summary>
        /// Unlike Outlook, olDiscard reverts nothing here, because properties are kept as set, and
        /// olPromptForSave asks nothing; only olSave saves before closing.
        /// </summary>
        void _MailItem.Close(OlInspectorClose SaveMode)
        {
            if (SaveMode == OlInspectorClose.olSave)
                Save();
            if (inspector != null && inspector.IsOpen && RaiseClose())
                inspector.CloseWindow();
        }

        /// <summary>Raises Close; false when a handler cancelled it.</summary>
        internal bool RaiseClose()
        {
            bool cancel = false;
            if (close != null)
                close(ref cancel);
            return !cancel;
        }

        /// <summary>Sets both bodies as they are, without deriving one from the other.</summary>
        internal void SetBodies(string plain, string html)
        {
            body = plain;
            htmlBody = html;
        }

        internal void FileIn(MAPIFolder folder)
        {
            if (EntryID == null)
                EntryID = Store.NewEntryID();
            Parent = folder;
            LastModificationTime = DateTime.Now;
            folder.Items.Add(Self);
        }

        private void MoveTo(MAPIFolder folder)
        {
            if (Parent != null)
                ((MAPIFolder)Parent).Items.Remove(Self);
            FileIn(folder);
        }

        private MailItem CopyOf()
        {
            MailItem copy = Create(session, inspectors);
            copy.Subject = Subject;
            copy.SetBodies(body, htmlBody);
            copy.BodyFormat = BodyFormat;
            copy.MessageClass = MessageClass;
            copy.Importance = Importance;
            copy.ReadReceiptRequested = ReadReceiptRequested;
            copy.OriginatorDeliveryReportRequested = OriginatorDeliveryReportRequested;
            copy.UnRead = UnRead;
            copy.SendUsingAccount = SendUsingAccount;
            copy.SenderName = SenderName;
            copy.SenderEmailAddress = SenderEmailAddress;
            copy.Recipients.CopyFrom(Recipients);
            copy.ReplyRecipients.CopyFrom(ReplyRecipients);
            copy.Attachments.CopyFrom(Attachments);
            copy.PropertyAccessor.CopyFrom(PropertyAccessor);
            return copy;
        }
    }

    public class Recipients : ComStandIn, IEnumerable
    {
        static Recipients() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        private readonly List<Recipient> recipients = new List<Recipient>();

        public int Count { get { return recipients.Count; } }

        public Recipient this[object Index] { get { return recipients[Convert.ToInt32(Index) - 1]; } }

        public Recipient Add(string Name)
        {
            Recipient recipient = new Recipient(Name);
            recipients.Add(recipient);
            return recipient;
        }

        public void Remove(int Index) { recipients.RemoveAt(Index - 1); }

        /// <summary>True when every recipient has an address.</summary>
        public bool ResolveAll() { return recipients.All(recipient => recipient.Address.Length > 0); }

        public IEnumerator GetEnumerator() { return recipients.ToList().GetEnumerator(); }

        internal string Names(OlMailRecipientType type)
        {
            return string.Join("; ", recipients.Where(recipient => recipient.Type == (int)type).Select(recipient => recipient.Name));
        }

        internal void Replace(OlMailRecipientType type, string names)
        {
            recipients.RemoveAll(recipient => recipient.Type == (int)type);
            foreach (string name in (names ?? "").Split(';').Select(name => name.Trim()).Where(name => name.Length > 0))
                Add(name).Type = (int)type;
        }

        internal void CopyFrom(Recipients other)
        {
            foreach (Recipient recipient in other)
                Add(recipient.Name).Type = recipient.Type;
        }
    }

    public class Recipient : ComStandIn
    {
        static Recipient() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        internal Recipient(string name)
        {
            Name = name;
            Address = (name ?? "").Trim();
            Type = (int)OlMailRecipientType.olTo;
            AddressEntry = new AddressEntry(Address);
            PropertyAccessor = new PropertyAccessor();
            PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x39FE001E", Address);
        }

        public string Name { get; private set; }
        public string Address { get; private set; }
        public int Type { get; set; }
        public AddressEntry AddressEntry { get; private set; }
        public PropertyAccessor PropertyAccessor { get; private set; }
    }

    /// <summary>An SMTP address: no distribution list members and no Exchange user.</summary>
    public class AddressEntry : ComStandIn
    {
        static AddressEntry() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        internal AddressEntry(string address) { Address = address; }

        public string Address { get; private set; }
        public OlDisplayType DisplayType { get { return OlDisplayType.olUser; } }
        public OlAddressEntryUserType AddressEntryUserType { get { return OlAddressEntryUserType.olSmtpAddressEntry; } }
        public AddressEntries Members { get { return null; } }

        public ExchangeUser GetExchangeUser() { return null; }
    }

    public abstract class AddressEntries : ComStandIn, IEnumerable
    {
        public abstract IEnumerator GetEnumerator();
    }

    public abstract class ExchangeUser : ComStandIn
    {
        public abstract string PrimarySmtpAddress { get; }
    }

    public class Attachments : ComStandIn, IEnumerable
    {
        static Attachments() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        private readonly List<Attachment> attachments = new List<Attachment>();

        public int Count { get { return attachments.Count; } }

        public Attachment this[object Index] { get { return attachments[Convert.ToInt32(Index) - 1]; } }

        /// <summary>Reads the file now, as Outlook does; Position is not kept.</summary>
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            string path = (string)Source;
            Attachment attachment = new Attachment(path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1), File.ReadAllBytes(path),
                Type == null || Type is System.Reflection.Missing ? OlAttachmentType.olByValue : (OlAttachmentType)Convert.ToInt32(Type));
            attachments.Add(attachment);
            return attachment;
        }

        public void Remove(int Index) { attachments.RemoveAt(Index - 1); }

        public IEnumerator GetEnumerator() { return attachments.ToList().GetEnumerator(); }

        internal void CopyFrom(Attachments other)
        {
            foreach (Attachment attachment in other)
                attachments.Add(new Attachment(attachment.FileName, attachment.Data, attachment.Type));
        }
    }

    public class Attachment : ComStandIn
    {
        static Attachment() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        internal Attachment(string fileName, byte[] data, OlAttachmentType type)
        {
            FileName = fileName;
            Data = data;
            Type = type;
        }

        public string FileName { get; private set; }
        public OlAttachmentType Type { get; private set; }
        internal byte[] Data { get; private set; }

        public void SaveAsFile(string Path) { File.WriteAllBytes(Path, Data); }
    }

    public class PropertyAccessor : ComStandIn
    {
        static PropertyAccessor() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Throws for a property never set, as Outlook does.</summary>
        public object GetProperty(string SchemaName)
        {
            object value = Find(SchemaName);
            if (value == null)
                throw new COMException("The property \"" + SchemaName + "\" is unknown or cannot be found.");
            return value;
        }

        public void SetProperty(string SchemaName, object Value) { lock (values) values[SchemaName] = Value; }

        public string BinaryToString(object Value) { return BitConverter.ToString((byte[])Value).Replace("-", ""); }

        internal object Find(string schemaName)
        {
            object value;
            lock (values) return values.TryGetValue(schemaName, out value) ? value : null;
        }

        internal void CopyFrom(PropertyAccessor other)
        {
            lock (values)
                foreach (var pair in other.Values())
                    values[pair.Key] = pair.Value;
        }

        internal List<KeyValuePair<string, object>> Values() { lock (values) return values.ToList(); }
    }
}
