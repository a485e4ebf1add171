/*
 * Runs the media-joining merge on real PDF files and checks both what is left on disk and the page
 * indexes carried over onto the joined medium. Each test writes blank PDFs into its own temporary
 * folder. It then builds documents with the Doc and Process helpers from MergerTests, runs them
 * through Run, and counts pages by reopening the written file.
 */
using System;
using System.IO;
using System.Linq;
using CEActMerge.Settings;
using CECommon.Structures;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;
using static CEActMerge.Tests.MergerTests;

namespace CEActMerge.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh folder, and Dispose
    /// deletes it recursively along with every file the merge wrote.
    /// </summary>
    public class MergePdfTests : IDisposable
    {
        // The folder name has capitals, which the counted name must keep.
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CEActMerge-" + Guid.NewGuid().ToString("n"))).FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes a PDF of the given number of blank pages into the test folder and returns its
        /// full path for the merge to read.
        /// </summary>
        private string Pdf(string name, int pages)
        {
            var path = Path.Combine(dir, name);
            using (var pdf = new PdfDocument())
            {
                for (int i = 0; i < pages; i++)
                    pdf.AddPage();
                pdf.Save(path);
            }
            return path;
        }

        /// <summary>
        /// Counts pages from the saved file itself, so the check does not rest only on the
        /// PageCount the merge records.
        /// </summary>
        private static int PagesOnDisk(string path)
        {
            using (var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                return pdf.PageCount;
        }

        [Fact]
        public void MergeMedia_JoinsMediaIntoOneCountedPdf_AndShiftsPageIndexes()
        {
            var profile = Guid.NewGuid();
            // One page plus two pages: the second medium's pages end up at 1 and 2. Its validation
            // page 1 becomes 2, its OCR pages 0 and 1 become 1 and 2 under one result for the
            // profile, and the alternative on medium 1, page 0 moves to medium 0, page 1.
            var doc = Doc("T", Pdf("scan_0001.pdf", 1), Pdf("b_m0003.pdf", 2));
            doc.Media[0].OcrResults.Add(new OcrResult() { ProfileId = profile, Pages = { new OcrPage() { PageIndex = 0 } } });
            doc.Media[1].OcrResults.Add(new OcrResult() { ProfileId = profile, Pages = { new OcrPage() { PageIndex = 0 }, new OcrPage() { PageIndex = 1 } } });
            doc.Media[1].ValidationPages.Add(new ValidationPage() { Index = 1 });
            doc.ExtractionResults = Results(("F", 1));

            Assert.Equal(new[] { Path.Combine(dir, "scan_0001_m0000.pdf") }, Run(Process(doc), new MergeSettings() { MergeType = MergeTypes.MergeMedia }));
            var merged = doc.Media.Single();
            Assert.Equal(3, merged.PageCount);
            Assert.Equal(3, PagesOnDisk(merged.FileName));
            Assert.Equal(new[] { 2 }, merged.ValidationPages.Select(p => p.Index));
            Assert.Equal(new[] { 0, 1, 2 }, merged.OcrResults.Single().Pages.Select(p => p.PageIndex));
            var alternative = doc.ExtractionResults.Results.Single().Alternatives.Single();
            Assert.Equal((0, 1), (alternative.MediaIndex, alternative.PageIndex));
            // Only the joined file remains; both source PDFs are gone from the folder.
            Assert.Equal(new[] { "scan_0001_m0000.pdf" }, Directory.GetFiles(dir).Select(Path.GetFileName));

            // A first name that already ends in _m0003 is counted up to _m0004 rather than given a
            // second suffix.
            var counted = Doc("T", Pdf("x_m0003.pdf", 1), Pdf("y.pdf", 1));
            Assert.Equal(new[] { Path.Combine(dir, "x_m0004.pdf") }, Run(Process(counted), new MergeSettings() { MergeType = MergeTypes.MergeMedia }));
        }

        [Fact]
        public void MergeMediaOption_JoinsMergedDocumentsMedia_AndRefusesNonPdf()
        {
            // MergeMedia on top of MergeToFirst joins the folded-in document's media too, so the
            // two one-page files become one two-page PDF.
            var settings = new MergeSettings() { MergeType = MergeTypes.MergeToFirst, MergeMedia = true };
            var process = Process(Doc("T", Pdf("a_1.pdf", 1)), Doc("T", Pdf("b_1.pdf", 1)));
            var merged = Run(process, settings);
            Assert.Equal(new[] { Path.Combine(dir, "a_1_m0000.pdf") }, merged);
            Assert.Equal(2, PagesOnDisk(merged.Single()));

            // d.txt is never written. The merge throws before joining anything, and the export
            // count of two shows neither document was folded into the other.
            var withText = Process(Doc("T", Pdf("c.pdf", 1)), Doc("T", Path.Combine(dir, "d.txt")));
            var ex = Assert.Throws<Exception>(() => Run(withText, settings));
            Assert.Equal("Only pdf files can be merged", ex.Message);
            Assert.Equal(2, withText.CurrentExportDocuments.Count);
        }
    }
}
