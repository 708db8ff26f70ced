/*
 * Exercises AddInLoadContext end to end. Each test saves empty assemblies into fresh folders
 * through TestAddIns, loads one as an add-in with some ContextSettings, then asks the add-in's
 * context, the default context or the static resolver for other assemblies, checking each result's
 * location and context. Journal lines are checked on the shared RecordingLogger, cleared just
 * before the step under test. Contexts made here outlive each test, so every context and assembly
 * name is unique to avoid meeting an earlier test's context.
 */
using AddInLoader.Settings;
using AddInLoader.Utilities;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Xunit;
using static AddInLoader.Tests.TestAddIns;

namespace AddInLoader.Tests
{
    public class AddInLoadContextTests
    {
        /// <summary>
        /// Saves a fresh, uniquely named assembly, in the given folder or a new one, and loads it
        /// as the add-in; tests pass a folder when they put other files beside the add-in.
        /// </summary>
        private static Assembly LoadAddIn(ContextSettings settings, string folder = null)
        {
            return AddInLoadContext.LoadAddInAssembly(SaveAssembly(folder ?? NewFolder(), UniqueName("AddIn")), settings);
        }

        private static AssemblyLoadContext ContextOf(Assembly assembly) => AssemblyLoadContext.GetLoadContext(assembly);

        [Fact]
        public void LoadAddInAssembly_LoadsIntoTheContextOfItsNameOrElseOfItsFolder()
        {
            var contextName = UniqueName("Named");
            var path = SaveAssembly(NewFolder(), UniqueName("AddIn"));

            // The name is padded here and given bare below, yet both land in one context named in
            // upper case, e.g. '  Named1a2b ' gives 'NAMED1A2B', so names are trimmed and matched
            // without case.
            var addIn = AddInLoadContext.LoadAddInAssembly(path, new ContextSettings("  " + contextName + " "));
            var second = LoadAddIn(new ContextSettings(contextName));
            var byFolder = LoadAddIn(new ContextSettings(null));

            Assert.Equal(path, addIn.Location);
            var context = Assert.IsType<AddInLoadContext>(ContextOf(addIn));
            Assert.Equal(contextName.ToUpper(), context.Name);
            Assert.Same(context, ContextOf(second));
            Assert.IsType<AddInLoadContext>(ContextOf(byFolder));
            // Without a context name, the context is named after the add-in's folder path exactly
            // as returned by GetDirectoryName.
            Assert.Equal(Path.GetDirectoryName(byFolder.Location), ContextOf(byFolder).Name);

            Journal.Lines.Clear();
            // Null settings yield null and a journal error rather than an exception.
            Assert.Null(AddInLoadContext.LoadAddInAssembly(path, null));
            Assert.Contains("Error: Context settings are null. Cannot create Add-in context.", Journal.Lines);
        }

        [Fact]
        public void AddInDependency_ComesFromTheAddInFolderIntoItsContext()
        {
            var folder = NewFolder();
            var context = ContextOf(LoadAddIn(new ContextSettings(UniqueName("Own")), folder));
            // The library is saved after the add-in is loaded, so the folder is searched when a
            // name is requested, not only when the context is created.
            var libraryPath = SaveAssembly(folder, UniqueName("Library"));

            var library = context.LoadFromAssemblyName(AssemblyName.GetAssemblyName(libraryPath));

            Assert.Equal(libraryPath, library.Location);
            Assert.Same(context, ContextOf(library));
            Assert.Throws<FileNotFoundException>(() => context.LoadFromAssemblyName(new AssemblyName(UniqueName("Missing"))));
        }

        [Fact]
        public void CoreAssembly_ComesFromRootDirectoryInDefaultContext_NotFromTheAddInCopy()
        {
            var folder = NewFolder();
            // A decoy RevitAPI.dll beside the add-in; the assertions show the name still resolves
            // from RootDirectory into the default context.
            SaveAssembly(folder, "RevitAPI");
            var context = ContextOf(LoadAddIn(new ContextSettings(UniqueName("Core")), folder));

            var revitApi = context.LoadFromAssemblyName(new AssemblyName("RevitAPI"));

            Assert.Equal(Path.Combine(AddInLoadContext.RootDirectory, "RevitAPI.dll"), revitApi.Location);
            Assert.Same(AssemblyLoadContext.Default, ContextOf(revitApi));
        }

