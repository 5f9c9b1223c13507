using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Currency;
using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Utils;
using Autodesk.DataManagement.Common.InventorUtils;

namespace Autodesk.DataManagement.Common.InventorFileReferenceProviderUtils
{
    public class PropertyNames
    {
        #region [    Constructor(s) & Destructor(s)    ]

        public PropertyNames()
        {
        }

        #endregion // Constructor(s) & Destructor(s)

        #region [    Inner Class(es)    ]

        public class Provider
        {
            #region [    CONSTANT DECLARATION(s)    ]

            /// <summary>
            /// The path and filename of the Inventor project file to use
            /// </summary>
            public const string InventorProjectFileProperty = "Inventor.ProjectFile";

            /// <summary>
            /// The path and filename of the Inventor project file that was used.
            /// This property can only ASSIGNED, not SET by the caller of the provider.
            /// </summary>
            public const string InventorProjectFilePropertyUsed = "Inventor.ProjectFile.Used";

            /// <summary>
            /// When TRUE compares currently loaded ObjecDBX version against the apprentice's in use (if DWG file).
            /// Default value is TRUE.
            /// </summary>
            public const string ApprenticeAndObjectDBXCompatibilityForDWGCheck = "Inventor.ApprenticeAndObjectDBXCompatibilityForDWG.Check";

            #endregion // CONSTANT DECLARATION(s)
        }


        public class FileReference
        {
            #region [    CONSTANT DECLARATION(s)    ]

            /// <summary>
            /// Indicates whether or not the file reference can be resolved using the current Inventor Project file.
            /// A value of TRUE indicates that the reference is resolved with the current Inventor Project file
            /// and if the reference only has partial path information that the file exists on disk.
            /// A value of FALSE indicates that the reference is NOT resolved with the current Inventor Project file.
            /// 
            /// For internal use only.
            /// </summary>
            public const string ResolvedWithProjectFile = "Inventor.ResolvedWithProjectFile";

            #endregion // CONSTANT DECLARATION(s)
        }

        #endregion // Inner Class(es)
    }

    public class InventorFileReferenceProvider
    {
        #region [    Static Variable & Property(s)    ]

        private static FileOperationProvider.Interface.Core.Utils.Cache m_cache = new FileOperationProvider.Interface.Core.Utils.Cache();
        private static int m_last_PATH_VariableLength = -1;
        /// <summary>
        /// Starts true; each rerun of the check resets it to true before looking for a mismatch.
        /// </summary>
        private static bool m_IsApprenticeObjectDBXVersionCompatibleWithExe = true;
        private static string m_IsApprenticeObjectDBXVersionCompatibleWithExe_Error = string.Empty;

        #endregion  // Static Variable & Property(s)

        #region [    Static Method(s)    ]

