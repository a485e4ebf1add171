// Stand-in for the workflow host's document process, which is not here.
using System.Collections.Generic;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CECommon
{
    public class DocumentProcess : IDocumentProcess
    {
        public List<WorkflowDocument> Attachments { get; } = new List<WorkflowDocument>();

        /// <summary>
        /// A new list on every read: the documents without children, walked depth-first in order.
        /// </summary>
        public List<WorkflowDocument> CurrentExportDocuments
        {
            get
            {
                var leaves = new List<WorkflowDocument>();
                Attachments.ForEach(d => AddLeaves(d, leaves));
                return leaves;
            }
        }

        private static void AddLeaves(WorkflowDocument doc, List<WorkflowDocument> leaves)
        {
            if (doc.Children.Count == 0)
                leaves.Add(doc);
            else
                doc.Children.ForEach(c => AddLeaves(c, leaves));
        }
    }
}
