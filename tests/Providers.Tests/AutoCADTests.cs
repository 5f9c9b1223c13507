/*
 * Exercises the AutoCAD provider on drawings written as text lines into temporary folders. The
 * tests check the listed references and their ids, the reported drawing type, the precedence of
 * the per-call UseETransmit setting, repathing on update and the error for a missing drawing.
 * Every test gets the provider through Provider, so all of them configure it with UseETransmit
 * false. The theories run each case with the per-call value true and false and expect the same
 * outcome either way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.DataManagement.Common.FileOperationProvider.AutoCAD;
using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Currency;
using DWGDBXEngineWrapper;
using Xunit;

namespace Providers.Tests
{
    public class AutoCADTests
    {
        // The singleton reads its configuration on the first call only: every test configures it alike.
        private static FileReferenceProvider Provider
        {
            get
            {
                // Each access builds a new configuration with a fresh Guid, so tests that need the
                // provider's id read it back from Provider.Configuration.Id instead of keeping
                // their own.
                return FileReferenceProvider.GetInstance(new FileOperationProviderConfiguration(
                    Guid.NewGuid(), new Dictionary<string, object> { { PropertyNames.Provider.UseETransmit, "false" } }));
            }
        }

        /// <summary>
        /// Per-call properties carry UseETransmit as a string rather than a bool.
        /// </summary>
        private static Dictionary<string, object> Call(string useETransmit)
        {
            return new Dictionary<string, object> { { PropertyNames.Provider.UseETransmit, useETransmit } };
        }

        [Theory]
        [InlineData("true")]
        [InlineData("false")]
        public void ListsReferencesAndReportsTheDrawingType(string useETransmit)
        {
            using (TempFolder temp = new TempFolder())
            {
                // The OTHER line between the two references must not shift the numbering. Ids
                // count XREF lines only, so b.dwg is still 2.
                string dwg = temp.Write("d.dwg", "MEDIA=Civil3d", "XREF=/refs/a.dwg", "OTHER=kept", "XREF=/refs/b.dwg");
                Dictionary<string, object> properties = Call(useETransmit);

                GetReferencesResult result = Provider.GetFirstLevelReferences(new SourceFile(dwg), properties);

                Assert.Equal(new[] { "1:/refs/a.dwg", "2:/refs/b.dwg" }, result.References.Select(r => r.RefId + ":" + r.Path));
                Assert.Equal(PropertyNames.Provider.AutoCADFileType + "=Civil3d", result.Properties.Select(p => p.Name + "=" + p.Value).Single());
                // The provider is expected to also write the type into the caller's properties
                // dictionary under DwgFileType, which is why the test keeps its own reference to
                // that dictionary.
                Assert.Equal("Civil3d", properties["DwgFileType"].ToString());
            }
        }

        [Fact]
        public void DrawingWithoutMediaIsUnrecognized()
        {
            using (TempFolder temp = new TempFolder())
            {
                // With no MEDIA line, the single result property is expected to say Unrecognized.
                GetReferencesResult result = Provider.GetFirstLevelReferences(new SourceFile(temp.Write("n.dwg", "XREF=/refs/a.dwg")), new Dictionary<string, object>());

                Assert.Equal("Unrecognized", result.Properties.Single().Value);
            }
        }

        [Fact]
        public void PerCallUseETransmitWinsOverTheConfiguredOne()
        {
            // Touching Provider first makes the configured value false. An empty call dictionary
            // is then expected to give false, and a per-call true to give true.
            Assert.NotNull(Provider);

            Assert.False(FileReferenceProvider.GetUseETransmitFromProperty(new Dictionary<string, object>()));
            Assert.True(FileReferenceProvider.GetUseETransmitFromProperty(Call("true")));
        }

        [Theory]
        [InlineData("true")]
        [InlineData("false")]
        public void UpdateRepathsChangedReferencesAndLeavesEqualOnes(string useETransmit)
        {
            using (TempFolder temp = new TempFolder())
            {
                string dwg = temp.Write("d.dwg", "MEDIA=Acad", "XREF=/refs/a.dwg", "XREF=/refs/b.dwg");
                Guid id = Provider.Configuration.Id;
                // Reference 2 differs from the stored path only in case, so it is expected to
                // count as equivalent and be left as it is.
                FileReferenceIn[] references = { new FileReferenceIn("1", "/moved/a.dwg", id), new FileReferenceIn("2", "/REFS/b.dwg", id) };

                UpdateReferencesResult result = Provider.UpdateReferences(new SourceFile(dwg), references, Call(useETransmit));

                // Sequence equality makes order part of the check: the unchanged reference is
                // expected before the repathed one.
                Assert.Equal(new[] { "2 Unchanged Path is equivalent", "1 Success " },
                    result.References.Select(r => r.Reference.RefId + " " + r.Status + " " + r.Description));
                // The stored b.dwg keeps its original lower case, since only the changed reference
                // is written back.
                Assert.Equal(new[] { "MEDIA=Acad", "XREF=/moved/a.dwg", "XREF=/refs/b.dwg" }, File.ReadAllLines(dwg));
                // Reading the references again confirms that the new path was saved to the file,
                // not just reported.
                Assert.Equal("/moved/a.dwg", Provider.GetFirstLevelReferences(new SourceFile(dwg), Call(useETransmit)).References.First().Path);
            }
        }

        [Fact]
        public void UpdateWithNoReferencesGivesNoResults()
        {
            // With no references, a drawing that does not exist is expected to give empty results
            // rather than an error, unlike the next test, where one reference makes the same
            // missing file fail.
            UpdateReferencesResult result = Provider.UpdateReferences(new SourceFile("/nowhere/d.dwg"), new List<FileReferenceIn>(), new Dictionary<string, object>());

            Assert.Empty(result.References);
            Assert.Empty(result.Properties);
        }

        [Fact]
        public void MissingDrawingIsAnErrorNamingIt()
        {
            FileReferenceIn[] references = { new FileReferenceIn("1", "/moved/a.dwg", Provider.Configuration.Id) };

            Exception e = Assert.Throws<InterfaceException>(() => Provider.UpdateReferences(new SourceFile("/nowhere/d.dwg"), references, new Dictionary<string, object>()));

            // The error message must name the missing drawing's path.
            Assert.Contains("/nowhere/d.dwg", e.Message);
        }
    }
}
