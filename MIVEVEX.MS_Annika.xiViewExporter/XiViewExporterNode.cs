/*
 * A pipeline post-processing step that reads every crosslink with its spectrum matches and keeps
 * those that have matches and meet the chosen confidence. It writes them as CSV in the basic or
 * extended layout. OnNodeInitialized must run before Process, since it sets the folder and file
 * name that CreateFullFilename joins with a timestamp. Rows whose accessions are empty or flagged
 * as decoy are left out.
 */
namespace MIVEVEX.MS_Annika.xiViewExporter
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Thermo.Magellan.BL.Data;
    using Thermo.Magellan.BL.Processing;
    using Thermo.Magellan.Proteomics;
    using Thermo.PD.EntityDataFramework;


    /// <summary>
    /// The pipeline node XiViewExporter exports crosslinks into a csv file that can be viewed in xiView.
    /// </summary>
    [ProcessingNode("4846CF0B-0532-418F-8008-9DA1901CB0A6", Category = "Crosslinking",
       DisplayName = "MS Annika xiView Exporter", Description = "This node exports Crosslinks to view them in xiView",
       MainVersion = 0, MinorVersion = 1)]
    [LegalInformation(LegalNotice = "(C) Jane Doe, John Roe and Alex Poe,\r\n" +
       "  Northwind College\r\n" +
       "  Contoso Laboratory")]
    [ProcessingNodeConstraints(UsageConstraint = UsageConstraint.NotForTopDownData)]
    [ProcessingNodeAppearance(ImageSmallSource = "annika_logo_pd_16.png",
        ImageLargeSource = "annika_logo_pd_32.png")]
    public class XiViewExporterNode : PostProcessingNode
    {
        #region public parameters

        /// <summary>
        /// The folder path typed by the user; OnNodeInitialized strips characters not allowed in
        /// paths and creates the folder.
        /// </summary>
        [StringParameter(Category = "Settings", Description = "Folder name that the file is saved to.",
               EditorGuid = "5BF5DD2E-3F0F-4013-A297-2FFB3567AD01",
               DisplayName = "Folder name",
               ValueRequired = true, Position = 1)]
        public StringParameter OutputFolder;

        [StringParameter(Category = "Settings", Description = "The name of the output file",
               DisplayName = "File name", Position = 5,
               ValueRequired = true, DefaultValue = "xiViewExport")]
        public StringParameter OutputFileName;

        /// <summary>
        /// True selects ExtendedReportItem rows, false BasicReportItem rows.
        /// </summary>
        [BooleanParameter(Category = "Settings", Description = "Use the basic or the extended export",
               DisplayName = "Use extended export",
               ValueRequired = true, DefaultValue = "true", Position = 10)]
        public BooleanParameter ExportExtended;

        /// <summary>
        /// ParseMatchConfidence maps the option text to a MatchConfidence, so these strings and its
        /// case labels must match exactly.
        /// </summary>
        [StringSelectionParameter(Category = "Settings", DisplayName = "Confidence Level",
               Description = "Export only Crosslinks on or above this Confidence Level",
               SelectionValues = new[] { "1. All", "2. Low", "3. Medium", "4. High" },
               DefaultValue = "1. All", Position = 15,
               ValueRequired = true)]
        public SimpleSelectionParameter<string> ConfidenceLevel;

        #endregion

        #region private members

        /// <summary>
        /// Set once in OnNodeInitialized and read by CreateFullFilename.
        /// </summary>
        private string _fileName;
        private string _folderName;

        #endregion

        /// <summary>
        /// Called when the node is initialisized.
        /// </summary>
        public override void OnNodeInitialized()
        {
            // See https://docs.microsoft.com/en-us/windows/desktop/FileIO/naming-a-file#naming-conventions
            var regexFolder = new Regex(@"[*?""<>|]");
            // Removes *?"<>| before resolving to a full path; relative input resolves against the
            // process's current directory.
            var path = Path.GetFullPath(regexFolder.Replace(OutputFolder.Value, ""));
            string folder;
            // A path with an extension is taken as a file path and its directory is used instead,
            // so "D:\out\result.csv" gives "D:\out".
            if (Path.HasExtension(path))
                folder = Path.GetDirectoryName(path);
            else
                folder = path;
            // GetDirectoryName returns null for a root path such as "D:\", which is rejected here.
            if (folder == null)
            {
                throw new ArgumentException($"Path is invalid: {path}");
            }
            // Creates any missing parent folders and does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            _folderName = folder;

            // See https://docs.microsoft.com/en-us/windows/desktop/FileIO/naming-a-file#naming-conventions
            var regexFile = new Regex(@"[\\/:*?""<>| ]");
            // Strips path separators, colons, the other forbidden characters and spaces, then
            // drops any extension: "my export.csv" becomes "myexport".
            _fileName = Path.GetFileNameWithoutExtension(regexFile.Replace(OutputFileName.Value, ""));

            base.OnNodeInitialized();
        }

        /// <summary>
        /// Exports the crosslinks.
        /// </summary>
        public override void Process()
        {
            // Nothing is written when reading or validation fails; the check has already logged
            // why.
            if (!CheckAndReadCrosslinks(out var crosslinksWithCsms)) return;
            if (ExportExtended.Value)
            {
                DoExport(crosslinksWithCsms, ReportItemKind.Extended);
            }
            else
            {
                DoExport(crosslinksWithCsms, ReportItemKind.Basic);
            }
        }

        private void DoExport(List<Tuple<Crosslinks, IList<CrosslinkSpectrumMatch>>> crosslinksWithCsms, ReportItemKind kind)
        {
                // The file is named when it is opened, and an existing file of that name is
                // overwritten; the using block flushes and closes it even if a row throws.
                using (var writer = new StreamWriter(CreateFullFilename()))
                {
                    writer.WriteLine(ReportItemBase.GetHeader(kind));
                    var isFirstCrossLinking = true;
                    foreach (var (crosslink, csms) in crosslinksWithCsms)
                    {
                        if (isFirstCrossLinking)
                        {
                            // write all csms of the crosslink, ranked by score
                            var sortedCsms = csms.OrderByDescending(ReportItemBase.ParseScore);
                            // Rank 1 is the highest-scoring match of this crosslink; only extended
                            // rows carry the rank.
                            var rank = 1;
                            foreach (var csm in sortedCsms)
                            {
                                if (kind == ReportItemKind.Basic)
                                {
                                    var reportItem = new BasicReportItem(csm, crosslink);
                                    if (!reportItem.IsDecoy())
                                        writer.WriteLine(reportItem.CsvString());
                                }
                                else if (kind == ReportItemKind.Extended)
                                {
                                    var reportItem = new ExtendedReportItem(csm, crosslink, rank++);
                                    if (!reportItem.IsDecoy())
                                        writer.WriteLine(reportItem.CsvString());
                                }
                            }
                        }
                        else
                        {
                            var topCsm = csms.First();
                            if (csms.Count > 1)
                            {
                                topCsm = csms.Select(c => Tuple.Create(ReportItemBase.ParseScore(c), c))
                                    .OrderByDescending(x => x.Item1).First().Item2;
                            }
                            if (kind == ReportItemKind.Basic)
                            {
                                var reportItem = new BasicReportItem(topCsm, crosslink);
                                if (!reportItem.IsDecoy())
                                    writer.WriteLine(reportItem.CsvString());
                            }
                            else if (kind == ReportItemKind.Extended)
                            {
                                var reportItem = new ExtendedReportItem(topCsm, crosslink, 1);
                                if (!reportItem.IsDecoy())
                                    writer.WriteLine(reportItem.CsvString());
                            }
                        }
                    }
                }
        }

        private string CreateFullFilename()
        {
            // Local time to the second is appended, giving "<name>_yy-MM-dd_HH-mm-ss.csv", so two
            // exports within the same second get the same name.
            var now = DateTime.Now.ToString("yy-MM-dd_HH-mm-ss");
            return Path.Combine(_folderName, _fileName + "_" + now + ".csv");
        }

        private static MatchConfidence ParseMatchConfidence(string confidenceString)
        {
            // Unrecognised text falls back to AllConfidenceLevels, the same as the "1. All"
            // option.
            switch (confidenceString)
            {
                case "1. All":
                    return MatchConfidence.AllConfidenceLevels;
                case "2. Low":
                    return MatchConfidence.Low;
                case "3. Medium":
                    return MatchConfidence.Medium;
                case "4. High":
                    return MatchConfidence.High;
            }
            return MatchConfidence.AllConfidenceLevels;
        }

        private bool CheckAndReadCrosslinks(out List<Tuple<Crosslinks, IList<CrosslinkSpectrumMatch>>> crosslinksWithCsms)
        {
            crosslinksWithCsms = new List<Tuple<Crosslinks, IList<CrosslinkSpectrumMatch>>>();
            // load crosslinks
            var crosslinks = EntityDataService.CreateEntityItemReader().ReadAllFlat<Crosslinks, CrosslinkSpectrumMatch>().ToList();
            if (!crosslinks.Any())
            {
                SendAndLogWarningMessage("No Crosslinks found for export! Skipping export...");
                return false;
            }

            // filter for confidence level
            if (!crosslinks.First().Item1.TryGetValue("Confidence", out var _))
            {
                SendAndLogErrorMessage("Crosslink does not have \"Confidence\" property!");
                return false;
            }

            MatchConfidence minimumConfidence = ParseMatchConfidence(ConfidenceLevel.Value);

            // Crosslinks without matches are dropped first, which EdsContainsAdditionalValue
            // relies on. The stored confidence is then cast to MatchConfidence and kept when it is
            // not below the chosen level.
            var filtered =
                crosslinks.Where(x => x.Item2.Any())
                    .Where(x =>
                    {
                        if (x.Item1.TryGetValue("Confidence", out var confidence))
                        {
                            if ((MatchConfidence)confidence >= minimumConfidence)
                            {
                                return true;
                            }
                        }
                        return false;

                    }).ToList();
            if (!filtered.Any())
            {
                SendAndLogWarningMessage("No Crosslinks found for export. Exiting...");
                return false;
            }
            // These keys are checked only on the first match of the first kept crosslink; a later
            // match without them yields an empty position list or a score of 0 rather than an
            // error.
            var requiredProperties = new[] { "Ainprotein", "Binprotein", "AlphaTD", "BetaTD", "CombinedScore" };
            foreach (var propertyName in requiredProperties)
            {
                if (!EdsContainsAdditionalValue(filtered, propertyName))
                {
                    SendAndLogErrorMessage($"Missing required additional property \"{propertyName}\".");
                    return false;
                }
            }
            // The out value stays an empty list on every false return.
            crosslinksWithCsms = filtered;
            return true;
        }

        private bool EdsContainsAdditionalValue(List<Tuple<Crosslinks, IList<CrosslinkSpectrumMatch>>> crosslinksWithCsms,
            string propertyName)
        {
            // The caller must pass a non-empty list, since First throws on an empty one; the Any
            // guard covers a crosslink with no matches.
            return crosslinksWithCsms.First().Item2.Any() &&
                   crosslinksWithCsms.First().Item2.First().AdditionalValues.TryGetValue(
                       propertyName, out _);
        }
    }
}
