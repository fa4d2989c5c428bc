/*
 * Scores each incoming spectrum by how much of its intensity falls on a fixed set of target
 * masses, then passes on either the spectra at or above a threshold or those below it. Spectra
 * arrive through OnSpectraSent, which calls Filter to score and split the batch, stores every
 * score in a shared dictionary keyed by spectrum ID, writes that dictionary to a custom data
 * field, and forwards the chosen spectra to all registered sinks. SetParameters must run before
 * spectra arrive, since Filter and the tolerance check read the parameter fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.Utilities;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.BL.Data;

namespace GARSANO.GScore
{
    [ProcessingNode("65A7AABE-0039-4365-8EE3-7722051AD210",
     Category = "Spectrum Filters",
     DisplayName = "GARSANO-G-Score",
     Description = "Computes the G-Score (glycosylation score) for every spectrum.",
     MainVersion = 0, MinorVersion = 4)]
    [ProcessingNodeConstraints(UsageConstraint = UsageConstraint.AllowMultiple)]
    [LicenseFeature(Feature = "Discoverer_Base", Description = "Discoverer base license.",
        ShowIfNotAvailable = false)]
    public class GScore : ProcessingNode, ISpectrumSink, IDisplayInfo, ISpectrumSource
    {

        /// <summary>
        /// Sets the width of the window around each target mass; isMassToleranceMatch reads its
        /// unit and value.
        /// </summary>
        [ParameterInfo(Category = "1. Scoring Parameters", DisplayName = "Mass Tolerance",
            Description = "The mass tolerance of the reporter ions.",
            Subset = "ppm|Da|mmu", DefaultValue = "5 ppm", IsAdvanced = false,
            Position = 1)]
        public MassToleranceParameter MassTolerance;

        /// <summary>
        /// Compared with &gt;= against each spectrum's score in Filter.
        /// </summary>
        [ParameterInfo(Category = "1. Scoring Parameters", DisplayName = "G-Score Threshold",
            Description = "The G-Score threshold for filtering.", DefaultValue = "0.0",
            MinimumValue = "0.0", MaximumValue = "(unchecked)", Position = 2)]
        public DoubleParameter GScoreThreshold;

        /// <summary>
        /// When true the spectra scoring at or above the threshold are forwarded, otherwise those
        /// scoring below it.
        /// </summary>
        [ParameterInfo(Category = "1. Scoring Parameters", DisplayName = "Filter G-Scores >= Threshold",
            Description = "Determines whether the spectra with a G-Score higher than the threshold should be the result or not.",
            DefaultValue = "True", IsMultiSelect = false, IsAdvanced = false,
            Position = 3)]
        public BooleanParameter IsHigher;

        /// <summary>
        /// Created or fetched on each batch in OnSpectraSent, just before the scores are written
        /// through it.
        /// </summary>
        private CustomDataField customDataFieldGScore;



        /// <summary>
        /// Orders centroids from highest to lowest intensity, so the rank used in scoring is 1 for
        /// the most intense peak; equal intensities compare as 0.
        /// </summary>
        public class DescendingCentroidsComparer : IComparer<MassCentroid>
        {
            public int Compare(MassCentroid a, MassCentroid b)
            {
                if (a.Intensity < b.Intensity) return 1;
                if (a.Intensity > b.Intensity) return -1;
                else return 0;
            }
        }

        /// <summary>
        /// A missing key throws, and a value of another parameter type leaves the field null
        /// because of the as casts.
        /// </summary>
        public override void SetParameters(IDictionary<string, ProcessingNodeParameter> parameters)
        {
            MassTolerance = parameters["MassTolerance"] as MassToleranceParameter;
            GScoreThreshold = parameters["GScoreThreshold"] as DoubleParameter;
            IsHigher = parameters["IsHigher"] as BooleanParameter;
        }

        public void OnSpectraSent(object sender, MassSpectrumCollection spectra)
        {
            MassSpectrumCollection filteredSpectra = this.Filter(spectra);

            // The field is shown only when the workflow contains a node with the GUID below;
            // otherwise it stays hidden.
            var wf = base.ProcessingServices.WorkflowRepository.GetWorkflow();
            var nodes = wf.WorkflowTree.ProcessingNodes;
            DataVisibility visibility = DataVisibility.Hidden;
            if (nodes.Any(n => n.Guid == new Guid("AE8E9855-7798-4D65-A46D-2717BF79E6F3")))
            {
                visibility = DataVisibility.Normal;
            }

            // The field is bound to this node's number and holds doubles shown with two decimals.
            customDataFieldGScore = base.ProcessingServices.CustomDataService.
                GetOrCreateCustomDataField(base.WorkflowID, new Guid("EE4F2F02-C691-4973-9299-5FE821F89002"),
                 "G-Score", base.ProcessingNodeNumber, -1,
                 CustomDataTarget.SpectrumSearchResult, CustomDataType.Double, CustomDataAccessMode.Read,
                 visibility, GroupVisibility.Normal, null, PlotType.Histogram, "F2", 1);

            // Writes the whole dictionary, which is never cleared, so scores from all earlier
            // batches are written again with this one.
            base.ProcessingServices.CustomDataService.WriteDouble(customDataFieldGScore, spectrumIDToGScore);

            // Forwards only the subset Filter selected; the scores were already recorded for every
            // spectrum.
            this.SendSpectra(filteredSpectra);
        }


        /// <summary>
        /// Passes the end-of-input signal on to every downstream sink.
        /// </summary>
        public void OnAllSpectraSent(object sender, EventArgs eventArgs)
        {
            FireAllSpectraSentEvent();
        }

        #region ISpectrumSource Members

        public void SendSpectra(MassSpectrumCollection spectra)
        {
            foreach (var spectrumSink in m_spectrumSinks)
            {
                spectrumSink.OnSpectraSent(this, spectra);
            }
        }

        public void FireAllSpectraSentEvent()
        {
            foreach (var spectrumSink in m_spectrumSinks)
            {
                spectrumSink.OnAllSpectraSent(this, EventArgs.Empty);
            }
        }


        /// <summary>
        /// Registers a sink at most once, so a sink never receives the same batch twice.
        /// </summary>
        public void AddSpectrumSink(ISpectrumSink sink)
        {
            if (m_spectrumSinks.Contains(sink) == false)
            {
                m_spectrumSinks.Add(sink);
            }
        }

        public void RemoveSpectrumSink(ISpectrumSink sink)
        {
            m_spectrumSinks.Remove(sink);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Scores each spectrum and sorts it into one of two collections, returning the one chosen
        /// by IsHigher. Dictionary.Add throws if a spectrum ID has already been scored in this or
        /// an earlier batch.
        /// </summary>
        private MassSpectrumCollection Filter(MassSpectrumCollection spectra)
        {
            MassSpectrumCollection filteredSpectra = new MassSpectrumCollection();
            MassSpectrumCollection filteredOutSpectra = new MassSpectrumCollection();
            foreach (MassSpectrum spec in spectra)
            {
                // Sorts a copy, so the spectrum's own peak order is left as it was.
                MassCentroidCollection sortedPeaks = new MassCentroidCollection(spec.PeakCentroids);
                sortedPeaks.Sort(new DescendingCentroidsComparer()); 

                // The total covers all peaks, so each peak's share is its fraction of the whole
                // spectrum.
                double sumSpectrumIntensities = this.sumSpectrumIntensities(spec.PeakCentroids);
                double score = 0;          
                this.scoreReporterIonContribution(sortedPeaks, sumSpectrumIntensities, ref score);

                // Maps the summed share to 1 / -log10(share): a share of 0.1 gives 1, 0.01 gives
                // 0.5. A share of 0 gives Log10 of negative infinity, so the score becomes 0.
                score = 1.0 / (Math.Log10(score) * -1); 
                spectrumIDToGScore.Add(spec.Header.SpectrumID, score);

                // A NaN score, such as one from a spectrum whose intensities sum to zero, fails
                // this test and lands in the below-threshold collection.
                if (score >= GScoreThreshold.Value)
                {
                    filteredSpectra.Add(spec);
                }
                else
                {
                    filteredOutSpectra.Add(spec);
                }
            }
            if (IsHigher.Value)
            {
                return filteredSpectra;
            }
            else
            {
                return filteredOutSpectra;
            }
        }

        /// <summary>
        /// Adds each matching peak's share of total intensity divided by its intensity rank to the
        /// score. Example: a matching peak with intensity 50 out of a total of 200 at rank 2 adds
        /// 0.25 / 2 = 0.125. Peaks that match none of the masses add nothing.
        /// </summary>
        private void scoreReporterIonContribution(MassCentroidCollection sortedPeaks, double sumIntensities, ref double score)
        {
            double mass1 = 126.05495;
            double mass2 = 144.06551;
            double mass3 = 168.06552;
            double mass4 = 186.07608;
            double mass5 = 204.08665;
            double mass6 = 274.09270;
            double mass7 = 292.10267;

            double monoIsotopicMassTPEG = 163.6007;


            for (int i = 0; i < sortedPeaks.Count; i++)
            {
                int rank = (i + 1); 
                // Dividing by the rank makes a match among the most intense peaks weigh more than
                // the same share lower in the list.
                double scorePerPeak = ((sortedPeaks[i].Intensity / sumIntensities) / rank); 
                // A peak adds its contribution once, even if it lies within tolerance of more than
                // one target mass.
                if (isMassToleranceMatch(mass1, sortedPeaks[i].Position) || isMassToleranceMatch(mass2, sortedPeaks[i].Position) ||
                    isMassToleranceMatch(mass3, sortedPeaks[i].Position) || isMassToleranceMatch(mass4, sortedPeaks[i].Position) ||
                    isMassToleranceMatch(mass5, sortedPeaks[i].Position) || isMassToleranceMatch(mass6, sortedPeaks[i].Position) ||
                    isMassToleranceMatch(mass7, sortedPeaks[i].Position) ||
                    isMassToleranceMatch(monoIsotopicMassTPEG, sortedPeaks[i].Position)) 
                    score = score + scorePerPeak;
            }
        }


        /// <summary>
        /// Returns true when referenceMass lies strictly inside the tolerance window around
        /// searchMass; the bounds themselves do not match, and an unrecognised unit never matches.
        /// </summary>
        private bool isMassToleranceMatch(double searchMass, double referenceMass)
        {

            if (MassTolerance.Value.Unit.Equals(MassToleranceUnit.Da))
            {
                if (referenceMass < (searchMass + MassTolerance.Value.Tolerance) && referenceMass > (searchMass - MassTolerance.Value.Tolerance))
                {
                    return true;
                }

            }

            if (MassTolerance.Value.Unit.Equals(MassToleranceUnit.ppm))
            {
                // For ppm the half-width is searchMass × tolerance / 1,000,000; at 5 ppm around
                // 200.0 that is 0.001.
                if (referenceMass < ((searchMass) + ((searchMass) / 1000000) * MassTolerance.Value.Tolerance) && referenceMass > ((searchMass) - ((searchMass) / 1000000) * MassTolerance.Value.Tolerance))
                {
                    return true;
                }

            }

            if (MassTolerance.Value.Unit.Equals(MassToleranceUnit.mmu))
            {
                // For mmu the searchMass terms cancel, so the half-width is tolerance / 1000, for
                // example 0.005 for a tolerance of 5.
                if (referenceMass < ((searchMass) + (((searchMass) / (1000 * (searchMass))) * MassTolerance.Value.Tolerance)) && referenceMass > ((searchMass) - (((searchMass) / (1000 * (searchMass))) * MassTolerance.Value.Tolerance)))
                {
                    return true;
                }

            }
            return false;
        }


        /// <summary>
        /// Returns 0 for a spectrum with no peaks.
        /// </summary>
        private double sumSpectrumIntensities(MassCentroidCollection peaks)
        {
            double sumIntensities = 0;
            foreach (MassCentroid centroid in peaks)
            {
                sumIntensities += centroid.Intensity;
            }
            return sumIntensities;
        }

        #endregion

        #region Fields

        /// <summary>
        /// Downstream sinks in the order they were added; SendSpectra and FireAllSpectraSentEvent
        /// call them in that order.
        /// </summary>
        private List<ISpectrumSink> m_spectrumSinks = new List<ISpectrumSink>();
        /// <summary>
        /// Filled by Filter for every scored spectrum and read by OnSpectraSent when writing the
        /// custom data field.
        /// </summary>
        private IDictionary<int, double> spectrumIDToGScore = new Dictionary<int, double>();


        #endregion
    }
}
