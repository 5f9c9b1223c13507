namespace DWGDBXEngineWrapper
{
	public class ACADUtility
	{
		/// <summary>
		/// Undoes HostApp in reverse: the dependency engine is released before the host.
		/// </summary>
		public static void CleanupApp()
		{
			NativeMethods.ReleaseDependencyEngine();
			NativeMethods.CleanupHost();
		}

		/// <summary>
		/// Host services are created first and the dependency engine last.
		/// </summary>
		public static void HostApp()
		{
			NativeMethods.CreateHostServices();
			NativeMethods.ValidateSetup(1033);
			NativeMethods.InitializeDatabase();
			NativeMethods.InitializeDependencyEngine();
		}

		public enum CollectionMode
		{
			kGetBoth = 0,
			kGetDependencies = 1,
			kGetDwgLayout = 2
		}

		public enum DwgFileType
		{
			Unrecognized = 0,
			Ace = 2,
			Inventor = 3,
			Acm = 4,
			Mdt = 5,
			Civil3d = 6,
			AcadSynergy = 7,
            Acad = 1
		}

        public enum RevisionBlockUpdateResult
        {
            eOk = 0,
            eUpToDate = 1,
            eNoBlock = 2,
            eInvalidBlock = 3,
            eIdentifierMismatch = 4,
            eFileReadError = 5,
            eUnknownError = 6,
        }
	}
}
