/*
 * Wraps the native BellalioMailDLL through P/Invoke. setup opens a session lazily and then reuses
 * its id for every later native call, and shutdown releases it. Public entry points call setup
 * first, then pass sessionId to native functions that read user options, set test credentials or
 * check older installs. Native errors arrive through a callback into nativeError and are rethrown
 * afterwards by throwNativeError. The class also reads an Outlook registry option, turns native
 * string arrays into lists, logs exceptions and checks that a key file exists.
 */
namespace DrareVio
{
    using System;
    using Microsoft.Win32;
    using System.Windows.Forms;
    using System.Collections;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.IO;

    internal class BellalioMailAPI
   {

       /// <summary>
       /// Null until the first setup call; from then on the same id is passed to every native call.
       /// </summary>
       protected static string sessionId = null;

       /// <summary>
       /// Set by errorCallback and cleared both at the start of setup and when throwNativeError
       /// reads it.
       /// </summary>
       private static string nativeError;

       /// <summary>
       /// Codes passed as optionType to the native getOption; each selects one user setting
       /// returned as text.
       /// </summary>
       private const int OPTION_KEY_LOCATION = 0;
       private const int OPTION_ONLY_PLAINTEXT = 1;
       private const int OPTION_ALWAYS_SAVE = 2;
       private const int OPTION_DELETE_AFTER_CLOSE = 3;

       internal static void LogInfo(string message)
       {
           BellalioMailAPI.info(message);
       }



