// Does Proteome Discoverer's part for the three GARSANO nodes, with the stand-in of stubs/Thermo.Magellan:
// creates the nodes, sets their parameters, joins them into a workflow and feeds them the spectra of an MGF file.
//   dotnet run --project example -- SPECTRA.mgf [PSMS.tsv] [Node.Parameter=value ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using GARSANO.GScore;
using GARSANO.SugarQbSplit;
using GlycoProteinFilterNode;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.BL.Reporting;
using Thermo.Magellan.BL.ReportingData;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.ProcessingService.Interfaces;

namespace GARSANO.Example
{
    public class Host
    {
        /// <summary>
        /// Every node and custom data field uses this single workflow ID, and Main reads the fields
        /// back by it.
        /// </summary>
        public const int WorkflowID = 1;

        private readonly string[] settings;

        /// <summary>
        /// Services and PeptideItems are set by their property initializers, which run before this
        /// constructor body, so PeptideItems can be registered here and any node added later can
        /// look up the PSM rows that ReadPsms stores in it.
        /// </summary>
        public Host(params string[] settings)
        {
            this.settings = settings;
            Services.Register<IPeptideItemReaderService>(PeptideItems);
        }

        public ProcessingServices Services { get; } = new ProcessingServices();
        public PeptideItemReaderService PeptideItems { get; } = new PeptideItemReaderService();

        // Gives the node the services, the workflow ID and its node number, puts it into the workflow tree and
        // sets each of its [ParameterInfo] fields from a "Node.Parameter=value" setting, else from its default value.
        public T Add<T>(T node) where T : ProcessingNode
        {
            Type type = node.GetType();
            ProcessingNodeAttribute attribute = type.GetCustomAttribute<ProcessingNodeAttribute>();
            WorkflowTree tree = Services.WorkflowRepository.GetWorkflow().WorkflowTree;
            node.ProcessingServices = Services;
            node.WorkflowID = WorkflowID;
            // Node numbers count up from 1 in the order of Add calls: with a PSM table, Main gives
            // GScore 1, KassonadeSplit 2, SearchNode 3 and GlycoFilter 4. ReadPsms keys its data
            // by the search node's number, so Add must run for that node first.
            node.ProcessingNodeNumber = tree.Count + 1;
            tree.Add(new ProcessingNodeInfo { Guid = attribute.Guid, Category = attribute.Category, ProcessingNodeNumber = node.ProcessingNodeNumber });

            var parameters = new Dictionary<string, ProcessingNodeParameter>();
            foreach (FieldInfo field in type.GetFields())
            {
                ParameterInfoAttribute info = field.GetCustomAttribute<ParameterInfoAttribute>();
                if (info != null)
                {
                    string prefix = type.Name + "." + field.Name + "=";
                    // The prefix ends in '=', so a setting for a field named "AB" does not match a
                    // field named "A". If two settings match, the last one wins: with "X.A=1" and
                    // "X.A=2", the value is "2".
                    string value = settings.LastOrDefault(s => s.StartsWith(prefix))?.Substring(prefix.Length) ?? info.DefaultValue;
                    // Each parameter object is built through a constructor of the field's type
                    // that takes the one string value. Activator throws if that type has no such
                    // constructor.
                    parameters[field.Name] = (ProcessingNodeParameter)Activator.CreateInstance(field.FieldType, value);
                }
            }
            // The parameters are keyed by field name, not by the prefixed setting name.
            node.SetParameters(parameters);
            return node;
        }

        // The PSM table: a header line, then PeptideID, SpectrumID, FirstScan, SpectrumFile, Score, Rank, Glyco, tab-separated.
        // Its rows become the search node's peptide items, its Glyco column the glyco node's custom data by SpectrumID.
        public void ReadPsms(IEnumerable<string> lines, SearchNode searchNode)
        {
            var items = new List<PeptideItem>();
            var glyco = new Dictionary<int, string>();
            // Skip(1) drops the header line and blank lines are dropped. Column counts are not
            // checked, so a row with fewer than six columns throws.
            foreach (string[] columns in lines.Skip(1).Where(line => line.Trim() != "").Select(line => line.Split('\t')))
            {
                // MainScore is parsed with the invariant culture, so "12.5" reads the same in any
                // locale. The integer columns use the current culture.
                var item = new PeptideItem
                {
                    PeptideID = int.Parse(columns[0]),
                    FirstScan = int.Parse(columns[2]),
                    SpectrumFileName = columns[3],
                    MainScore = double.Parse(columns[4], CultureInfo.InvariantCulture),
                    SearchEngineRank = int.Parse(columns[5])
                };
                item.MassPeakData.SpectrumID = int.Parse(columns[1]);
                items.Add(item);
                // The Glyco column is optional: a row with six columns or an empty seventh gives
                // no entry. A later row with the same SpectrumID overwrites an earlier one.
                if (columns.Length > 6 && columns[6] != "")
                {
                    glyco[item.MassPeakData.SpectrumID] = columns[6];
                }
            }
            // This replaces any items stored before under this node's number.
            PeptideItems.PeptideItems[searchNode.ProcessingNodeNumber] = items;
            // The Glyco field belongs to the search node's number and is written as strings keyed
            // by SpectrumID. Main later prints it with all other fields of the workflow.
            CustomDataField field = Services.CustomDataService.GetOrCreateCustomDataField(WorkflowID,
                new Guid("5128d74f-3fb2-4f7e-9e32-91dc2af42490"), "Glyco", searchNode.ProcessingNodeNumber, -1,
                CustomDataTarget.Peptides, CustomDataType.String, CustomDataAccessMode.Read, DataVisibility.Normal,
                GroupVisibility.Default, null, PlotType.None, "", 1);
            Services.CustomDataService.WriteString(field, glyco);
        }
    }

