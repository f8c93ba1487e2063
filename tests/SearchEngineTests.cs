/*
 * Checks that the search engine ranks synthetic spectra of tryptic peptides against target and
 * decoy FASTA files. The constructor writes three proteins to a fresh temporary folder as a target
 * database, and their reversed sequences as a decoy database. Dispose removes the folder. xUnit
 * builds a new instance for each test, so every test gets its own files. Each test gets an engine
 * from CreateEngine, feeds it spectra built by SpectrumOf, and inspects the result dictionary
 * keyed by spectrum id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MIVEVEX.MS_Annika.MS_Amanda.Core;
using MIVEVEX.MS_Annika.MS_Amanda.Utils;
using Xunit;

public class SearchEngineTests : IDisposable
{
    // Each protein is a chain of tryptic peptides; the decoy database holds the reversed proteins.
    private static readonly string[] Proteins =
    {
        "MSGLNEVAHKELVISLIVESKACDEFGHIKLMNPQSTVWYR",
        "GDSVQTLLPEAKTWAFEGNDLRVHYSPMEIRPDLK",
        "QAEFTSGLYDHRNPVWAGEMLKSTFHEIYGDR",
    };
    /// <summary>
    /// Proton mass, added to a neutral mass to give the m/z of a singly protonated ion.
    /// </summary>
    private static readonly double Proton = ChemicalUtils.Chemicals["p"].MonoMass;

    /// <summary>
    /// A Guid in the folder name keeps instances that run in parallel from sharing or deleting each
    /// other's files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "search-engine-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string _targetPath, _decoyPath;

    public SearchEngineTests()
    {
        Directory.CreateDirectory(_dir);
        _targetPath = Path.Combine(_dir, "target.fasta");
        _decoyPath = Path.Combine(_dir, "decoy.fasta");
        // Headers are numbered from 1 in file order. The assertions below expect protein
        // references to use that order (Proteins[0] is protein 1).
        File.WriteAllText(_targetPath, string.Concat(Proteins.Select((p, i) => $">sp|T{i + 1}|PROT{i + 1}\n{p}\n")));
        // Reversing protein 2 yields the tryptic peptide IEMPSYHVR (…DPR|IEMPSYHVR|LDNG…), which
        // no target protein contains.
        File.WriteAllText(_decoyPath, string.Concat(Proteins.Select((p, i) => $">REV_sp|T{i + 1}|PROT{i + 1}\n{new string(p.Reverse().ToArray())}\n")));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// With no paths given, the shared target file is used. Every target file is paired with the
    /// same decoy file. Trypsin cuts after K or R unless P follows. Peptides may have up to 2
    /// missed cleavages and 6 to 30 residues.
    /// </summary>
    private MSAmandaEngine CreateEngine(int maxRank = 5, params string[] targetPaths) =>
        new MSAmandaEngine("", "", 1.0, 1000,
            (targetPaths.Length > 0 ? targetPaths : new[] { _targetPath })
                .Select(p => new FastaDBFile(new AFastaFile(p, "target")) { fastaDecoy = new AFastaFile(_decoyPath, "decoy") }).ToList(),
            new InstrumentSetting(), new Enzyme { Name = "Trypsin", CleavageSites = "KR", CleavageInhibitors = "P", Offset = 1 }, true,
            new Tolerance(10, MassUnit.PPM), new Tolerance(0.02, MassUnit.DALTON), new List<Modification>(),
            MissedCleavages: 2, MaxRank: maxRank, MinimumPepLength: 6, MaximumPepLength: 30);

    /// <summary>Charge-2 spectrum of the peptide: its precursor and all singly charged b and y ions.</summary>
    private static Spectrum SpectrumOf(string peptide, int id)
    {
        // Residue masses in sequence order. A prefix sum of the first i of them gives the neutral
        // b-ion mass.
        var residues = peptide.Select(aa => ChemicalUtils.AminoAcids[aa].MonoMass).ToArray();
        var mass = ChemicalUtils.CalculatePeptideMass(peptide, true);
        var peaks = new List<AMassCentroid>();
        // i runs from 1 to Length - 1, giving one b and one y peak per cleavage. An 11-residue
        // peptide yields 20 peaks.
        for (int i = 1; i < peptide.Length; i++)
        {
            var b = residues.Take(i).Sum();
            peaks.Add(new AMassCentroid(b + Proton, 100, 1));
            // The full peptide mass minus the b prefix leaves the complementary y fragment. Adding
            // a proton gives its singly charged m/z.
            peaks.Add(new AMassCentroid(mass - b + Proton, 100, 1));
        }
        // The precursor is charge 2, so its m/z is mass / 2 + proton. Peaks are sorted by position
        // because b and y values interleave.
        return new Spectrum(id, id, new Precursor(mass / 2 + Proton, 2, 1e6, true), id,
            peaks.OrderBy(p => p.Position).ToList(), "raw", "raw", 1, null, null);
    }

    /// <summary>
    /// Peptide sequences are held as ASCII bytes.
    /// </summary>
    private static string Sequence(Peptide p) => Encoding.ASCII.GetString(p.Sequence);

    [Fact]
    public void PerformSearch_FindsTargetsAtRankOne_AndDecoyPeptideOnlyAmongDecoys()
    {
        // Tryptic peptides of target proteins 1, 2, 3, and one of reversed protein 2 (decoy only).
        var targets = new[] { (Peptide: "ELVISLIVESK", Protein: 1), (Peptide: "TWAFEGNDLR", Protein: 2), (Peptide: "NPVWAGEMLK", Protein: 3) };
        const string decoyPeptide = "IEMPSYHVR";
        // Target spectra get ids 1 to 3 and the decoy spectrum id 9, matching the result keys
        // checked below.
        var spectra = targets.Select((t, i) => SpectrumOf(t.Peptide, i + 1)).Append(SpectrumOf(decoyPeptide, 9)).ToList();

        var results = CreateEngine().PerformSearch(spectra);

        Assert.Equal(new[] { 1, 2, 3, 9 }, results.Keys.OrderBy(k => k));
        for (int i = 0; i < targets.Length; i++)
        {
            // First() is the best-scoring entry; its value must hold exactly one peptide.
            var best = results[i + 1].resultsFirstSearchTarget.First();
            var hit = Assert.Single(best.Value);
            Assert.Equal(targets[i].Peptide, Sequence(hit));
            Assert.Equal(1, hit.MSAmandaRank);
            // References are looked up by FASTA path, then by decoy flag, and give the protein
            // numbers.
            Assert.Equal(new[] { targets[i].Protein }, hit.ProteinReferences[_targetPath][false]);
            Assert.DoesNotContain(results[i + 1].resultsFirstSearchDecoy.SelectMany(s => s.Value), p => Sequence(p) == targets[i].Peptide);
        }

        var decoyResult = results[9];
        Assert.DoesNotContain(decoyResult.resultsFirstSearchTarget.SelectMany(s => s.Value), p => Sequence(p) == decoyPeptide);
        var decoyHit = Assert.Single(decoyResult.resultsFirstSearchDecoy.First().Value);
        Assert.Equal(decoyPeptide, Sequence(decoyHit));
        // Decoy references are filed under the decoy FASTA, protein 2 there.
        Assert.Equal(new[] { 2 }, decoyHit.ProteinReferences[_decoyPath][true]);
        Assert.False(decoyHit.ProteinReferences.ContainsKey(_targetPath));
    }

    [Fact]
    public void PerformSearch_TwoDatabases_BetterScoreOfTheSecondTakesTheOnlyRank()
    {
        // Same composition, so both fit the precursor; the first database holds only the worse match.
        var first = Path.Combine(_dir, "first.fasta");
        var second = Path.Combine(_dir, "second.fasta");
        File.WriteAllText(first, ">sp|P1|SHUFFLED\nSEVILSIVLEK\n");
        // SEVILSIVLEK and ELVISLIVESK have the same residues, so they have the same precursor mass
        // and both end in K.
        File.WriteAllText(second, ">sp|P2|TRUE\nELVISLIVESK\n");

        // MaxRank 1 keeps a single peptide. The match found in the second database must replace
        // the one found in the first.
        var results = CreateEngine(1, first, second).PerformSearch(new List<Spectrum> { SpectrumOf("ELVISLIVESK", 1) });

        var best = Assert.Single(results[1].resultsFirstSearchTarget);
        Assert.Equal("ELVISLIVESK", Sequence(Assert.Single(best.Value)));
    }

    [Fact]
    public void PerformSearch_NoSpectra_ReturnsEmptyResult()
    {
        // No spectra give an empty dictionary rather than null or an exception.
        Assert.Empty(CreateEngine().PerformSearch(new List<Spectrum>()));
    }
}
