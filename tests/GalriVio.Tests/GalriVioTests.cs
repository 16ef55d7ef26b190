/*
 * Tests GalriVio in two ways: as a separate process started under mono, and in-process through
 * CertificateManager and MainForm. Command-line tests quote each argument and start GalriVio.exe.
 * They can send its event log to a file-based folder through MONO_EVENTLOG_TYPE, then check the
 * exit code, stderr, the written files and the logged entries. Each test that touches Local
 * Machine Trusted Publishers first asserts that the embedded certificate is absent and removes it
 * again in a finally block. This leaves the store as it was found, and the assembly-level setting
 * keeps such tests from overlapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xunit;

// Every test that touches Local Machine \ Trusted Publishers runs alone.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalriVio.Tests
{
    public class GalriVioTests
    {
        /// <summary>
        /// The test output folder serves as the working directory for GalriVio.exe and as the base
        /// for the data certificates.
        /// </summary>
        private static readonly string OutputDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Loaded once for the class; every test compares subjects and thumbprints against this
        /// certificate.
        /// </summary>
        private static readonly X509Certificate2 Embedded = CertificateManager.LoadEmbeddedCertificate();

        // ── Helpers ───────────────────────────────────────────────────────
        private class Run
        {
            public int ExitCode;
            public string StdErr;
        }

        // Runs the built GalriVio.exe with mono, as a user does.
        private static Run RunGalriVio(string eventLogFolder, params string[] args)
        {
            var start = new ProcessStartInfo("mono")
            {
                Arguments = "GalriVio.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")),
                WorkingDirectory = OutputDir,
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            // A null folder leaves the event log setting inherited; only tests that inspect logged
            // entries pass a folder.
            if (eventLogFolder != null)
                start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLogFolder;
            using (Process process = Process.Start(start))
            {
                // Stderr is read to the end before WaitForExit, so a child that fills the pipe
                // buffer cannot block both processes.
                var run = new Run { StdErr = process.StandardError.ReadToEnd() };
                process.WaitForExit();
                run.ExitCode = process.ExitCode;
                return run;
            }
        }

        private static string NewTempFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test gets its own unique
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // The texts of the file-based event log's entries, from MONO_EVENTLOG_TYPE=local:<folder>.
        private static string[] LoggedEntries(string eventLogFolder)
        {
            // The file-based log keeps each entry as a .log file under a folder named after the
            // log. If nothing was logged, that folder is absent and GetFiles throws.
            return Directory.GetFiles(Path.Combine(eventLogFolder, "Application"), "*.log")
                .Select(File.ReadAllText).ToArray();
        }

        private static void RemoveFromMachineStore(X509Certificate2 cert)
        {
            using (var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(cert);
            }
        }

        private static Control[] AllControls(Control parent)
        {
            // Flattens depth-first, with each child followed by its descendants; the parent itself
            // is not included.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c))).ToArray();
        }

        // ── Command line ──────────────────────────────────────────────────
        [Fact]
        public void Download_WritesTheEmbeddedCertificate_AndLogsEvent101()
        {
            string folder = NewTempFolder();
            string path = Path.Combine(folder, "out.cer");

            Run run = RunGalriVio(Path.Combine(folder, "log"), "/download", path);

            Assert.Equal(0, run.ExitCode);
            // The written file must hold the same certificate, which is checked by comparing
            // thumbprints.
            Assert.Equal(Embedded.Thumbprint, new X509Certificate2(File.ReadAllBytes(path)).Thumbprint);
            Assert.Contains(LoggedEntries(Path.Combine(folder, "log")),
                e => e.Contains("InstanceID: 101") && e.Contains("Source: cyc2027cert"));
        }

        [Fact]
        public void Install_PutsTheCertificateIntoTheMachineStore()
        {
            // Precondition: if the certificate were already installed, the assertion after install
            // would prove nothing.
            Assert.False(CertificateManager.IsAlreadyInstalled(Embedded));
            try
            {
                Run run = RunGalriVio(null, "/install");

                Assert.Equal(0, run.ExitCode);
                Assert.True(CertificateManager.IsAlreadyInstalled(Embedded));
            }
            finally
            {
                RemoveFromMachineStore(Embedded);
            }
        }

        /// <summary>
        /// "/download" with no path is treated as a bad argument, just like an unknown switch.
        /// </summary>
        [Theory]
        [InlineData("/unknown")]
        [InlineData("/download")]
        public void BadArguments_PrintUsage_AndExit1(string argument)
        {
            Run run = RunGalriVio(null, argument);

            Assert.Equal(1, run.ExitCode);
            Assert.StartsWith("Usage:", run.StdErr);
        }

        [Fact]
        public void SaveToAMissingFolder_FailsInTheManager_AndTheCommandLine()
        {
            string folder = NewTempFolder();
            // The "missing" subfolder is never created, so any attempt to save into it must fail.
            string path = Path.Combine(folder, "missing", "out.cer");

            OperationResult result = CertificateManager.SaveToFile(Embedded, path);
            Run run = RunGalriVio(Path.Combine(folder, "log"), "/download", path);

            Assert.False(result.Success);
            Assert.StartsWith("Save failed: ", result.Message);
            Assert.Equal(1, run.ExitCode);
            Assert.StartsWith("ERROR: Save failed: ", run.StdErr);
            // A failed save is logged as event 200, while a successful download is logged as 101.
            Assert.Contains(LoggedEntries(Path.Combine(folder, "log")), e => e.Contains("InstanceID: 200"));
        }

        // ── Window ────────────────────────────────────────────────────────
        [Fact]
        public void Window_ShowsTheCertificate_AndInstallDisablesBothButtons()
        {
            Assert.False(CertificateManager.IsAlreadyInstalled(Embedded));
            using (var form = new MainForm())
            {
                form.Show();
                Control[] controls = AllControls(form);
                Button install = controls.OfType<Button>().Single(b => b.Text == "Install to This Machine");
                // EndsWith is used because the labels put text before the subject and the
                // thumbprint.
                Assert.Contains(controls, c => c.Text.EndsWith(Embedded.Subject));
                Assert.Contains(controls, c => c.Text.EndsWith(Embedded.Thumbprint));
                Assert.Contains(controls, c => c.Text == "Ready.");

                try
                {
                    // PerformClick runs the click handler synchronously. The controls array was
                    // captured before the click, so the buttons checked are those present at Show.
                    install.PerformClick();

                    Assert.True(CertificateManager.IsAlreadyInstalled(Embedded));
                    Assert.All(controls.OfType<Button>(), b => Assert.False(b.Enabled));
                }
                finally
                {
                    RemoveFromMachineStore(Embedded);
                }
            }
        }

        // ── Rules the jobs rest on ────────────────────────────────────────
        [Theory]
        [InlineData(null, "Alririo 2027 Code Signing.cer")]   // CN followed by a comma
        [InlineData("cn-last.cer", "Example Root.cer")]      // CN at the end of the subject
        [InlineData("no-cn.cer", "certificate.cer")]         // no CN at all
        public void SuggestedFileName_ComesFromTheCommonName(string certFile, string expected)
        {
            // The null row uses the embedded certificate; the other rows load files from the data
            // folder under the output directory.
            X509Certificate2 cert = certFile == null
                ? Embedded
                : new X509Certificate2(Path.Combine(OutputDir, "data", certFile));

            Assert.Equal(expected, CertificateManager.GetSuggestedFileName(cert));
        }

        [Fact]
        public void IsAlreadyInstalled_TurnsTrueOnlyAfterInstall()
        {
            Assert.False(CertificateManager.IsAlreadyInstalled(Embedded));
            try
            {
                // Install is called in-process here, unlike the command-line test, and must report
                // success before the store is checked.
                Assert.True(CertificateManager.Install(Embedded).Success);
                Assert.True(CertificateManager.IsAlreadyInstalled(Embedded));
            }
            finally
            {
                RemoveFromMachineStore(Embedded);
            }
        }
    }
}
