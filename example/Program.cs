// Does Outlook's part and no more: makes the stand-in Outlook (version from the first argument,
// 16.0.0.0 by default), has the stand-in VSTO runtime create and start the add-in, loads both of
// its ribbons, prints their controls and callbacks, and shuts the add-in down.
using System;
using System.Drawing;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Example
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var outlook = new Outlook.Application();
            outlook.Version = args.Length > 0 ? args[0] : "16.0.0.0";
            AddInLoader loader = AddInLoader.Load(typeof(DrareVio.ThisAddIn), outlook);
            Console.WriteLine("Outlook " + outlook.Version + ": add-in started");
            foreach (string ribbonId in new[] { "Microsoft.Outlook.Explorer", "Microsoft.Outlook.Mail.Compose" })
            {
                Console.WriteLine(ribbonId + ":");
                foreach (RibbonControl control in loader.LoadRibbon(ribbonId))
                {
                    var image = loader.GetImage(control) as Bitmap;
                    Console.WriteLine("  " + control.Id + " \"" + control.Label + "\""
                        + (control.OnAction == null ? "" : " -> " + control.OnAction)
                        + (image == null ? "" : ", image " + image.Width + "x" + image.Height));
                }
            }
            loader.Shutdown();
            Console.WriteLine("add-in shut down");
        }
    }
}
