using AddInLoader.Utilities;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace AddInLoader.Settings
{
    /// <summary>
    /// Says whether ContextDependency.Identifier holds a context name or an add-in ID.
    /// </summary>
    enum ContextDependencyType
    {
        DependsOnContextName,
        DependsOnClientId
    }

    internal class ContextDependency
    {
        /// <summary>
        /// The assembly names that this context depends on.
        /// If no assembly names are specified, the context depends on all public assemblies of the specified context.
        /// </summary>
        internal HashSet<string> AssemblyNames { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal ContextDependency(string identifier, ContextDependencyType dependencyType)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                // Whitespace-only identifiers pass here; RegisterDependency rejects them.
                throw new Exception("Identifier for ContextDependency cannot be null or empty.");
            }
            Identifier = identifier;
            ContextDependencyType = dependencyType;
        }
        /// <summary>
        /// An empty set marks "all public assemblies", so clearing AssemblyNames widens the
        /// dependency rather than removing it.
        /// </summary>
        internal bool DependsOnAllPublicAssemblies => AssemblyNames.Any() == false;
        internal ContextDependencyType ContextDependencyType { get; private set; }
        internal string Identifier { get; private set; }
    }

    /// <summary>
    /// Settings for AddInLoadContext
    /// </summary>
    internal class ContextSettings
    {
        internal ContextSettings(string contextName, bool journalSettings = false)
        {
            // Names are trimmed and upper-cased, so comparisons against them must ignore case; a
            // null name leaves ContextName empty.
            if(contextName != null)
                ContextName = contextName.Trim().ToUpper();

            m_journalSettings = journalSettings;
        }

        bool m_UseAllContextsForDependencyResolution = false;
        internal bool UseAllContextsForDependencyResolution
        {
            get { return m_UseAllContextsForDependencyResolution; }
            set
            {
                // One-way latch: once true, later assignments, including false, are ignored and
                // write nothing to the journal.
                if (m_UseAllContextsForDependencyResolution)
                    return; // Once set to true, it can't go back to false
                
                if (value)
                    WriteJournalComment($"Context '{ContextName}' is set to use public assemblies from all contexts for dependency resolution.");

                m_UseAllContextsForDependencyResolution = value;
            }
        }

        /// <summary>
        /// Specifies that the context should use public assemblies from other specified context for dependency resolution.
        /// </summary>
        internal HashSet<ContextDependency> Dependencies
        {
            // Returns a copy, so callers cannot add to or remove from the set; the
            // ContextDependency objects in it are shared, though, and changes to their
            // AssemblyNames are visible here.
            get { return m_dependencies?.ToHashSet(); }
        }
        /// <summary>
        /// ContextDependency does not override equality, so this set compares by reference;
        /// uniqueness by type and identifier is kept by RegisterDependency.
        /// </summary>
        private HashSet<ContextDependency> m_dependencies = new HashSet<ContextDependency>();

        internal string ContextName { get; private set; } = string.Empty;
        private readonly bool m_journalSettings;
        private HashSet<string> m_addInFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<Guid> m_addInItemsIds = new HashSet<Guid>();
        /// <summary>
        /// Keyed by file name ("X.dll"), case-insensitive; TryAdd keeps the first path registered
        /// for a name.
        /// </summary>
        private ConcurrentDictionary<string, string> m_publicAssemblies = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One resolver per add-in assembly full path.
        /// </summary>
        private ConcurrentDictionary<string, AssemblyDependencyResolver> m_resolvers = new ConcurrentDictionary<string, AssemblyDependencyResolver>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Merges settings from another ContextSettings instance into this one.
        /// </summary>
        /// <param name="settings">Settings to merge.</param>
        internal void MergeSettings(ContextSettings settings)
        {
            if (settings == null) return;
            
            UseAllContextsForDependencyResolution = UseAllContextsForDependencyResolution || settings.UseAllContextsForDependencyResolution;
            
            // New dependencies are added by reference, so both settings then share the same
            // object, and a later merge that widens it here also changes it in the source.
            foreach (var dependency in settings.Dependencies)
            {
                RegisterDependency(dependency);
            }
            
            // Each path is re-checked on disk; a file that no longer exists is dropped, and a file
            // name already registered here keeps its existing path.
            foreach (var publicAssembly in settings.m_publicAssemblies.Values)
            {
                RegisterPublicAssembly(publicAssembly);
            }

            settings.m_addInFolders?.ToList().ForEach(folder => 
            { 
                if(!string.IsNullOrEmpty(folder))
                    RegisterAddInFolder(folder); 
            });

            // Resolvers are copied as they are, without re-checking their files; keys already
            // present here are kept.
            foreach (var kvp in settings.m_resolvers)
            {
                m_resolvers.TryAdd(kvp.Key, kvp.Value);
            }

            // Guid.Empty is still copied, since RegisterAddInId only warns about it.
            foreach (Guid id in settings.m_addInItemsIds)
            {
                RegisterAddInId(id);
            }

        }

        /// <summary>
        /// Checks whether this context settings are for the default context.
        /// </summary>
        /// <returns>True if context name equals to the default context name, false otherwise.</returns>
        internal bool IsDefaultContextSettings()
        {
            if(string.IsNullOrWhiteSpace(ContextName)) return false;
            
            // Compares against the runtime's default context name ignoring case, because
            // ContextName was upper-cased in the constructor.
            return ContextName.Equals(AssemblyLoadContext.Default.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Used to register the assembly when the client does loading directly, without Fabrication
        /// </summary>
        internal void RegisterPublicAssembly(string assemblyFullPath)
        {
            try
            {
                // A relative path resolves against the current directory; a null or invalid path
                // throws and is logged below.
                assemblyFullPath = Path.GetFullPath(assemblyFullPath);
                
                if (!File.Exists(assemblyFullPath))
                {
                    AddInLoadContext.Logger?.ReportWarning($"Attempt to register the public assembly '{assemblyFullPath}' that can't be found for the context '{ContextName}'.");
                    return;
                }

                // Only the file name is the key, so the same DLL name from a second folder is
                // silently ignored.
                string assemblyFileName = Path.GetFileName(assemblyFullPath);
                if(m_publicAssemblies.TryAdd(assemblyFileName, assemblyFullPath))
                {
                    WriteJournalComment($"Registered public assembly '{assemblyFileName}' from '{assemblyFullPath}' for '{ContextName}' context.");
                }
            }
            catch (Exception ex)
            {
                AddInLoadContext.Logger?.ReportError($"Error registering public assembly '{assemblyFullPath}' for context '{ContextName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Used to register a dependency to another context or add-in.
        /// </summary>
        /// <param name="dependency">Dependency to register.</param>
        internal void RegisterDependency(ContextDependency dependency)
        {
            if (dependency == null) return;
            
            try
            {
                // Also catches whitespace-only identifiers, which the ContextDependency
                // constructor lets through.
                if (string.IsNullOrWhiteSpace(dependency.Identifier))
                {
                    AddInLoadContext.Logger?.ReportWarning($"Attempt to register a dependency with an empty identifier for the context '{ContextName}'.");
                    return;
                }

                // Check if we already have a dependency with this identifier and type
                var existingDependency = m_dependencies.FirstOrDefault(d => 
                    d.ContextDependencyType == dependency.ContextDependencyType && 
                    string.Equals(d.Identifier, dependency.Identifier, StringComparison.OrdinalIgnoreCase));

                // A dependency is identified by its type plus a case-insensitive identifier.
                if (existingDependency == null)
                {
                    // No existing dependency, add the new one
                    m_dependencies.Add(dependency);
                    
                    string dependencyDescription = dependency.DependsOnAllPublicAssemblies ? 
                        "all public assemblies" : $"{dependency.AssemblyNames.Count} assembly/assemblies";
                    string dependencyType = dependency.ContextDependencyType == ContextDependencyType.DependsOnContextName ? 
                        "context with name" : "context with Add-in ID";
                    
                    WriteJournalComment($"Context '{ContextName}' registered dependency on {dependencyType} '{dependency.Identifier}' for {dependencyDescription}.");
                }
                else
                {
                    // Merge with existing dependency
                    if (existingDependency.DependsOnAllPublicAssemblies)
                    {
                        // If existing dependency is already for all assemblies, no need to merge
                        return;
                    }
                    else if (dependency.DependsOnAllPublicAssemblies)
                    {
                        // New dependency is for all assemblies, so update existing one
                        existingDependency.AssemblyNames.Clear();
                        // The existing dependency is now empty, which means all public assemblies.
                        WriteJournalComment($"Context '{ContextName}' updated dependency on context '{dependency.Identifier}' to depend on all public assemblies.");
                    }
                    else if (!existingDependency.DependsOnAllPublicAssemblies)
                    {
                        // Add the new assembly names to the existing dependency
                        int originalCount = existingDependency.AssemblyNames.Count;
                        foreach (var assemblyName in dependency.AssemblyNames)
                        {
                            existingDependency.AssemblyNames.Add(assemblyName);
                        }
                        
                        // For example, existing {A, B} merged with {b, C} gives 3 - 2 = 1 added,
                        // since names compare case-insensitively.
                        int addedCount = existingDependency.AssemblyNames.Count - originalCount;
                        if (addedCount > 0)
                        {
                            WriteJournalComment($"Context '{ContextName}' added {addedCount} assembly/assemblies to existing dependency on context '{dependency.Identifier}'.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AddInLoadContext.Logger?.ReportError($"Error registering dependency for context '{ContextName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Registers the add-in assembly for resolution. The assembly path is used to determine the folder
        /// where add-in was registered from to resolve its dependencies and other assemblies it may use.
        /// </summary>
        /// <param name="addInAssemblyFullPath">The full path to the add-in assembly.</param>
        internal void RegisterAddInAssemblyForResolution(string addInAssemblyFullPath)
        {
            try
            {                
                addInAssemblyFullPath = Path.GetFullPath(addInAssemblyFullPath);
                
                if (!System.IO.File.Exists(addInAssemblyFullPath))
                {
                    AddInLoadContext.Logger?.ReportWarning($"Attempt to register the assembly '{addInAssemblyFullPath}' that can't be found for the context '{ContextName}'.");
                    return;
                }

                // Register add-in folder where an assembly is located
                // Assembly associated with this AssemblyDependencyResolver can itself also use resolver to figure out the location
                // of its dependencies, in many ways making it redundant, but it is still useful to have a resolver for the folder because
                // we now know that this assembly was registered as an add-in assembly and we can use it for resolution of other dependencies.
                string addInAssemblyFolder = Path.GetDirectoryName(addInAssemblyFullPath); // Should never be null since we already checked the file exists
                // The folder is also probed by name in FindAssemblyPath and
                // FindUnmanagedAssemblyPath, not only through the resolver.
                RegisterAddInFolder(addInAssemblyFolder);

                // GetOrAdd keeps a single resolver per assembly path when the same add-in is
                // registered twice.
                m_resolvers.GetOrAdd(addInAssemblyFullPath, _ => new AssemblyDependencyResolver(addInAssemblyFullPath));
            }
            catch (Exception ex)
            {
                AddInLoadContext.Logger?.ReportError($"Error registering assembly '{addInAssemblyFullPath}' for context '{ContextName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Registers an Add-in ID in this context.
        /// </summary>
        /// <param name="addInId">The Add-in ID to register.</param>
        internal void RegisterAddInId(Guid addInId)
        {
            try
            {
                // An empty ID is only warned about; it is still registered.
                if (addInId == Guid.Empty)
                {
                    AddInLoadContext.Logger?.ReportWarning($"Attempt to register an empty Add-in ID for the context '{ContextName}'.");
                }
                // Add returns false for a duplicate, so each ID is journaled once.
                if (m_addInItemsIds.Add(addInId))
                {
                    WriteJournalComment($"The add-in ID '{addInId}' is registered in the context '{ContextName}'.");
                }
            }
            catch (Exception ex)
            {
                AddInLoadContext.Logger?.ReportError($"Error registering Add-in IDs for context '{ContextName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Checks if an Add-in ID is registered in this context.
        /// </summary>
        /// <param name="addInId">The Add-in ID to check.</param>
        /// <returns>True if the Add-in ID is registered, false otherwise.</returns>
        internal bool IsAddInIdRegistered(Guid addInId)
        {
            return m_addInItemsIds.Contains(addInId);
        }
        /// <summary>
        /// Search order is public assemblies, then add-in folders, then resolvers; the first hit
        /// wins and is returned as a full path, or null if none matches.
        /// </summary>
        internal string FindAssemblyPath(AssemblyName assemblyName)
        {
            if (assemblyName == null) return null;

            // Try public assemblies first
            string assemblyPath = FindPublicAssemblyPath(assemblyName);
            if (!string.IsNullOrEmpty(assemblyPath))
                return Path.GetFullPath(assemblyPath);

            // Try add-in folders
            assemblyPath = (from folder in m_addInFolders
                                    let res = assemblyName.FindMatchingAssemblyInFolder(folder, false)
                                    where !string.IsNullOrEmpty(res)
                                    select res).FirstOrDefault();
            
            // Folder matches ignore version. HashSet order is unspecified, so if several folders
            // hold the same name, which one wins is not fixed.
            if (!string.IsNullOrEmpty(assemblyPath))
                return Path.GetFullPath(assemblyPath);

            // Try resolvers
            assemblyPath = (from resolver in m_resolvers.Values
                                    let res = resolver.ResolveAssemblyToPath(assemblyName)
                                    where !string.IsNullOrEmpty(res)
                                    select res).FirstOrDefault();
            
            // Resolver order from the ConcurrentDictionary is likewise unspecified.
            if (!string.IsNullOrEmpty(assemblyPath))
                return Path.GetFullPath(assemblyPath);

            return null;
        }
        /// <summary>
        /// Looks up by file name only: version and culture are not checked, and neither is whether
        /// the file still exists.
        /// </summary>
        internal string FindPublicAssemblyPath(AssemblyName assemblyName)
        {
            if (assemblyName == null || m_publicAssemblies == null || m_publicAssemblies.IsEmpty)
                return null;

            string assemblyFileName = assemblyName.GetAssemblyNameWithExtension();
            
            if (!m_publicAssemblies.TryGetValue(assemblyFileName, out string assemblyPath))
                return null;

            return assemblyPath;
        }
        /// <summary>
        /// Search order is resolvers, then public assemblies, then add-in folders; each candidate
        /// must exist on disk before it is returned.
        /// </summary>
        internal string FindUnmanagedAssemblyPath(string unmanagedDllName)
        {
            try
            {
                // First, check the resolvers
                string unmanagedAssemblyPath = (from resolver in m_resolvers.Values
                                    let res = resolver.ResolveUnmanagedDllToPath(unmanagedDllName)
                                    where !string.IsNullOrEmpty(res)
                                    select res).FirstOrDefault();

                if (!string.IsNullOrEmpty(unmanagedAssemblyPath) && Path.Exists(unmanagedAssemblyPath))
                    return Path.GetFullPath(unmanagedAssemblyPath);

                // If not found, check public assemblies; only '.dll' is stripped, as in 'Vendor.Native' the dot is part of the name
                string unmanagedFileName = Path.GetFileName(unmanagedDllName);
                // The AssemblyName constructor parses the string as a display name; a string it
                // cannot parse throws and ends in the catch, returning null.
                AssemblyName assemblyName = new AssemblyName(unmanagedFileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(unmanagedFileName) : unmanagedFileName);
                unmanagedAssemblyPath = FindPublicAssemblyPath(assemblyName);
                
                if (!string.IsNullOrEmpty(unmanagedAssemblyPath) && Path.Exists(unmanagedAssemblyPath))
                    return Path.GetFullPath(unmanagedAssemblyPath);

                // If still not found, check add-in folders
                unmanagedAssemblyPath = (from folder in m_addInFolders
                                let res = Path.Combine(folder, assemblyName.GetAssemblyNameWithExtension())
                                where Path.Exists(res)
                                select res).FirstOrDefault();

                // Folders are probed only for "<name>.dll"; for example, "Native" and "Native.dll"
                // both probe "Native.dll".
                if (!string.IsNullOrEmpty(unmanagedAssemblyPath) && Path.Exists(unmanagedAssemblyPath))
                    return Path.GetFullPath(unmanagedAssemblyPath);
            }
            catch (Exception e)
            {
                AddInLoadContext.Logger?.ReportError($"Error resolving unmanaged assembly '{unmanagedDllName}' for context '{ContextName}': {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Only existing directories are kept, stored as full paths in a case-insensitive set, so
        /// the same folder given relatively or in another case is stored once.
        /// </summary>
        private void RegisterAddInFolder(string folderPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    AddInLoadContext.Logger?.ReportWarning($"Attempt to register an empty add-in folder path for context '{ContextName}'.");
                    return;
                }

                string addInFolderFullPath = Path.GetFullPath(folderPath);
                
                if (!Directory.Exists(addInFolderFullPath))
                {
                    AddInLoadContext.Logger?.ReportWarning($"Attempt to register the add-in folder '{addInFolderFullPath}' that doesn't exist for context '{ContextName}'.");
                    return;
                }

                if (m_addInFolders.Add(addInFolderFullPath))
                {
                    WriteJournalComment($"The add-in folder '{addInFolderFullPath}' was registered for the context '{ContextName}'.");
                }
            }
            catch (Exception ex)
            {
                AddInLoadContext.Logger?.ReportError($"Error registering add-in folder '{folderPath}' for context '{ContextName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Writes a message to the journal if this is a journal settings instance.
        /// </summary>
        /// <param name="message">Message to write to journal.</param>
        private void WriteJournalComment(string message)
        {
            // Only instances created with journalSettings write to the journal; others record
            // nothing.
            if (m_journalSettings)
            {
                AddInLoadContext.Logger?.WriteComment(message);
            }
        }
    }
}
