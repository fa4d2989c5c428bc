// A stand-in for Proteome Discoverer's SDK (Thermo.Magellan): the host's services, kept in memory,
// written from the nodes' calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.ReportingData;
using Thermo.Magellan.Exceptions;

namespace Thermo.Magellan.ProcessingService.Interfaces
{
    public class WorkflowRepository
    {
        private readonly Workflow workflow = new Workflow();

        public Workflow GetWorkflow()
        {
            return workflow;
        }
    }

    public class ProcessingServices
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public WorkflowRepository WorkflowRepository { get; } = new WorkflowRepository();
        public CustomDataService CustomDataService { get; } = new CustomDataService();

        public void Register<T>(T service)
        {
            services[typeof(T)] = service;
        }

        public T Get<T>(bool required)
        {
            if (!services.TryGetValue(typeof(T), out object service) && required)
            {
                throw new MagellanProcessingException(typeof(T).Name + " is not available");
            }
            return (T)service;
        }
    }
}

namespace Thermo.Magellan.BL.Data
{
    public enum CustomDataTarget { SpectrumSearchResult, Peptides }

    public enum CustomDataType { Double, String }

    public enum CustomDataAccessMode { Read, OnlyFromNode }

    public enum DataVisibility { Hidden, Normal }

    public enum GroupVisibility { Default, Normal }

    public enum PlotType { None, Histogram }

    public class CustomDataField
    {
        public CustomDataField(int workflowID, Guid guid, string displayName)
        {
            WorkflowID = workflowID;
            Guid = guid;
            DisplayName = displayName;
        }

        public int WorkflowID { get; }
        public Guid Guid { get; }
        public string DisplayName { get; }

        // What was written, by the ID of the spectrum or peptide that it belongs to.
        public SortedDictionary<int, object> Values { get; } = new SortedDictionary<int, object>();
    }

    // The custom data store of the workflows.
    public class CustomDataService
    {
        private readonly List<CustomDataField> fields = new List<CustomDataField>();

        public CustomDataField GetOrCreateCustomDataField(int workflowID, Guid guid, string displayName,
            int processingNodeNumber, int specificNodeNumber, CustomDataTarget target, CustomDataType dataType,
            CustomDataAccessMode accessMode, DataVisibility visibility, GroupVisibility groupVisibility,
            string formula, PlotType plotType, string distributionDefaultValue, double distributionBinWidth)
        {
            CustomDataField field = GetAllCustomDataFields(workflowID).Find(f => f.Guid == guid);
            if (field == null)
            {
                field = new CustomDataField(workflowID, guid, displayName);
                fields.Add(field);
            }
            return field;
        }

        public List<CustomDataField> GetAllCustomDataFields(int workflowID)
        {
            return fields.FindAll(f => f.WorkflowID == workflowID);
        }

        public void WriteDouble(CustomDataField field, IDictionary<int, double> values)
        {
            Write(field, values);
        }

        public void WriteString(CustomDataField field, IDictionary<int, string> values)
        {
            Write(field, values);
        }

        public Dictionary<int, string> ReadString(CustomDataField field)
        {
            return field.Values.ToDictionary(v => v.Key, v => (string)v.Value);
        }

        private static void Write<T>(CustomDataField field, IDictionary<int, T> values)
        {
            foreach (KeyValuePair<int, T> value in values)
            {
                field.Values[value.Key] = value.Value;
            }
        }
    }
}

namespace Thermo.Magellan.BL.ReportingData
{
    public class MassPeakData
    {
        public int SpectrumID { get; set; }
    }

    // A peptide spectrum match of a search node.
    public class PeptideItem
    {
        public int PeptideID { get; set; }
        public int FirstScan { get; set; }
        public string SpectrumFileName { get; set; }
        public MassPeakData MassPeakData { get; } = new MassPeakData();
        public double? MainScore { get; set; }
        public int SearchEngineRank { get; set; }
    }
}

namespace Thermo.Magellan.BL.Reporting
{
    public interface IPeptideItemReader : IDisposable
    {
        IEnumerable<PeptideItem> ReadPeptideItems();
    }

    public interface IPeptideItemReaderService
    {
        IPeptideItemReader GetPeptideItemReader(Workflow workflow, ProcessingNodeInfo node);
    }

    // Serves the peptide items of each search node, by its node number.
    public class PeptideItemReaderService : IPeptideItemReaderService
    {
        public Dictionary<int, List<PeptideItem>> PeptideItems { get; } = new Dictionary<int, List<PeptideItem>>();

        public IPeptideItemReader GetPeptideItemReader(Workflow workflow, ProcessingNodeInfo node)
        {
            return new Reader(PeptideItems.GetValueOrDefault(node.ProcessingNodeNumber, new List<PeptideItem>()));
        }

        private class Reader : IPeptideItemReader
        {
            private readonly List<PeptideItem> items;

            public Reader(List<PeptideItem> items)
            {
                this.items = items;
            }

            public IEnumerable<PeptideItem> ReadPeptideItems()
            {
                return items;
            }

            public void Dispose() { }
        }
    }
}

namespace Thermo.Magellan.Exceptions
{
    public class MagellanProcessingException : Exception
    {
        public MagellanProcessingException(string message) : base(message) { }
    }
}

namespace Thermo.Magellan.Utilities
{
    public static class StringHelper
    {
        public static string GetDisplayString(TimeSpan timeSpan)
        {
            return timeSpan.ToString(@"hh\:mm\:ss\.fff");
        }
    }

    // The name that a user sees for an enum value.
    [AttributeUsage(AttributeTargets.Field)]
    public class DisplayNameAttribute : Attribute
    {
        public DisplayNameAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }
}
