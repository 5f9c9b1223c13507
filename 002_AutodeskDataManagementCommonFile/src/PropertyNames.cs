/*
 * Holds the string keys under which the AutoCAD provider reads its ETransmit setting from
 * configuration and per-call properties, and reports the file type among its output properties.
 */
namespace Autodesk.DataManagement.Common.FileOperationProvider.AutoCAD
{
    public class PropertyNames
    {
        public PropertyNames()
        {
        }

        public class Provider
        {
            public const string UseETransmit = "AutoCAD.UseETransmit";
            public const string AutoCADFileType = "AutoCAD.FileType";

            public Provider()
            {
            }
        }

        public class FileReference
        {
            public FileReference()
            {
            }
        }
    }
}
