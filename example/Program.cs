// Plays the host program's part: creates a provider the way the host does, hands it a source file
// and call properties, and prints the references and result properties it returns.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core;
using Autodesk.DataManagement.Common.FileOperationProvider.Interface.Core.Currency;

namespace Example
{
    /// <summary>
    /// Needs at least a provider name, a mode and a file; options and, in update mode, refId=path
    /// pairs follow from the fourth argument on.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Used as the message of the ArgumentException thrown for a malformed command line, so
        /// Main prints it to standard error and exits with 1.
        /// </summary>
        private const string Usage = "usage: example <autocad|synergy|inventor|showcase> refs <file> [-c name=value]... [-p name=value]...\n"
            + "       example <provider> update <file> <refId>=<newPath>... [-c name=value]... [-p name=value]...";

        /// <summary>
        /// The keys are the only provider names Run accepts. Each name's Guid becomes the
        /// configuration id and the provider id of every incoming reference.
        /// </summary>
        private static readonly Dictionary<string, Guid> ProviderIds = new Dictionary<string, Guid>
        {
            { "autocad", new Guid("{6F1A52B4-0C3E-4D5A-9B21-3E8D7C4A1F01}") },
            { "synergy", new Guid("{6F1A52B4-0C3E-4D5A-9B21-3E8D7C4A1F02}") },
            { "inventor", new Guid("{C8B8FBF2-5A38-435D-9DD9-F53F2995CE9D}") },
            { "showcase", new Guid("{6F1A52B4-0C3E-4D5A-9B21-3E8D7C4A1F04}") },
        };

        /// <summary>
        /// Any exception, from the argument checks or from the provider, ends as its message on
        /// standard error and exit code 1; success returns 0.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                Run(args);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static void Run(string[] args)
        {
            // Fewer than three arguments, an unknown provider name or a mode other than refs or
            // update all fail here, before any provider is created.
            if (args.Length < 3 || !ProviderIds.ContainsKey(args[0]) || (args[1] != "refs" && args[1] != "update"))
            {
                throw new ArgumentException(Usage);
            }
            Guid id = ProviderIds[args[0]];
            Dictionary<string, object> settings = new Dictionary<string, object>();
            Dictionary<string, object> properties = new Dictionary<string, object>();
            List<FileReferenceIn> references = new List<FileReferenceIn>();
            // Arguments from index 3 on are scanned in one pass, so options and update pairs may
            // be mixed in any order.
            for (int i = 3; i < args.Length; i++)
            {
                string[] pair;
                // A -c or -p counts as an option only when a value follows it. A trailing -c is
                // treated as a reference pair in update mode and fails in Split; in refs mode it
                // fails with the usage text.
                if ((args[i] == "-c" || args[i] == "-p") && i + 1 < args.Length)
                {
                    // -c values go to the provider's configuration settings and -p values to the
                    // per-call properties; a repeated name keeps its last value.
                    pair = Split(args[i + 1]);
                    (args[i] == "-c" ? settings : properties)[pair[0]] = pair[1];
                    // Skips the value just consumed.
                    i++;
                }
                else if (args[1] == "update")
                {
                    // In update mode every other argument is refId=path. For example, 2=/new/b.dwg
                    // gives ref id 2 and path /new/b.dwg, tagged with this provider's id. An
                    // update with no pairs still runs.
                    pair = Split(args[i]);
                    references.Add(new FileReferenceIn(pair[0], pair[1], id));
                }
                else
                {
                    throw new ArgumentException(Usage);
                }
            }

            // The settings go into the configuration when the provider is created, so all -c
            // options have to be parsed before this line.
            IFileReferencesProvider provider = Create(args[0], new FileOperationProviderConfiguration(id, settings));
            // Resolves a relative file argument against the current directory.
            SourceFile file = new SourceFile(Path.GetFullPath(args[2]));
            if (args[1] == "refs")
            {
                GetReferencesResult result = provider.GetFirstLevelReferences(file, properties);
                foreach (FileReference r in result.References)
                {
                    // In refs mode, each reference's update support is printed as its state.
                    Print(r, r.Support.ToString());
                }
                Print(result.Properties);
            }
            else
            {
                UpdateReferencesResult result = provider.UpdateReferences(file, references, properties);
                foreach (UpdatedFileReference r in result.References)
                {
                    // In update mode, the status and description the provider gave each reference
                    // are printed as its state.
                    Print(r.Reference, r.Status + "\t" + r.Description);
                }
                Print(result.Properties);
            }
        }

        /// <summary>
        /// Run has already limited name to the ProviderIds keys, so the default branch is reached
        /// only for showcase. The autocad and synergy providers come from GetInstance, and the
        /// other two are constructed anew.
        /// </summary>
        private static IFileReferencesProvider Create(string name, FileOperationProviderConfiguration cfg)
        {
            switch (name)
            {
                case "autocad":
                    return Autodesk.DataManagement.Common.FileOperationProvider.AutoCAD.FileReferenceProvider.GetInstance(cfg);
                case "synergy":
                    return Autodesk.DataManagement.Common.FileOperationProvider.AutoCADSynergy.FileReferenceProvider.GetInstance(cfg);
                case "inventor":
                    return new Autodesk.DataManagement.Common.FileOperationProvider.Inventor.FileReferenceProvider(cfg);
                default:
                    return new Autodesk.DataManagement.Common.FileOperationProvider.Showcase.FileReferenceProvider(cfg);
            }
        }

        private static string[] Split(string nameValue)
        {
            int at = nameValue.IndexOf('=');
            // Rejects a missing '=' (index -1) and an empty name (index 0). Only the first '='
            // splits, so a=b=c gives name a and value b=c, and x= gives an empty value.
            if (at < 1)
            {
                throw new ArgumentException("expected name=value, got '" + nameValue + "'");
            }
            return new[] { nameValue.Substring(0, at), nameValue.Substring(at + 1) };
        }

        /// <summary>
        /// Prints one tab-separated line of ref id, path and state, then one tab-indented
        /// name=value line per metadata entry.
        /// </summary>
        private static void Print(FileReference r, string state)
        {
            Console.WriteLine(r.RefId + "\t" + r.Path + "\t" + state);
            foreach (KeyValuePair<string, object> meta in r.MetaData)
            {
                Console.WriteLine("\t" + meta.Key + "=" + meta.Value);
            }
        }

        private static void Print(IEnumerable<FileOperationProviderResultProperty> properties)
        {
            foreach (FileOperationProviderResultProperty p in properties)
            {
                // The level and message are appended only when either is present. Level Warning
                // with message x adds a tab and "Warning: x", while a message without a level
                // prints as ": x".
                string note = (p.Level != null || !string.IsNullOrEmpty(p.Message)) ? "\t" + p.Level + ": " + p.Message : string.Empty;
                Console.WriteLine("property\t" + p.Name + "=" + p.Value + note);
            }
        }
    }
}
