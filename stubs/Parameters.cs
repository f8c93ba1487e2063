// Stand-in for the host program's SDK: node parameters, their attributes, FASTA files, enzymes and modifications.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;

namespace Thermo.Magellan.BL.Data
{
    public interface IDataProvider
    {
        string[] DataDescriptors { get; }
        object GetByID(string dataDescriptor, int id);
        object GetByValueString(string dataDescriptor, string valueString);
        object GetByXml(string dataDescriptor, string xmlString);
        IEnumerable<object> GetData(string dataDescriptor);
    }

    public class FastaFile
    {
        public FastaFile(string fullPhysicalFileName)
        {
            FullPhysicalFileName = fullPhysicalFileName;
            VirtualFileName = Path.GetFileName(fullPhysicalFileName);
        }

        public string FullPhysicalFileName { get; }
        public string VirtualFileName { get; set; }
    }

    #region Parameter attributes

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public abstract class ParameterAttribute : Attribute
    {
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string DefaultValue { get; set; }
        public bool ValueRequired { get; set; }
        public int Position { get; set; }
        public bool IsHidden { get; set; }
        public bool IsAdvanced { get; set; }
    }

    public class DoubleParameterAttribute : ParameterAttribute
    {
        public string MinimumValue { get; set; }
        public string MaximumValue { get; set; }
    }

    public class IntegerParameterAttribute : ParameterAttribute
    {
        public string MinimumValue { get; set; }
        public string MaximumValue { get; set; }
    }

    public class BooleanParameterAttribute : ParameterAttribute
    {
    }

    public class StringParameterAttribute : ParameterAttribute
    {
        public string EditorGuid { get; set; }
    }

    public class StringSelectionParameterAttribute : ParameterAttribute
    {
        public string[] SelectionValues { get; set; }
        public bool IsMultiSelect { get; set; }
    }

    /// <summary>DefaultValue: a number and a unit (Da, mDa, ppm, eV), e.g. "10 ppm".</summary>
    public class MassToleranceParameterAttribute : ParameterAttribute
    {
    }

    /// <summary>DefaultValue: an enzyme name known to <see cref="EnzymeDefinition.FromName"/>, e.g. "Trypsin".</summary>
    public class EnzymeParameterAttribute : ParameterAttribute
    {
    }

    /// <summary>DefaultValue: see <see cref="ModificationParameter.SetValueFromString"/>.</summary>
    public class ModificationParameterAttribute : ParameterAttribute
    {
    }

    /// <summary>DefaultValue: FASTA file paths separated by ';'.</summary>
    public class FastaFileParameterAttribute : ParameterAttribute
    {
    }

    #endregion

    #region Parameters

    /// <summary>A node parameter; its value can be set from code or from text.</summary>
    public abstract class NodeParameter
    {
        public ParameterAttribute Attribute { get; private set; }

        /// <summary>Sets the value from text in the format of the attribute's DefaultValue.</summary>
        public abstract void SetValueFromString(string text);

        /// <summary>
        /// Creates each public parameter field or property of <paramref name="node"/> that has a
        /// parameter attribute, with the attribute's DefaultValue applied.
        /// </summary>
        public static void CreateParameters(object node)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            var type = node.GetType();
            var members = type.GetFields(flags).Select(f => (Member: (MemberInfo)f, Type: f.FieldType, Set: (Action<object>)(v => f.SetValue(node, v))))
                .Concat(type.GetProperties(flags).Where(p => p.CanWrite)
                    .Select(p => (Member: (MemberInfo)p, Type: p.PropertyType, Set: (Action<object>)(v => p.SetValue(node, v)))));
            foreach (var (member, memberType, set) in members)
            {
                var attribute = member.GetCustomAttribute<ParameterAttribute>(true);
                if (attribute == null || !typeof(NodeParameter).IsAssignableFrom(memberType) || memberType.IsAbstract) continue;
                var parameter = (NodeParameter)Activator.CreateInstance(memberType);
                parameter.Attribute = attribute;
                if (!string.IsNullOrEmpty(attribute.DefaultValue))
                {
                    parameter.SetValueFromString(attribute.DefaultValue);
                }
                set(parameter);
            }
        }