        /// <summary>
        /// Returns true when the version of the drawing library next to the install matches the
        /// first copy found beside this assembly or in the loader folders. The result is kept in
        /// static fields and reused while the PATH length stays the same.
        /// </summary>
        private static bool IsApprenticeObjectDBXVersionCompatibleWithExe(IDictionary<string, object> properties, Apprentice apprentice, out string errorMessage)
        {
            errorMessage = string.Empty;

            // Quick check. Don't perform compatibility checking?
            bool? doCheck = FileOperationProviderConfiguration.GetDictionaryPropertyValueAsBool(properties, PropertyNames.Provider.ApprenticeAndObjectDBXCompatibilityForDWGCheck);

            // A null value (key absent) means the check still runs, so the default is to check.
            if ((doCheck != null) && (doCheck == false))
            {
                return true;
            }


            // Check to see if this compatibility check has been run before.  If the PATH environment
            // variable has changed then replace the compatibility check results with the latest
            // results.
            string PATH_var = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;

            // Has it been run before and has the PATH variable changed?
            if ((m_last_PATH_VariableLength > 0) && (m_last_PATH_VariableLength == PATH_var.Length))
            {
                // Re-use previous results.
                errorMessage = m_IsApprenticeObjectDBXVersionCompatibleWithExe_Error;
                return m_IsApprenticeObjectDBXVersionCompatibleWithExe;
            }
            else
            {
                // A rerun replaces the previous results. The length is recorded only once the
                // check has run to its end, so an exception or an early return below leaves this
                // PATH length unchecked.
                m_IsApprenticeObjectDBXVersionCompatibleWithExe = true;
                m_IsApprenticeObjectDBXVersionCompatibleWithExe_Error = string.Empty;
            }


            // If provided load path will NULL continue from here gracefully (with no errors).
            IEnumerable<string> loader_paths = null;

            object value = FileOperationProviderConfiguration.GetDictionaryPropertyValue(properties, "OpsMgr.AllLoadedResolveFolders");

            if (value != null)
            {
                loader_paths = value as IEnumerable<string>;
            }

            // A missing key, or a value that is not an IEnumerable<string>, both land here and
            // skip the check without caching a result.
            if (loader_paths == null)
            {
                // To be backwards compatible. In this situation we are to assume that a
                // compatibility check is not required.
                return true;
            }


            // Otherwise, perform compatibility check.
            // Locate Apprentice, the path to the Inventor installation.
            string apprenticePath = apprentice.InstallPath;
            string apprenticeObjectDBXVersion = string.Empty;


            // Get the first ac1st<version>.dll
            string search = "ac1st*.dll";
            FileInfo[] fis = null;            
            bool dllFoundInLoaderSearchPath = false;


            // Fix the path to include the bin sub-directory
            apprenticePath = apprenticePath.TrimEnd('\\');
            // Appends "\bin" unless the folder already ends in "bin"; e.g. "C:\Inv\" becomes
            // "C:\Inv\bin", while "C:\Inv\bin\" becomes "C:\Inv\bin".
            if (!apprenticePath.EndsWith("bin", StringComparison.InvariantCultureIgnoreCase))
            {
                apprenticePath += "\\bin";
            }


            // Get Apprentice ObjectDB version
            DirectoryInfo di = new DirectoryInfo(apprenticePath);
            // GetFiles gives no guaranteed order, so with several ac1st*.dll files, which one sets
            // the version is not fixed.
            FileInfo[] apprenticeFis = di.GetFiles(search, SearchOption.TopDirectoryOnly);

            if ((apprenticeFis != null) && (apprenticeFis.Length>0))
            {
                // The version is the file name with "ac1st" and ".dll" removed; e.g. "ac1st22.dll"
                // gives "22".
                apprenticeObjectDBXVersion = apprenticeFis[0].Name.Replace("ac1st", "");
                apprenticeObjectDBXVersion = apprenticeObjectDBXVersion.Replace(".dll", "");
            }


            // Check the Loader's paths for a different version
            if (!string.IsNullOrEmpty(apprenticeObjectDBXVersion))
            {
                // First check this executing process' location which
                // will probably be in the search path.
                Assembly assembly = Assembly.GetAssembly(typeof(InventorFileReferenceProvider));
                string appLoc = Path.GetDirectoryName(assembly.Location);

                // Case-insensitive plain string compare, so the same folder written with a
                // trailing slash or in another form counts as different.
                if (String.Compare(apprenticePath, appLoc, true) != 0)
                {
                    DirectoryInfo appLoc_dil = new DirectoryInfo(appLoc);
                    fis = appLoc_dil.GetFiles(search, SearchOption.TopDirectoryOnly);

                    dllFoundInLoaderSearchPath = ((fis != null) && (fis.Length>0));
                }

                // If not found, then start searching through each location
                // in the given search path.
                if (!dllFoundInLoaderSearchPath)
                {
                    // Folders are searched in the order given, and the search stops at the install
                    // folder itself, so only folders listed before it can report a different
                    // version.
                    foreach (var folder in loader_paths)
                    {
                        // Cleared on every pass so a folder that was searched earlier but had no
                        // match cannot leave old results in fis after the loop ends.
                        fis = null;
                        if (!string.IsNullOrEmpty(folder))
                        {
                            if (String.Compare(apprenticePath, folder, true) == 0)
                            {
                                // Stop searching once the Apprentice's own folder is reached.
                                break;
                            }

                            // Check the load_path for the ObjectDBX version
                            DirectoryInfo load_dil = new DirectoryInfo(folder);
                            fis = load_dil.GetFiles(search, SearchOption.TopDirectoryOnly);

                            dllFoundInLoaderSearchPath = ((fis != null) && (fis.Length>0));

                            if (dllFoundInLoaderSearchPath)
                            {
                                // Found it in the load path, no more checks required.
                                break;
                            }
                        }
                    } // end foreach
                }


                // Now do the ObjectDBX version compatibility if any "ac1st<version.dll>"
                // files were found.
                if (dllFoundInLoaderSearchPath && (fis!=null) && (fis.Length>0))
                {
                    // Determine if the Apprentice version != compatible ObjectDBX version.
                    // KLUDGE: If first file 'fis[0]' is not the one that the loader
                    //         may associated with the process, then may be incorrect, however
                    //         in most cases it will be correct.
                    //         Also there is no support to be performed at this time for 
                    //         switching versions of the ObjectDBXloader within this provider,
                    //         thus as long as match up is good.  Nothing else to do.
                    string appObjectDBXVersion = fis[0].Name.Replace("ac1st", "");
                    appObjectDBXVersion = appObjectDBXVersion.Replace(".dll", "");

                    // A case-insensitive text compare of the two version strings; only a mismatch
                    // changes the cached result.
                    if (String.Compare(apprenticeObjectDBXVersion, appObjectDBXVersion, true) != 0)
                    {
                        // Should switch to the other version of the ObjectDBX version to
                        // ensure DWG files can be processed correctly.
                        m_IsApprenticeObjectDBXVersionCompatibleWithExe = false;
                        m_IsApprenticeObjectDBXVersionCompatibleWithExe_Error =
                            "Apprentice's ObjectDBX version (" + apprenticeObjectDBXVersion + ") located here '" + apprenticePath +
                            "' is not compatible with running process' ObjectDBX version (" + appObjectDBXVersion + ").";
                    }
                }
            }

            m_last_PATH_VariableLength = PATH_var.Length;
            errorMessage = m_IsApprenticeObjectDBXVersionCompatibleWithExe_Error;
            return m_IsApprenticeObjectDBXVersionCompatibleWithExe;
        }

