namespace DrareVio
{
    partial class PopoutFromInlineDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblMessage = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.rbContinue = new System.Windows.Forms.RadioButton();
            this.rbHideFuture = new System.Windows.Forms.RadioButton();
            this.lblImage = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            this.lblMessage.AutoSize = true;
            this.lblMessage.Location = new System.Drawing.Point(53, 14);
            this.lblMessage.MaximumSize = new System.Drawing.Size(320, 100);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(279, 26);
            this.lblMessage.TabIndex = 0;
            this.lblMessage.Text = "In order to send an encrypted message using BellalioMail, the message must be sent fro" +
    "m a separate window. ";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(291, 122);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOk
            // 
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(210, 122);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 4;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // rbContinue
            // 
            this.rbContinue.AutoSize = true;
            this.rbContinue.Checked = true;
            this.rbContinue.Location = new System.Drawing.Point(57, 60);
            this.rbContinue.Name = "rbContinue";
            this.rbContinue.Size = new System.Drawing.Size(197, 17);
            this.rbContinue.TabIndex = 5;
            this.rbContinue.TabStop = true;
            this.rbContinue.Text = "Open this message in a new window";
            this.rbContinue.UseVisualStyleBackColor = true;
            // 
            // rbHideFuture
            // 
            this.rbHideFuture.AutoSize = true;
            this.rbHideFuture.Location = new System.Drawing.Point(57, 84);
            this.rbHideFuture.Name = "rbHideFuture";
            this.rbHideFuture.Size = new System.Drawing.Size(167, 17);
            this.rbHideFuture.TabIndex = 6;
            this.rbHideFuture.Text = "Always open in a new window";
            this.rbHideFuture.UseVisualStyleBackColor = true;
            // 
            // lblImage
            // 
            this.lblImage.Image = global::DrareVio.Properties.Resources.z;
            this.lblImage.Location = new System.Drawing.Point(12, 13);
            this.lblImage.MaximumSize = new System.Drawing.Size(50, 50);
            this.lblImage.Name = "lblImage";
            this.lblImage.Size = new System.Drawing.Size(30, 30);
            this.lblImage.TabIndex = 7;
            // 
            // PopoutFromInlineDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(378, 157);
            this.Controls.Add(this.lblImage);
            this.Controls.Add(this.rbHideFuture);
            this.Controls.Add(this.rbContinue);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.lblMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PopoutFromInlineDialog";
            this.Text = "BellalioMail for Outlook";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.RadioButton rbContinue;
        private System.Windows.Forms.RadioButton rbHideFuture;
        private System.Windows.Forms.Label lblImage;
    }
}
