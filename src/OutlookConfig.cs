/*
 * Reads and writes Outlook's DisableReadingPaneCompose registry value under the current user, in
 * the Office key for the running Outlook major version.
 */
using System;
using Microsoft.Win32;

namespace DrareVio
{
	class OutlookConfig
	{
		private const string OfficePath = "Software\\Microsoft\\Office\\";
		private const string OutlookMsgPath = @".0\Outlook\Message";
		private const string DisableReadingPaneCompose = "DisableReadingPaneCompose";
		private static string olVersion;

		/// <summary>
		/// Reads true only when the value exists and is nonzero; a missing key or value reads as
		/// false. The setter writes 1 or 0 only when the key already exists and never creates it.
		/// </summary>
		public static bool OpenRepliesAndForwardsInNewWindow
		{
			get {
				string key = OfficePath + getOlVersion() + OutlookMsgPath;
				using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(key))
					return getRegistryValueAsBoolean(regKey, DisableReadingPaneCompose);
			}
			set {
				string key = OfficePath + getOlVersion() + OutlookMsgPath;
				RegistryKey regKey = Registry.CurrentUser.OpenSubKey(key, true);
				if (regKey != null) {
					regKey.SetValue(DisableReadingPaneCompose, value ? 1 : 0);
					regKey.Close();
				}
			}
		}

		/// <summary>
		/// Keeps the text before the first period of Application.Version and caches it, so the key
		/// path becomes Office\&lt;major&gt;.0\Outlook\Message.
		/// </summary>
		private static string getOlVersion() {
			if (String.IsNullOrEmpty(olVersion)) {
				string version = Globals.ThisAddIn.Application.Version;
				int periodIndex = version.IndexOf(".");
				olVersion = version.Substring(0, periodIndex);
			}
			return olVersion;
		}

		/// <summary>
		/// The stored value is cast to int, so it must be a DWORD-style entry.
		/// </summary>
		private static bool getRegistryValueAsBoolean(RegistryKey key, string valueName) {
			bool retVal = false;
			if (key != null) {
				object keyValue = key.GetValue(valueName);
				if (keyValue != null) {
					retVal = (int)keyValue != 0;
				}
			}
			return retVal;
		}
	}
}