        internal static T Parse<T>(string text)
        {
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public abstract class NodeParameter<T> : NodeParameter
    {
        public T Value { get; set; }

        public override void SetValueFromString(string text) => Value = Parse<T>(text);
    }

    public class DoubleParameter : NodeParameter<double>
    {
    }

    public class IntegerParameter : NodeParameter<int>
    {
    }

    public class BooleanParameter : NodeParameter<bool>
    {
    }

    public class StringParameter : NodeParameter<string>
    {
    }

    public class SimpleSelectionParameter<T> : NodeParameter<T>
    {
    }

    public class SelectionParameter<T> : SimpleSelectionParameter<T>
    {
    }

    public class MassToleranceParameter : NodeParameter<MassTolerance>
    {
        public override void SetValueFromString(string text) => Value = MassTolerance.Parse(text);
    }

    public class EnzymeParameter : NodeParameter
    {
        public EnzymeDefinition Enzyme { get; set; }
        public CleavageSpecificity CleavageSpecificity { get; set; } = CleavageSpecificity.Full;

        public override void SetValueFromString(string text) => Enzyme = EnzymeDefinition.FromName(text);
    }

    /// <summary>A modification and the residues it is chosen for; unset means Modification null and no Acids.</summary>
    public class ModificationParameter : NodeParameter
    {
        public ModificationDefinition Modification { get; set; }
        public AminoAcidDO[] Acids { get; set; } = new AminoAcidDO[0];

        /// <summary>
        /// Reads "Name / +mass Da (residues)", e.g. "Oxidation / +15.995 Da (M)", or "None". The
        /// mass is the monoisotopic delta mass; the residues become both the targets and Acids.
        /// </summary>
        public override void SetValueFromString(string text)
        {
            var match = Regex.Match(text, @"^\s*(?<name>[^/]+?)\s*/\s*(?<mass>[-+]?[0-9.]+)\s*Da\s*\((?<acids>[A-Za-z]+)\)\s*$");
            if (!match.Success)
            {
                if (!text.Trim().Equals("None", StringComparison.OrdinalIgnoreCase))
                    throw new FormatException($"Not a modification: \"{text}\"");
                Modification = null;
                Acids = new AminoAcidDO[0];
                return;
            }
            var mass = double.Parse(match.Groups["mass"].Value, CultureInfo.InvariantCulture);
            Acids = match.Groups["acids"].Value.ToUpperInvariant().Select(c => new AminoAcidDO(c)).ToArray();
            Modification = new ModificationDefinition(ModificationDefinition.GetIdForName(match.Groups["name"].Value),
                match.Groups["name"].Value, match.Groups["name"].Value, mass, mass,
                Acids.Select(a => new ModificationTarget(a)));
        }
    }

    public class FastaFileParameter : NodeParameter
    {
        public List<FastaFile> Values { get; set; } = new List<FastaFile>();

        public override void SetValueFromString(string text) =>
            Values = text.Split(';').Where(x => x.Trim().Length > 0).Select(x => new FastaFile(x.Trim())).ToList();
    }

    #endregion
}

namespace Thermo.Magellan.Proteomics
{
    public enum MatchConfidence
    {
        AllConfidenceLevels = -1,
        Unknown = 0,
        Low = 1,
        Medium = 2,
        High = 3
    }

    public enum CleavageSpecificity { Full, SemiNTerminal, SemiCTerminal, Semi, Unspecific, NoCleavage }

    /// <summary>An enzyme: it cleaves at CleavageSites unless the next residue is one of CleavageInhibitors.</summary>
    public class EnzymeDefinition
    {
        private static readonly EnzymeDefinition[] Known =
        {
            new EnzymeDefinition("Trypsin", "KR", "P", 1),
            new EnzymeDefinition("Trypsin/P", "KR", "", 1),
            new EnzymeDefinition("Lys-C", "K", "P", 1),
            new EnzymeDefinition("Arg-C", "R", "P", 1),
            new EnzymeDefinition("Chymotrypsin", "FWYL", "P", 1),
            new EnzymeDefinition("Glu-C", "E", "P", 1),
            new EnzymeDefinition("Asp-N", "D", "", 0),
        };

        public EnzymeDefinition(string name, string cleavageSites, string cleavageInhibitors, int offset)
        {
            Name = name;
            CleavageSites = cleavageSites;
            CleavageInhibitors = cleavageInhibitors;
            Offset = offset;
        }

        public string Name { get; }
        public string CleavageSites { get; }
        public string CleavageInhibitors { get; }
        /// <summary>1: cleaves after (C-terminal to) the site, 0: before it.</summary>
        public int Offset { get; }

        public static EnzymeDefinition FromName(string name) =>
            Known.FirstOrDefault(e => e.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Unknown enzyme \"{name}\"");
    }

    public class AminoAcidDO
    {
        public AminoAcidDO(char oneLetterCode)
        {
            OneLetterCode = char.ToUpperInvariant(oneLetterCode);
            ID = OneLetterCode - 'A' + 1;
        }

        public int ID { get; }
        public char OneLetterCode { get; }
    }

    public class NeutralLoss
    {
        public NeutralLoss(double monoisotopicMass)
        {
            MonoisotopicMass = monoisotopicMass;
        }

        public double MonoisotopicMass { get; }
    }

    public class ModificationTarget
    {
        public ModificationTarget(AminoAcidDO aminoAcid, IEnumerable<NeutralLoss> neutralLosses = null)
        {
            AminoAcid = aminoAcid;
            NeutralLosses = neutralLosses?.ToList() ?? new List<NeutralLoss>();
        }

        public AminoAcidDO AminoAcid { get; }
        public List<NeutralLoss> NeutralLosses { get; }
    }

    /// <summary>A modification as defined in the host's chemistry; ID -1 means none.</summary>
    public class ModificationDefinition
    {
        private static readonly Dictionary<string, int> IdsByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public ModificationDefinition(int id, string name, string abbreviation, double deltaMonoisotopicMass,
            double deltaAverageMass, IEnumerable<ModificationTarget> modificationTargets)
        {
            ID = id;
            Name = name;
            Abbreviation = abbreviation;
            DeltaMonoisotopicMass = deltaMonoisotopicMass;
            DeltaAverageMass = deltaAverageMass;
            ModificationTargets = modificationTargets.ToList();
        }

        public int ID { get; }
        public string Name { get; }
        public string Abbreviation { get; }
        public double DeltaMonoisotopicMass { get; }
        public double DeltaAverageMass { get; }
        public List<ModificationTarget> ModificationTargets { get; }

        /// <summary>The same name always gets the same ID (1, 2, ... in order of first use).</summary>
        public static int GetIdForName(string name)
        {
            lock (IdsByName)
            {
                if (!IdsByName.TryGetValue(name, out var id))
                {
                    id = IdsByName.Count + 1;
                    IdsByName.Add(name, id);
                }
                return id;
            }
        }
    }
}