    // Stands for the search node and the glyco node that run before GlycoFilter in Proteome Discoverer.
    [ProcessingNode("AE8E9855-7798-4D65-A46D-2717BF79E6F3", Category = "Sequence Database Search", DisplayName = "PSM table")]
    public class SearchNode : ProcessingNode { }

    // The end of the workflow: prints each spectrum that reaches it.
    public class PrintingSink : ISpectrumSink
    {
        public Dictionary<int, string> Titles { get; } = new Dictionary<int, string>();
        public MassSpectrumCollection Passed { get; } = new MassSpectrumCollection();

        public void OnSpectraSent(object sender, MassSpectrumCollection spectra)
        {
            foreach (MassSpectrum spectrum in spectra)
            {
                // GetValueOrDefault gives null for a spectrum with no TITLE line, so the printed
                // line ends after the ID.
                Console.WriteLine("Passed: spectrum " + spectrum.Header.SpectrumID + " " + Titles.GetValueOrDefault(spectrum.Header.SpectrumID));
            }
            Passed.AddRange(spectra);
        }

        public void OnAllSpectraSent(object sender, EventArgs eventArgs) { }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            // Any argument containing '=' is a setting and every other argument is a file.
            // files[0] is the MGF and files[1] the PSM table; further files are ignored. Except
            // also drops repeated names.
            string[] settings = args.Where(arg => arg.Contains('=')).ToArray();
            string[] files = args.Except(settings).ToArray();
            if (files.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- SPECTRA.mgf [PSMS.tsv] [Node.Parameter=value ...]");
                Environment.Exit(2);
            }

            var host = new Host(settings);
            var sink = new PrintingSink();
            MassSpectrumCollection spectra = ReadMgf(File.ReadLines(files[0]), sink.Titles);
            GScore.GScore gScore = host.Add(new GScore.GScore());
            KassonadeSplit split = host.Add(new KassonadeSplit());
            // Spectra flow from GScore to KassonadeSplit to the printer. With a PSM table,
            // KassonadeSplit also feeds GlycoFilter, which is added after the printer.
            gScore.AddSpectrumSink(split);
            split.AddSpectrumSink(sink);
            if (files.Length > 1)
            {
                SearchNode searchNode = host.Add(new SearchNode());
                GlycoFilter glycoFilter = host.Add(new GlycoFilter());
                split.AddSpectrumSink(glycoFilter);
                host.ReadPsms(File.ReadLines(files[1]), searchNode);
                // This call comes after ReadPsms and before any spectra are sent, so the search
                // node's peptide items and Glyco field already exist when GlycoFilter is told that
                // node has finished.
                glycoFilter.OnProcessingFinished(searchNode, EventArgs.Empty);
            }

            // All spectra go in one collection with the host as sender, and OnAllSpectraSent then
            // marks the end of input.
            gScore.OnSpectraSent(host, spectra);
            gScore.OnAllSpectraSent(host, EventArgs.Empty);

            foreach (CustomDataField field in host.Services.CustomDataService.GetAllCustomDataFields(Host.WorkflowID))
            {
                Console.WriteLine(field.DisplayName + ":");
                foreach (KeyValuePair<int, object> value in field.Values)
                {
                    // Invariant formatting keeps decimal points as '.' in any locale.
                    Console.WriteLine(FormattableString.Invariant($"  {value.Key}: {value.Value}"));
                }
            }
        }

        // The spectra of an MGF file, their IDs counted from 1; TITLE= goes into titles, other KEY= lines are passed over.
        public static MassSpectrumCollection ReadMgf(IEnumerable<string> lines, IDictionary<int, string> titles)
        {
            var spectra = new MassSpectrumCollection();
            MassSpectrum spectrum = null;
            foreach (string line in lines.Select(l => l.Trim()))
            {
                if (line == "BEGIN IONS")
                {
                    spectrum = new MassSpectrum();
                    // spectra only grows at END IONS, so IDs run 1, 2, 3 in file order. If a BEGIN
                    // IONS has no END IONS, the next BEGIN IONS discards the open spectrum and
                    // reuses its ID, though its TITLE stays in titles.
                    spectrum.Header.SpectrumID = spectra.Count + 1;
                }
                else if (line == "END IONS" && spectrum != null)
                {
                    // The base peak intensity is the largest peak intensity. DefaultIfEmpty makes
                    // it 0 for a spectrum with no peaks instead of throwing.
                    spectrum.Header.BasePeakIntensity = spectrum.PeakCentroids.Select(p => p.Intensity).DefaultIfEmpty().Max();
                    spectra.Add(spectrum);
                    spectrum = null;
                }
                else if (line.StartsWith("TITLE=") && spectrum != null)
                {
                    titles[spectrum.Header.SpectrumID] = line.Substring("TITLE=".Length);
                }
                else if (spectrum != null && line.Length > 0 && char.IsDigit(line[0]))
                {
                    // Peak lines start with a digit, and a null separator splits on any
                    // whitespace. The first two values become the centroid, so a line with a
                    // single number throws. Lines starting with '-' or '.' are skipped.
                    string[] values = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    spectrum.PeakCentroids.Add(new MassCentroid(double.Parse(values[0], CultureInfo.InvariantCulture), double.Parse(values[1], CultureInfo.InvariantCulture)));
                }
            }
            return spectra;
        }
    }
}
