/*
 * Describes one file in a drawing's dependency set: built either from an engine file pointer,
 * whose name becomes the source path, or from a pair of paths with no engine file. ACADUtility
 * gives the parent ref id 0 and the n-th reference id n, and Repath later passes that id with the
 * destination path set through SetDestinationPath. The entry owns its engine file and frees it in
 * Dispose.
 */
using System;

namespace DWGDBXEngineWrapper
{
	public partial class DependentFile : IDisposable
	{
        private string m_sourcePath;
        private string m_destinationPath;
        private int m_fileType;
        private int m_xrefStatus;
        private ulong m_refId;
        /// <summary>
        /// Null for path-only entries and after Dispose; otherwise freed by Dispose.
        /// </summary>
        private unsafe AcDwgDepends.DwgFile* m_dwgRefFile;
        private bool m_supportRepath;

        public unsafe DependentFile(AcDwgDepends.DwgFile* dwgRefFile, ulong refId)
        {
            m_dwgRefFile = dwgRefFile;
            m_sourcePath = new string(NativeMethods.GetFileName((AcDwgDepends.File*)dwgRefFile));
            m_refId = refId;
            m_supportRepath = false;

            // Only engine types 0, 1, 2, 7, 8, 9, 12 and 14 mark the entry as repathable; any
            // other type leaves it false.
            switch ((int)NativeMethods.GetFileType((AcDwgDepends.File*)dwgRefFile))
            {
                case 0:
                case 1:
                case 2:
                case 7:
                case 8:
                case 9:
                case 12:
                case 14:
                    m_supportRepath = true;
                    break;
            }

            // Engine types map onto this wrapper's codes: for example engine type 8 gives 3, type
            // 12 falls to the default 10, and -1 gives 0.
            switch ((int)NativeMethods.GetFileType((AcDwgDepends.File*)dwgRefFile))
            {
                case -1:
                    m_fileType = 0;
                    break;
                case 0:
                case 1:
                    m_fileType = 1;
                    break;
                case 2:
                    m_fileType = 2;
                    break;
                case 7:
                    m_fileType = 4;
                    break;
                case 8:
                    m_fileType = 3;
                    break;
                default:
                    m_fileType = 10;
                    break;
            }
        }

		/// <summary>
		/// A path-only entry has no engine file or ref id, and its repath flag keeps the default
		/// false.
		/// </summary>
		public unsafe DependentFile(string sourcePath, string destinationPath)
        {
            m_sourcePath = sourcePath;
            m_destinationPath = destinationPath;
            m_fileType = 0;
            m_dwgRefFile = null;
            m_refId = 0;
        }

        public string GetSourcePath()
        {
            return m_sourcePath;
        }

        public string GetDestinationPath()
        {
            return m_destinationPath;
        }

        public void SetDestinationPath(string fullPath)
        {
            m_destinationPath = fullPath;
        }

        public int GetFileType()
        {
            return m_fileType;
        }

        public void SetFileType(int fileType)
        {
            m_fileType = fileType;
        }

        public int GetXrefStatus()
        {
            return m_xrefStatus;
        }

        public ulong GetRefId()
        {
            return m_refId;
        }

        public bool supportRepath()
        {
            return m_supportRepath;
        }

        public unsafe AcDwgDepends.DwgFile* GetDwgFile()
        {
            return m_dwgRefFile;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the engine file once; a path-only entry has none.
        /// </summary>
        protected virtual unsafe void Dispose(bool disposing)
        {
            // Clearing the pointer after freeing it makes a second Dispose call do nothing.
            if (m_dwgRefFile != null)
            {
                NativeMethods.FreeFile((AcDwgDepends.File*)m_dwgRefFile);
                m_dwgRefFile = null;
            }
        }
	}
}
