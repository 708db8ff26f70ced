/*
 * Decides whether two path strings name the same folder by resolving each to a full path and
 * comparing them ignoring case.
 */
using System.IO;

namespace AddInLoader.Utilities
{
    internal class PathUtils
    {
        internal static bool AreFoldersEqual(string path1, string path2)
        {
            // Blank or null input never matches, even when both are blank.
            if (string.IsNullOrWhiteSpace(path1) || string.IsNullOrWhiteSpace(path2))
            {
                return false;
            }
            try
            {
                // Relative paths resolve against the current directory; trimming the trailing
                // separator makes C:\Tools\ equal c:\tools.
                DirectoryInfo di1 = new DirectoryInfo(path1);
                DirectoryInfo di2 = new DirectoryInfo(path2);
                
                // Compare the full path strings
                return string.Equals(di1.FullName.TrimEnd(Path.DirectorySeparatorChar), 
                                   di2.FullName.TrimEnd(Path.DirectorySeparatorChar), 
                                   StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that fails to resolve counts as unequal instead of throwing.
                return false;
            }
        }
    }
}
