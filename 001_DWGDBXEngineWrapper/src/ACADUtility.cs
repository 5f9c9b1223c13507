using System;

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

		/// <summary>
		/// Lists the drawing's references without a parent file from the engine.
		/// </summary>
		public static DependentFile[] GetDependencies(string sourcePath, InterfaceException err, ref bool withETransmit, ref DwgFileType dwgFileType)
		{
			DependentFile parentFile = null;
			DependentFile[] children = GetDependencies(sourcePath, err, ref withETransmit, ref dwgFileType, ref parentFile);
			parentFile.Dispose();
			return children;
		}

		/// <summary>
		/// Lists the drawing's references, the n-th with ref id n, and hands back the parent made
		/// from the engine's own file for the drawing; the caller disposes all of them. When the
		/// engine can't read the drawing, its message goes into err, which is thrown.
		/// </summary>
		public static unsafe DependentFile[] GetDependencies(string sourcePath, InterfaceException err, ref bool withETransmit, ref DwgFileType dwgFileType, ref DependentFile parentFile)
		{
			AcDwgDepends.DwgFile* drawing = OpenDrawing(sourcePath, err);
			parentFile = new DependentFile(drawing, 0);

			string media = NativeMethods.GetMediaName(drawing);
			if ((media == null) || !Enum.TryParse(media, true, out dwgFileType) || !Enum.IsDefined(dwgFileType))
			{
				dwgFileType = DwgFileType.Unrecognized;
			}

			AcDwgDepends.DwgFile*[] references = NativeMethods.GetReferences(drawing);
			DependentFile[] children = new DependentFile[references.Length];
			for (int i = 0; i < references.Length; i++)
			{
				children[i] = new DependentFile(references[i], (ulong)(i + 1));
			}
			return children;
		}

		/// <summary>
		/// Opens the parent by its source path, sets each child's reference to the child's
		/// destination path and saves the drawing.
		/// </summary>
		public static unsafe void FixPath(DependentFile parent, DependentFile[] children)
		{
			AcDwgDepends.DwgFile* drawing = OpenDrawing(parent.GetSourcePath(), new InterfaceException());
			try
			{
				Repath(drawing, children);
			}
			finally
			{
				NativeMethods.FreeFile((AcDwgDepends.File*)drawing);
			}
		}

		/// <summary>
		/// As FixPath, through the engine file that the packaging GetDependencies gave the parent.
		/// </summary>
		public static unsafe void FixPathEtransmit(DependentFile parent, DependentFile[] children)
		{
			Repath(parent.GetDwgFile(), children);
		}

		private static unsafe void Repath(AcDwgDepends.DwgFile* drawing, DependentFile[] children)
		{
			foreach (DependentFile child in children)
			{
				NativeMethods.SetReferencePath(drawing, child.GetRefId(), child.GetDestinationPath());
			}
			SaveDrawing(drawing);
		}

		internal static unsafe AcDwgDepends.DwgFile* OpenDrawing(string path, InterfaceException err)
		{
			string error;
			AcDwgDepends.DwgFile* drawing = NativeMethods.OpenDrawing(path, out error);
			if (drawing == null)
			{
				err.SetMessage(error);
				throw err;
			}
			return drawing;
		}

		internal static unsafe void SaveDrawing(AcDwgDepends.DwgFile* drawing)
		{
			string error;
			if (!NativeMethods.SaveDrawing(drawing, out error))
			{
				InterfaceException err = new InterfaceException();
				err.SetMessage(error);
				throw err;
			}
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

	/// <summary>
	/// An engine failure; the wrapper puts the engine's message into it before throwing it.
	/// </summary>
	public class InterfaceException : Exception
	{
		private string m_message = string.Empty;

		public override string Message { get { return m_message; } }

		public void SetMessage(string message)
		{
			m_message = message;
		}
	}
}
