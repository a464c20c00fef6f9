/*
 * Copies UNINSTALL.exe into a fresh temporary folder and runs it with --verify under mono.
 * Verification must exit with code 1 both when the Files folder is missing and when every expected
 * file in it has been rewritten. The folder is deleted in the finally block.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RenraRel.Tests
{
    public class SetupLauncherTests
    {
        static int Verify(string folder)
        {
            // With UseShellExecute set to false the executable is started directly. WaitForExit
            // must come first because ExitCode cannot be read before the process has ended.
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "UNINSTALL.exe") + "\" --verify") { UseShellExecute = false }))
            {
                p.WaitForExit(); return p.ExitCode;
            }
        }

        [Fact]
        public void VerifyFailsWithoutTheFilesFolderAndWithAChangedFile()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()); Directory.CreateDirectory(folder);
            try
            {
                File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "UNINSTALL.exe"), Path.Combine(folder, "UNINSTALL.exe"));
                Assert.Equal(1, Verify(folder));
                var files = Directory.CreateDirectory(Path.Combine(folder, "Files")).FullName;
                // Every expected file, including PAYLOAD-SHA256.txt, gets the content "changed".
                // The check must therefore fail on content, since all the files are present.
                foreach (var name in new[] { "Setup-RenraRel.ps1", "Install-RenraRel.ps1", "Compatibility.ps1", "PAYLOAD-SHA256.txt", "LICENSE.txt", "Setup.ico", "Setup.png" })
                    File.WriteAllText(Path.Combine(files, name), "changed");
                Assert.Equal(1, Verify(folder));
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
