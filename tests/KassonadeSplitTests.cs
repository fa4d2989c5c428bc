/*
 * Checks which spectra KassonadeSplit forwards, using Nodes.Spectra for input and Host settings
 * for parameters. The cases cover the IsSugar direction, 1+ and 2+ ions, the Top N or threshold
 * peak search, the minimum ion count, ion removal, peak order and an ion file.
 */
using System.IO;
using System.Linq;
using GARSANO.Example;
using GARSANO.SugarQbSplit;
using Thermo.Magellan.MassSpec;
using Xunit;

namespace GARSANO.Tests
{
    public class KassonadeSplitTests
    {
        // Spectrum 1 holds the HexNAc oxonium ion 204.08667 as 1+, spectrum 2 as 2+, spectrum 3 not at all.
        [Theory]
        [InlineData("True", new[] { 1, 2 })]
        [InlineData("False", new[] { 3 })]
        public void PassesTheSpectraThatHoldOrLackTheReporterIon(string isSugar, int[] passed)
        {
            // 102.54697 is (204.08667 + 1.00728) / 2, the same ion carrying a second proton.
            Assert.Equal(passed, Nodes.Passed(new Host("KassonadeSplit.IsSugar=" + isSugar), new KassonadeSplit(),
                Nodes.Spectra("204.08667 80;500 100", "102.54697 80;500 100", "300 80;500 100")));
        }

        // The reporter ion is the third most intense peak, at 0.2 of the base peak; Top N Peaks, when set, goes before the threshold.
        [Theory]
        [InlineData("KassonadeSplit.IntensityThreshold=0.3", false)]
        [InlineData("KassonadeSplit.TopNPeaks=3 KassonadeSplit.IntensityThreshold=0.3", true)]
        [InlineData("KassonadeSplit.TopNPeaks=2", false)]
        public void SearchesTheTopNPeaksOrThePeaksAboveTheIntensityThreshold(string settings, bool passes)
        {
            // Each space-separated setting becomes its own Host argument. With base peak 100, the
            // ion's 20 gives 0.2, under a threshold of 0.3. Top 3 (500, 400, 204.08667) holds it;
            // top 2 does not.
            int[] passed = Nodes.Passed(new Host(settings.Split(' ')), new KassonadeSplit(), Nodes.Spectra("500 100;400 90;204.08667 20;300 10"));
            Assert.Equal(passes, passed.Length == 1);
        }

        [Fact]
        public void KeepsThePassedSpectrumInMzOrderWithTopNPeaks()
        {
            MassSpectrumCollection spectra = Nodes.Spectra("204.08667 80;300 10;500 100");
            Assert.Equal(new[] { 1 }, Nodes.Passed(new Host("KassonadeSplit.TopNPeaks=2"), new KassonadeSplit(), spectra));
            // Reads the input spectrum after the run, so any reordering or trimming the node did
            // in place would show here.
            Assert.Equal(new[] { 204.08667, 300, 500 }, spectra[0].PeakCentroids.Select(peak => peak.Position));
        }

        [Fact]
        public void PassesOnlyTheSpectraWithTheMinimumNumberOfReporterIons()
        {
            var host = new Host("KassonadeSplit.ReporterIonMass=204.08667,292.10267", "KassonadeSplit.MinReporterIons=2");
            Assert.Equal(new[] { 1 }, Nodes.Passed(host, new KassonadeSplit(), Nodes.Spectra("204.08667 80;292.10267 60;500 100", "204.08667 80;500 100")));
        }

        [Fact]
        public void RemovesTheMatchedReporterIonsOfEachChargeFromThePassedSpectrum()
        {
            MassSpectrumCollection spectra = Nodes.Spectra("204.08667 80;102.54697 60;500 100");
            Assert.Equal(new[] { 1 }, Nodes.Passed(new Host("KassonadeSplit.RemoveReporterIons=True"), new KassonadeSplit(), spectra));
            // Both the 1+ peak and its 2+ form at 102.54697 are gone.
            Assert.Equal(new[] { 500.0 }, spectra[0].PeakCentroids.Select(peak => peak.Position));
        }

        // Each ion has its own intensity threshold, or else the Intensity Threshold; a comma is read as the decimal symbol, a blank line is passed over.
        [Fact]
        public void TakesTheReporterIonsAndTheirThresholdsFromTheFile()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "366.13947\n204,08667 0.5\n\n292.10267 0.01\n");
            // Spectrum 1 fails at 0.3 < 0.5; spectrum 2 passes at 0.05 ≥ 0.01; spectrum 3 passes
            // at 0.6; spectrum 4's ion has no threshold in the file and passes at 0.2.
            int[] passed = Nodes.Passed(new Host("KassonadeSplit.FileName=" + file), new KassonadeSplit(),
                Nodes.Spectra("204.08667 30;500 100", "292.10267 5;500 100", "204.08667 60;500 100", "366.13947 20;500 100"));
            // Deleted before the assertion, so a failing test leaves no temp file.
            File.Delete(file);
            Assert.Equal(new[] { 2, 3, 4 }, passed);
        }
    }
}
