/*
 * Combines workflow documents and their PDF media according to a MergeSettings profile. Execute
 * chooses which documents to join from the merge type and passes each source and target pair to
 * MergeToPrevious. MergeToPrevious folds the source's extraction results, dynamic fields, import
 * fields and media into the target, then unlinks the source from its parent tree or from the
 * attachments list. For the MergeMedia type, or when the MergeMedia flag is set, MergePdf joins
 * each document's PDF files into one new file. It shifts the page indexes of validation pages and
 * OCR results and leaves the document with that single medium.
 */
using System.Collections.Generic;
using CECommon.Interfaces;
using CECommon.Structures;
using CECommon.Settings;
using CEActMerge.Settings;
using System.Linq;
using System.IO;
using System;
using System.Threading;
using System.Runtime.InteropServices;
using Aspose.Pdf;
using CECommon;
using System.Text.RegularExpressions;

namespace CEActMerge
{
    /// <summary>
    /// Class Merger
    /// </summary>
    public class Merger(IProgress<ProgressMessage> progress, int processId, CancellationToken ct): IActivity, IDisposable
    {
        /// <summary>
        /// Receives a status message, tagged with processId, before each structural merge, each
        /// media merge, each appended file and the save.
        /// </summary>
        private IProgress<ProgressMessage> progress = progress;
        private int processId = processId;
        private CancellationToken ct = ct;

        /// <summary>
        /// Executes this instance.
        /// </summary>
        /// <returns>Always true.</returns>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            // Every later step reads MergeType, DocumentTypeName, MergeCount and the flags from
            // this cast profile.
            var settings = baseSettings as MergeSettings;

            // Runs before any merge, so a non-PDF medium anywhere stops the run with nothing
            // changed; the extension test ignores case, so ".PDF" passes.
            if (settings.MergeMedia)
                foreach (var wfd in docProcess.CurrentExportDocuments)
                    foreach (var m in wfd.Media)
                        if (Path.GetExtension(m.FileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase) == false)
                            throw new Exception("Only pdf files can be merged");

