/*
 * Exercises each grouping mode of the merge step on small document trees whose media are bare
 * names rather than files, so only the regrouping is checked. Doc, Parent and Process build the
 * input. Run executes a Merger and flattens the result into one comma-joined media list per
 * exported document, in export order. The helpers are internal and static so the PDF tests can
 * reuse them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CEActMerge;
using CEActMerge.Settings;
using CECommon;
using CECommon.Structures;
using Xunit;

namespace CEActMerge.Tests
{
    public class MergerTests
    {
        /// <summary>
        /// Gives the document one freshly identified type with the given name and one medium per
        /// file name, in order.
        /// </summary>
        internal static WorkflowDocument Doc(string typeName, params string[] files)
        {
            var doc = new WorkflowDocument();
            doc.DocumentTypes.Add(new DocumentType() { Id = Guid.NewGuid(), Name = typeName });
            doc.Media.AddRange(files.Select(f => new Medium(f)));
            return doc;
        }

        /// <summary>
        /// Sets both the child's Parent and the parent's Children, so tests can check grouping
        /// within a parent and the removal of parents left empty.
        /// </summary>
        internal static WorkflowDocument Parent(params WorkflowDocument[] children)
        {
            var parent = new WorkflowDocument();
            foreach (var child in children)
            {
                child.Parent = parent;
                parent.Children.Add(child);
            }
            return parent;
        }

        internal static DocumentProcess Process(params WorkflowDocument[] docs)
        {
            var process = new DocumentProcess();
            process.Attachments.AddRange(docs);
            return process;
        }

        /// <summary>
        /// Progress with no handler drops the reports. The result is read from
        /// CurrentExportDocuments after the merge, so documents folded into others drop out and
        /// their media appear in the target's list.
        /// </summary>
        internal static List<string> Run(DocumentProcess process, MergeSettings settings)
        {
            using (var merger = new Merger(new Progress<ProgressMessage>(), 1, CancellationToken.None))
                merger.Execute(process, settings, null);
            return process.CurrentExportDocuments.Select(d => string.Join(",", d.Media.Select(m => m.FileName))).ToList();
        }

        private static MergeSettings Settings(MergeTypes type, string typeName = null, bool restrict = false)
        {
            return new MergeSettings() { MergeType = type, DocumentTypeName = typeName, RestrictToParent = restrict };
        }

        [Fact]
        public void MergeToFirst_MergesAllIntoFirst_OrEachParentsFirst()
        {
            // With no restriction every leaf joins the first, keeping media in document order.
            Assert.Equal(new[] { "a,b,c" }, Run(Process(Doc("T", "a"), Doc("T", "b"), Doc("T", "c")), Settings(MergeTypes.MergeToFirst)));

            var process = Process(Parent(Doc("T", "a"), Doc("T", "b")), Parent(Doc("T", "c"), Doc("T", "d")));
            // Restricted to parent, each parent's first child takes its siblings, and no group
            // crosses parents.
            Assert.Equal(new[] { "a,b", "c,d" }, Run(process, Settings(MergeTypes.MergeToFirst, restrict: true)));
        }

        [Fact]
        public void MergeToSpecific_MergesIntoLatestOfType_AndNeedsItFirst()
        {
            // The type name is matched without regard to case, so Invoice and INVOICE each start a
            // group, and each Page joins the latest one before it.
            var process = Process(Doc("Invoice", "a"), Doc("Page", "b"), Doc("INVOICE", "c"), Doc("Page", "d"));
            Assert.Equal(new[] { "a,b", "c,d" }, Run(process, Settings(MergeTypes.MergeToSpecific, "invoice")));

            // A leading document of another type has nothing to join, so the merge throws.
            var ex = Assert.Throws<Exception>(() => Run(Process(Doc("Page", "a"), Doc("Invoice", "b")), Settings(MergeTypes.MergeToSpecific, "Invoice")));
            Assert.Equal("First document in the collection must be of type: Invoice", ex.Message);
        }

        [Fact]
        public void MergeTypeToPrevious_MergesTypeIntoPreviousOther_AndRefusesItFirst()
        {
            // Each Attach, in any case, joins the nearest earlier document of another type, so b
            // and c both go to a.
            var process = Process(Doc("Main", "a"), Doc("Attach", "b"), Doc("attach", "c"), Doc("Main", "d"), Doc("Attach", "e"));
            Assert.Equal(new[] { "a,b,c", "d,e" }, Run(process, Settings(MergeTypes.MergeTypeToPrevious, "Attach")));

            var ex = Assert.Throws<Exception>(() => Run(Process(Doc("Attach", "a"), Doc("Main", "b")), Settings(MergeTypes.MergeTypeToPrevious, "Attach")));
            Assert.StartsWith("First document in the collection must be of a type other then", ex.Message);
        }

        [Fact]
        public void MergeSameType_MergesMatchingTypes_WithinParentWhenRestricted()
        {
            // Types match without regard to case and groups follow first appearance: a with c,
            // then b with d.
            var flat = Process(Doc("A", "a"), Doc("B", "b"), Doc("a", "c"), Doc("B", "d"));
            Assert.Equal(new[] { "a,c", "b,d" }, Run(flat, Settings(MergeTypes.MergeSameType)));

            Func<DocumentProcess> tree = () => Process(Parent(Doc("A", "a"), Doc("A", "b")), Parent(Doc("A", "c")));
            // Unrestricted, the lone A under the second parent joins the first parent's group;
            // restricted, it stays alone.
            Assert.Equal(new[] { "a,b,c" }, Run(tree(), Settings(MergeTypes.MergeSameType)));
            Assert.Equal(new[] { "a,b", "c" }, Run(tree(), Settings(MergeTypes.MergeSameType, restrict: true)));
        }

        [Fact]
        public void MergeEveryX_GroupsByCount_LeftoverAsLastGroup_OrThrowsOnMismatch()
        {
            // A builder rather than one process, because a run changes the tree it is given.
            Func<DocumentProcess> eight = () => Process(Enumerable.Range(0, 8).Select(i => Doc("T", i.ToString())).ToArray());
            var settings = new MergeSettings() { MergeType = MergeTypes.MergeEveryX, MergeCount = 3, AllowMergeCountMismatch = true };
            // Eight documents in threes leave two over, which stay as a shorter last group when a
            // mismatch is allowed.
            Assert.Equal(new[] { "0,1,2", "3,4,5", "6,7" }, Run(eight(), settings));

            settings.AllowMergeCountMismatch = false;
            var ex = Assert.Throws<Exception>(() => Run(eight(), settings));
            Assert.StartsWith("Merge count mismatch", ex.Message);
        }

        [Fact]
        public void MergeToPrevious_JoinsFieldsMediaAndAlternatives_AndRemovesEmptyParents()
        {
            var target = Doc("T", "t1", "t2");
            target.DynamicFields.Add(new KeyValuePair<string, string>("K", ""));
            target.DynamicFields.Add(new KeyValuePair<string, string>("A", "1"));
            target.ImportFields.Add(new ImportField() { Name = "I", Value = "" });
            target.ImportFields.Add(new ImportField() { Name = "J", Value = "x" });
            target.ExtractionResults = Results(("F", 0));

            var source = Doc("T", "s1");
            source.DynamicFields.Add(new KeyValuePair<string, string>("K", "v"));
            source.DynamicFields.Add(new KeyValuePair<string, string>("A", "2"));
            source.DynamicFields.Add(new KeyValuePair<string, string>("B", "3"));
            source.ImportFields.Add(new ImportField() { Name = "I", Value = "y" });
            source.ImportFields.Add(new ImportField() { Name = "J", Value = "z" });
            source.ImportFields.Add(new ImportField() { Name = "N", Value = "n" });
            source.ExtractionResults = Results(("F", 0), ("G", 0));

            // The source sits two parents deep. After the merge both parents, now empty, are gone,
            // and only the target remains at the top.
            var process = Process(target, Parent(Parent(source)));
            Assert.Equal(new[] { "t1,t2,s1" }, Run(process, Settings(MergeTypes.MergeToFirst)));
            Assert.Equal(new[] { target }, process.Attachments);
            // An empty target value is replaced (K), two values are joined with a semicolon (A),
            // and a key the target lacks is appended (B); import fields follow the same rules.
            Assert.Equal(new[] { "K=v", "A=1;2", "B=3" }, target.DynamicFields.Select(f => f.Key + "=" + f.Value));
            Assert.Equal(new[] { "I=y", "J=x;z", "N=n" }, target.ImportFields.Select(f => f.Name + "=" + f.Value));
            // The source's alternatives move past the target's two media to index 2: F's
            // alternative joins the target's F, and G is added as a new field.
            Assert.Equal(new[] { "F:0,2", "G:2" }, target.ExtractionResults.Results.Select(f => f.ExtractionField.Name + ":" + string.Join(",", f.Alternatives.Select(a => a.MediaIndex))));

            // A target without extraction results takes the source's, still moved past its media.
            var bare = Doc("T", "t1");
            var withResults = Doc("T", "s1");
            withResults.ExtractionResults = Results(("F", 0));
            Run(Process(bare, withResults), Settings(MergeTypes.MergeToFirst));
            Assert.Equal(1, bare.ExtractionResults.Results.Single().Alternatives.Single().MediaIndex);
        }

        /// <summary>
        /// Builds one field per pair, each with a single alternative on the given medium and page
        /// 0.
        /// </summary>
        internal static ExtractionResults Results(params (string Name, int MediaIndex)[] fields)
        {
            var results = new ExtractionResults();
            foreach (var field in fields)
            {
                var result = new FieldResult() { ExtractionField = new ExtractionField() { Name = field.Name } };
                result.Alternatives.Add(new FieldAlternative() { MediaIndex = field.MediaIndex });
                results.Results.Add(result);
            }
            return results;
        }
    }
}
