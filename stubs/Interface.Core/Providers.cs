// Stand-in for the host program's plug-in contract library (Interface.Core), which is not part of
// this repository: the two interfaces a provider implements and the configuration the host gives it.
using System;
using System.Collections.Generic;
using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Currency;

namespace Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core
{
    public interface IFileOperationProviderConfiguration
    {
        FileOperationProviderConfiguration Configuration { get; }
    }

    public interface IFileReferencesProvider
    {
        GetReferencesResult GetFirstLevelReferences(SourceFile file, IDictionary<string, object> properties);

        UpdateReferencesResult UpdateReferences(SourceFile file, IEnumerable<FileReferenceIn> references, IDictionary<string, object> properties);
    }
}

namespace Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Currency
{
    /// <summary>
    /// The provider's id and the settings the host configured for it.
    /// </summary>
    public class FileOperationProviderConfiguration
    {
        public FileOperationProviderConfiguration(Guid id, IDictionary<string, object> properties)
        {
            Id = id;
            Properties = properties;
        }

        public Guid Id { get; }

        public IDictionary<string, object> Properties { get; }

        public bool? GetProviderPropertyValueAsBool(string name)
        {
            return GetDictionaryPropertyValueAsBool(Properties, name);
        }

        /// <summary>
        /// Null when the dictionary is null or holds no such key.
        /// </summary>
        public static object GetDictionaryPropertyValue(IDictionary<string, object> properties, string name)
        {
            object value = null;
            if (properties != null)
            {
                properties.TryGetValue(name, out value);
            }
            return value;
        }

        public static string GetDictionaryPropertyValueAsString(IDictionary<string, object> properties, string name)
        {
            object value = GetDictionaryPropertyValue(properties, name);
            return (value == null) ? null : value.ToString();
        }

        /// <summary>
        /// A bool, or a string that parses as one; anything else gives null.
        /// </summary>
        public static bool? GetDictionaryPropertyValueAsBool(IDictionary<string, object> properties, string name)
        {
            object value = GetDictionaryPropertyValue(properties, name);
            bool parsed;
            if (value is bool)
            {
                return (bool)value;
            }
            if ((value is string) && bool.TryParse((string)value, out parsed))
            {
                return parsed;
            }
            return null;
        }
    }
}

namespace Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Utils
{
    /// <summary>
    /// The host's cache; the providers only hold one and lock on it.
    /// </summary>
    public class Cache
    {
    }
}
