/*
 * Exercises the ribbon buttons other than encryption: Options, the key location, the
 * shell-launched helper and help, the About window and the pop-out for inline responses. Each test
 * clicks a control through the loader and checks the file, dialog, window or registry value that
 * results; the pop-out test resets its registry flag in finally.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DrareVio;
using DrareVio.Office.Registry;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Tests
{
    [Collection("AddIn")]
    public class MenuTests
    {
        private readonly AddInFixture addIn;

        public MenuTests(AddInFixture addIn) { this.addIn = addIn; }

        [Fact]
        public void OptionsShowsTheOptionsFileWrittenWithItsDefaults()
        {
            // With the options file deleted, clicking Options must write it with the key folder
            // and every flag false, in this order.
            AddInFixture.WriteOptions(null);
            addIn.Click(addIn.Compose, "OptionsButton");
            Assert.Equal("keyLocation=" + AddInFixture.KeyFolder + "\nplainTextOnly=false\nalwaysSave=false\ndeleteAfterClose=false\n",
                File.ReadAllText(Path.Combine(AddInFixture.BellalioHome, "options")));
        }

        [Fact]
        public void SignatureLocationShowsTheKeyFolder()
        {
            // Exactly one dialog appears, and its text is the key folder path.
            Assert.Equal(new[] { AddInFixture.KeyFolder }, AddInFixture.Dialogs(() => addIn.Click(addIn.Explorer, "BellalioSignatureLocationButton")));
        }

        [Fact]
        public void SignatureManagerAndHelpAreHandedToTheShell()
        {
            // Mono has no shell to open BellalioSignature.exe beside the add-in or the help URL.
            foreach (string button in new[] { "BellalioSignatureManagerButton", "HelpButton" })
                Assert.IsType<Win32Exception>(Assert.Throws<TargetInvocationException>(() => addIn.Click(addIn.Explorer, button)).InnerException);
        }

        [Fact]
        public void AboutShowsTheAssemblysProductVersionCompanyAndDescription()
        {
            addIn.Click(addIn.Explorer, "AboutButton");
            // The About window is found among the open forms after the click returns and is
            // disposed by the using block.
            using (Form about = Application.OpenForms.OfType<AboutBox>().Single())
            {
                Assert.Equal("DrareVio", about.Controls["labelProductName"].Text);
                Assert.Equal("Version 1.0.0.0", about.Controls["labelVersion"].Text);
                Assert.Equal("DalreRen", about.Controls["labelCompanyName"].Text);
                Assert.Contains("encrypts outgoing mail", about.Controls["textBoxDescription"].Text);
            }

            // The designer ribbon's About button shows the same window and leaves an open message be.
            var open = addIn.NewDraft("About " + Guid.NewGuid(), new[] { "ann@example.com" });
            open.Display();
            // The handler is called by reflection on a fresh ExplorerRibbon with null sender and
            // arguments. It returns while the About window is still open, so that window is
            // disposed directly, and the displayed draft must remain the active inspector's item.
            typeof(ExplorerRibbon).GetMethod("AboutButton_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new ExplorerRibbon(), new object[] { null, null });
            Application.OpenForms.OfType<AboutBox>().Single().Dispose();
            Assert.Same(open, addIn.OutlookApp.ActiveInspector().CurrentItem);
            addIn.OutlookApp.ActiveInspector().Window.Close();
        }

        [Fact]
        public void InlinePopOutIsCancelledOpenedOrAlwaysOpened()
        {
            var reply = addIn.NewDraft("Inline " + Guid.NewGuid(), new[] { "ann@example.com" });
            // The reply is made the explorer's inline response; poppedOut is true once an
            // inspector shows it.
            addIn.OutlookApp.ActiveExplorer().ActiveInlineResponse = reply;
            Func<bool> poppedOut = () =>
            {
                Outlook.Inspector active = addIn.OutlookApp.ActiveInspector();
                return active != null && active.CurrentItem == reply;
            };
            try
            {
                // Cancel keeps the reply inline; OK pops it out and leaves the dialog enabled in
                // the registry.
                Assert.Equal(new[] { "BellalioMail for Outlook" }, AddInFixture.Dialogs(() => addIn.Click(addIn.Explorer, "InlineEncryptButton"),
                    form => ((Button)form.Controls["btnCancel"]).PerformClick()));
                Assert.False(poppedOut());

                AddInFixture.Dialogs(() => addIn.Click(addIn.Explorer, "InlineEncryptButton"), form => ((Button)form.Controls["btnOk"]).PerformClick());
                Assert.True(poppedOut());
                Assert.True(BellalioRegistry.shouldShowPopoutDialog());
                addIn.OutlookApp.ActiveInspector().Window.Close();

                // Choosing rbHideFuture before OK pops the reply out and stops later clicks from
                // showing the dialog at all.
                AddInFixture.Dialogs(() => addIn.Click(addIn.Explorer, "InlineEncryptButton"), form =>
                {
                    ((RadioButton)form.Controls["rbHideFuture"]).Checked = true;
                    ((Button)form.Controls["btnOk"]).PerformClick();
                });
                Assert.True(poppedOut());
                addIn.OutlookApp.ActiveInspector().Window.Close();
                Assert.Empty(AddInFixture.Dialogs(() => addIn.Click(addIn.Explorer, "InlineEncryptButton")));
                Assert.True(poppedOut());
            }
            finally
            {
                // The dialog is turned back on even after a failure, so later runs start with it
                // shown.
                BellalioRegistry.setShowPopoutDialog(true);
            }
        }
    }
}
