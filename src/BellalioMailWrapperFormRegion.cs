/*
 * Declares an adjoining Outlook region holding one stretched picture, and the nested factory
 * through which Office finds and builds it. The factory's constructor asks Globals.Factory for a
 * manifest and has the region's static InitializeManifest mark it adjoining. Before each display
 * Outlook calls IsDisplayedForItem, which lets FormRegionInitializing handlers veto the region;
 * CreateFormRegion then builds the region and points it back at its factory. Globals.Factory must
 * already be set when the factory is constructed, which ThisAddIn's constructor does.
 */
namespace DrareVio.Office.FormRegion
{
    /// <summary>
    /// Adjoining region for the sent copies of encrypted messages (IPM.Note.BellalioMailWrapper):
    /// shows the product picture.
    /// </summary>
    [System.ComponentModel.ToolboxItem(false)]
    partial class BellalioMailWrapperFormRegion : Microsoft.Office.Tools.Outlook.FormRegionBase
    {
        private System.Windows.Forms.PictureBox pictureBox1;

        public BellalioMailWrapperFormRegion(Microsoft.Office.Interop.Outlook.FormRegion formRegion)
            : base(Globals.Factory, formRegion)
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Static so the factory's constructor can fill the manifest before any region instance
        /// exists.
        /// </summary>
        private static void InitializeManifest(Microsoft.Office.Tools.Outlook.FormRegionManifest manifest)
        {
            manifest.FormRegionType = Microsoft.Office.Tools.Outlook.FormRegionType.Adjoining;
        }

        /// <summary>
        /// The message-class attribute limits the region to items of exactly that class; the name
        /// attribute identifies the region.
        /// </summary>
        [Microsoft.Office.Tools.Outlook.FormRegionMessageClassAttribute("IPM.Note.BellalioMailWrapper")]
        [Microsoft.Office.Tools.Outlook.FormRegionName("DrareVio.BellalioMailWrapperFormRegion")]
        public class BellalioMailWrapperFormRegionFactory : Microsoft.Office.Tools.Outlook.IFormRegionFactory
        {
            public event Microsoft.Office.Tools.Outlook.FormRegionInitializingEventHandler FormRegionInitializing;

            private Microsoft.Office.Tools.Outlook.FormRegionManifest _Manifest;

            public BellalioMailWrapperFormRegionFactory()
            {
                this._Manifest = DrareVio.Globals.Factory.CreateFormRegionManifest();
                BellalioMailWrapperFormRegion.InitializeManifest(this._Manifest);
            }

            public Microsoft.Office.Tools.Outlook.FormRegionManifest Manifest
            {
                get
                {
                    return this._Manifest;
                }
            }

            Microsoft.Office.Tools.Outlook.IFormRegion Microsoft.Office.Tools.Outlook.IFormRegionFactory.CreateFormRegion(Microsoft.Office.Interop.Outlook.FormRegion formRegion)
            {
                BellalioMailWrapperFormRegion form = new BellalioMailWrapperFormRegion(formRegion);
                form.Factory = this;
                return form;
            }

            /// <summary>
            /// Always throws: the region is built from Windows Forms controls, as Kind declares,
            /// not from stored layout.
            /// </summary>
            byte[] Microsoft.Office.Tools.Outlook.IFormRegionFactory.GetFormRegionStorage(object outlookItem, Microsoft.Office.Interop.Outlook.OlFormRegionMode formRegionMode, Microsoft.Office.Interop.Outlook.OlFormRegionSize formRegionSize)
            {
                throw new System.NotSupportedException();
            }

            /// <summary>
            /// With no handlers the region is always shown. With handlers, all of them share one
            /// args object that starts with Cancel false, so one handler setting Cancel true gives
            /// false and hides the region for this item.
            /// </summary>
            bool Microsoft.Office.Tools.Outlook.IFormRegionFactory.IsDisplayedForItem(object outlookItem, Microsoft.Office.Interop.Outlook.OlFormRegionMode formRegionMode, Microsoft.Office.Interop.Outlook.OlFormRegionSize formRegionSize)
            {
                if ((this.FormRegionInitializing != null))
                {
                    Microsoft.Office.Tools.Outlook.FormRegionInitializingEventArgs cancelArgs = DrareVio.Globals.Factory.CreateFormRegionInitializingEventArgs(outlookItem, formRegionMode, formRegionSize, false);
                    this.FormRegionInitializing(this, cancelArgs);
                    return !(cancelArgs.Cancel);
                }
                return true;
            }

            Microsoft.Office.Tools.Outlook.FormRegionKindConstants Microsoft.Office.Tools.Outlook.IFormRegionFactory.Kind
            {
                get
                {
                    return Microsoft.Office.Tools.Outlook.FormRegionKindConstants.WindowsForms;
                }
            }
        }

        /// <summary>
        /// Places the 40x41 picture at (3,3) in a 247x45 white region, so the picture with its
        /// margin nearly fills the region's height.
        /// </summary>
        private void InitializeComponent()
        {
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::DrareVio.Properties.Resources.BellalioMailButton;
            this.pictureBox1.Location = new System.Drawing.Point(3, 3);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(40, 41);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabStop = false;
            // 
            // BellalioMailWrapperFormRegion
            // 
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.pictureBox1);
            this.Name = "BellalioMailWrapperFormRegion";
            this.Size = new System.Drawing.Size(247, 45);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