            // Every case except MergeMedia goes on to the media step after the switch; the
            // MergeMedia case returns on its own.
            switch (settings.MergeType)
            {

                ///Merging all document to a document of a specific type
                case MergeTypes.MergeToSpecific:
                    WorkflowDocument mergeToSpecificDoc = null;
                    // The target is the latest document that carries the named type, and each
                    // document without that type is merged into it. Example: types [S, a, b, S, c]
                    // merge a and b into the first S and c into the second S.
                    foreach (var currDoc in docProcess.CurrentExportDocuments)
                    {
                        if (mergeToSpecificDoc == null)
                        {
                            mergeToSpecificDoc = currDoc;
                            // The leading documents would have no target unless the first document
                            // has the named type, so the run stops here.
                            if (!currDoc.DocumentTypes.Any(q => q.Name.Equals(settings.DocumentTypeName, StringComparison.InvariantCultureIgnoreCase)))
                                throw new Exception("First document in the collection must be of type: " + settings.DocumentTypeName);
                        }

                        if (!currDoc.DocumentTypes.Any(x => x.Name.Equals(settings.DocumentTypeName, StringComparison.InvariantCultureIgnoreCase)))
                            MergeToPrevious(currDoc, mergeToSpecificDoc, settings, docProcess.Attachments);
                        else
                            mergeToSpecificDoc = currDoc;
                    }
                    break;

                ///Merging documents of a specific type to the previous document
                case MergeTypes.MergeTypeToPrevious:
                    WorkflowDocument mergeToPreviousDoc = null;
                    // This is the inverse rule: documents of the named type are merged into the
                    // latest document not of that type. Example: [a, S, S, b, S] merges both
                    // leading S into a and the last S into b.
                    foreach (var currDoc in docProcess.CurrentExportDocuments)
                    {
                        if (mergeToPreviousDoc == null)
                        {
                            mergeToPreviousDoc = currDoc;
                            // The first document is the initial target, so it may carry neither
                            // the named type nor the fixed type id that the MergeToFirst check
                            // also rejects.
                            if (currDoc.DocumentTypes.Any(x => x.Name.Equals(settings.DocumentTypeName, StringComparison.InvariantCultureIgnoreCase) || x.Id.Equals(new Guid("11111111-1111-1111-1111-111111111111"))))
                                throw new Exception("First document in the collection must be of a type other then: " + settings.DocumentTypeName);
                        }

                        if (currDoc.DocumentTypes.Any(x => x.Name.Equals(settings.DocumentTypeName, StringComparison.InvariantCultureIgnoreCase)))
                            MergeToPrevious(currDoc, mergeToPreviousDoc, settings, docProcess.Attachments);
                        else
                            mergeToPreviousDoc = currDoc;
                    }
                    break;

                ///Merging all document to the first one
                case MergeTypes.MergeToFirst:
                    // With RestrictToParent off, every document after the first is merged into the
                    // first one.
                    var mergeToFirstDoc = docProcess.CurrentExportDocuments.FirstOrDefault();
                    WorkflowDocument prevParent = null;
                    // A change of Parent between neighbouring documents starts a new group.
                    // Parents are compared only with the previous document, so [A, A, B, A] forms
                    // three groups and the last A is not joined with the first two.
                    foreach (var currDoc in docProcess.CurrentExportDocuments)
                    {
                        //If we want to restrict merging within document slices
                        if (settings.RestrictToParent && prevParent != currDoc.Parent)
                        {
                            mergeToFirstDoc = currDoc;
                            prevParent = currDoc.Parent;
                        }

                        // Only the target, the first document (of its parent with RestrictToParent),
                        // reaches this check.
                        if (currDoc == mergeToFirstDoc)
                        {
                            // A target that carries the fixed type id stops the run; this also
                            // applies to the first document of each later parent group.
                            if (currDoc.DocumentTypes.Any(x => x.Id.Equals(new Guid("11111111-1111-1111-1111-111111111111"))))
                                throw new Exception("First document in the collection cannot be unclassified");
                        }

                        if (currDoc != mergeToFirstDoc)
                            MergeToPrevious(currDoc, mergeToFirstDoc, settings, docProcess.Attachments);
                    }
                    break;

                ///Merging all same/similar type of documents
                case MergeTypes.MergeSameType:
                    WorkflowDocument prevDoc = null;

                    // Walks from the last document to the first. For each one, the target is the
                    // last other document in the list that shares at least one type name, and,
                    // with RestrictToParent, has the same Parent. A document with no such partner
                    // is left as it is.
                    for (int i = docProcess.CurrentExportDocuments.Count - 1; i >= 0; i--)
                    {
                        var currDoc = docProcess.CurrentExportDocuments[i];

                        //If we want to restrict merging within document slices
                        if (settings.RestrictToParent)
                            prevDoc = docProcess.CurrentExportDocuments.LastOrDefault((p) => p != currDoc && p.Parent == currDoc.Parent && IsDocumentTypeMatch(p.DocumentTypes, currDoc.DocumentTypes));
                        else
                            prevDoc = docProcess.CurrentExportDocuments.LastOrDefault((p) => p != currDoc && IsDocumentTypeMatch(p.DocumentTypes, currDoc.DocumentTypes));

                        if (prevDoc != null)
                            MergeToPrevious(currDoc, prevDoc, settings, docProcess.Attachments);
                    }
                    break;

                case MergeTypes.MergeEveryX:
                    var docs = docProcess.CurrentExportDocuments;

                    // A MergeCount of 0 throws DivideByZeroException here. Example: 8 documents
                    // with MergeCount 3 give a remainder of 2.
                    int remainder = docs.Count % settings.MergeCount;
                    // Taken before any merge, so the index bounds below stay those of the original
                    // list.
                    int initcount = docs.Count;

                    if (!settings.AllowMergeCountMismatch && remainder > 0)
                        throw new Exception($"Merge count mismatch: Documentcount {docProcess.CurrentExportDocuments.Count} invalid for merge count {settings.MergeCount}");

                    if (remainder > 0)
                    {
                        // Joins the trailing partial group into one document by merging each
                        // member into its predecessor, starting from the back. With 8 documents
                        // and MergeCount 3, only index 7 merges into 6; with a remainder of 1 the
                        // loop does not run and the last document stays alone.
                        for (int counter = docs.Count - 1; counter > initcount - remainder; counter--)
                        {
                            var currDoc = docs[counter];
                            prevDoc = docs[counter - 1];
                            MergeToPrevious(currDoc, prevDoc, settings, docProcess.Attachments);
                        }
                    }

                    // Merges every index that is not a multiple of MergeCount into its
                    // predecessor. The loop walks downward, so a document that already holds later
                    // ones is passed on whole and lower indexes stay in place. With 6 documents
                    // and MergeCount 3 it merges 5→4, 4→3, 2→1 and 1→0, leaving the groups {0,1,2}
                    // and {3,4,5}.
                    for (int counter = initcount - remainder - 1; counter > 0; counter--)
                    {
                        if (counter % settings.MergeCount > 0)
                        {
                            var currDoc = docs[counter];
                            prevDoc = docs[counter - 1];
                            MergeToPrevious(currDoc, prevDoc, settings, docProcess.Attachments);
                        }
                    }
                    break;

                case MergeTypes.MergeMedia:
                    // Only documents with more than one medium are merged; the return below skips
                    // the media step after the switch, so these PDFs are not merged twice.
                    foreach (var doc in docProcess.CurrentExportDocuments)
                        if (doc.Media.Count > 1)
                        {
                            progress.Report(new ProgressMessage("Merging media (" + doc.Media.Count + ") of document: " + Path.GetFileName(doc.Media.FirstOrDefault().FileName), processId, ProgressTypes.Status));
                            MergePdf(settings, doc);
                        }

                    return true;
            }

