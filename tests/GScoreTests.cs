/*
 * Runs the GScore and KassonadeSplit nodes through an in-memory Host, built from
 * "Node.Parameter=value" settings, and checks the IDs of the spectra each node forwards. The
 * G-Score test also reads back the scores written to the "G-Score" custom data field.
 */
using System;
using GARSANO.Example;
using GARSANO.SugarQbSplit;
using Xunit;

namespace GARSANO.Tests
{
    public class GScoreTests
    {
        // Spectrum 1: the oxonium ion 204.08665 is the second most intense peak, 50 of 150 in all; spectrum 2 has none.
        [Theory]
        [InlineData("True", 1)]
        [InlineData("False", 2)]
        public void StoresEachGScoreAndPassesTheSpectraOnTheChosenSideOfTheThreshold(string isHigher, int passed)
        {
            var host = new Host("GScore.GScoreThreshold=1.0", "GScore.IsHigher=" + isHigher);
            // Spectrum 1 scores 1 / -log10(50/150/2) = 1 / -log10(0.167), about 1.29, above 1.0;
            // spectrum 2 scores 0. So True passes only 1 and False only 2.
            int[] ids = Nodes.Passed(host, new GScore.GScore(), Nodes.Spectra("500.3 100;204.08665 50", "500.3 100;300.2 50"));

            Assert.Equal(new[] { passed }, ids);
            // Invariant formatting matches the text that Nodes.Values writes, so the expected
            // string does not depend on the culture.
            Assert.Equal(FormattableString.Invariant($"1={1 / -Math.Log10(50.0 / 150 / 2)} 2=0"), Nodes.Values(host, "G-Score"));
        }
    }

    public class MassToleranceTests
    {
        // The peak at 204.08967 is 0.003 off the HexNAc oxonium ion; both nodes match it within the tolerance only.
        [Theory]
        [InlineData("20 ppm", true)]
        [InlineData("5 ppm", false)]
        [InlineData("0.01 Da", true)]
        [InlineData("0.002 Da", false)]
        [InlineData("5 mmu", true)]
        [InlineData("2 mmu", false)]
        public void EachUnitSetsTheWindowInBothNodes(string tolerance, bool matches)
        {
            int[] expected = matches ? new[] { 1 } : new int[0];
            // 0.003 off 204.08667 is 3 mmu, or about 15 ppm, which lies between each pair of
            // tolerances. The low threshold lets any match pass: the ion is the top peak, 100 of
            // 150, scoring about 5.7.
            Assert.Equal(expected, Nodes.Passed(new Host("GScore.MassTolerance=" + tolerance, "GScore.GScoreThreshold=0.1"),
                new GScore.GScore(), Nodes.Spectra("204.08967 100;500 50")));
            Assert.Equal(expected, Nodes.Passed(new Host("KassonadeSplit.MassTolerance=" + tolerance),
                new KassonadeSplit(), Nodes.Spectra("204.08967 100;500 50")));
        }
    }
}
