// A stand-in for Proteome Discoverer's SDK (Thermo.Magellan), the host program that loads the GARSANO nodes:
// only the types and members that the nodes use, written from their calls. It checks no licence.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.ProcessingService.Interfaces;

namespace Thermo.Magellan.BL.Processing
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeAttribute : Attribute
    {
        public ProcessingNodeAttribute(string guid)
        {
            Guid = new Guid(guid);
        }

        public Guid Guid { get; }
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public int MainVersion { get; set; }
        public int MinorVersion { get; set; }
    }

    public enum UsageConstraint { None, AllowMultiple, AppliesToWholeWorkflow }

    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeConstraintsAttribute : Attribute
    {
        public UsageConstraint UsageConstraint { get; set; }
    }

    // Declares the licence feature that a node needs.
    [AttributeUsage(AttributeTargets.Class)]
    public class LicenseFeatureAttribute : Attribute
    {
        public string Feature { get; set; }
        public string Description { get; set; }
        public bool ShowIfNotAvailable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ParameterInfoAttribute : Attribute
    {
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Subset { get; set; }
        public string DefaultValue { get; set; }
        public string MinimumValue { get; set; }
        public string MaximumValue { get; set; }
        public bool IsAdvanced { get; set; }
        public bool IsMultiSelect { get; set; }
        public int Position { get; set; }
        public Type UnderlyingType { get; set; }
    }

    // The base of every node; the host sets the services, the workflow ID and the node number.
    public abstract class ProcessingNode : IProcessingNode
    {
        public ProcessingServices ProcessingServices { get; set; }
        public int WorkflowID { get; set; }
        public int ProcessingNodeNumber { get; set; }
        public string DisplayName => GetType().GetCustomAttribute<ProcessingNodeAttribute>().DisplayName;

        // Virtual: a node without parameters (GlycoFilter) does not override it.
        public virtual void SetParameters(IDictionary<string, ProcessingNodeParameter> parameters) { }

        protected void SendProcessingMessage(string format, params object[] args)
        {
            Console.WriteLine(DisplayName + ": " + string.Format(format, args));
        }

        protected void SendProcessingErrorMessage(string format, params object[] args)
        {
            Console.Error.WriteLine(DisplayName + " error: " + string.Format(format, args));
        }
    }

    // Each parameter is made from the text that a user enters for it.
    public abstract class ProcessingNodeParameter { }

    public class MassToleranceParameter : ProcessingNodeParameter
    {
        // "5 ppm", "0.02 Da", "10 mmu"
        public MassToleranceParameter(string text)
        {
            string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Value = new MassTolerance(double.Parse(parts[0], CultureInfo.InvariantCulture), Enum.Parse<MassToleranceUnit>(parts[1], true));
        }

        public MassTolerance Value { get; }
    }

    public class DoubleParameter : ProcessingNodeParameter
    {
        public DoubleParameter(string text)
        {
            Value = double.Parse(text, CultureInfo.InvariantCulture);
        }

        public double Value { get; }
    }

    public class BooleanParameter : ProcessingNodeParameter
    {
        public BooleanParameter(string text)
        {
            Value = bool.Parse(text);
        }

        public bool Value { get; }
    }

    public class IntegerParameter : ProcessingNodeParameter
    {
        public IntegerParameter(string text)
        {
            Value = int.Parse(text, CultureInfo.InvariantCulture);
        }

        public int Value { get; }
    }

    public class EnumParameter : ProcessingNodeParameter
    {
        // The display names of the selected values, separated by commas: "204.08667,292.10267"
        public EnumParameter(string text)
        {
            ValueStrings = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        public string[] ValueStrings { get; }
    }

    public class FileSelectionParameter : ProcessingNodeParameter
    {
        // A file path; none when empty.
        public FileSelectionParameter(string text)
        {
            Value = text;
        }

        public string Value { get; }
        public bool IsValueSet => !string.IsNullOrEmpty(Value);
    }

    public class ProcessingNodeInfo
    {
        public Guid Guid { get; set; }
        public string Category { get; set; }
        public int ProcessingNodeNumber { get; set; }
    }

    // The nodes of a workflow.
    public class WorkflowTree : List<ProcessingNodeInfo>
    {
        public IEnumerable<ProcessingNodeInfo> ProcessingNodes => this;

        public ProcessingNodeInfo GetNodeByProcessingNodeNumber(int processingNodeNumber)
        {
            return Find(node => node.ProcessingNodeNumber == processingNodeNumber);
        }
    }

    public class Workflow
    {
        public WorkflowTree WorkflowTree { get; } = new WorkflowTree();
    }
}

namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public interface IProcessingNode
    {
        int ProcessingNodeNumber { get; }
    }

    public interface IDisplayInfo { }

    public interface ISpectrumSink
    {
        void OnSpectraSent(object sender, MassSpectrumCollection spectra);
        void OnAllSpectraSent(object sender, EventArgs eventArgs);
    }

    public interface ISpectrumSource
    {
        void AddSpectrumSink(ISpectrumSink sink);
        void RemoveSpectrumSink(ISpectrumSink sink);
    }

    public class ResultsArguments : EventArgs { }

    public interface IResultsObserver
    {
        void OnResultsSent(object sender, ResultsArguments eventArgs);
        void OnAllResultsSent(object sender, EventArgs eventArgs);
    }

    // Told when a node upstream has finished its peptide assignments.
    public interface IPeptideAssignmentsObserver
    {
        void OnProcessingFinished(object sender, EventArgs eventArgs);
    }
}
