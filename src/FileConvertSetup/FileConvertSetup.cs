/*
 * Unpacks a zip embedded as a resource into a folder, checks the unpacked files against a SHA-256
 * list shipped inside that zip, and then runs its Install.ps1 with Windows PowerShell. With the
 * arguments "--extract <dir>" it unpacks into that folder and stops after the check. Otherwise it
 * uses a new temp folder. Any exception ends in one handler that logs it, shows a message box and
 * returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal class FileConvertSetup
{
    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();

        try
        {
            string root = args.Length == 2 && args[0] == "--extract"
                ? Path.GetFullPath(args[1])
                : Path.Combine(Path.GetTempPath(), "FileConvertSetup_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // The trailing separator makes the prefix checks below strict: without it, root C:\a
            // would also accept C:\ab\x.
            string fileConvertRoot = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("FileConvertPayload.zip"))
            using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // GetFullPath resolves ".." segments, so an entry that climbs out of the root
                    // fails the StartsWith check.
                    string destination = Path.GetFullPath(Path.Combine(fileConvertRoot, entry.FullName));
                    if (!destination.StartsWith(fileConvertRoot, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid package path");
                    if (entry.Length > 250L * 1024L * 1024L) throw new Exception("Invalid package entry size");
                    // An entry with an empty Name is a directory entry, since its full name ends
                    // in a slash.
                    if (entry.Name == "") Directory.CreateDirectory(destination);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        // Overwrite is false, so a file that already exists, such as a duplicate
                        // entry, throws.
                        entry.ExtractToFile(destination, false);
                    }
                }
            }

            // Each line holds 64 hex characters, two separator characters, then a relative path
            // from index 66. The hash is compared in upper case with BitConverter's dashes
            // removed.
            foreach (string line in File.ReadAllLines(Path.Combine(fileConvertRoot, "payload.sha256"), Encoding.UTF8))
            {
                if (line.Length < 67) throw new Exception("Invalid package manifest");
                string file = Path.GetFullPath(Path.Combine(fileConvertRoot, line.Substring(66)));
                if (!file.StartsWith(fileConvertRoot, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid package manifest path");
                using (SHA256 hash = SHA256.Create())
                using (FileStream stream = File.OpenRead(file))
                    if (BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "") != line.Substring(0, 64).ToUpperInvariant()) throw new Exception("Package integrity check failed");
            }

            if (args.Length == 2 && args[0] == "--extract") return 0;
            string powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo(powerShell, "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(fileConvertRoot, "Install.ps1") + "\"");
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = fileConvertRoot;
            // The child PowerShell does not inherit the caller's module search path.
            startInfo.EnvironmentVariables.Remove("PSModulePath");
            using (Process process = Process.Start(startInfo))
            {
                // The script's exit code becomes this program's exit code.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception ex)
        {
            // Each failure overwrites the same log file in the temp folder.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "FileConvert-Setup-error.txt"), ex.ToString());
            MessageBox.Show("ติดตั้งไม่สำเร็จ\n" + ex.Message, "File Convert", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