       [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
       private static extern void startSession([MarshalAs(UnmanagedType.LPStr)] StringBuilder Result);
       [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
       private static extern void finishSession(string id);
       [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
       private static extern void beginSetup(string id);
       [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
       protected static extern void addAttachment(string sessionId, string fileName);
       [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
       private static extern void getOption(string sessionId, int optionType, [MarshalAs(UnmanagedType.LPStr)] StringBuilder value);
       
       [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
       public static extern void info(string message);

       [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
       public static extern void logerror(string message);

       private static string getUserOption(int optionType)
       {
           // The native side writes the value into this buffer with a capacity of 150 characters;
           // callers compare the result with the exact text "true", so any other spelling reads as
           // false.
           StringBuilder returnString = new StringBuilder(150);
           getOption(sessionId, optionType, returnString);

           return returnString.ToString();
       }

       protected static bool OptionsPlainTextOnly
       {
           get { return (getUserOption(OPTION_ONLY_PLAINTEXT) == "true"); }
       }

       public static bool AlwaysSaveDecrypted
       {
           get { return getUserOption(OPTION_ALWAYS_SAVE) == "true"; }
       }

       public static bool AlwaysDeleteEncryptedAfterSavingDecrypted
       {
           // The && short-circuits, so the delete option is read from the library only when
           // always-save is on.
           get { return AlwaysSaveDecrypted && getUserOption(OPTION_DELETE_AFTER_CLOSE) == "true"; }
       }



       [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
       private static extern void checkPreviousVersion(string sessionId);

       [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
       private static extern void setTestAddressAndPassword(string sessionId, string emailAddress, string encryptDecrypPassword);

       public delegate void CallBack_ErrorCB([MarshalAs(UnmanagedType.LPStr)] string error);
       public delegate void CallBack_KeyExpirationWarningCB([MarshalAs(UnmanagedType.LPStr)] string emailAddress,
           [MarshalAs(UnmanagedType.LPStr)] string expirationDate);
       public delegate void CallBack_KeyExpiredWarningCB();

       /// <summary>
       /// Recipient, cc and attachment lists come as a count plus a pointer to an array of ANSI
       /// string pointers, the shape extractItems reads.
       /// </summary>
       public delegate void CallBack_MessageCB([MarshalAs(UnmanagedType.LPStr)] string sender,
           int toCount, IntPtr to, int ccCount, IntPtr cc,
           [MarshalAs(UnmanagedType.LPStr)] string subject, int importance,
           [MarshalAs(UnmanagedType.I1)] bool wantsDeliveryReceipt,
           [MarshalAs(UnmanagedType.LPStr)] string plainTextBody,
           [MarshalAs(UnmanagedType.LPStr)] string rtfBody, int attachmentCount,
           IntPtr attachmentPaths, IntPtr attachmentnames);

       //cache these or suffer GC problems
       protected static readonly CallBack_ErrorCB cbError = new CallBack_ErrorCB(errorCallback);
       protected static readonly CallBack_KeyExpirationWarningCB cbExpirationWarningCallback = new CallBack_KeyExpirationWarningCB(keyExpirationWarningCallback);
       protected static readonly CallBack_KeyExpiredWarningCB cbExpiredWarningCallback = new CallBack_KeyExpiredWarningCB(keyExpiredWarningCallback);

       [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
       protected static extern void setMessageProcessedCallback(string sessionId, CallBack_MessageCB cb);
       [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
       protected static extern void setErrorCallback(string sessionId, CallBack_ErrorCB cb);
       [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
       protected static extern void setKeyExpirationWarningCallback(string sessionId, CallBack_KeyExpirationWarningCB cb);
       [DllImport("BellalioMailDLL.dll", CallingConvention = CallingConvention.Cdecl)]
       protected static extern void setKeyExpiredWarningCallback(string sessionId, CallBack_KeyExpiredWarningCB cb);



       protected static void setup()
       {
           LogInfo("BellalioMailAPI::setup() - begin");
           // An error left from an earlier call is dropped, so throwNativeError reports only what
           // this round of native calls produced.
           nativeError = null;

           if (sessionId == null)
           {
               StringBuilder returnString = new StringBuilder(150);
               startSession(returnString);
               sessionId = returnString.ToString();
           }
           // beginSetup runs on every call, not only when the session is first opened.
           beginSetup(sessionId);

           LogInfo("BellalioMailAPI::setup() - end");
       }

       /*
       ** Shuts down Zixmaillib, call when addin is shut down
       */
       public static void shutdown()
       {
           // sessionId is not reset here, so a setup call after shutdown passes the same id to
           // beginSetup.
           if (sessionId != null)
           {
               finishSession(sessionId);
           }
       }

       public static void keyExpirationWarningCallback(string emailAddress, string expirationDate)
       {
           // Email address and expiration date are joined by one space into a single argument
           // string for the helper process.
           BellalioIO.runSigHelper(emailAddress + " " + expirationDate);
       }

       public static void keyExpiredWarningCallback()
       {
           System.Windows.Forms.MessageBox.Show("The BellalioMail key you used has expired. Contact DalreRen Customer Support for additional options.", "BellalioMail", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
       }

       /// <summary>
       /// Keeps the error for throwNativeError: an exception must not unwind through the native
       /// library that invoked this callback.
       /// </summary>
       public static void errorCallback(string error)
       {
           nativeError = "BellalioMail has encountered an error:\n\n" + error;
       }

       /// <summary>
       /// Called once a native call has returned; throws the error it reported, if any.
       /// </summary>
       protected static void throwNativeError()
       {
           string error = nativeError;
           nativeError = null;
           if (error != null)
               throw new Exception(error);
       }

       public static string getKeyLocation()
       {
           setup();
           // setup runs first so the session exists before its id is used to query the option.
           return getUserOption(OPTION_KEY_LOCATION);
       }
                  
       protected static bool isOutlookSetForPlaintext
       {
           get
           {
               bool retVal = false;
               try
               {
                   RegistryKey mailOptions;
                   // Reads the Outlook 12.0 mail options for the current user; if the key is
                   // absent the result stays false.
                   if ((mailOptions = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\12.0\\Outlook\\Options\\Mail")) != null)
                   {
                       using (mailOptions)
                       {
                           // A missing ReadAsPlain value comes back as null and the cast throws;
                           // that, like any non-integer value, is logged by the catch below and
                           // leaves the result false.
                           if ((int)mailOptions.GetValue("ReadAsPlain") == 1)
                               retVal = true;
                       }
                   }
               }
               catch (Exception anException)
               {
                   logException(anException);
               }

               return retVal;
           }
       }

       /// <summary>
       /// Instance field, unlike the rest of the class: each BellalioMailAPI object gets its own
       /// ShowOptionsCommand, built when the object is constructed.
       /// </summary>
       private readonly ShowOptionsCommand _showOptionsCommand = new ShowOptionsCommand();

       public ShowOptionsCommand ShowOptionsCommand
       {
           get { return _showOptionsCommand; }
       }

       public static void setTestAddressAndPassword(string username, string password)
       {
           LogInfo("Setting address and password");
           setup();
           // With three arguments this call binds to the native import, not back to this
           // two-argument wrapper.
           setTestAddressAndPassword(sessionId, username, password);
       }

       public static void checkForPreviousVersions()
       {
           LogInfo("Checking for older versions");
           setup();
           checkPreviousVersion(sessionId);
       }

       protected static ArrayList extractItems(int count, IntPtr array)
       {
           ArrayList toReturn = new ArrayList();

           for (int i = 0; i < count; ++i)
           {
               // Entry i sits i * IntPtr.Size bytes in, so in a 64-bit process a count of 3 reads
               // offsets 0, 8 and 16.
               IntPtr iptr = Marshal.ReadIntPtr(array, i * IntPtr.Size);
               // Null entries are skipped, so the returned list can hold fewer than count strings.
               if (iptr != IntPtr.Zero)
               {
                   string s = Marshal.PtrToStringAnsi(iptr);
                   if (s != null)
                   {
                       toReturn.Add(s);
                   }
               }
           }
           return toReturn;
       }

       public static void logException(Exception anException)
       {
           // Writes type and message, then the stack trace, as two separate log entries.
           BellalioMailAPI.logerror(anException.GetType() + " - " + anException.Message);
           BellalioMailAPI.logerror("STACKTRACE:\n" + anException.StackTrace);
       }

       public static bool keyCheck()
       {
           LogInfo("Checking key");
           bool keyExists = false;
           // getKeyLocation runs setup, so this also starts the native session if needed.
           string path = BellalioMailAPI.getKeyLocation();

           if (Directory.Exists(path))
           {
               // Any file name ending in ".zky" directly in the key folder counts; subfolders are
               // not searched.
               foreach (string filename in Directory.GetFiles(path))
               {
                   if (filename.EndsWith(".zky"))
                   {
                       keyExists = true;
                   }
               }
           }

           // Also reached when the key folder does not exist.
           if (!keyExists)
           {
               MessageBox.Show("No BellalioSignature was detected.  A BellalioSignature is required to send and receive encrypted email messages using BellalioMail.  Click OK to create a new BellalioSignature or to import an existing BellalioSignature.", "BellalioMail", MessageBoxButtons.OK, MessageBoxIcon.Error);
               // Process.Start returns without waiting, so the false returned below reflects the
               // state before the signature manager has run.
               BellalioIO.runSigManager("-O");
           }

           return keyExists;
       }
   }
}
