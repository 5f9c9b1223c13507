// Stand-in for the host program's plug-in contract library (Interface.Core), which is not part of
// this repository: the files, references and results that the host and a provider hand each other.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Currency
{
    public class SourceFile
    {
        public SourceFile(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The full path of the file.
        /// </summary>
        public string Name { get; }

        public string FileExtension { get { return Path.GetExtension(Name); } }
    }

    /// <summary>
    /// A reference handed back by the host, carrying the id of the provider that issued it.
    /// </summary>
    public class FileReferenceIn
    {
        public FileReferenceIn(string refId, string path, Guid operationProviderId)
        {
            RefId = refId;
            Path = path;
            OperationProviderId = operationProviderId;
        }

        public string RefId { get; }

        public string Path { get; }

        public Guid OperationProviderId { get; }
    }

    public class FileReference
    {
        public enum UpdateSupport
        {
            Supported,
            ItemOnly,
            Full,
            Auto
        }

        public FileReference(string refId, string path, UpdateSupport support)
            : this(refId, path, support, null)
        {
        }

        public FileReference(string refId, string path, UpdateSupport support, Guid operationProviderId)
            : this(refId, path, support, null)
        {
            OperationProviderId = operationProviderId;
        }

        public FileReference(string refId, string path, UpdateSupport support, IDictionary<string, object> metaData)
        {
            RefId = refId;
            Path = path;
            Support = support;
            MetaData = metaData ?? new Dictionary<string, object>();
        }

        public string RefId { get; }

        public string Path { get; }

        public UpdateSupport Support { get; }

        public IDictionary<string, object> MetaData { get; }

        public Guid OperationProviderId { get; }

        /// <summary>
        /// Copies of the incoming references, keyed by ref id; a later id replaces an earlier one.
        /// </summary>
        public static IDictionary<string, FileReference> CreateRefIdToClonedFileReferenceDictionary(IEnumerable<FileReferenceIn> references, UpdateSupport support)
        {
            Dictionary<string, FileReference> map = new Dictionary<string, FileReference>();
            foreach (FileReference r in CreateFileReferenceList(references, support))
            {
                map[r.RefId] = r;
            }
            return map;
        }

        public static IEnumerable<FileReference> CreateFileReferenceList(IEnumerable<FileReferenceIn> references, UpdateSupport support)
        {
            List<FileReference> list = new List<FileReference>();
            foreach (FileReferenceIn r in references)
            {
                list.Add(new FileReference(r.RefId, r.Path, support, r.OperationProviderId));
            }
            return list;
        }
    }

    public class UpdatedFileReference
    {
        public enum StatusEnum
        {
            Unknown,
            Success,
            Fail,
            Unchanged,
            ReferenceIsEquivalent,
            FailedToUpdateFileReference
        }

        public UpdatedFileReference(FileReference reference, StatusEnum status, string description)
        {
            Reference = reference;
            Status = status;
            Description = description;
        }

        public FileReference Reference { get; }

        public StatusEnum Status { get; }

        public string Description { get; }
    }

    public class FileOperationProviderResultProperty
    {
        public FileOperationProviderResultProperty(string name, string value)
            : this(name, value, null, null)
        {
        }

        public FileOperationProviderResultProperty(string name, string value, TraceEventType? level, string message)
        {
            Name = name;
            Value = value;
            Level = level;
            Message = message;
        }

        public string Name { get; }

        public string Value { get; }

        public TraceEventType? Level { get; }

        public string Message { get; }
    }

    /// <summary>
    /// What a provider returns for one source file: its references and its result properties.
    /// </summary>
    public class ProviderResult<T>
    {
        protected ProviderResult(FileOperationProviderConfiguration configuration, SourceFile file, IEnumerable<T> references, IEnumerable<FileOperationProviderResultProperty> properties)
        {
            Configuration = configuration;
            File = file;
            References = references;
            Properties = properties ?? new List<FileOperationProviderResultProperty>();
        }

        public FileOperationProviderConfiguration Configuration { get; }

        public SourceFile File { get; }

        public IEnumerable<T> References { get; }

        public IEnumerable<FileOperationProviderResultProperty> Properties { get; }
    }

    public class GetReferencesResult : ProviderResult<FileReference>
    {
        public GetReferencesResult(FileOperationProviderConfiguration configuration, SourceFile file, IEnumerable<FileReference> references)
            : base(configuration, file, references, null)
        {
        }

        public GetReferencesResult(FileOperationProviderConfiguration configuration, SourceFile file, IEnumerable<FileReference> references, IEnumerable<FileOperationProviderResultProperty> properties)
            : base(configuration, file, references, properties)
        {
        }
    }

    public class UpdateReferencesResult : ProviderResult<UpdatedFileReference>
    {
        public UpdateReferencesResult(FileOperationProviderConfiguration configuration, SourceFile file, IEnumerable<UpdatedFileReference> references)
            : base(configuration, file, references, null)
        {
        }

        public UpdateReferencesResult(FileOperationProviderConfiguration configuration, SourceFile file, IEnumerable<UpdatedFileReference> references, IEnumerable<FileOperationProviderResultProperty> properties)
            : base(configuration, file, references, properties)
        {
        }
    }
}
