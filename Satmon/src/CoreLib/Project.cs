using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace GALNONIX.Satmon.CoreLib
{
    public interface IProject
    {
        /// <summary>The property stored under name; null if there is none.</summary>
        object GetProjectProperty(string name);

        /// <summary>The project's page index.</summary>
        IndexService IndexService { get; }
    }

    /// <summary>
    /// Names of project properties.
    /// </summary>
    public static class ProjectProperties
    {
        public const string GRDTimePlotDefaultYAutoScaleEnabled = "GRDTimePlotDefaultYAutoScaleEnabled";
        public const string GRDDefaultAllowDrop = "GRDDefaultAllowDrop";
        public const string ProjectRoot = "ProjectRoot";
    }

    /// <summary>
    /// A value kept in a project property list.
    /// </summary>
    public class ValVariant
    {
        private ValVariant(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public static ValVariant Create(bool v)
        {
            return new ValVariant(v);
        }
    }

    /// <summary>
    /// The settings of one project (satellite entity): named properties, the display styles by
    /// style id, and the page index.
    /// </summary>
    public class Project : IProject
    {
        private Dictionary<string, object> mProperties = new Dictionary<string, object>();
        private Dictionary<int, Dictionary<string, object>> mStyles = new Dictionary<int, Dictionary<string, object>>();

        public ISatmonKernel Kernel { get; set; }

        public string Name { get; set; }

        public Uri PageIndexUri { get; set; }

        public IndexService IndexService { get; } = new IndexService();

        /// <summary>
        /// Starts loading the page index document; once it has arrived, the pages it lists are
        /// indexed.
        /// </summary>
        public void BeginLoadPageIndex()
        {
            Kernel.ResourceLoader.BeginLoadURLToBytes(PageIndexUri, 5000, false, OnPageIndexLoaded, null, null);
        }

        private void OnPageIndexLoaded(object state, GALNONIX.ResourceLoader.LoadURLStatus status, byte[] bytes)
        {
            if (status == GALNONIX.ResourceLoader.LoadURLStatus.Ok)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(new MemoryStream(bytes));
                IndexService.LoadPages(doc, PageIndexUri, Kernel.ResourceLoader);
            }
        }

        public object GetProjectProperty(string name)
        {
            object value;
            mProperties.TryGetValue(name, out value);
            return value;
        }

        protected void SetProjectProperty(string name, object value)
        {
            mProperties[name] = value;
        }

        protected void AddStyleProperty(int styleId, string propName, object propVal)
        {
            Dictionary<string, object> style;
            if (!mStyles.TryGetValue(styleId, out style))
            {
                style = new Dictionary<string, object>();
                mStyles.Add(styleId, style);
            }
            style[propName] = propVal;
        }

        /// <summary>
        /// The style a sample is shown in; the base project shows every sample in style 0.
        /// </summary>
        public virtual int GetStyleID(Sample sample)
        {
            return 0;
        }

        /// <summary>
        /// Formats the sample's value: integers in hex for RAWHEX, floating point values with
        /// precision decimals, with thousands separators when showThousands is set.
        /// </summary>
        public virtual string FormatSample(Sample sample, DisplayFormat displayFormat, int precision, bool showThousands, string propertyName = null)
        {
            object val = sample?.Value;
            if (val == null) return string.Empty;
            bool isInteger = val is byte || val is sbyte || val is short || val is ushort || val is int || val is uint
                || val is long || val is ulong;
            if (isInteger && displayFormat == DisplayFormat.RAWHEX)
            {
                return string.Format("0x{0:X}", val);
            }
            if (val is double || val is float)
            {
                return Convert.ToDouble(val).ToString((showThousands ? "N" : "F") + precision);
            }
            if (isInteger && showThousands)
            {
                return string.Format("{0:N0}", val);
            }
            return Convert.ToString(val);
        }
    }
}
