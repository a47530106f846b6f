// Stand-in for the Office ribbon interfaces (Microsoft.Office.Core) and the VSTO runtime's add-in,
// ribbon and form region types (Microsoft.Office.Tools*), not Microsoft's code. Only the members
// the add-in calls, plus what the loader (AddInLoader) and the stand-in inspector use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Ribbon;
using OutlookObjects = Microsoft.Office.Interop.Outlook;

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }
}

namespace Microsoft.Office.Tools
{
    public interface Factory
    {
        RibbonFactory GetRibbonFactory();
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    /// <summary>Keeps the designer ribbons made through it.</summary>
    public class RibbonFactory
    {
        internal readonly List<RibbonBase> Ribbons = new List<RibbonBase>();
    }

    public class RibbonBase : Component
    {
        protected RibbonBase(RibbonFactory factory)
        {
            factory.Ribbons.Add(this);
        }
    }

    public class RibbonCollectionBase
    {
        private readonly RibbonFactory factory;

        protected RibbonCollectionBase(RibbonFactory factory) { this.factory = factory; }

        protected T GetRibbon<T>() where T : RibbonBase
        {
            return factory.Ribbons.OfType<T>().FirstOrDefault();
        }

        /// <summary>The stand-in's windows all share one set of ribbons.</summary>
        protected T GetRibbonContextCollection<T>(object context) where T : RibbonCollectionBase
        {
            return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { factory }, null);
        }
    }

    public class RibbonUIEventArgs : EventArgs
    {
    }

    public class RibbonControlEventArgs : EventArgs
    {
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    public interface Factory : Microsoft.Office.Tools.Factory
    {
        FormRegionManifest CreateFormRegionManifest();

        FormRegionInitializingEventArgs CreateFormRegionInitializingEventArgs(object outlookItem, OutlookObjects.OlFormRegionMode formRegionMode, OutlookObjects.OlFormRegionSize formRegionSize, bool cancel);
    }

    internal sealed class OutlookFactory : Factory
    {
        private readonly RibbonFactory ribbonFactory = new RibbonFactory();

        public RibbonFactory GetRibbonFactory() { return ribbonFactory; }

        public FormRegionManifest CreateFormRegionManifest() { return new FormRegionManifest(); }

        public FormRegionInitializingEventArgs CreateFormRegionInitializingEventArgs(object outlookItem, OutlookObjects.OlFormRegionMode formRegionMode, OutlookObjects.OlFormRegionSize formRegionSize, bool cancel)
        {
            // Only the cancel flag is kept, so these arguments carry no OutlookItem, mode or size,
            // all of which the runtime's arguments expose.
            return new FormRegionInitializingEventArgs(cancel);
        }
    }

    public enum FormRegionType { Adjoining }

    public enum FormRegionKindConstants { WindowsForms }

    public class FormRegionManifest
    {
        public FormRegionType FormRegionType { get; set; }
    }

    public class FormRegionInitializingEventArgs : CancelEventArgs
    {
        internal FormRegionInitializingEventArgs(bool cancel) : base(cancel)
        {
        }
    }

