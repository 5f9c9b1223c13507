/*
 * Stores and reads a drawing-type tag in a shared string-to-object property bag under the key
 * DwgFileType. Writing parses a case-insensitive name into DwgFileType and adds or overwrites the
 * entry. Reading parses the stored value's text back, so an entry holding either the enum value or
 * its name as a string is accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.DataManagement.Common.FileOperationProvider.AutoCAD.Utils
{
    /**
     * DwgFileType: unrecognized, acad, ace, inventor, acm etc. 
     */
    public enum DwgFileType 
    {
        /// <summary>
        /// Zero is the default, so it is what out-parameters start at and what TryParse yields when
        /// parsing fails; later members take consecutive values.
        /// </summary>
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
        public const string DwgFileTypePropertyName = @"DwgFileType";

        public static bool UpdateDwgFileTypePropertyValue(IDictionary<string, object> properties, string dwgTypeStr)
        {
            if (properties == null || string.IsNullOrEmpty(dwgTypeStr))
            {
                return false;
            }

            bool bReturn = false;
            DwgFileType dwgType = DwgFileType.Unrecognized;
            // With ignoreCase true, "acadsynergy" matches AcadSynergy; Enum.TryParse also accepts
            // numeric text. A name that does not parse leaves the bag untouched and returns false.
            if (Enum.TryParse<DwgFileType>(dwgTypeStr, true, out dwgType))
            {
                if (!properties.ContainsKey(DwgFileTypePropertyName))
                {
                    properties.Add(DwgFileTypePropertyName, dwgType);
                }
                else
                {
                    properties[DwgFileTypePropertyName] = dwgType;
                }
                bReturn = true;
            }

            return bReturn;
        }

        public static bool DwgFileTypePropertyValueExists(IDictionary<string, object> properties, out DwgFileType dwgType)
        {
            dwgType = DwgFileType.Unrecognized;

            if (properties == null || properties.Count < 1)
            {
                return false;
            }

            bool bReturn = false;
            object dwgTypeValue = null;
            if (properties.TryGetValue(DwgFileTypePropertyName, out dwgTypeValue))
            {
                if (dwgTypeValue != null)
                {
                    // Going through ToString() accepts both a stored DwgFileType and a plain
                    // string; on failure dwgType ends as Unrecognized.
                    bReturn = Enum.TryParse<DwgFileType>(dwgTypeValue.ToString(), true, out dwgType);
                }
            }
            return bReturn;
        }
    }
}
