// Stands in for Revit, the host of AddInLoader, and does the host's part only: it hands in the journal
// (an ILogger writing to the console), builds the add-in's ContextSettings, loads the add-in through
// AddInLoadContext and pulls each of the add-in's references through the add-in's load context.
using AddInLoader;
using AddInLoader.Settings;
using System.Reflection;
using System.Runtime.Loader;

namespace AddInHost
{
    internal class ConsoleLogger : ILogger
    {
        void ILogger.WriteComment(string message) => Console.WriteLine("Comment: " + message);
        void ILogger.ReportWarning(string warningMessage) => Console.WriteLine("Warning: " + warningMessage);
        void ILogger.ReportError(string errorMessage) => Console.WriteLine("Error: " + errorMessage);
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: AddInHost <path of an add-in .dll> [context name]");
                return 1;
            }

            AddInLoadContext.Logger = new ConsoleLogger();
            Assembly addIn;
            try
            {
                addIn = AddInLoadContext.LoadAddInAssembly(args[0], new ContextSettings(args.Length > 1 ? args[1] : null));
            }
            catch (Exception ex)
            {
                // Revit's add-in manager observes this exception
                Console.WriteLine("Failed to load the add-in: " + ex.Message);
                return 1;
            }
            if (addIn == null)
                return 1;

            Print(addIn);
            var context = AssemblyLoadContext.GetLoadContext(addIn);
            foreach (var reference in addIn.GetReferencedAssemblies())
            {
                try
                {
                    Print(context.LoadFromAssemblyName(reference));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{reference.Name}: could not be resolved. {ex.Message}");
                }
            }
            return 0;
        }

        private static void Print(Assembly assembly)
        {
            Console.WriteLine($"{assembly.GetName().Name}: context '{AssemblyLoadContext.GetLoadContext(assembly)?.Name}', location '{assembly.Location}'");
        }
    }
}
