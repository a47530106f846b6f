/*
 * Static file helpers: temporary file names under a "bellalio" folder in the user's temp path,
 * copying, deleting with logging through BellalioMailAPI, and text stored as Windows-1252 bytes.
 * It also starts two helper executables that sit beside the running assembly. The methods share no
 * state; each works only from its arguments and the file system.
 */
namespace DrareVio
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Text;

    internal class BellalioIO
    {
        /// <summary>
        /// Get the name of a file in the DalreRen temporary area.
        /// </summary>
        /// <remarks>
        /// The calling code is charged with deleting the file after it is used.
        /// </remarks>
        /// <returns>
        /// A string with the temp file name.
        /// </returns>
        public static string getTempFile()
        {
            // Only a path is built here and no file is created, so the caller both creates the
            // file and deletes it.
            return BellalioIO.getBellalioTempPath() + BellalioIO.getTempFileName();
        }

        public static string getTempRTFFile()
        {
            string path = BellalioIO.getBellalioTempPath();
            string name = BellalioIO.getTempFileName();
            // GetRandomFileName yields eight characters, a dot and three characters, so cutting
            // the last four removes the dot and the random extension and the eight-character stem
            // gets ".rtf" instead.
            name = name.Substring(0, name.Length - 4) + ".rtf";
            return path + name;
        }

        public static string getTempFileName()
        {
            return Path.GetRandomFileName();
        }

        public static void deleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception anException)
            {
                // Failures, such as a locked or missing folder, are logged instead of thrown.
                BellalioMailAPI.logerror("BellalioIO.deleteFile() there was an exception.");
                BellalioMailAPI.logException(anException);
            }
        }

        public static string getBellalioTempPath()
        {
            string path = Path.GetTempPath();

            path += "bellalio\\";

            // The folder is created on first use, so a returned path names an existing directory.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        public static void copyFile(string from, string to)
        {
            File.Copy(from, to, true);
            // File.Copy carries over the source's attributes, so a read-only source would give a
            // read-only copy; clearing the flag lets later writes to the destination succeed.
            BellalioIO.makeWriteable(to);
        }

        public static void makeWriteable(string fileSpec)
        {
            FileInfo fileInfo = new FileInfo(fileSpec);
            if (fileInfo.IsReadOnly)
            {
                fileInfo.IsReadOnly = false;
            }
        }

        public static void writeFile(string path, string data)
        {
            // Written in Windows-1252, the encoding readFile decodes.
            byte[] bytes = Encoding.GetEncoding("Windows-1252").GetBytes(data.ToCharArray());
            File.WriteAllBytes(path, bytes);
        }

        public static string readFile(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            return Encoding.GetEncoding("Windows-1252").GetString(bytes);
        }
        public static void runSigHelper(string args)
        {
            string path = Assembly.GetExecutingAssembly().CodeBase;
            // Drops characters from the end until the last slash or backslash, leaving the
            // assembly's folder with its trailing separator; with no separator at all the path
            // empties and nothing is started.
            while (path.Length > 0 && !path.EndsWith("\\") && !path.EndsWith("/"))
                path = path.Remove(path.Length - 1);

            if (path.Length > 0)
            {
                path += "BellalioMailHelper.exe";

                if (args != null)
                    Process.Start(path, args);
                else
                    Process.Start(path);
            }
        }

        public static void runSigManager(string args)
        {
            string path = Assembly.GetExecutingAssembly().CodeBase;
            while (path.Length > 0 && !path.EndsWith("\\") && !path.EndsWith("/"))
                path = path.Remove(path.Length - 1);

            if (path.Length > 0)
            {
                path += "BellalioSignature.exe";

                if (args != null)
                    Process.Start(path, args);
                else
                    Process.Start(path);
            }
        }
    }
}
