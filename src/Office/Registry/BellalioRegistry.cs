/*
 * Reads and writes per-user registry values for the add-in: a one-time check flag and a
 * popout-dialog setting under Software\DalreRen\ZMO, plus Outlook's list of add-ins it must not
 * disable. Every key is opened under HKEY_CURRENT_USER and created when missing.
 */
namespace DrareVio.Office.Registry
{
    using Microsoft.Win32;

    internal class BellalioRegistry
    {
        private static RegistryKey getCurrentUserKey(string hkey, bool writable = false)
        {
            // CreateSubKey is used only when the key is absent, and it returns a writable key
            // whatever the writable argument says.
            return (Registry.CurrentUser.OpenSubKey(hkey, writable) ??
                Registry.CurrentUser.CreateSubKey(hkey));
        }

        private static RegistryKey getCurrentUserKey()
        {
            return getCurrentUserKey("Software\\DalreRen\\ZMO");
        }

        private static RegistryKey getCurrentUserWriteKey()
        {
            return getCurrentUserKey("Software\\DalreRen\\ZMO", true);
        }

        private static RegistryKey getCurrentUserResiliency(string version)
        {
            return getCurrentUserKey("Software\\Microsoft\\Office\\" + version + ".0\\Outlook\\Resiliency\\DoNotDisableAddinList", true);
        }

        public static bool RunOnceCheck()
        {
            RegistryKey subKey = getCurrentUserWriteKey();

            if (subKey == null)
                return false;

            string value = (string)subKey.GetValue("runOnceCheck");

            if (value == null || !value.Equals("true"))
                subKey.SetValue("runOnceCheck", "true");
            subKey.Close();

            // True only when the flag was already "true" before this call; the first call stores
            // it and returns false.
            return (value != null && value.Equals("true"));
        }

        public static void initializeResiliency()
        {
            string outlookVersion = Globals.ThisAddIn.Application.Version;
            // A version such as "16.0.x" gives "16", so the key used lies under
            // Office\16.0\Outlook.
            int index = outlookVersion.IndexOf(".");

            RegistryKey subKey = getCurrentUserResiliency(outlookVersion.Substring(0, index));

            if ((int)(subKey.GetValue("DalreRen.DrareVio") ?? 0) != 1)
                subKey.SetValue("DalreRen.DrareVio", 1, RegistryValueKind.DWord);
            subKey.Close();
        }

        public static bool shouldShowPopoutDialog()
        {
            string value;
            using (RegistryKey subKey = getCurrentUserKey())
                value = (string)subKey.GetValue("showPopoutDialog");

            if (value != null)
                value = value.ToLower();

            // A missing value counts as true; setShowPopoutDialog stores the bool as the text
            // "True" or "False", which the lowercasing makes comparable.
            return ((value == null) ||
                (value == "true"));
        }

        public static void setShowPopoutDialog(bool value)
        {
            using (RegistryKey subKey = getCurrentUserWriteKey())
                subKey.SetValue("showPopoutDialog", value);
        }
    }
}
