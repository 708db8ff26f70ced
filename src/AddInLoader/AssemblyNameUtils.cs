using System.Reflection;

namespace AddInLoader
{
    internal static class AssemblyNameUtils
    {
        /// <summary>
        /// Looks for assembly from given AssemblyName in the provided folder path and returns absolute path of such assembly if it exists and
        /// matches provided AssemblyName, null otherwise.
        /// </summary>
        /// <param name="thisAssembly"> AssemblyName to look for</param>
        /// <param name="folder">Folder path where to look for the assembly</param>
        /// <param name="compareVersions">Flag indicating whether to compare versions of the found assembly with the searched one</param>
        internal static string FindMatchingAssemblyInFolder(this AssemblyName thisAssembly, string folder, bool compareVersions)
        {
            try
            {
                // The folder is probed only for "<Name>.dll", so an assembly with another
                // extension is never found here; a relative folder resolves against the current
                // directory.
                string assemblyFullPath = Path.GetFullPath(Path.Combine(folder, thisAssembly.GetAssemblyNameWithExtension()));
                if (!Path.Exists(assemblyFullPath))
                {
                    return null;
                }
                else
                {
                    // A file that is not a managed assembly makes GetAssemblyName throw, which
                    // ends in the catch below and returns null.
                    if(!Matches(thisAssembly, AssemblyName.GetAssemblyName(assemblyFullPath), compareVersions))
                        return null;
                }
                return assemblyFullPath;
            }
            catch (Exception e)
            {
                // Any failure, such as an invalid path or an unreadable file, is logged and
                // treated as not found.
                AddInLoadContext.Logger?.ReportError("Failed to search assembly in a folder " + e.Message);
                return null;
            }   
        }

        /// <summary>
        /// Compares AssemblyName to a given one. Not the best approach, but good enough for us.
        /// </summary>
        /// <param name="thisAssembly">the assembly of interest</param>
        /// <param name="otherAssembly">other assembly</param>
        /// <param name="compareVersions">Flag indicating whether to compare versions of the assemblies</param>
        internal static bool Matches(this AssemblyName thisAssembly, AssemblyName otherAssembly, bool compareVersions = true)
        {
            try {
                if (thisAssembly == null || otherAssembly == null) return false;

                // An empty Name on this side matches only an empty Name on the other; otherwise
                // names compare case-insensitively.
                if (string.IsNullOrEmpty(thisAssembly.Name) && !string.IsNullOrEmpty(otherAssembly.Name) ||
                    !string.IsNullOrEmpty(thisAssembly.Name) && !thisAssembly.Name.Equals(otherAssembly.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Compare versions if requested
                if (compareVersions && thisAssembly.Version != null && !thisAssembly.IsSameVersion(otherAssembly))
                {
                    return false;
                }

                // A null CultureName on this side matches any culture; otherwise the strings must
                // be equal, case-sensitively.
                if (thisAssembly.CultureName != null && !thisAssembly.CultureName.Equals(otherAssembly.CultureName))
                    return false;

                if (thisAssembly.CultureInfo != null && !thisAssembly.CultureInfo.Equals(otherAssembly.CultureInfo)) return false;
            }
            catch {
                // Any exception while comparing counts as no match.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks whether this assembly version is the same as other assembly version.
        /// Two nulls are considered equal.
        /// </summary>
        /// <param name="thisAssembly">Assembly to check.</param>
        /// <param name="otherAssembly">Other assembly to compare the version with.</param>
        /// <returns>True if versions are the same, false otherwise.</returns>
        internal static bool IsSameVersion(this AssemblyName thisAssembly, AssemblyName otherAssembly)
        {
            // Only the Version properties count as "two nulls"; a null AssemblyName on either side
            // returns false.
            if (otherAssembly == null || thisAssembly == null)
            {
                return false;
            }
            if (thisAssembly.Version == null && otherAssembly.Version == null)
            {
                // If both versions are null, consider them equal
                return true;
            }
            else
            {
                return thisAssembly.Version != null && otherAssembly.Version != null
                    && thisAssembly.Version.Equals(otherAssembly.Version);
            }
        }

        /// <summary>
        /// Returns the assembly name with .dll extension.
        /// </summary>
        /// <param name="thisAssembly">Assembly to get the name for.</param>
        /// <returns>Assembly name with extension.</returns>
        internal static string GetAssemblyNameWithExtension(this AssemblyName thisAssembly)
        {
            // A null Name yields just ".dll".
            return  thisAssembly.Name +".dll";
        }
    }
}