    public delegate void FormRegionInitializingEventHandler(object sender, FormRegionInitializingEventArgs e);

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class FormRegionMessageClassAttribute : Attribute
    {
        public FormRegionMessageClassAttribute(string messageClass) { MessageClass = messageClass; }

        public string MessageClass { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FormRegionNameAttribute : Attribute
    {
        public FormRegionNameAttribute(string name)
        {
        }
    }

    public interface IFormRegion
    {
    }

    public interface IFormRegionFactory
    {
        event FormRegionInitializingEventHandler FormRegionInitializing;

        FormRegionManifest Manifest { get; }

        FormRegionKindConstants Kind { get; }

        IFormRegion CreateFormRegion(OutlookObjects.FormRegion formRegion);

        byte[] GetFormRegionStorage(object outlookItem, OutlookObjects.OlFormRegionMode formRegionMode, OutlookObjects.OlFormRegionSize formRegionSize);

        bool IsDisplayedForItem(object outlookItem, OutlookObjects.OlFormRegionMode formRegionMode, OutlookObjects.OlFormRegionSize formRegionSize);
    }

    public class FormRegionBase : UserControl, IFormRegion
    {
        private readonly OutlookObjects.FormRegion formRegion;

        public FormRegionBase(Factory factory, OutlookObjects.FormRegion formRegion)
        {
            this.formRegion = formRegion;
        }

        public event EventHandler FormRegionShowing;

        public event EventHandler FormRegionClosed;

        public IFormRegionFactory Factory { get; set; }

        public object OutlookItem { get { return formRegion.Item; } }

        internal void OnShowing()
        {
            if (FormRegionShowing != null)
                FormRegionShowing(this, EventArgs.Empty);
        }

        internal void OnClosed()
        {
            if (FormRegionClosed != null)
                FormRegionClosed(this, EventArgs.Empty);
        }
    }

    public class FormRegionCollectionBase : IEnumerable<IFormRegion>
    {
        private readonly IList<IFormRegion> formRegions;

        public FormRegionCollectionBase(IList<IFormRegion> formRegions) { this.formRegions = formRegions; }

        public IEnumerator<IFormRegion> GetEnumerator() { return formRegions.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class OutlookAddInBase
    {
        private readonly IServiceProvider serviceProvider;
        private readonly List<IFormRegionFactory> formRegionFactories = new List<IFormRegionFactory>();
        private readonly List<KeyValuePair<object, FormRegionBase>> formRegions = new List<KeyValuePair<object, FormRegionBase>>();

        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        /// <summary>The add-in whose form regions the stand-in inspectors show.</summary>
        internal static OutlookAddInBase Loaded { get; private set; }

        public event EventHandler Startup;

        public event EventHandler Shutdown;

        protected T GetHostItem<T>(Type type, string primaryCookie)
        {
            return (T)serviceProvider.GetService(type);
        }

        protected virtual void Initialize()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnStartup()
        {
            if (Startup != null)
                Startup(this, EventArgs.Empty);
        }

        protected virtual void OnShutdown()
        {
            if (Shutdown != null)
                Shutdown(this, EventArgs.Empty);
        }

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        public IList<IFormRegion> GetFormRegions()
        {
            return formRegions.Select(pair => (IFormRegion)pair.Value).ToList();
        }

        public FormRegionCollectionBase GetFormRegions(object windowContext, Type formRegionCollectionType)
        {
            IList<IFormRegion> shown = formRegions.Where(pair => ReferenceEquals(pair.Key, windowContext)).Select(pair => (IFormRegion)pair.Value).ToList();
            return (FormRegionCollectionBase)Activator.CreateInstance(formRegionCollectionType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { shown }, null);
        }

        /// <summary>What Outlook and the runtime do when the add-in loads: initialize it, make the
        /// factories of its form regions (those with a message class), then start it.</summary>
        internal void Start()
        {
            Initialize();
            foreach (Type type in GetType().Assembly.GetTypes())
                if (typeof(IFormRegionFactory).IsAssignableFrom(type) && type.IsDefined(typeof(FormRegionMessageClassAttribute), false))
                    formRegionFactories.Add((IFormRegionFactory)Activator.CreateInstance(type));
            Loaded = this;
            FinishInitialization();
        }

        internal IRibbonExtensibility RequestRibbonExtensibility()
        {
            return CreateRibbonExtensibilityObject();
        }

        internal void Stop()
        {
            OnShutdown();
            Loaded = null;
        }

        internal List<FormRegionBase> OpenFormRegions(object inspector, OutlookObjects.MailItem item)
        {
            var opened = new List<FormRegionBase>();
            foreach (IFormRegionFactory factory in formRegionFactories)
            {
                bool forItem = factory.GetType().GetCustomAttributes(typeof(FormRegionMessageClassAttribute), false)
                    .Any(attribute => string.Equals(((FormRegionMessageClassAttribute)attribute).MessageClass, item.MessageClass, StringComparison.OrdinalIgnoreCase));
                // Only adjoining regions in read mode are opened here, whereas Outlook can also
                // show other region types and regions in compose mode.
                if (!forItem || factory.Manifest.FormRegionType != FormRegionType.Adjoining
                    || !factory.IsDisplayedForItem(item, OutlookObjects.OlFormRegionMode.olFormRegionRead, OutlookObjects.OlFormRegionSize.olFormRegionTypeAdjoining))
                    continue;
                var region = (FormRegionBase)factory.CreateFormRegion(new OutlookObjects.FormRegion(item));
                formRegions.Add(new KeyValuePair<object, FormRegionBase>(inspector, region));
                opened.Add(region);
            }
            return opened;
        }

        internal void CloseFormRegions(object inspector)
        {
            foreach (var pair in formRegions.Where(pair => ReferenceEquals(pair.Key, inspector)).ToList())
            {
                formRegions.Remove(pair);
                pair.Value.OnClosed();
            }
        }
    }
}
