using System;
using System.Collections.Generic;
using System.Linq;
using GARSANO.Example;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;

namespace GARSANO.Tests
{
    internal static class Nodes
    {
        // One spectrum an argument, its peaks as "m/z intensity;m/z intensity"; IDs count from 1.
        public static MassSpectrumCollection Spectra(params string[] peaks)
        {
            // Each argument becomes one BEGIN IONS … END IONS block with one peak per line.
            string mgf = string.Join("\n", peaks.Select(p => "BEGIN IONS\n" + p.Replace(';', '\n') + "\nEND IONS"));
            return Program.ReadMgf(mgf.Split('\n'), new Dictionary<int, string>());
        }

        // Joins the node as the host does, sends it the spectra and gives the IDs of those that it passed on.
        public static int[] Passed(Host host, ProcessingNode node, MassSpectrumCollection spectra)
        {
            // The node joins the host before its sink and spectra are wired, as it would under the
            // host.
            host.Add(node);
            var sink = new PrintingSink();
            ((ISpectrumSource)node).AddSpectrumSink(sink);
            ((ISpectrumSink)node).OnSpectraSent(host, spectra);
            ((ISpectrumSink)node).OnAllSpectraSent(host, EventArgs.Empty);
            // Only spectra that reached the sink count as passed, in the order they arrived.
            return sink.Passed.Select(spectrum => spectrum.Header.SpectrumID).ToArray();
        }

        // A custom data field's values as "ID=value ID=value".
        public static string Values(Host host, string fieldName)
        {
            // Single throws if the field is missing or duplicated.
            return string.Join(" ", host.Services.CustomDataService.GetAllCustomDataFields(Host.WorkflowID)
                .Single(field => field.DisplayName == fieldName).Values.Select(v => FormattableString.Invariant($"{v.Key}={v.Value}")));
        }
    }
}
