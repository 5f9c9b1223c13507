/*
 * Lists and rewrites the external references of AutoCAD drawings through one shared provider that
 * starts the DWG host once and releases it in its finalizer. Callers get the instance from
 * GetInstance, then call GetFirstLevelReferences to read a drawing's child references or
 * UpdateReferences to repoint them. Both paths run under one static lock and go through
 * GetChildren, which picks ETransmit or plain discovery from the UseETransmit setting and writes
 * the detected file type into the caller's property dictionary. GetOutputProviderProperties reads
 * that entry back, so it must run after GetChildren to report anything other than Unrecognized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core;
using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Currency;
using Autodesk.DataManagement.Common.FileOperationProvider.AutoCAD.Utils;

namespace Autodesk.DataManagement.Common.FileOperationProvider.AutoCAD
{
    /// <summary>
    /// The constructor is private, so GetInstance is the only way to get an instance, and it hands
    /// out the same instance every time.
    /// </summary>
    public class FileReferenceProvider : IFileReferencesProvider
                                  , IFileOperationProviderConfiguration
    {
        /// <summary>
        /// Set in the constructor only after HostApp returns, so a failed host start leaves it null
        /// and the next GetInstance call tries again.
        /// </summary>
        private static FileReferenceProvider m_instance = null;
        private static FileOperationProviderConfiguration m_providerImplementationCfg = null;
        /// <summary>
        /// Guards first-time creation and every call into the host wrapper, so listing and updating
        /// from different threads run one at a time.
        /// </summary>
        private static object m_lockObj = new object();
        /// <summary>
        /// Overwritten once from the configuration in GetInstance, and per-call properties can
        /// still override it in GetUseETransmitFromProperty.
        /// </summary>
        private static bool m_UseEtransmit = true; // default to using ETransmit.

        private FileReferenceProvider()
        {
            try
            {
                // The host must start before the instance counts as created; any exception from it
                // leaves this constructor and GetInstance.
                DWGDBXEngineWrapper.ACADUtility.HostApp();
                m_instance = this;
            }
            catch (Exception er)
            {
                throw er;
            }
        }

        ~FileReferenceProvider()
        {
            try
            {
                // Cleanup runs only once an instance was recorded, matching the single HostApp
                // call; exceptions are swallowed because one escaping a finalizer would end the
                // process.
                if (m_instance != null)
                {
                    DWGDBXEngineWrapper.ACADUtility.CleanupApp();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Locked, so two threads calling together on first use get the same single instance and
        /// the host starts once. Configuration from calls after the first is ignored.
        /// </summary>
        public static FileReferenceProvider GetInstance(FileOperationProviderConfiguration cfg)
        {
            lock (m_lockObj)
            {
                if (null == m_instance)
                {
                    // The configuration is stored before construction, so it is already in place
                    // even when HostApp throws.
                    m_providerImplementationCfg = cfg;
                    m_instance = new FileReferenceProvider();

                    ///////////////
                    // UseETransmit
                    ///////////////
                    bool? useEtransmit = cfg.GetProviderPropertyValueAsBool(PropertyNames.Provider.UseETransmit);
                    // An absent setting leaves the default true in place.
                    if (useEtransmit != null)
                        m_UseEtransmit = useEtransmit.Value;
                }
            }
            return m_instance;
        }

        public FileOperationProviderConfiguration Configuration { get { return m_providerImplementationCfg; } }

        /// <summary>
        /// Returns one FileReference per child the host reports, keyed by the child's RefId text
        /// and holding its source path, each marked Supported. A null child list gives an empty
        /// result rather than an error.
        /// </summary>
        public GetReferencesResult GetFirstLevelReferences(SourceFile file, IDictionary<string, object> properties)
        {
            List<FileReference> childRefs = new List<FileReference>();

            lock (m_lockObj)
            {
                DWGDBXEngineWrapper.DependentFile parentDependentFile = null;

                // Get the DependentFile[] depending on the UseETransmit property and whether it was set.
                IEnumerable<DWGDBXEngineWrapper.DependentFile> childFiles = GetChildren(file.Name, properties, ref parentDependentFile);
                ///////////////////////
                // COMPILE THE RESULTS
                ///////////////////////
                if (null != childFiles)
                {
                    // Each child is disposed right after its id and path are copied, since nothing
                    // keeps it after this loop.
                    foreach (DWGDBXEngineWrapper.DependentFile childFile in childFiles)
                    {
                        string refId = childFile.GetRefId().ToString();
                        childRefs.Add(new FileReference(refId, childFile.GetSourcePath(), FileReference.UpdateSupport.Supported, null));
                        // Dispose of this DependentFile!
                        childFile.Dispose();
                    }
                }
                // Now dispose of the withETransmit DependentFile generated from the parent!
                if (null != parentDependentFile)
                    parentDependentFile.Dispose();
            }
            // Built outside the lock; the output properties read the file type that GetChildren
            // has just stored in the same dictionary.
            return new GetReferencesResult(Configuration, file, childRefs, GetOutputProviderProperties(properties));
        }

        /// <summary>
        /// Compares each requested reference with the drawing's current children and rewrites only
        /// those whose path differs, all in one host call.
        /// </summary>
        public UpdateReferencesResult UpdateReferences(SourceFile file, IEnumerable<FileReferenceIn> references, IDictionary<string, object> properties)
        {
            bool useETransmit;
            DWGDBXEngineWrapper.DependentFile parentDependentFile = null;
                
            List<UpdatedFileReference> dataArray = new List<UpdatedFileReference>();
            // An empty request returns at once without discovery, so this result carries no output
            // properties.
            if (references == null || references.Count() < 1)
            {
                return new UpdateReferencesResult(Configuration, file, dataArray);
            }

            lock (m_lockObj)
            {
                // Read here so the choice between FixPathEtransmit and FixPath matches the
                // discovery method GetChildren picks from the same properties.
                useETransmit = GetUseETransmitFromProperty(properties);

                // Get the DependentFile[] depending on the UseETransmit property and whether it was set.
                IEnumerable<DWGDBXEngineWrapper.DependentFile> childFiles = GetChildren(file.Name, properties, ref parentDependentFile);

                if (null != childFiles)
                {
                    // Holds only references queued for rewrite, so each one gets the batch outcome
                    // below; keys compare without regard to case.
                    Dictionary<string, FileReference> refMap = new Dictionary<string, FileReference>(StringComparer.InvariantCultureIgnoreCase);

                    IDictionary<string, FileReference> requestedRefMap =
                        FileReference.CreateRefIdToClonedFileReferenceDictionary(
                            references, FileReference.UpdateSupport.Supported);

                    List<DWGDBXEngineWrapper.DependentFile> hostRefs = new List<DWGDBXEngineWrapper.DependentFile>();
                    foreach (DWGDBXEngineWrapper.DependentFile childFile in childFiles)
                    {
                        FileReference r = null;
                        string refId = childFile.GetRefId().ToString();
                        // Children the caller did not ask about get no entry in the result.
                        if (requestedRefMap.TryGetValue(refId, out r))
                        {
                            // Path is unchanged
                            if (childFile.GetSourcePath().Equals(r.Path, StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Example: a child at C:\Draw\a.dwg and a requested path
                                // c:\draw\A.DWG compare equal ignoring case, so this reference is
                                // reported Unchanged and not rewritten.
                                dataArray.Add(new UpdatedFileReference(
                                    r,
                                    UpdatedFileReference.StatusEnum.Unchanged, 
                                    "Path is equivalent"));
                            }
                            else
                            {
                                // Path differs: queue it for update
                                childFile.SetDestinationPath((r.Path == null) ? string.Empty : r.Path);
                                // A null requested path becomes an empty destination. The child
                                // object itself goes to the host, so it must stay undisposed until
                                // the fix call returns.
                                hostRefs.Add(childFile);
                                refMap.Add(refId, r);
                            }
                        }
                    }

                    // Status and message cover the whole batch: if the host call throws, every
                    // queued reference is reported Fail with the exception message, otherwise each
                    // gets Success.
                    if (hostRefs.Count > 0)
                    {
                        UpdatedFileReference.StatusEnum rs = UpdatedFileReference.StatusEnum.Unknown;
                        string msg = string.Empty;
                        try 
                        {
                            bool updated_success = true;
                            // The ETransmit variant gets the parent object that GetDependencies
                            // produced, and the plain variant gets the one GetChildren built from
                            // the path.
                            if (useETransmit)
                                DWGDBXEngineWrapper.ACADUtility.FixPathEtransmit(parentDependentFile, hostRefs.ToArray());
                            else
                                DWGDBXEngineWrapper.ACADUtility.FixPath(parentDependentFile, hostRefs.ToArray());
                                
                            if (updated_success)
                            {
                                rs = UpdatedFileReference.StatusEnum.Success;
                            }
                            else
                            {
                                rs = UpdatedFileReference.StatusEnum.Fail;
                                msg = "Failed to update reference path";
                            }
                        }
                        catch (Exception er)
                        {
                            rs = UpdatedFileReference.StatusEnum.Fail;
                            msg = er.Message;
                        }

                        foreach (FileReference r in refMap.Values)
                        {
                            dataArray.Add(new UpdatedFileReference(r, rs, msg));
                        }
                    }

                    // Dispose of the Host referneces...
                    foreach (DWGDBXEngineWrapper.DependentFile childFile in childFiles)
                    {
                        // Every discovered child is disposed here, whether or not it was queued
                        // for rewrite.
                        childFile.Dispose();
                    }
                }

                // Now dispose of the parentDependentFile
                if (null != parentDependentFile)
                    parentDependentFile.Dispose();
            }

            return new UpdateReferencesResult(Configuration, file, dataArray, GetOutputProviderProperties(properties));
        }

        /// <summary>
        /// Returns exactly one property, the file type found in the dictionary, or Unrecognized
        /// when the entry is missing or does not parse.
        /// </summary>
        public static List<FileOperationProviderResultProperty> GetOutputProviderProperties(IDictionary<string, object> properties)
        {
            List<FileOperationProviderResultProperty> rval = new List<FileOperationProviderResultProperty>();
            DwgFileType dwgType = DwgFileType.Unrecognized;
            Utils.Utils.DwgFileTypePropertyValueExists(properties, out dwgType);

            // Output Provider properties
            rval.Add(new FileOperationProviderResultProperty(PropertyNames.Provider.AutoCADFileType, dwgType.ToString()));

            return rval;
        }

        /// <summary>
        /// A per-call value wins, then the configured value, then true. Example: configuration
        /// false with properties holding true gives true.
        /// </summary>
        public static bool GetUseETransmitFromProperty(IDictionary<string, object> properties)
        {
            // Extract Property UseETransmit.  This will determine whether we use ETransmit to extract our dependencies.
            bool useEtransmit = m_UseEtransmit;
            bool? propUseEt = FileOperationProviderConfiguration.GetDictionaryPropertyValueAsBool(properties, PropertyNames.Provider.UseETransmit);
            if (propUseEt != null)
                useEtransmit = propUseEt.Value;

            return useEtransmit;
        }

        /// <summary>
        /// Discovers the direct dependencies of the drawing at parentPath and returns through
        /// parentfile the parent object, which the caller must dispose. It then records the
        /// detected file type in properties.
        /// </summary>
        internal static IEnumerable<DWGDBXEngineWrapper.DependentFile> GetChildren(string parentPath, IDictionary<string, object> properties, ref DWGDBXEngineWrapper.DependentFile parentfile)
        {
            DWGDBXEngineWrapper.InterfaceException err = new DWGDBXEngineWrapper.InterfaceException();

            // Extract Property UseETransmit.  This will determine whether we use ETransmit to extract our dependencies.
            bool withETransmit = false;
            // Filled by GetDependencies and then stored by name, which maps the wrapper's enum
            // onto Utils.DwgFileType. A name with no match leaves the dictionary unchanged.
            DWGDBXEngineWrapper.ACADUtility.DwgFileType dwgFileType = DWGDBXEngineWrapper.ACADUtility.DwgFileType.Unrecognized;
            IEnumerable<DWGDBXEngineWrapper.DependentFile> children;
            bool useEtransmit = GetUseETransmitFromProperty(properties);
            if (useEtransmit)
            {
                withETransmit = true;
                ////////////////////////////////////////////
                // Discover the Children References via ETransmit.
                ////////////////////////////////////////////
                children = DWGDBXEngineWrapper.ACADUtility.GetDependencies(parentPath, err, ref withETransmit, ref dwgFileType, ref parentfile);
            }
            else
            {
                // Without ETransmit the parent is built with parentPath as both arguments; with
                // ETransmit, GetDependencies fills parentfile instead.
                parentfile = new DWGDBXEngineWrapper.DependentFile(parentPath, parentPath);
                ////////////////////////////////////////////
                // Discover the Children References.
                ////////////////////////////////////////////
                children = DWGDBXEngineWrapper.ACADUtility.GetDependencies(parentPath, err, ref withETransmit, ref dwgFileType);
            }

            // Update the DwgFileType property as an OUTPUT Provider property.
            Utils.Utils.UpdateDwgFileTypePropertyValue(properties, dwgFileType.ToString());

            return children;
        }
    }
}
