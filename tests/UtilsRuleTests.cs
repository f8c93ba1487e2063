/*
 * Exercises the crosslink utilities. It covers finding DSSO doublets in a synthetic spectrum and
 * persisting them to an in-memory EntityDataStore. It then turns the found doublets into
 * alpha/beta search spectra and fragment mass pairs, parses crosslinker strings under different
 * cultures, assigns FDR confidences, orders CSMs, and formats modification strings. FindDoublets
 * builds the spectrum and runs the processor, then persists the results. Three tests share it and
 * vary only whether the heavy partners and a second alpha/beta pair are present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using MIVEVEX.MS_Annika.Search.CrosslinkSeachUtils;
using MIVEVEX.MS_Annika.Search.Data;
using MIVEVEX.MS_Annika.Search.DataCreators;
using MIVEVEX.MS_Annika.Utils.Data;
using MIVEVEX.MS_Annika.Utils.EntityUtilities;
using MIVEVEX.MS_Annika.Utils.ReportEntities;
using MIVEVEX.MS_Annika.Utils.SettingsObjects;
using MIVEVEX.MS_Annika.Utils.Utils;
using MIVEVEX.MS_Annika.Validator;
using MIVEVEX.MS_Annika.Validator.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using MSnSpectrumInfo = Thermo.PD.EntityDataFramework.MSnSpectrumInfo;
using CrosslinkSpectrumMatch = Thermo.PD.EntityDataFramework.CrosslinkSpectrumMatch;
using Xunit;

public class UtilsRuleTests
{
    // DSSO: complete 158.00376, alkene stub 54.01056, thiol - alkene = 31.97207 (doublet spacing).
    private const double Complete = 158.00376, Alkene = 54.01056, Spacing = 31.97207;
    /// <summary>
    /// Neutral masses of the two linked peptides. Only their sum with Complete matters for the
    /// precursor.
    /// </summary>
    private const double MassAlpha = 1100.5432, MassBeta = 1500.7321;
    private const int SpectrumId = 7;
    private static readonly double Proton = ChemicalUtils.Chemicals["p"].MonoMass;
    // alkene + thiol + water make up the whole linker, so the precursor is alpha + beta + linker.
    private static readonly double PrecursorMass = MassAlpha + MassBeta + Complete;

    /// <summary>
    /// Neutral mass to m/z at charge z. For example, Mz(MassAlpha + Alkene, 2) = 1154.55376 / 2 +
    /// 1.00728 ≈ 578.284.
    /// </summary>
    private static double Mz(double mass, int z) => mass / z + Proton;

    private static (List<CrosslinkDoublets> Found, List<ReportDoubletItem> Persisted, MSnSpectrumInfo Info, Spectrum Spectrum) FindDoublets(
        bool withHeavyPeaks, bool secondPair = false)
    {
        // Only the thiol–alkene spacing is accepted as a doublet distance.
        var crosslinker = new Crosslinker("DSSO", Complete, Alkene, Spacing) { AcceptedDoubletDistances = new List<double> { Spacing } };
        var ms2 = new Tolerance(10, MassUnit.PPM);
        var eds = new EntityDataStore();
        var info = new MSnSpectrumInfo { WorkflowID = 1, SpectrumID = SpectrumId };
        // The spectrum info row must exist in the store before processing, because the processor
        // writes its FoundDoublets count there.
        eds.InsertItems(new[] { info });
        var processor = new CrossLinkSpectrumProcessor(new CrosslinkDoubletComparer(ms2), eds,
            new EntityDataStorageServiceHelper<MSnSpectrumInfo>(eds, new ProcessingNodeInfo("node", "node"), 1),
            new AnalysisSettings(ms2, 1, true, crosslinker), new double[0], 10, true);

        // Three unrelated singly charged peaks plus the charge-2 light (alkene) fragments of alpha
        // and beta.
        var peaks = new List<AMassCentroid>
        {
            new AMassCentroid(300.1234, 50, 1), new AMassCentroid(455.2871, 40, 1), new AMassCentroid(612.3317, 30, 1),
            new AMassCentroid(Mz(MassAlpha + Alkene, 2), 1000, 2), new AMassCentroid(Mz(MassBeta + Alkene, 2), 900, 2)
        };
        if (withHeavyPeaks)
        {
            // Heavy partners lie Spacing above in mass, which is Spacing / 2 ≈ 15.986 higher in
            // m/z at charge 2.
            peaks.Add(new AMassCentroid(Mz(MassAlpha + Alkene + Spacing, 2), 800, 2));
            peaks.Add(new AMassCentroid(Mz(MassBeta + Alkene + Spacing, 2), 700, 2));
        }
        if (secondPair)
        {
            // A second alpha/beta split of the same precursor: 150 Da moved from beta to alpha.
            foreach (var mass in new[] { MassAlpha + 150, MassBeta - 150 })
            {
                // Alpha + 150 and beta − 150 still sum to the same value, so this pair also
                // matches the precursor.
                peaks.Add(new AMassCentroid(Mz(mass + Alkene, 2), 600, 2));
                peaks.Add(new AMassCentroid(Mz(mass + Alkene + Spacing, 2), 500, 2));
            }
        }
        // PrecursorMass = 1100.5432 + 1500.7321 + 158.00376 = 2759.27906. At charge 4 its m/z is
        // 2759.27906 / 4 + 1.00728 ≈ 690.827.
        var spectrum = new Spectrum(11, SpectrumId, new Precursor(Mz(PrecursorMass, 4), 4, 1e6, true), 10.0,
            peaks.OrderBy(p => p.Position).ToList(), "raw", "raw", 1, null,
            new List<ViablePrecursorPeak> { new ViablePrecursorPeak(PrecursorMass, 0) });

        var found = processor.IdentifyCrosslinkDoubletsCombined(spectrum);
        // Persisting runs after identification, so the rows read back reflect what was found.
        processor.PersistDoublets();
        return (found, eds.ReadAll<ReportDoubletItem>().ToList(), info, spectrum);
    }

    [Fact]
    public void DoubletProcessor_FindsDssoDoubletPairMatchingPrecursor_AndPersistsIt()
    {
        var (found, persisted, info, _) = FindDoublets(withHeavyPeaks: true);

        var doublet = Assert.Single(found);
        var tol = new Tolerance(10, MassUnit.PPM);
        Assert.Equal(SpectrumId, doublet.SpectrumId);
        // Doublet positions are checked against neutral masses, so the processor is expected to
        // convert the charge-2 peaks to uncharged masses.
        Assert.True(tol.EqualWithTolerance(MassAlpha + Alkene, doublet.Doublets.Alpha.Light.Position));
        Assert.True(tol.EqualWithTolerance(MassAlpha + Alkene + Spacing, doublet.Doublets.Alpha.Heavy.Position));
        Assert.True(tol.EqualWithTolerance(MassBeta + Alkene, doublet.Doublets.Beta.Light.Position));
        Assert.True(tol.EqualWithTolerance(MassBeta + Alkene + Spacing, doublet.Doublets.Beta.Heavy.Position));
        // The representative uses the four observed peaks, not simulated partners.
        Assert.All(new[] { doublet.Doublets.Alpha.Light, doublet.Doublets.Alpha.Heavy, doublet.Doublets.Beta.Light, doublet.Doublets.Beta.Heavy },
            p => Assert.True(p.FoundInSpectrum));
        // Back to peptide masses: each light peak minus the alkene stub, plus the whole linker.
        var pair = doublet.ToFragmentMassPair();
        Assert.Equal(MassAlpha, pair.AlphaUnchargedMass, 3);
        Assert.Equal(MassBeta, pair.BetaUnchargedMass, 3);
        // Total = alpha + beta + complete linker = 2759.27906, the precursor mass.
        Assert.Equal(PrecursorMass, pair.TotalMass, 3);

        Assert.NotEmpty(persisted);
        Assert.All(persisted, x => Assert.Equal(SpectrumId, x.SpectrumId));
        Assert.Contains(persisted, x => x.IdentificationMode == "Evidence");
        Assert.Contains(persisted, x => x.IdentificationMode == "Indication");
        // Every persisted row needs its own id.
        Assert.Equal(persisted.Count, persisted.Select(x => x.Id).Distinct().Count());
        // The count stored on the spectrum info equals the number of persisted rows.
        Assert.Equal(persisted.Count, Assert.IsType<int>(info.AdditionalValues.GetValue("FoundDoublets")));
    }

    [Fact]
    public void DoubletProcessor_SpectrumWithoutDoubletSpacing_YieldsNothing()
    {
        // Without partners at the spacing distance no doublet can form. The FoundDoublets value is
        // then never written, so it stays null.
        var (found, persisted, info, _) = FindDoublets(withHeavyPeaks: false);

        Assert.Empty(found);
        Assert.Empty(persisted);
        Assert.Null(info.AdditionalValues.GetValue("FoundDoublets"));
    }

    [Fact]
    public void TwoDoubletPairsMatchingThePrecursor_BothGiveSearchSpectraAndFragmentMassPairs()
    {
        var (found, _, _, spectrum) = FindDoublets(withHeavyPeaks: true, secondPair: true);
        // One representative per alpha/beta split: the original pair and the 150 Da shifted pair.
        Assert.Equal(2, found.Count);
        var tolerance = new Tolerance(10, MassUnit.PPM);

        var creator = new SearchSpectraCreator(tolerance);
        creator.CreateAlphaBetaSpectraForSpectrum(new CrosslinkSpectrumDo(spectrum, found));
        // Each doublet pair gets its own temporary search spectrum id under the original spectrum
        // id.
        Assert.Equal(2, creator.SpectrumIdToTempIdMapping[SpectrumId].Count);
        var alphaMasses = creator.ToSearchAlphaSpectra.Select(s => s.Precursor.UnChargedMass).OrderBy(m => m).ToList();
        // The alpha spectra carry the alpha peptide masses: 1100.5432 and 1250.5432.
        Assert.Equal(MassAlpha, alphaMasses[0], 3);
        Assert.Equal(MassAlpha + 150, alphaMasses[1], 3);

        // Without a precursor mass no pair is filtered out before grouping.
        var pairCreator = new MinToPrecursorFragmentMassPairCreator(new FragmentMassPairComparer(tolerance), new MassTolerance(10, MassToleranceUnit.ppm));
        // Both pairs differ in their split, so grouping keeps two.
        Assert.Equal(2, pairCreator.CreateAndReduceFragmentMassPairs(found).Count);
    }

    [Fact]
    public void ParseCrosslinker_ReadsNameCompleteLightAndAddition()
    {
        // The format is name, a colon, then complete, light and addition masses separated by
        // commas.
        var parsed = Crosslinker.ParseCrosslinker("DSSO:158.00376,54.01056,31.97207");

        Assert.Equal(Tuple.Create("DSSO", 158.00376, 54.01056, 31.97207), parsed);

        // The same dot-formatted masses under a culture whose decimal separator is a comma.
        var previous = CultureInfo.CurrentCulture;
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        comma.NumberFormat.NumberGroupSeparator = ".";
        // The parser runs under a culture whose decimal separator is a comma. The assertions below
        // hold only if the masses are read without regard to the current culture.
        CultureInfo.CurrentCulture = comma;
        try
        {
            Assert.Equal(parsed, Crosslinker.ParseCrosslinker("DSSO:158.00376,54.01056,31.97207"));
            Assert.Equal(new List<double> { 31.97207 }, Crosslinker.ParseDoubletDistances(new[] { "31.97207" }, _ => { }));
        }
        finally
        {
            // The previous culture is restored even when an assertion fails, so later tests on
            // this thread are not affected.
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Theory]
    [InlineData("DSSO")]
    [InlineData("DSSO:158.00376,54.01056")]
    [InlineData("DSSO:158.00376,abc,31.97207")]
    [InlineData("")]
    public void ParseCrosslinker_MalformedString_Throws(string text)
    {
        // A missing name separator, too few masses, a non-numeric mass and an empty string must
        // all raise NotSupportedException.
        Assert.Throws<NotSupportedException>(() => Crosslinker.ParseCrosslinker(text));
    }

    [Fact]
    public void FdrCalculator_WalksScoresUpwards_ConfidenceNeverDrops()
    {
        var messages = new List<string>();
        // The thresholds are 0.1 for High and 0.7 for Medium. Any message the calculator emits is
        // collected in the messages list.
        var calculator = new FalseDiscoveryRateCalculator(0.1, 0.7, messages.Add);
        // Score -> decoy? ; given out of order on purpose (the calculator sorts by score).
        var tuples = new[] { (4, false), (1, false), (6, true), (2, true), (7, false), (3, false), (5, true) }
            .Select(x => CalculateConfidenceTuple.Create(x.Item1, x.Item1, x.Item2)).ToList();

        var result = calculator.CalculateConfidences(tuples);

        // Remaining decoys/targets at each score: 1: 3/4, 2: 3/3, 3: 2/3 (<= 0.7 -> Medium),
        // 4: 2/2 (above 0.7 again, still Medium), 5: 2/1, 6: 1/1, 7: 0/1 (<= 0.1 -> High).
        var expected = new Dictionary<int, MatchConfidence>
        {
            [1] = MatchConfidence.Low, [2] = MatchConfidence.Low, [3] = MatchConfidence.Medium, [4] = MatchConfidence.Medium,
            [5] = MatchConfidence.Medium, [6] = MatchConfidence.Medium, [7] = MatchConfidence.High
        };
        Assert.Equal(expected, result);
        Assert.Empty(messages);

        // Without decoys no FDR can be estimated: every match is Unknown and a message is sent.
        var noDecoys = calculator.CalculateConfidences(tuples.Where(t => !t.IsDecoy).ToList());
        Assert.All(noDecoys.Values, c => Assert.Equal(MatchConfidence.Unknown, c));
        // The run with decoys added no message, so this single message comes from the decoy-free
        // run.
        Assert.Single(messages);
    }

    [Fact]
    public void CsmComparer_HigherCombinedScoreFirst_NullEntryKeptFirst()
    {
        // The argument is presumably the tolerance used when comparing scores.
        var comparer = new CsmDoDescendingComparer(1e-9);
        CrosslinkSpectrumMatchDo Csm(double combined) =>
            new CrosslinkSpectrumMatchDo(new CrosslinkSpectrumMatch(), null, null, 1, 1, false, false, combined, 0, 0);
        var list = new List<CrosslinkSpectrumMatchDo> { Csm(2), null, Csm(5) };

        list.Sort(comparer);

        // Sorting puts the null entry first, then the combined scores in descending order (5
        // before 2).
        Assert.Equal(new double?[] { null, 5, 2 }, list.Select(x => x?.CombinedScore));
    }

    private static Peptide ModifiedPeptide(string sequence, params (int Slot, Modification Mod)[] mods)
    {
        // Slot 0 is the N-terminus and slot k is residue k counted from 1. In PEMTIDEK, slot 3 is
        // the M.
        var slots = new Modification[sequence.Length + 2];
        foreach (var (slot, mod) in mods) slots[slot] = mod;
        return new Peptide(Encoding.ASCII.GetBytes(sequence), slots, 0, true);
    }

    private static readonly Modification Oxidation = new Modification("Oxidation", "Oxidation", 15.994915, 15.9994, 'M', false, null, false, false, 35);
    private static readonly Modification Acetyl = new Modification("Acetyl", "Acetyl", 42.010565, 42.0367, 'X', false, null, true, false, 1);

    [Fact]
    public void ModificationStrings_NameResiduePositionsAndTermini()
    {
        // Acetyl on slot 0 reads as Nterm and Oxidation on slot 3 as M3.
        var pep = ModifiedPeptide("PEMTIDEK", (0, Acetyl), (3, Oxidation));
        var sameOxidized = ModifiedPeptide("PEMTIDEK", (3, Oxidation));

        Assert.Equal("Nterm(Acetyl);M3(Oxidation)", ModificationStringCalculator.CreateModificationStringForPosition(pep, "PEMTIDEK"));
        // A modified residue is written in lower case.
        Assert.Equal("PEmTIDEK", ModificationStringCalculator.CreateModifiedPeptideSequence(pep));
        // Across peptides the entries are ordered by position and listed once.
        Assert.Equal("Nterm(Acetyl);M3(Oxidation)",
            ModificationStringCalculator.CreateModificationsForMultiplePeptides(new[] { sameOxidized, pep }));
    }

    // Peptide.Modifications has Length + 2 slots: slot Length is the last residue, Length + 1 the C-terminus.
    [Theory]
    [InlineData(8, "K8(Oxidation)")]
    [InlineData(9, "Cterm(Oxidation)")]
    public void ModificationStrings_LastResidueAndCTerminus(int slot, string expected)
    {
        // Slot 8 is K, the eighth and last residue; slot 9 is the C-terminus.
        var pep = ModifiedPeptide("PEMTIDEK", (slot, Oxidation));

        Assert.Equal(expected, ModificationStringCalculator.CreateModificationStringForPosition(pep, "PEMTIDEK"));
    }
}
