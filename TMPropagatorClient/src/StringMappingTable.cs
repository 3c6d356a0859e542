using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Xml.Serialization;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// Helper class for mapping between en-US string constants and doubles, so on-screen PD200 bit-states can be printed,
    /// rather than the underlying numeric values.
    /// </summary>
    [Editor(typeof(StringMappingTableEditor),typeof(UITypeEditor))]
    public class StringMappingTable		
    {
        /// <summary>
        /// Keys are stored upper-cased, so lookups are case-insensitive as long as callers go
        /// through AddMapping and GetNumericValue.
        /// </summary>
        private HybridDictionary mdicLookupTable = new HybridDictionary();
        private double mDefaultVal = 0;
        /// <summary>
        /// Unknown strings are not an error: they map to the default value (0 unless changed), so
        /// "OFF" and an unmapped typo can look the same.
        /// </summary>
        public double GetNumericValue(string val)
        {
            // Upper-casing uses the current culture; a null argument throws here rather than
            // returning the default.
            string valup = val.ToUpper();
            object o = this.mdicLookupTable[valup];
            if (o == null) return this.mDefaultVal;
            else return Convert.ToDouble(o);
        }

        /// <summary>
        /// A repeated state string overwrites the earlier mapping instead of adding a second entry.
        /// </summary>
        public void AddMapping(string stateString, double numericValue)
        {
            this.mdicLookupTable[stateString.ToUpper()] = numericValue;
        }

        /// <summary>
        /// Returns the live key collection (upper-cased strings); it is not a snapshot.
        /// </summary>
        public System.Collections.ICollection GetStrings
        {
            get
            {
                return this.mdicLookupTable.Keys; 
            }
        }

        public override string ToString()
        {
             return String.Format("StringMappingTable, len={0}",this.mdicLookupTable.Count);
        }
    }
	 /// <summary>
        /// An editor class for the StringMappingTable pseudonyms. This behaves differently to our 
        /// StringListEditor, because this returns a different type than the original one. 
        /// </summary>
        public class StringMappingTableEditor : UITypeEditor
        {
            /// <summary>
            /// Enable the modal dropdown.
            /// </summary>
            /// <param name="context"></param>
            /// <returns></returns>
            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {
                // A modal dialog is used rather than a drop-down because the whole table is edited
                // at once.
                return UITypeEditorEditStyle.Modal;
            }

            /// <summary>
            /// Called when the popup for the user interface has been opened. 
            /// </summary>
            /// <param name="context"></param>
            /// <param name="provider"></param>
            /// <param name="value"></param>
            /// <returns></returns>
            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                // if the object is not a string mapping table, do nothing
                if ((value != null) && (value.GetType() != typeof(StringMappingTable))) return value;
                // Outside a property grid there may be no editor service; the value is then
                // returned unchanged.
                IWindowsFormsEditorService edSvc = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
                if (edSvc != null)
                {
                    // Display the editor dialog
                    using (frmStringMappingTableEditor fEditor = new frmStringMappingTableEditor())
                    {
                        // A null value is passed through as a null table; the form must cope with that
                        // case.
                        fEditor.Table = (StringMappingTable)value;

                        if (edSvc.ShowDialog(fEditor) == DialogResult.OK)
                        {
                            // The form's Table is returned, which may be a different instance from the
                            // one passed in, so the grid sees a changed value.
                            return fEditor.Table;
                        }
                        else return value;
                    }
                }
                return value;
            }

            public override bool GetPaintValueSupported(System.ComponentModel.ITypeDescriptorContext context)
            {
                return false;
            }

        }

    
    /// <summary>
    /// Plain row type with a state string and its numeric value, independent of the lookup table's
    /// upper-casing.
    /// </summary>
    public class StringMappingTableEntry
    {
        private string mStateString;
        private double mNumericValue;
        public string StateString {
            get
            {
                return this.mStateString;
            }
            set
            {
                this.mStateString = value;
            }
        }

        public double NumericValue {
            get
            {
                return this.mNumericValue;
            }
            set
            {
                this.mNumericValue = value;
            }
        }

    }
}
