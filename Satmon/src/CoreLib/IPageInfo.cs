using System;

namespace GALNONIX.Satmon.CoreLib
{
    /// <summary>
    /// An indexed page document: its title and where it is.
    /// </summary>
    public interface IPageInfo
    {
        string Title { get; }

        Uri Uri { get; }
    }
}
