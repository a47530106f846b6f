/*
 * Lays out the designer's controls, then copies the running assembly's product name into the title
 * bar and first label, and its version, company and description into the others; OK closes the
 * form.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace DrareVio
{
    /// <summary>
    /// Shows the add-in's product, version, company and description from its assembly attributes.
    /// </summary>
    partial class AboutBox : Form
    {
        public AboutBox()
        {
            InitializeComponent();
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Each of the three attribute lookups needs its attribute on the assembly: a missing
            // one yields null and the constructor throws.
            string product = ((AssemblyProductAttribute)assembly.GetCustomAttribute(typeof(AssemblyProductAttribute))).Product;
            this.Text = "About " + product;
            this.labelProductName.Text = product;
            this.labelVersion.Text = "Version " + assembly.GetName().Version;
            this.labelCompanyName.Text = ((AssemblyCompanyAttribute)assembly.GetCustomAttribute(typeof(AssemblyCompanyAttribute))).Company;
            this.textBoxDescription.Text = ((AssemblyDescriptionAttribute)assembly.GetCustomAttribute(typeof(AssemblyDescriptionAttribute))).Description;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
