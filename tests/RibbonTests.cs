/*
 * Checks the add-in's ribbon definitions against the ribbon callback class, and checks that button
 * images and the form region picture change size with the Outlook version the fixture reports.
 * Both tests share one AddInFixture through the "AddIn" collection, so xUnit runs them one after
 * another. The second test changes the fixture's Version and restores it in a finally block, so
 * later tests still see the default.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DrareVio;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Tests
{
    [Collection("AddIn")]
    public class RibbonTests
    {
        private readonly AddInFixture addIn;

        public RibbonTests(AddInFixture addIn) { this.addIn = addIn; }

        [Fact]
        public void BothRibbonsNameButtonsWhoseCallbacksExist()
        {
            // Only controls that declare an OnAction are compared, and the sequence comparison
            // also checks their order.
            Assert.Equal(new[] { "EncryptButton", "OptionsButton", "BellalioSignaturesButton", "SigLocationButton" },
                addIn.Compose.Where(control => control.OnAction != null).Select(control => control.Id));
            Assert.Equal(new[] { "OptionsButton2", "BellalioSignatureManagerButton", "BellalioSignatureLocationButton", "HelpButton", "AboutButton", "InlineEncryptButton" },
                addIn.Explorer.Where(control => control.OnAction != null).Select(control => control.Id));
            // GetMethod returns null when BellalioMailRibbon has no public method with the
            // callback's name, so a misspelled callback fails here.
            foreach (var control in addIn.Compose.Concat(addIn.Explorer).Where(control => control.OnAction != null))
                Assert.NotNull(typeof(BellalioMailRibbon).GetMethod(control.OnAction));
        }

        [Fact]
        public void ImagesAndRegionPictureFollowTheOutlookVersion()
        {
            var encrypt = addIn.Compose.Single(control => control.Id == "EncryptButton");
            var help = addIn.Explorer.Single(control => control.Id == "HelpButton");
            // Under the default version the images are 32 pixels wide.
            Assert.Equal(32, ((Bitmap)addIn.Loader.GetImage(encrypt)).Width);
            // The inline encrypt button gets no image from GetBellalioImage.
            Assert.Null(new BellalioMailRibbon().GetBellalioImage(addIn.Explorer.Single(control => control.Id == "InlineEncryptButton")));
            addIn.OutlookApp.Version = "14.0.7015.1000";
            try
            {
                Assert.Equal(24, ((Bitmap)addIn.Loader.GetImage(encrypt)).Width);
                Assert.Equal(24, ((Bitmap)addIn.Loader.GetImage(help)).Width);

                // Displaying a received encrypted message gives the active inspector a form region
                // whose picture can be measured.
                addIn.ReceiveEncrypted("Version 14 region", "a.txt", "a").Display();
                var region = Globals.FormRegions[addIn.OutlookApp.ActiveInspector()].BellalioMailFormRegion;
                Assert.Equal(24, ((PictureBox)region.Controls["pictureBox1"]).Image.Width);
            }
            finally
            {
                // Restores the default version even when an assertion above fails.
                addIn.OutlookApp.Version = "16.0.0.0";
            }
        }
    }
}
