/*
 * Installs a desktop client for the current user: it stops any running copy, unpacks a zip
 * embedded as a manifest resource into a per-user folder, writes an uninstall batch script, adds
 * shortcuts and starts the client. Main runs these steps in order. CloseRunningClient comes first
 * so that the client's files can be overwritten. Any exception in Main is caught and shown in an
 * error message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

namespace FlowlineSetup
{
    internal static class Program
    {
        private const string DisplayName = "光普瑞生产流程";

        /// <summary>
        /// A single-threaded apartment suits both the WinForms message box and the COM shell object
        /// used in CreateShortcuts.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                CloseRunningClient();

                var installDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs",
                    "Flowline");
                // This does nothing if the folder already exists, so a reinstall writes over the
                // earlier files in place and leaves alone any file that is not in the archive.
                Directory.CreateDirectory(installDir);

                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Flowline.Payload.zip"))
                {
                    if (stream == null) throw new Exception("安装包缺少应用文件");
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            // An entry with an empty Name is a directory entry whose full name
                            // ends in a slash, so it has no file content to write.
                            if (string.IsNullOrEmpty(entry.Name)) continue;
                            // Only top-level entries are accepted. For example, "bin/app.dll" has
                            // Name "app.dll", the two names differ, and the install stops. Entries
                            // processed before that one stay written.
                            if (!string.Equals(entry.FullName, entry.Name, StringComparison.Ordinal))
                                throw new InvalidDataException("安装包文件路径无效");
                            using (var input = entry.Open())
                            using (var output = new FileStream(Path.Combine(installDir, entry.Name), FileMode.Create))
                            {
                                input.CopyTo(output);
                            }
                        }
                    }
                }

                var uninstallCmd = Path.Combine(installDir, "Uninstall.cmd");
                // The paths in this script must match the folder and shortcut names used in Main
                // and CreateShortcuts. The final rmdir also deletes the script itself, once the script
                // has left the install folder, its working directory from the shortcut.
                File.WriteAllText(uninstallCmd,
                    "@echo off\r\n" +
                    "taskkill /f /im FlowlineDesktop.exe >nul 2>&1\r\n" +
                    "del \"%USERPROFILE%\\Desktop\\Flowline.lnk\" >nul 2>&1\r\n" +
                    "del \"%APPDATA%\\Microsoft\\Windows\\Start Menu\\Programs\\Flowline\\Flowline.lnk\" >nul 2>&1\r\n" +
                    "del \"%APPDATA%\\Microsoft\\Windows\\Start Menu\\Programs\\Flowline\\Uninstall Flowline.lnk\" >nul 2>&1\r\n" +
                    "cd /d \"%LOCALAPPDATA%\"\r\n" +
                    "rmdir /s /q \"%LOCALAPPDATA%\\Programs\\Flowline\" >nul 2>&1\r\n" +
                    "exit /b 0\r\n");

                var exe = Path.Combine(installDir, "FlowlineDesktop.exe");
                CreateShortcuts(exe, installDir, uninstallCmd);

                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = installDir, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Files already extracted and the uninstall script stay on disk when a later step
                // throws.
                MessageBox.Show("安装失败：\n\n" + ex.Message, DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void CloseRunningClient()
        {
            // The name is matched without the ".exe" extension.
            foreach (var process in Process.GetProcessesByName("FlowlineDesktop"))
            {
                try
                {
                    process.Kill();
                    // Each process gets at most three seconds to exit. Errors such as access
                    // denied or a process that has already exited are ignored, so a survivor can
                    // make the later file writes fail.
                    process.WaitForExit(3000);
                }
                catch { }
            }
        }

        private static void CreateShortcuts(string executablePath, string workingDirectory, string uninstallPath)
        {
            Type shellType = null;
            try { shellType = Type.GetTypeFromProgID("WScript.Shell"); } catch (NotImplementedException) { }
            // Without WScript.Shell, or without COM at all (Mono throws NotImplementedException),
            // shortcuts are skipped silently and the client still launches.
            if (shellType == null) return;
            dynamic shell = Activator.CreateInstance(shellType);

            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The client executable also supplies the icon for all three shortcuts, including the
            // uninstall one whose target is a .cmd file.
            CreateShortcut(shell, Path.Combine(desktop, "Flowline.lnk"), executablePath, workingDirectory, executablePath);

            var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            var groupDir = Path.Combine(programs, "Flowline");
            // SpecialFolder.Programs is the per-user Start Menu folder, which matches the
            // %APPDATA% paths that the uninstall script deletes.
            Directory.CreateDirectory(groupDir);
            CreateShortcut(shell, Path.Combine(groupDir, "Flowline.lnk"), executablePath, workingDirectory, executablePath);
            CreateShortcut(shell, Path.Combine(groupDir, "Uninstall Flowline.lnk"), uninstallPath, workingDirectory, executablePath);
        }

        /// <summary>
        /// The shell object is late-bound through dynamic, so a misspelled property here surfaces
        /// only at run time.
        /// </summary>
        private static void CreateShortcut(dynamic shell, string shortcutPath, string targetPath, string workingDirectory, string iconPath)
        {
            var shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = workingDirectory;
            shortcut.IconLocation = iconPath;
            shortcut.Save();
        }
    }
}
