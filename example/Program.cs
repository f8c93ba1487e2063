/*
 * The example: runs the whole cross-link workflow on an MGF and a FASTA file under the stand-in
 * host and prints the CSMs and cross-links with their scores and confidences.
 */
using System;
using System.IO;
using System.Linq;
using Thermo.PD.EntityDataFramework;

namespace MIVEVEX.MS_Annika.Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 1 for every failure (wrong argument count, a missing input file, an MGF without
        /// spectra, or any exception) and 0 only after all results are printed. The arguments are
        /// the MGF file, the FASTA file and the output folder, in that order.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: Example <spectra.mgf> <proteins.fasta> <output folder>");
                return 1;
            }
            // Only the first two arguments must exist as files, and the first missing one is
            // named. The output folder is not checked here.
            var missing = args.Take(2).FirstOrDefault(a => !File.Exists(a));
            if (missing != null)
            {
                Console.WriteLine($"File not found: {missing}");
                return 1;
            }
            try
            {
                var spectra = ExampleWorkflow.ReadMgf(args[0]);
                // ReadMgf keeps only blocks that open with BEGIN IONS and close with END IONS, so
                // a file without such blocks stops here, before any node is built.
                if (spectra.Count == 0)
                {
                    Console.WriteLine($"No MS2 spectra in {args[0]}");
                    return 1;
                }
                var workflow = new ExampleWorkflow(args[1], args[2]);
                // Run gives null when the exporter wrote no new CSV file; the last line then
                // prints "CSV: " with nothing after it.
                var csv = workflow.Run(args[0], spectra);
                // Reads back what the nodes stored in the workflow's entity store during Run.
                var reader = workflow.Services.EntityDataStorageService.CreateEntityItemReader();

                Console.WriteLine("CSMs:");
                // CombinedScore is an additional value, not a declared property. When it is
                // absent, GetValue gives null and the score prints empty.
                foreach (var csm in reader.ReadAll<CrosslinkSpectrumMatch>().OrderBy(x => x.FirstScan))
                    Console.WriteLine($"  scan {csm.FirstScan}: {csm.SequenceA}[{csm.CrosslinkerPositionA}] - {csm.SequenceB}[{csm.CrosslinkerPositionB}]" +
                                      $"  score {csm.AdditionalValues.GetValue("CombinedScore"):0.00}  {csm.MatchConfidence}");
                Console.WriteLine("Cross-links:");
                // Confidence is likewise an additional value and prints empty when it is not set.
                foreach (var xl in reader.ReadAll<Crosslinks>())
                    Console.WriteLine($"  {xl.AccessionA} {xl.SequenceA}[{xl.PositionA}] - {xl.AccessionB} {xl.SequenceB}[{xl.PositionB}]" +
                                      $"  {xl.LinkType}  {xl.AdditionalValues.GetValue("Confidence")}");
                Console.WriteLine($"CSV: {csv}");
                return 0;
            }
            catch (Exception e)
            {
                // Only the exception's message is printed, not its type or stack trace.
                Console.WriteLine($"Error: {e.Message}");
                return 1;
            }
        }
    }
}
