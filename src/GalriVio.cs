/*
 * Installs or exports one X.509 certificate carried inside the executable as a manifest resource.
 * It can add the certificate to the Local Machine Trusted Publishers store or write it out as a
 * DER .cer file. Main picks the mode: with no arguments it opens a WinForms window whose two
 * buttons call CertificateManager, and with arguments it runs a /install or /download command that
 * calls the same methods and returns 0 or 1 as the exit code. CertificateManager returns store and
 * file outcomes as OperationResult values instead of throwing, and each caller shows or prints the
 * message and then records it through EventLogger. In both modes the certificate is loaded once
 * and shared by every later step, and nothing else runs when loading yields null.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace GalriVio
{
    // ═══════════════════════════════════════════════════════════════════════
    //  CertificateManager
    //  Loads the certificate embedded in this assembly as a manifest
    //  resource and installs or exports it.
    // ═══════════════════════════════════════════════════════════════════════
    internal static class CertificateManager
    {
        // Embedded resource name of the certificate
        private const string ResourceName = "GalriVio.certificate.cer";

        /// <summary>
        /// Loads the X509 certificate embedded in this assembly.
        /// Returns an X509Certificate2 on success, or null if the resource
        /// is missing or cannot be parsed as a valid certificate.
        /// </summary>
        public static X509Certificate2 LoadEmbeddedCertificate()
        {
            // Any failure, from a missing resource to bytes that do not parse as a certificate,
            // becomes null, so callers only need a null check.
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    // GetManifestResourceStream returns null when no resource has exactly this
                    // name, including its namespace prefix.
                    if (stream == null)
                        return null;

                    // The buffer is sized from the stream length, and the whole resource is
                    // requested in one read before being passed to the X509Certificate2
                    // constructor.
                    byte[] raw = new byte[stream.Length];
                    stream.Read(raw, 0, raw.Length);
                    return new X509Certificate2(raw);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true if the certificate (identified by thumbprint) is
        /// already present in Local Machine \ Trusted Publishers.
        /// </summary>
        public static bool IsAlreadyInstalled(X509Certificate2 cert)
        {
            // The lookup is by thumbprint in the machine-wide Trusted Publishers store, so a
            // certificate with the same subject but different bytes does not count as installed.
            // This method has no try/catch, so an exception from opening the store reaches the
            // caller.
            using (var store = new X509Store(
                StoreName.TrustedPublisher,
                StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly set to false means an expired or untrusted copy still counts as found.
                var found = store.Certificates.Find(
                    X509FindType.FindByThumbprint,
                    cert.Thumbprint,
                    validOnly: false);
                return found.Count > 0;
            }
        }

        /// <summary>
        /// Installs the certificate into
        /// Local Machine \ Trusted Publishers.
        /// </summary>
        public static OperationResult Install(X509Certificate2 cert)
        {
            try
            {
                using (var store = new X509Store(
                    StoreName.TrustedPublisher,
                    StoreLocation.LocalMachine))
                {
                    // Opening the LocalMachine store for ReadWrite needs rights to change machine
                    // certificate stores. Any exception from opening or adding is caught below and
                    // returned as a failed result.
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(cert);
                }
                return OperationResult.Ok("Certificate installed successfully to Local Machine \\ Trusted Publishers.");
            }
            catch (Exception ex)
            {
                // The exception text stays in the message, so the status line, the console output
                // and the event log all show the underlying reason.
                return OperationResult.Fail("Installation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Exports the certificate to the specified .cer path (DER/binary X.509).
        /// </summary>
        public static OperationResult SaveToFile(X509Certificate2 cert, string path)
        {
            try
            {
                // X509ContentType.Cert exports only the public certificate in DER form, with no
                // private key, which matches the .cer filter in the save dialog.
                byte[] certBytes = cert.Export(X509ContentType.Cert);
                // WriteAllBytes creates the file, or overwrites one that already exists at the
                // path.
                File.WriteAllBytes(path, certBytes);
                return OperationResult.Ok("Certificate saved to: " + path);
            }
            catch (Exception ex)
            {
                return OperationResult.Fail("Save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a suggested file name for the certificate export,
        /// derived from the certificate's Common Name (CN).
        /// </summary>
        public static string GetSuggestedFileName(X509Certificate2 cert)
        {
            // Subject is the distinguished name string, for example "CN=Example Signer, O=Example
            // Org".
            string subject = cert.Subject;
            int cnIndex = subject.IndexOf("CN=", StringComparison.OrdinalIgnoreCase);
            if (cnIndex >= 0)
            {
                // Skips the three characters of "CN=" and keeps the text up to the next comma.
                // With the example subject this gives "Example Signer", so the method returns
                // "Example Signer.cer". The search is case-insensitive and uses the first match,
                // and a subject with no CN falls back to the fixed default name.
                string after = subject.Substring(cnIndex + 3);
                int comma = after.IndexOf(',');
                if (comma >= 0) after = after.Substring(0, comma);
                return after.Trim() + ".cer";
            }
            return "certificate.cer";
        }
    }

    // ═══════════════════════════════════════════════════════════════════════
    //  EventLogger
    //  Records install/download/error events to the Windows Application
    //  Event Log under the source "cyc2027cert".
    // ═══════════════════════════════════════════════════════════════════════
    internal static class EventLogger
    {
        /// <summary>
        /// Events are written under this fixed source name in the Application log, and the two
        /// constants are passed together when the source is created.
        /// </summary>
        private const string Source = "cyc2027cert";
        private const string Log    = "Application";

        // ── Ensure the event source exists ───────────────────────────────
        private static void EnsureSourceExists()
        {
            try
            {
                // SourceExists and CreateEventSource usually need administrator rights. Failures
                // here are ignored, so the write that follows succeeds or fails on its own.
                if (!EventLog.SourceExists(Source))
                {
                    EventLog.CreateEventSource(Source, Log);
                }
            }
            catch
            {
                // If we can't create the source (e.g. no admin rights),
                // the subsequent write simply fails silently.
            }
        }

        // ── Public logging methods ────────────────────────────────────────
        public static void LogInstall(string thumbprint, string username)
        {
            // Event ID 100 marks an install, 101 an export and 200 an error, so event log filters
            // can tell the three apart.
            TryWrite(
                "Certificate installed to Local Machine\\Trusted Publishers. " +
                "Thumbprint: " + thumbprint + ". User: " + username,
                EventLogEntryType.Information,
                eventId: 100);
        }

        /// <summary>
        /// Called from both the GUI and silent mode after SaveToFile succeeds, with the path that
        /// was actually written.
        /// </summary>
        public static void LogDownload(string path, string username)
        {
            TryWrite(
                "Certificate exported for Group Policy deployment. " +
                "Path: " + path + ". User: " + username,
                EventLogEntryType.Information,
                eventId: 101);
        }

        /// <summary>
        /// Receives the OperationResult message, which already starts with "Installation failed:"
        /// or "Save failed:", or the silent-mode load failure text.
        /// </summary>
        public static void LogError(string message)
        {
            TryWrite(
                "Certificate operation failed: " + message,
                EventLogEntryType.Error,
                eventId: 200);
        }

        // ── Core write — tries Event Log, fails silently ────────────────
        private static void TryWrite(string message, EventLogEntryType type, int eventId)
        {
            try
            {
                // The source check runs on every write. A source created by an earlier elevated
                // run is reused, and a run without rights loses the entry without affecting the
                // caller.
                EnsureSourceExists();
                EventLog.WriteEntry(Source, message, type, eventId);
            }
            catch
            {
                // Absorb — logging should never crash the app
            }
        }
    }

    // ═══════════════════════════════════════════════════════════════════════
    //  MainForm  — the single WinForms window
    // ═══════════════════════════════════════════════════════════════════════
    public class MainForm : Form
    {
        // ── State ────────────────────────────────────────────────────────
        private X509Certificate2 _certificate;

        // ── Controls ─────────────────────────────────────────────────────
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// These controls are all created in InitializeComponent, and they must exist before
        /// LoadAndDisplayCertificate sets their text.
        /// </summary>
        private Label  lblHeader;
        private Panel  panelCert;
        private Label  lblSubject, lblIssuer, lblThumbprint, lblValidity;
        private Button btnInstall, btnDownload;
        private Panel  pnlDivider;
        private Panel  panelStatus;
        private Label  lblStatus;

        // ── Constructor ──────────────────────────────────────────────────
        public MainForm()
        {
            // The order matters: loading the certificate writes to the labels at once and may
            // disable the buttons, so the controls must be built first.
            InitializeComponent();
            LoadAndDisplayCertificate();
        }

        // ── Load the embedded cert and populate the UI ───────────────────
        private void LoadAndDisplayCertificate()
        {
            // Both button handlers use the certificate held here. When it is null both buttons are
            // disabled, so neither handler can run without a certificate.
            _certificate = CertificateManager.LoadEmbeddedCertificate();

            if (_certificate == null)
            {
                lblSubject.Text    = "Subject:     (unavailable)";
                lblIssuer.Text     = "Issuer:        (unavailable)";
                lblThumbprint.Text = "Thumbprint: (unavailable)";
                lblValidity.Text   = "Valid:           (unavailable)";
                SetStatus(
                    "ERROR: Failed to load the embedded certificate. This installer may be corrupt.",
                    success: false);
                btnInstall.Enabled  = false;
                btnDownload.Enabled = false;
                return;
            }

            lblSubject.Text    = "Subject:     " + _certificate.Subject;
            lblIssuer.Text     = "Issuer:        " + _certificate.Issuer;
            lblThumbprint.Text = "Thumbprint: " + _certificate.Thumbprint;
            // The two dates are shown as yyyy-MM-dd values joined by "to", for example "2025-01-01
            // to  2026-01-01". NotBefore and NotAfter are in local time.
            lblValidity.Text   = string.Format(
                "Valid:           {0:yyyy-MM-dd}  to  {1:yyyy-MM-dd}",
                _certificate.NotBefore,
                _certificate.NotAfter);

            // neutral takes priority over success, so this first message appears in the grey
            // system colour rather than green.
            SetStatus("Ready.", success: true, neutral: true);
        }

        // ── INSTALL button handler ────────────────────────────────────────
        private void btnInstall_Click(object sender, EventArgs e)
        {
            // If the thumbprint is already in the store, the user is asked first. The default
            // button is No (Button2), so pressing Enter cancels the reinstall.
            if (CertificateManager.IsAlreadyInstalled(_certificate))
            {
                DialogResult answer = MessageBox.Show(
                        "This certificate is already installed on this machine.\n\n" +
                        "Click Yes to reinstall it, or No to cancel.",
                    "Already Installed",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);

                if (answer != DialogResult.Yes) return;
            }

            OperationResult result = CertificateManager.Install(_certificate);

            if (result.Success)
            {
                EventLogger.LogInstall(_certificate.Thumbprint, Environment.UserName);
                SetStatus(result.Message + "\r\nYou may now close this window.",
                          success: true);
                // After a success both buttons are disabled, so the window does at most one
                // successful install. After a failure they stay enabled for another try.
                btnInstall.Enabled  = false;
                btnDownload.Enabled = false;
            }
            else
            {
                EventLogger.LogError(result.Message);
                SetStatus(result.Message, success: false);
            }
        }

        // ── DOWNLOAD button handler ───────────────────────────────────────
        private void btnDownload_Click(object sender, EventArgs e)
        {
            // The dialog is disposed at the end of the using block, and everything that reads
            // dlg.FileName happens inside it.
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title            = "Save Certificate File";
                dlg.Filter           = "Certificate Files (*.cer)|*.cer|All Files (*.*)|*.*";
                dlg.DefaultExt       = "cer";
                // The file name is pre-filled from the certificate's CN, and the dialog opens on
                // the current user's desktop.
                dlg.FileName         = CertificateManager.GetSuggestedFileName(_certificate);
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                // Cancelling or closing the dialog returns without writing a file, logging or
                // changing the status line.
                if (dlg.ShowDialog() != DialogResult.OK) return;

                OperationResult result = CertificateManager.SaveToFile(_certificate, dlg.FileName);

                if (result.Success)
                {
                    EventLogger.LogDownload(dlg.FileName, Environment.UserName);
                    SetStatus(result.Message, success: true);
                }
                else
                {
                    EventLogger.LogError(result.Message);
                    SetStatus(result.Message, success: false);
                }
            }
        }

        // ── Status bar helper ─────────────────────────────────────────────
        private void SetStatus(string message, bool success, bool neutral = false)
        {
            // Colour order: neutral comes first, then success gives dark green, and anything else
            // shows in firebrick red.
            lblStatus.Text = message;
            if (neutral)
                lblStatus.ForeColor = SystemColors.ControlDarkDark;
            else if (success)
                lblStatus.ForeColor = Color.FromArgb(0, 128, 0);   // dark green
            else
                lblStatus.ForeColor = Color.Firebrick;
        }

        // ── Dispose disposable designer controls ──────────────────────────
        protected override void Dispose(bool disposing)
        {
            // components is not assigned in this form, so the null check skips it. The controls
            // are disposed by the base class as children of the form.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        // ═════════════════════════════════════════════════════════════════
        //  InitializeComponent
        // ═════════════════════════════════════════════════════════════════
        private void InitializeComponent()
        {
            // ── Instantiate ───────────────────────────────────────────────
            this.lblHeader    = new Label();
            this.panelCert    = new Panel();
            this.lblSubject   = new Label();
            this.lblIssuer    = new Label();
            this.lblThumbprint= new Label();
            this.lblValidity  = new Label();
            this.btnInstall   = new Button();
            this.btnDownload  = new Button();
            this.pnlDivider  = new Panel();
            this.panelStatus  = new Panel();
            this.lblStatus    = new Label();

            this.panelCert.SuspendLayout();
            this.panelStatus.SuspendLayout();
            this.SuspendLayout();

            // ═══════════════════════════════════════════════════════
            //  Form
            // ═══════════════════════════════════════════════════════
            this.Text            = "Alririo Certificate Installer";
            this.ClientSize      = new Size(520, 340);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox     = false;
            this.StartPosition   = FormStartPosition.CenterScreen;
            this.Font            = new Font("Segoe UI", 9f);

            // ═══════════════════════════════════════════════════════
            //  Header label
            // ═══════════════════════════════════════════════════════
            this.lblHeader.Text      = "Alririo 2027 Cert Installer";
            this.lblHeader.Font      = new Font("Segoe UI", 13f, FontStyle.Bold);
            this.lblHeader.Location  = new Point(16, 16);
            this.lblHeader.Size      = new Size(488, 28);
            this.lblHeader.AutoSize  = false;

            // ═══════════════════════════════════════════════════════
            //  Certificate Details panel
            // ═══════════════════════════════════════════════════════
            this.panelCert.BorderStyle  = BorderStyle.FixedSingle;
            this.panelCert.BackColor    = SystemColors.ControlLight;
            this.panelCert.Location     = new Point(16, 54);
            this.panelCert.Size         = new Size(488, 108);
            this.panelCert.Padding      = new Padding(8);

            Font monoFont = new Font("Consolas", 8.5f);

            this.lblSubject.AutoSize    = false;
            this.lblSubject.Location    = new Point(8, 8);
            this.lblSubject.Size        = new Size(468, 18);
            this.lblSubject.Font        = monoFont;

            this.lblIssuer.AutoSize     = false;
            this.lblIssuer.Location     = new Point(8, 30);
            this.lblIssuer.Size         = new Size(468, 18);
            this.lblIssuer.Font         = monoFont;

            this.lblThumbprint.AutoSize = false;
            this.lblThumbprint.Location = new Point(8, 52);
            this.lblThumbprint.Size     = new Size(468, 18);
            this.lblThumbprint.Font     = monoFont;

            this.lblValidity.AutoSize   = false;
            this.lblValidity.Location   = new Point(8, 74);
            this.lblValidity.Size       = new Size(468, 18);
            this.lblValidity.Font       = monoFont;

            this.panelCert.Controls.Add(this.lblSubject);
            this.panelCert.Controls.Add(this.lblIssuer);
            this.panelCert.Controls.Add(this.lblThumbprint);
            this.panelCert.Controls.Add(this.lblValidity);

            // ═══════════════════════════════════════════════════════
            //  Buttons
            // ═══════════════════════════════════════════════════════
            this.btnInstall.Text     = "Install to This Machine";
            this.btnInstall.Location = new Point(16, 176);
            this.btnInstall.Size     = new Size(230, 38);
            this.btnInstall.Font     = new Font("Segoe UI", 9.5f);
            this.btnInstall.Click   += btnInstall_Click;

            this.btnDownload.Text     = "Download for Group Policy";
            this.btnDownload.Location = new Point(274, 176);
            this.btnDownload.Size     = new Size(230, 38);
            this.btnDownload.Font     = new Font("Segoe UI", 9.5f);
            this.btnDownload.Click   += btnDownload_Click;

            // ═══════════════════════════════════════════════════════
            //  Divider
            // ═══════════════════════════════════════════════════════
            this.pnlDivider.BackColor = SystemColors.ControlDark;
            this.pnlDivider.Location  = new Point(16, 228);
            this.pnlDivider.Size      = new Size(488, 1);

            // ═══════════════════════════════════════════════════════
            //  Status panel
            // ═══════════════════════════════════════════════════════
            this.panelStatus.Location = new Point(16, 236);
            this.panelStatus.Size     = new Size(488, 90);

            this.lblStatus.AutoSize   = false;
            this.lblStatus.Location   = new Point(0, 4);
            this.lblStatus.Size       = new Size(488, 82);
            this.lblStatus.Font       = new Font("Segoe UI", 9f);
            this.lblStatus.ForeColor  = SystemColors.ControlDarkDark;

            this.panelStatus.Controls.Add(this.lblStatus);

            // ═══════════════════════════════════════════════════════
            //  Add controls to form
            // ═══════════════════════════════════════════════════════
            this.Controls.Add(this.lblHeader);
            this.Controls.Add(this.panelCert);
            this.Controls.Add(this.btnInstall);
            this.Controls.Add(this.btnDownload);
            this.Controls.Add(this.pnlDivider);
            this.Controls.Add(this.panelStatus);

            this.panelCert.ResumeLayout(false);
            this.panelStatus.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }

    // ═══════════════════════════════════════════════════════════════════════
    //  OperationResult  — simple value object returned by CertificateManager
    // ═══════════════════════════════════════════════════════════════════════
    internal class OperationResult
    {
        /// <summary>
        /// Both properties are set only in the private constructor, so a result cannot change after
        /// Ok or Fail creates it.
        /// </summary>
        public bool    Success { get; private set; }
        public string  Message { get; private set; }

        private OperationResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        /// <summary>
        /// Ok and Fail are the only ways to create a result, which keeps Success and Message
        /// consistent with each other.
        /// </summary>
        public static OperationResult Ok(string message)
        {
            return new OperationResult(true, message);
        }

        public static OperationResult Fail(string message)
        {
            return new OperationResult(false, message);
        }
    }

    // ═══════════════════════════════════════════════════════════════════════
    //  Program  — entry point
    // ═══════════════════════════════════════════════════════════════════════
    internal static class Program
    {
        // AttachConsole lets a WinExe write to the parent cmd/PowerShell
        // console window so silent-mode output appears there.
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// -1 makes AttachConsole attach to the parent process's console, so silent-mode messages
        /// appear in the window that started the program.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;

        /// <summary>
        /// Windows Forms and its common dialogs need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // ── Silent / CLI mode ─────────────────────────────────────────
            if (args.Length > 0)
            {
                // Attach to the parent console so Console.WriteLine
                // still appears in whatever window launched us.
                AttachConsole(ATTACH_PARENT_PROCESS);
                // Any argument selects silent mode, even an unknown one, which prints usage and
                // exits with 1 instead of opening the window.
                return RunSilent(args);
            }

            // ── Normal GUI mode (no arguments) ────────────────────────────
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run blocks until the form closes. The GUI path always returns exit code 0, whatever
            // happened in the window.
            Application.Run(new MainForm());
            return 0;
        }

        // ── Silent dispatcher ─────────────────────────────────────────────
        private static int RunSilent(string[] args)
        {
            // The certificate is loaded before the command is checked, so an unreadable embedded
            // certificate returns 1 even for an unknown command.
            X509Certificate2 cert = CertificateManager.LoadEmbeddedCertificate();

            if (cert == null)
            {
                Console.Error.WriteLine(
                    "ERROR: Failed to load embedded certificate. The binary may be corrupt.");
                EventLogger.LogError("Silent mode: failed to load embedded certificate.");
                return 1;
            }

            // Commands match case-insensitively, so "/INSTALL" and "/install" behave the same.
            // Only args[0] is read, plus args[1] for /download, and any further arguments are
            // ignored.
            switch (args[0].ToLowerInvariant())
            {
                case "/install":
                    return SilentInstall(cert);

                case "/download":
                    // /download needs a destination path as its second argument. That path goes
                    // straight to SaveToFile, without the suggested name or default .cer extension
                    // the GUI adds.
                    if (args.Length < 2)
                    {
                        Console.Error.WriteLine(
                            "Usage: GalriVio.exe /download \"<destination path>\"");
                        return 1;
                    }
                    return SilentDownload(cert, args[1]);

                default:
                    Console.Error.WriteLine("Usage:");
                    Console.Error.WriteLine("  GalriVio.exe /install");
                    Console.Error.WriteLine("  GalriVio.exe /download \"<destination path>\"");
                    return 1;
            }
        }

        private static int SilentInstall(X509Certificate2 cert)
        {
            // Unlike the GUI, silent mode has no already-installed check or prompt and calls
            // Install directly.
            OperationResult result = CertificateManager.Install(cert);

            if (result.Success)
            {
                // Success text goes to standard output and errors go to standard error. The event
                // log entry is written after the console output.
                Console.WriteLine(result.Message);
                EventLogger.LogInstall(cert.Thumbprint, Environment.UserName);
                return 0;
            }
            else
            {
                Console.Error.WriteLine("ERROR: " + result.Message);
                EventLogger.LogError(result.Message);
                return 1;
            }
        }

        private static int SilentDownload(X509Certificate2 cert, string path)
        {
            OperationResult result = CertificateManager.SaveToFile(cert, path);

            if (result.Success)
            {
                // Follows the same pattern as SilentInstall, and the exit code of 0 or 1 tells
                // scripts whether the file was written.
                Console.WriteLine(result.Message);
                EventLogger.LogDownload(path, Environment.UserName);
                return 0;
            }
            else
            {
                Console.Error.WriteLine("ERROR: " + result.Message);
                EventLogger.LogError(result.Message);
                return 1;
            }
        }
    }
}
