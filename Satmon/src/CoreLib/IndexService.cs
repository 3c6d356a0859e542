using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace GALNONIX.Satmon.CoreLib
{
    /// <summary>
    /// The project's page index: which page documents show which parameters. It is filled from
    /// the page index document, a list of page documents:
    /// &lt;PageIndex&gt;&lt;Page href="Alphanumeric.xml" /&gt;...&lt;/PageIndex&gt;
    /// (href relative to the index document). Each page document is read by the IIndexablePage
    /// class its root element names; documents of other classes are left out.
    /// </summary>
    public class IndexService
    {
        private Dictionary<string, HashSet<IPageInfo>> mPagesByMnemonic = new Dictionary<string, HashSet<IPageInfo>>();

        /// <summary>
        /// The pages of each indexed mnemonic (upper case) that match accepts.
        /// </summary>
        public Dictionary<string, HashSet<IPageInfo>> FindPagesByMnemonic(Predicate<string> match)
        {
            Dictionary<string, HashSet<IPageInfo>> found = new Dictionary<string, HashSet<IPageInfo>>();
            foreach (KeyValuePair<string, HashSet<IPageInfo>> kv in mPagesByMnemonic)
            {
                if (match(kv.Key))
                    found.Add(kv.Key, new HashSet<IPageInfo>(kv.Value));
            }
            return found;
        }

        /// <summary>
        /// Replaces the index with the pages the index document lists; each page document is
        /// loaded with loader and indexed as it arrives.
        /// </summary>
        internal void LoadPages(XmlDocument indexDoc, Uri indexUri, GALNONIX.ResourceLoader.URLLoader loader)
        {
            mPagesByMnemonic.Clear();
            foreach (XmlElement pageElem in indexDoc.DocumentElement.GetElementsByTagName("Page"))
            {
                Uri pageUri = new Uri(indexUri, pageElem.GetAttribute("href"));
                loader.BeginLoadURLToBytes(pageUri, 5000, false, OnPageLoaded, pageUri, null);
            }
        }

        private void OnPageLoaded(object state, GALNONIX.ResourceLoader.LoadURLStatus status, byte[] bytes)
        {
            Uri pageUri = (Uri)state;
            if (status != GALNONIX.ResourceLoader.LoadURLStatus.Ok)
            {
                Log.CreateLogMessage(this, "Page index: cannot load " + pageUri, LogEntryType.Warning);
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(new MemoryStream(bytes));
            Type pageType = FindIndexablePageType(doc.DocumentElement.Name);
            if (pageType == null)
                return;

            PageInfo info = new PageInfo(pageUri);
            ((IIndexablePage)Activator.CreateInstance(pageType)).IndexPage(doc, info);
            foreach (string mnemonic in info.Mnemonics)
            {
                HashSet<IPageInfo> pages;
                if (!mPagesByMnemonic.TryGetValue(mnemonic, out pages))
                {
                    pages = new HashSet<IPageInfo>();
                    mPagesByMnemonic.Add(mnemonic, pages);
                }
                pages.Add(info);
            }
        }

        /// <summary>The page class of that name that can index its documents, or null.</summary>
        private static Type FindIndexablePageType(string name)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.Name == name && !type.IsAbstract && typeof(IIndexablePage).IsAssignableFrom(type))
                        return type;
                }
            }
            return null;
        }
    }
}
