// Stand-in for the host program's SDK: processing nodes, node attributes, messages and services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;

namespace Thermo.Magellan
{
    public enum MessageLevel { Verbose, Information, Warning, Error }

    /// <summary>A message a node sent to the host.</summary>
    public class NodeMessage
    {
        public NodeMessage(MessageLevel level, string text)
        {
            Level = level;
            Text = text;
        }

        public MessageLevel Level { get; }
        public string Text { get; }

        public override string ToString() => $"[{Level}] {Text}";
    }
}

namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public interface IProcessingNode
    {
        string DisplayName { get; }
    }

    /// <summary>A node that takes results of type <typeparamref name="T"/> from its parents.</summary>
    public interface IResultsSink<T>
    {
        void OnResultsSent(IProcessingNode sender, T result);
    }

    /// <summary>Identifies a node to the services (taken from its [ProcessingNode] attribute).</summary>
    public class ProcessingNodeInfo
    {
        public ProcessingNodeInfo(string nodeGuid, string displayName)
        {
            NodeGuid = nodeGuid;
            DisplayName = displayName;
        }

        public string NodeGuid { get; }
        public string DisplayName { get; }
    }

    /// <summary>The services the host hands to every node of one workflow.</summary>
    public class ProcessingServices
    {
        public IEntityDataService EntityDataStorageService { get; set; } = new EntityDataStore();
        public FastaFileService FastaFileService { get; set; } = new FastaFileService();
        public CurrentWorkflowService CurrentWorkflow { get; set; } = new CurrentWorkflowService(new Workflow());
    }

    public class CurrentWorkflowService
    {
        private readonly Workflow _workflow;

        public CurrentWorkflowService(Workflow workflow)
        {
            _workflow = workflow;
        }

        public Workflow GetWorkflow() => _workflow;
    }

    public class Workflow
    {
        public int ID { get; set; } = 1;
        public List<WorkflowInputFile> InputFiles { get; } = new List<WorkflowInputFile>();

        public IEnumerable<WorkflowInputFile> GetWorkflowInputFiles() => InputFiles;
    }

    /// <summary>A raw file the workflow processes; its ID is the spectra's FileID.</summary>
    public class WorkflowInputFile
    {
        public WorkflowInputFile(int id, string fullPhysicalFileName)
        {
            ID = id;
            FullPhysicalFileName = fullPhysicalFileName;
        }

        public int ID { get; }
        public string FullPhysicalFileName { get; }
    }

    /// <summary>Reads the proteins of FASTA files.</summary>
    public class FastaFileService
    {
        /// <summary>
        /// One pair per FASTA entry, in file order: the protein ID (1-based entry number) and the
        /// hash code of its sequence (<see cref="GetSequenceHashCode"/>), which is the
        /// UniqueSequenceID the host gives the protein.
        /// </summary>
        public IEnumerable<KeyValuePair<int, long>> ReadAllProteinIdsWithSequenceHashCode(FastaFile fastaFile)
        {
            var id = 0;
            foreach (var (_, sequence) in ReadEntries(fastaFile.FullPhysicalFileName))
            {
                yield return new KeyValuePair<int, long>(++id, GetSequenceHashCode(sequence));
            }
        }

        /// <summary>Stable 64-bit FNV-1a hash of the upper-case sequence.</summary>
        public static long GetSequenceHashCode(string sequence)
        {
            unchecked
            {
                var hash = (long)14695981039346656037UL;
                foreach (var c in sequence.ToUpperInvariant())
                {
                    hash = (hash ^ c) * 1099511628211L;
                }
                return hash;
            }
        }

        /// <summary>Header line (without '>') and sequence (letters only, upper case) of each entry.</summary>
        public static IEnumerable<(string Header, string Sequence)> ReadEntries(string path)
        {
            string header = null;
            var sequence = new System.Text.StringBuilder();
            foreach (var line in File.ReadLines(path))
            {
                if (line.StartsWith(">"))
                {
                    if (header != null) yield return (header, sequence.ToString());
                    header = line.Substring(1).Trim();
                    sequence.Clear();
                }
                else if (header != null)
                {
                    sequence.Append(line.Where(char.IsLetter).Select(char.ToUpperInvariant).ToArray());
                }
            }
            if (header != null) yield return (header, sequence.ToString());
        }
    }
}

