using System;
using System.Collections.Generic;
using System.Security;
using System.IO;

using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core;
using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Currency;

namespace Autodesk.DataManagement.Common.FileOperationProvider.Showcase
{
    /// <summary>
    /// Provides access to the references of various file types.
    /// This is an example of a provider that implements the FileRefeencesProvider
    /// It extracts the referenes form A3S\HTML files
    /// </summary>
    public class FileReferenceProvider : IFileReferencesProvider, IFileOperationProviderConfiguration
    {
        private static FileOperationProviderConfiguration m_providerImplementationCfg;

        public FileReferenceProvider (FileOperationProviderConfiguration cfg)
        {
            m_providerImplementationCfg = cfg;
        }
        /// <summary>
        /// "Configuration" is a required property
        /// </summary>
        public FileOperationProviderConfiguration Configuration { get { return m_providerImplementationCfg; } }

        /// <summary>
        /// Extract file references from a file (assume A3S or HTML)
        /// </summary>
        /// <param name="file"> parent file</param>
        /// <param name="properties">properties that may be needed</param>
        /// <returns></returns>
        public GetReferencesResult GetFirstLevelReferences(SourceFile file, IDictionary<string, object> properties)
        {
            List<FileReference> fileReferences = new List<FileReference>();
            string fileExtenstion= Path.GetExtension(file.Name);
            string directory = Path.GetDirectoryName(file.Name);
            string filenameNoExt= Path.GetFileNameWithoutExtension(file.Name);
            // Ids start at 1 and are shared by both extension checks below.
            int refIdIdx = 1;
            // The extension is lowered, so ".A3S" matches too. A name with no extension gives an
            // empty string and yields no references.
            if (fileExtenstion.ToLower() == ".a3s")
            {
                //ex: sample.a3s has a directory sample-files which we assume
                // contain the references
                string refsDir = Path.Combine(directory, filenameNoExt + "-files");
                AddReferences(ref refIdIdx, refsDir, fileReferences);
            }

            if (fileExtenstion.ToLower() == ".html")
            {
                //ex: sample.html has a directory sample-presentation which we
                //assume contains the references
                string refsDir = Path.Combine(directory, filenameNoExt + "-presentation");
                AddReferences(ref refIdIdx, refsDir, fileReferences);
            }

            // When no companion folder is found, the result carries an empty list rather than
            // null.
            return new GetReferencesResult(Configuration, file, fileReferences);
        }

        /// <summary>
        /// Traverses all files and subdirectories under sDir where all the files of interest
        /// reside and adds a file reference for each file found.
        /// </summary>
        /// <param name="refIdIdx"> sets the reference id to uniqueness</param>
        /// <param name="sDir">file reference directory</param>
        /// <param name="references">output collection</param>
        private void AddReferences(ref int refIdIdx, string sDir, List<FileReference> references)
        {
            try
            {
                // Files in a folder are numbered before its subfolders are visited, so ids follow
                // a depth-first order.
                foreach (string f in Directory.GetFiles(sDir))
                {
                    // Ids are the running counter as text, so they stay unique across every folder
                    // visited in one call. For example, three files give "1", "2" and "3".
                    references.Add(new FileReference((refIdIdx++).ToString(),
                        f, FileReference.UpdateSupport.Auto, null));
                }
                foreach (string d in Directory.GetDirectories(sDir))
                {
                    // The counter is passed by ref so that numbering continues through subfolders
                    // instead of restarting at the current value.
                    AddReferences(ref refIdIdx, d, references);
                }
            }
            catch (Exception e) 
            {
                // When a folder is missing or cannot be read, its message is written and that
                // folder's remaining entries are skipped. References already added are kept.
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Unsuported
        /// </summary>
        /// <param name="file"></param>
        /// <param name="references"></param>
        /// <param name="properties"></param>
        /// <returns></returns>
        public UpdateReferencesResult UpdateReferences(SourceFile file,
            IEnumerable<FileReferenceIn> references, IDictionary<string, object> properties)
        {
            // This provider always throws here, whatever arguments are passed.
            throw new NotSupportedException(this.GetType().FullName + " does not support updating of file references.");
        }
    }
}
