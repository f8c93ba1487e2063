/*
 * Describes a crosslinker by name and three masses, and parses crosslinker definitions and doublet
 * mass distances from option strings. The parsers are static, return plain values or collections,
 * and leave it to the caller to build a Crosslinker from them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MIVEVEX.MS_Annika.Utils.Data
{
    public class Crosslinker
    {
        public string Name { get; }

        public double CompleteMass { get; }

        public double LightPartMass { get; }

        public double MassAddition { get; }

        /// <summary>
        /// The constructor does not set this, so it stays null until a caller assigns it.
        /// </summary>
        public List<double> AcceptedDoubletDistances { get; set; }


        public Crosslinker(string name, double completeMass, double lightPartMass, double massAddition)
        {
            Name = name;
            CompleteMass = completeMass;
            LightPartMass = lightPartMass;
            MassAddition = massAddition;
        }

        /// <summary>
        /// parses the crosslinker identifier - the internal form is Name:[00.000,00.000,0.0000]: ...
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public static Tuple<string, double, double, double> ParseCrosslinker(string selectedCrosslinker)
        {
            // Takes the text before the first colon as the name, and splits the text after it on
            // commas; any further colon sections or extra comma values are ignored.
            var selectedCrosslinkerSplit = selectedCrosslinker.Split(':');

            if (selectedCrosslinkerSplit.Length >= 2)
            {
                var crosslinkerName = selectedCrosslinkerSplit.First();
                var crosslinkerMasses = selectedCrosslinkerSplit.ElementAt(1).Split(',');

                // Needs at least three values, each parsed with the invariant culture, for example
                // "Name:158.0,54.0,0.0" gives ("Name", 158.0, 54.0, 0.0); if any one fails,
                // execution falls through to the exception.
                if (crosslinkerMasses.Length >= 3 &&
                    double.TryParse(crosslinkerMasses.First(), NumberStyles.Float, CultureInfo.InvariantCulture, out var completeMass) &&
                    double.TryParse(crosslinkerMasses.ElementAt(1), NumberStyles.Float, CultureInfo.InvariantCulture, out var lightPartMass) &&
                    double.TryParse(crosslinkerMasses.ElementAt(2), NumberStyles.Float, CultureInfo.InvariantCulture, out var massAddition))
                {
                    return new Tuple<string, double, double, double>(crosslinkerName, completeMass, lightPartMass, massAddition);
                }
            }
            throw new NotSupportedException("Crosslink Parameter is in wrong format.");
        }

        /// <summary>
        /// Parse the last option - doublet difference
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public static Dictionary<int, List<double>> ParseCrosslinkerDoubletDeltasOptions(string selectedFragmentsString)
        {
            // The input is groups separated by '|', each written as "group:mass,mass".
            var deltaList = new Dictionary<int, List<double>>();

            foreach (var doubletDifferenceGroup in selectedFragmentsString.Split('|'))
            {
                var doubletDifferenceGroupSplit = doubletDifferenceGroup.Split(':');

                // A part with no colon, or whose key is not an integer, is skipped without any
                // warning.
                if (doubletDifferenceGroupSplit.Length < 2) continue;

                if (!int.TryParse(doubletDifferenceGroupSplit.ElementAt(0), out var group)) continue;

                foreach (var selectedMass in doubletDifferenceGroupSplit.ElementAt(1).Split(','))
                {
                    // if parsing the masses does not fail, add the mass to the list of selected masses
                    if (!double.TryParse(selectedMass, NumberStyles.Float, CultureInfo.InvariantCulture, out var distance)) continue;
                    
                    // A group is created only when one of its masses parses, and a repeated group
                    // key adds to the existing list.
                    if (!deltaList.ContainsKey(group))
                        deltaList.Add(group, new List<double>());

                    deltaList[group].Add(distance);
                }
            }

            // Throws only when no mass at all could be parsed across every group.
            if (deltaList.Count == 0)
                throw new NotSupportedException("Unable to parse fragment masses.");

            // Removes duplicates within each group while keeping first-occurrence order, for
            // example "1:2.0,2.0,3.0|x:1.0" gives {1: [2.0, 3.0]}.
            var distinctDeltaList = new Dictionary<int, List<double>>();

            foreach (var groupEntry in deltaList)
                distinctDeltaList[groupEntry.Key] = groupEntry.Value.Distinct().ToList();

            return distinctDeltaList;
        }

        /// <summary>
        /// Parse the last option - doublet difference
        /// </summary>
        /// <param name="selectedMasses"></param>
        /// <param name="sendWarning"></param>
        public static List<double> ParseDoubletDistances(string[] selectedMasses, Action<string> sendWarning)
        {
            // Keeps the input order and any duplicates.
            var massList = new List<double>();

            foreach (var selectedMass in selectedMasses)
            {
                // if parsing the masses does not fail, add the mass to the list of selected masses
                if (double.TryParse(selectedMass, NumberStyles.Float, CultureInfo.InvariantCulture, out var mass))
                {
                    massList.Add(mass);
                }
                //if parsing fails, send a warning containing the non-parsable string
                else
                {
                    // Each value that cannot be parsed raises one warning and is left out, so the
                    // list can come back empty without an exception.
                    sendWarning.Invoke($"'{selectedMass}' could not be parsed as a floating point number, " +
                                                 "which is required to identify difference between doublet ions. Skipping...");
                }
            }

            return massList;
        }
    }
}
