/*
 *    This plugin for Proteome Discoverer (Thermo) filters spectra for reporter ions. 
 *    These spectra can be removed from the result set or the result set can be 
 *    filtered for their occurrence. 
 */

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using System.Text.RegularExpressions;

using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;

using Thermo.Magellan.Utilities;

namespace GARSANO.SugarQbSplit
{
    [ProcessingNodeAttribute("50A8D3DB-F222-43AE-ABCB-11ED22106D65", Category = "Spectrum Filters", DisplayName = "GARSANO-Reporter Ion Split", Description = "Filters spectra according to glycosylation presence", MainVersion = 0, MinorVersion = 11)]
    [ProcessingNodeConstraints(UsageConstraint = UsageConstraint.AppliesToWholeWorkflow)]
    [LicenseFeature(Feature = "Discoverer_Base", Description = "Discoverer base license.", ShowIfNotAvailable = false)]
    
    public class KassonadeSplit : ProcessingNode, ISpectrumSink, IDisplayInfo, ISpectrumSource
    {
        private List<ISpectrumSink> m_spectrumSinks = new List<ISpectrumSink>();
 	    /// <summary>
 	    /// Proton mass, used to convert between [M+H]+ and the other charge states.
 	    /// </summary>
 	    private double proton = 1.00727;

        private List<double> reporterIons = new List<double>();
        private List<double> intensityThresholds = new List<double>();
        private List<List<double>> reporterIonsChargeStates = new List<List<double>>();

        // Parameters
        [ParameterInfo(Category = "1. Filter Criteria",
                       DisplayName = "Reporter Ion(s) Mass",
                       Description = "Determines which reporter ion masses have to be considered for filtering.",
                       UnderlyingType = typeof(ReporterIonSelection),
                       DefaultValue = "204.08667",
                       IsMultiSelect = true,
                       IsAdvanced = false,
                       Position = 1)]
        public EnumParameter ReporterIonMass;

        [ParameterInfo(Category = "1. Filter Criteria",
                       DisplayName = "Remove Reporter Ions",
                       Description = "Determines whether to remove the selected and matched reporter ions from the spectra.",
                       DefaultValue = "False",
                       IsMultiSelect = false,
                       IsAdvanced = false,
                       Position = 2)]
        public BooleanParameter RemoveReporterIons;

        [ParameterInfo(Category = "1. Filter Criteria",
                       Description = "Determines the minimum number of reporter ions for the spectra to be filtered.",
                       DisplayName = "Minimum Reporter Ions",
                       DefaultValue = "1",
                       MinimumValue = "1",
                       MaximumValue = "(unchecked)",
                       Position = 3)]
        public IntegerParameter MinReporterIons;

        [ParameterInfo(Category = "1. Filter Criteria",
                       Description = "Determines the top N peaks among which the reporter ions are sought. \r\nIf the value is set to 0, the reporter ions are searched among all peaks with an intensity higher \r\nthan the base peak intensity multiplied by the intensity threshold",
                       DisplayName = "Top N Peaks",
                       DefaultValue = "0",
                       MinimumValue = "0",
                       MaximumValue = "(unchecked)",
                       Position = 4)]
        public IntegerParameter TopNPeaks;

        [ParameterInfo(Category = "1. Filter Criteria",
                       DisplayName = "Mass Tolerance",
                       Description = "The mass tolerance of the reporter ions.",
                       Subset = "ppm|Da|mmu",
                       DefaultValue = "5 ppm",
                       IsAdvanced = false,
                       Position = 5)]
        public MassToleranceParameter MassTolerance;

        [ParameterInfo(Category = "1. Filter Criteria",
                       DisplayName = "Filter Reporter Ion(s) Spectra",
                       Description = "Determines whether the spectra containing the reporter ion(s) should be the result or not.",
                       DefaultValue = "True",
                       IsMultiSelect = false,
                       IsAdvanced = false,
                       Position = 6)]
        public BooleanParameter IsSugar;

        [ParameterInfo(Category = "1. Filter Criteria",                        
                       Description = "Determines the intensity threshold compared to the base peak of considered peaks.",                       
                       DisplayName = "Intensity Threshold",                       
                       DefaultValue = "0.1",                        
                       MinimumValue = "0.0",                        
                       MaximumValue = "1.0",                        
                       Position = 7)]
        public DoubleParameter IntensityThreshold;

