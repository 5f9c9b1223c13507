using System;
using System.IO;

namespace DWGDBXEngineWrapper
{
	/// <summary>
	/// Reaches the document that a hybrid drawing embeds.
	/// </summary>
	public static class SynergyInventorWrapper
	{
		/// <summary>
		/// Writes the embedded document to a new temporary .idw file, which the caller deletes;
		/// false, with no file, when the drawing embeds no document.
		/// </summary>
		public static unsafe bool UnpackInventorDrawingFile(string dwg, out string unpackedFile)
		{
			unpackedFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".idw");
			AcDwgDepends.DwgFile* drawing = ACADUtility.OpenDrawing(dwg, new InterfaceException());
			try
			{
				if (!NativeMethods.UnpackEmbeddedDocument(drawing, unpackedFile))
				{
					unpackedFile = null;
					return false;
				}
				return true;
			}
			finally
			{
				NativeMethods.FreeFile((AcDwgDepends.File*)drawing);
			}
		}

		/// <summary>
		/// Applies the redirections of the embedded document's redirection info to the drawing and
		/// saves it.
		/// </summary>
		public static unsafe void SetRedirectionsInfo(string dwg, string redirectionInfo)
		{
			AcDwgDepends.DwgFile* drawing = ACADUtility.OpenDrawing(dwg, new InterfaceException());
			try
			{
				NativeMethods.ApplyRedirections(drawing, redirectionInfo);
				ACADUtility.SaveDrawing(drawing);
			}
			finally
			{
				NativeMethods.FreeFile((AcDwgDepends.File*)drawing);
			}
		}

		/// <summary>
		/// Matches the ref ids issued for the embedded document's references; the group
		/// InventorRefId holds the document's own id.
		/// </summary>
		public static string GetSynergyInventorRefIdPattern()
		{
			return "^SYN_INV:IDW:(?<InventorRefId>.+)$";
		}
	}
}
