/*
 * Stores and reads back a drawing file type in a shared property dictionary under the key
 * DwgFileType, so a type found while listing references can be reported later. The update method
 * parses a name into the enum without regard to case and stores the enum value, adding or
 * replacing the entry. The check method parses the stored value's text back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.DataManagement.Common.FileOperationProvider.AutoCAD.Utils
{
    public enum DwgFileType
    {
        Unrecognized = 0,
        Acad,
        Ace,
        Inventor,
        Acm,
        Mdt,
        Civil3d,
        AcadSynergy
    }

    public class Utils
    {

        public const string DwgFileTypePropertyName = "DwgFileType";

        public static bool UpdateDwgFileTypePropertyValue(IDictionary<string, object> properties, string dwgTypeStr)
        {
            if ((null == properties) || (string.IsNullOrEmpty(dwgTypeStr)))
            {
                return false;
            }

            bool rVal = false;

            DwgFileType dwgType = DwgFileType.Unrecognized;

            // A name matching no member leaves the dictionary untouched and returns false; numeric
            // strings also parse, since Enum.TryParse accepts them.
            if (Enum.TryParse(dwgTypeStr, true, out dwgType))
            {
                if (!properties.ContainsKey(DwgFileTypePropertyName))
                {
                    properties.Add(DwgFileTypePropertyName, dwgType);
                }
                else
                {
                    properties[DwgFileTypePropertyName] = dwgType;
                }
                rVal = true;
            }

            return rVal;
        }

        public static bool DwgFileTypePropertyValueExists(IDictionary<string, object> properties, out DwgFileType dwgType)
        {
            dwgType = DwgFileType.Unrecognized;
            if ((null == properties) || (properties.Count < 1))
            {
                return false;
            }

            bool rVal = false;
            object val = null;

            if ((properties.TryGetValue(DwgFileTypePropertyName, out val)) && (null != val))
            {
                // The value is read through ToString, so both a stored enum and a name string
                // work; when parsing fails, dwgType ends at 0, which is Unrecognized.
                rVal = Enum.TryParse(val.ToString(), true, out dwgType);
            }
            return rVal;
        }
    }
}
