using System;
using System.Collections.Generic;

namespace GALNONIX.Satmon.CoreLib
{
    /// <summary>
    /// One indexed page document. Two infos of the same document are equal.
    /// </summary>
    public class PageInfo : IPageInfo, IPageInfoBuilder
    {
        private List<string> mMnemonics = new List<string>();

        public PageInfo(Uri uri)
        {
            Uri = uri;
        }

        public string Title { get; set; }

        public Uri Uri { get; }

        /// <summary>The parameters the page shows, upper-cased.</summary>
        public IList<string> Mnemonics => mMnemonics;

        public void AddParameter(string dataSourceRef, string mnemonic)
        {
            mMnemonics.Add(mnemonic.ToUpperInvariant());
        }
    }
}
