// Stand-in for what Outlook and the VSTO runtime do with an add-in (not Microsoft's code): create
// it, start it, ask it for its ribbon XML, call the XML's onLoad, onAction and getImage callbacks,
// and shut it down.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    public sealed class AddInLoader
    {
        private readonly OutlookAddInBase addIn;
        private readonly IRibbonExtensibility ribbon;

        private AddInLoader(OutlookAddInBase addIn)
        {
            this.addIn = addIn;
            ribbon = addIn.RequestRibbonExtensibility();
        }

        public static AddInLoader Load(Type addInType, Outlook.Application application)
        {
            var addIn = (OutlookAddInBase)Activator.CreateInstance(addInType, new OutlookFactory(), new HostItems(application));
            addIn.Start();
            return new AddInLoader(addIn);
        }

        /// <summary>The controls of the ribbon XML the add-in gives for ribbonId, after its onLoad
        /// callback has been called.</summary>
        public IList<RibbonControl> LoadRibbon(string ribbonId)
        {
            string xml = ribbon.GetCustomUI(ribbonId);
            if (string.IsNullOrEmpty(xml))
                return new List<RibbonControl>();
            XElement root = XElement.Parse(xml);
            if (root.Attribute("onLoad") != null)
                Call((string)root.Attribute("onLoad"), new RibbonUI());
            // Only elements with an id are returned, and the label comes from the literal label
            // attribute alone; unlike Office, a getLabel callback is never called.
            return root.Descendants().Where(element => element.Attribute("id") != null)
                .Select(element => new RibbonControl((string)element.Attribute("id"), (string)element.Attribute("label"),
                    (string)element.Attribute("onAction"), (string)element.Attribute("getImage"))).ToList();
        }

        public object Click(RibbonControl control)
        {
            return Call(control.OnAction, control);
        }

        public object GetImage(RibbonControl control)
        {
            return control.GetImage == null ? null : Call(control.GetImage, control);
        }

        public void Shutdown()
        {
            addIn.Stop();
        }

        private object Call(string callback, object argument)
        {
            return ribbon.GetType().GetMethod(callback).Invoke(ribbon, new[] { argument });
        }

        private sealed class HostItems : IServiceProvider
        {
            private readonly Outlook.Application application;

            internal HostItems(Outlook.Application application) { this.application = application; }

            public object GetService(Type serviceType)
            {
                // Only Outlook.Application is served; any other host item comes back null.
                return serviceType == typeof(Outlook.Application) ? application : null;
            }
        }

        private sealed class RibbonUI : IRibbonUI
        {
        }
    }

    public sealed class RibbonControl : IRibbonControl
    {
        internal RibbonControl(string id, string label, string onAction, string getImage)
        {
            Id = id;
            Label = label;
            OnAction = onAction;
            GetImage = getImage;
        }

        public string Id { get; private set; }

        public string Label { get; private set; }

        public string OnAction { get; private set; }

        public string GetImage { get; private set; }
    }
}
