/*
 * First node of a cross-link workflow. It collects the MS2 spectra that the host sends, converts
 * each to a search spectrum, finds its cross-linker doublets by the chosen identification mode,
 * persists the doublets, and sends the spectra that hold doublets on as one
 * CrosslinkSpectrumCollection. Spectra without a monoisotopic precursor or without doublets are
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIVEVEX.MS_Annika.Utils.Categories;
using MIVEVEX.MS_Annika.Utils.Data;
using MIVEVEX.MS_Annika.Utils.EntityUtilities;
using MIVEVEX.MS_Annika.Utils.Logging;
using MIVEVEX.MS_Annika.Utils.SettingsObjects;
using MIVEVEX.MS_Annika.Utils.Utils;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;
using Thermo.PD.EntityDataFramework;
using DetectorCategories = MIVEVEX.MS_Annika.Utils.Categories.ParameterCategories.DetectorNodeParameterCategories;

namespace MIVEVEX.MS_Annika.Detector
{
    /// <summary>
    /// The node works in two phases: OnResultsSent only buffers incoming spectra, and every
    /// parameter is read and all detection, persisting and sending happen in
    /// OnAllParentNodesFinished, after the parents have delivered.
    /// </summary>
    [ProcessingNode("5B2E9C1D-7A44-4F0B-9E63-2C8D1F0A6B71", Category = "Crosslinking", DisplayName = ParameterCategories.DetectorNode, Description = "Detects cross-linker doublets in MS2 spectra", MainVersion = 0, MinorVersion = 1)]
    [LegalInformation(LegalNotice = "(C) Jane Doe, John Roe, Alex Poe and Sam Loe,\r\n" +
                                    "  Sample College\r\n" +
                                    "  Sample Lab")]
    [ProcessingNodeAppearance(ImageSmallSource = "annika_logo_pd_16.png", ImageLargeSource = "annika_logo_pd_32.png")]
    [ProcessingNodeConstraints(UsageConstraint = UsageConstraint.None)]
    [ConnectionPoint("IncomingSpectra", ConnectionDirection = ConnectionDirection.In, ConnectionMultiplicity = ConnectionMultiplicity.Single, ConnectionDisplayName = "Spectra")]
    [ConnectionPointDataContract("IncomingSpectra", "http://thermo.magellan.com/owl/DataTypes/MassSpectrum")]
    [ConnectionPoint("OutgoingCrossLinkSpectra", ConnectionDirection = ConnectionDirection.Out, ConnectionMultiplicity = ConnectionMultiplicity.Single, ConnectionDisplayName = "Cross-link Spectra")]
    [ConnectionPointDataContract("OutgoingCrossLinkSpectra", DataTypeNames.CrossLinkSpectra)]
    public class DetectorNode : ProcessingNode<CrosslinkSpectrumCollection>, IResultsSink<MassSpectrumCollection>
    {
        /// <summary>
        /// Every spectrum received, in arrival order; it is never cleared, and its Count is the
        /// total in the final log message, including spectra the converter later drops.
        /// </summary>
        private readonly List<MassSpectrum> _spectra = new List<MassSpectrum>();

        [MassToleranceParameter(Category = DetectorCategories.InputData,
            DisplayName = "MS2 tolerance",
            Description = "Mass tolerance of the fragment ions that form a doublet",
            ValueRequired = true,
            DefaultValue = "10 ppm",
            Position = 1)]
        public MassToleranceParameter Ms2Tolerance;

        [IntegerParameter(Category = DetectorCategories.InputData,
            DisplayName = "Minimum charge",
            Description = "Peaks with a lower charge are not used for doublets",
            ValueRequired = true,
            DefaultValue = "0",
            MinimumValue = "0",
            Position = 2)]
        public IntegerParameter MinimumCharge;

        /// <summary>
        /// Passed to MassSpectrumConverter together with UseTheoreticalMs1Peaks, so both settings
        /// only shape how precursor candidates are built during conversion.
        /// </summary>
        [IntegerParameter(Category = DetectorCategories.InputData,
            DisplayName = "MS1 isotope offset",
            Description = "How many isotope peaks below the picked precursor are also tried as monoisotopic peak",
            ValueRequired = true,
            DefaultValue = "1",
            MinimumValue = "0",
            Position = 3)]
        public IntegerParameter Ms1ChargeOffset;

        [BooleanParameter(Category = DetectorCategories.InputData,
            DisplayName = "Use theoretical MS1 peaks",
            Description = "Compute the lighter precursor candidates instead of reading them from the MS1 scan",
            ValueRequired = true,
            DefaultValue = "false",
            Position = 4,
            IsAdvanced = true)]
        public BooleanParameter UseTheoreticalMs1Peaks;

        // Parsed by Crosslinker.ParseCrosslinker: name, complete mass, light part mass and the
        // mass added to the light part in the heavy one.
        [StringParameter(Category = DetectorCategories.Crosslinker,
            DisplayName = "Crosslinker",
            Description = "Name:complete mass,light part mass,doublet mass difference",
            ValueRequired = true,
            DefaultValue = "DSSO:158.00376,54.01056,31.97207",
            Position = 1)]
        public StringParameter Crosslinker;

        /// <summary>
        /// Split on ',' with empty entries removed, so a trailing or doubled comma such as
        /// "31.97207,," yields the single entry "31.97207".
        /// </summary>
        [StringParameter(Category = DetectorCategories.Crosslinker,
            DisplayName = "Doublet distances",
            Description = "Accepted mass differences between the light and heavy peak of a doublet, separated by ','",
            ValueRequired = true,
            DefaultValue = "31.97207",
            Position = 2)]
        public StringParameter DoubletDistances;

        /// <summary>
        /// Not required, so the value may be null; the ?? "" before Split turns that into an empty
        /// array and thus no diagnostic ions.
        /// </summary>
        [StringParameter(Category = DetectorCategories.Crosslinker,
            DisplayName = "Diagnostic ions",
            Description = "Masses of the cross-linker's diagnostic ions, separated by ','",
            ValueRequired = false,
            DefaultValue = "",
            Position = 3,
            IsAdvanced = true)]
        public StringParameter DiagnosticIons;

        /// <summary>
        /// The choices are the enum member names via nameof, which lets Enum.Parse in
        /// OnAllParentNodesFinished turn the stored string back into the enum value.
        /// </summary>
        [StringSelectionParameter(Category = DetectorCategories.Identification,
            DisplayName = "Doublet pair identification mode",
            Description = "Evidence, Indication or both combined",
            SelectionValues = new[] { nameof(DoubletPairIdentificationMode.Evidence), nameof(DoubletPairIdentificationMode.Indication), nameof(DoubletPairIdentificationMode.Combined) },
            DefaultValue = nameof(DoubletPairIdentificationMode.Combined),
            ValueRequired = true,
            Position = 1)]
        public SimpleSelectionParameter<string> IdentificationMode;

        [IntegerParameter(Category = DetectorCategories.Identification,
            DisplayName = "Top N doublets",
            Description = "Only the N most intense doublets of a spectrum are paired",
            ValueRequired = true,
            DefaultValue = "10",
            MinimumValue = "1",
            Position = 2)]
        public IntegerParameter TopN;

        [BooleanParameter(Category = DetectorCategories.Identification,
            DisplayName = "Persist doublets",
            Description = "Store the found doublets",
            ValueRequired = true,
            DefaultValue = "true",
            Position = 3)]
        public BooleanParameter PersistDoublets;

        /// <summary>
        /// Goes into the CrosslinkDoubletComparer that the processor gets, so it decides which
        /// doublets of one spectrum count as duplicates.
        /// </summary>
        [MassToleranceParameter(Category = DetectorCategories.DoubletDuplicateElimination,
            DisplayName = "Duplicate tolerance",
            Description = "Doublets of one spectrum whose peaks agree within this tolerance are reported once",
            ValueRequired = true,
            DefaultValue = "10 ppm",
            Position = 1,
            IsAdvanced = true)]
        public MassToleranceParameter DuplicateTolerance;

        public void OnResultsSent(IProcessingNode sender, MassSpectrumCollection result)
        {
            // Only buffers; conversion and detection wait until all parent nodes have finished.
            _spectra.AddRange(result);
        }

        public override void OnAllParentNodesFinished()
        {
            // Set first, so log output from library code during the later steps reaches this
            // node's verbose messages.
            PDLogger.SetLoggingMethod(s => SendAndLogVerboseMessage(s, true));
            SendAndLogMessage("((VERSION)):" + AssemblyInfoHelper.GetAssemblyVersion());

            // The type is fully qualified because inside this class the simple name Crosslinker
            // resolves to the string parameter field. With the default
            // "DSSO:158.00376,54.01056,31.97207", the tuple holds DSSO, 158.00376, 54.01056 and
            // 31.97207, which go to the constructor in that order.
            var parsed = Utils.Data.Crosslinker.ParseCrosslinker(Crosslinker.Value);
            var crosslinker = new Crosslinker(parsed.Item1, parsed.Item2, parsed.Item3, parsed.Item4)
            {
                AcceptedDoubletDistances = Utils.Data.Crosslinker.ParseDoubletDistances(
                    DoubletDistances.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), SendAndLogWarningMessage)
            };
            // Diagnostic ions reuse the doublet distance parser, since both are comma lists of
            // masses, and both get SendAndLogWarningMessage as their callback.
            var diagnosticIons = Utils.Data.Crosslinker.ParseDoubletDistances(
                (DiagnosticIons.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), SendAndLogWarningMessage);

            var settings = new AnalysisSettings(Ms2Tolerance.ToTolerance(), MinimumCharge.Value, true, crosslinker);
            // One processor serves all spectra. Its PersistDoublets call after the loop takes no
            // arguments, so what it stores comes from state the processor builds during the
            // identification calls.
            var processor = new CrossLinkSpectrumProcessor(new CrosslinkDoubletComparer(DuplicateTolerance.ToTolerance()),
                EntityDataService,
                new EntityDataStorageServiceHelper<MSnSpectrumInfo>(EntityDataService, ProcessingNodeInfo, WorkflowID),
                settings, diagnosticIons, TopN.Value, PersistDoublets.Value);
            var converter = new MassSpectrumConverter(ProcessingServices, Ms1ChargeOffset.Value, UseTheoreticalMs1Peaks.Value);
            // Enum.Parse throws for a string that names no member; the selection list limits the
            // value to the three names.
            var mode = (DoubletPairIdentificationMode)Enum.Parse(typeof(DoubletPairIdentificationMode), IdentificationMode.Value);

            var collection = new CrosslinkSpectrumCollection();
            // Select is lazy, so each spectrum is converted just before it is searched; the
            // converter returns null for spectra it cannot use, and Where drops them before
            // doublet identification.
            foreach (var spectrum in _spectra.Select(converter.GetSpectrumFromMassSpectrum).Where(s => s != null))
            {
                // Any mode other than Evidence or Indication, which with the given choices means
                // Combined, goes to the combined identification.
                var doublets = mode == DoubletPairIdentificationMode.Evidence
                    ? processor.IdentifyCrosslinkDoubletsEvidence(spectrum)
                    : mode == DoubletPairIdentificationMode.Indication
                        ? processor.IdentifyCrosslinkDoubletsIndication(spectrum)
                        : processor.IdentifyCrosslinkDoubletsCombined(spectrum);
                // Only spectra with at least one doublet go on. For example, with 500 buffered
                // spectra of which 120 yield doublets, the message reads "120 of 500 spectra hold
                // cross-linker doublets."
                if (doublets.Any())
                    collection.Add(new CrosslinkSpectrumDo(spectrum, doublets));
            }

            // Called once, after every spectrum has been processed, so it covers the doublets of
            // all of them.
            processor.PersistDoublets();
            SendAndLogMessage($"{collection.Count} of {_spectra.Count} spectra hold cross-linker doublets.");

            SendResults(collection);
            // Fired after SendResults, naming the cross-link spectra type that was just sent on
            // the outgoing connection.
            FireProcessingFinishedEvent(new ResultsArguments(new[] { DataTypeNames.CrossLinkSpectra }));
            // The base call comes last, after results are sent and the finished event is fired.
            base.OnAllParentNodesFinished();
        }
    }
}
