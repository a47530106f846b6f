// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook), not Microsoft's code:
// one profile kept in memory, with one store (Inbox, Drafts, Sent Items, Deleted Items, Outbox),
// one account, one explorer and the inspectors. Only the members the add-in calls, plus what a
// user or a test needs to set the profile up. The Outbox keeps what was sent: no transport takes
// it further.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using OfficeStandIn;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0 }
    public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderDrafts = 16 }
    public enum OlAccountType { olImap = 1, olPop3 = 2 }
    public enum OlInspectorClose { olSave = 0, olDiscard = 1 }
    public enum OlMailRecipientType { olTo = 1, olCC = 2, olBCC = 3 }
    public enum OlAttachmentType { olByValue = 1, olOLE = 6 }
    public enum OlBodyFormat { olFormatPlain = 1, olFormatHTML = 2 }
    public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }
    public enum OlSaveAsType { olTXT = 0, olRTF = 1 }
    public enum OlDisplayType { olUser = 0, olDistList = 1, olPrivateDistList = 5 }
    public enum OlAddressEntryUserType { olExchangeUserAddressEntry = 0, olExchangeRemoteUserAddressEntry = 5, olSmtpAddressEntry = 30 }
    public enum OlFormRegionMode { olFormRegionRead = 0 }
    public enum OlFormRegionSize { olFormRegionTypeAdjoining = 1 }

    public delegate void ItemsEvents_ItemAddEventHandler(object Item);
    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);

    public class Application : ComStandIn
    {
        static Application() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        internal const string SentItemsEntryIdProperty = "http://schemas.microsoft.com/mapi/proptag/0x35E40102";

        private readonly NameSpace session;
        private readonly Explorer explorer = new Explorer();
        private readonly Inspectors inspectors = new Inspectors();

        public Application()
        {
            // The version is fixed at construction and can be set here, whereas in Outlook it
            // reports the installed build and is read-only.
            Version = "16.0.0.0";
            Store store = new Store();
            MAPIFolder root = new Folder("Top of Information Store", store);
            store.Root = root;
            foreach (var folder in new[] {
                Tuple.Create(OlDefaultFolders.olFolderInbox, "Inbox"),
                Tuple.Create(OlDefaultFolders.olFolderDrafts, "Drafts"),
                Tuple.Create(OlDefaultFolders.olFolderSentMail, "Sent Items"),
                Tuple.Create(OlDefaultFolders.olFolderDeletedItems, "Deleted Items"),
                Tuple.Create(OlDefaultFolders.olFolderOutbox, "Outbox") })
            {
                MAPIFolder made = new Folder(folder.Item2, store);
                root.Folders.Add(made);
                store.SetDefaultFolder(folder.Item1, made);
            }
            string sentId = store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail).EntryID;
            store.PropertyAccessor.SetProperty(SentItemsEntryIdProperty,
                Enumerable.Range(0, sentId.Length / 2).Select(i => Convert.ToByte(sentId.Substring(i * 2, 2), 16)).ToArray());
            session = new NameSpace(store, new Account(store));
        }

        public string Version { get; set; }

        public NameSpace Session { get { return session; } }

        public Inspectors Inspectors { get { return inspectors; } }

        public NameSpace GetNamespace(string Type) { return session; }

        /// <summary>
        /// The one explorer is returned even when no window is shown, whereas Outlook returns null
        /// when no explorer is open.
        /// </summary>
        public Explorer ActiveExplorer() { return explorer; }

        public Inspector ActiveInspector() { return inspectors.Active; }

        /// <summary>
        /// ItemType is ignored and a new mail item always comes back, whereas Outlook makes an item
        /// of the type asked for.
        /// </summary>
        public object CreateItem(OlItemType ItemType) { return MailItem.Create(session, inspectors); }
    }

    public class NameSpace : ComStandIn
    {
        static NameSpace() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        private readonly Store store;

        internal NameSpace(Store store, Account account)
        {
            this.store = store;
            Account = account;
        }

        /// <summary>The profile's one account (the stand-in has no Accounts collection).</summary>
        public Account Account { get; private set; }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) { return store.GetDefaultFolder(FolderType); }

        public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null)
        {
            MAPIFolder found = store.FindFolder(EntryIDFolder);
            if (found == null)
                throw new COMException("The operation failed. An object could not be found.");
            return found;
        }

        public Recipient CreateRecipient(string RecipientName) { return new Recipient(RecipientName); }

        /// <summary>The stand-in has no folder picker: it answers as a user who cancels.</summary>
        public MAPIFolder PickFolder() { return null; }
    }

    public class Store : ComStandIn
    {
        static Store() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        private readonly Dictionary<OlDefaultFolders, MAPIFolder> defaultFolders = new Dictionary<OlDefaultFolders, MAPIFolder>();

        internal Store()
        {
            PropertyAccessor = new PropertyAccessor();
        }

        public PropertyAccessor PropertyAccessor { get; private set; }

        internal MAPIFolder Root { get; set; }

        public MAPIFolder GetRootFolder() { return Root; }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) { return defaultFolders[FolderType]; }

        internal void SetDefaultFolder(OlDefaultFolders folderType, MAPIFolder folder) { defaultFolders[folderType] = folder; }

        internal MAPIFolder FindFolder(string entryId)
        {
            var pending = new Stack<MAPIFolder>(new[] { Root });
            while (pending.Count > 0)
            {
                MAPIFolder folder = pending.Pop();
                if (folder.EntryID == entryId)
                    return folder;
                foreach (MAPIFolder child in folder.Folders)
                    pending.Push(child);
            }
            return null;
        }

        internal static string NewEntryID()
        {
            return "00000000" + Guid.NewGuid().ToString("N").ToUpperInvariant();
        }
    }

    public abstract class MAPIFolder : ComStandIn
    {
        protected MAPIFolder(string name, Store store)
        {
            Name = name;
            Store = store;
            EntryID = Store.NewEntryID();
            Items = new Items(new List<object>());
            Folders = new Folders();
        }

        public string Name { get; private set; }

        public string EntryID { get; private set; }

        public Store Store { get; private set; }

        public Items Items { get; private set; }

        public Folders Folders { get; private set; }

        public bool InAppFolderSyncObject { get; set; }
    }

    public class Folder : MAPIFolder
    {
        static Folder() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        internal Folder(string name, Store store) : base(name, store)
        {
        }
    }

    public class Folders : ComStandIn, IEnumerable
    {
        static Folders() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        private readonly List<MAPIFolder> folders = new List<MAPIFolder>();

        public int Count { get { return folders.Count; } }

        public MAPIFolder this[object Index] { get { return folders[Convert.ToInt32(Index) - 1]; } }

        internal void Add(MAPIFolder folder) { folders.Add(folder); }

        public IEnumerator GetEnumerator() { return folders.ToList().GetEnumerator(); }
    }

    public class Items : ComStandIn, IEnumerable
    {
        static Items() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        private readonly List<object> items;

        internal Items(List<object> items) { this.items = items; }

        public event ItemsEvents_ItemAddEventHandler ItemAdd;

        public int Count { get { lock (items) return items.Count; } }

        public object Find(string Filter) { return Matching(Filter).FirstOrDefault(); }

        public Items Restrict(string Filter) { return new Items(Matching(Filter)); }

        public IEnumerator GetEnumerator() { return Snapshot().GetEnumerator(); }

        internal void Add(object item)
        {
            lock (items) items.Add(item);
            if (ItemAdd != null)
                ItemAdd(item);
        }

        internal void Remove(object item) { lock (items) items.Remove(item); }

        private List<object> Snapshot() { lock (items) return items.ToList(); }

        // Evaluates the DASL filters the add-in builds: "property" = 'value' conditions and
        // %today("property")% conditions, all of which must hold.
        private List<object> Matching(string filter)
        {
            // Only the two condition forms above are evaluated. Any other part of the filter, such
            // as an OR, a NOT or another operator, is skipped rather than evaluated as Outlook
            // does. A filter holding neither form therefore matches every item. Every item is also
            // cast to MailItem.
            return Snapshot().Where(item => Regex.Matches(filter, "\"([^\"]+)\" = '((?:[^']|'')*)'").Cast<Match>().All(
                    condition => string.Equals(Text((MailItem)item, condition.Groups[1].Value), condition.Groups[2].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase))
                && Regex.Matches(filter, "%today\\(\"([^\"]+)\"\\)%").Cast<Match>().All(
                    condition => Date((MailItem)item, condition.Groups[1].Value).Date == DateTime.Today)).ToList();
        }

        private static string Text(MailItem item, string property)
        {
            if (property == "urn:schemas:httpmail:subject")
                return item.Subject;
            return item.PropertyAccessor.Find(Regex.Replace(property, "/0x[0-9a-fA-F]{8}$", "")) as string;
        }

        private static DateTime Date(MailItem item, string property)
        {
            // Any property other than DAV:getlastmodified is read here as the creation time,
            // whereas Outlook reads the property the filter names.
            return property == "DAV:getlastmodified" ? item.LastModificationTime : item.CreationTime;
        }
    }

    public class Account : ComStandIn
    {
        static Account() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        internal Account(Store deliveryStore)
        {
            DeliveryStore = deliveryStore;
            AccountType = OlAccountType.olPop3;
        }

        /// <summary>
        /// AccountType can be set here so a profile can pose as another kind of account; in Outlook
        /// this property is read-only.
        /// </summary>
        public OlAccountType AccountType { get; set; }

        public Store DeliveryStore { get; private set; }
    }

    public class Explorer : ComStandIn
    {
        static Explorer() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        /// <summary>The reply being written in the reading pane, if any (set by whoever starts one).</summary>
        public object ActiveInlineResponse { get; set; }
    }

    public class Inspectors : ComStandIn
    {
        static Inspectors() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }

        private readonly List<Inspector> open = new List<Inspector>();

        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        internal Inspector Active { get { return open.LastOrDefault(inspector => inspector.IsOpen); } }

        internal void Open(Inspector inspector)
        {
            open.RemoveAll(old => !old.IsOpen);
            open.Add(inspector);
            if (NewInspector != null)
                NewInspector(inspector);
        }
    }
}
