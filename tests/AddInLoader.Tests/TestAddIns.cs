using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Xunit;

// The loader's state is static and its contexts are never unloaded: the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AddInLoader.Tests
{
    /// <summary>
    /// The journal handed in by the host: records each line, marked with its kind.
    /// </summary>
    internal class RecordingLogger : ILogger
    {
        internal List<string> Lines { get; } = new List<string>();

        /// <summary>
        /// Each line gets its kind as a prefix, so tests can match on "Comment: ", "Warning: " or
        /// "Error: ".
        /// </summary>
        void ILogger.WriteComment(string message) => Lines.Add("Comment: " + message);
        void ILogger.ReportWarning(string warningMessage) => Lines.Add("Warning: " + warningMessage);
        void ILogger.ReportError(string errorMessage) => Lines.Add("Error: " + errorMessage);
    }

    /// <summary>
    /// Makes the add-ins of the tests: assemblies of unique names saved in folders of their own.
    /// </summary>
    internal static class TestAddIns
    {
        /// <summary>
        /// One random folder per run keeps its files apart from other runs. It is removed at
        /// process exit.
        /// </summary>
        private static readonly string s_root = Path.Combine(Path.GetTempPath(), "AddInLoader.Tests", Guid.NewGuid().ToString("N"));

        internal static RecordingLogger Journal { get; } = new RecordingLogger();

        /// <summary>
        /// Runs before any test, so the journal is the logger from the first line the loader
        /// writes. Later assignments are refused.
        /// </summary>
        [ModuleInitializer]
        internal static void SetJournal()
        {
            AddInLoadContext.Logger = Journal;
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                if (Directory.Exists(s_root))
                    Directory.Delete(s_root, true);
            };
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, which suits both assembly and file
        /// names.
        /// </summary>
        internal static string UniqueName(string prefix) => prefix + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Folders go under the run folder unless a parent is given. Callers that pass one remove
        /// it themselves.
        /// </summary>
        internal static string NewFolder(string parent = null)
        {
            var folder = Path.Combine(parent ?? s_root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Saves an empty assembly of the given name in the folder and returns its path.
        /// </summary>
        internal static string SaveAssembly(string folder, string name)
        {
            var builder = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
            builder.DefineDynamicModule(name);
            var path = Path.Combine(folder, name + ".dll");
            builder.Save(path);
            return path;
        }
    }
}
