/*
 * Runs the unzip program's entry point through reflection on a zip built from a folder holding a
 * nested file, into an output folder that already holds an older a.txt. It then checks that both
 * files come out with their sub-folder and that the old file was overwritten.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class UnzipTests
    {
        [Fact]
        public void MainExtractsEveryEntryOverwritingOldFiles()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "src", "sub"));
            Directory.CreateDirectory(Path.Combine(dir, "out"));
            File.WriteAllText(Path.Combine(dir, "src", "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(dir, "src", "sub", "b.txt"), "beta");
            File.WriteAllText(Path.Combine(dir, "out", "a.txt"), "old");
            ZipFile.CreateFromDirectory(Path.Combine(dir, "src"), Path.Combine(dir, "some.zip"));

            // The arguments are the zip path, then the destination folder.
            Assembly.Load("unzip").EntryPoint.Invoke(null, new object[] { new[] { Path.Combine(dir, "some.zip"), Path.Combine(dir, "out") } });

            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "out", "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(dir, "out", "sub", "b.txt")));
        }
    }
}
