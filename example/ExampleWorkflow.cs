/*
 * Does the host program's part for the example (and the workflow tests): reads an MGF file into
 * mass spectra, fills the stand-in host's store as the host does before the nodes run, and runs
 * Detector node -> Search node -> CrosslinkValidatorNode, then the XiViewExporterNode as a
 * post-processing node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MIVEVEX.MS_Annika.Detector;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using MIVEVEX.MS_Annika.Search;
using MIVEVEX.MS_Annika.Utils.FastaUtilities;
using MIVEVEX.MS_Annika.Validator;
using MIVEVEX.MS_Annika.xiViewExporter;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Data.Enums;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;
using Thermo.PD.EntityDataFramework;
using Modification = Thermo.PD.EntityDataFramework.Modification;

namespace MIVEVEX.MS_Annika.Example
{
    public class ExampleWorkflow
    {
        public const int FileId = 1;

        public DetectorNode Detector { get; } = new DetectorNode();
        public SearchNode Search { get; } = new SearchNode();
        public CrosslinkValidatorNode Validator { get; } = new CrosslinkValidatorNode();
        public XiViewExporterNode Exporter { get; } = new XiViewExporterNode();
        public ProcessingServices Services => Detector.ProcessingServices;

        public ExampleWorkflow(string fastaPath, string outputFolder)
        {
            Detector.AddChild(Search);
            Search.AddChild(Validator);
            Exporter.ProcessingServices = Services;
            // An MGF file holds no MS1 scans, so the precursor's isotope candidates are computed.
            Detector.UseTheoreticalMs1Peaks.Value = true;
            Search.FastaDatabase.Values = new List<FastaFile> { new FastaFile(Path.GetFullPath(fastaPath)) };
            // The exporter takes a last part with an extension for a file name; the ending separator
            // keeps a folder such as "out.1" a folder.
            Exporter.OutputFolder.Value = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputFolder)) + Path.DirectorySeparatorChar;
        }

        /// <summary>Returns the path of the CSV file that the exporter wrote.</summary>
        public string Run(string mgfPath, MassSpectrumCollection spectra)
        {
            FillStore(mgfPath, spectra);
            Detector.OnNodeInitialized();
            Search.OnNodeInitialized();
            Validator.OnNodeInitialized();
            Detector.OnResultsSent(null, spectra);
            Detector.OnAllParentNodesFinished();
            Search.OnAllParentNodesFinished();
            Validator.OnAllParentNodesFinished();

            var before = DateTime.Now.AddSeconds(-1);
            Exporter.OnNodeInitialized();
            Exporter.Process();
            return new DirectoryInfo(Exporter.OutputFolder.Value).GetFiles("*.csv")
                .Where(f => f.LastWriteTime >= before).OrderBy(f => f.LastWriteTime).LastOrDefault()?.FullName;
        }

        /// <summary>
        /// What the host stores before the nodes run: the workflow's input file, the target and
        /// decoy proteins (the decoys of the Search node's strategy, in target order), the
        /// modifications that the Search node may use, and one spectrum info per spectrum.
        /// </summary>
        private void FillStore(string mgfPath, MassSpectrumCollection spectra)
        {
            var store = Services.EntityDataStorageService;
            Services.CurrentWorkflow.GetWorkflow().InputFiles.Add(new WorkflowInputFile(FileId, Path.GetFullPath(mgfPath)));

            var fasta = Search.FastaDatabase.Values.Single();
            var enzyme = new Enzyme
            {
                Name = Search.Enzyme.Enzyme.Name, CleavageSites = Search.Enzyme.Enzyme.CleavageSites,
                CleavageInhibitors = Search.Enzyme.Enzyme.CleavageInhibitors, Offset = Search.Enzyme.Enzyme.Offset
            };
            var decoyPath = FastaFileHelperFactory.GetFastaFileHelperForString(Search.DecoyGenerationStrategy.Value, enzyme, fasta).DoTransform(true);
            store.InsertItems(Proteins<TargetProtein>(fasta.FullPhysicalFileName));
            store.InsertItems(Proteins<DecoyProtein>(decoyPath));

            store.InsertItems(new[] { Search.StaticModification, Search.DynamicModification, Search.CrosslinkerModification }
                .Where(m => m.Modification != null)
                .Select(m => new Modification
                {
                    ModificationID = m.Modification.ID, Name = m.Modification.Name,
                    DeltaMonoisotopicMass = m.Modification.DeltaMonoisotopicMass, PositionType = AminoAcidModificationPositionType.None
                }).ToList());

            store.InsertItems(spectra.Select(s => new MSnSpectrumInfo
            {
                WorkflowID = Detector.WorkflowID, SpectrumID = s.Header.SpectrumID, SpectrumFileID = s.Header.FileID
            }).ToList());
        }

        private static List<T> Proteins<T>(string fastaPath) where T : ReportProtein, new()
        {
            return FastaFileService.ReadEntries(fastaPath).Select(e => new T
            {
                UniqueSequenceID = FastaFileService.GetSequenceHashCode(e.Sequence), Accession = e.Header.Split(' ')[0],
                Description = e.Header, Sequence = e.Sequence
            }).ToList();
        }

        /// <summary>One MS2 spectrum per BEGIN IONS block; the scan number comes from SCANS.</summary>
        public static MassSpectrumCollection ReadMgf(string path)
        {
            var spectra = new MassSpectrumCollection();
            MassSpectrum spectrum = null;
            double precursorMz = 0, precursorIntensity = 0;
            int charge = 0;
            foreach (var line in File.ReadLines(path).Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                var value = line.Substring(line.IndexOf('=') + 1);
                var numbers = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => double.TryParse(x.TrimEnd('+'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0).ToArray();
                if (line == "BEGIN IONS")
                {
                    spectrum = new MassSpectrum { Precursor = new PrecursorInfo() };
                    spectrum.Header.SpectrumID = spectra.Count + 1;
                    spectrum.Header.FileID = FileId;
                    charge = 0;
                }
                else if (spectrum == null) continue;
                else if (line == "END IONS")
                {
                    if (!spectrum.Header.ScanNumbers.Any()) spectrum.Header.ScanNumbers.Add(spectrum.Header.SpectrumID);
                    spectrum.Precursor.MonoisotopicPeakCentroids.Add(new PeakCentroid(precursorMz, precursorIntensity, charge));
                    spectra.Add(spectrum);
                    spectrum = null;
                }
                else if (line.StartsWith("PEPMASS="))
                {
                    precursorMz = numbers[0];
                    precursorIntensity = numbers.Length > 1 ? numbers[1] : 0;
                }
                else if (line.StartsWith("CHARGE=")) charge = (int)numbers[0];
                else if (line.StartsWith("SCANS=")) spectrum.Header.ScanNumbers.Add((int)numbers[0]);
                else if (line.StartsWith("RTINSECONDS=")) spectrum.Header.RetentionTimeCenter = numbers[0] / 60;
                else if (char.IsDigit(line[0]) && numbers.Length >= 2) spectrum.PeakCentroids.Add(new PeakCentroid(numbers[0], numbers[1]));
            }
            return spectra;
        }
    }
}
