// Stand-in plumbing for the Office stand-ins (not Microsoft's code). The add-in releases every
// Outlook object with Marshal.ReleaseComObject, which Mono refuses for plain managed objects, so
// every stand-in object is a COM object to Mono: a class deriving from a member-less [ComImport]
// class whose static constructor registers an object creation callback.
// Inside such an object "this" is not the reference its callers hold: Self is that reference,
// set by the creator through Own(). Outside it, reach members by plain member access: fields and
// "?." (which the compiler turns into a direct call) bypass the proxy and read nothing useful.
using System;
using System.Runtime.InteropServices;

namespace OfficeStandIn
{
    [ComImport, Guid("3F1C9B52-7A4E-4D6B-8E21-5C0A9D7F3B16")]
    public class ComStandInRoot
    {
    }

    public abstract class ComStandIn : ComStandInRoot
    {
        static ComStandIn()
        {
            // Mono prints an "out of sync" notice on stdout at the first construction of such an
            // object; the probe below takes that first construction with stdout pointed elsewhere.
            int saved = dup(1);
            int devNull = open("/dev/null", 1);
            dup2(devNull, 1);
            new Probe();
            fflush(IntPtr.Zero);
            dup2(saved, 1);
            close(devNull);
            close(saved);
        }

        internal object Self { get; set; }

        internal static T Own<T>(T standIn) where T : ComStandIn
        {
            standIn.Self = standIn;
            return standIn;
        }

        protected static IntPtr NewUnknown(IntPtr outer)
        {
            return Marshal.GetIUnknownForObject(new object());
        }

        private sealed class Probe : ComStandIn
        {
            static Probe() { ExtensibleClassFactory.RegisterObjectCreationCallback(NewUnknown); }
        }

        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int fd2);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int fflush(IntPtr stream);
    }
}
