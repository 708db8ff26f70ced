using System.Reflection;
using Xunit;

namespace AddInLoader.Tests
{
    public class AssemblyNameUtilsTests
    {
        [Fact]
        public void Matches_ComparesNamesWithoutCase_AndVersionsOnlyWhenAsked()
        {
            var library = new AssemblyName("Library, Version=1.0.0.0");

            // Names compare without case.
            Assert.True(new AssemblyName("LIBRARY, Version=1.0.0.0").Matches(library));
            Assert.False(new AssemblyName("Other").Matches(library));
            Assert.False(new AssemblyName("Library, Version=2.0.0.0").Matches(library));
            // Versions count unless compareVersions is false.
            Assert.True(new AssemblyName("Library, Version=2.0.0.0").Matches(library, compareVersions: false));
        }
    }
}
