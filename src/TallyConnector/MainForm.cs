/*
 * Runs a tray-resident Windows Forms connector between an accounting server, which takes XML over
 * HTTP at settings.TallyUrl, and a JSON backend at settings.BackendUrl. Settings, including the
 * device token, load from a per-user DPAPI-encrypted file before the controls are built. Pairing
 * exchanges a six-character PIN for that token. Once paired, two UI timers drive the work. Every 5
 * seconds the poll lists open companies, sends a heartbeat, pushes pending voucher XML jobs and
 * reports each result, and on every third such pass it reconciles voucher numbers. Every minute,
 * the ledger masters of each open company are uploaded through the one shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TallyConnector
{
    /// <summary>
    /// All state lives in this one form. Timer ticks, button handlers and their await continuations
    /// run on the UI thread, so fields are touched without locks, but the two timer passes can
    /// interleave at any await.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Replaced wholesale by LoadSettings and changed by Save, Pair and Unpair. Each request
        /// reads the URLs and token from here at call time.
        /// </summary>
        private Settings settings = new Settings();
        /// <summary>
        /// Gate for both timer ticks and the manual master sync. It is set from whether a non-empty
        /// token was loaded or a pair call succeeded, and cleared by Unpair.
        /// </summary>
        private bool isPaired = false;
        private readonly HashSet<int> unreportedJobIds = new HashSet<int>(); // in Tally, result not yet taken by DorvoTec
        /// <summary>
        /// One client serves both servers. The backend callers overwrite its default Authorization
        /// header just before their requests, so a token change reaches the next call without
        /// rebuilding the client.
        /// </summary>
        private HttpClient httpClient;
        /// <summary>
        /// Sits beside the executable, unlike the settings.json that LoadSettings migrates from the
        /// current working directory.
        /// </summary>
        private string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.dat");

        // Polling timers
        private System.Windows.Forms.Timer pollingTimer;
        /// <summary>
        /// Both timers run on the UI thread. Each tick handler stops its own timer and restarts it
        /// in finally, so a slow pass delays the next tick rather than overlapping it.
        /// </summary>
        private System.Windows.Forms.Timer ledgerSyncTimer;

        // Tray Icon
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;

        // Paper & Ink Color Palette
        private readonly Color BrandDark = Color.FromArgb(15, 23, 42);
        private readonly Color BrandAmber = Color.FromArgb(217, 119, 6);
        private readonly Color BrandAmberLight = Color.FromArgb(254, 243, 199);
        private readonly Color BrandAmberDark = Color.FromArgb(180, 83, 9);
        private readonly Color BrandBg = Color.FromArgb(248, 250, 252);
        private readonly Color BrandCardBg = Color.White;
        private readonly Color BrandBorder = Color.FromArgb(226, 232, 240);
        private readonly Color BrandTextDark = Color.FromArgb(15, 23, 42);
        private readonly Color BrandTextMuted = Color.FromArgb(100, 116, 139);
        private readonly Color BrandSuccess = Color.FromArgb(22, 101, 52);
        private readonly Color BrandSuccessBg = Color.FromArgb(220, 252, 231);
        private readonly Color BrandError = Color.FromArgb(185, 28, 28);
        private readonly Color BrandErrorBg = Color.FromArgb(254, 226, 226);
        private readonly Color BrandConsoleBg = Color.FromArgb(9, 13, 22);

        // UI Controls
        private Label lblWebStatus;
        private Label lblTallyStatus;
        private Label lblPairStatus;
        private TextBox txtBackendUrl;
        private TextBox txtTallyUrl;
        private TextBox txtPairingCode;
        private Button btnPair;
        private Button btnUnpair;
        private Button btnSave;
        private Button btnTestTally;
        private Button btnSyncLedgers;
        private TextBox txtLogs;
        /// <summary>
        /// Static and never reset, this counts calls to ReconcileVouchersWithTally so that only
        /// every third call does any work.
        /// </summary>
        private static int reconcileCounter = 0;

        /// <summary>
        /// Order matters here. The client must exist before any request, and settings must load
        /// before InitializeComponent fills the URL boxes from them. UpdatePairStateUI also needs
        /// the controls that InitializeComponent creates.
        /// </summary>
        public MainForm()
        {
            httpClient = new HttpClient();
            LoadSettings();
            InitializeComponent();

            pollingTimer = new System.Windows.Forms.Timer();
            pollingTimer.Interval = 5000; // 5 seconds
            pollingTimer.Tick += PollingTimer_Tick;

            ledgerSyncTimer = new System.Windows.Forms.Timer();
            ledgerSyncTimer.Interval = 60000; // 1 minute
            ledgerSyncTimer.Tick += LedgerSyncTimer_Tick;

            UpdatePairStateUI();

            // Start background sync timers; each tick does nothing until the device is paired
            pollingTimer.Start();
            // Both timers start even when unpaired. Each tick checks isPaired first, so a later
            // successful pairing takes effect without restarting them.
            ledgerSyncTimer.Start();

            LogMessage("⚡ DorvoTec Tally Connector initialized.");
            LogMessage($"🔗 DorvoTec Backend: {settings.BackendUrl}");
            LogMessage($"💻 Tally Prime Server: {settings.TallyUrl}");
            if (isPaired)
            {
                LogMessage("🟢 Device is paired. Starting automatic sync loop...");
            }
            else
            {
                LogMessage("⚪ Device not paired. Enter the 6-digit pairing PIN from your DorvoTec web dashboard.");
            }

            // Initial check of system status badges
            RunInitialCheckAsync();
        }

        private void InitializeComponent()
        {
            this.Text = "DorvoTec — Tally Prime & ERP 9 Automated Connector";
            this.Size = new Size(720, 780);
            this.MinimumSize = new Size(680, 740);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = BrandBg;
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular);

            // Load Custom Icon if available
            try
            {
                var iconFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
                if (File.Exists(iconFile))
                {
                    this.Icon = new Icon(iconFile);
                }
            }
            catch { }

            // 1. Header Panel (Dark Navy)
            var headerPanel = new Panel { Dock = DockStyle.Top, Height = 82, BackColor = BrandDark };

            var accentStrip = new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Color.FromArgb(245, 158, 11) };
            headerPanel.Controls.Add(accentStrip);

            // Draw Custom Logo Avatar
            var logoAvatar = new Panel { Left = 20, Top = 14, Width = 44, Height = 44, BackColor = Color.FromArgb(30, 41, 59) };
            logoAvatar.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var brushAmber = new SolidBrush(Color.FromArgb(245, 158, 11)))
                {
                    e.Graphics.FillEllipse(brushAmber, 4, 4, 36, 36);
                }
                using (var fontLetter = new Font("Segoe UI", 16, FontStyle.Bold))
                using (var brushDark = new SolidBrush(BrandDark))
                {
                    var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    e.Graphics.DrawString("A", fontLetter, brushDark, new RectangleF(0, 0, 44, 44), sf);
                }
            };
            headerPanel.Controls.Add(logoAvatar);

            var lblLogo = new Label
            {
                Text = "DORVOTEC",
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                ForeColor = Color.White,
                Left = 74,
                Top = 14,
                AutoSize = true
            };

            var subTitle = new Label
            {
                Text = "TALLY CONNECTOR",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(245, 158, 11),
                Left = 176,
                Top = 18,
                AutoSize = true
            };

            var lblSub = new Label
            {
                Text = "Automated Daybook Vouchers, Bank Reconciliation & Ledger Master Sync",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                Left = 74,
                Top = 38,
                AutoSize = true
            };

            var lblVersion = new Label
            {
                Text = "v1.0.0 · Live Engine",
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(245, 158, 11),
                BackColor = Color.FromArgb(41, 37, 36),
                Padding = new Padding(6, 2, 6, 2),
                Left = 570,
                Top = 24,
                AutoSize = true
            };

            headerPanel.Controls.Add(lblLogo);
            headerPanel.Controls.Add(subTitle);
            headerPanel.Controls.Add(lblSub);
            headerPanel.Controls.Add(lblVersion);
            this.Controls.Add(headerPanel);

            // 2. System Check Status Panel (Indigo-style clean card)
            var statusGroup = new GroupBox
            {
                Text = "  System & Connection Health  ",
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                ForeColor = BrandTextDark,
                Left = 20,
                Top = 94,
                Width = 664,
                Height = 92,
                BackColor = BrandCardBg
            };

            lblWebStatus = new Label
            {
                Text = "● DorvoTec Web: Checking...",
                Font = new Font("Segoe UI", 9.0f, FontStyle.Regular),
                ForeColor = BrandTextMuted,
                Left = 18,
                Top = 26,
                Width = 300
            };

            lblTallyStatus = new Label
            {
                Text = "● Tally Prime: Checking...",
                Font = new Font("Segoe UI", 9.0f, FontStyle.Regular),
                ForeColor = BrandTextMuted,
                Left = 18,
                Top = 56,
                Width = 300
            };

            lblPairStatus = new Label
            {
                Text = "● Device Link: Checking...",
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                ForeColor = BrandTextMuted,
                Left = 340,
                Top = 26,
                Width = 300
            };

            statusGroup.Controls.Add(lblWebStatus);
            statusGroup.Controls.Add(lblTallyStatus);
            statusGroup.Controls.Add(lblPairStatus);
            this.Controls.Add(statusGroup);

            // 3. Connection & Pairing Controls Panel
            var configGroup = new GroupBox
            {
                Text = "  Connector Configuration & Pairing  ",
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                ForeColor = BrandTextDark,
                Left = 20,
                Top = 196,
                Width = 664,
                Height = 205,
                BackColor = BrandCardBg
            };

            // Backend URL row
            var lblBackend = new Label
            {
                Text = "Backend URL:",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = BrandTextDark,
                Left = 18,
                Top = 28,
                Width = 100
            };

            txtBackendUrl = new TextBox
            {
                Text = settings.BackendUrl,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Regular),
                Left = 124,
                Top = 25,
                Width = 340
            };

            var btnLocalBackend = new Button
            {
                Text = "Local (8000)",
                Font = new Font("Segoe UI", 8.0f, FontStyle.Bold),
                Left = 472,
                Top = 24,
                Width = 88,
                Height = 26,
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = BrandTextDark,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnLocalBackend.FlatAppearance.BorderColor = BrandBorder;
            btnLocalBackend.Click += (s, e) => {
                txtBackendUrl.Text = "http://127.0.0.1:8000/api/v1/connector";
            };

            var btnLiveBackend = new Button
            {
                Text = "Cloud",
                Font = new Font("Segoe UI", 8.0f, FontStyle.Bold),
                Left = 566,
                Top = 24,
                Width = 78,
                Height = 26,
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = BrandTextDark,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnLiveBackend.FlatAppearance.BorderColor = BrandBorder;
            btnLiveBackend.Click += (s, e) => {
                txtBackendUrl.Text = "https://dorvotec.example/api/v1/connector";
            };

            // Tally URL row
            var lblTally = new Label
            {
                Text = "Tally URL:",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = BrandTextDark,
                Left = 18,
                Top = 64,
                Width = 100
            };

            txtTallyUrl = new TextBox
            {
                Text = settings.TallyUrl,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Regular),
                Left = 124,
                Top = 61,
                Width = 340
            };

            btnSave = new Button
            {
                Text = "Save URLs",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Left = 472,
                Top = 60,
                Width = 172,
                Height = 27,
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = BrandTextDark,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnSave.FlatAppearance.BorderColor = BrandBorder;
            btnSave.Click += (s, e) => {
                settings.BackendUrl = txtBackendUrl.Text.Trim().TrimEnd('/');
                settings.TallyUrl = txtTallyUrl.Text.Trim().TrimEnd('/');
                SaveSettings();
                LogMessage("Configuration URLs updated and saved.");
                MessageBox.Show("Configuration saved successfully!", "DorvoTec Settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            // Pair row
            var lblPairing = new Label
            {
                Text = "Pairing PIN:",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = BrandTextDark,
                Left = 18,
                Top = 108,
                Width = 100
            };

            txtPairingCode = new TextBox
            {
                Font = new Font("Segoe UI", 13.0f, FontStyle.Bold),
                MaxLength = 6,
                TextAlign = HorizontalAlignment.Center,
                Left = 124,
                Top = 101,
                Width = 130
            };

            btnPair = new Button
            {
                Text = "Pair Device",
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                Left = 264,
                Top = 100,
                Width = 115,
                Height = 32,
                BackColor = BrandAmber,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnPair.FlatAppearance.BorderSize = 0;
            btnPair.Click += BtnPair_Click;

            btnUnpair = new Button
            {
                Text = "Unpair",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                Left = 388,
                Top = 100,
                Width = 76,
                Height = 32,
                BackColor = BrandErrorBg,
                ForeColor = BrandError,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnUnpair.FlatAppearance.BorderColor = Color.FromArgb(252, 165, 165);
            btnUnpair.Click += (s, e) => {
                if (MessageBox.Show("Are you sure you want to unpair this PC from your DorvoTec account?", "Confirm Unpair", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    settings.DeviceToken = "";
                    SaveSettings();
                    isPaired = false;
                    UpdatePairStateUI();
                    LogMessage("Device unpaired from DorvoTec.");
                }
            };

            // Test Tally row
            btnTestTally = new Button
            {
                Text = "⚡ Test Tally Connection",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Left = 18,
                Top = 150,
                Width = 180,
                Height = 34,
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = BrandTextDark,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnTestTally.FlatAppearance.BorderColor = BrandBorder;
            btnTestTally.Click += async (s, e) => {
                btnTestTally.Enabled = false;
                btnTestTally.Text = "Testing...";
                try
                {
                    var active = await GetActiveCompaniesFromTally(true);
                    if (active.Count > 0)
                    {
                        LogMessage($"✅ Tally Prime is ONLINE! Active Company: {string.Join(", ", active)}");
                        MessageBox.Show($"Connected to Tally Prime!\n\nOpen Company: {string.Join(", ", active)}", "Tally Connected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        LogMessage("⚠️ Tally responded on port 9000, but no open company was detected.");
                        MessageBox.Show("Tally Prime responded on port 9000, but no company is currently open.", "No Open Company", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                catch (Exception ex)
                {
                    LogMessage($"❌ Tally connection failed: {ex.Message}");
                    MessageBox.Show($"Could not connect to Tally Prime on {settings.TallyUrl}.\n\nEnsure Tally Prime is running with HTTP server enabled on port 9000.\n\nError: {ex.Message}", "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    btnTestTally.Enabled = true;
                    btnTestTally.Text = "⚡ Test Tally Connection";
                }
            };

            // Sync Masters row
            btnSyncLedgers = new Button
            {
                Text = "🔄 Sync Masters Now",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Left = 208,
                Top = 150,
                Width = 165,
                Height = 34,
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = BrandTextDark,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnSyncLedgers.FlatAppearance.BorderColor = BrandBorder;
            btnSyncLedgers.Click += async (s, e) => {
                if (!isPaired)
                {
                    MessageBox.Show("Please pair this device with DorvoTec first.", "Not Paired", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                btnSyncLedgers.Enabled = false;
                btnSyncLedgers.Text = "Syncing...";
                LogMessage("Triggering manual master ledger sync...");
                try
                {
                    var active = await GetActiveCompaniesFromTally(true);
                    foreach (var c in active)
                    {
                        await SyncLedgersToBackend(c);
                    }
                    LogMessage("✅ Manual master ledger sync completed.");
                }
                catch (Exception ex)
                {
                    LogMessage($"❌ Manual master ledger sync failed: {ex.Message}");
                }
                finally
                {
                    btnSyncLedgers.Enabled = true;
                    btnSyncLedgers.Text = "🔄 Sync Masters Now";
                }
            };

            // Hide to Tray button
            var btnMinimize = new Button
            {
                Text = "Minimize to Tray",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                Left = 504,
                Top = 150,
                Width = 140,
                Height = 34,
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = BrandTextMuted,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnMinimize.FlatAppearance.BorderColor = BrandBorder;
            btnMinimize.Click += (s, e) => {
                this.Hide();
                trayIcon.ShowBalloonTip(2000, "DorvoTec Tally Connector", "Running silently in background. Double-click tray icon to open.", ToolTipIcon.Info);
            };

            configGroup.Controls.Add(lblBackend);
            configGroup.Controls.Add(txtBackendUrl);
            configGroup.Controls.Add(btnLocalBackend);
            configGroup.Controls.Add(btnLiveBackend);

            configGroup.Controls.Add(lblTally);
            configGroup.Controls.Add(txtTallyUrl);
            configGroup.Controls.Add(btnSave);

            configGroup.Controls.Add(lblPairing);
            configGroup.Controls.Add(txtPairingCode);
            configGroup.Controls.Add(btnPair);
            configGroup.Controls.Add(btnUnpair);
            configGroup.Controls.Add(btnTestTally);
            configGroup.Controls.Add(btnSyncLedgers);
            configGroup.Controls.Add(btnMinimize);

            this.Controls.Add(configGroup);

            // 4. Sync Console Panel
            var logGroup = new GroupBox
            {
                Text = "  Real-time Activity & Sync Stream  ",
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                ForeColor = BrandTextDark,
                Left = 20,
                Top = 412,
                Width = 664,
                Height = 300,
                BackColor = BrandCardBg
            };

            txtLogs = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                BackColor = BrandConsoleBg,
                ForeColor = Color.FromArgb(226, 232, 240),
                Font = new Font("Consolas", 9.0f, FontStyle.Regular),
                Left = 16,
                Top = 26,
                Width = 632,
                Height = 228,
                BorderStyle = BorderStyle.None
            };

            var btnClearLogs = new Button
            {
                Text = "Clear Console",
                Font = new Font("Segoe UI", 8.0f, FontStyle.Regular),
                Left = 16,
                Top = 260,
                Width = 100,
                Height = 26,
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = BrandTextDark,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnClearLogs.FlatAppearance.BorderColor = BrandBorder;
            btnClearLogs.Click += (s, e) => { txtLogs.Clear(); };

            var btnCopyLogs = new Button
            {
                Text = "Copy Logs",
                Font = new Font("Segoe UI", 8.0f, FontStyle.Regular),
                Left = 124,
                Top = 260,
                Width = 90,
                Height = 26,
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = BrandTextDark,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnCopyLogs.FlatAppearance.BorderColor = BrandBorder;
            btnCopyLogs.Click += (s, e) => {
                if (!string.IsNullOrEmpty(txtLogs.Text))
                {
                    Clipboard.SetText(txtLogs.Text);
                    MessageBox.Show("Logs copied to clipboard.", "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            logGroup.Controls.Add(txtLogs);
            logGroup.Controls.Add(btnClearLogs);
            logGroup.Controls.Add(btnCopyLogs);
            this.Controls.Add(logGroup);

            // Initialize Tray Icon
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Open DorvoTec Connector", null, (s, e) => { ShowMainWindow(); });
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Exit", null, (s, e) => {
                trayIcon.Visible = false;
                Application.Exit();
            });

            Icon trayIconFile = SystemIcons.Application;
            try
            {
                var candidate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
                if (File.Exists(candidate))
                {
                    trayIconFile = new Icon(candidate);
                }
            }
            catch { }

            trayIcon = new NotifyIcon
            {
                Icon = trayIconFile,
                ContextMenuStrip = trayMenu,
                Visible = true,
                Text = "DorvoTec Tally Connector"
            };
            trayIcon.DoubleClick += (s, e) => { ShowMainWindow(); };

            this.FormClosing += (s, e) => {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    this.Hide();
                    trayIcon.ShowBalloonTip(2000, "DorvoTec Tally Connector", "Minimized to system tray. Double-click icon to re-open.", ToolTipIcon.Info);
                }
            };
        }

        /// <summary>
        /// Restores from the tray or a minimized state. Show alone would leave a minimized window
        /// minimized.
        /// </summary>
        private void ShowMainWindow()
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
            this.BringToFront();
            this.Activate();
        }

        /// <summary>
        /// Callable from any thread. Off the UI thread the append is queued with BeginInvoke, so
        /// the caller never waits for it.
        /// </summary>
        private void LogMessage(string message)
        {
            // Returns silently before the console box exists or after it is disposed.
            if (txtLogs == null || txtLogs.IsDisposed) return;

            // The timestamp is taken at call time, not when a queued append finally runs.
            string logLine = $"[{DateTime.Now:HH:mm:ss}] {message}";
            if (txtLogs.InvokeRequired)
            {
                txtLogs.BeginInvoke(new Action(() => {
                    txtLogs.AppendText(logLine + Environment.NewLine);
                }));
            }
            else
            {
                txtLogs.AppendText(logLine + Environment.NewLine);
            }
        }

        /// <summary>
        /// Re-posts itself to the UI thread when needed, then mirrors isPaired. Paired shows Unpair
        /// and locks the PIN box and Pair button; unpaired does the opposite.
        /// </summary>
        private void UpdatePairStateUI()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(UpdatePairStateUI));
                return;
            }

            if (isPaired)
            {
                lblPairStatus.Text = "● Device Link: 🟢 Paired & Ready";
                lblPairStatus.ForeColor = BrandSuccess;
                btnUnpair.Visible = true;
                btnPair.Enabled = false;
                txtPairingCode.Enabled = false;
            }
            else
            {
                lblPairStatus.Text = "● Device Link: ⚪ Not Paired";
                lblPairStatus.ForeColor = BrandTextMuted;
                btnUnpair.Visible = false;
                btnPair.Enabled = true;
                txtPairingCode.Enabled = true;
            }
        }

        /// <summary>
        /// Validates the PIN, copies the typed URLs into settings, and posts the PIN with device
        /// details to {BackendUrl}/pair. Only a 2xx reply stores the returned token, saves settings
        /// and sets isPaired.
        /// </summary>
        private async void BtnPair_Click(object sender, EventArgs e)
        {
            string code = txtPairingCode.Text.Trim();
            // With MaxLength 6 on the box, this length check means exactly six characters are
            // required. The characters themselves are not checked for digits.
            if (string.IsNullOrWhiteSpace(code) || code.Length < 6)
            {
                MessageBox.Show("Please enter a valid 6-digit pairing code from your DorvoTec dashboard.", "Invalid PIN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // These URL edits are written to disk only when pairing succeeds and SaveSettings
            // runs. On failure they stay in memory for the session.
            settings.BackendUrl = txtBackendUrl.Text.Trim().TrimEnd('/');
            settings.TallyUrl = txtTallyUrl.Text.Trim().TrimEnd('/');

            btnPair.Enabled = false;
            btnPair.Text = "Pairing...";
            LogMessage($"Attempting to pair with {settings.BackendUrl} using PIN ******...");

            try
            {
                var payloadObj = new
                {
                    code = code,
                    device_name = settings.DeviceName,
                    machine_guid = settings.MachineGuid,
                    connector_version = "1.0.0"
                };

                var content = new StringContent(JsonConvert.SerializeObject(payloadObj), Encoding.UTF8, "application/json");
                var response = await httpClient.PostAsync($"{settings.BackendUrl}/pair", content);

                if (response.IsSuccessStatusCode)
                {
                    string respStr = await response.Content.ReadAsStringAsync();
                    JObject respObj = JObject.Parse(respStr);
                    // A reply without a device_token field yields an empty string here.
                    settings.DeviceToken = respObj["device_token"]?.ToString() ?? "";

                    SaveSettings();
                    isPaired = true;
                    UpdatePairStateUI();

                    LogMessage("🎉 Device successfully paired with DorvoTec!");
                    MessageBox.Show("Device successfully paired with DorvoTec!", "DorvoTec Connected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    txtPairingCode.Clear();
                }
                else
                {
                    LogMessage($"❌ Pairing failed (HTTP {(int)response.StatusCode}). PIN may be expired or invalid.");
                    MessageBox.Show("Invalid or expired pairing PIN. Please generate a fresh code in your DorvoTec dashboard.", "Pairing Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Network error while pairing: {ex.Message}");
                MessageBox.Show($"Could not connect to {settings.BackendUrl}.\n\nError: {ex.Message}", "Network Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnPair.Enabled = true;
                btnPair.Text = "Pair Device";
            }
        }

        /// <summary>
        /// Fills the status badges once at startup, whether or not the device is paired. The
        /// constructor does not await it; the poll loop refreshes the badges on every paired tick.
        /// </summary>
        private async Task RunInitialCheckAsync()
        {
            try
            {
                var activeCompanies = await GetActiveCompaniesFromTally();
                UpdateStatusBadges(true, activeCompanies);
            }
            catch
            {
                UpdateStatusBadges(false, new List<string>());
            }
        }

        /// <summary>
        /// Marshals to the UI thread, then sets the web badge from webConnected and the company
        /// badge from the first listed name only. That name is cut to 22 characters plus "...", so
        /// a 30-character name shows as 25 characters.
        /// </summary>
        private void UpdateStatusBadges(bool webConnected, List<string> activeCompanies)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => UpdateStatusBadges(webConnected, activeCompanies)));
                return;
            }

            if (webConnected)
            {
                lblWebStatus.Text = "● DorvoTec Web: 🟢 Connected";
                lblWebStatus.ForeColor = BrandSuccess;
            }
            else
            {
                lblWebStatus.Text = "● DorvoTec Web: 🔴 Unreachable";
                lblWebStatus.ForeColor = BrandError;
            }

            if (activeCompanies != null && activeCompanies.Count > 0)
            {
                string firstCo = activeCompanies[0];
                if (firstCo.Length > 22) firstCo = firstCo.Substring(0, 22) + "...";
                lblTallyStatus.Text = $"● Tally Prime: 🟢 Online ({firstCo})";
                lblTallyStatus.ForeColor = BrandSuccess;
            }
            else
            {
                lblTallyStatus.Text = "● Tally Prime: ⚪ Disconnected / No Company";
                lblTallyStatus.ForeColor = BrandTextMuted;
            }
        }

        /// <summary>
        /// Each paired pass runs in order: list open companies, send the heartbeat with "running"
        /// or "stopped", then refresh the badges. Only when at least one company is open does it
        /// push pending vouchers and then call the reconcile step.
        /// </summary>
        private async void PollingTimer_Tick(object sender, EventArgs e)
        {
            // Returning before Stop leaves the timer running, so an unpaired form just keeps
            // checking every 5 seconds.
            if (!isPaired) return;

            // Stopped while awaiting so the timer cannot start a second pass over the same jobs.
            // The finally block restarts it even after an error.
            pollingTimer.Stop();
            try
            {
                var activeCompanies = await GetActiveCompaniesFromTally();
                string tallyStatus = activeCompanies.Count > 0 ? "running" : "stopped";

                bool webConnected = await SendHeartbeat(tallyStatus, activeCompanies);
                UpdateStatusBadges(webConnected, activeCompanies);

                if (tallyStatus == "running")
                {
                    await ProcessPendingVouchers(activeCompanies);
                    await ReconcileVouchersWithTally();
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping the pass, such as a malformed jobs reply, marks both
                // badges down and is logged instead of crashing the handler.
                UpdateStatusBadges(false, new List<string>());
                LogMessage($"Polling loop error: {ex.Message}");
            }
            finally
            {
                pollingTimer.Start();
            }
        }

        // throwOnError: let the caller see that Tally could not be reached, instead of an empty list.
        private async Task<List<string>> GetActiveCompaniesFromTally(bool throwOnError = false)
        {
            // Names come from each COMPANY element's NAME child, skipping empty ones and
            // duplicates. A non-2xx reply returns the empty list even when throwOnError is set.
            var companies = new List<string>();
            try
            {
                // Export request for a collection of Company objects returning only their Name,
                // posted as the raw request body.
                string payload = @"<ENVELOPE>
                    <HEADER>
                        <VERSION>1</VERSION>
                        <TALLYREQUEST>Export</TALLYREQUEST>
                        <TYPE>Collection</TYPE>
                        <ID>List of Companies</ID>
                    </HEADER>
                    <BODY>
                        <DESC>
                            <TDL>
                                <TDLMESSAGE>
                                    <COLLECTION NAME=""List of Companies"">
                                        <TYPE>Company</TYPE>
                                        <NATIVEMETHOD>Name</NATIVEMETHOD>
                                    </COLLECTION>
                                </TDLMESSAGE>
                            </TDL>
                        </DESC>
                    </BODY>
                </ENVELOPE>";

                var content = new StringContent(payload, Encoding.UTF8, "application/xml");
                var response = await httpClient.PostAsync(settings.TallyUrl, content);

                if (response.IsSuccessStatusCode)
                {
                    string respStr = await response.Content.ReadAsStringAsync();
                    try
                    {
                        XDocument doc = XDocument.Parse(respStr);
                        var companyNodes = doc.Descendants("COMPANY");
                        foreach (var node in companyNodes)
                        {
                            string name = node.Element("NAME")?.Value ?? "";
                            if (!string.IsNullOrEmpty(name) && !companies.Contains(name))
                            {
                                companies.Add(name);
                            }
                        }
                    }
                    catch
                    {
                        // Fallback parsing if XML parsing fails because of invalid character escaping in Tally response
                        if (respStr.Contains("<ENVELOPE>") || respStr.Contains("RESPONSE"))
                        {
                            // Reached when the body can't be parsed as XML but still looks like an
                            // envelope or response. One fixed name is added so the count is
                            // non-zero and callers treat the server as running.
                            companies.Add("DorvoTec Workspace Company");
                        }
                    }
                }
            }
            catch when (!throwOnError) { }
            // With throwOnError false, the exception filter swallows any failure, and whatever was
            // collected so far, usually nothing, is returned.
            return companies;
        }

        /// <summary>
        /// Returns whether the backend answered 2xx. Any exception, including a timeout, becomes
        /// false, which the poll shows on the web badge.
        /// </summary>
        private async Task<bool> SendHeartbeat(string tallyStatus, List<string> activeCompanies)
        {
            try
            {
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", settings.DeviceToken);
                var payloadObj = new
                {
                    tally_status = tallyStatus,
                    active_companies = activeCompanies
                };
                var content = new StringContent(JsonConvert.SerializeObject(payloadObj), Encoding.UTF8, "application/json");
                var response = await httpClient.PostAsync($"{settings.BackendUrl}/heartbeat", content);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fetches queued jobs from /pending-vouchers, posts each job's XML as-is to TallyUrl,
        /// classifies the reply, and reports completed or failed with at most one error string to
        /// /voucher-status. A non-2xx fetch returns quietly. A JSON parse error or a failure while
        /// reporting propagates to the poll's catch and ends the batch.
        /// </summary>
        private async Task ProcessPendingVouchers(List<string> activeCompanies)
        {
            // The company list is used only inside the error message for the
            // masters-without-voucher case.
            if (activeCompanies == null) activeCompanies = new List<string>();

            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", settings.DeviceToken);
            var response = await httpClient.GetAsync($"{settings.BackendUrl}/pending-vouchers");

            if (!response.IsSuccessStatusCode) return;

            string respStr = await response.Content.ReadAsStringAsync();
            JObject respObj = JObject.Parse(respStr);
            var jobsArray = respObj["jobs"] as JArray;

            if (jobsArray != null && jobsArray.Count > 0)
            {
                LogMessage($"📥 Found {jobsArray.Count} pending voucher push job(s) from DorvoTec...");

                foreach (var job in jobsArray)
                {
                    // A job without job_id is handled as id 0. A job with no xml_payload is
                    // skipped and not reported at all.
                    int jobId = job["job_id"]?.Value<int>() ?? 0;
                    string xmlPayload = job["xml_payload"]?.Value<string>() ?? "";

                    if (string.IsNullOrEmpty(xmlPayload)) continue;

                    var xmlContent = new StringContent(xmlPayload, Encoding.UTF8, "application/xml");

                    string jobStatus = "failed";
                    string jobErrorMessage = "";

                    // A job that was pushed but whose report did not get through is not sent to
                    // the server again; it is re-reported as completed with no errors. For
                    // example, job 42 is pushed, but the status post gets a 503, so 42 stays in
                    // unreportedJobIds. On the next poll the backend lists 42 again and only the
                    // report is retried.
                    if (unreportedJobIds.Contains(jobId)) jobStatus = "completed";
                    else try
                    {
                        var tallyResponse = await httpClient.PostAsync(settings.TallyUrl, xmlContent);
                        string resultStr = await tallyResponse.Content.ReadAsStringAsync();

                        if (tallyResponse.IsSuccessStatusCode)
                        {
                            // Each counter stays 0 when its tag is absent, and only the first
                            // match of each tag is read.
                            int created = 0, altered = 0, errors = 0, exceptions = 0, vchId = 0;
                            var mCreated = System.Text.RegularExpressions.Regex.Match(resultStr, @"<CREATED>(\d+)</CREATED>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (mCreated.Success) int.TryParse(mCreated.Groups[1].Value, out created);
                            var mAltered = System.Text.RegularExpressions.Regex.Match(resultStr, @"<ALTERED>(\d+)</ALTERED>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (mAltered.Success) int.TryParse(mAltered.Groups[1].Value, out altered);
                            var mErrors = System.Text.RegularExpressions.Regex.Match(resultStr, @"<ERRORS>(\d+)</ERRORS>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (mErrors.Success) int.TryParse(mErrors.Groups[1].Value, out errors);
                            var mExceptions = System.Text.RegularExpressions.Regex.Match(resultStr, @"<EXCEPTIONS>(\d+)</EXCEPTIONS>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (mExceptions.Success) int.TryParse(mExceptions.Groups[1].Value, out exceptions);
                            var mVchId = System.Text.RegularExpressions.Regex.Match(resultStr, @"<(?:LASTVCHID|LASTCREATEDVCHID|LASTALTEREDVCHID)>(\d+)</(?:LASTVCHID|LASTCREATEDVCHID|LASTALTEREDVCHID)>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (mVchId.Success) int.TryParse(mVchId.Groups[1].Value, out vchId);

                            // Success needs zero errors, zero exceptions and a positive voucher
                            // id. For example, CREATED 1, ERRORS 0, EXCEPTIONS 0 and LASTVCHID 245
                            // complete the job with VchID 245.
                            if (exceptions == 0 && errors == 0 && vchId > 0)
                            {
                                jobStatus = "completed";
                                jobErrorMessage = "";
                                LogMessage($"✅ Voucher Job #{jobId} successfully pushed to Tally (VchID: {vchId})!");
                            }
                            else if (exceptions == 0 && errors == 0 && vchId == 0 && (created > 0 || altered > 0))
                            {
                                // Reached with, for example, CREATED 1 and LASTVCHID 0: something
                                // was created or altered, but no voucher id came back, so the job
                                // fails.
                                jobStatus = "failed";
                                jobErrorMessage = $"Masters updated but voucher not saved (LASTVCHID=0). Check financial year and company '{string.Join(",", activeCompanies)}'.";
                                LogMessage($"⚠️ Job #{jobId}: {jobErrorMessage}");
                            }
                            else
                            {
                                // Any other reply, such as ERRORS 1, fails. The texts inside
                                // LINEERROR, ERROR, FATALERROR or PROBLEM tags are gathered
                                // without duplicates and joined with "; ", and a fixed message is
                                // used when none are found.
                                jobStatus = "failed";
                                var lineErrors = new List<string>();
                                var errorMatches = System.Text.RegularExpressions.Regex.Matches(resultStr, @"<(?:LINEERROR|ERROR|FATALERROR|PROBLEM)>(.*?)</(?:LINEERROR|ERROR|FATALERROR|PROBLEM)>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                foreach (System.Text.RegularExpressions.Match m in errorMatches)
                                {
                                    string errText = m.Groups[1].Value.Trim();
                                    if (!string.IsNullOrEmpty(errText) && !lineErrors.Contains(errText))
                                    {
                                        lineErrors.Add(errText);
                                    }
                                }
                                
                                jobErrorMessage = lineErrors.Count > 0 ? string.Join("; ", lineErrors) : "Tally rejected voucher.";
                                LogMessage($"❌ Job #{jobId} failed: {jobErrorMessage}");
                            }
                        }
                        else
                        {
                            // A non-2xx HTTP reply from the accounting server fails the job with
                            // its numeric status and reason phrase.
                            jobStatus = "failed";
                            jobErrorMessage = $"Tally Server HTTP Error {(int)tallyResponse.StatusCode}: {tallyResponse.ReasonPhrase}";
                            LogMessage($"❌ Job #{jobId}: {jobErrorMessage}");
                        }
                    }
                    catch (Exception tallyEx)
                    {
                        // A network failure or timeout while posting the voucher also fails the
                        // job, and that failure is still reported below.
                        jobStatus = "failed";
                        jobErrorMessage = $"Cannot connect to Tally Prime on {settings.TallyUrl} ({tallyEx.Message}).";
                        LogMessage($"❌ Job #{jobId}: {jobErrorMessage}");
                    }

                    // Post result back to DorvoTec
                    var statusUpdatePayload = new
                    {
                        job_id = jobId,
                        status = jobStatus,
                        errors = string.IsNullOrWhiteSpace(jobErrorMessage) ? new string[] { } : new string[] { jobErrorMessage }
                    };

                    var statusContent = new StringContent(JsonConvert.SerializeObject(statusUpdatePayload), Encoding.UTF8, "application/json");
                    // The id is marked before posting, so if the post throws or returns non-2xx
                    // the id remains and the next poll only re-reports it. A 2xx removes it.
                    // Failed jobs are never added, so a failed job listed again is pushed again.
                    if (jobStatus == "completed") unreportedJobIds.Add(jobId);
                    var statusResponse = await httpClient.PostAsync($"{settings.BackendUrl}/voucher-status", statusContent);
                    if (statusResponse.IsSuccessStatusCode) unreportedJobIds.Remove(jobId);
                    else LogMessage($"❌ Job #{jobId}: DorvoTec did not take the result (HTTP {(int)statusResponse.StatusCode}); it is reported again on the next poll.");
                }
            }
        }

        /// <summary>
        /// Every minute while paired, uploads ledger masters for each open company in turn. An
        /// unreachable server yields no companies and therefore no uploads.
        /// </summary>
        private async void LedgerSyncTimer_Tick(object sender, EventArgs e)
        {
            if (!isPaired) return;

            // Same stop-and-restart pattern as the poll timer, so two ledger passes never overlap
            // each other.
            ledgerSyncTimer.Stop();
            try
            {
                var activeCompanies = await GetActiveCompaniesFromTally();
                foreach (var comp in activeCompanies)
                {
                    await SyncLedgersToBackend(comp);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Ledger sync error: {ex.Message}");
            }
            finally
            {
                ledgerSyncTimer.Start();
            }
        }

        /// <summary>
        /// Exports the ledgers of one company, chosen through SVCURRENTCOMPANY, with name, parent
        /// and GUID, and posts them as JSON to /sync-ledgers. Nothing is sent when the reply is
        /// non-2xx, not parseable XML, or holds no named ledgers. Errors are logged rather than
        /// thrown, so one company's failure does not stop the caller's loop over the others.
        /// </summary>
        private async Task SyncLedgersToBackend(string companyName)
        {
            try
            {
                // The company name is XML-escaped before being spliced in, so "A & B" goes out as
                // "A &amp; B".
                string payload = @"<ENVELOPE>
                    <HEADER>
                        <VERSION>1</VERSION>
                        <TALLYREQUEST>Export</TALLYREQUEST>
                        <TYPE>Collection</TYPE>
                        <ID>List of Ledgers</ID>
                    </HEADER>
                    <BODY>
                        <DESC>
                            <STATICVARIABLES>
                                <SVCURRENTCOMPANY>" + System.Security.SecurityElement.Escape(companyName) + @"</SVCURRENTCOMPANY>
                            </STATICVARIABLES>
                            <TDL>
                                <TDLMESSAGE>
                                    <COLLECTION NAME=""List of Ledgers"">
                                        <TYPE>Ledger</TYPE>
                                        <NATIVEMETHOD>Name</NATIVEMETHOD>
                                        <NATIVEMETHOD>Parent</NATIVEMETHOD>
                                        <NATIVEMETHOD>Guid</NATIVEMETHOD>
                                    </COLLECTION>
                                </TDLMESSAGE>
                            </TDL>
                        </DESC>
                    </BODY>
                </ENVELOPE>";

                var content = new StringContent(payload, Encoding.UTF8, "application/xml");
                var response = await httpClient.PostAsync(settings.TallyUrl, content);

                if (response.IsSuccessStatusCode)
                {
                    string xmlResp = await response.Content.ReadAsStringAsync();
                    var ledgerList = new List<object>();

                    try
                    {
                        var doc = XDocument.Parse(xmlResp);
                        var ledgerNodes = doc.Descendants("LEDGER");
                        foreach (var node in ledgerNodes)
                        {
                            string name = node.Element("NAME")?.Value ?? "";
                            string parent = node.Element("PARENT")?.Value ?? "";
                            string guid = node.Element("GUID")?.Value ?? "";

                            // Ledgers without a name are dropped, while a missing parent or GUID
                            // becomes an empty string.
                            if (!string.IsNullOrEmpty(name))
                            {
                                ledgerList.Add(new { name = name, parent = parent, guid = guid });
                            }
                        }
                    }
                    catch { }

                    if (ledgerList.Count > 0)
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", settings.DeviceToken);
                        var syncPayload = new
                        {
                            company_name = companyName,
                            ledgers = ledgerList
                        };

                        var syncContent = new StringContent(JsonConvert.SerializeObject(syncPayload), Encoding.UTF8, "application/json");
                        await httpClient.PostAsync($"{settings.BackendUrl}/sync-ledgers", syncContent);
                        LogMessage($"🔄 Synced {ledgerList.Count} master ledgers for company '{companyName}'.");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Could not sync ledgers for {companyName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Does work only on every third call (counter values 3, 6, 9 and so on). It exports every
        /// voucher's number and reference, folds them into one case-insensitive set, and posts that
        /// list to /reconcile-vouchers. Any failure, including unparseable XML, returns silently
        /// without posting.
        /// </summary>
        private async Task ReconcileVouchersWithTally()
        {
            reconcileCounter++;
            // The poll calls this only while a company is open, so with the 5-second interval it
            // runs roughly every 15 seconds plus the time each pass takes.
            if (reconcileCounter % 3 != 0) return;
            try
            {
                string payload = @"<ENVELOPE>
                    <HEADER>
                        <VERSION>1</VERSION>
                        <TALLYREQUEST>Export</TALLYREQUEST>
                        <TYPE>Collection</TYPE>
                        <ID>AllVchNumbersCollection</ID>
                    </HEADER>
                    <BODY>
                        <DESC>
                            <STATICVARIABLES>
                                <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
                            </STATICVARIABLES>
                            <TDL>
                                <TDLMESSAGE>
                                    <COLLECTION NAME=""AllVchNumbersCollection"">
                                        <TYPE>Voucher</TYPE>
                                        <NATIVEMETHOD>VOUCHERNUMBER</NATIVEMETHOD>
                                        <NATIVEMETHOD>REFERENCE</NATIVEMETHOD>
                                    </COLLECTION>
                                </TDLMESSAGE>
                            </TDL>
                        </DESC>
                    </BODY>
                </ENVELOPE>";

                var content = new StringContent(payload, Encoding.UTF8, "application/xml");
                var response = await httpClient.PostAsync(settings.TallyUrl, content);

                if (response.IsSuccessStatusCode)
                {
                    string xmlResp = await response.Content.ReadAsStringAsync();
                    // OrdinalIgnoreCase means "INV-7" and "inv-7" count once, and voucher numbers
                    // and references share the same set.
                    HashSet<string> foundVouchers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        var doc = XDocument.Parse(xmlResp);
                        var voucherNodes = doc.Descendants("VOUCHER");
                        foreach (var node in voucherNodes)
                        {
                            string vNo = node.Element("VOUCHERNUMBER")?.Value?.Trim() ?? "";
                            string vRef = node.Element("REFERENCE")?.Value?.Trim() ?? "";
                            if (!string.IsNullOrEmpty(vNo)) foundVouchers.Add(vNo);
                            if (!string.IsNullOrEmpty(vRef)) foundVouchers.Add(vRef);
                        }
                    }
                    catch { return; }

                    // The header is set again here because the other timer's pass may have awaited
                    // in between.
                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", settings.DeviceToken);
                    var recPayload = new { active_vouchers = foundVouchers.ToList() };
                    var recContent = new StringContent(JsonConvert.SerializeObject(recPayload), Encoding.UTF8, "application/json");
                    await httpClient.PostAsync($"{settings.BackendUrl}/reconcile-vouchers", recContent);
                }
            }
            catch { }
        }

        /// <summary>
        /// Handles three cases. A settings.json in the working directory with no encrypted file is
        /// migrated. An existing encrypted file is decrypted with the current Windows user's DPAPI
        /// key. With neither, defaults are created and written out. In each case isPaired follows
        /// whether a token is present.
        /// </summary>
        private void LoadSettings()
        {
            // If migration throws, the empty catch falls through to the checks below, which then
            // load whatever file exists at settingsPath or create defaults.
            if (File.Exists("settings.json") && !File.Exists(settingsPath))
            {
                try
                {
                    string oldJson = File.ReadAllText("settings.json");
                    settings = JsonConvert.DeserializeObject<Settings>(oldJson) ?? new Settings();
                    // Saved in encrypted form before the plain file is deleted, so an interruption
                    // between the two leaves the encrypted copy to load next time.
                    SaveSettings();
                    File.Delete("settings.json");
                    isPaired = !string.IsNullOrEmpty(settings.DeviceToken);
                    return;
                }
                catch { }
            }

            if (File.Exists(settingsPath))
            {
                try
                {
                    byte[] encrypted = File.ReadAllBytes(settingsPath);
                    // Only the same Windows user can unprotect this. Another user or a corrupted
                    // file throws, and the catch falls back to defaults in memory without
                    // overwriting the file.
                    byte[] decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                    string json = Encoding.UTF8.GetString(decrypted);
                    settings = JsonConvert.DeserializeObject<Settings>(json) ?? new Settings();
                    isPaired = !string.IsNullOrEmpty(settings.DeviceToken);
                }
                catch
                {
                    settings = new Settings();
                    isPaired = false;
                }
            }
            else
            {
                settings = new Settings();
                isPaired = false;
                // Writing defaults right away means the next start takes the decrypt path instead
                // of this one.
                SaveSettings();
            }
        }

        /// <summary>
        /// Serializes settings as indented JSON, protects the bytes with DPAPI for the current user
        /// and overwrites settingsPath. Serialization, protection and I/O errors propagate to the
        /// caller.
        /// </summary>
        private void SaveSettings()
        {
            string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            byte[] encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(settingsPath, encrypted);
        }
    }
}
