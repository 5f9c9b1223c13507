// Stand-in for the native drawing engine that DWGDBXEngineWrapper calls (NativeMethods and the native
// AcDwgDepends files). The real engine is not part of this repository; this one reads drawings in
// the text form of DrawingText, hands out native files from unmanaged memory and does only the
// calls the wrapper makes. A hybrid drawing (MEDIA=AcadSynergy) holds its embedded document as
// lines "IDW=<line of the embedded document>".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using DrawingStandIn;

namespace AcDwgDepends
{
    public unsafe struct File
    {
        public char* Name;
        public int Type;
    }

    /// <summary>
    /// A drawing, or one of its references. Only an opened drawing holds a handle to its text.
    /// </summary>
    public struct DwgFile
    {
        public File Header;
        public IntPtr Drawing;
    }
}

namespace DWGDBXEngineWrapper
{
    public static unsafe class NativeMethods
    {
        public const string Embedded = "IDW=";

        // 0: nothing; 1: host services; 2: setup validated; 3: database; 4: dependency engine.
        private static int s_stage;

        public static void CreateHostServices()
        {
            s_stage = 1;
        }

        public static void ValidateSetup(int localeId)
        {
            Advance(1);
        }

        public static void InitializeDatabase()
        {
            Advance(2);
        }

        public static void InitializeDependencyEngine()
        {
            Advance(3);
        }

        public static void ReleaseDependencyEngine()
        {
            s_stage = Math.Min(s_stage, 3);
        }

        public static void CleanupHost()
        {
            s_stage = 0;
        }

        private static void Advance(int from)
        {
            if (s_stage == from)
            {
                s_stage++;
            }
        }

        public static char* GetFileName(AcDwgDepends.File* file)
        {
            return file->Name;
        }

        public static int GetFileType(AcDwgDepends.File* file)
        {
            return file->Type;
        }

        /// <summary>
        /// Opens a drawing; null, with the reason in error, when the engine is not set up or the
        /// drawing can't be read.
        /// </summary>
        public static AcDwgDepends.DwgFile* OpenDrawing(string path, out string error)
        {
            error = null;
            try
            {
                if (s_stage < 4)
                {
                    throw new InvalidOperationException("The dependency engine is not initialized.");
                }
                DrawingText drawing = DrawingText.Load(path);
                return NewFile(path, GCHandle.ToIntPtr(GCHandle.Alloc(drawing)));
            }
            catch (Exception e)
            {
                error = e.Message;
                return null;
            }
        }

        /// <summary>
        /// The drawing's MEDIA name, or null when it has none.
        /// </summary>
        public static string GetMediaName(AcDwgDepends.DwgFile* drawing)
        {
            return Text(drawing).Values(DrawingText.Media).FirstOrDefault();
        }

        /// <summary>
        /// A new native file for each reference, in drawing order.
        /// </summary>
        public static AcDwgDepends.DwgFile*[] GetReferences(AcDwgDepends.DwgFile* drawing)
        {
            List<string> paths = Text(drawing).Values(DrawingText.Reference);
            AcDwgDepends.DwgFile*[] files = new AcDwgDepends.DwgFile*[paths.Count];
            for (int i = 0; i < files.Length; i++)
            {
                files[i] = NewFile(paths[i], IntPtr.Zero);
            }
            return files;
        }

        public static bool SetReferencePath(AcDwgDepends.DwgFile* drawing, ulong refId, string path)
        {
            return Text(drawing).SetValue(DrawingText.Reference, (int)refId - 1, path);
        }

        public static bool SaveDrawing(AcDwgDepends.DwgFile* drawing, out string error)
        {
            error = null;
            try
            {
                DrawingText text = Text(drawing);
                text.Save(text.FilePath);
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes a hybrid drawing's embedded document to target; false when it embeds none.
        /// </summary>
        public static bool UnpackEmbeddedDocument(AcDwgDepends.DwgFile* drawing, string target)
        {
            DrawingText embedded = new DrawingText(target, Text(drawing).Values(Embedded));
            if (!embedded.Lines.Any())
            {
                return false;
            }
            embedded.Save(target);
            return true;
        }

        /// <summary>
        /// Applies each redirection of the XML (Redirection elements with Id and Path) to the
        /// references of the embedded document.
        /// </summary>
        public static void ApplyRedirections(AcDwgDepends.DwgFile* drawing, string redirectionInfo)
        {
            DrawingText text = Text(drawing);
            DrawingText embedded = new DrawingText(null, text.Values(Embedded));
            foreach (XElement redirection in XElement.Parse(redirectionInfo).Elements("Redirection"))
            {
                embedded.SetValue(DrawingText.Reference, int.Parse((string)redirection.Attribute("Id")) - 1, (string)redirection.Attribute("Path"));
            }
            int index = 0;
            foreach (string line in embedded.Lines)
            {
                text.SetValue(Embedded, index++, line);
            }
        }

        public static void FreeFile(AcDwgDepends.File* file)
        {
            AcDwgDepends.DwgFile* dwgFile = (AcDwgDepends.DwgFile*)file;
            if (dwgFile->Drawing != IntPtr.Zero)
            {
                GCHandle.FromIntPtr(dwgFile->Drawing).Free();
            }
            Marshal.FreeHGlobal((IntPtr)file->Name);
            Marshal.FreeHGlobal((IntPtr)file);
        }

        private static AcDwgDepends.DwgFile* NewFile(string name, IntPtr drawing)
        {
            AcDwgDepends.DwgFile* file = (AcDwgDepends.DwgFile*)Marshal.AllocHGlobal(sizeof(AcDwgDepends.DwgFile));
            file->Header.Name = (char*)Marshal.StringToHGlobalUni(name);
            file->Header.Type = 0;
            file->Drawing = drawing;
            return file;
        }

        private static DrawingText Text(AcDwgDepends.DwgFile* drawing)
        {
            return (DrawingText)GCHandle.FromIntPtr(drawing->Drawing).Target;
        }
    }
}
