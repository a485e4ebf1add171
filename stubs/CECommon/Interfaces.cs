// Stand-in for the workflow host's common library (CECommon): the interfaces the activity uses.
using System.Collections.Generic;
using System.Xml;
using CECommon.Settings;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    /// <summary>
    /// A workflow step that the host runs on a document process.
    /// </summary>
    public interface IActivity
    {
        bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop);
    }

    /// <summary>
    /// The documents of one process in the host.
    /// </summary>
    public interface IDocumentProcess
    {
        /// <summary>
        /// The top-level documents.
        /// </summary>
        List<WorkflowDocument> Attachments { get; }

        /// <summary>
        /// The documents to export, read anew on every access.
        /// </summary>
        List<WorkflowDocument> CurrentExportDocuments { get; }
    }

    /// <summary>
    /// Fills fields for an activity; the merge activity calls none of its members.
    /// </summary>
    public interface IFieldPopulator
    {
    }

    /// <summary>
    /// Settings that are saved to and loaded from XML.
    /// </summary>
    public interface ISettingsObject
    {
        XmlElement SaveToXml(XmlDocument xml);
        ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);
    }
}
