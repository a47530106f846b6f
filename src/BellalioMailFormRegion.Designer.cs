namespace DrareVio.Office.FormRegion
{
    [System.ComponentModel.ToolboxItem(false)]
    partial class BellalioMailFormRegion : Microsoft.Office.Tools.Outlook.FormRegionBase
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button SaveCopyButton;
        private System.Windows.Forms.PictureBox pictureBox1;

        public BellalioMailFormRegion(Microsoft.Office.Interop.Outlook.FormRegion formRegion)
            : base(Globals.Factory, formRegion)
        {
            this.InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private static void InitializeManifest(Microsoft.Office.Tools.Outlook.FormRegionManifest manifest)
        {
            manifest.FormRegionType = Microsoft.Office.Tools.Outlook.FormRegionType.Adjoining;
        }

        [Microsoft.Office.Tools.Outlook.FormRegionMessageClassAttribute("IPM.Note.BellalioMailMessage")]
        [Microsoft.Office.Tools.Outlook.FormRegionName("DrareVio.BellalioMailFormRegion")]
        public class BellalioMailFormRegionFactory : Microsoft.Office.Tools.Outlook.IFormRegionFactory
        {
            private void BellalioMailFormRegionFactory_FormRegionInitializing(object sender, Microsoft.Office.Tools.Outlook.FormRegionInitializingEventArgs e)
            {
               
            }
            
            public event Microsoft.Office.Tools.Outlook.FormRegionInitializingEventHandler FormRegionInitializing;
            
            private Microsoft.Office.Tools.Outlook.FormRegionManifest _Manifest;
            
            [System.Diagnostics.DebuggerNonUserCode()]
            public BellalioMailFormRegionFactory()
            {
                this._Manifest = DrareVio.Globals.Factory.CreateFormRegionManifest();
                BellalioMailFormRegion.InitializeManifest(this._Manifest);
                this.FormRegionInitializing += this.BellalioMailFormRegionFactory_FormRegionInitializing;
            }

            [System.Diagnostics.DebuggerNonUserCode()]
            public Microsoft.Office.Tools.Outlook.FormRegionManifest Manifest
            {
                get
                {
                    return this._Manifest;
                }
            }
            
            [System.Diagnostics.DebuggerNonUserCode()]
            Microsoft.Office.Tools.Outlook.IFormRegion Microsoft.Office.Tools.Outlook.IFormRegionFactory.CreateFormRegion(Microsoft.Office.Interop.Outlook.FormRegion formRegion)
            {
                BellalioMailFormRegion form = new BellalioMailFormRegion(formRegion);
                form.Factory = this;
                return form;
            }
            
            [System.Diagnostics.DebuggerNonUserCode()]
            byte[] Microsoft.Office.Tools.Outlook.IFormRegionFactory.GetFormRegionStorage(object outlookItem, Microsoft.Office.Interop.Outlook.OlFormRegionMode formRegionMode, Microsoft.Office.Interop.Outlook.OlFormRegionSize formRegionSize)
            {
                throw new System.NotSupportedException();
            }
            
            [System.Diagnostics.DebuggerNonUserCode()]
            bool Microsoft.Office.Tools.Outlook.IFormRegionFactory.IsDisplayedForItem(object outlookItem, Microsoft.Office.Interop.Outlook.OlFormRegionMode formRegionMode, Microsoft.Office.Interop.Outlook.OlFormRegionSize formRegionSize)
            {
                if ((this.FormRegionInitializing != null))
                {
                    Microsoft.Office.Tools.Outlook.FormRegionInitializingEventArgs cancelArgs = DrareVio.Globals.Factory.CreateFormRegionInitializingEventArgs(outlookItem, formRegionMode, formRegionSize, false);
                    this.FormRegionInitializing(this, cancelArgs);
                    return !(cancelArgs.Cancel);
                }
                else
                {
                    return true;
                }
            }
            
            [System.Diagnostics.DebuggerNonUserCode()]
            Microsoft.Office.Tools.Outlook.FormRegionKindConstants Microsoft.Office.Tools.Outlook.IFormRegionFactory.Kind
            {
                get
                {
                    return Microsoft.Office.Tools.Outlook.FormRegionKindConstants.WindowsForms;
                }
            }
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.SaveCopyButton = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // SaveCopyButton
            // 
            this.SaveCopyButton.BackColor = System.Drawing.SystemColors.InactiveBorder;
            this.SaveCopyButton.Location = new System.Drawing.Point(49, 12);
            this.SaveCopyButton.Name = "SaveCopyButton";
            this.SaveCopyButton.Size = new System.Drawing.Size(186, 23);
            this.SaveCopyButton.TabIndex = 2;
            this.SaveCopyButton.Text = "Save Decrypted Copy";
            this.SaveCopyButton.UseVisualStyleBackColor = false;
            this.SaveCopyButton.Click += new System.EventHandler(this.SaveCopyButton_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::DrareVio.Properties.Resources.BellalioMailButton;
            this.pictureBox1.Location = new System.Drawing.Point(3, 3);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(40, 41);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // BellalioMailFormRegion
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.SaveCopyButton);
            this.Controls.Add(this.pictureBox1);
            this.Name = "BellalioMailFormRegion";
            this.Size = new System.Drawing.Size(247, 45);
            this.FormRegionShowing += new System.EventHandler(this.BellalioMailFormRegion_FormRegionShowing);
            this.FormRegionClosed += new System.EventHandler(this.BellalioMailFormRegion_FormRegionClosed);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
