/*
 * Tests the AutoCAD Synergy provider on a hybrid drawing from WriteHybrid: a plain outer XREF line
 * plus IDW-prefixed lines for an embedded Inventor document. Listing returns only the embedded
 * document's references, with RefIds prefixed "SYN_INV:IDW:", plus the Inventor project-file
 * property, and leaves the count of .idw files in the temp folder unchanged. Updates go to the
 * embedded document and ignore references not meant for it. Provider is fetched through
 * GetInstance on every use, and the update test relies on each fetch giving back the instance
 * whose Configuration.Id it read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.DataManagement.Common.FileOperationProvider.AutoCADSynergy;
using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Currency;
using Xunit;

namespace Providers.Tests
{
    public class SynergyTests
    {
        private static FileReferenceProvider Provider
        {
            get { return FileReferenceProvider.GetInstance(new FileOperationProviderConfiguration(Guid.NewGuid(), new Dictionary<string, object>())); }
        }

        private static GetReferencesResult List(string dwg, Dictionary<string, object> properties)
        {
            return Provider.GetFirstLevelReferences(new SourceFile(dwg), properties);
        }

        private static string WriteHybrid(TempFolder temp)
        {
            // One outer XREF and two references inside the embedded document, so listing should
            // give two results, not three.
            return temp.Write("h.dwg", "MEDIA=AcadSynergy", "XREF=/outer/x.dwg", "IDW=XREF=/old/a.ipt", "IDW=XREF=/old/b.ipt");
        }

        [Fact]
        public void ListsTheEmbeddedDocumentsReferencesAndLeavesNoTemporaryFile()
        {
            using (TempFolder temp = new TempFolder())
            {
                string dwg = WriteHybrid(temp);
                // Counted before listing so the later count shows the unpacked embedded document
                // was removed again.
                int unpacked = Directory.GetFiles(Path.GetTempPath(), "*.idw").Length;

                GetReferencesResult result = List(dwg, new Dictionary<string, object>());

                Assert.Equal(new[] { "SYN_INV:IDW:1=/old/a.ipt", "SYN_INV:IDW:2=/old/b.ipt" }, result.References.Select(r => r.RefId + "=" + r.Path));
                Assert.Equal("Inventor.ProjectFile.Used", result.Properties.Single().Name);
                Assert.Equal(unpacked, Directory.GetFiles(Path.GetTempPath(), "*.idw").Length);
            }
        }

        [Fact]
        public void OtherDrawingsHaveNoReferences()
        {
            using (TempFolder temp = new TempFolder())
            {
                string plain = temp.Write("p.dwg", "MEDIA=Acad", "XREF=/outer/x.dwg");

                // DwgFileType "Acad" makes the hybrid drawing count as a plain one; a drawing
                // marked MEDIA=Acad has none either.
                Assert.Empty(List(WriteHybrid(temp), new Dictionary<string, object> { { "DwgFileType", "Acad" } }).References);
                Assert.Empty(List(plain, new Dictionary<string, object>()).References);
            }
        }

        [Fact]
        public void UpdateRedirectsTheEmbeddedDocumentsOwnReferences()
        {
            using (TempFolder temp = new TempFolder())
            {
                string dwg = WriteHybrid(temp);
                string existing = temp.Write("new/a.ipt");
                Guid id = Provider.Configuration.Id;
                // Only the first reference is applied: the second lacks the SYN_INV:IDW prefix and
                // the third carries another provider's id, and neither appears in the result.
                FileReferenceIn[] references =
                {
                    new FileReferenceIn("SYN_INV:IDW:1", existing, id),
                    new FileReferenceIn("OTHER:2", existing, id),
                    new FileReferenceIn("SYN_INV:IDW:2", existing, Guid.NewGuid()),
                };

                UpdateReferencesResult result = Provider.UpdateReferences(new SourceFile(dwg), references, new Dictionary<string, object>());

                UpdatedFileReference updated = result.References.Single();
                Assert.Equal("SYN_INV:IDW:1 Success", updated.Reference.RefId + " " + updated.Status);
                Assert.Equal(new[] { existing, "/old/b.ipt" }, List(dwg, new Dictionary<string, object>()).References.Select(r => r.Path));
            }
        }

        [Fact]
        public void UpdateWithNoReferencesGivesNoResults()
        {
            using (TempFolder temp = new TempFolder())
            {
                // An empty reference list yields an empty result rather than an error.
                Assert.Empty(Provider.UpdateReferences(new SourceFile(WriteHybrid(temp)), new List<FileReferenceIn>(), new Dictionary<string, object>()).References);
            }
        }
    }
}
