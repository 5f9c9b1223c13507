/*
 * Tests the Inventor FileReferenceProvider against small text drawings and project files written
 * into a TempFolder. The tests cover listing first-level references with and without a project
 * file, skipping drawings by type, redirecting references on update, and the version check for
 * Inventor drawings. Each call builds a fresh provider through NewProvider, and List turns
 * alternating name/value strings into the call's property dictionary.
 * WithoutAProjectFileTheLastOneIsUsed depends on state left by its own earlier List call.
 * InventorDrawingNeedsTheInstallsObjectDBXVersion changes process environment variables and
 * restores PATH in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Currency;
using Autodesk.DataManagement.Common.FileOperationProvider.Inventor;
using Xunit;

namespace Providers.Tests
{
    public class InventorTests
    {
        /// <summary>
        /// Call property key that names the project file; the reported result property is this key
        /// plus ".Used".
        /// </summary>
        private const string ProjectFile = "Inventor.ProjectFile";
        /// <summary>
        /// The same id serves as the provider configuration id and as the provider id of every
        /// FileReferenceIn in the update test.
        /// </summary>
        private static readonly Guid InventorId = new Guid("{C8B8FBF2-5A38-435D-9DD9-F53F2995CE9D}");

        private static FileReferenceProvider NewProvider()
        {
            return new FileReferenceProvider(new FileOperationProviderConfiguration(InventorId, new Dictionary<string, object>()));
        }

        /// <summary>
        /// Properties must come in pairs: even index is the name, the next is the value; List(idw,
        /// ProjectFile, project) gives {"Inventor.ProjectFile": project}.
        /// </summary>
        private static GetReferencesResult List(string file, params string[] properties)
        {
            Dictionary<string, object> call = new Dictionary<string, object>();
            for (int i = 0; i < properties.Length; i += 2)
            {
                call[properties[i]] = properties[i + 1];
            }
            return NewProvider().GetFirstLevelReferences(new SourceFile(file), call);
        }

        [Fact]
        public void ListsReferencesResolvedWithTheProjectFile()
        {
            using (TempFolder temp = new TempFolder())
            {
                string idw = temp.Write("d.idw", "XREF=/old/a.ipt", "XREF=/old/b.ipt", "XREF=/old/c.ipt");
                string resolved = temp.Write("lib/b.ipt");
                // The project file's single line "lib" names the folder searched, so only b
                // resolves to lib/b.ipt (True); a and c keep their old paths (False), and RefIds
                // follow line order 1 to 3.
                string project = temp.Write("p.ipj", "lib");

                GetReferencesResult result = List(idw, ProjectFile, project);

                Assert.Equal(new[] { "1:/old/a.ipt:False", "2:" + resolved + ":True", "3:/old/c.ipt:False" },
                    result.References.Select(r => r.RefId + ":" + r.Path + ":" + r.MetaData["Inventor.ResolvedWithProjectFile"]));
                // Exactly one property comes back, naming the project used, with no trace level
                // because nothing went wrong.
                FileOperationProviderResultProperty used = result.Properties.Single();
                Assert.Equal("Inventor.ProjectFile.Used=" + project, used.Name + "=" + used.Value);
                Assert.Null(used.Level);
            }
        }

        [Fact]
        public void WithoutAProjectFileTheLastOneIsUsed()
        {
            using (TempFolder temp = new TempFolder())
            {
                string idw = temp.Write("d.idw", "XREF=/old/a.ipt");
                // This call makes p.ipj the last project file used, which the next two calls fall
                // back on.
                string project = temp.Write("p.ipj", temp.Root);
                List(idw, ProjectFile, project);

                // With no project file passed, the last one is reported as a Warning; a path that
                // does not exist is reported as an Error.
                FileOperationProviderResultProperty notPassed = List(idw).Properties.Single();
                FileOperationProviderResultProperty missing = List(idw, ProjectFile, "/nowhere/p.ipj").Properties.Single();

                Assert.Equal(TraceEventType.Warning, notPassed.Level);
                Assert.Equal(project, notPassed.Value);
                Assert.Contains("'" + project + "'", notPassed.Message);
                Assert.Equal(TraceEventType.Error, missing.Level);
                Assert.Contains("'/nowhere/p.ipj' does not exist", missing.Message);
            }
        }

        [Fact]
        public void DrawingsOfOtherTypesAreSkipped()
        {
            using (TempFolder temp = new TempFolder())
            {
                string acad = temp.Write("a.dwg", "MEDIA=Acad", "XREF=/old/a.ipt");
                string inventor = temp.Write("i.dwg", "MEDIA=Inventor", "XREF=/old/a.ipt");

                Assert.Empty(List(acad).References);
                // DwgFileType overrides the drawing's own type: "Acad" drops the Inventor drawing,
                // and "inventor" in lower case still keeps its reference.
                Assert.Empty(List(inventor, "DwgFileType", "Acad").References);
                Assert.Single(List(inventor, "DwgFileType", "inventor").References);
            }
        }

        [Fact]
        public void UpdateRedirectsExistingFilesOnly()
        {
            using (TempFolder temp = new TempFolder())
            {
                string idw = temp.Write("d.idw", "XREF=/old/a.ipt", "XREF=/old/b.ipt", "XREF=/old/c.ipt");
                string existing = temp.Write("new/a.ipt");
                string missing = Path.Combine(temp.Root, "missing.ipt");
                // Ref 1 points to a file that exists (Success), ref 2 repeats the current path
                // (ReferenceIsEquivalent), ref 3 points to no file (failure naming the path);
                // relisting shows only the first line changed.
                FileReferenceIn[] references =
                {
                    new FileReferenceIn("1", existing, InventorId),
                    new FileReferenceIn("2", "/old/b.ipt", InventorId),
                    new FileReferenceIn("3", missing, InventorId),
                };

                UpdateReferencesResult result = NewProvider().UpdateReferences(new SourceFile(idw), references, new Dictionary<string, object>());

                Dictionary<string, UpdatedFileReference> byId = result.References.ToDictionary(r => r.Reference.RefId);
                Assert.Equal(UpdatedFileReference.StatusEnum.Success, byId["1"].Status);
                Assert.Equal(UpdatedFileReference.StatusEnum.ReferenceIsEquivalent, byId["2"].Status);
                Assert.Equal(UpdatedFileReference.StatusEnum.FailedToUpdateFileReference, byId["3"].Status);
                Assert.Contains(missing, byId["3"].Description);
                Assert.Equal(new[] { existing, "/old/b.ipt", "/old/c.ipt" }, List(idw).References.Select(r => r.Path));
            }
        }

        [Fact]
        public void InventorDrawingNeedsTheInstallsObjectDBXVersion()
        {
            // Saved so the finally block can put PATH back for later tests.
            string path = Environment.GetEnvironmentVariable("PATH");
            using (TempFolder temp = new TempFolder())
            {
                string dwg = temp.Write("i.dwg", "MEDIA=Inventor", "XREF=/old/a.ipt");
                // The Apprentice folder holds version 24 and the loader folder version 23, so the
                // mismatch makes listing throw with both numbers in the message.
                temp.Write("Inventor/bin/ac1st24.dll");
                temp.Write("loader/ac1st23.dll");
                Environment.SetEnvironmentVariable("APPRENTICE_INSTALL_PATH", Path.Combine(temp.Root, "Inventor", "bin"));
                // The check runs again only once PATH has changed.
                Environment.SetEnvironmentVariable("PATH", path + Path.PathSeparator + temp.Root);
                try
                {
                    Dictionary<string, object> call = new Dictionary<string, object> { { "OpsMgr.AllLoadedResolveFolders", new[] { Path.Combine(temp.Root, "loader") } } };

                    Exception e = Assert.Throws<Exception>(() => NewProvider().GetFirstLevelReferences(new SourceFile(dwg), call));
                    Assert.Contains("version (24)", e.Message);
                    Assert.Contains("version (23)", e.Message);

                    // Setting the check to "false" skips the version comparison, so the same
                    // drawing lists its one reference.
                    call["Inventor.ApprenticeAndObjectDBXCompatibilityForDWG.Check"] = "false";
                    Assert.Single(NewProvider().GetFirstLevelReferences(new SourceFile(dwg), call).References);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
        }
    }
}
