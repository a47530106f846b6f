using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Office.Tools.Outlook;
using Microsoft.Office.Interop.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;
namespace DrareVio {
    /// <summary>
    /// One queued deletion: the folder the item sits in, the folder it goes to when deleted, and
    /// the GUID stamped on the item.
    /// </summary>
    public class DeleteItemRecord {
        public string DeleteFolderID {
            get;
            set;
        }
        public string CurrentFolderID {
            get;
            set;
        }
        public string BellalioGUID {
            get;
            set;
        }
    }
    /// <summary>
    /// This class is a DataBase Accessor/Manager (DAO) for the Recovery Database. This database stores
    /// the Directions on way to remove a message when it is not possible to immediately delete a item
    /// that has been replaced. Think of this as a Delete To-Do queue like database.
    /// </summary>
    public class DeleteItemDAO {
        /// <summary>
        /// Named MAPI property on the message that carries the record GUID, so the item can be
        /// found again by search later.
        /// </summary>
        private const string HttpSchemaNameZmoId = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/x-zmo-delete-id";
        private static DeleteItemDAO instance;
        /// <summary>
        /// Gets the location of a directory the database stores all its information.
        /// </summary>
        private readonly DirectoryInfo rootDir;
        /// <summary>
        /// Gets the location of a directory the database stores all its information on items that are cleaned up.
        /// </summary>
        private readonly DirectoryInfo cleanDir;
        private static string defaultLocation;
        /// <summary>
        /// Gets the instance of this DeleteItemDAO using the default location.<br />
        /// See getDefaultLocation.
        /// </summary>
        /// <returns> instance </returns>
        public static DeleteItemDAO getInstance() {
            // Not locked, so two first calls on different threads could each build an instance;
            // both would use the same directories.
            if (instance == null) {
                instance = new DeleteItemDAO(getDefaultLocation());
            }
            return instance;
        }
        /// <summary>
        /// <para>
        /// Constructs this DeleteItemDAO using a custom home directory location.<br />
        /// </para>
        /// <para>
        /// Create this DeleteItemDAO in the location of aLocation.
        /// If it does not already exist. Create a folder in that directory
        /// location called Clean. This folder is where information is stored
        /// that was used to clean up messages that were not properly removed.
        /// </para>
        /// </summary>
        /// <param name="aLocation">
        /// where this DeleteItemDAO should be created.
        /// </param>
        public DeleteItemDAO(string aLocation) {
            this.rootDir = new DirectoryInfo(aLocation);
            // Create does nothing if the directory already exists, so constructing twice is
            // harmless.
            this.rootDir.Create();
            this.cleanDir = this.rootDir.CreateSubdirectory("Clean");
        }
        /// <summary>
        /// To generate a GUID and to also return the guid
        /// </summary>
        /// <returns>the GUID</returns>
        public string generateGUID() {
            return Guid.NewGuid().ToString();
        }
        public string getGUIDFromItem(MailItem anItem) {
            String guid = null;
            try {
                // Items never stamped by insert have no such property; the resulting exception is
                // logged and null is returned.
                guid = (string) anItem.PropertyAccessor.GetProperty(HttpSchemaNameZmoId);
            } catch (System.Exception e) {
                BellalioMailAPI.LogInfo(e.Message);
            }
            return guid;
        }
        /// <summary>
        /// Generates a GUID for this item. Stores the current folder and delete folder
        /// for this item and the GUID generated. Then Stores this record in the
        /// persistent storage.
        /// </summary>
        /// <param name="aMailItem">The item that would like to track. to be stored in this DB.</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void insert(MailItem aMailItem) {
            // Folder lookups run before the stamp, so a failure there leaves the item unstamped
            // and unsaved.
            DeleteItemRecord record = new DeleteItemRecord {
                BellalioGUID = this.generateGUID(),
                CurrentFolderID =
                    RealDeleter.getInstance().getCurrentFolder(aMailItem).EntryID,
                DeleteFolderID =
                    RealDeleter.getInstance().getDeleteFolder(aMailItem).EntryID
            };
            // The item is stamped and saved before the record file is written; if the record write
            // fails, the item keeps a GUID no record points to.
            aMailItem.PropertyAccessor.SetProperty(HttpSchemaNameZmoId, record.BellalioGUID);
            aMailItem.Save();
            this.insert(record);
        }
        /// <summary>
        /// Stores a record in the persistent storage.
        /// The Record must have a folder and current folder id, and a guid.
        /// </summary>
        /// <param name="aRecord">the record to store.</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void insert(DeleteItemRecord aRecord) {
            // Failures are logged, not thrown, so callers cannot tell whether the record was
            // stored.
            try {
                this.validateRecordForInsert(aRecord);
                this.saveRecord(aRecord);
            } catch (System.Exception e) {
                BellalioMailAPI.logerror("Exception in inserting a record in Delete DB");
                BellalioMailAPI.logException(e);
            }
        }
        /// <summary>
        /// Deletes a record that matches a specific BellalioGUID if exists.
        /// </summary>
        /// <param name="aRecord">the record to delete</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void delete(DeleteItemRecord aRecord) {
            try {
                this.validateRecordForDelete(aRecord);
                this.delete(aRecord.BellalioGUID);
            } catch (System.Exception e) {
                BellalioMailAPI.logerror("Exception in deleting a record in Delete DB");
                BellalioMailAPI.logException(e);
            }
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void delete(string guid) {
            try {
                // A missing GUID or missing file is only logged, so deleting the same record twice
                // is harmless.
                if (string.IsNullOrWhiteSpace(guid)) {
                    BellalioMailAPI.logerror("Guid to delete [" + guid + "] is not valid. The Item is not being tracked.");
                    return;
                }
                string recordPath = cleanDir.FullName + @"\" + fileName(guid);
                if (!File.Exists(recordPath)) {
                    BellalioMailAPI.logerror("File [" + recordPath + "] does not exist. The item is not being tracked.");
                    return;
                }
                FileInfo recordFile = new FileInfo(recordPath);
                recordFile.Delete();
            } catch (System.Exception e) {
                BellalioMailAPI.logerror(
                    "Exception thrown during guid clean delete. Guid to delete [" + guid + "]. The record will not be deleted.");
                BellalioMailAPI.logException(e);
            }
        }
        /// <summary>
        /// Returns a list of Records that need to be deleted
        /// </summary>
        /// <returns>Returns a list of DeleteItemRecords. Never returns null.</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<DeleteItemRecord> getAll() {
            List<DeleteItemRecord> deleteItemRecordList = new List<DeleteItemRecord>();
            // File names are GUIDs, so each name can be looked up directly; any stray file in
            // Clean still yields a record.
            foreach (FileInfo fileInfo in cleanDir.EnumerateFiles()) {
                deleteItemRecordList.Add(this.lookupRecord(fileInfo.Name));
            }
            return deleteItemRecordList;
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public DeleteItemRecord get(string aBellalioGUID) {
            return this.lookupRecord(aBellalioGUID);
        }
        private void validateRecordForInsert(DeleteItemRecord aRecord) {
            if (aRecord == null) {
                throw new System.Exception("Cannot save null record");
            }
            if (String.IsNullOrWhiteSpace(aRecord.CurrentFolderID)) {
                throw new System.Exception("Cannot save record without a Current folder id");
            }
            if (String.IsNullOrWhiteSpace(aRecord.DeleteFolderID)) {
                throw new System.Exception("Cannot save record without a delete folder id");
            }
            if (String.IsNullOrWhiteSpace(aRecord.BellalioGUID)) {
                throw new System.Exception("Cannot save record without a bellalio guid");
            }
        }
        private void validateRecordForDelete(DeleteItemRecord aRecord) {
            if (aRecord == null) {
                throw new System.Exception("Cannot delete null record");
            }
            if (String.IsNullOrWhiteSpace(aRecord.BellalioGUID)) {
                throw new System.Exception("Cannot delete record without a bellalio guid");
            }
        }
        public static string getDefaultLocation() {
            if (defaultLocation == null) {
                // Evaluated once and cached; setDefaultLocation must be called before the first
                // getInstance, since the instance is cached too.
                defaultLocation = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                                  "\\Bellalio\\BellalioMail\\RecoveryDatabase";
            }
            return defaultLocation;
        }
        public static void setDefaultLocation(string location) {
            defaultLocation = location;
        }
        private void saveRecord(DeleteItemRecord aRecord) {
            FileInfo fileInfo = new FileInfo(cleanDir.FullName + @"\" + this.fileName(aRecord.BellalioGUID));
            // CreateText overwrites an existing file, so reinserting the same GUID replaces its
            // record.
            using (StreamWriter recordFile = fileInfo.CreateText()) {
                recordFile.WriteLine(aRecord.DeleteFolderID);
                recordFile.WriteLine(aRecord.CurrentFolderID);
                recordFile.WriteLine(aRecord.BellalioGUID);
            }
        }
        private string fileName(string guid) {
            return guid;
        }
        /// <summary>
        /// The GUID comes from the file name, not the third line; a file shorter than two lines
        /// gives null folder ids.
        /// </summary>
        private DeleteItemRecord lookupRecord(string aBellalioGUID) {
            if (string.IsNullOrWhiteSpace(aBellalioGUID)) {
                return null;
            }
            FileInfo fileInfo = new FileInfo(cleanDir.FullName + @"\" + this.fileName(aBellalioGUID));
            if (fileInfo.Exists) {
                DeleteItemRecord deleteItemRecord = new DeleteItemRecord();
                using (StreamReader recordFile = fileInfo.OpenText()) {
                    deleteItemRecord.DeleteFolderID = recordFile.ReadLine();
                    deleteItemRecord.CurrentFolderID = recordFile.ReadLine();
                    deleteItemRecord.BellalioGUID = aBellalioGUID;
                }
                return deleteItemRecord;
            }
            return null;
        }
        /// <summary>
        /// Immediately deletes all the emails that are stored in this database from the Outlook folders it exists in.
        /// </summary>
        public void killAllMailItemsLingeringInTheDeleteItemDAO() {
            // Items already in the deleted folder are removed first, together with their records;
            // the next pass then sees only records still pending.
            this.deleteFromDeletedFolder();
            this.deleteFromCurrentFolder();
        }
        /// <summary>
        /// Search Outlook Folder <code>folderId</code> for a message that match this <code>record</code> GUID.
        /// </summary>
        /// <param name="record">The record to search for.</param>
        /// <param name="folderId">The folder to search in..</param>
        /// <returns>The message if exists; null if doesn't.</returns>
        private MailItem getMailItemsFromFolder(DeleteItemRecord record, string folderId) {
            MailItem mailItem = null;
            try {
                BellalioMailAPI.LogInfo("Checking for deleted items to delete");
                Outlook.NameSpace nameSpace = ThisAddIn.application.GetNamespace("MAPI");
                Outlook.Items folderItems = nameSpace.GetFolderFromID(folderId)
                    .Items;
                // The "/0x0000001f" suffix makes this a Unicode string property in the DASL
                // filter. A GUID holding a quote would break the filter, but generateGUID never
                // produces one.
                string sFilter = @"@SQL=""" + HttpSchemaNameZmoId + @"/0x0000001f"" = '" +
                                 record.BellalioGUID + "'";
                // Find returns only the first match; only one item is expected to carry a given
                // GUID.
                object oFindItem = folderItems.Find(sFilter);
                if (oFindItem != null) {
                    MailItem item = oFindItem as MailItem;
                    if (item != null) {
                        // item may be null, but not necessarily a fail condition
                        mailItem = item;
                    }
                }
            } catch (System.Exception ex) {
                // Every failure, not only a missing folder, is logged with this message and
                // returns null.
                BellalioMailAPI.LogInfo("Folder [" + folderId + "] does not exist in outlook.");
                BellalioMailAPI.logException(ex);
            }
            return mailItem;
        }
        private void deleteFromCurrentFolder() {
            foreach (DeleteItemRecord deleteItemRecord in getAll()) {
                try {
                    MailItem mailItemFromFolder = this.getMailItemsFromFolder(deleteItemRecord,
                        deleteItemRecord.CurrentFolderID);
                    // The record is kept after the item is sent for deletion, so the delete-folder
                    // pass on a later run can finish it. A record whose item is gone is dropped.
                    if (mailItemFromFolder != null) {
                        RealDeleter.getInstance().deleteMailItem(mailItemFromFolder);
                    } else {
                        this.delete(deleteItemRecord.BellalioGUID);
                    }
                } catch (System.Exception ex) {
                    BellalioMailAPI.LogInfo("Folder [" + deleteItemRecord.CurrentFolderID + "] does not exist in outlook.");
                    BellalioMailAPI.logException(ex);
                    this.delete(deleteItemRecord.BellalioGUID);
                }
            }
        }
        private void deleteFromDeletedFolder() {
            foreach (DeleteItemRecord deleteItemRecord in getAll()) {
                try {
                    MailItem mailItemFromFolder = this.getMailItemsFromFolder(deleteItemRecord,
                        deleteItemRecord.DeleteFolderID);
                    if (mailItemFromFolder != null) {
                        // Deleting from the deleted folder removes the item permanently, so the
                        // record is no longer needed.
                        mailItemFromFolder.Delete();
                        this.delete(deleteItemRecord);
                    }
                } catch (System.Exception ex) {
                    BellalioMailAPI.LogInfo("Folder [" + deleteItemRecord.DeleteFolderID + "] does not exist in outlook.");
                    BellalioMailAPI.logException(ex);
                }
            }
        }
    }
}
