using AddInLoader.Settings;
using AddInLoader.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace AddInLoader
{
    internal class AddInLoadContext : AssemblyLoadContext
    {
        /// <summary>
        /// Write-once: a later assignment keeps the first logger and only reports a warning.
        /// </summary>
        private static ILogger m_logger = null;
        internal static ILogger Logger
        {
            get => m_logger;
            set
            {
                if (m_logger == null)
                    m_logger = value;
                else m_logger.ReportWarning("Attempt to reset the logger of AddInLoadContext.");
            }
        }
        internal static string RootDirectory { get; private set; } = null;
        internal static ContextSettings DefaultContextSettings { get; private set; } = null;
        internal ContextSettings ContextSettings { get; private set; }

        /// <summary>
        /// A single filter over Default. Misses recorded from any add-in context affect later
        /// requests from every context.
        /// </summary>
        private static readonly AssemblyLoadFilter s_defaultContextAssemblyLoadFilter;
        private static readonly ConcurrentDictionary<string, AddInLoadContext> s_contexts;

        static AddInLoadContext()
        {
            s_defaultContextAssemblyLoadFilter = new AssemblyLoadFilter(Default);
            s_contexts = new ConcurrentDictionary<string, AddInLoadContext>();

            // Named after Default.Name, so a dependency naming "Default" resolves to these
            // settings.
            DefaultContextSettings = new ContextSettings(Default.Name, true);
            // .NET runtime is looking into multiple locations to find public assemblies as a dependency for NET core assemblies.
            // To mimic this behavior, we add root directory to the list of public assembly folders for revit default context.
            DefaultContextSettings.UseAllContextsForDependencyResolution = true;
            // If this fails, RootDirectory stays null and nothing is registered, but the Resolving
            // handler below is still hooked up.
            try
            {
                // Revit2027.exe executing directory
                RootDirectory = Path.GetFullPath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                // ensure RevitAPI.dll is part of its public assemblies to resolve it first
                DefaultContextSettings.RegisterAddInAssemblyForResolution(Path.Combine(RootDirectory, "RevitAPI.dll"));
            }
            catch (Exception ex)
            {
                // any exception when building context-based folders is unexpected, log it, but ignore it
                Logger?.ReportError("Failed to add root folder to the list of default folders for assembly resolution. " + ex.Message);
            }

            // Resolving fires only after the Default context's own probing fails. That request
            // then goes through the same Load path as add-in contexts.
            Default.Resolving += DefaultContextAssemblyResolver;
        }
        /// <summary>
        /// Null settings return null before any context is created or registered.
        /// </summary>
        internal static Assembly LoadAddInAssembly(string addInAssemblyFullPath, ContextSettings settings)
        {
            if (settings == null)
            {
                Logger?.ReportError("Context settings are null. Cannot create Add-in context.");
                return null;
            }

            var context = GetOrCreateAddInContext(addInAssemblyFullPath, settings);
            return context.LoadMainAddInAssembly(addInAssemblyFullPath);
        }
        internal static AddInLoadContext GetOrCreateAddInContext(string addInAssemblyFullPath, ContextSettings settings)
        {
            addInAssemblyFullPath = Path.GetFullPath(addInAssemblyFullPath);
            var directory = Path.GetDirectoryName(addInAssemblyFullPath);
            // The context key is the trimmed, upper-cased ContextName, so " Tools " and "tools"
            // share context "TOOLS". Without a name, every add-in in the same folder shares one
            // context keyed by the full directory path.
            var contextKey = (!string.IsNullOrWhiteSpace(settings.ContextName))
                             ? settings.ContextName.Trim().ToUpper()
                             : directory;

            // Under concurrent calls the factory can run more than once, but only one instance is
            // stored and returned.
            var context = s_contexts.GetOrAdd(
                                key: contextKey,
                                valueFactory: _ => new AddInLoadContext(contextKey));
            // Settings are merged on every call, including for an existing context, so each add-in
            // adds to what the earlier ones registered.
            context.ContextSettings.MergeSettings(settings);
            // This registration must run before LoadMainAddInAssembly, because that is how Load
            // finds the main assembly's path.
            context.ContextSettings.RegisterAddInAssemblyForResolution(addInAssemblyFullPath);

            return context;
        }

        /// <summary>
        /// Contexts are created non-collectible, so they and their assemblies stay loaded for the
        /// life of the process.
        /// </summary>
        private AddInLoadContext(string name) : base(name, false)
        {
            ContextSettings = new ContextSettings(name, true);
        }
        /// <summary>
        /// Entry point for host requests. Core assemblies come first, then Default's public
        /// assemblies, then add-in contexts in All order; the first hit wins.
        /// </summary>
        internal static Assembly ResolvePublicAssembly(AssemblyName assemblyName)
        {
            // Resolves any assembly requested by the Host
            // Always resolves core assemblies to the assemblies from the core folder
            if (assemblyName == null)
                return null;

            // if asm is core the core assembly is already loaded and the assemblyName is from the core location
            var coreAssembly = ResolveCoreAssembly(assemblyName);
            if (coreAssembly != null)
                return coreAssembly;

            // if not, resolve against the Default context
            var defaultContextAssembly = ResolvePublicAssemblyFromContext(DefaultContextSettings, assemblyName);
            if (defaultContextAssembly != null)
                return defaultContextAssembly;

            // if not, across all add-ins
            // at the moment we are not checking if host has other versions of the asked assemblies, so adding this resolution is dangerous
            var addInContexts = AssemblyLoadContext.All.OfType<AddInLoadContext>();

            foreach (var context in addInContexts)
            {
                var assembly = ResolvePublicAssemblyFromContext(context.ContextSettings, assemblyName);
                if (assembly != null)
                    return assembly;
            }

            // nothing was resolved
            return null;
        }

        /// <summary>
        /// AssemblyName.GetAssemblyName reads the identity from the file without loading it.
        /// LoadFromAssemblyName then reaches the file only through this context's Load override and
        /// its registered paths.
        /// </summary>
        private Assembly LoadMainAddInAssembly(string addInAssemblyFullPath)
        {
            ValidateAddinAssembly(addInAssemblyFullPath);

            AssemblyName assemblyName = AssemblyName.GetAssemblyName(addInAssemblyFullPath);
            return LoadFromAssemblyName(assemblyName);
        }
        /// <summary>
        /// Receives the Default context itself as the requester.
        /// </summary>
        private static Assembly DefaultContextAssemblyResolver(AssemblyLoadContext context, AssemblyName name)
        {
            return Load(context, name);
        }
        /// <summary>
        /// Called only for names this context has not loaded yet. Returning null falls back to the
        /// Default context.
        /// </summary>
        protected override Assembly Load(AssemblyName assemblyName)
        {
            return Load(this, assemblyName);
        }
        /// <summary>
        /// Shared resolution order for Default and add-in contexts. Filtered names are skipped
        /// first. Core assemblies are always resolved from the core folder, whichever context asks.
        /// After that come the requester's own registered paths, then its dependencies.
        /// </summary>
        private static Assembly Load(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            try
            {
                // CoreAssembly Algorithm (ignores requesting context):
                // 1. Resolve from Core Assemblies folder
                if (assemblyName == null || s_defaultContextAssemblyLoadFilter.ShouldSkip(assemblyName, context))
                    return null;

                var coreResolution = ResolveCoreAssembly(assemblyName);
                if (coreResolution != null)
                    return coreResolution;

                // AddInAssembly Algorithm (resolves Add-in from the requesting context first):
                // 1. If the Add-in request is received from another Add-in context (cross-addin request), resolve it with Add-ins first preference.
                // 2. If the Add-in request is received from the Default context OR (Add-in assemblies could not be resolved in step 1), resolve from within requesting context.

                // 1. cross - addin request
                var addinsResolution = ResolveAssemblyFromAddInFolders(context, assemblyName);
                if (addinsResolution != null)
                    return addinsResolution;

                // 2. resolve Add-in request from requesting context
                var dependencyResolution = ResolveContextDependencies(context, assemblyName);

                // Only misses from add-in contexts are recorded in the filter; misses from Default
                // are not.
                if (dependencyResolution == null && context != AssemblyLoadContext.Default)
                    s_defaultContextAssemblyLoadFilter.SkipAssembly(assemblyName);

                // if requested assembly could not be resolved, return null to let the host try to resolve it
                return dependencyResolution;
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into null so the runtime keeps its normal fallback
                // instead of failing the load with an exception.
                string requestedAssemblyName = string.Empty;
                if (assemblyName != null && !string.IsNullOrEmpty(assemblyName.FullName))
                    requestedAssemblyName = assemblyName.FullName;

                Logger?.ReportError("Revit Assembly Load context failed to process requested assembly " + requestedAssemblyName + ". " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// An assembly already in the target context is reused by simple name only,
        /// case-insensitively and regardless of version. If a context holds X 1.0, a request whose
        /// path points at X 2.0 still returns 1.0.
        /// </summary>
        private static Assembly LoadAssembly(AssemblyLoadContext context, string assemblyPath, string requestedAssembly)
        {
            if (context == null || string.IsNullOrEmpty(assemblyPath))
                return null;

            if (!File.Exists(assemblyPath))
            {
                Logger?.ReportError("Attempt to load assembly '" + assemblyPath + "' that can't be found.");
                return null;
            }

            // if the requested context is Default, never reload it
            var requestedAssemblyName = AssemblyName.GetAssemblyName(assemblyPath);
            // Assemblies is checked even for Default, so Default never loads a second assembly
            // with the same simple name.
            var existingAssembly = context.Assemblies?.FirstOrDefault(asm =>
                asm.GetName()?.Name?.Equals(requestedAssemblyName.Name, StringComparison.OrdinalIgnoreCase) == true);

            if (existingAssembly != null)
                return existingAssembly;

            // Non-default contexts load through their own LoadFromAssemblyPath. The Default
            // context goes through Assembly.LoadFrom instead.
            if (context != Default)
            {
                var loadedAssembly = context.LoadFromAssemblyPath(assemblyPath);
                if (loadedAssembly != null)
                    Logger?.WriteComment($"The requested assembly '{requestedAssembly}' was loaded to the context '{context.Name}' from '{loadedAssembly.Location}'.");
                return loadedAssembly;
            }

            return Assembly.LoadFrom(assemblyPath);
        }

        /// <summary>
        /// Only this context's registered native paths are searched. IntPtr.Zero hands the name
        /// back to the runtime's default native probing.
        /// </summary>
        protected override nint LoadUnmanagedDll(string unmanagedDllName)
        {
            // first we try to resolve unmanaged DLL from add-in's context (current)
            var addInNativePath = ContextSettings?.FindUnmanagedAssemblyPath(unmanagedDllName);
            if (!string.IsNullOrEmpty(addInNativePath))
                return LoadUnmanagedDllFromPath(addInNativePath);

            // finally, if not found, return IntPtr.Zero
            return IntPtr.Zero;
        }

        /// <summary>
        /// SingleOrDefault throws if one context holds two matching assemblies, which is more
        /// likely with compareVersions false. The catch in ResolveCoreAssembly turns that into a
        /// logged null.
        /// </summary>
        private static Assembly FindAssemblyInContext(AssemblyName requestedAssembly, AssemblyLoadContext context, bool compareVersions = true)
        {
            if (requestedAssembly == null)
                return null;

            return context.Assemblies.SingleOrDefault(assembly =>
                AssemblyNameUtils.Matches(requestedAssembly, assembly.GetName(), compareVersions));
        }
        /// <summary>
        /// Lazy: each enumeration walks All again, with versions ignored.
        /// </summary>
        private static IEnumerable<Assembly> GetSimilarAssembliesInAnyContext(AssemblyName assemblyName)
        {
            if (assemblyName == null)
                return [];

            return AssemblyLoadContext.All.Select(context => FindAssemblyInContext(assemblyName, context, false))
                .Where(assembly => assembly != null);
        }
        /// <summary>
        /// Order: a copy already loaded from the core path; otherwise the core file must exist on
        /// disk; then Default, if its settings register exactly that path; then the first add-in
        /// context registering exactly that path; otherwise Default. Any non-core name returns null
        /// at once.
        /// </summary>
        private static Assembly ResolveCoreAssembly(AssemblyName assemblyName)
        {
            if (assemblyName == null)
                return null;

            try
            {
                // check if the requested assembly is a core assembly
                var requestedAssemblyNameWithExtension = AssemblyNameUtils.GetAssemblyNameWithExtension(assemblyName);
                if (!CoreAssemblyUtils.IsCoreAssembly(requestedAssemblyNameWithExtension))
                    return null;

                // sometimes we may find more than one core assembly containing the same DLL
                // this is caused by some .NET core assemblies being loaded into different contexts
                // since we handle these DLLs properly, it's safe to load them into other contexts, just log a warning
                var existingCoreAssemblies = GetSimilarAssembliesInAnyContext(assemblyName).ToList();
                if (existingCoreAssemblies.Count > 1)
                    Logger?.ReportWarning("Found multiple copies of core assembly '" + requestedAssemblyNameWithExtension + "' in different contexts.");

                // getting the expected path from core folder
                var coreAssemblySourcePath = CoreAssemblyUtils.GetCoreAssemblyPath(requestedAssemblyNameWithExtension);

                if (existingCoreAssemblies.Any())
                {
                    // A loaded copy is reused only if it matches the core path; copies from
                    // elsewhere are left loaded and a fresh load is tried.
                    var coreAsm = existingCoreAssemblies.FirstOrDefault(asm => PathUtils.AreFoldersEqual(asm.Location, coreAssemblySourcePath));
                    if (coreAsm == null)
                        Logger?.ReportWarning("All loaded core assemblies are from unexpected places: '" + requestedAssemblyNameWithExtension + "'.");
                    else
                        return coreAsm;
                }

                // if core assemblies are not loaded yet, or if loaded core assemblies are from unexpected places
                // we need to load it ourselves: we need to append it from within local context settings
                
                // before loading the assembly, guarantee its existence
                if (!File.Exists(coreAssemblySourcePath))
                {
                    Logger?.ReportError($"Core assembly '{requestedAssemblyNameWithExtension}' could not be found at expected path: '{coreAssemblySourcePath}'.");
                    return null;
                }

                // checking if Default context has this assembly in its settings
                var defaultContextAssemblyPath = DefaultContextSettings.FindAssemblyPath(assemblyName);
                // The path comparison is an ordinal, case-insensitive string match with no
                // normalization, so differently written forms of the same path do not match.
                if (!string.IsNullOrEmpty(defaultContextAssemblyPath) &&
                    string.Equals(coreAssemblySourcePath, defaultContextAssemblyPath, StringComparison.OrdinalIgnoreCase))
                    return LoadAssembly(AssemblyLoadContext.Default, defaultContextAssemblyPath, assemblyName.FullName);

                // we want to resolve this core assembly in some of the AddIn contexts
                // checking in every context for the path is lightweight and relatively safe compared to other algorithms
                // because we are sure that this original assembly file is from the core location
                // as all local copies would be excluded at this stage already
                foreach (var existingAddInContext in AssemblyLoadContext.All.OfType<AddInLoadContext>().ToList())
                {
                    // we want to resolve this assembly into this just to prevent it being resolved
                    // therefore, we don't care about its proper settings (or if it's already loaded), only a path from either request context or core assembly
                    var assemblyPath = existingAddInContext.ContextSettings.FindAssemblyPath(assemblyName);
                    if (!string.IsNullOrEmpty(assemblyPath) &&
                        string.Equals(coreAssemblySourcePath, assemblyPath, StringComparison.OrdinalIgnoreCase))
                        return LoadAssembly(existingAddInContext, assemblyPath, assemblyName.FullName);
                }

                // since the core assembly is not registered in any existing contexts,
                // we will load it to the Default context
                Logger?.WriteComment($"Core assembly '{requestedAssemblyNameWithExtension}' could not be resolved by any of the Add-in contexts. Trying to load it to Default context from '{coreAssemblySourcePath}'.");
                // Falls through to Default via Assembly.LoadFrom when no context registers the
                // core path.
                return LoadAssembly(AssemblyLoadContext.Default, coreAssemblySourcePath, assemblyName.FullName);
            }
            catch (Exception ex)
            {
                Logger?.ReportError("Failed to resolve core assembly '" + assemblyName.FullName + "'. " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Only the requester's own registered paths are used. Contexts that are neither add-in
        /// contexts nor Default get null.
        /// </summary>
        private static Assembly ResolveAssemblyFromAddInFolders(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            if (context == null || assemblyName == null)
                return null;

            try
            {
                var assemblyPath = string.Empty;

                if (context is AddInLoadContext addInContext)
                    assemblyPath = addInContext.ContextSettings.FindAssemblyPath(assemblyName);
                else if (context == AssemblyLoadContext.Default)
                    assemblyPath = DefaultContextSettings.FindAssemblyPath(assemblyName);

                if (!string.IsNullOrEmpty(assemblyPath))
                    return LoadAssembly(context, assemblyPath, assemblyName.FullName);

            }
            catch (Exception ex)
            {
                Logger?.ReportError("Failed to resolve assembly '" + assemblyName.FullName + "' from Add-in folders. " + ex.Message);
                return null;
            }

            return null;
        }
        /// <summary>
        /// Default wins when it registers the id. Otherwise the first add-in context in All order
        /// that registers it is used.
        /// </summary>
        private static ContextSettings GetAddInsContextSettings(Guid addInId)
        {
            // if the add-in is registered in the default context, return it
            if (DefaultContextSettings.IsAddInIdRegistered(addInId))
                return DefaultContextSettings;

            // find any other context that contains the add-in id
            var context = AssemblyLoadContext.All.OfType<AddInLoadContext>()
                .FirstOrDefault(c => c.ContextSettings.IsAddInIdRegistered(addInId));

            return context?.ContextSettings;
        }
        /// <summary>
        /// With settings that list no dependencies, only the any-context search runs. With
        /// dependencies, the matching ones are tried in list order before that same search.
        /// </summary>
        private static Assembly ResolveContextDependencies(AssemblyLoadContext requestingContext, AssemblyName assemblyName)
        {
            if (requestingContext == null || assemblyName == null)
                return null;

            try
            {
                ContextSettings requestingContextSettings = null;
                // try resolving it from dependency contexts first
                if (requestingContext is AddInLoadContext addInContext)
                    requestingContextSettings = addInContext.ContextSettings;
                else if (requestingContext == AssemblyLoadContext.Default)
                    requestingContextSettings = DefaultContextSettings;

                // dependency resolution scenario:
                // - if dependencies are not defined for the context, we should use any public assemblies (if defined) to do the assembly resolution
                // - otherwise, we should use the specific context dependencies to do the assembly resolution
                var dependencies = requestingContextSettings?.Dependencies;
                if (requestingContextSettings != null && (dependencies == null || dependencies.Count == 0))
                {
                    var assemblyResolution = ResolveAssemblyFromAnyContext(requestingContext, assemblyName);
                    if (assemblyResolution != null)
                        Logger?.WriteComment($"The context `{requestingContext.Name}` resolved assembly '{assemblyName.FullName}' as a PublicAssembly.");

                    return assemblyResolution;
                }

                var requestingDLLName = AssemblyNameUtils.GetAssemblyNameWithExtension(assemblyName);
                foreach (var dependency in dependencies)
                {
                    // A dependency applies when it covers all public assemblies or names the file
                    // with its extension, compared case-insensitively, for example "Foo.dll".
                    if (!dependency.DependsOnAllPublicAssemblies && !dependency.AssemblyNames.Any(asmName => asmName.Equals(requestingDLLName, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    var dependentContextSettings = GetDependentContextSettings(dependency);
                    if (dependentContextSettings == null)
                    {
                        Logger?.ReportWarning($"For the requesting context '{requestingContext.Name}', unable to find its dependent context '{dependency.Identifier}'.");
                        continue;
                    }

                    var assemblyResolution = ResolvePublicAssemblyFromContext(dependentContextSettings, assemblyName);
                    if (assemblyResolution != null)
                    {
                        Logger?.WriteComment($"The context `{requestingContext.Name}` resolved assembly '{assemblyName.FullName}' as a PublicAssembly from the context '{dependentContextSettings.ContextName}'.");
                        return assemblyResolution;
                    }
                }

                // This runs even after the declared dependencies miss. It is still gated by
                // UseAllContextsForDependencyResolution in ResolveAssemblyFromAnyContext.
                var finalResolution = ResolveAssemblyFromAnyContext(requestingContext, assemblyName);
                if (finalResolution != null)
                    Logger?.WriteComment($"The context `{requestingContext.Name}` resolved assembly '{assemblyName.FullName}' as a PublicAssembly.");

                return finalResolution;
            }
            catch (Exception ex)
            {
                Logger?.ReportError($"Failed to resolve assembly '{assemblyName.FullName}' as dependency in the context '{requestingContext.Name}'. {ex.Message}");
                return null;
            }
        }
        /// <summary>
        /// Returns null unless the requester's settings set UseAllContextsForDependencyResolution.
        /// Default's public assemblies come first, then add-in contexts in All order. The first
        /// registered public path wins and loads into the owning context, not the requester.
        /// </summary>
        private static Assembly ResolveAssemblyFromAnyContext(AssemblyLoadContext requestingContext, AssemblyName assemblyName)
        {
            if (requestingContext == null || assemblyName == null)
                return null;

            var requestingContextSettings = (requestingContext is AddInLoadContext addInContext)
                                            ? addInContext.ContextSettings
                                            : (requestingContext == AssemblyLoadContext.Default)
                                              ? DefaultContextSettings
                                              : null;
            if (requestingContextSettings?.UseAllContextsForDependencyResolution != true)
                return null;

            try
            {
                // resolve it from Default context first
                var assemblyResolution = ResolvePublicAssemblyFromContext(DefaultContextSettings, assemblyName);
                if (assemblyResolution != null)
                    return assemblyResolution;

                // then resolve it from any other context
                foreach (var context in AssemblyLoadContext.All.OfType<AddInLoadContext>())
                {
                    var assemblyPath = context?.ContextSettings?.FindPublicAssemblyPath(assemblyName);
                    if (!string.IsNullOrWhiteSpace(assemblyPath))
                        return LoadAssembly(context, assemblyPath, assemblyName.FullName);
                }
            }
            catch (Exception ex)
            {
                Logger?.ReportError("Failed to resolve assembly '" + assemblyName.FullName + "' from any context. " + ex.Message);

            }
            return null;
        }
        /// <summary>
        /// The assembly loads into the context that owns these settings, found by reference, so
        /// every requester shares one copy.
        /// </summary>
        private static Assembly ResolvePublicAssemblyFromContext(ContextSettings dependentContextSettings, AssemblyName assemblyName)
        {
            if (dependentContextSettings == null || assemblyName == null)
                return null;

            try
            {
                // check if this dependent context has the path of the requested assembly
                var dependentAssemblyPath = dependentContextSettings.FindPublicAssemblyPath(assemblyName);
                if (string.IsNullOrWhiteSpace(dependentAssemblyPath))
                    return null;

                AssemblyLoadContext dependentContext = null;
                if (dependentContextSettings == DefaultContextSettings)
                    dependentContext = AssemblyLoadContext.Default;
                else
                {
                    dependentContext = AssemblyLoadContext.All.OfType<AddInLoadContext>().FirstOrDefault(c => c.ContextSettings == dependentContextSettings);
                }

                if (dependentContext == null)
                {
                    Logger?.ReportError("Failed to find the dependent context '" + dependentContextSettings.ContextName + "'.");
                    return null;
                }

                return LoadAssembly(dependentContext, dependentAssemblyPath, assemblyName.FullName);
            }
            catch (Exception ex)
            {
                Logger?.ReportError($"Failed to resolve assembly '{assemblyName.FullName}' as a PublicAssembly in the context '{dependentContextSettings.ContextName}'. {ex.Message}");
                return null;
            }
        }
        /// <summary>
        /// Unknown dependency types, blank identifiers and client ids that are not GUIDs all give
        /// null. The caller logs a warning and moves on.
        /// </summary>
        private static ContextSettings GetDependentContextSettings(ContextDependency dependency)
        {
            if (dependency == null || string.IsNullOrWhiteSpace(dependency.Identifier))
                return null;

            try
            {
                switch (dependency.ContextDependencyType)
                {
                    case ContextDependencyType.DependsOnContextName:
                        {
                            // Compared case-insensitively because add-in context names are
                            // upper-cased or directory paths, while Default's name comes from the
                            // runtime.
                            if (dependency.Identifier.Equals(AssemblyLoadContext.Default.Name, StringComparison.OrdinalIgnoreCase))
                                return DefaultContextSettings;

                            var dependentContext = AssemblyLoadContext.All.OfType<AddInLoadContext>().FirstOrDefault(c => c.Name.Equals(dependency.Identifier, StringComparison.OrdinalIgnoreCase));
                            return dependentContext?.ContextSettings;
                        }
                    case ContextDependencyType.DependsOnClientId:
                        {
                            if (!Guid.TryParse(dependency.Identifier, out Guid addInId))
                                return null;

                            // check if the client id is registered in any of the context
                            return GetAddInsContextSettings(addInId);
                        }
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                Logger?.ReportError("Failed to get dependent context settings for '" + dependency.Identifier + "'. " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs only when RunCoreAssemblyValidations is set, and only for files under the root's
        /// Addins folder. It never throws: an internal add-in missing from the core list is logged
        /// and still loaded.
        /// </summary>
        private static void ValidateAddinAssembly(string addInAssemblyFullPath)
        {
            if (!RegressionUtils.RunCoreAssemblyValidations)
                return;

            try
            {
                if (string.IsNullOrEmpty(addInAssemblyFullPath))
                {
                    Logger?.ReportWarning("Add-in assembly path is null or empty during core assembly validation.");
                    return;
                }

                if (!IsInternalAddin(addInAssemblyFullPath))
                    return;

                // check if the assembly is registered as a core assembly
                var assemblyFileName = Path.GetFileName(addInAssemblyFullPath);
                if (!CoreAssemblyUtils.IsCoreAssembly(assemblyFileName))
                {
                    // allow to configure assemblies to be excluded from validation via regressionSettings file
                    if (RegressionUtils.GetAssembliesExcludedFromValidation()?.Any(asm => asm.Trim().Equals(assemblyFileName.Trim(), StringComparison.OrdinalIgnoreCase)) == true)
                    {
                        Logger?.WriteComment($"Assembly '{assemblyFileName}' is excluded from core assembly validation as per regression settings.");
                        return;
                    }

                    // we don't throw an exception because it's not a fatal issue; we want to communicate this issue, but still let the users use the product
                    // we can't notify the owners properly as original exception is swallowed and running this code in the host.api.setup
                    // the normal exception is observed by add-in manager
                    Logger?.ReportError($"Please assign this error to the owner of '{addInAssemblyFullPath}'. " +
                        $"The assembly {addInAssemblyFullPath} is an internal add-in, but is not included in the CoreAssemblies list. " +
                        $"It is most likely that the project that builds this assembly is marked with <NotACoreAssembly>True</NotACoreAssembly> attribute. " +
                        $"If this project is not intended to be added to the CoreAssembly list, consider either removing it from the installer or moving it to the Addons folder. " +
                        $"Installed assemblies in the Addins folder must be registered as CoreAssemblies.");
                }
            }
            catch (Exception ex)
            {
                Logger?.ReportWarning("Failed to validate if assembly '" + addInAssemblyFullPath + "' from the Addins folder is registered as a CoreAssembly. " + ex.Message);
            }
        }
        /// <summary>
        /// Appending the separator keeps sibling folders out: with the root at C:\App, the prefix
        /// becomes "C:\App\Addins\", so "C:\App\AddinsOld\a.dll" does not count as internal. If
        /// RootDirectory stayed null, Path.Combine throws, and the catch turns that into a warning
        /// and false.
        /// </summary>
        private static bool IsInternalAddin(string assemblyPath)
        {
            if (string.IsNullOrWhiteSpace(assemblyPath))
                return false;

            try
            {
                var internalAddinsFolder = Path.Combine(RootDirectory, "Addins");

                var addinFullPath = Path.GetFullPath(assemblyPath);
                var addinsRootFullPath = Path.GetFullPath(internalAddinsFolder);

                if (!addinsRootFullPath.EndsWith(Path.DirectorySeparatorChar))
                    addinsRootFullPath += Path.DirectorySeparatorChar;

                return addinFullPath.StartsWith(addinsRootFullPath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Logger?.ReportWarning("Failed to determine if assembly '" + assemblyPath + "' is an internal add-in. " + ex.Message);
                return false;
            }
        }
    }
}
