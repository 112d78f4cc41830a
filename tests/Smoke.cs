/*
 * Starts ReportingPlus.exe under mono in a new temp folder and checks its exit code. It also
 * builds the host's main form from a config file written to disk. Run supplies the binary folder,
 * the per-test folder and the process launch, and the Smoke tests use them. The second test
 * changes the process-wide current directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ReportingPlus.Tests
{
    /// <summary>
    /// Runs ReportingPlus.exe under mono as its users start it; folders made per test.
    /// </summary>
    static class Run
    {
        internal static string Bin { get { return Path.GetDirectoryName(typeof(Run).Assembly.Location); } }

        internal static string NewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call makes its own
            // folder under rp-tests.
            string folder = Path.Combine(Path.GetTempPath(), "rp-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static int ReportingPlus(string folder, out string output, params string[] args)
        {
            var info = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
            // Each argument is wrapped in quotes so that a path with spaces stays one argument.
            info.Arguments = "\"" + Path.Combine(Bin, "ReportingPlus.exe") + "\"";
            foreach (string a in args)
                info.Arguments += " \"" + a + "\"";
            using (Process p = Process.Start(info))
            {
                // The output string holds all of stdout, followed by all of stderr.
                output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }

    public class Smoke
    {
        [Fact]
        public void ReportingPlusWithoutArgumentsExitsZero()
        {
            string output;
            Assert.Equal(0, Run.ReportingPlus(Run.NewFolder(), out output));
        }

        [Fact]
        public void HostMainFormFromConfigFile()
        {
            string folder = Run.NewFolder();
            foreach (string sub in new[] { "Solutions", "Documents", "Scheduler" })
                Directory.CreateDirectory(Path.Combine(folder, sub));
            // This sets the working directory for the whole test process, not just for this test.
            Environment.CurrentDirectory = folder;
            File.WriteAllText(Path.Combine(folder, "ReportingPlusHost.config"), "<configuration>\n<applicationSettings>\n<AppName>Test</AppName>\n<Connection Type=\"5\" Server=\"\" />\n<Parameters />\n</applicationSettings>\n</configuration>");
            var config = new ReportingPlusHost.AppConfig(Path.Combine(folder, "ReportingPlusHost.exe"), true);
            Assert.True(config.IsConfigOK);
            using (var form = new ReportingPlusHost.MainForm(config, new ReportingPlusHost.AppCommandLineParam()))
            {
                // The expected title ends with "Test", which is the AppName value from the config
                // written above.
                Assert.Equal("reporting plus Viewer Test", form.Text);
                // The Type="5" attribute in the config surfaces here as ConnectionType 5.
                Assert.Equal(5, config.Connection.ConnectionType);
            }
        }
    }
}
