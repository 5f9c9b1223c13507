// Part of the stand-ins for the native drawing engine and the Apprentice drawing server: the text
// form in which they keep a drawing. One line "MEDIA=<type>" names the drawing's type, the n-th
// line "XREF=<path>" is the reference with id n, and every other line is kept as it is.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DrawingStandIn
{
    internal class DrawingText
    {
        public const string Reference = "XREF=";
        public const string Media = "MEDIA=";

        private readonly List<string> m_lines;

        public DrawingText(string path, IEnumerable<string> lines)
        {
            FilePath = path;
            m_lines = lines.ToList();
        }

        public string FilePath { get; }

        public IEnumerable<string> Lines { get { return m_lines; } }

        /// <summary>
        /// Reads the drawing at path; a missing file fails with a message that names it.
        /// </summary>
        public static DrawingText Load(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Drawing '" + path + "' does not exist.", path);
            }
            return new DrawingText(path, File.ReadAllLines(path));
        }

        /// <summary>
        /// The values of the lines that start with prefix, in drawing order.
        /// </summary>
        public List<string> Values(string prefix)
        {
            return m_lines.Where(l => l.StartsWith(prefix)).Select(l => l.Substring(prefix.Length)).ToList();
        }

        /// <summary>
        /// Sets the value of the index-th line (from 0) that starts with prefix; false when there is none.
        /// </summary>
        public bool SetValue(string prefix, int index, string value)
        {
            for (int i = 0; i < m_lines.Count; i++)
            {
                if (m_lines[i].StartsWith(prefix) && index-- == 0)
                {
                    m_lines[i] = prefix + value;
                    return true;
                }
            }
            return false;
        }

        public void Save(string path)
        {
            File.WriteAllLines(path, m_lines);
        }
    }
}
