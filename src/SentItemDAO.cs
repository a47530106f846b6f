/*
 * Stores copies of sent attachments on disk so they can be recovered later. Each record lives in a
 * folder named by its GUID inside Data, holding the attachment copy and a message.properties file.
 * archive moves that folder to Archive, and lookups move any folder found incomplete to Rejected.
 * Public operations are synchronized on the instance, and getInstance hands out one shared object
 * rooted under local application data.
 */
namespace DrareVio
{
    using System;

    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Collections.Generic;

    public class SentItemDAO
    {
        /// <summary>
        /// Created lazily by getInstance at the default location; the constructor can also be
        /// called directly for another root.
        /// </summary>
        private static SentItemDAO instance;

        private readonly DirectoryInfo rootDir;
        private readonly DirectoryInfo archiveDir;
        private readonly DirectoryInfo dataDir;
        private readonly DirectoryInfo corruptedDir;

        public static SentItemDAO getInstance()
        {
            if (instance == null)
            {
                instance = new SentItemDAO(getDefaultLocation());
            }

            return instance;
        }

        public SentItemDAO(string aLocation)
        {
            rootDir = new DirectoryInfo(aLocation);
            // CreateSubdirectory already creates each folder, and Create on an existing directory
            // does nothing, so building over an existing store keeps its contents.
            rootDir.Create();
            archiveDir = rootDir.CreateSubdirectory("Archive");
            archiveDir.Create();
            dataDir = rootDir.CreateSubdirectory("Data");
            dataDir.Create();
            corruptedDir = rootDir.CreateSubdirectory("Rejected");
            corruptedDir.Create();
        }

