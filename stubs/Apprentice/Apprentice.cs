// Stand-in for a session with the Apprentice drawing server, which is not part of this repository.
// It reads documents in the text form of DrawingText (the n-th "XREF=" line is reference n),
// resolves references against the search folders of a project file (one folder a line, absolute or
// relative to the project file) and saves redirected references back into the document. Its
// install folder is read from the environment variable APPRENTICE_INSTALL_PATH.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DrawingStandIn;

namespace Autodesk.DataManagement.Common.InventorUtils
{
    public class ReferenceFileCacheEntry
    {
        public ReferenceFileCacheEntry(string redirectionId, string fullFileName, string resolvedPath)
        {
            RedirectionId = redirectionId;
            FullFileName = fullFileName;
            ResolvedPath = resolvedPath;
        }

        public string RedirectionId { get; }

        /// <summary>
        /// The path stored in the document.
        /// </summary>
        public string FullFileName { get; }

        /// <summary>
        /// The file of that name in the first project folder that holds one, else null.
        /// </summary>
        public string ResolvedPath { get; }
    }

    public class Apprentice : IDisposable
    {
        public const string InstallPathVariable = "APPRENTICE_INSTALL_PATH";

        public class Result
        {
            public Result(bool success, string message)
            {
                Success = success;
                Message = message;
            }

            public bool Success { get; }

            public string Message { get; }
        }

        // The server keeps the last project file for every later session in the process.
        private static string s_projectFile = string.Empty;

        private DrawingText m_document;
        private readonly Dictionary<string, string> m_staged = new Dictionary<string, string>();

        public string InstallPath
        {
            get { return Environment.GetEnvironmentVariable(InstallPathVariable) ?? string.Empty; }
        }

        public string ProjectFile
        {
            get { return s_projectFile; }
            set { s_projectFile = value; }
        }

        /// <summary>
        /// The redirections the last SaveRedirectionInfo saved, as XML.
        /// </summary>
        public string RedirectionInfo { get; private set; }

        public bool IsInventorDWG(string file)
        {
            string media = DrawingText.Load(file).Values(DrawingText.Media).FirstOrDefault();
            return string.Equals(media, "Inventor", StringComparison.InvariantCultureIgnoreCase);
        }

        public void OpenDoc(string file)
        {
            m_document = DrawingText.Load(file);
            m_staged.Clear();
        }

        /// <summary>
        /// One entry per reference of the open document, keyed by its redirection id.
        /// </summary>
        public Dictionary<string, ReferenceFileCacheEntry> GetCacheReferencedFiles()
        {
            List<string> folders = new List<string>();
            if (File.Exists(ProjectFile))
            {
                string projectFolder = Path.GetDirectoryName(Path.GetFullPath(ProjectFile));
                folders.AddRange(File.ReadAllLines(ProjectFile).Where(l => l.Trim().Length > 0).Select(l => Path.Combine(projectFolder, l.Trim())));
            }

            Dictionary<string, ReferenceFileCacheEntry> entries = new Dictionary<string, ReferenceFileCacheEntry>();
            List<string> references = m_document.Values(DrawingText.Reference);
            for (int i = 0; i < references.Count; i++)
            {
                string id = (i + 1).ToString();
                string resolved = folders.Select(f => Path.Combine(f, Path.GetFileName(references[i]))).FirstOrDefault(File.Exists);
                entries.Add(id, new ReferenceFileCacheEntry(id, references[i], resolved));
            }
            return entries;
        }

        /// <summary>
        /// Stages a new path for the entry; SaveRedirectionInfo writes it.
        /// </summary>
        public void SetCacheReferencedFileName(ReferenceFileCacheEntry entry, string newPath)
        {
            m_staged[entry.RedirectionId] = newPath;
        }

        /// <summary>
        /// Redirects each staged reference whose new path names an existing file, saves the
        /// document in folder when save is set, and adds one result per staged id.
        /// </summary>
        public void SaveRedirectionInfo(string folder, bool save, Dictionary<string, Result> results)
        {
            string document = Path.Combine(folder, Path.GetFileName(m_document.FilePath));
            XElement info = new XElement("Redirections", new XAttribute("Document", document));
            foreach (KeyValuePair<string, string> staged in m_staged)
            {
                if (File.Exists(staged.Value))
                {
                    m_document.SetValue(DrawingText.Reference, int.Parse(staged.Key) - 1, staged.Value);
                    info.Add(new XElement("Redirection", new XAttribute("Id", staged.Key), new XAttribute("Path", staged.Value)));
                    results[staged.Key] = new Result(true, string.Empty);
                }
                else
                {
                    results[staged.Key] = new Result(false, "File '" + staged.Value + "' does not exist.");
                }
            }
            if (save)
            {
                m_document.Save(document);
            }
            RedirectionInfo = info.ToString();
            m_staged.Clear();
        }

        public void Dispose()
        {
            m_document = null;
            m_staged.Clear();
        }
    }
}
