using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace GALNONIX.Satmon.CoreLib
{
    /// <summary>
    /// A page that the kernel shows in an MDI window. The kernel sets Panel, mKernel and mURL,
    /// then hands the page its document through SetSourceDoc.
    /// </summary>
    public abstract class DisplayPageBase : IDisposable
    {
        // Height of the header band printed above the page, in hundredths of an inch.
        private const float PrintHeaderHeight = 60;

        // The data source parameters printed in the header: entity, user and server.
        private static readonly string[] PrintHeaderPaths = { "src/SatEntity", "src/Username", "src/ServerName" };

        protected Panel mPanel;
        protected internal GALNONIX.Satmon.MainForm mKernel;
        protected internal Uri mURL;

        private List<KeyValuePair<string, IParameter>> mPrintHeaderParams = new List<KeyValuePair<string, IParameter>>();

        public virtual Panel Panel
        {
            get { return mPanel; }
            set { mPanel = value; }
        }

        public IDataSource DataSource { get; set; }

        /// <summary>Reads the page document; sourceURL is where it came from, query included.</summary>
        public abstract void SetSourceDoc(byte[] bytes, Uri sourceURL);

        /// <summary>The client size the kernel gives the page window.</summary>
        public virtual Size PreferredSize => new Size(400, 300);

        public virtual bool Resizable => true;

        public virtual bool SupportsPrinting()
        {
            return false;
        }

        /// <summary>Prints the page into CalcPrintArea(ea).</summary>
        public virtual void OnPrintPage(object sender, PrintPageEventArgs ea)
        {
        }

        public virtual bool SupportsCopyToClipboard => false;

        /// <summary>Puts the page's contents on the clipboard as text.</summary>
        public virtual void CopyToClipboard()
        {
        }

        /// <summary>The icon of the page's window; null keeps the window's own.</summary>
        public virtual Icon DefaultIcon => null;

        /// <summary>Whether the page can save a picture of itself.</summary>
        public virtual bool CanDoSnapshot()
        {
            return false;
        }

        /// <summary>The file extension of the page's snapshot.</summary>
        public virtual string SnapshotSuffix()
        {
            return "png";
        }

        /// <summary>Called by the kernel when the page window closes, before Dispose.</summary>
        public virtual void OnClosing()
        {
        }

        public virtual void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected static XmlDocument GetDocument(byte[] bytes)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(new MemoryStream(bytes));
            return doc;
        }

        /// <summary>
        /// The data source that the attribute names, resolved against the page's URL.
        /// </summary>
        protected IDataSource GetDatasource(XmlElement elem, string attributeName, GALNONIX.Satmon.MainForm kernel, Uri sourceUrl)
        {
            Uri url = new Uri(sourceUrl, elem.GetAttribute(attributeName));
            return kernel.GetDataSource(url.ToString());
        }

        /// <summary>
        /// Takes the header parameters from DataSource, to be printed above the page.
        /// </summary>
        protected void RegisterPrintHeaderParameters()
        {
            mPrintHeaderParams.Clear();
            foreach (string path in PrintHeaderPaths)
            {
                IParameter param = DataSource.GetParameter(path);
                if (param != null)
                    mPrintHeaderParams.Add(new KeyValuePair<string, IParameter>(path, param));
            }
        }

        /// <summary>
        /// Prints the header band: window caption and print time, then the header parameters.
        /// </summary>
        internal void PrintHeader(PrintPageEventArgs ea)
        {
            Rectangle margins = ea.MarginBounds;
            string text = mPanel.Parent.Text + "    " + CoreLib.TimeToString(DateTime.UtcNow, false) + " UTC";
            foreach (KeyValuePair<string, IParameter> kv in mPrintHeaderParams)
                text += "    " + kv.Key.Substring(kv.Key.IndexOf('/') + 1) + ": " + Convert.ToString(kv.Value.Value);
            using (Font font = new Font(FontFamily.GenericSansSerif, 10))
            {
                ea.Graphics.DrawString(text, font, Brushes.Black,
                    new RectangleF(margins.Left, margins.Top, margins.Width, PrintHeaderHeight));
            }
        }

        /// <summary>
        /// The part of the page's margin bounds below the printed header.
        /// </summary>
        public static RectangleF CalcPrintArea(PrintPageEventArgs ea)
        {
            Rectangle margins = ea.MarginBounds;
            return new RectangleF(margins.Left, margins.Top + PrintHeaderHeight, margins.Width,
                margins.Height - PrintHeaderHeight);
        }
    }
}
