// Stand-in for the Aspose.Pdf PDF library, which is not served here: only the members the merge
// activity calls, handing the work on to PDFsharp.
using System;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Aspose.Pdf
{
    /// <summary>
    /// A PDF file. PDFsharp saves only a document opened in Modify mode and imports pages only from
    /// one opened in Import mode, so the file is opened for modifying, and again for importing when
    /// its pages are added to another document.
    /// </summary>
    public class Document : IDisposable
    {
        private readonly string fileName;
        private PdfDocument importDocument;

        public Document(string fileName)
        {
            this.fileName = fileName;
            PdfDocument = PdfReader.Open(fileName, PdfDocumentOpenMode.Modify);
            Pages = new PageCollection(this);
        }

        public PageCollection Pages { get; }

        public void Save(string fileName)
        {
            PdfDocument.Save(fileName);
        }

        public void Dispose()
        {
            PdfDocument.Dispose();
            importDocument?.Dispose();
        }

        internal PdfDocument PdfDocument { get; }

        internal PdfDocument ImportDocument
        {
            get { return importDocument ??= PdfReader.Open(fileName, PdfDocumentOpenMode.Import); }
        }
    }

    /// <summary>
    /// The pages of a document.
    /// </summary>
    public class PageCollection
    {
        private readonly Document owner;

        internal PageCollection(Document owner)
        {
            this.owner = owner;
        }

        public int Count
        {
            get { return owner.PdfDocument.PageCount; }
        }

        /// <summary>
        /// Appends every page of another document.
        /// </summary>
        public void Add(PageCollection pages)
        {
            foreach (PdfPage page in pages.owner.ImportDocument.Pages)
                owner.PdfDocument.AddPage(page);
        }
    }
}