        #endregion // Static Method(s)

        #region   Static Public Method(s)

        /// <summary>
        /// Never returns null; a missing or null property gives an empty string, which callers
        /// treat as "not passed in".
        /// </summary>
        static public string GetInventorProjectFileFromProperty(IDictionary<string, Object> properties)
        {
            string projectFile = FileOperationProviderConfiguration.GetDictionaryPropertyValueAsString(properties, PropertyNames.Provider.InventorProjectFileProperty);

            // Don't want to return a null value
            return (projectFile == null) ? string.Empty : projectFile;
        }


        /// <summary>
        /// Opens the file once and returns one FileReference per cached reference. A .dwg that is
        /// not in Inventor format gives an empty list and no project-file result property.
        /// </summary>
        static public IEnumerable<FileReference> GetFirstLevelReferences(
            string                                  file,
            IDictionary<string, object>             properties,
            List<FileOperationProviderResultProperty> resultProps)
        {
            List<FileReference> fileReferences = new List<FileReference>();
            string projectFile = GetInventorProjectFileFromProperty(properties);

            using (var apprentice = new Apprentice())
            {
                bool isDWG       = Path.GetExtension(file).Equals(".dwg", StringComparison.InvariantCultureIgnoreCase);
                // IsInventorDWG is called only for .dwg files because && stops early; other
                // extensions are always processed.
                bool processFile = isDWG && apprentice.IsInventorDWG(file);
                string           errorMessage;


                // Last chance to determine if the DWG file needs to be processed.
                // If it is a DWG and is not in Inventor format, then this provider
                // is not going to process the reference.   
                if (!isDWG || processFile)
                {
                    if (processFile)
                    {
                        // Check for compatibility problems between ObjectDBX in the Apprentice and
                        // the ObjectDBX of the running process to avoid locking VDF up.
                        if (!IsApprenticeObjectDBXVersionCompatibleWithExe(properties, apprentice, out errorMessage))
                        {
                            // Throwing here means no result property is added and the document is
                            // never opened.
                            throw new System.Exception(errorMessage);
                        }
                    }


                    string projectFileUsed    = string.Empty;
                    string projectFileMessage = string.Empty;

                    TraceEventType? traceEventType = null;


                    // A project file that is given but missing on disk is not an exception; the
                    // last-used project stays in effect and the problem is reported as an Error
                    // result property.
                    if (!string.IsNullOrEmpty(projectFile) && File.Exists(projectFile))
                    {
                        apprentice.ProjectFile = projectFile;
                        projectFileUsed = projectFile;
                    }
                    else
                    {
                        // Read before any assignment, so this is the project the Apprentice
                        // instance already holds.
                        projectFileUsed = apprentice.ProjectFile;

                        if (!string.IsNullOrEmpty(projectFile))
                        {
                            // Hard error
                            projectFileMessage = "Project file '" + projectFile + "' does not exist on disk.  Using Apprentice last project file '" + apprentice.ProjectFile + "'.";
                            traceEventType = TraceEventType.Error;
                        }
                        else
                        {
                            // This will be a soft error
                            projectFileMessage = "Project file not passed in. Using Apprentice last project file '" + apprentice.ProjectFile + "'.";
                            traceEventType = TraceEventType.Warning;
                        }
                    }

                    // Save the project file that was used.
                    resultProps.Add(new FileOperationProviderResultProperty(PropertyNames.Provider.InventorProjectFilePropertyUsed, projectFileUsed, traceEventType, projectFileMessage));


                    // Cache the file
                    apprentice.OpenDoc(file);

                    Dictionary<string, ReferenceFileCacheEntry> cache_refs = apprentice.GetCacheReferencedFiles();

                    foreach (KeyValuePair<string, ReferenceFileCacheEntry> kvp in cache_refs)
                    {
                        //
                        // Add some meta data for the file's references.
                        Dictionary<string, object> meta_data = new Dictionary<string, object>();

                        // LMV may have problems locating files when considered relative
                        // to the source file if the source file is moved to a different location
                        // from where it was originally located.  As a result we will indicate
                        // where the file was resolved using the Inventor's ProjectFile and not
                        // the file's XREF path information.
                        meta_data[PropertyNames.FileReference.ResolvedWithProjectFile] = !(kvp.Value.ResolvedPath == null);


                        // Create unique path => use resolved path or full file name with path
                        string path_for_uniqueness = (kvp.Value.ResolvedPath != null) ? kvp.Value.ResolvedPath : kvp.Value.FullFileName;

                        // Leave RefId alone K.I.S.S. Always the same from redirection.csv (like the old toolset).
                        FileReference fr = new FileReference(kvp.Value.RedirectionId, path_for_uniqueness, FileReference.UpdateSupport.ItemOnly, meta_data);

                        fileReferences.Add(fr);
                    }
                } // (!isDWG || processFile)
            }

            return fileReferences;
        }

