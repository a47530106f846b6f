/*
 * Holds add-in-wide static references. The add-in instance and the Outlook factory are each set
 * once, and the ribbon and form-region collections are built lazily from them on first read. So
 * ThisAddIn and Factory must be assigned before Ribbons or FormRegions is first read.
 */
namespace DrareVio
{
    using System;
    using System.Diagnostics;
    using System.Windows.Forms;
    using Microsoft.VisualStudio.Tools.Applications.Runtime;
    using Microsoft.Office.Tools.Outlook;
    using DrareVio.Office.Helpers;
    
    
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "11.0.0.0")]
    internal sealed partial class Globals
    {
        
        /// <summary>
        /// The private constructor keeps the class from being instantiated, since every member is
        /// static.
        /// </summary>
        private Globals()
        {
        }

        internal static global::DrareVio.ThisAddIn ThisAddIn
        {
            get
            {
                return _ThisAddIn;
            }
            // Write-once: once a non-null value is stored, any further assignment throws
            // NotSupportedException. An earlier null assignment leaves the field open.
            set
            {
                if ((_ThisAddIn == null))
                {
                    _ThisAddIn = value;
                }
                else
                {
                    throw new System.NotSupportedException();
                }
            }
        }

        internal static global::Microsoft.Office.Tools.Outlook.Factory Factory
        {
            get
            {
                return _factory;
            }
            // Same write-once rule as ThisAddIn.
            set
            {
                if ((_factory == null))
                {
                    _factory = value;
                }
                else
                {
                    throw new System.NotSupportedException();
                }
            }
        }

        internal static global::DrareVio.ThisRibbonCollection Ribbons
        {
            get
            {
                // The collection is created from the factory's ribbon factory on first read and
                // reused afterwards. Reading this before Factory is set dereferences a null field.
                if ((_ThisRibbonCollection == null))
                {
                    _ThisRibbonCollection = new global::DrareVio.ThisRibbonCollection(_factory.GetRibbonFactory());
                }
                return _ThisRibbonCollection;
            }
        }

        private static ThisFormRegionCollection _ThisFormRegionCollection;

        internal static ThisFormRegionCollection FormRegions
        {
            get
            {
                // Built once from the add-in's form regions; later reads return the same
                // collection.
                if ((_ThisFormRegionCollection == null))
                {
                    _ThisFormRegionCollection = new ThisFormRegionCollection(ThisAddIn.GetFormRegions());
                }
                return _ThisFormRegionCollection;
            }
        }
    }
}
