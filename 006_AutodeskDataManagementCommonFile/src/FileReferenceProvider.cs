using System.Collections;
using System.Collections.Generic;

using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core;
using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Currency;
using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Utils;
using Autodesk.DataManagement.Common.FileOperationProvider.AutoCAD.Utils;
using Autodesk.DataManagement.Common.InventorFileReferenceProviderUtils;

namespace Autodesk.DataManagement.Common.FileOperationProvider.Inventor
{
    /// <summary>
    /// Inventor Plug-In spezific File Operation Provider
    /// </summary>
    public class FileReferenceProvider : IFileReferencesProvider, IFileOperationProviderConfiguration
    {
        /// <summary>
        /// Static, so the setting is read only by the first instance constructed; configurations
        /// passed to later instances never change it.
        /// </summary>
        private static bool? m_checkForInventorDWGObjectDBXcompatibility;
        private FileOperationProviderConfiguration m_providerImplementationCfg;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileReferenceProvider"/> class.
        /// </summary>
        /// <param name="cfg">The FOP configuration.</param>
        public FileReferenceProvider(FileOperationProviderConfiguration cfg)
        {
            // The constructor keeps the configuration for this instance, and the Configuration
            // property returns it with every result.
            this.m_providerImplementationCfg = cfg;

            //initialize static variables
            if (!m_checkForInventorDWGObjectDBXcompatibility.HasValue)
            {
                // Set to false before the setting is read, so a missing or non-boolean setting
                // means the check is off and later constructors skip the lookup.
                m_checkForInventorDWGObjectDBXcompatibility = false;

                // check user settings for DWG file conpatibility check
                bool? r = cfg.GetProviderPropertyValueAsBool(PropertyNames.Provider.ApprenticeAndObjectDBXCompatibilityForDWGCheck);
                if (r.HasValue)
                {
                    m_checkForInventorDWGObjectDBXcompatibility = r.Value;
                }
            }
        }

        /// <summary>
        /// Plug-in configuration
        /// </summary>
        /// <value>The file operation provider configuration.</value>
        public FileOperationProviderConfiguration Configuration
        {
            get
            {
                return m_providerImplementationCfg;
            }
        }

        /// <summary>
        /// Gets the first level references.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="properties">The properties.</param>
        /// <returns>The references of the file</returns>
        public GetReferencesResult GetFirstLevelReferences(SourceFile file, IDictionary<string, object> properties)
        {
            // Starts as an empty list so that a skipped drawing still returns a result with no
            // references rather than null.
            IEnumerable<FileReference> FirstLevelReferences = new List<FileReference>();
            List<FileOperationProviderResultProperty> PropertyResults = new List<FileOperationProviderResultProperty>();
            if (this.ProcessFile(file, properties))
            {
                // Runs before the lookup so that the helper sees the compatibility flag among the
                // job properties.
                this.PrepareProperties(properties);
                FirstLevelReferences = InventorFileReferenceProvider.GetFirstLevelReferences(file.Name, properties, PropertyResults);
            }

            return new GetReferencesResult(
                                    Configuration,
                                    file,
                                    FirstLevelReferences,
                                    PropertyResults);
        }

        /// <summary>
        /// Updates the inventor file references - Note inventor doesn't support updating dependencies
        /// </summary>
        /// <param name="file">The  root inventor file.</param>
        /// <param name="references">a list of references to update.</param>
        /// <param name="properties">Specified job level properties, not used.</param>
        /// <returns>Updated Reference</returns>
        public UpdateReferencesResult UpdateReferences(SourceFile file, IEnumerable<FileReferenceIn> references, IDictionary<string, object> properties)
        {
            // Starts as an empty list so that a skipped drawing reports no updated references
            // rather than null.
            IEnumerable<UpdatedFileReference> UpdatedReferences = new List<UpdatedFileReference>();
            List<FileOperationProviderResultProperty> propertyResults = new List<FileOperationProviderResultProperty>();

            if (this.ProcessFile(file, properties))
            {
                // Adds the compatibility flag to the job properties first, as in
                // GetFirstLevelReferences.
                this.PrepareProperties(properties);
                UpdatedReferences = InventorFileReferenceProvider.UpdateReferences(file.Name, references, properties, propertyResults);
            }
            return new UpdateReferencesResult(
                                Configuration,
                                file,
                                UpdatedReferences,
                                propertyResults);
        }