        [Fact]
        public void PublicAssembly_IsSharedByContextName_ByAddInId_OrByAllContexts()
        {
            var shared = SaveAssembly(NewFolder(), UniqueName("Shared"));
            var unlisted = SaveAssembly(NewFolder(), UniqueName("Unlisted"));
            var provider = new ContextSettings(UniqueName("Provider"));
            provider.RegisterPublicAssembly(shared);
            provider.RegisterPublicAssembly(unlisted);
            var addInId = Guid.NewGuid();
            provider.RegisterAddInId(addInId);
            // Loading the provider creates its context; the dependents below reach the two public
            // assemblies through that context.
            var providerContext = ContextOf(LoadAddIn(provider));

            // by context name: every public assembly of that context, loaded in that context
            var byName = new ContextSettings(UniqueName("ByName"));
            byName.RegisterDependency(new ContextDependency(provider.ContextName, ContextDependencyType.DependsOnContextName));
            var sharedAssembly = ContextOf(LoadAddIn(byName)).LoadFromAssemblyName(AssemblyName.GetAssemblyName(shared));
            Assert.Equal(shared, sharedAssembly.Location);
            // The dependent receives the assembly loaded in the provider's context, not a copy in
            // its own.
            Assert.Same(providerContext, ContextOf(sharedAssembly));

            // by add-in ID: only the listed assembly names
            var byId = new ContextSettings(UniqueName("ById"));
            // The identifier is the provider's registered add-in ID as a string; listed names are
            // file names with extension, e.g. 'Shared1a2b.dll'.
            var dependency = new ContextDependency(addInId.ToString(), ContextDependencyType.DependsOnClientId);
            dependency.AssemblyNames.Add(Path.GetFileName(shared));
            byId.RegisterDependency(dependency);
            var byIdContext = ContextOf(LoadAddIn(byId));
            // The very same Assembly object: a public assembly is loaded once, in its provider's
            // context, and shared.
            Assert.Same(sharedAssembly, byIdContext.LoadFromAssemblyName(AssemblyName.GetAssemblyName(shared)));
            // The unlisted assembly is public too, but a dependency with listed names reaches only
            // those names.
            Assert.Throws<FileNotFoundException>(() => byIdContext.LoadFromAssemblyName(AssemblyName.GetAssemblyName(unlisted)));

            // no dependencies, but public assemblies of all contexts
            var all = new ContextSettings(UniqueName("All")) { UseAllContextsForDependencyResolution = true };
            var unlistedAssembly = ContextOf(LoadAddIn(all)).LoadFromAssemblyName(AssemblyName.GetAssemblyName(unlisted));
            Assert.Same(providerContext, ContextOf(unlistedAssembly));

            // a dependency on a context that does not exist
            var orphan = new ContextSettings(UniqueName("Orphan"));
            var nowhere = UniqueName("Nowhere");
            orphan.RegisterDependency(new ContextDependency(nowhere, ContextDependencyType.DependsOnContextName));
            var orphanContext = ContextOf(LoadAddIn(orphan));
            // Cleared after loading, so the warning checked below comes from resolving, not from
            // creating the context.
            Journal.Lines.Clear();
            // A missing dependent context is only warned about; the request then fails like any
            // unresolved name.
            Assert.Throws<FileNotFoundException>(() => orphanContext.LoadFromAssemblyName(AssemblyName.GetAssemblyName(shared)));
            Assert.Contains($"Warning: For the requesting context '{orphanContext.Name}', unable to find its dependent context '{nowhere}'.", Journal.Lines);
        }

        [Fact]
        public void ResolvePublicAssembly_FindsCoreAndAddInPublicAssemblies()
        {
            var shared = SaveAssembly(NewFolder(), UniqueName("Public"));
            var settings = new ContextSettings(UniqueName("Host"));
            settings.RegisterPublicAssembly(shared);
            var context = ContextOf(LoadAddIn(settings));

            // No requesting context is needed: the resolver finds a core assembly in RootDirectory
            // and an add-in's public assembly in the context that registered it.
            var revitApi = AddInLoadContext.ResolvePublicAssembly(new AssemblyName("RevitAPI"));
            var publicAssembly = AddInLoadContext.ResolvePublicAssembly(AssemblyName.GetAssemblyName(shared));

            Assert.Equal(Path.Combine(AddInLoadContext.RootDirectory, "RevitAPI.dll"), revitApi.Location);
            Assert.Equal(shared, publicAssembly.Location);
            Assert.Same(context, ContextOf(publicAssembly));
            // Unknown names and a null name both give null rather than throwing.
            Assert.Null(AddInLoadContext.ResolvePublicAssembly(new AssemblyName(UniqueName("Unknown"))));
            Assert.Null(AddInLoadContext.ResolvePublicAssembly(null));
        }