            if (settings.MergeMedia)
            {
                // Runs after the structural merges, so each target now holds the media appended
                // from its merged sources.
                foreach (var doc in docProcess.CurrentExportDocuments)
                    if (doc.Media.Count > 1)
                    {
                        progress.Report(new ProgressMessage("Merging media (" + doc.Media.Count + ") of document: " + Path.GetFileName(doc.Media.FirstOrDefault().FileName), processId, ProgressTypes.Status));
                        MergePdf(settings, doc);
                    }
            }

            return true;
        }

        //Checks if any its least one type matches in both document types collections
        private bool IsDocumentTypeMatch(List<DocumentType> types1, List<DocumentType> types2)
        {
            // Names compare without regard to case. An empty list on either side gives false, so
            // documents without types never pair in MergeSameType.
            foreach (var type in types1)
                if (types2.Any((x) => x.Name.Equals(type.Name, StringComparison.InvariantCultureIgnoreCase)))
                    return true;

            return false;
        }

        /// <summary>
        /// Merges to previous.
        /// </summary>
        /// <param name="currDoc">The document to merge.</param>
        /// <param name="prevDoc">The document to merge into.</param>
        /// <param name="settings">The merge settings.</param>
        /// <param name="documentCollection">The collection the merged document is removed from.</param>
        public bool MergeToPrevious(WorkflowDocument currDoc, WorkflowDocument prevDoc, MergeSettings settings, List<WorkflowDocument> documentCollection)
        {
            ///Merge fields
            progress.Report(new ProgressMessage("Merging structure of document: " + Path.GetFileName(currDoc.Media.FirstOrDefault().FileName) + " with document: " +
                Path.GetFileName(prevDoc.Media.FirstOrDefault().FileName), processId, ProgressTypes.Status));

            // A null here means the target has no extraction results, and the source's results are
            // taken over, their media indexes raised like those merged field by field.
            var prevField = prevDoc.ExtractionResults?.Results;

            // Read before the source media are appended, so each shifted MediaIndex points at the
            // same medium in the combined list. Example: with a target holding 2 media, a source
            // index of 0 becomes 2.
            int mediaIndexOffset = prevDoc.Media.Count;

            if (currDoc.ExtractionResults != null)
            {
                // The shift changes the source's alternatives in place, before they are appended
                // or added to the target.
                currDoc.ExtractionResults.Results.ForEach(f => f.Alternatives.ForEach(p => p.MediaIndex += mediaIndexOffset));

                if (prevField == null)
                    prevDoc.ExtractionResults = currDoc.ExtractionResults;
                else
                    foreach (var field in currDoc.ExtractionResults.Results)
                    {
                        // Fields pair by exact, case-sensitive ExtractionField name. A matched
                        // field gains the source alternatives, and an unmatched field is added as
                        // a whole.
                        var existingField = prevField.FirstOrDefault(p => p.ExtractionField.Name.Equals(field.ExtractionField.Name));

                        if (existingField != null)
                            existingField.Alternatives.AddRange(field.Alternatives);
                        else
                            prevField.Add(field);
                    }
            }

            if (currDoc.DynamicFields != null)
            {
                foreach (var field in currDoc.DynamicFields)
                {
                    // Values with the same key are joined with ";" unless the target value is
                    // blank: "A" and "B" give "A;B", while "" and "B" give "B". KeyValuePair
                    // cannot be changed, so the entry is replaced by its index.
                    int curr = prevDoc.DynamicFields.FindIndex((p) => p.Key.Equals(field.Key));

                    if (curr >= 0)
                        prevDoc.DynamicFields[curr] = new KeyValuePair<string, string>(field.Key, prevDoc.DynamicFields[curr].Value + (string.IsNullOrWhiteSpace(prevDoc.DynamicFields[curr].Value) ? "" : ";") + field.Value);
                    else
                        prevDoc.DynamicFields.Add(field);
                }
            }

            if (currDoc.ImportFields != null)
            {
                foreach (var field in currDoc.ImportFields)
                {
                    // Import fields are joined the same way, but the test is IsNullOrEmpty, so a
                    // whitespace-only target value still gets the ";" separator.
                    var importField = prevDoc.ImportFields.FirstOrDefault(p => p.Name.Equals(field.Name));
                    if (importField != null)
                        importField.Value = importField.Value + (string.IsNullOrEmpty(importField.Value) ? "" : ";") + field.Value;
                    else
                        prevDoc.ImportFields.Add(field);
                }
            }

            ///Merge media
            prevDoc.Media.AddRange(currDoc.Media);
            WorkflowDocument root = null;
            var parent = currDoc.Parent;
            // The source leaves its parent's children, and every ancestor left without children is
            // removed in turn. A childless top-level ancestor is removed from documentCollection.
            // Example: if C was P's only child and P's parent R also holds Q, both C and P go and
            // the walk stops at R.
            if (parent != null)
            {
                parent.Children.Remove(currDoc);
                root = parent;
                while (root.Children.Count == 0)
                    if (root.Parent != null)
                    {
                        root.Parent.Children.Remove(root);
                        root = root.Parent;
                    }
                    else
                    {
                        documentCollection.Remove(root);
                        break;
                    }
            }
            else
                documentCollection.Remove(currDoc);

            // Execute does not read this result.
            return false;
        }