        public string generateGUID()
        {
            return Guid.NewGuid().ToString();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void insert(SentItemRecord aRecord)
        {
            validateRecordForInsert(aRecord);
            // Validation runs first, so a record without a folder id, a GUID or an existing source
            // file writes nothing to disk.
            saveRecord(aRecord);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void delete(SentItemRecord aRecord)
        {
            validateRecordForDelete(aRecord);
            // A record not in Data makes Delete throw; that is logged and the Archive copy is
            // tried instead, where a failure is only logged.
            if (tryDeleteFromDataDirectory(aRecord))
            {
                return;
            }

            tryDeleteFromArchive(aRecord);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<SentItemRecord> getAll()
        {
            List<SentItemRecord> records = new List<SentItemRecord>();
            // Each subfolder name is taken as a GUID; folders that fail the lookup are left out of
            // the list and moved to Rejected.
            foreach (DirectoryInfo directory in dataDir.EnumerateDirectories())
            {
                string guid = directory.Name;
                // Passing dataDir means an incomplete folder found here is moved from Data to
                // Rejected.
                SentItemRecord record = lookupRecord(guid, dataDir);
                if (record != null)
                    records.Add(record);
            }

            return records;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public SentItemRecord get(string aBellalioGUID)
        {
            return lookupRecord(aBellalioGUID, dataDir);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public SentItemRecord getFromArchive(string aBellalioGUID)
        {
            // Archive lookups apply the same checks, so a broken archived folder also moves to
            // Rejected.
            return lookupRecord(aBellalioGUID, archiveDir);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void archive(SentItemRecord aRecord)
        {
            moveToArchive(aRecord.BellalioGUID);
            // StorageLocation is set to the Archive path even when no Data folder existed to move.
            aRecord.StorageLocation = archiveDir.FullName + "\\" + aRecord.BellalioGUID + "\\" + aRecord.AttachmentName;
        }

        private void moveToArchive(string aBellalioGuid)
        {
            moveTo(aBellalioGuid, dataDir, archiveDir);
        }

        private void moveToCorrupted(string aBellalioGuid, DirectoryInfo aSourceDir)
        {
            moveTo(aBellalioGuid, aSourceDir, corruptedDir);
        }

        private void moveTo(string aBellalioGUID, DirectoryInfo aSourceDir, DirectoryInfo aDestinationDir)
        {
            DirectoryInfo guidFolder = new DirectoryInfo(aSourceDir.FullName + "\\" + aBellalioGUID);

            if (guidFolder.Exists)
            {
                // Throws if the destination already holds a folder with this GUID; a missing
                // source folder is skipped without error.
                guidFolder.MoveTo(aDestinationDir.FullName + "\\" + aBellalioGUID);
            }
        }

        private void validateRecordForInsert(SentItemRecord aRecord)
        {
            if (aRecord == null)
            {
                throw new Exception("Cannot save null record");
            }

            if (string.IsNullOrWhiteSpace(aRecord.SentFolderId))
            {
                throw new Exception("Cannot save record without a sent folder id");
            }

            if (string.IsNullOrWhiteSpace(aRecord.BellalioGUID))
            {
                throw new Exception("Cannot save record without a bellalio guid");
            }

            // AttachmentName is not checked here; lookupRecord only recognises files matching
            // *.bellalio, so a record stored under another extension is moved to Rejected on its
            // next lookup.
            if (!File.Exists(aRecord.OriginalLocation))
            {
                throw new Exception("Cannot save record without an existing attachment");
            }
        }

        private void validateRecordForDelete(SentItemRecord aRecord)
        {
            if (aRecord == null)
            {
                throw new Exception("Cannot delete null record");
            }

            if (string.IsNullOrWhiteSpace(aRecord.BellalioGUID))
            {
                throw new Exception("Cannot delete record without a bellalio guid");
            }
        }

        public static string getDefaultLocation()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Bellalio\\BellalioMail\\RecoveryDatabase";
        }

        private void saveRecord(SentItemRecord aRecord)
        {
            DirectoryInfo guidFolder = dataDir.CreateSubdirectory(aRecord.BellalioGUID);
            string attachmentLocation = guidFolder.FullName + "\\" + aRecord.AttachmentName;
            // Copy without overwrite throws if the GUID folder already holds a file of this name,
            // leaving the record's StorageLocation unset.
            File.Copy(aRecord.OriginalLocation, attachmentLocation);
            aRecord.StorageLocation = attachmentLocation;

            FileInfo properties = new FileInfo(guidFolder.FullName + "\\" + "message.properties");
            using (StreamWriter propertiesWriter = properties.CreateText())
            {
                // Line order is the file format: folder id, GUID, To, Cc; lookupRecord reads them
                // back in this order.
                propertiesWriter.WriteLine(aRecord.SentFolderId);
                propertiesWriter.WriteLine(aRecord.BellalioGUID);
                // A null To or Cc writes an empty line, read back as an empty string.
                propertiesWriter.WriteLine(aRecord.To);
                propertiesWriter.WriteLine(aRecord.Cc);
            }
        }

        private void tryDeleteFromArchive(SentItemRecord aRecord)
        {
            try
            {
                DirectoryInfo archive = new DirectoryInfo(archiveDir.FullName + "\\" + aRecord.BellalioGUID);
                // Recursive delete, so the attachment and the properties file go with the folder.
                archive.Delete(true);
            }
            catch (Exception e)
            {
                BellalioMailAPI.logerror("Exception thrown during guid directory delete from archive.");
                BellalioMailAPI.logException(e);
            }
        }

        private bool tryDeleteFromDataDirectory(SentItemRecord aRecord)
        {
            try
            {
                DirectoryInfo dataDirToDelete = new DirectoryInfo(dataDir.FullName + "\\" + aRecord.BellalioGUID);
                dataDirToDelete.Delete(true);
                return true;

            }
            catch (Exception e)
            {
                BellalioMailAPI.logerror("Exception thrown during guid directory delete, trying archive.");
                BellalioMailAPI.logException(e);
            }

            // Reached only when the Data delete threw.
            return false;
        }

        private SentItemRecord lookupRecord(string aBellalioGUID, DirectoryInfo aDirectory)
        {
            // Blank or whitespace GUIDs return null without touching the disk.
            if (string.IsNullOrWhiteSpace(aBellalioGUID))
            {
                return null;
            }

            DirectoryInfo guidFolder = new DirectoryInfo(aDirectory.FullName + "\\" + aBellalioGUID);
            if (guidFolder.Exists)
            {
                // Any file ending in .properties satisfies the first check, and at least one
                // .bellalio file the second; failing either sends the folder to Rejected.
                if (propertiesMissing(guidFolder) ||
                    attachmentMissing(guidFolder))
                {
                    moveToCorrupted(aBellalioGUID, aDirectory);
                    return null;
                }

                SentItemRecord record = new SentItemRecord();
                FileInfo message = new FileInfo(guidFolder.FullName + "\\message.properties");
                using (StreamReader reader = message.OpenText())
                {
                    record.SentFolderId = reader.ReadLine();
                    // The GUID is taken from the folder name instead of this line.
                    reader.ReadLine(); // skip the bellalio gui
                    record.To = reader.ReadLine();
                    // ReadLine returns null past the end, so a file with only two lines gives null
                    // To and Cc instead of failing.
                    record.Cc = reader.ReadLine();
                    record.BellalioGUID = aBellalioGUID;
                    record.AttachmentName = findAttachmentName(guidFolder);
                    record.StorageLocation = guidFolder.FullName + "\\" + record.AttachmentName;
                }

                // Only a blank folder id makes the record incomplete; empty To and Cc are
                // accepted.
                if (recordIsIncomplete(record))
                {
                    moveToCorrupted(aBellalioGUID, aDirectory);
                    return null;
                }

                return record;
            }
            // A GUID with no folder in the given directory returns null and moves nothing.
            return null;
        }

        private bool attachmentMissing(DirectoryInfo guidFolder)
        {
            return guidFolder.GetFiles("*.bellalio").Length == 0;
        }

        private bool propertiesMissing(DirectoryInfo guidFolder)
        {
            return guidFolder.GetFiles("*.properties").Length == 0;
        }

        private bool recordIsIncomplete(SentItemRecord aRecord)
        {
            return string.IsNullOrWhiteSpace(aRecord.SentFolderId);
        }

        private string findAttachmentName(DirectoryInfo guidFolder)
        {
            // Reached from lookupRecord only after attachmentMissing has passed, so these throws
            // are not expected on that path.
            if (guidFolder == null || !guidFolder.Exists)
            {
                throw new Exception("cannot find bellalio attachment if guidFolder doesn't exist");
            }

            FileInfo[] attachments = guidFolder.GetFiles("*.bellalio");

            if (attachments.Length < 1)
            {
                throw new Exception("cannot find bellalio attachment in directory: " + guidFolder.FullName);
            }

            // With several .bellalio files the first one returned by GetFiles is used.
            return attachments[0].Name;
        }

    }
}
