/*
 * Integration tests for the example cross-link workflow. ExampleRun copies the shipped MGF and
 * FASTA into a fresh temp folder, builds an ExampleWorkflow that writes to out.1, and hangs Sink
 * nodes under the Detector and Search nodes to capture what they send downstream. DefaultRun runs
 * that workflow once, and xUnit shares it across WorkflowTests. Those tests check the captured
 * sink results and the entities read back through Reader. WorkflowRuleTests each build their own
 * ExampleRun and change parameters or input before calling Run, so their runs never touch the
 * shared fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MIVEVEX.MS_Annika.Example;
using MIVEVEX.MS_Annika.Search.Data;
using MIVEVEX.MS_Annika.Utils.Data;
using MIVEVEX.MS_Annika.Utils.ReportEntities;
using MIVEVEX.MS_Annika.Validator;
using MIVEVEX.MS_Annika.Validator.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;
using Thermo.PD.EntityDataFramework;
using Xunit;

/// <summary>Keeps what a node sends to its children.</summary>
public class Sink<T> : ProcessingNodeBase, IResultsSink<T>
{
    /// <summary>
    /// Each result the parent sends is appended in arrival order, so one send per run shows up as a
    /// single entry, which the tests check with Assert.Single.
    /// </summary>
    public List<T> Received { get; } = new List<T>();
    public void OnResultsSent(IProcessingNode sender, T result) => Received.Add(result);
}

/// <summary>The example workflow on copies of the shipped files, in a folder of its own.</summary>
public class ExampleRun
{
    // The shipped cross-links: scan, sequences and 1-based link sites of alpha and beta.
    public static readonly (int Scan, string A, int SiteA, string B, int SiteB)[] Shipped =
    {
        (101, "LVEFAGTKYIPNER", 8, "SVAEPLKQHGTDLLR", 7),
        (102, "DAPLTEKVAYLQR", 7, "GSQAVLDKWTFHEMR", 8),
        (103, "NLEQGKYDAFTEWR", 6, "AQFEKSTNPWGYDLAR", 5),
    };

    /// <summary>
    /// Every instance gets its own new temp directory, so edits to the copied input or outputs of
    /// one run never reach another.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("xl").FullName;
    public ExampleWorkflow Workflow { get; }
    public Sink<CrosslinkSpectrumCollection> DetectorOutput { get; } = new Sink<CrosslinkSpectrumCollection>();
    public Sink<List<CrosslinkSpectrumMatchDo>> SearchOutput { get; } = new Sink<List<CrosslinkSpectrumMatchDo>>();
    /// <summary>
    /// Points at the copy, not the shipped file, so a test may append to it safely.
    /// </summary>
    public string Mgf => Path.Combine(Folder, "example.mgf");
    public string Csv { get; private set; }
    /// <summary>
    /// A new reader is created on each access and reads back whatever the nodes persisted to the
    /// workflow's storage.
    /// </summary>
    public IEntityItemReader Reader => Workflow.Services.EntityDataStorageService.CreateEntityItemReader();

    public ExampleRun()
    {
        // The shipped files must sit beside the test assembly; File.Copy throws if either is
        // missing.
        foreach (var file in new[] { "example.mgf", "example.fasta" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Folder, file));
        // The output folder out.1 lies inside Folder, which the exporter test checks against the
        // CSV path.
        Workflow = new ExampleWorkflow(Path.Combine(Folder, "example.fasta"), Path.Combine(Folder, "out.1"));
        Workflow.Detector.AddChild(DetectorOutput);
        Workflow.Search.AddChild(SearchOutput);
    }

    public ExampleRun Run()
    {
        // Both the path and the parsed spectra are handed to the workflow, and the returned CSV
        // path is kept for the exporter test.
        Csv = Workflow.Run(Mgf, ExampleWorkflow.ReadMgf(Mgf));
        return this;
    }

    /// <summary>The Search node's best-scoring CSM of a scan.</summary>
    public CrosslinkSpectrumMatchDo Best(int scan) =>
        SearchOutput.Received.Single().Where(x => x.CrosslinkSpectrumMatch.FirstScan == scan).MaxElement(x => x.CombinedScore);

    /// <summary>
    /// Skip(1) drops the header, so the length counts data rows only.
    /// </summary>
    public static string[] Rows(string csv) => File.ReadAllLines(csv).Skip(1).ToArray();
}

public class DefaultRun : ExampleRun
{
    /// <summary>
    /// Running in the constructor lets the xUnit class fixture execute the workflow once for all
    /// WorkflowTests.
    /// </summary>
    public DefaultRun() => Run();
}

public class WorkflowTests : IClassFixture<DefaultRun>
{
    private readonly DefaultRun _run;

    public WorkflowTests(DefaultRun run) => _run = run;

    [Fact]
    public void Detector_SendsOnlySpectraWithDoublets_AndPersistsThem()
    {
        var sent = Assert.Single(_run.DetectorOutput.Received);
        // 105 is a linear peptide: no doublet, not sent.
        Assert.Equal(new[] { 101, 102, 103, 104 }, sent.Select(x => x.Spectrum.ScanNumber).OrderBy(x => x));
        Assert.All(sent, x => Assert.NotEmpty(x.Doublets));

        var persisted = _run.Reader.ReadAll<ReportDoubletItem>().ToList();
        // Distinct is needed because a spectrum may hold several doublets, each persisted as its
        // own item.
        Assert.Equal(new[] { 101, 102, 103, 104 }, persisted.Select(x => x.ScanNumber).Distinct().OrderBy(x => x));
        // Each spectrum's FoundDoublets value must equal its number of persisted doublets; a
        // missing value counts as 0, as for scan 105.
        foreach (var info in _run.Reader.ReadAll<MSnSpectrumInfo>())
            Assert.Equal(persisted.Count(x => x.SpectrumId == info.SpectrumID), (int)(info.AdditionalValues.GetValue("FoundDoublets") ?? 0));
    }

    [Fact]
    public void Search_TopCsmNamesThePairAndItsLinkSites_AndPersistsIt()
    {
        var csmDos = Assert.Single(_run.SearchOutput.Received);
        foreach (var (scan, a, siteA, b, siteB) in ExampleRun.Shipped)
        {
            var top = _run.Best(scan);
            // Both sides of each shipped scan's top match must be targets.
            Assert.False(top.AlphaDecoy || top.BetaDecoy);
            var csm = top.CrosslinkSpectrumMatch;
            // Ordering by sequence compares the pairs unordered, so a swap of alpha and beta still
            // passes while each site stays tied to its own sequence.
            Assert.Equal(new[] { (a, siteA), (b, siteB) }.OrderBy(x => x.Item1),
                new[] { (csm.SequenceA, csm.CrosslinkerPositionA), (csm.SequenceB, csm.CrosslinkerPositionB) }.OrderBy(x => x.Item1));
            Assert.Contains(_run.Reader.ReadAll<CrosslinkSpectrumMatch>(), x => x.ID == csm.ID);
        }
        // Every CSM of scan 104 is decoy on both sides, which is why it later yields the decoy
        // cross-link.
        Assert.All(csmDos.Where(x => x.CrosslinkSpectrumMatch.FirstScan == 104), x => Assert.True(x.AlphaDecoy && x.BetaDecoy));
    }

    [Fact]
    public void Validator_ShippedCrossLinksHigh_DecoyLow_OneBestCsmPerScanKept()
    {
        var crosslinks = _run.Reader.ReadAll<Crosslinks>().ToList();
        // Three shipped cross-links plus the one decoy from scan 104.
        Assert.Equal(4, crosslinks.Count);
        foreach (var (_, a, siteA, b, siteB) in ExampleRun.Shipped)
        {
            // Stored sequences bracket the linked residue, as in LVEFAGT[K]YIPNER, so the brackets
            // are stripped; either side may hold the alpha sequence.
            var xl = Assert.Single(crosslinks, x => x.SequenceA.Replace("[", "").Replace("]", "") == a || x.SequenceB.Replace("[", "").Replace("]", "") == a);
            Assert.Equal(MatchConfidence.High, (MatchConfidence)xl.AdditionalValues.GetValue("Confidence"));
            Assert.StartsWith("sp|XL", xl.AccessionA);
        }
        // The decoy cross-link is told apart by its negative PositionA.
        var decoy = Assert.Single(crosslinks, x => x.PositionA < 0);
        Assert.Equal(MatchConfidence.Low, (MatchConfidence)decoy.AdditionalValues.GetValue("Confidence"));

        // Top N = 1: of each scan's CSMs only the best stays, with its CSM-level confidence.
        var kept = _run.Reader.ReadAll<CrosslinkSpectrumMatch>().ToList();
        Assert.Equal(4, kept.Count);
        foreach (var csm in kept)
        {
            // The CSM kept for each scan must be the one with the highest CombinedScore there.
            Assert.Equal(_run.Best(csm.FirstScan).CsmId, csm.ID);
            Assert.Equal(csm.FirstScan == 104 ? MatchConfidence.Low : MatchConfidence.High, csm.MatchConfidence);
        }
    }

    [Fact]
    public void Exporter_WritesExtendedAndBasicCsv_LeavingTheDecoyOut()
    {
        Assert.Equal(Path.Combine(_run.Folder, "out.1"), Path.GetDirectoryName(_run.Csv));
        var extended = ExampleRun.Rows(_run.Csv);
        // Three rows: the decoy cross-link found by the validator is not exported.
        Assert.Equal(3, extended.Length);
        foreach (var (scan, a, siteA, b, siteB) in ExampleRun.Shipped)
            Assert.Contains(extended, r => r.StartsWith($"{a},{b},") || r.StartsWith($"{b},{a},"));

        var exporter = _run.Workflow.Exporter;
        // The exporter is run alone a second time with a new folder and the basic format, reading
        // the cross-links the default run already stored.
        exporter.OutputFolder.Value = Path.Combine(_run.Folder, "basic");
        exporter.ExportExtended.Value = false;
        exporter.OnNodeInitialized();
        exporter.Process();
        var basic = ExampleRun.Rows(Directory.GetFiles(exporter.OutputFolder.Value, "*.csv").Single());
        Assert.Equal(3, basic.Length);
        // In every basic row the fifth and sixth columns must read FALSE,FALSE.
        Assert.All(basic, r => Assert.Equal("FALSE,FALSE", string.Join(",", r.Split(',').Skip(4).Take(2))));
    }
}

public class WorkflowRuleTests
{
    [Fact]
    public void Search_MissingCrosslinkerModification_StopsWithCsmCreatorsError()
    {
        var run = new ExampleRun();
        // Without a crosslinker modification the run must throw, log exactly this error on the
        // Search node, and send nothing to the sink.
        run.Workflow.Search.CrosslinkerModification.Modification = null;
        Assert.Throws<InvalidOperationException>(() => run.Run());
        Assert.Contains(run.Workflow.Search.Messages, m => m.Level == Thermo.Magellan.MessageLevel.Error && m.Text == "Crosslink Modification not found! Aborting...");
        Assert.Empty(run.SearchOutput.Received);
    }

    [Fact]
    public void Validator_RefusesAParentOtherThanTheSearchNode()
    {
        // A Detector parent must make the validator's initialization throw ArgumentException.
        var detector = new MIVEVEX.MS_Annika.Detector.DetectorNode();
        var validator = new CrosslinkValidatorNode();
        detector.AddChild(validator);
        Assert.Throws<ArgumentException>(() => validator.OnNodeInitialized());
    }

    [Theory]
    [InlineData("site in protein")]
    [InlineData("peptide sequences")]
    public void Validator_GroupsCsmsOfOnePairInTwoScansToOneCrossLink(string groupBy)
    {
        var run = new ExampleRun();
        var mgf = File.ReadAllText(run.Mgf);
        // Takes the first spectrum block through its END IONS line and appends it again as scan
        // 201, so the pair of scan 101 is matched in two scans.
        var first = mgf.Substring(0, mgf.IndexOf("END IONS") + "END IONS".Length);
        File.AppendAllText(run.Mgf, "\n" + first.Replace("SCANS=101", "SCANS=201") + "\n");
        run.Workflow.Validator.GroupByParameter.Value = groupBy;
        run.Run();

        var crosslinks = run.Reader.ReadAllFlat<Crosslinks, CrosslinkSpectrumMatch>().ToList();
        // Still four cross-links, because the duplicate joins the cross-link of scan 101 under
        // either grouping, giving it NumberPsms 2.
        Assert.Equal(4, crosslinks.Count);
        var (merged, csms) = Assert.Single(crosslinks, x => x.Item1.NumberPsms == 2);
        Assert.Equal(new[] { 101, 201 }, csms.Select(x => x.FirstScan).OrderBy(x => x));
        Assert.Contains("LVEFAGT[K]YIPNER", new[] { merged.SequenceA, merged.SequenceB });
    }

    [Fact]
    public void Validator_Options_SeparateLinkTypeFdr_AndDecoysLeftOut()
    {
        var run = new ExampleRun();
        var validator = run.Workflow.Validator;
        // With separate FDR, the intra-link of scan 103 can be judged against the intra decoy; the
        // inter-links have no decoy.
        validator.SeparateIntraInterLinkFdr.Value = true;
        validator.IncludeDecoyCsmsInOutput.Value = false;
        validator.IncludeDecoyCrosslinksInOutput.Value = false;
        run.Run();

        var csms = run.Reader.ReadAll<CrosslinkSpectrumMatch>().ToList();
        // Scan 104 is absent because decoy CSMs are excluded from the output.
        Assert.Equal(new[] { 101, 102, 103 }, csms.Select(x => x.FirstScan).OrderBy(x => x));
        // The decoy pair lies in one decoy protein, an intra-link like 103; the inter-links have no
        // decoy to estimate an FDR from.
        Assert.Equal(MatchConfidence.High, csms.Single(x => x.FirstScan == 103).MatchConfidence);
        Assert.All(csms.Where(x => x.FirstScan != 103), x => Assert.Equal(MatchConfidence.Unknown, x.MatchConfidence));
        Assert.DoesNotContain(run.Reader.ReadAll<Crosslinks>(), x => x.PositionA < 0 || x.PositionB < 0);
    }

    [Fact]
    public void AlphaBetaConfidences_KeepTheLowerOfTheTwo_AndOnlyIdsInBoth()
    {
        // Id 1 gives min(High, Medium) = Medium and id 2 gives Low; ids 3 and 4 appear in only one
        // input and are dropped.
        var combined = CalculateConfidenceTuple.CombineAlphaBetaConfidences(
            new Dictionary<int, MatchConfidence> { [1] = MatchConfidence.High, [2] = MatchConfidence.Low, [3] = MatchConfidence.High },
            new Dictionary<int, MatchConfidence> { [1] = MatchConfidence.Medium, [2] = MatchConfidence.High, [4] = MatchConfidence.High });
        Assert.Equal(new[] { Tuple.Create(1, MatchConfidence.Medium), Tuple.Create(2, MatchConfidence.Low) }, combined.OrderBy(x => x.Item1));
    }

    [Fact]
    public void Exporter_WithoutCrossLinks_WritesNoFile()
    {
        // This run is never executed, so nothing is stored and the exporter only warns.
        var run = new ExampleRun();
        var exporter = run.Workflow.Exporter;
        exporter.OnNodeInitialized();
        exporter.Process();
        Assert.Empty(Directory.GetFiles(exporter.OutputFolder.Value));
        Assert.Contains(exporter.Messages, m => m.Level == Thermo.Magellan.MessageLevel.Warning);
    }
}
