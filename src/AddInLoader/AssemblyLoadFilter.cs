using AddInLoader.Utilities;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace AddInLoader
{
    internal class AssemblyLoadFilter
    {
        private AssemblyName m_skipAssembly;
        private AssemblyLoadContext m_context;

        internal AssemblyLoadFilter(AssemblyLoadContext context)
        {
            m_context = context;
        }
        internal void SkipAssembly(AssemblyName assemblyName)
        {
            // always skipping assemblies requested by default context doesn't make any sense
            if (m_context == null)
                return;

            try
            {
                // --- Defaulting to already loaded assemblies ---
                // if we are setting up an assembly to be skipped, we need to first verify if the assembly is alredy loaded in the context
                // if it is already loaded, we don't need to skip it, we need to reset

                // verify if assembly is already loaded
                var alreadyLoadedAssemblyInContext = m_context.Assemblies?.FirstOrDefault(asm =>
                   asm.GetName()?.Name?.Equals(assemblyName.Name, StringComparison.OrdinalIgnoreCase) == true);
                
                if (alreadyLoadedAssemblyInContext != null)
                {
                    // reset the filter
                    Reset();
                    return;
                }

                // only now it's safe to skip
                m_skipAssembly = assemblyName;
            }
            catch (Exception ex)
            {
                AddInLoadContext.Logger?.ReportError("Failed to set assembly to be skipped. " + ex.Message);
            }
        }
        internal void Reset()
        {
            m_skipAssembly = null;
        }
        internal bool ShouldSkip(AssemblyName assemblyName, AssemblyLoadContext context)
        {
            if (m_skipAssembly == null)
                return false;

            if (assemblyName == null || context == null || context != m_context)
            {
                // we don't expect null values and we don't expect the skip to apply to other contexts
                Reset();
                return false;
            }

            var skip = AssemblyNameUtils.Matches(m_skipAssembly, assemblyName, true);

            // reset the skip request
            Reset();
            return skip;
        }
    }
}
