/*
 * Reports and rewrites the Inventor drawing references embedded in an AutoCAD Synergy DWG. It
 * unpacks the embedded Inventor drawing to a temporary file and hands that file to
 * InventorFileReferenceProvider. One process-wide instance is created through GetInstance, which
 * initialises the DWG engine host once and captures the configuration. Reference ids are
 * translated both ways: reported ids get the SYN_INV:IDW: prefix, and incoming ids are matched
 * against a wrapper-supplied pattern and reduced to its InventorRefId group. Both public
 * operations check the DwgFileType property first, hold the shared lock around unpacking and
 * processing, and delete the temporary file afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;

using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core;
using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Currency;
using Autodesk.DataManagement.Common.InventorFileReferenceProviderUtils;
using Autodesk.DataManagement.Common.FileOperationProvider.AutoCAD.Utils;

namespace Autodesk.DataManagement.Common.FileOperationProvider.AutoCADSynergy
{
    public class FileReferenceProvider : IFileReferencesProvider, IFileOperationProviderConfiguration
    {
        #region Constructor.

        /// <summary>
        /// Private, so construction goes only through GetInstance under the lock. HostApp runs
        /// before m_instance is assigned, so a failed initialisation records no instance.
        /// </summary>
        private FileReferenceProvider()
        {
            try
            {
                // DWGdirect managed wrapper requires initialization of
                // host application, this can be done only once in life
                // cycle of the hosting process.
                //
                DWGDBXEngineWrapper.ACADUtility.HostApp();

                m_instance = this;
            }
            catch (System.Exception e)
            {
                throw e;
            }
        }

        // This may not be called, depending on CLR implementation.
        //
        [HandleProcessCorruptedStateExceptions]
        ~FileReferenceProvider()
        {
            try
            {
                if (m_instance != null)
                {
                    // CleanupApp is the counterpart of HostApp from the constructor and is
                    // attempted only when an instance was recorded.
                    DWGDBXEngineWrapper.ACADUtility.CleanupApp();
                }
            }
            catch
            {
                // Exiting, nothing to do.
            }
        }

        #endregion

        #region GetInstance

        public static FileReferenceProvider GetInstance(FileOperationProviderConfiguration cfg)
        {
            // The configuration is captured only on first creation; later calls ignore cfg and
            // return the existing instance. The lock lets only one caller create it.
            lock (m_lockObj)
            {
                if (m_instance == null)
                {
                    m_providerImplementationCfg = cfg;
                    m_instance = new FileReferenceProvider();
                }
            }

            return m_instance;
        }

        #endregion

        #region IFileReferencesProvider

        public FileOperationProviderConfiguration Configuration
        {
            get { return m_providerImplementationCfg; }
        }

        /// <summary>
        /// When the file is not treated as Synergy or unpacking fails, the result still carries the
        /// configuration and file but has an empty reference list. Each Inventor reference found is
        /// re-issued with full update support and SYNERGY_REFID_PREFIX before its id, so an
        /// Inventor id X is reported as SYN_INV:IDW:X.
        /// </summary>
        public GetReferencesResult GetFirstLevelReferences(SourceFile file, IDictionary<string, object> properties)
        {
            List<FileReference> outObservedRefs = new List<FileReference>();
            List<FileOperationProviderResultProperty> outProperties = new List<FileOperationProviderResultProperty>();

            if (ProcessSynergyDWG(file, properties))
            {
                // This is the same lock object GetInstance uses, so unpacking and Inventor
                // processing run for one caller at a time.
                lock (m_lockObj)
                {
                    string unpackedInvFile = string.Empty;
                    if (DWGDBXEngineWrapper.SynergyInventorWrapper.UnpackInventorDrawingFile(file.Name, out unpackedInvFile))
                    {
                        // Disposing TempFile deletes the unpacked Inventor drawing when the block
                        // exits, even if reading references throws.
                        using(var tmpFile = new TempFile(unpackedInvFile))
                        {
                            var invReferences = InventorFileReferenceProvider.GetFirstLevelReferences(unpackedInvFile, properties, outProperties);
                            foreach (var invRef in invReferences)
                            {
                                outObservedRefs.Add(
                                    new FileReference(SYNERGY_REFID_PREFIX + invRef.RefId, invRef.Path, FileReference.UpdateSupport.Full)
                                    );
                            }
                        }
                    }
                }
            }

            return new GetReferencesResult(Configuration, file, outObservedRefs, outProperties);
        }

        /// <summary>
        /// Only references owned by this provider whose ids match the Synergy pattern are
        /// forwarded. If none qualify, the method returns an empty result before any unpacking, and
        /// that early result carries no output properties.
        /// </summary>
        public UpdateReferencesResult UpdateReferences(SourceFile file, IEnumerable<FileReferenceIn> references, IDictionary<string, object> properties)
        {
            List<UpdatedFileReference> updated = new List<UpdatedFileReference>();
            List<FileOperationProviderResultProperty> outProperties = new List<FileOperationProviderResultProperty>();

            if (ProcessSynergyDWG(file, properties))
            {
                var invRefs = GetInventorRefs(references);
                if (invRefs.Count < 1)
                {
                    return new UpdateReferencesResult(Configuration, file, updated);
                }

                lock (m_lockObj)
                {
                    string unpackedInvFile = null;
                    if (DWGDBXEngineWrapper.SynergyInventorWrapper.UnpackInventorDrawingFile(file.Name, out unpackedInvFile))
                    {
                        using(var tmpFile = new TempFile(unpackedInvFile))
                        {
                            string updatedInvFileName = null;
                            var invReferences = InventorFileReferenceProvider.UpdateReferences(unpackedInvFile, invRefs, properties, outProperties, out updatedInvFileName);
                            // Each Inventor result is rewrapped one-to-one with a prefixed id. Its
                            // path, provider id, status and description are kept.
                            if (invReferences.Count() > 0)
                            {
                                bool isSuccess = false;
                                foreach (var updInvRef in invReferences)
                                {
                                    string synRefId = SYNERGY_REFID_PREFIX + updInvRef.Reference.RefId;
                                    // One reference updated with Success is enough to write
                                    // redirections back; references with other statuses are still reported.
                                    if (!isSuccess)
                                    {
                                        if (updInvRef.Status == UpdatedFileReference.StatusEnum.Success)
                                        {
                                            isSuccess = true;
                                        }
                                    }

                                    var synRef = new FileReference(synRefId, updInvRef.Reference.Path, 
                                        FileReference.UpdateSupport.Full, updInvRef.Reference.OperationProviderId); 
                                    updated.Add(new UpdatedFileReference(synRef, updInvRef.Status, updInvRef.Description));
                                }

                                if (isSuccess)
                                {
                                    // Replace swaps the unpacked temporary path inside the updated
                                    // name for the DWG's own name. For example, an updated name
                                    // made of the temp path plus a suffix becomes file.Name plus
                                    // that suffix. The redirections are then written against the
                                    // DWG.
                                    updatedInvFileName = updatedInvFileName.Replace(unpackedInvFile, file.Name);
                                    DWGDBXEngineWrapper.SynergyInventorWrapper.SetRedirectionsInfo(file.Name, updatedInvFileName);
                                }
                            }
                        }
                    }
                }
            }

            return new UpdateReferencesResult(Configuration, file, updated, outProperties);
        }

        /// <summary>
        /// Checks for the 'DwgFileType = AcadSynergy' entry in the properties bag.
        /// Synergy DWG file has the XREF to the Inventor DWG.
        /// ACAD Synergy plugin reads 'RefId' string for Inventor DWG file from 
        /// the graphics section of the Synergy DWG. 
        /// Everything is handled by not 'actual' xref relations.
        /// </summary>
        private bool ProcessSynergyDWG(SourceFile file, IDictionary<string, object> properties)
        {
            bool bReturn = false;
            DwgFileType dwgFileType = DwgFileType.Unrecognized;
            if (Autodesk.DataManagement.Common.FileOperationProvider.AutoCAD.Utils.Utils.DwgFileTypePropertyValueExists(properties, out dwgFileType))
            {
                bReturn = (dwgFileType == Autodesk.DataManagement.Common.FileOperationProvider.AutoCAD.Utils.DwgFileType.AcadSynergy);
            }
            else
            {
                // A missing, null or unparsable DwgFileType entry counts as Synergy, so files
                // without type information are still processed. A file is skipped only when its
                // type is recognised and is not AcadSynergy.
                bReturn = true;
            }

            return bReturn;
        }

        private List<FileReferenceIn> GetInventorRefs(IEnumerable<FileReferenceIn> inRefs)
        {
            // Filter out non-Inventor references to be passed to the Inventor reference provider.
            //
            List<FileReferenceIn> invReferences = new List<FileReferenceIn>();
            if (inRefs == null || inRefs.Count() < 1)
            {
                return invReferences;
            }

            // The pattern is fetched from the wrapper on first use and kept in a static field for
            // later calls.
            if (m_refIdPattern == null)
            {
                m_refIdPattern = DWGDBXEngineWrapper.SynergyInventorWrapper.GetSynergyInventorRefIdPattern();
            }

            Match match;
            foreach (var rf in inRefs)
            {
                // A reference is considered only when its provider id equals the Id of the
                // configuration captured by the first GetInstance call.
                if (rf.OperationProviderId.Equals(m_providerImplementationCfg.Id))
                {
                    match = Regex.Match(rf.RefId, m_refIdPattern);
                    if (match.Success)
                    {
                        // The pattern must define a named group InventorRefId. Its captured text
                        // becomes the new id, paired with the original path and the Inventor
                        // provider's Guid.
                        invReferences.Add(
                             new FileReferenceIn(match.Groups[INVENTOR_REFID_NAME].Value, rf.Path, INVENTOR_FILE_REFERENCE_PROVIDER_ID)
                           );
                    }
                }
            }

            return invReferences;
        }

        #endregion


        #region Fields

        /// <summary>
        /// Dispose deletes the named file if the path is non-empty and the file exists. It swallows
        /// any error, so cleanup never throws out of a using block.
        /// </summary>
        public class TempFile : IDisposable
        {
            private string m_fileName = string.Empty;
            public TempFile(string fileName) { m_fileName = fileName; }

            public void Dispose()
            {
                try
                {
                    if (!string.IsNullOrEmpty(m_fileName))
                    {
                        if (System.IO.File.Exists(m_fileName))
                        {
                            System.IO.File.Delete(m_fileName);
                        }
                    }
                }
                catch (Exception) { }
            }

        }


        /// <summary>
        /// Name of the regex group that GetInventorRefs reads from the wrapper-supplied pattern.
        /// </summary>
        private const string INVENTOR_REFID_NAME = "InventorRefId";
        /// <summary>
        /// Prepended to every Inventor reference id this provider reports.
        /// </summary>
        private const string SYNERGY_REFID_PREFIX = "SYN_INV:IDW:";


        private readonly Guid INVENTOR_FILE_REFERENCE_PROVIDER_ID = new Guid("{C8B8FBF2-5A38-435D-9DD9-F53F2995CE9D}");

        private static FileReferenceProvider m_instance = null;
        private static FileOperationProviderConfiguration m_providerImplementationCfg = null;
        private static object m_lockObj = new object();

        /// <summary>
        /// Regex pattern from the wrapper; null until GetInventorRefs first needs it.
        /// </summary>
        private static string m_refIdPattern = null;
        #endregion
    }
}