        [Fact]
        public void DefaultContext_ResolvesAssemblyRegisteredInItsSettings()
        {
            var path = SaveAssembly(NewFolder(), UniqueName("DefaultLibrary"));
            // Registering the path is what lets the default context resolve this name from a temp
            // folder.
            AddInLoadContext.DefaultContextSettings.RegisterAddInAssemblyForResolution(path);

            var assembly = AssemblyLoadContext.Default.LoadFromAssemblyName(AssemblyName.GetAssemblyName(path));

            Assert.Equal(path, assembly.Location);
            Assert.Same(AssemblyLoadContext.Default, ContextOf(assembly));
        }

        [Fact]
        public void NativeLibrary_InTheAddInFolder_LoadsThroughTheAddInContext()
        {
            var folder = NewFolder();
            var nativeName = UniqueName("Native");
            var dottedName = UniqueName("Vendor.Native");
            // A native library from the runtime directory is copied under two .dll names, one
            // containing a dot; passing the add-in assembly to NativeLibrary.Load makes its
            // context look in the add-in folder.
            File.Copy(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "libSystem.Native.so"), Path.Combine(folder, nativeName + ".dll"));
            File.Copy(Path.Combine(folder, nativeName + ".dll"), Path.Combine(folder, dottedName + ".dll"));
            var addIn = LoadAddIn(new ContextSettings(UniqueName("Native")), folder);

            Assert.NotEqual(IntPtr.Zero, NativeLibrary.Load(nativeName, addIn, null));
            Assert.NotEqual(IntPtr.Zero, NativeLibrary.Load(dottedName, addIn, null));
            Assert.Throws<DllNotFoundException>(() => NativeLibrary.Load(UniqueName("Missing"), addIn, null));
        }

        [Fact]
        public void InternalAddIn_NotListedAsCoreAssembly_IsReportedWhenValidating_UnlessExcluded()
        {
            // Under RootDirectory's Addins folder, which lies outside the temp root, so the
            // finally block deletes it itself.
            var addInsFolder = NewFolder(Path.Combine(AddInLoadContext.RootDirectory, "Addins"));
            var reported = SaveAssembly(addInsFolder, UniqueName("Internal"));
            var excluded = SaveAssembly(addInsFolder, UniqueName("Excluded"));
            var silent = SaveAssembly(addInsFolder, UniqueName("Silent"));
            var journalFolder = NewFolder();
            // Exclusions are read from this JSON file in the journal directory, listing file names
            // with extension.
            File.WriteAllText(Path.Combine(journalFolder, "RevitCoreAssemblyValidationExclusions.json"),
                $"{{ \"ExcludedAssemblies\": [ \"{Path.GetFileName(excluded)}\" ] }}");
            try
            {
                // These settings are static, so finally resets them whatever fails, keeping later
                // tests from running with validation on.
                RegressionUtils.RunCoreAssemblyValidations = true;
                RegressionUtils.JournalDirectory = journalFolder;
                Journal.Lines.Clear();

                Assert.NotNull(AddInLoadContext.LoadAddInAssembly(reported, new ContextSettings(null)));
                Assert.NotNull(AddInLoadContext.LoadAddInAssembly(excluded, new ContextSettings(null)));

                Assert.Contains(Journal.Lines, line => line.StartsWith("Error: ") &&
                    line.Contains($"The assembly {reported} is an internal add-in, but is not included in the CoreAssemblies list."));
                Assert.Contains($"Comment: Assembly '{Path.GetFileName(excluded)}' is excluded from core assembly validation as per regression settings.", Journal.Lines);
                Assert.DoesNotContain(Journal.Lines, line => line.StartsWith("Error: ") && line.Contains(excluded));

                RegressionUtils.RunCoreAssemblyValidations = false;
                Journal.Lines.Clear();
                // With validation off, the same kind of add-in logs only comments, no warning or
                // error.
                Assert.NotNull(AddInLoadContext.LoadAddInAssembly(silent, new ContextSettings(null)));
                Assert.All(Journal.Lines, line => Assert.StartsWith("Comment: ", line));
            }
            finally
            {
                RegressionUtils.RunCoreAssemblyValidations = false;
                RegressionUtils.JournalDirectory = null;
                Directory.Delete(addInsFolder, true);
            }
        }

        [Fact]
        public void Logger_IsSetOnce_AndASecondAssignmentIsReported()
        {
            Journal.Lines.Clear();

            // Journal was set by the module initializer before any test ran; this second
            // assignment keeps it and only warns.
            AddInLoadContext.Logger = new RecordingLogger();

            Assert.Same(Journal, AddInLoadContext.Logger);
            Assert.Contains("Warning: Attempt to reset the logger of AddInLoadContext.", Journal.Lines);
        }
    }
}
