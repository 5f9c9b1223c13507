/*
 * Tests the Showcase provider, which lists the files in a companion folder named after the source
 * file, per the theory data x.a3s with x-files and y.html with y-presentation. Top-level files
 * come first and files in subfolders after, with RefIds counted from 1. A source without such a
 * folder has no references, and updating always throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Currency;
using Autodesk.DataManagement.Common.FileOperationProvider.Showcase;
using Xunit;

namespace Providers.Tests
{
    public class ShowcaseTests
    {
        private static FileReferenceProvider NewProvider()
        {
            // A random id per call; no test here depends on it.
            return new FileReferenceProvider(new FileOperationProviderConfiguration(Guid.NewGuid(), new Dictionary<string, object>()));
        }

        [Theory]
        [InlineData("x.a3s", "x-files")]
        [InlineData("y.html", "y-presentation")]
        public void ListsCompanionFolderFilesBeforeItsSubfolders(string name, string folder)
        {
            using (TempFolder temp = new TempFolder())
            {
                string source = temp.Write(name);
                string nested = temp.Write(folder + "/sub/c.png");
                string[] files = { temp.Write(folder + "/a.png"), temp.Write(folder + "/b.png") };

                List<FileReference> refs = NewProvider().GetFirstLevelReferences(new SourceFile(source), new Dictionary<string, object>()).References.ToList();

                Assert.Equal(new[] { "1", "2", "3" }, refs.Select(r => r.RefId));
                // The two top-level files are sorted before comparing because only their place
                // ahead of the nested file is asserted, not their order between themselves.
                Assert.Equal(files, refs.Take(2).Select(r => r.Path).OrderBy(p => p));
                Assert.Equal(nested, refs[2].Path);
            }
        }

        [Fact]
        public void FileWithoutCompanionFolderHasNoReferences()
        {
            using (TempFolder temp = new TempFolder())
            {
                GetReferencesResult result = NewProvider().GetFirstLevelReferences(new SourceFile(temp.Write("z.a3s")), new Dictionary<string, object>());

                Assert.Empty(result.References);
            }
        }

        [Fact]
        public void UpdateIsNotSupported()
        {
            // No x.a3s is ever written, so the exception comes before the provider needs the file.
            Exception e = Assert.Throws<NotSupportedException>(() => NewProvider().UpdateReferences(new SourceFile("x.a3s"), new List<FileReferenceIn>(), new Dictionary<string, object>()));

            Assert.Contains("does not support updating", e.Message);
        }
    }
}
