using System;
using System.Xml;
using System.Xml.Linq;

namespace GALNONIX.Satmon.CoreLib
{
    /// <summary>
    /// A source of parameters, created by the kernel from a data source document.
    /// </summary>
    public interface IDataSource
    {
        ISatmonKernel SatmonKernel { get; set; }

        Uri SourceURI { get; }

        IProject Project { get; }

        /// <summary>Reads the data source document; srcURI is where it was loaded from.</summary>
        void InitFromXML(Uri srcURI, XmlElement elem);

        IParameter GetParameter(string path);

        void SuspendRegistrations();

        void ResumeRegistrations();
    }

    /// <summary>
    /// What the Satmon main window offers to data sources and projects.
    /// </summary>
    public interface ISatmonKernel
    {
        void LoadDoc(Uri url);

        IParameter GetParameter(ParamUri uri);

        /// <summary>The program version: one to four dot-separated integers.</summary>
        string GetVersionstring();

        Uri DefaultPageBaseURL { get; set; }

        Uri HomePageUrl { get; set; }

        /// <summary>Reads a file from the user's Satmon folder; null if there is none.</summary>
        XDocument LoadLocalFile(string fileName);

        void SaveLocalFile(XDocument doc, string fileName);

        void CloseAllPages();

        GALNONIX.ResourceLoader.URLLoader ResourceLoader { get; }
    }
}