        [ParameterInfo(Category = "1. Filter Criteria",
                       DisplayName = "Reporter Ion File Selection",
		               Description = "Selects a file containing reporter ion masses [M+H]+ and their intensity threshold.\r\nThe file format has to look like this:\r\n    [reporter ion mass][ ][intensity threshold]\r\nwith [ ] being a whitespace and the intensity threshold being optional.\r\nThe decimal symbol needs to be '.' and new lines separate the entries.",
                       Position = 8,
                       IsAdvanced = false)]
        public FileSelectionParameter FileName;

        // Display names for reporter ion selection
        public enum ReporterIonSelection
        {
            [DisplayName("204.08667")]
            RI_1 = 204,

            [DisplayName("292.10267")]
            RI_2 = 292,

            [DisplayName("366.13947")]
            RI_3 = 366

        }
        public override void SetParameters(IDictionary<string, ProcessingNodeParameter> parameters)
        {
            ReporterIonMass = parameters["ReporterIonMass"] as EnumParameter;
            MassTolerance = parameters["MassTolerance"] as MassToleranceParameter;
            RemoveReporterIons = parameters["RemoveReporterIons"] as BooleanParameter;
            IsSugar = parameters["IsSugar"] as BooleanParameter;
            MinReporterIons = parameters["MinReporterIons"] as IntegerParameter;
            TopNPeaks = parameters["TopNPeaks"] as IntegerParameter;
            IntensityThreshold = parameters["IntensityThreshold"] as DoubleParameter;
            FileName = parameters["FileName"] as FileSelectionParameter;
            // The lists below are appended to and never cleared, so calling SetParameters again
            // adds every ion a second time.
            if (FileName.IsValueSet)
            {
                string content = "";
                using (System.IO.StreamReader sr = new System.IO.StreamReader(FileName.Value.ToString()))
                    while ((content = sr.ReadLine()) != null)
                    {
                        // Only lines that are exactly empty are skipped. Any other line must start
                        // with a number or double.Parse throws.
                        if (content != "")
                        {
                            // Commas become periods so "204,08667" parses under the invariant
                            // culture. Tokens are split on spaces only, so a tab between mass and
                            // threshold leaves one token that double.Parse rejects.
                            content = Regex.Replace(content, ",", ".");
                           
                            string[] values = content.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);


                            reporterIons.Add(double.Parse(values[0], CultureInfo.InvariantCulture));
                            // A line without a second value takes the global Intensity Threshold,
                            // so intensityThresholds stays the same length as reporterIons.
                            if (values.Length >= 2)
                            {
                                intensityThresholds.Add(double.Parse(values[1], CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                intensityThresholds.Add(IntensityThreshold.Value);
                            }
                        }
                    }
            }
            else
            {
                // Without a file only the selected list masses are used and intensityThresholds
                // stays empty. This path never calls the overload that reads it.
                foreach (string selectedMass in ReporterIonMass.ValueStrings)
                {
                    reporterIons.Add(double.Parse(selectedMass, CultureInfo.InvariantCulture));
                }
            }

            // Calculate charge states
            calculateReporterIonsChargeStates();
        }

        /// <summary>
        /// This method Receives spectra coming from an upstream node.
        /// It filters the spectra and sends the resulting spectra downstream. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="spectra"></param>
        public void OnSpectraSent(Object sender, MassSpectrumCollection spectra)
        {
            // Filter spectra
            MassSpectrumCollection resultSpectra = Filter(spectra);

            SendProcessingMessage("{0} spectra of {1} spectra passed the filter", resultSpectra.Count, spectra.Count);

            // Send spectra to the downstream sink 
            SendSpectra(resultSpectra);
        }

        /// <summary>
        /// This method notifies downstream nodes that all spectra have been sent from the upstream node
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        public void OnAllSpectraSent(Object sender, EventArgs eventArgs)
        {
            // notify the downstream nodes that all spectra have been sent
            FireAllSpectraSentEvent();
        }

        public void SendSpectra(MassSpectrumCollection spectra)
        {
            // Send the filtered spectra to the sink
            foreach (ISpectrumSink sink in m_spectrumSinks)
            {
                sink.OnSpectraSent(this, spectra);
            }
        }

        /// <summary>
        /// Notify the downstream nodes that all spectra have been sent
        /// </summary>
        public void FireAllSpectraSentEvent()
        {
            foreach (ISpectrumSink sink in m_spectrumSinks)
            {
                sink.OnAllSpectraSent(this, EventArgs.Empty);
            }
        }

        public void AddSpectrumSink(ISpectrumSink sink)
        {
            if (!m_spectrumSinks.Contains(sink))
            {
                m_spectrumSinks.Add(sink);
            }
        }

        public void RemoveSpectrumSink(ISpectrumSink sink)
        {
            m_spectrumSinks.Remove(sink);
        }

        /// <summary>
        /// Filters a spectrum based on the reporter ions it contains.
        /// </summary>
        /// <param name="spectra">A spectra collection.</param>
        /// <returns>Filtered spectra collection.</returns>
        private MassSpectrumCollection Filter(MassSpectrumCollection spectra)
        {
            MassSpectrumCollection sugarSpectra = new MassSpectrumCollection();
            MassSpectrumCollection noSugarSpectra = new MassSpectrumCollection();

            // Search each spectrum seperately
            foreach (MassSpectrum spectrum in spectra)
            {
                double basePeakIntensity = spectrum.Header.BasePeakIntensity;                            

                bool hasSugar = false;                                

                int numberReporterIons = 0;
                // Filter by reporter ion list given
                if (FileName.IsValueSet)
                {
                    // With a file, each reporter ion gets its own search list built with its own
                    // threshold. Otherwise one list is shared by all ions.
                    hasSugar = detectReporterIons(spectrum, out numberReporterIons);
                }
                // Filter output according to deisotoped lists or TopNPeaks 
                else
                {
                    List<double> searchSpectrum = null;
                    // A positive Top N takes precedence, and the intensity threshold is then
                    // ignored.
                    if (TopNPeaks.Value > 0)
                    {
                        // The masses sorted by intensity of the top n peaks are returned.                        
                        searchSpectrum = getTopNPeaks(spectrum, TopNPeaks.Value);
                    }
                    else
                    {
                        // This method returns a list of m/z values, which are above the intensity threshold given.
                        searchSpectrum = applyIntensityThreshold(spectrum, basePeakIntensity, IntensityThreshold.Value);
                    }
                    hasSugar = detectReporterIons(searchSpectrum, spectrum, out numberReporterIons);
                }


                // numberReporterIons counts distinct reporter ions, not charge states. hasSugar is
                // true whenever that count is at least 1, and MinReporterIons is at least 1, so
                // the count alone decides.
                if (hasSugar && numberReporterIons >= MinReporterIons.Value)
                {
                    sugarSpectra.Add(spectrum);
                }
                else
                {
                    noSugarSpectra.Add(spectrum);
                }
            }

            // Every spectrum lands in exactly one collection. IsSugar false passes on the spectra
            // lacking enough reporter ions.
            return IsSugar.Value ? sugarSpectra : noSugarSpectra;
        }



        /// <summary>
        /// Search for reporter io matches within a certain mass tolerance in a given list of masses.
        /// </summary>
        /// <param name="searchMass">Mass to search.</param>
        /// <param name="searchSpectrumMasses">List of masses to search in.</param>
        /// <returns>Matches of mass to tolerance window given from a list of masses.</returns>
        private List<double> getMassToleranceMatches(double searchMass, List<double> searchSpectrumMasses)
        {
            List<double> massToleranceMatch = searchSpectrumMasses.FindAll(
                            delegate(double candidate)
                            {
                                // 1 ppm = 1 mass * 10^-6, hence to get the difference between the two masses it has to be multiplied by 10^6.
                                if (MassTolerance.Value.Unit.Equals(MassToleranceUnit.ppm))
                                {
                                    // Bounds are exclusive. 5 ppm around 204.08667 is about
                                    // ±0.00102 Da.
                                    return (candidate < (searchMass + searchMass / 1000000 * MassTolerance.Value.Tolerance) 
                                            && candidate > (searchMass - searchMass / 1000000 * MassTolerance.Value.Tolerance));
                                }
                                else if (MassTolerance.Value.Unit.Equals(MassToleranceUnit.Da))
                                {
                                    return (candidate < (searchMass + MassTolerance.Value.Tolerance) 
                                            && candidate > (searchMass - MassTolerance.Value.Tolerance));
                                }
                                // 1 mmu = 1/1000 Da
                                else if (MassTolerance.Value.Unit.Equals(MassToleranceUnit.mmu))
                                {
                                    // searchMass / (1000d * searchMass) reduces to 1/1000, so 5
                                    // mmu is ±0.005 Da at any mass.
                                    return (candidate < (searchMass + searchMass / (1000d * searchMass) * MassTolerance.Value.Tolerance) 
                                            && candidate > (searchMass - searchMass / (1000d * searchMass) * MassTolerance.Value.Tolerance));
                                }
                                // Any other unit yields no matches.
                                return false; 
                            }
                );

            return massToleranceMatch;
        }


        /// <summary>
        /// Only considers the peaks of which the intensities are higher than the threshold.
        /// </summary>
        /// <param name="ms">The spectrum to get peaks from.</param>
        /// <param name="basePeakIntensity">Base peak which the threshold is compared to.</param>
        /// <param name="intensityThreshold">Threshold which is compared to the base peak.</param>
        /// <returns>List of masses which passed the threshold.</returns>
        private List<double> applyIntensityThreshold(MassSpectrum ms, double basePeakIntensity, double intensityThreshold)
        {
            MassCentroidCollection peakCentroids = ms.PeakCentroids;
            List<double> searchSpectrumMasses = new List<double>();

            // Use intensity threshold to restrict the masses from the spectra which are considered for reporter ion matching.
            for (int i = 0; i < peakCentroids.Count(); i++)
            {
                // The comparison is strict. With threshold 0.1 and a base peak of 1,000,000, only
                // peaks above 100,000 are kept. A threshold of 1.0 keeps only peaks above the
                // header's base peak intensity.
                if (peakCentroids[i].Intensity > (basePeakIntensity * (intensityThreshold)))
                {
                    searchSpectrumMasses.Add(peakCentroids[i].Position);
                }

            }

            return searchSpectrumMasses;
        }
        
        public class DescendingCentroidsComparer : IComparer<MassCentroid>
        {
            public int Compare(MassCentroid a, MassCentroid b)
            {
                if (a.Intensity < b.Intensity)
                    return 1;
                if (a.Intensity > b.Intensity)
                    return -1;
                else
                    return 0;
            }
        }
        /// <summary>
        /// Returns the masses of the top N peaks in a sorted manner.
        /// </summary>
        /// <param name="ms">The spectrum to get peaks from.</param>
        /// <param name="topN">Number of masses to return.</param>
        /// <returns>List of masses of the peaks with the highest intensity.</returns>
        private List<double> getTopNPeaks(MassSpectrum ms, int topN)
        {
            MassCentroidCollection peakCentroids = new MassCentroidCollection(ms.PeakCentroids);
            // Highest intensity first, so the first topN entries are the most intense peaks.
            peakCentroids.Sort(new DescendingCentroidsComparer());
            
            List<double> searchSpectrumMasses = new List<double>();

            // A spectrum with fewer than topN peaks returns all of them.
            for (int i = 0; i < topN && i < peakCentroids.Count; i++)
            {
                searchSpectrumMasses.Add(peakCentroids[i].Position);
            }

            return searchSpectrumMasses;
        }


        private void calculateReporterIonsChargeStates()
        {
            foreach (double rep in reporterIons)
            {
                List<double> theChargeStates = new List<double>();
                // File and list masses are [M+H]+. Subtracting the proton gives the neutral mass
                // M, and each entry is (M + z·proton)/z for z = 1..5. For 204.08667, z=1 gives
                // 204.08667 and z=2 gives 102.54697.
                double reporterIonMH = rep - proton;
                for (int charge = 1; charge <= 5; charge++)
                {
                    theChargeStates.Add((reporterIonMH + charge * proton) / charge);
                }

                // Entry k holds the charge states of reporterIons[k]. detectReporterIons(ms, ...)
                // relies on this index matching the one in intensityThresholds.
                reporterIonsChargeStates.Add(theChargeStates);
            }
        }

        /// <summary>
        /// Searches for reporter ions in a set of masses.
        /// </summary>
        /// <param name="searchSpectrumMasses">Set of masses to search.</param>
        /// <param name="ms">The spectrum where the masses come from. Needed to remove reporter ions.</param>
        /// <param name="numberReporterIons">Number of reporter ions in the spectrum.</param>
        /// <returns>True is at least one reporter ion was detected, false otherwise.</returns>
        private bool detectReporterIons(List<double> searchSpectrumMasses, MassSpectrum ms, out int numberReporterIons)
        {
            numberReporterIons = 0;
            bool hasSugar = false;

            foreach (List<double> chargeStates in reporterIonsChargeStates)
            {
                bool reporterIonDetected = false;

                // See if first reporter ion which matches is detected for each charge state given
                foreach (double chargeStateMass in chargeStates)
                {
                    // searchSpectrumMasses is built once before this loop, so a peak removed for
                    // one ion can still be matched by the next.
                    List<double> massToleranceMatch = getMassToleranceMatches(chargeStateMass, searchSpectrumMasses);


                    // The list is > 0, if there is at least one match in the tolerance window, 
                    // hence the result spectra will be added the spectra cluster.
                    if (massToleranceMatch.Count > 0)
                    {
                        hasSugar = true;
                        reporterIonDetected = true;
                    }

                    // Option to remove the found reporter ions.
                    if (RemoveReporterIons.Value)
                    {
                        foreach (double matchedMass in massToleranceMatch)
                        {
                            bool removedPeak = false;
                            for (int i = 0; i < ms.PeakCentroids.Count && !removedPeak; i++)
                            {
                                // Exact equality works because the matched masses were taken from
                                // the Position values of this same spectrum. Only the first
                                // centroid with that position is removed per match.
                                if (ms.PeakCentroids[i].Position == matchedMass)
                                {
                                    ms.PeakCentroids.RemoveAt(i);
                                    removedPeak = true;
                                }
                            }                        
                        }


                    }
                }

                // if reporter ion detected with at least one charge state from list
                if (reporterIonDetected)
                {
                    // Counted once per reporter ion, however many of its charge states matched.
                    numberReporterIons++;
                }

            }
            return hasSugar;
        }


        private bool detectReporterIons(MassSpectrum ms, out int numberReporterIons)
        {
            numberReporterIons = 0;
            bool hasSugar = false;

            for (int k = 0; k < reporterIons.Count; k++)
            {
                bool reporterIonDetected = false;
                // See if first reporter ion which matches is detected for each charge state given

                List<double> chargeStates = reporterIonsChargeStates.ElementAt(k);

                // Rebuilt for every ion after earlier removals, so a peak removed for one ion is
                // no longer seen by later ions.
                List<double> searchSpectrumMasses = null;
                if (TopNPeaks.Value > 0)
                {
                    // The masses sorted by intensity of the top n peaks are returned.                        
                    searchSpectrumMasses = getTopNPeaks(ms, TopNPeaks.Value);
                }
                else
                {
                    if (intensityThresholds.Count > 0)
                    {
                        // Uses the threshold read for ion k from the file.
                        searchSpectrumMasses = applyIntensityThreshold(ms, ms.Header.BasePeakIntensity, intensityThresholds.ElementAt(k));
                    }
                    else
                    {
                        // This method returns a list of m/z values, which are above the intensity threshold given.
                        searchSpectrumMasses = applyIntensityThreshold(ms, ms.Header.BasePeakIntensity, IntensityThreshold.Value);
                    }
                }
                foreach (double chargeStateMass in chargeStates)
                {
                    List<double> massToleranceMatch = getMassToleranceMatches(chargeStateMass, searchSpectrumMasses);

                    // The list is > 0, if there is at least one match in the tolerance window,  
                    // hence the result spectra will be added the spectra cluster.
                    if (massToleranceMatch.Count > 0)
                    {
                        hasSugar = true;
                        reporterIonDetected = true;
                    }

                    // Option to remove the found reporter ions.
                    if (RemoveReporterIons.Value)
                    {
                        foreach (double matchedMass in massToleranceMatch)
                        {
                            bool removedPeak = false;
                            for (int i = 0; i < ms.PeakCentroids.Count && !removedPeak; i++)
                            {
                                if (ms.PeakCentroids[i].Position == matchedMass)
                                {
                                    ms.PeakCentroids.RemoveAt(i);
                                    removedPeak = true;
                                }
                            }
                        }


                    }
                }

                // if reporter ion detected with at least one charge state from list
                if (reporterIonDetected)
                {
                    numberReporterIons++;
                }

            }
            return hasSugar;
        }
    }

}
