/*
 * Checks two rules of ContextSettings: dependencies on one context, named in any case, merge into
 * one entry, and registering a public assembly whose file is missing only journals a warning.
 */
using AddInLoader.Settings;
using System.Reflection;
using Xunit;
using static AddInLoader.Tests.TestAddIns;

namespace AddInLoader.Tests
{
    public class ContextSettingsTests
    {
        private static ContextDependency DependencyOn(string identifier, params string[] assemblyNames)
        {
            var dependency = new ContextDependency(identifier, ContextDependencyType.DependsOnContextName);
            // UnionWith on no names leaves the set empty, which is how DependencyOn("other") below
            // asks for every public assembly.
            dependency.AssemblyNames.UnionWith(assemblyNames);
            return dependency;
        }

        [Fact]
        public void RegisterDependency_MergesDependenciesOnTheSameContext()
        {
            var settings = new ContextSettings(UniqueName("Merge"));

            settings.RegisterDependency(DependencyOn("Other", "A.dll"));
            settings.RegisterDependency(DependencyOn("OTHER", "B.dll"));
            // 'Other' and 'OTHER' merge into one entry holding both names; Order keeps the check
            // independent of set order.
            Assert.Equal(["A.dll", "B.dll"], Assert.Single(settings.Dependencies).AssemblyNames.Order());

            // a dependency on all public assemblies wins, also over names added after it
            settings.RegisterDependency(DependencyOn("other"));
            settings.RegisterDependency(DependencyOn("other", "C.dll"));
            Assert.True(Assert.Single(settings.Dependencies).DependsOnAllPublicAssemblies);
        }

        [Fact]
        public void RegisterPublicAssembly_OfAMissingFile_IsReportedAndNotRegistered()
        {
            var settings = new ContextSettings(UniqueName("Missing"), true);
            var missing = Path.Combine(NewFolder(), "Missing.dll");
            Journal.Lines.Clear();

            settings.RegisterPublicAssembly(missing);

            Assert.Null(settings.FindPublicAssemblyPath(new AssemblyName("Missing")));
            // Exact equality: the warning is the only journal line for the missing file.
            Assert.Equal([$"Warning: Attempt to register the public assembly '{missing}' that can't be found for the context '{settings.ContextName}'."], Journal.Lines);
        }
    }
}
