/*
 * Tests drive SYDJConversion.Main end to end against an app_data/bi tree built under a temporary
 * folder, then check the files, archives and console text it leaves. The constructor creates that
 * folder and makes it the current directory. Version builds tenant/item/version folders under it.
 * RunMain resets the shared delete list, swaps the console streams and runs Main. Dispose puts the
 * streams and directory back before deleting the tree, so nothing outlives the test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace SYDJConversion.Tests
{
    /// <summary>
    /// Runs SYDJConversion.Main in a fresh temporary folder set as the current directory. All tests
    /// stay in this one class, so xunit runs them one after another: they change the current
    /// directory and share the static DeleteFiles list.
    /// </summary>
    public class SYDJConversionTests : IDisposable
    {
        /// <summary>
        /// The item folders that tests expect to be converted are named by GUID strings, while the
        /// first test expects a folder named "notaguid" to be left alone.
        /// </summary>
        private const string TenantId = "3f2504e0-4f89-41d3-9a0c-0305e82c3301";
        private const string ItemId = "8c7d3a1e-2b4f-4e6a-9d5c-1a2b3c4d5e6f";
        /// <summary>
        /// xunit makes a new class instance for each test, so every test gets its own freshly named
        /// folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// These three values are captured before any test changes them, so Dispose can restore
        /// them.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly TextWriter previousOut = Console.Out;
        private readonly TextReader previousIn = Console.In;

        public SYDJConversionTests()
        {
            Directory.CreateDirectory(root);
            Directory.SetCurrentDirectory(root);
        }

        public void Dispose()
        {
            Console.SetOut(previousOut);
            Console.SetIn(previousIn);
            Directory.SetCurrentDirectory(previousDirectory);
            // The current directory was moved back first, so this recursive delete does not remove
            // the working directory.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Makes app_data/bi/{tenant}/resources/{item}/{version}, with dashboard.json when given one.
        /// </summary>
        private string Version(string item, string version, string dashboardJson)
        {
            // CreateDirectory creates any missing parents and raises no error for an existing
            // folder, so several versions can share one tenant and item path.
            var folder = Directory.CreateDirectory(Path.Combine(root, "app_data", "bi", TenantId, "resources", item, version)).FullName;
            // Null gives a version folder with no dashboard.json, like v2 in the first test, which
            // is expected to survive the run.
            if (dashboardJson != null)
            {
                File.WriteAllText(Path.Combine(folder, "dashboard.json"), dashboardJson);
            }
            return folder;
        }

        private static string RunMain()
        {
            // The list is static and keeps its contents between calls, so it is cleared before
            // each run.
            SYDJConversion.DeleteFiles.Clear();
            var output = new StringWriter();
            Console.SetOut(output);
            // Empty input makes any console read by Main hit end of input instead of waiting.
            Console.SetIn(new StringReader(string.Empty));
            SYDJConversion.Main(new string[0]).GetAwaiter().GetResult();
            return output.ToString();
        }

        [Fact]
        public void ConvertsEachVersionWithADashboardIntoItsSydjAndDeletesWhatItPacked()
        {
            var v1 = Version(ItemId, "v1", "{\"name\":\"Sales\"}");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(v1, "images")).FullName, "logo.png"), "logo");
            var v2 = Version(ItemId, "v2", null);
            var notAnItem = Version("notaguid", "v1", "{\"name\":\"Other\"}");

            var output = RunMain();

            // The dashboard named "Sales" is expected to become "sales.sydj", with dashboard.json
            // and the images folder removed so only the archive remains.
            var sydjPath = Path.Combine(v1, "sales.sydj");
            Assert.Equal(new[] { sydjPath }, Directory.GetFileSystemEntries(v1));
            using (var archive = ZipFile.OpenRead(sydjPath))
            {
                // Entry names are relative to the version folder and use forward slashes.
                Assert.Equal(new[] { "dashboard.json", "images/logo.png" }, archive.Entries.Select(e => e.FullName));
            }
            Assert.True(Directory.Exists(v2));
            Assert.Equal(new[] { Path.Combine(notAnItem, "dashboard.json") }, Directory.GetFileSystemEntries(notAnItem));
            Assert.Contains($"Tenant {TenantId} dashboards conversion completed", output);
            Assert.Contains("All dashboards converted successfully", output);
        }

        [Fact]
        public void ReportsAMissingAppDataFolder()
        {
            Assert.Contains("app_data folder is not found", RunMain());
        }

        [Theory]
        [InlineData(false, "Some dashboards failed to convert")]
        [InlineData(true, "Following dashboards failed to convert")]
        public void ReportsFailuresAndKeepsThePackedFiles(bool archiveNameTaken, string expected)
        {
            var v1 = Version(ItemId, "v1", "{\"name\":\"Sales\"}");
            var logo = Path.Combine(Directory.CreateDirectory(Path.Combine(v1, "images")).FullName, "logo.png");
            File.WriteAllText(logo, "logo");
            // A folder already named sales.sydj blocks the archive, and the output is expected to
            // list the failed path on the next line. Otherwise an extra item whose "{}" dashboard
            // has no name causes only the summary message.
            if (archiveNameTaken)
            {
                Directory.CreateDirectory(Path.Combine(v1, "sales.sydj"));
                expected += Environment.NewLine + v1;
            }
            else
            {
                Version(Guid.NewGuid().ToString(), "v1", "{}");
            }

            Assert.Contains(expected, RunMain());
            // In both cases the packed files remain because the run failed.
            Assert.True(File.Exists(Path.Combine(v1, "dashboard.json")));
            Assert.True(File.Exists(logo));
        }

        [Fact]
        public void RunAfterAFailedOneReplacesTheArchiveThatRunLeft()
        {
            var v1 = Version(ItemId, "v1", "{\"name\":\"Sales\"}");
            var broken = Version(Guid.NewGuid().ToString(), "v1", "{}");
            Assert.Contains("Some dashboards failed to convert", RunMain());
            // Giving the broken dashboard a name lets the second run succeed. That run must
            // rebuild v1's archive from its kept files and end up with a single entry.
            File.WriteAllText(Path.Combine(broken, "dashboard.json"), "{\"name\":\"Costs\"}");

            Assert.Contains("All dashboards converted successfully", RunMain());
            using (var archive = ZipFile.OpenRead(Path.Combine(v1, "sales.sydj")))
            {
                Assert.Equal(new[] { "dashboard.json" }, archive.Entries.Select(e => e.FullName));
            }
        }

        [Fact]
        public void DeleteJsonFilesDeletesAFolderOnALaterPassOnceTheFileListedAfterItIsGone()
        {
            var folder = Directory.CreateDirectory(Path.Combine(root, "images")).FullName;
            var file = Path.Combine(folder, "logo.png");
            File.WriteAllText(file, "logo");
            SYDJConversion.DeleteFiles.Clear();
            // The folder is listed before its file, so it cannot be deleted until the file is
            // gone. The test expects DeleteJsonFiles(0) to return 1, with the folder removed and
            // the list emptied.
            SYDJConversion.DeleteFiles.AddRange(new[] { folder, file });

            Assert.Equal(1, SYDJConversion.DeleteJsonFiles(0));
            Assert.False(Directory.Exists(folder));
            Assert.Empty(SYDJConversion.DeleteFiles);
        }
    }
}
