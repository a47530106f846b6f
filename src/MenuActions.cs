/*
 * Static handlers for the add-in's menu commands, each handing its action to another class, a
 * message box or a window.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

namespace DrareVio
{
    class MenuActions
    {
        public static void onSigManager()
        {
            BellalioIO.runSigManager(null);
        }

        public static void onKeyLocation()
        {
            MessageBox.Show(BellalioMailAPI.getKeyLocation(), "BellalioSignature Location", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void onOptions() {
            ShowOptionsCommand.showOptions();
        }

        /// <summary>
        /// Builds the help page address from FileMajorPart and FileMinorPart of this assembly's
        /// file version, joined by a dot. Process then opens that address with the default handler.
        /// </summary>
        public static void onHelp()
        {
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            String helpWikiVersion = versionInfo.FileMajorPart + "." + versionInfo.FileMinorPart;
            Process myProcess = new Process();
            myProcess.EnableRaisingEvents = false;
            myProcess.StartInfo.FileName = "http://www.zixhelp.example/us/drarevio/" + helpWikiVersion + "/en/drareviohelp.htm";
            myProcess.Start();
        }

        /// <summary>
        /// Shown modeless, so the call returns at once.
        /// </summary>
        public static void onAbout()
        {
            AboutBox aboutBox = new AboutBox();
            aboutBox.Show();
        }
    }
}
