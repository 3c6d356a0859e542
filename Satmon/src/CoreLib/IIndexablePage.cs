using System.Xml;

namespace GALNONIX.Satmon.CoreLib
{
    /// <summary>
    /// A page class whose documents can be indexed: it tells the builder a document's title and
    /// the parameters the document shows.
    /// </summary>
    public interface IIndexablePage
    {
        void IndexPage(XmlDocument doc, IPageInfoBuilder info);
    }
}
