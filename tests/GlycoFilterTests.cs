using System;
using System.IO;
using GARSANO.Example;
using GlycoProteinFilterNode;
using Thermo.Magellan.BL.Data;
using Xunit;

namespace GARSANO.Tests
{
    public class GlycoFilterTests
    {
        // Joins a search node, whose PSMs are given as rows of the PSM table, and GlycoFilter as the example does.
        private static Host Run(Host host, string psms)
        {
            SearchNode searchNode = host.Add(new SearchNode());
            GlycoFilter filter = host.Add(new GlycoFilter());
            // The header row always comes first, so an empty list yields a table with no PSMs.
            host.ReadPsms(("PeptideID\tSpectrumID\tFirstScan\tSpectrumFile\tScore\tRank\tGlyco\n" + psms).Split('\n'), searchNode);
            // This is the host's order: the search node finishes before the filter hears that all
            // spectra were sent.
            filter.OnProcessingFinished(searchNode, EventArgs.Empty);
            filter.OnAllSpectraSent(host, EventArgs.Empty);
            return host;
        }

        // Scan 100 of a.raw: two glyco variants tie at 10, a rank-2 PSM scores higher; scan 200 of a.raw: 8 beats 3; scan 200 of b.raw: one PSM.
        [Fact]
        public void MarksTheBestRankOnePsmOfEachScanAndJoinsTheGlycoVariantsThatTieWithIt()
        {
            // The same scan number in a.raw and b.raw makes two separate groups. PSM 3 scores
            // higher but is rank 2, so it is left out.
            Host host = Run(new Host(), "1\t11\t100\ta.raw\t10\t1\tHexNAc(1)\n2\t12\t100\ta.raw\t10\t1\tHex(1)\n3\t13\t100\ta.raw\t12\t2\tHex(2)\n"
                + "4\t21\t200\ta.raw\t3\t1\t\n5\t22\t200\ta.raw\t8\t1\tHexNAc(2)\n6\t23\t200\tb.raw\t1\t1\t");

            // Of the two tied variants, only PSM 1 is marked Master.
            Assert.Equal("1=Master 5=Master 6=Master", Nodes.Values(host, "SugarQbIsMasterPsm"));
            Assert.Equal("1=HexNAc(1) ; Hex(1) 5=HexNAc(2) 6=", Nodes.Values(host, "IsobaricSugarQbIDs"));
            // PSM 6 has no glyco text, so its list is empty and its count is 0.
            Assert.Equal("1=2 5=1 6=0", Nodes.Values(host, "NumberOfIsobaricSugarQbIDs"));
        }

        [Fact]
        public void AnEmptyPeptideListIsReportedAndWritesNoValues()
        {
            TextWriter standardError = Console.Error;
            var error = new StringWriter();
            // Standard error is redirected to capture the report and restored before the asserts.
            Console.SetError(error);
            Host host = Run(new Host(), "");
            Console.SetError(standardError);

            Assert.Contains("GARSANO-Glyco-Filtering error: Peptide List is null", error.ToString());
            Assert.Equal("", Nodes.Values(host, "SugarQbIsMasterPsm"));
            Assert.Equal("", Nodes.Values(host, "NumberOfIsobaricSugarQbIDs"));
        }

        // Once one of the three fields exists, GlycoFilter writes into those that exist and creates none.
        [Fact]
        public void WritesIntoTheCustomDataFieldsThatAlreadyExist()
        {
            var host = new Host();
            // Only the master field is created in advance.
            host.Services.CustomDataService.GetOrCreateCustomDataField(Host.WorkflowID, new Guid("8713F7E6-3F19-4F55-8E14-4EF1222A8330"),
                "SugarQbIsMasterPsm", 1, -1, CustomDataTarget.Peptides, CustomDataType.String, CustomDataAccessMode.OnlyFromNode,
                DataVisibility.Hidden, GroupVisibility.Default, null, PlotType.None, "0", 1);
            Run(host, "1\t11\t100\ta.raw\t10\t1\tHexNAc(1)");

            Assert.Equal("1=Master", Nodes.Values(host, "SugarQbIsMasterPsm"));
            // DoesNotContain is used because Values would throw here: Single finds no such field.
            Assert.DoesNotContain(host.Services.CustomDataService.GetAllCustomDataFields(Host.WorkflowID), field => field.DisplayName == "IsobaricSugarQbIDs");
        }
    }
}
