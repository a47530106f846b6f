namespace DrareVio.Properties
{
    /// <summary>
    /// Strongly typed access to Resources.resx.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("DrareVio.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static global::System.Drawing.Bitmap BellalioMailButton
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("BellalioMailButton", resourceCulture); }
        }

        internal static global::System.Drawing.Bitmap BellalioMailButton2010
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("BellalioMailButton2010", resourceCulture); }
        }

        internal static global::System.Drawing.Bitmap z
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("z", resourceCulture); }
        }
    }
}
