// Does the workflow host's part: loads a merge settings profile, makes one document per argument,
// runs the merge step on them and prints the documents it leaves.
//   dotnet run --project example -- <settings.xml> <Type>=<file.pdf>[,<file.pdf>...] ...
using System;
using System.Linq;
using System.Threading;
using System.Xml;
using CEActMerge.Settings;
using CECommon;
using CECommon.Structures;

namespace CEActMerge.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var xml = new XmlDocument();
            xml.Load(args[0]);
            var settings = (MergeSettings)new MergeSettings().LoadFromXml(xml.DocumentElement, true);

            var process = new DocumentProcess();
            foreach (var arg in args.Skip(1))
            {
                var parts = arg.Split('=', 2);
                var doc = new WorkflowDocument();
                doc.DocumentTypes.Add(new DocumentType() { Id = Guid.NewGuid(), Name = parts[0] });
                doc.Media.AddRange(parts[1].Split(',').Select(f => new Medium(f)));
                process.Attachments.Add(doc);
            }

            try
            {
                using (var merger = new Merger(new ConsoleProgress(), 1, CancellationToken.None))
                    merger.Execute(process, settings, null);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            foreach (var doc in process.CurrentExportDocuments)
            {
                Console.WriteLine("Document: " + string.Join(", ", doc.DocumentTypes.Select(t => t.Name)));
                foreach (var medium in doc.Media)
                    Console.WriteLine("  " + medium.FileName + " (" + medium.PageCount + " pages)");
            }
            return 0;
        }

        /// <summary>
        /// Prints each progress message as it is reported.
        /// </summary>
        private class ConsoleProgress : IProgress<ProgressMessage>
        {
            public void Report(ProgressMessage value)
            {
                Console.WriteLine(value.Message);
            }
        }
    }
}
