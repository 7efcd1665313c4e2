using System.IO;

namespace priteZa.Tests
{
    /// <summary>
    /// Where the built parts and the service's data folder are.
    /// </summary>
    public static class TestPaths
    {
        private static readonly DirectoryInfo TestBin = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// tests/priteZa.Tests/bin/CONFIGURATION/net48 is four levels below the tests folder.
        /// </summary>
        public static string RepoRoot => TestBin.Parent.Parent.Parent.Parent.Parent.FullName;

        public static string Configuration => TestBin.Parent.Name;

        public static string ServiceExe => Path.Combine(RepoRoot, "zalreTix", "bin", Configuration, "net48", "elbeRia.exe");

        public const string DataFolder = "/usr/share/priteZa Server";
    }
}
