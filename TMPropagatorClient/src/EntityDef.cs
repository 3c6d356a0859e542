using System;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// One satellite entity of a data source document: its name, pages, logo, project and the
    /// servers that carry it.
    /// </summary>
    public class EntityDef
    {
        public string name;
        public Uri pageTreeUrl;
        public Uri logoUrl;
        public ORSFProject project;
        public ServerDef[] serverDefs;
    }
}
