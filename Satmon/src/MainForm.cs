using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using GALNONIX.ResourceLoader;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.Satmon
{
    /// <summary>
    /// The Satmon main window and kernel: an MDI container that opens page documents in child
    /// windows and holds the data sources the pages share.
    /// </summary>
    public class MainForm : Form, ISatmonKernel
    {
        private Uri[] mStartPages;
        private Dictionary<Form, DisplayPageBase> mPages = new Dictionary<Form, DisplayPageBase>();
        private HashSet<Form> mStartPageWindows = new HashSet<Form>();
        private Dictionary<string, IDataSource> mDataSources = new Dictionary<string, IDataSource>();
        private Dictionary<string, IParameter> mSystemParams = new Dictionary<string, IParameter>();
        // The window that Print prints: the most recently active one, passing over the start pages
        // that cannot print (the header's Print button activates the header first).
        private Form mPrintWindow;

        /// <summary>
        /// startPages are opened when the window is first shown; CloseAllPages leaves them open.
        /// </summary>
        public MainForm(Uri[] startPages)
        {
            mStartPages = startPages;
            ResourceLoader = new URLLoader(this);

            Text = "Satmon";
            IsMdiContainer = true;
            Size = new Size(1024, 768);
            WindowState = FormWindowState.Maximized;

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem fileMenu = new ToolStripMenuItem("&File");
            fileMenu.DropDownItems.Add("&Open page document...", null, OnOpenClicked);
            fileMenu.DropDownItems.Add("&Print", null, delegate { PrintCurrentPage(); });
            fileMenu.DropDownItems.Add("&Copy page to clipboard", null, delegate { CopyCurrentPage(); });
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add("E&xit", null, delegate { Close(); });
            menu.Items.Add(fileMenu);
            MainMenuStrip = menu;
            Controls.Add(menu);
        }

        public IDataSource DefaultDataSource { get; set; }

        public Uri DefaultPageBaseURL { get; set; }

        public Uri HomePageUrl { get; set; }

        public URLLoader ResourceLoader { get; }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            foreach (Uri url in mStartPages)
            {
                Form child = OpenPage(url);
                mStartPageWindows.Add(child);
            }
        }

        public void LoadDoc(Uri url)
        {
            OpenPage(url);
        }

        /// <summary>
        /// Opens the page document in a new MDI child: its root element names the page class.
        /// </summary>
        private Form OpenPage(Uri url)
        {
            // Under Mono a Uri made from a file path escapes a relative link's query into the path;
            // one parsed from its text keeps the query, as the data source's URLs do.
            url = new Uri(url.AbsoluteUri);
            Form child = null;
            try
            {
                byte[] bytes = LoadBytes(url);
                XmlDocument doc = new XmlDocument();
                doc.Load(new MemoryStream(bytes));
                XmlElement root = doc.DocumentElement;
                DisplayPageBase page = (DisplayPageBase)Activator.CreateInstance(FindType(root.Name, typeof(DisplayPageBase)), true);

                child = new Form();
                child.MdiParent = this;
                child.Text = root.HasAttribute("title") ? root.GetAttribute("title") : Path.GetFileNameWithoutExtension(url.LocalPath);
                Panel panel = new Panel();
                panel.Dock = DockStyle.Fill;
                child.Controls.Add(panel);

                page.Panel = panel;
                page.mKernel = this;
                page.mURL = url;
                if (page.DefaultIcon != null)
                    child.Icon = page.DefaultIcon;
                child.FormClosed += OnPageClosed;
                child.Activated += OnPageActivated;
                mPages.Add(child, page);
                // Shown before the page reads its document, so that its controls have handles when
                // it updates them from there (the start page logs in from SetSourceDoc).
                child.Show();
                page.SetSourceDoc(bytes, url);

                child.ClientSize = page.PreferredSize;
                if (!page.Resizable)
                {
                    child.FormBorderStyle = FormBorderStyle.FixedSingle;
                    child.MaximizeBox = false;
                }
                return child;
            }
            catch (Exception ex)
            {
                // A document that cannot be opened is reported and its window closed, without the
                // page's cleanup, which expects a page that opened; Satmon goes on.
                MessageBox.Show(this, "The page document " + url + " cannot be opened:\r\n" + ex.Message, "Satmon", MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (child != null)
                {
                    child.FormClosed -= OnPageClosed;
                    mPages.Remove(child);
                    child.Close();
                }
                return null;
            }
        }

        protected override void OnMdiChildActivate(EventArgs e)
        {
            base.OnMdiChildActivate(e);
            OnPageActivated(ActiveMdiChild, e);
        }

        // Under Mono a click into another page window raises that window's Activated, not MdiChildActivate.
        private void OnPageActivated(object sender, EventArgs e)
        {
            Form child = sender as Form;
            DisplayPageBase page;
            if (child != null && mPages.TryGetValue(child, out page) && (!mStartPageWindows.Contains(child) || page.SupportsPrinting()))
                mPrintWindow = child;
        }

        private void OnPageClosed(object sender, FormClosedEventArgs e)
        {
            Form child = (Form)sender;
            DisplayPageBase page = mPages[child];
            mPages.Remove(child);
            mStartPageWindows.Remove(child);
            page.OnClosing();
            page.Dispose();
        }

        /// <summary>
        /// Closes every page window except the start pages.
        /// </summary>
        public void CloseAllPages()
        {
            foreach (Form child in new List<Form>(mPages.Keys))
            {
                if (!mStartPageWindows.Contains(child))
                    child.Close();
            }
        }

        /// <summary>
        /// The data source of the document at url, created on first use: the document's root
        /// element names its class.
        /// </summary>
        public IDataSource GetDataSource(string url)
        {
            IDataSource ds;
            if (mDataSources.TryGetValue(url, out ds))
                return ds;

            Uri uri = new Uri(url);
            XmlDocument doc = new XmlDocument();
            doc.Load(new MemoryStream(LoadBytes(uri)));
            XmlElement root = doc.DocumentElement;
            ds = (IDataSource)Activator.CreateInstance(FindType(root.Name, typeof(IDataSource)));
            ds.SatmonKernel = this;
            mDataSources.Add(url, ds);
            ds.InitFromXML(uri, root);
            return ds;
        }

        /// <summary>
        /// The kernel's own parameter at the path, made on first request.
        /// </summary>
        public IParameter GetParameter(ParamUri uri)
        {
            IParameter param;
            if (!mSystemParams.TryGetValue(uri.Path.ToLower(), out param))
            {
                param = new Parameter(uri.Path, null);
                mSystemParams.Add(uri.Path.ToLower(), param);
            }
            return param;
        }

        public string GetVersionstring()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private static string LocalFilePath(string fileName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Satmon", fileName);
        }

        public XDocument LoadLocalFile(string fileName)
        {
            string path = LocalFilePath(fileName);
            if (!File.Exists(path))
                return null;
            return XDocument.Load(path);
        }

        public void SaveLocalFile(XDocument doc, string fileName)
        {
            string path = LocalFilePath(fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            doc.Save(path);
        }

        /// <summary>
        /// Prints the page the user works in, if it can be printed.
        /// </summary>
        public void PrintCurrentPage()
        {
            DisplayPageBase page;
            if (mPrintWindow == null || !mPages.TryGetValue(mPrintWindow, out page) || !page.SupportsPrinting())
                return;

            using (PrintDocument printDoc = new PrintDocument())
            using (PrintDialog dlg = new PrintDialog())
            {
                printDoc.DocumentName = mPrintWindow.Text;
                printDoc.PrintPage += delegate (object sender, PrintPageEventArgs ea)
                {
                    page.PrintHeader(ea);
                    page.OnPrintPage(sender, ea);
                };
                dlg.Document = printDoc;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    printDoc.Print();
            }
        }

        /// <summary>
        /// Copies the page in the active window to the clipboard, if it can be copied.
        /// </summary>
        public void CopyCurrentPage()
        {
            DisplayPageBase page;
            if (ActiveMdiChild != null && mPages.TryGetValue(ActiveMdiChild, out page) && page.SupportsCopyToClipboard)
                page.CopyToClipboard();
        }

        private void OnOpenClicked(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "Page documents (*.xml)|*.xml|All files (*.*)|*.*";
                if (DefaultPageBaseURL != null && DefaultPageBaseURL.IsFile)
                    dlg.InitialDirectory = DefaultPageBaseURL.LocalPath;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    LoadDoc(new Uri(dlg.FileName));
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            foreach (IDataSource ds in mDataSources.Values)
                (ds as IDisposable)?.Dispose();
        }

        private static byte[] LoadBytes(Uri url)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadData(url);
            }
        }

        /// <summary>
        /// The non-abstract class of that name in the loaded assemblies that is a baseType.
        /// </summary>
        private static Type FindType(string name, Type baseType)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.Name == name && !type.IsAbstract && baseType.IsAssignableFrom(type))
                        return type;
                }
            }
            throw new TypeLoadException("No class " + name + " for the document's root element.");
        }
    }
}
