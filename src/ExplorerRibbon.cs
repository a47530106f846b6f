using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Office.Interop.Outlook;

namespace DrareVio
{
	public partial class ExplorerRibbon : RibbonBase
	{
        public ExplorerRibbon()
            : base(Globals.Factory.GetRibbonFactory())
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void ExplorerRibbon_Load(object sender, RibbonUIEventArgs e)
        {
        }

		private void OptionsButton_Click(object sender, RibbonControlEventArgs e)
		{
            MenuActions.onOptions();
		}

		private void BellalioSignatureManagerButton_Click(object sender, RibbonControlEventArgs e)
		{
            MenuActions.onSigManager();
		}

		private void BellalioSignatureLocationButton_Click(object sender, RibbonControlEventArgs e)
		{
            MenuActions.onKeyLocation();
		}

		private void HelpButton_Click(object sender, RibbonControlEventArgs e)
		{
            MenuActions.onHelp();
		}

		private void AboutButton_Click(object sender, RibbonControlEventArgs e)
		{
            MenuActions.onAbout();
		}
	}

    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "11.0.0.0")]
    internal sealed class ThisRibbonCollection : RibbonCollectionBase
    {
        internal ThisRibbonCollection(RibbonFactory factory)
            : base(factory)
        {
        }

        internal ExplorerRibbon ExplorerRibbon
        {
            get { return this.GetRibbon<ExplorerRibbon>(); }
        }

        internal ThisRibbonCollection this[Inspector inspector]
        {
            get { return this.GetRibbonContextCollection<ThisRibbonCollection>(inspector); }
        }

        internal ThisRibbonCollection this[Explorer explorer]
        {
            get { return this.GetRibbonContextCollection<ThisRibbonCollection>(explorer); }
        }
    }
}