        private void PrepareProperties(IDictionary<string, object> properties)
        {
            // After construction this always has a value. Only true acts here; when false, any
            // job-level value the caller sent is left as it is.
            if (m_checkForInventorDWGObjectDBXcompatibility.HasValue && m_checkForInventorDWGObjectDBXcompatibility.Value)
            {
                //if jobLevelProperetyExists -> compatibility check is performed by the ADMS server, we should replace the prop value
                //if jobLevelProperetyExists doesn't exist -> compatibility check is performed by the plug-in, we should add the job
                //level property to the collection assExist            
                if (properties.ContainsKey(PropertyNames.Provider.ApprenticeAndObjectDBXCompatibilityForDWGCheck) == true)
                {
                    // The indexer overwrites an existing job-level value, so the provider setting
                    // wins over whatever the job sent.
                    properties[PropertyNames.Provider.ApprenticeAndObjectDBXCompatibilityForDWGCheck] = m_checkForInventorDWGObjectDBXcompatibility.Value;
                }
                else
                {
                    // Add throws on a duplicate key, which is why the key is tested first. The
                    // caller's dictionary is changed in place and must not be null or read-only.
                    properties.Add(PropertyNames.Provider.ApprenticeAndObjectDBXCompatibilityForDWGCheck, m_checkForInventorDWGObjectDBXcompatibility.Value);
                }
            }
        }
        private bool ProcessFile(SourceFile file, IDictionary<string, object> properties)
        {
            // Every file that isn't .dwg is processed, whatever its type property says. The
            // extension test ignores case, so ".DWG" counts as a drawing.
            if (!file.FileExtension.Equals(".dwg", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            //AutoCAD type files are checked
            DwgFileType dwgType = DwgFileType.Unrecognized;
            // A .dwg is processed when it carries no type property, when the value doesn't parse,
            // or when it parses as Inventor. Only a recognised non-Inventor type, for example
            // "Acad", is skipped.
            if (!Utils.DwgFileTypePropertyValueExists(properties, out dwgType) ||
                (dwgType == DwgFileType.Inventor))
            {
                return true;
            }

            return false;
        }

        //caching lifetime handling
        private static Cache m_cache = new Cache();

    }
}

namespace Autodesk.DataManagement.Common.FileOperationProvider.AutoCAD.Utils
{
    /// <summary>
    /// DWG file type. 
    /// The naming convention follows the dwg 'MEDIA' header field name used when writing information into DWG file by general applications
    /// </summary>
    public enum DwgFileType
    {
        /// <summary>
        /// file type is unknown
        /// </summary>
        Unrecognized,

        /// <summary>
        /// Autodesk AutoCAD
        /// </summary>
        Acad,

        /// <summary>
        /// Autodesk Architectural Desktop
        /// </summary>
        Ace,

        /// <summary>
        /// Autodesk Inventor
        /// </summary>
        Inventor,

        // <summary>
        // Autodesk AutoCAD Mechanical
        // </summary>
        Acm,

        // <summary>
        // Autodesk AutoCAD Map (3D)
        // </summary>
        Mdt,

        // <summary>
        // Autodesk AutoCAD Civil (3D) / Autodesk AutoCAD Map (3D)
        // </summary>
        Civil3d,

        // <summary>
        // Autodesk AutoCAD Map (3D)
        // </summary>
        AcadSynergy
    };

    /// <summary>
    /// Static helpers
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Both helpers read and write this key, so the writer and the reader must agree on it.
        /// </summary>
        public const string DwgFileTypePropertyName = "DwgFileType";

        /// <summary>
        /// Sets the DWG file type property from the given string, if it names a known type
        /// </summary>
        /// <param name="properties">The property list</param>
        /// <param name="dwgTypeStr">Property value to check</param>
        /// <returns></returns>
        public static bool UpdateDwgFileTypePropertyValue(IDictionary<string, object> properties, string dwgTypeStr)
        {
            if (properties == null || string.IsNullOrEmpty(dwgTypeStr))
            {
                return false;
            }

            bool retVal = false;
            DwgFileType dwgType = DwgFileType.Unrecognized;
            // Parsing ignores case, and numeric strings also succeed. A failed parse leaves the
            // dictionary unchanged and returns false.
            if (System.Enum.TryParse<DwgFileType>(dwgTypeStr, true, out dwgType))
            {
                if (!properties.ContainsKey(Utils.DwgFileTypePropertyName))
                {
                    properties.Add(Utils.DwgFileTypePropertyName, dwgType);
                }
                else
                {
                    // An existing value is replaced, so the last successful call decides the type.
                    properties[Utils.DwgFileTypePropertyName] = dwgType;
                }
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Gets the specified property value, or false
        /// </summary>
        /// <param name="properties">The property list</param>
        /// <param name="dwgType">DWG file type value returned</param>
        /// <returns></returns>
        public static bool DwgFileTypePropertyValueExists(IDictionary<string, object> properties, out DwgFileType dwgType)
        {
            dwgType = DwgFileType.Unrecognized;
            // With a null or empty dictionary the result is false and dwgType stays Unrecognized.
            if (properties == null || properties.Count < 1)
            {
                return false;
            }

            bool retVal = false;
            object val = null;
            if (properties.TryGetValue(Utils.DwgFileTypePropertyName, out val) && val != null)
            {
                // The stored value may be a DwgFileType or a string, and ToString then parse
                // accepts both. Parsing ignores case and also takes numbers, so "inventor" and "3"
                // both give Inventor. On failure dwgType is reset to Unrecognized.
                retVal = System.Enum.TryParse<DwgFileType>(val.ToString(), true, out dwgType);
            }

            return retVal;
        }
    }
};
