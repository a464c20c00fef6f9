/*
 * Checks that every file named in an embedded table exists in the Files folder beside the
 * executable and matches its SHA-256 digest, then runs the setup PowerShell script from that
 * folder hidden and returns its exit code. A single --verify argument stops after the check with
 * 0; other arguments or a failed check return 1, with an error box unless verifying.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static class SetupLauncher {
    /// <summary>
    /// Each newline-separated entry is a lowercase hex digest, a pipe, then a file name relative to
    /// Files.
    /// </summary>
    private const string Expected = "34547a1c54f88de9cfdf397dcfd1050453ed65d7bacefb1e06db203f02a70af7|Setup-RenraRel.ps1\nb14bba823b3f0fc10ec4e8b4b10c386f8d395c21f497a0f4add7d67bbb43fa72|Install-RenraRel.ps1\n7fc47039ee5c78f1ac5f695fd9de3f084b8df29de6bc7f7c957c6b8f896dc81f|Compatibility.ps1\nfcdc34d65bc049fc7f95ebf9085cb079643cce3501c02f83a14ddf3bb1c579c9|PAYLOAD-SHA256.txt\na039cd04b1fd70398b17d49874ee6da0ef0f7085e51dc00bedadd2ef3dcc468a|LICENSE.txt\n6591bab3a40d9d5bebdc80013c5b948472ce2dd05aa856194841229a0f532417|Setup.ico\nedd481f31f90e3b1959ac39d936e94b57b900eab1f541711f1531396a2ea9d64|Setup.png";
    /// <summary>
    /// When true, -Uninstall is appended after the quoted script path.
    /// </summary>
    private const bool Uninstall = true;

    [STAThread]
    private static int Main(string[] args) {
        bool verify = args.Length == 1 && args[0] == "--verify";
        try {
            // Only no arguments or exactly "--verify" pass; anything else throws and returns 1.
            if (args.Length > 0 && !verify) throw new Exception("Open INSTALL.exe or UNINSTALL.exe without additional arguments.");
            string filesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Files");
            foreach (string line in Expected.Split(new[] {'\n'}, StringSplitOptions.RemoveEmptyEntries)) {
                string trimmed = line.Trim();
                // Splitting into at most two parts keeps any later pipe inside the file name.
                string[] parts = trimmed.Split(new[] {'|'}, 2);
                string path = Path.Combine(filesDir, parts[1]);
                if (!File.Exists(path)) throw new Exception("Setup files are missing. Extract the complete ZIP, keeping the Files folder beside INSTALL.exe and UNINSTALL.exe.");
                using (SHA256 hash = SHA256.Create())
                using (FileStream stream = File.OpenRead(path)) {
                    // BitConverter yields uppercase hyphenated hex, so hyphens are stripped and
                    // case lowered to match the table's form.
                    string actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    if (actual != parts[0]) throw new Exception("Setup files have changed or are incomplete. Extract a fresh copy of the download.");
                }
            }
            // Verify mode ends here, before any script runs.
            if (verify) return 0;
            string powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
            ProcessStartInfo psi = new ProcessStartInfo(powerShell, "-NoProfile -STA -ExecutionPolicy Bypass -File \"" + Path.Combine(filesDir, "Setup-RenraRel.ps1") + (Uninstall ? "\" -Uninstall" : "\""));
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.WorkingDirectory = filesDir;
            using (Process process = Process.Start(psi)) {
                process.WaitForExit();
                // The script's exit code becomes the launcher's own.
                return process.ExitCode;
            }
        } catch (Exception ex) {
            // In verify mode failures stay silent and callers see only exit code 1.
            if (!verify) MessageBox.Show(ex.Message, "IC Tools Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
