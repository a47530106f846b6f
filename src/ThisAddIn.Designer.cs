namespace DrareVio
{
    /// <summary>
    /// The add-in's start class: the runtime creates it with its factory, then calls Initialize and
    /// FinishInitialization.
    /// </summary>
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        internal Microsoft.Office.Interop.Outlook.Application Application;

        /// <summary>
        /// The same Application, for classes that have no reference to the add-in.
        /// </summary>
        internal static Microsoft.Office.Interop.Outlook.Application application;

        public ThisAddIn(Microsoft.Office.Tools.Outlook.Factory factory, System.IServiceProvider serviceProvider)
            : base(factory, serviceProvider)
        {
            Globals.Factory = factory;
        }

        protected override void Initialize()
        {
            base.Initialize();
            this.Application = this.GetHostItem<Microsoft.Office.Interop.Outlook.Application>(typeof(Microsoft.Office.Interop.Outlook.Application), "Application");
            application = this.Application;
            Globals.ThisAddIn = this;
        }

        protected override void FinishInitialization()
        {
            this.InternalStartup();
            this.OnStartup();
        }

        /// <summary>
        /// The reply being written in the active explorer's reading pane, or null.
        /// </summary>
        internal static object getActiveInlineMailItem()
        {
            return application.ActiveExplorer().ActiveInlineResponse;
        }
    }

    internal sealed partial class Globals
    {
        private static global::DrareVio.ThisAddIn _ThisAddIn;

        private static global::Microsoft.Office.Tools.Outlook.Factory _factory;

        private static global::DrareVio.ThisRibbonCollection _ThisRibbonCollection;
    }
}
