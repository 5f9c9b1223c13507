using System;
using System.IO;

// The providers keep process-wide state (singletons, the last project file, the compatibility check).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Providers.Tests
{
    /// <summary>
    /// A folder of its own under the temp folder, deleted with everything in it.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        public string Root { get; }

        /// <summary>
        /// Writes the lines to the file at name under the folder and gives its full path.
        /// </summary>
        public string Write(string name, params string[] lines)
        {
            string path = Path.Combine(Root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