namespace Thermo.Magellan.BL.Processing
{
    public enum UsageConstraint { None, NotForTopDownData }
    public enum ConnectionDirection { In, Out }
    public enum ConnectionMultiplicity { Single, Multiple }

    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeAttribute : Attribute
    {
        public ProcessingNodeAttribute(string guid)
        {
            Guid = guid;
        }

        public string Guid { get; }
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public int MainVersion { get; set; }
        public int MinorVersion { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class LegalInformationAttribute : Attribute
    {
        public string LegalNotice { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeConstraintsAttribute : Attribute
    {
        public UsageConstraint UsageConstraint { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeAppearanceAttribute : Attribute
    {
        public string ImageSmallSource { get; set; }
        public string ImageLargeSource { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ConnectionPointAttribute : Attribute
    {
        public ConnectionPointAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public ConnectionDirection ConnectionDirection { get; set; }
        public ConnectionMultiplicity ConnectionMultiplicity { get; set; }
        public string ConnectionDisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ConnectionPointDataContractAttribute : Attribute
    {
        public ConnectionPointDataContractAttribute(string connectionPointName, string dataType)
        {
            ConnectionPointName = connectionPointName;
            DataType = dataType;
        }

        public string ConnectionPointName { get; }
        public string DataType { get; }
        public string[] DataTypeAttributes { get; set; }
    }

    /// <summary>Names the kinds of results a node has finished producing.</summary>
    public class ResultsArguments : EventArgs
    {
        public ResultsArguments(IEnumerable<string> dataTypes)
        {
            DataTypes = dataTypes.ToList();
        }

        public IReadOnlyList<string> DataTypes { get; }
    }

    /// <summary>
    /// Base of all nodes. The constructor creates every public parameter field or property that
    /// carries a parameter attribute and sets it to the attribute's DefaultValue. A node starts with
    /// its own <see cref="ProcessingServices"/>; <see cref="AddChild"/> hands the parent's services
    /// to the child, so nodes linked that way share one entity store and workflow. The host (or a
    /// test) drives a node by calling OnNodeInitialized, OnResultsSent, OnAllParentNodesFinished or
    /// Process. Sent messages are kept in <see cref="Messages"/>; non-verbose ones are also written
    /// to the console.
    /// </summary>
    public abstract class ProcessingNodeBase : IProcessingNode
    {
        private readonly List<ProcessingNodeBase> _parentNodes = new List<ProcessingNodeBase>();
        private readonly List<ProcessingNodeBase> _childNodes = new List<ProcessingNodeBase>();

        protected ProcessingNodeBase()
        {
            var attribute = GetType().GetCustomAttribute<ProcessingNodeAttribute>();
            ProcessingNodeInfo = new ProcessingNodeInfo(attribute?.Guid, attribute?.DisplayName ?? GetType().Name);
            NodeParameter.CreateParameters(this);
        }

        public string DisplayName => ProcessingNodeInfo.DisplayName;
        public ProcessingNodeInfo ProcessingNodeInfo { get; }
        public ProcessingServices ProcessingServices { get; set; } = new ProcessingServices();
        public IEntityDataService EntityDataService => ProcessingServices.EntityDataStorageService;
        public int WorkflowID => ProcessingServices.CurrentWorkflow.GetWorkflow().ID;

        public IReadOnlyList<ProcessingNodeBase> ParentNodes => _parentNodes;
        public IReadOnlyList<ProcessingNodeBase> ChildNodes => _childNodes;

        public List<Thermo.Magellan.NodeMessage> Messages { get; } = new List<Thermo.Magellan.NodeMessage>();

        /// <summary>Set by FireProcessingFinishedEvent.</summary>
        public bool IsFinished { get; private set; }
        public event EventHandler<ResultsArguments> ProcessingFinished;

        /// <summary>Links <paramref name="child"/> below this node; it then gets this node's results and services.</summary>
        public void AddChild(ProcessingNodeBase child)
        {
            _childNodes.Add(child);
            child._parentNodes.Add(this);
            child.ProcessingServices = ProcessingServices;
        }

        public virtual void OnNodeInitialized()
        {
        }

        public virtual void OnAllParentNodesFinished()
        {
        }

        /// <summary>Hands <paramref name="results"/> to every child that is an IResultsSink of exactly this type.</summary>
        protected void DeliverResults<T>(T results)
        {
            foreach (var sink in _childNodes.OfType<IResultsSink<T>>())
            {
                sink.OnResultsSent(this, results);
            }
        }

        protected void FireProcessingFinishedEvent(ResultsArguments arguments)
        {
            IsFinished = true;
            ProcessingFinished?.Invoke(this, arguments);
        }

        protected void SendAndLogMessage(string message, bool verbose = false) =>
            AddMessage(verbose ? Thermo.Magellan.MessageLevel.Verbose : Thermo.Magellan.MessageLevel.Information, message);

        protected void SendAndLogVerboseMessage(string message, bool writeToLog = false) =>
            AddMessage(Thermo.Magellan.MessageLevel.Verbose, message);

        protected void SendAndLogWarningMessage(string message) => AddMessage(Thermo.Magellan.MessageLevel.Warning, message);

        protected void SendAndLogErrorMessage(string message) => AddMessage(Thermo.Magellan.MessageLevel.Error, message);

        private void AddMessage(Thermo.Magellan.MessageLevel level, string text)
        {
            var message = new Thermo.Magellan.NodeMessage(level, text);
            lock (Messages)
            {
                Messages.Add(message);
            }
            if (level != Thermo.Magellan.MessageLevel.Verbose)
            {
                Console.WriteLine($"{DisplayName}: {message}");
            }
        }
    }

    /// <summary>A node that sends results of type <typeparamref name="TResult"/> to its children.</summary>
    public abstract class ProcessingNode<TResult> : ProcessingNodeBase
    {
        protected void SendResults(TResult results) => DeliverResults(results);
    }

    /// <summary>A node that sends results of two types to its children.</summary>
    public abstract class ProcessingNode<TResult1, TResult2> : ProcessingNodeBase
    {
        protected void SendResults(TResult1 results) => DeliverResults(results);
        protected void SendResults(TResult2 results) => DeliverResults(results);
    }

    /// <summary>A node the host runs after the workflow, by calling OnNodeInitialized and then Process.</summary>
    public abstract class PostProcessingNode : ProcessingNodeBase
    {
        public abstract void Process();
    }
}