        /// <param name="file">Filename (including path) of .idw or .dwg file</param>
        /// <param name="references">List of FileReferenceIn objects in the same order as the provider service returned them to you.</param>
        /// <param name="resultProps">User supplied collection for properties you want to send back through the results.</param>
        static public IEnumerable<UpdatedFileReference> UpdateReferences(
                string                                         file,
                IEnumerable<FileReferenceIn>            references,
                IDictionary<string, object>             properties,
                List<FileOperationProviderResultProperty> resultProps)
        {
            string redirectionInfo = string.Empty;

            // The redirection text is thrown away here; use the overload with the out parameter to
            // receive it.
            return (UpdateReferences(file, references, properties, resultProps, out redirectionInfo));
        }

        /// <param name="file">Filename (including path) of .idw or .dwg file</param>
        /// <param name="references">List of FileReferenceIn objects in the same order as the provider service returned them to you.</param>
        /// <param name="resultProps">User supplied collection for properties you want to send back through the results.</param>
        static public IEnumerable<UpdatedFileReference> UpdateReferences(
            string                                      file,
            IEnumerable<FileReferenceIn>                references,
            IDictionary<string, object>                 properties,
            List<FileOperationProviderResultProperty>   resultProps,
                out string                              redirectionInfo)
        {
            // Stays null on the empty-input return and for non-Inventor .dwg files; it is set only
            // after redirection info is saved.
            redirectionInfo = null;

            List<UpdatedFileReference> updated = new List<UpdatedFileReference>();
            string projectFile = GetInventorProjectFileFromProperty(properties);


            // Count() enumerates the whole sequence; an empty or null input returns before an
            // Apprentice instance is created.
            if (references == null || references.Count() < 1)
            {
                return updated;
            }

            // The lock on the shared static cache makes updates run one at a time across threads
            // in this process; GetFirstLevelReferences takes no lock.
            lock (m_cache)
            {
                using (var apprentice = new Apprentice())
                {
                    // create a new collection of file references and assign the external ids from the references input parameter
                    IEnumerable<FileReference> fileReferences = FileReference.CreateFileReferenceList(references, FileReference.UpdateSupport.ItemOnly);


                    // Using the redirection id as a key we can access the UpdatedFileReferences
                    // to determine if Apprentice reports a message for the key.
                    Dictionary<string, FileReference> FileReferences = new Dictionary<string, FileReference>(StringComparer.InvariantCultureIgnoreCase);

                    bool isDWG        = Path.GetExtension(file).Equals(".dwg", StringComparison.InvariantCultureIgnoreCase);
                    bool updateSource = isDWG && apprentice.IsInventorDWG(file);
                    string errorMessage;


                    // Last chance to determine if the DWG file needs to be processed.
                    // If it is a DWG and is not in Inventor format, then this provider
                    // is not going to process the reference.   
                    if (!isDWG || updateSource)
                    {
                        
                        if (updateSource)
                        {
                            // Check for compatibility problems between ObjectDBX in the Apprentice and
                            // the ObjectDBX of the running process to avoid locking VDF up.
                            if (!IsApprenticeObjectDBXVersionCompatibleWithExe(properties, apprentice, out errorMessage))
                            {
                                throw new System.Exception(errorMessage);
                            }
                        }


                        string projectFileUsed    = string.Empty;
                        string projectFileMessage = string.Empty;

                        TraceEventType? traceEventType = null;

                        if (!string.IsNullOrEmpty(projectFile) && File.Exists(projectFile))
                        {
                            apprentice.ProjectFile = projectFile;
                            projectFileUsed = projectFile;
                        }
                        else
                        {
                            projectFileUsed = apprentice.ProjectFile;

                            if (!string.IsNullOrEmpty(projectFile))
                            {
                                // Hard error
                                projectFileMessage = "Project file '" + projectFile + "' does not exist on disk.  Using Apprentice last project file '" + apprentice.ProjectFile + "'.";
                                traceEventType = TraceEventType.Error;
                            }
                            else
                            {
                                // This will be a soft error
                                projectFileMessage = "Project file not passed in. Using Apprentice last project file '" + apprentice.ProjectFile + "'.";
                                traceEventType = TraceEventType.Warning;
                            }
                        }

                        // Save the project file that was used.
                        resultProps.Add(new FileOperationProviderResultProperty(PropertyNames.Provider.InventorProjectFilePropertyUsed, projectFileUsed, traceEventType, projectFileMessage));


                        // Cache the file
                        apprentice.OpenDoc(file);

                        Dictionary<string, ReferenceFileCacheEntry> cache_refs = apprentice.GetCacheReferencedFiles();


                        foreach (KeyValuePair<string, ReferenceFileCacheEntry> cache_kvp in cache_refs)
                        {
                            // Each cache entry is paired with the first reference whose RefId
                            // matches, case-insensitively; other references with the same id are
                            // not seen for that entry.
                            foreach (FileReference fr in fileReferences)
                            {
                                // If the collection contains a reference with this original path
                                // then update it as appropriate.
                                if (fr.RefId.Equals(cache_kvp.Value.RedirectionId, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    //
                                    // Add some meta data for the file's references.
                                    if (fr.MetaData.ContainsKey(PropertyNames.FileReference.ResolvedWithProjectFile))
                                    {
                                        fr.MetaData[PropertyNames.FileReference.ResolvedWithProjectFile] = !(cache_kvp.Value.ResolvedPath == null);
                                    }
                                    else
                                    {
                                        fr.MetaData.Add(PropertyNames.FileReference.ResolvedWithProjectFile, !(cache_kvp.Value.ResolvedPath == null));
                                    }


                                    UpdatedFileReference.StatusEnum status = default(UpdatedFileReference.StatusEnum);
                                    string msg = string.Empty;


                                    // Path in Apprentice file == Path in Inventor file - no update to perform
                                    if (cache_kvp.Value.FullFileName.Equals(fr.Path, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        status = UpdatedFileReference.StatusEnum.ReferenceIsEquivalent;
                                        msg = "Path is equivalent";
                                    }
                                    else
                                    {
                                        //The import of a DWG happens a special way and may need the updated reference to be set
                                        //in the cache file, so in the case we cannot find a move to the cached file,
                                        //it will not be possible to properly translate the dwg on the server.
                                        //This has been changed in 11.2011 to automatically resolve the reference which
                                        //means that it will happen automatically and you do not have to change the cached file in the case of a
                                        //move when translating a dwg.

                                        // If not blank set it to the new path.
                                        if (!string.IsNullOrEmpty(fr.Path))
                                        {
                                            // The new path is only staged here; success or failure
                                            // is reported after SaveRedirectionInfo, from
                                            // dictResults.
                                            apprentice.SetCacheReferencedFileName(cache_kvp.Value, fr.Path);

                                            // Save reference for later
                                            FileReferences.Add(cache_kvp.Value.RedirectionId, fr);
                                            // Leaves without adding to updated now; this reference
                                            // is reported later, in the results loop.
                                            break;
                                        }
                                        else
                                        {
                                            // An empty target path leaves the default status and
                                            // an empty message, and nothing is written to the
                                            // cache.
                                            status = default(UpdatedFileReference.StatusEnum);
                                        }
                                    }

                                    updated.Add(new UpdatedFileReference(fr, status, msg));
                                    break;
                                }
                            }  // end foreach (FileReference fr in fileReferences)
                        }  // end foreach




                        // Update Apprentice's Reference Redirection Information 
                        Dictionary<string, Apprentice.Result> dictResults = new Dictionary<string, Apprentice.Result>();
                        // Must run after all SetCacheReferencedFileName calls, because it writes
                        // the staged changes and fills dictResults keyed by redirection id.
                        apprentice.SaveRedirectionInfo(Path.GetDirectoryName(file), true, dictResults);


                        // Return the Reference Redirection XML
                        redirectionInfo = apprentice.RedirectionInfo;


                        // Process the results
                        foreach (KeyValuePair<string, Apprentice.Result> kvp in dictResults)
                        {
                            FileReference              fr     = null;
                            // This starting value is always replaced when the key is found and is
                            // unused otherwise.
                            UpdatedFileReference.StatusEnum status = UpdatedFileReference.StatusEnum.FailedToUpdateFileReference;


                            // Results for ids not staged above are ignored, so equal or empty-path
                            // references are never reported twice.
                            if (FileReferences.TryGetValue(kvp.Key, out fr))
                            {
                                status = (kvp.Value.Success) ? UpdatedFileReference.StatusEnum.Success : UpdatedFileReference.StatusEnum.FailedToUpdateFileReference;
                                updated.Add(new UpdatedFileReference(fr, status, kvp.Value.Message));
                            }
                        }
                    }  // end DWG and object DBX compatible check with the compatibility check
                }
            }

            return updated;
        }

        #endregion // Static Public Method(s)
    }
}
