namespace GALNONIX.Satmon.CoreLib
{
    /// <summary>
    /// Collects what IIndexablePage.IndexPage finds in a page document.
    /// </summary>
    public interface IPageInfoBuilder
    {
        string Title { set; }

        void AddParameter(string dataSourceRef, string mnemonic);
    }
}
