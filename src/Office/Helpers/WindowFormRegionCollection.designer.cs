namespace DrareVio.Office.Helpers
{
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class WindowFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionBase {
        internal global::DrareVio.Office.FormRegion.BellalioMailFormRegion BellalioMailFormRegion 
        {
            get 
            {
                foreach (Microsoft.Office.Tools.Outlook.IFormRegion formRegion in this) 
                {
                    if (formRegion.GetType() == typeof(DrareVio.Office.FormRegion.BellalioMailFormRegion))
                        return (DrareVio.Office.FormRegion.BellalioMailFormRegion)(formRegion);
                }
                return null;
            }
        }
        
        internal global::DrareVio.Office.FormRegion.BellalioMailWrapperFormRegion BellalioMailWrapperFormRegion 
        {
            get 
            {
                foreach (Microsoft.Office.Tools.Outlook.IFormRegion formRegion in this) 
                {
                    if (formRegion.GetType() == typeof(DrareVio.Office.FormRegion.BellalioMailWrapperFormRegion))
                        return (DrareVio.Office.FormRegion.BellalioMailWrapperFormRegion)(formRegion);
                }
                return null;
            }
        }
        
        public WindowFormRegionCollection(System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> formRegions) : 
                base(formRegions) {
        }
    }
}
