// Stand-in for the host program's SDK: the host's result entities.
using Thermo.Magellan.BL.Data.Enums;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;

namespace Thermo.Magellan.BL.Data.Enums
{
    public enum AminoAcidModificationPositionType { None, AnyNTerminus, AnyCTerminus, ProteinNTerminus, ProteinCTerminus }
}

namespace Thermo.Magellan.BL.Data.Constants
{
    /// <summary>Role of a spectrum connected to a cross-link spectrum match.</summary>
    public enum CrosslinkSpectrumType { Precursor, Fragment }
}

namespace Thermo.PD.EntityDataFramework
{
    /// <summary>Link type; the other spellings are aliases of Intra and Inter.</summary>
    public enum CrosslinkType
    {
        Unknown = 0,
        Intra = 1,
        Inter = 2,
        Intralink = Intra,
        Interlink = Inter,
        INTRA = Intra,
        INTER = Inter
    }

    public class Modification : DynamicEntity
    {
        [EntityId(1)]
        public int ModificationID { get; set; }
        public string Name { get; set; }
        public double DeltaMonoisotopicMass { get; set; }
        public AminoAcidModificationPositionType PositionType { get; set; }
    }

    public class MSnSpectrumInfo : DynamicEntity
    {
        [EntityId(1)]
        public int WorkflowID { get; set; }
        [EntityId(2)]
        public int SpectrumID { get; set; }
        public int SpectrumFileID { get; set; }
    }

    public abstract class ReportProtein : DynamicEntity
    {
        /// <summary>Hash code of the sequence (FastaFileService.GetSequenceHashCode).</summary>
        [EntityId(1)]
        public long UniqueSequenceID { get; set; }
        public string Accession { get; set; }
        public string Description { get; set; }
        public string Sequence { get; set; }
        /// <summary>Percent of the sequence covered by peptides.</summary>
        public double Coverage { get; set; }
    }

    public class TargetProtein : ReportProtein
    {
    }

    public class DecoyProtein : ReportProtein
    {
    }

    public abstract class PeptideSpectrumMatch : DynamicEntity
    {
        [EntityId(1)]
        public int WorkflowID { get; set; }
        [EntityId(2)]
        public int PeptideID { get; set; }
        public string Sequence { get; set; }
        public string ModifiedSequence { get; set; }
        public string Modifications { get; set; }
        public short Charge { get; set; }
        public short OriginalPrecursorCharge { get; set; }
        public double MassOverCharge { get; set; }
        public double Mass { get; set; }
        public double TheoreticalMass { get; set; }
        public double DeltaMassInDa { get; set; }
        public double DeltaMassInPPM { get; set; }
        public double Intensity { get; set; }
        public double RetentionTime { get; set; }
        public int FirstScan { get; set; }
        public int LastScan { get; set; }
        public string SpectrumFileName { get; set; }
        public int SpectrumFileId { get; set; }
        public string StudyFileId { get; set; }
        public short MissedCleavages { get; set; }
        public string IonsMatched { get; set; }
        public int MatchedIonsCount { get; set; }
        public int TotalIonsCount { get; set; }
        public int SearchEngineRank { get; set; }
        public int ConcatenatedRank { get; set; }
        public int Rank { get; set; }
        public double DeltaCn { get; set; }
        public double DeltaScore { get; set; }
        public string IdentifyingNodeTypeName { get; set; }
        public string IdentifyingNodeName { get; set; }
        public string IdentifyingNodeSearchID { get; set; }
        public MatchConfidence MatchConfidence { get; set; }
    }

    public class TargetPeptideSpectrumMatch : PeptideSpectrumMatch
    {
    }

    public class CrosslinkSpectrumMatch : DynamicEntity
    {
        [EntityId(1)]
        public int WorkflowId { get; set; }
        [EntityId(2)]
        public int ID { get; set; }
        /// <summary>Same as WorkflowId.</summary>
        public int WorkflowID { get => WorkflowId; set => WorkflowId = value; }
        public int RawFileId { get; set; }
        /// <summary>Same as RawFileId.</summary>
        public int SpectrumFileId { get => RawFileId; set => RawFileId = value; }
        public string SpectrumFileName { get; set; }
        public string SpectrumFilePath { get; set; }
        public string StudyFileId { get; set; }
        public int FirstScan { get; set; }
        public double RetentionTime { get; set; }
        public short ChargeState { get; set; }
        public double Mz { get; set; }
        public double MonoisotopicMass { get; set; }
        public double TheoreticalGroupingMass { get; set; }
        public double DeltaMass { get; set; }
        public string Sequence { get; set; }
        public string SequenceA { get; set; }
        public string SequenceB { get; set; }
        public string ChargeA { get; set; }
        public string ChargeB { get; set; }
        public string MzA { get; set; }
        public string MzB { get; set; }
        public double MzPrecisionA { get; set; }
        public double MzPrecisionB { get; set; }
        public string Crosslinker { get; set; }
        public int CrosslinkerPositionA { get; set; }
        public int CrosslinkerPositionB { get; set; }
        public string CrosslinkDetectionStrategy { get; set; }
        public CrosslinkType LinkType { get; set; }
        public MatchConfidence MatchConfidence { get; set; }
    }

    public class Crosslinks : DynamicEntity
    {
        [EntityId(1)]
        public int WorkflowId { get; set; }
        [EntityId(2)]
        public int ID { get; set; }
        public string SequenceA { get; set; }
        public string SequenceB { get; set; }
        public int PositionA { get; set; }
        public int PositionB { get; set; }
        public string AccessionA { get; set; }
        public string AccessionB { get; set; }
        public string ProteinDescriptionA { get; set; }
        public string ProteinDescriptionB { get; set; }
        public string Crosslinker { get; set; }
        public int NumberPsms { get; set; }
        public int ParentProteinCount { get; set; }
        public CrosslinkType LinkType { get; set; }
    }
}