        /// <summary>
        /// Merges the pdf.
        /// </summary>
        /// <param name="settings">The merge settings.</param>
        /// <param name="wfd">The document whose media are merged.</param>
        public Medium MergePdf(MergeSettings settings, WorkflowDocument wfd)
        {
            // Holds the appended source PDFs so that the finally block can dispose them.
            var docs = new List<Document>();

            var files = wfd.Media;

            // The base name carries a counter: "_m0003.pdf" becomes "_m0004.pdf", and a name
            // without one gets "_m0000.pdf".
            var currVersion = Regex.Match(files[0].FileName, @"(?<=_m)(\d+)(?=.pdf)");
            Medium media = null;

            // Regex.Match returns a Match object even when nothing matches, so the Length test
            // decides whether a counter was found. D4 pads to four digits, and 9999 becomes 10000.
            if (currVersion != null && currVersion.Length > 0)
                media = new Medium(files[0].FileName.Replace("_m" + currVersion + ".pdf", "_m" + (Int32.Parse(currVersion.Value) + 1).ToString("D4") + ".pdf"));
            else
                media = new Medium(files[0].FileName.Replace(Path.GetFileName(files[0].FileName), Path.GetFileNameWithoutExtension(files[0].FileName) + "_m0000.pdf"));

            // The first file's OCR results are cloned and then de-duplicated using their type's
            // equality; results from later files are added or merged as they are.
            media.OcrResults.AddRange(ObjectCopier.Clone(files[0].OcrResults));
            media.OcrResults = media.OcrResults.Distinct().ToList();

            // The first file's validation pages keep their indexes because its pages come first in
            // the output.
            media.ValidationPages.AddRange(files[0].ValidationPages);
            // Each of these flags is set on the merged medium only when every source file has it
            // set.
            media.IsForceHighQualityValidationImages = files.All(p => p.IsForceHighQualityValidationImages == true);
            media.IsGenerated = files.All(p => p.IsGenerated == true);
            media.IsPreventPdfGeneration = files.All(p => p.IsPreventPdfGeneration == true);
            media.IsZonesUpdated = files.All(p => p.IsZonesUpdated == true);

            // Combines three states: all true gives true, all null gives null, and any other mix
            // gives false. For example, true together with null gives false.
            if (files.All(p => p.IsForceStandardTextExtraction ?? false))
                media.IsForceStandardTextExtraction = true;
            else if (files.All(p => p.IsForceStandardTextExtraction == null))
                media.IsForceStandardTextExtraction = null;
            else
                media.IsForceStandardTextExtraction = false;

            progress.Report(new ProgressMessage("Merging media to " + Path.GetFileName(media.FileName), processId, ProgressTypes.Status));

            try
            {
                using (Document orgFile = new Document(files[0].FileName))
                {
                    // Counts the pages already in the output and serves as the index shift for the
                    // next appended file. Example: a 3-page file and a 2-page file ahead put the
                    // third file's page 0 at index 5.
                    int pageOffset = orgFile.Pages.Count;

                    files[0].PageCount = orgFile.Pages.Count;
                    media.PageCount = orgFile.Pages.Count;

                    for (int i = 1; i < files.Count; i++)
                    {
                        progress.Report(new ProgressMessage("Adding file: " + Path.GetFileName(files[i].FileName), processId, ProgressTypes.Status));

                        var curDoc = new Document(files[i].FileName);
                        // Each appended source medium also records its own page count.
                        files[i].PageCount = curDoc.Pages.Count;
                        docs.Add(curDoc);

                        files[i].ValidationPages.ForEach(p => p.Index += pageOffset);
                        media.ValidationPages.AddRange(files[i].ValidationPages);

                        foreach (var res in files[i].OcrResults)
                        {
                            // OCR results pair by ProfileId. In both branches the page indices are
                            // shifted by pageOffset first; then the pages join the matching
                            // result, or the whole result is added.
                            var baseOcr = media.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(res.ProfileId));
                            if (baseOcr != null)
                            {
                                res.UpdatePageIndices(pageOffset);
                                baseOcr.Pages.AddRange(res.Pages);
                            }
                            else
                            {
                                res.UpdatePageIndices(pageOffset);
                                media.OcrResults.Add(res);
                            }
                        }

                        // Advanced by this file's own page count, so the next file's shift
                        // includes this one.
                        pageOffset += curDoc.Pages.Count;

                        orgFile.Pages.Add(curDoc.Pages);
                    }

                    media.PageCount = orgFile.Pages.Count;

                    progress.Report(new ProgressMessage("Saving merged file", processId, ProgressTypes.Status));

                    // Written under the new counter name. An exception here leaves the method
                    // before the delete loop, so no source file is removed unless the save
                    // succeeded.
                    orgFile.Save(media.FileName);
                }
            }
            finally
            {
                // Appended source documents are kept open until the save is done and are disposed only
                // after it, or when opening, appending or saving fails.
                docs.ForEach(p => p.Dispose());
            }

            // Deletes each source file whose name contains an underscore but not "_dup"; other
            // files stay on disk.
            foreach (var file in files)
                if (Path.GetFileName(file.FileName).Contains("_") && !Path.GetFileName(file.FileName).Contains("_dup"))
                    File.Delete(file.FileName);

            wfd.MergeAlternatives();
            // The document is left with the single merged medium, which is also returned.
            wfd.Media = new List<Medium>() { media };
            return media;
        }

        /// <summary>
        /// Nothing to release here; the PDF documents are disposed inside MergePdf.
        /// </summary>
        public void Dispose()
        {
        }
    }



}
