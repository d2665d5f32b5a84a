/*
 * Runs the built FlowlineSetup.exe under mono, with XDG_DATA_HOME and HOME inside a temporary
 * folder. It then checks that the client was copied flat into the install folder and started from
 * there. The installed client inherits the setup's redirected output, so the browser's "page" line
 * for the start URL sets shown. The client is found through /proc and killed in finally, along
 * with the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FlowlineTests
{
    public sealed class SetupTests
    {
        [Fact]
        public void SetupInstallsTheClientFlatAndStartsItFromThere()
        {
            string folder = Path.Combine(Path.GetTempPath(), "flowline-setup-" + Guid.NewGuid().ToString("N"));
            // Under Mono, local application data follows XDG_DATA_HOME. This is where the
            // uninstall script's %LOCALAPPDATA%\Programs\Flowline lands.
            string installDir = Path.Combine(folder, "data", "Programs", "Flowline");
            string built = AppDomain.CurrentDomain.BaseDirectory;
            var setup = new ProcessStartInfo("mono", "\"" + Path.Combine(built, "FlowlineSetup.exe") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            setup.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(folder, "data");
            setup.EnvironmentVariables["HOME"] = Path.Combine(folder, "home");
            // The installed client inherits the setup's standard output, so its stand-in browser
            // reports the start page there.
            var shown = new ManualResetEventSlim();
            Process client = null;
            try
            {
                using (Process process = Process.Start(setup))
                {
                    process.OutputDataReceived += (sender, args) => { if (args.Data == "page https://production.example/?desktop=1") shown.Set(); };
                    process.BeginOutputReadLine();
                    bool exited = process.WaitForExit(30000);
                    // A setup that hangs is killed before the assert fails, so it does not outlive
                    // the test.
                    if (!exited) process.Kill();
                    Assert.True(exited);
                    // Under Mono another process's name is mono-sgen, so the client is found by its command line.
                    client = Process.GetProcesses().Single(running => CommandLine(running.Id).Contains(Path.Combine(installDir, "FlowlineDesktop.exe")));
                    Assert.True(shown.Wait(30000));
                }

                // Flat means every file sits directly in the install folder, with no subfolders.
                Assert.Empty(Directory.GetDirectories(installDir));
                Assert.Equal(File.ReadAllBytes(Path.Combine(built, "FlowlineDesktop.exe")), File.ReadAllBytes(Path.Combine(installDir, "FlowlineDesktop.exe")));
                Assert.True(File.Exists(Path.Combine(installDir, "FlowlineDesktop.exe.config")));
                string uninstall = File.ReadAllText(Path.Combine(installDir, "Uninstall.cmd"));
                Assert.Contains("rmdir /s /q \"%LOCALAPPDATA%\\Programs\\Flowline\"", uninstall);
                Assert.Contains("del \"%USERPROFILE%\\Desktop\\Flowline.lnk\"", uninstall);
                Assert.Contains("Start Menu\\Programs\\Flowline\\Flowline.lnk\"", uninstall);
                Assert.Contains("Start Menu\\Programs\\Flowline\\Uninstall Flowline.lnk\"", uninstall);
            }
            finally
            {
                client?.Kill();
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Reads /proc/&lt;id&gt;/cmdline, where arguments are separated by NUL bytes. Contains
        /// still finds the install path, which is one whole argument. A process that exits before
        /// the read gives an empty string.
        /// </summary>
        private static string CommandLine(int id)
        {
            try
            {
                return File.ReadAllText("/proc/" + id + "/cmdline");
            }
            catch (IOException)
            {
                return "";
            }
        }
    }
}
