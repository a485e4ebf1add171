// Stand-in for the workflow host's common library (CECommon): the document structures the activity
// reads and changes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CECommon.Structures
{
    public enum ProgressTypes
    {
        Status,
    }

    /// <summary>
    /// A progress report; the host shows its text.
    /// </summary>
    public class ProgressMessage
    {
        public ProgressMessage(string message, int processId, ProgressTypes type)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class DocumentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class WorkflowDocument
    {
        public List<DocumentType> DocumentTypes { get; set; } = new List<DocumentType>();
        public WorkflowDocument Parent { get; set; }
        public List<WorkflowDocument> Children { get; set; } = new List<WorkflowDocument>();
        public List<Medium> Media { get; set; } = new List<Medium>();
        public ExtractionResults ExtractionResults { get; set; }
        public List<KeyValuePair<string, string>> DynamicFields { get; set; } = new List<KeyValuePair<string, string>>();
        public List<ImportField> ImportFields { get; set; } = new List<ImportField>();

        /// <summary>
        /// Moves every field alternative onto one medium that joins all media in order: its page
        /// index rises by the page count of every medium before it, and its media index becomes 0.
        /// Called while the document still holds its old media, after their page counts are set.
        /// </summary>
        public void MergeAlternatives()
        {
            if (ExtractionResults == null)
                return;

            foreach (var field in ExtractionResults.Results)
                foreach (var alternative in field.Alternatives)
                {
                    alternative.PageIndex += Media.Take(alternative.MediaIndex).Sum(m => m.PageCount);
                    alternative.MediaIndex = 0;
                }
        }
    }

    public class Medium(string fileName)
    {
        public string FileName { get; set; } = fileName;
        public int PageCount { get; set; }
        public List<OcrResult> OcrResults { get; set; } = new List<OcrResult>();
        public List<ValidationPage> ValidationPages { get; set; } = new List<ValidationPage>();
        public bool IsForceHighQualityValidationImages { get; set; }
        public bool IsGenerated { get; set; }
        public bool IsPreventPdfGeneration { get; set; }
        public bool IsZonesUpdated { get; set; }
        public bool? IsForceStandardTextExtraction { get; set; }
    }

    public class OcrResult
    {
        public Guid ProfileId { get; set; }
        public List<OcrPage> Pages { get; set; } = new List<OcrPage>();

        public void UpdatePageIndices(int offset)
        {
            Pages.ForEach(p => p.PageIndex += offset);
        }
    }

    public class OcrPage
    {
        public int PageIndex { get; set; }
    }

    public class ValidationPage
    {
        public int Index { get; set; }
    }

    public class ExtractionResults
    {
        public List<FieldResult> Results { get; set; } = new List<FieldResult>();
    }

    public class FieldResult
    {
        public ExtractionField ExtractionField { get; set; }
        public List<FieldAlternative> Alternatives { get; set; } = new List<FieldAlternative>();
    }

    public class ExtractionField
    {
        public string Name { get; set; }
    }

    public class FieldAlternative
    {
        public int MediaIndex { get; set; }
        public int PageIndex { get; set; }
    }

    public class ImportField
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
