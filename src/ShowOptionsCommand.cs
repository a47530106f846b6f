/*
 * Passes the inherited sessionId to the native options function in BellalioMailDLL.dll, after the
 * inherited setup() has run.
 */
using System.Runtime.InteropServices;

namespace DrareVio
{
    class ShowOptionsCommand : BellalioMailAPI
    {
        /// <summary>
        /// The session id is marshalled as an ANSI char pointer, and the function uses the cdecl
        /// calling convention.
        /// </summary>
        [DllImport("BellalioMailDLL.dll", CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.Cdecl)]
		private static extern void options(string sessionId);

        public static void showOptions()
        {
            setup();
            options(sessionId);
        }
    }
}
