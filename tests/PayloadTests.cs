using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace NoNameDrop.Tests
{
    public class PayloadTests
    {
        [Fact]
        public void InstallerEmbedsTheAppAtTheZipsRoot()
        {
            // The assembly is loaded from the test output folder, so NoNameConf.dll must be copied
            // there.
            var asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "NoNameConf.dll"));
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                // The name and the extraction are those of MainWindow.ExtractPayload.
                using (Stream s = asm.GetManifestResourceStream("NoNameConf.payload.zip"))
                {
                    Assert.NotNull(s);
                    ZipFile.ExtractToDirectory(s, dir, overwriteFiles: true);
                }
                // Checking for the files directly under dir means a zip that wraps them in a
                // subfolder fails.
                Assert.True(File.Exists(Path.Combine(dir, "NoNameDropApp.exe")));
                Assert.True(File.Exists(Path.Combine(dir, "NoNameDropApp.dll")));
            }
            finally
            {
                // Runs even when an assertion fails, so no extracted files are left in the temp
                // folder.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}
