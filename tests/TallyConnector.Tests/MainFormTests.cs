/*
 * xUnit tests that drive MainForm through its own controls and private members, against a
 * TallyStub and a BackendStub on free loopback ports, and check what the form shows, logs and
 * saves and what the stubs received. Every form runs on the one static STA thread fed by Runs, so
 * a test must open a form with Start or OpenForm before it uses Ui, Field, Click or any other
 * helper, since they all go through form. Clicks are posted with BeginInvoke, and the message
 * boxes they raise are answered with CloseDialog, so a test never blocks on a modal dialog.
 * Private fields and timer handlers are reached by reflection under their exact names. Dispose
 * ends each form's message loop so that the next test's form can run.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Stubs;
using TallyConnector;
using Xunit;

namespace TallyConnector.Tests
{
    // Each test runs a MainForm as Program does, with a message loop on an STA thread, against the stand-ins on
    // free ports. Mono's Windows Forms posts async continuations to the first UI thread, so all tests share one;
    // each test's forms are disposed after it, and an error they leave is printed instead of stopping the loop.
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// settings.dat sits beside the test assembly, while settings.json is written relative to
        /// the current directory; SavedSettings reads the first back through ProtectedData.
        /// </summary>
        static readonly string SettingsDat = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.dat");
        /// <summary>
        /// Each queued action blocks in Application.Run until its form's loop ends, so a later
        /// test's form cannot start until Dispose has ended the earlier loop.
        /// </summary>
        static readonly BlockingCollection<Action> Runs = new BlockingCollection<Action>();
        TallyStub tally;
        BackendStub backend;
        MainForm form;
        /// <summary>
        /// Recreated by every OpenForm and set only after that form's loop has returned and its
        /// open forms are disposed.
        /// </summary>
        ManualResetEventSlim ended;

        /// <summary>
        /// Runs once per test class; the thread is a background thread, so it does not keep the
        /// test process alive, and it is STA because Windows Forms needs that apartment.
        /// </summary>
        static MainFormTests()
        {
            var ui = new Thread(() =>
            {
                Application.ThreadException += (s, e) => Console.WriteLine(e.Exception);
                foreach (var run in Runs.GetConsumingEnumerable()) run();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so deleting both files here gives every test
        /// the form's default settings; File.Delete does nothing when a file is absent.
        /// </summary>
        public MainFormTests()
        {
            File.Delete(SettingsDat);
            File.Delete("settings.json");
        }

        public void Dispose()
        {
            // ExitThread is posted to the form's thread so that it runs inside its loop; the
            // queued action then disposes the forms and sets ended, which is waited for for up to
            // 10 s.
            if (!ended.IsSet && form != null) form.BeginInvoke(new Action(Application.ExitThread));
            Assert.True(ended.Wait(10000));
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port; the listener is stopped before
        /// the port is returned, so a stub can then listen on it.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The tests below expect importing this file to add a ledger named Demo Customer and a
        /// voucher numbered RCT-1001.
        /// </summary>
        static readonly string ExampleVoucher = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example-voucher.xml"));
        /// <summary>
        /// Its amounts, -10 and +10, sum to 0, so TallyStub rejects it only because Ghost Ledger is
        /// not a ledger of the company, which gives the "does not exist" line error asserted in the
        /// polling test.
        /// </summary>
        const string GhostVoucher = "<ENVELOPE><BODY><TALLYMESSAGE><VOUCHER><VOUCHERNUMBER>RCT-1002</VOUCHERNUMBER>"
            + "<ALLLEDGERENTRIES.LIST><LEDGERNAME>Ghost Ledger</LEDGERNAME><AMOUNT>-10</AMOUNT></ALLLEDGERENTRIES.LIST>"
            + "<ALLLEDGERENTRIES.LIST><LEDGERNAME>Cash</LEDGERNAME><AMOUNT>10</AMOUNT></ALLLEDGERENTRIES.LIST></VOUCHER></TALLYMESSAGE></BODY></ENVELOPE>";

        /// <summary>
        /// Valid only after Start, since it reads the port of the current TallyStub.
        /// </summary>
        string TallyUrl => "http://localhost:" + tally.Port;

        // Starts the stand-ins and a form whose settings.json points at them.
        void Start(string token = "", string[] companies = null, string[] jobs = null)
        {
            // When companies is null the TallyStub has no open company, and an empty token leaves
            // the form unpaired.
            tally = new TallyStub(FreePort(), companies ?? new string[0]);
            tally.Start();
            backend = new BackendStub(FreePort(), jobs ?? new string[0]);
            backend.Start();
            // The doubled braces give literal braces in the interpolated string; the form reads
            // this file as legacy settings, as LegacySettingsJsonIsMigrated checks.
            File.WriteAllText("settings.json", $"{{\"BackendUrl\":\"{backend.Url}\",\"TallyUrl\":\"{TallyUrl}\",\"DeviceToken\":\"{token}\"}}");
            OpenForm();
        }

        void OpenForm()
        {
            var shown = new ManualResetEventSlim();
            // ended is replaced before the run is queued, so that Dispose waits for this form's
            // loop and not for an earlier one.
            ended = new ManualResetEventSlim();
            Runs.Add(() =>
            {
                form = new MainForm();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
                // The loop has returned here, so message boxes and hidden forms left open by the
                // test are disposed as well.
                foreach (var open in Application.OpenForms.Cast<Form>().ToList()) open.Dispose();
                ended.Set();
            });
            Assert.True(shown.Wait(20000));
            // With the interval at int.MaxValue the polling timer does not fire during a test, and
            // ticks happen only through Tick.
            Ui(() => Field<System.Windows.Forms.Timer>("pollingTimer").Interval = int.MaxValue);
        }

        /// <summary>
        /// Works only under the private field's exact name: GetField gives null for an unknown
        /// name, so GetValue then throws a NullReferenceException.
        /// </summary>
        T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(form);

        /// <summary>
        /// Invoke runs func on the form's thread and blocks until it returns; controls must be read
        /// there.
        /// </summary>
        T Ui<T>(Func<T> func) => (T)form.Invoke(func);

        void Ui(Action action) => form.Invoke(action);

        string Log => Ui(() => Field<TextBox>("txtLogs").Text);

        string PairStatus => Ui(() => Field<Label>("lblPairStatus").Text);

        /// <summary>
        /// Decrypts with CurrentUser scope and no entropy, so the tests can search the plain text
        /// for a token.
        /// </summary>
        static string SavedSettings() => Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(SettingsDat), null, DataProtectionScope.CurrentUser));

        /// <summary>
        /// Calls the private handler with (null, EventArgs.Empty) on the UI thread as if a timer
        /// had fired; Invoke returns at the handler's first await, so work after that may still be
        /// running.
        /// </summary>
        void Tick(string handler) => Ui(() => typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty }));

        /// <summary>
        /// BackendStub clears its PIN after a successful pairing, so Pair succeeds only once per
        /// backend.
        /// </summary>
        void Pair()
        {
            Ui(() => Field<TextBox>("txtPairingCode").Text = backend.Pin);
            Click("Pair Device");
            Assert.Equal("DorvoTec Connected", CloseDialog());
        }

        // Runs one polling tick to its end.
        void Poll()
        {
            Tick("PollingTimer_Tick");
            // Poll counts the tick as over once pollingTimer reads Enabled again.
            WaitFor(() => Ui(() => Field<System.Windows.Forms.Timer>("pollingTimer").Enabled));
        }

        // Points the form at a Tally on a free port that answers with answer(body), or at nothing.
        void TallyAt(Func<string, string> answer)
        {
            int port = FreePort();
            // With null nothing listens on the port, so the form's requests fail to connect;
            // otherwise every reply has status 200.
            if (answer != null) Stubs.Program.Listen($"http://localhost:{port}/", (request, body) => (200, answer(body)));
            // Sets the settings field directly, so the Tally URL text box still shows the old URL.
            Ui(() => Field<Settings>("settings").TallyUrl = "http://localhost:" + port);
        }

        static void WaitFor(Func<bool> condition)
        {
            // Checks up to 200 times 50 ms apart, about 10 s, then asserts once more so that a
            // condition still false fails the test.
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        // Clicks the button with that text without waiting, as a message box it opens would block.
        void Click(string text)
        {
            // Waits until the button exists and is enabled, since an earlier operation may still
            // have it disabled.
            WaitFor(() => Ui(() => Find(form, text)?.Enabled == true));
            form.BeginInvoke(new Action(() => Find(form, text).PerformClick()));
        }

        /// <summary>
        /// Searches depth first, the parent's own buttons before those in child controls, and
        /// matches the exact text; gives null when no button matches.
        /// </summary>
        static Button Find(Control parent, string text) =>
            parent.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text) ?? parent.Controls.Cast<Control>().Select(c => Find(c, text)).FirstOrDefault(b => b != null);

        // Waits for the message box, answers it, waits for it to close and gives its caption.
        string CloseDialog(DialogResult answer = DialogResult.OK)
        {
            Form dialog = null;
            // The dialog is taken to be any visible form other than MainForm.
            WaitFor(() => (dialog = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm) && f.Visible))) != null);
            // Setting DialogResult on the modal form closes it; Unpair passes Yes to confirm.
            string caption = Ui(() => { dialog.DialogResult = answer; return dialog.Text; });
            WaitFor(() => Ui(() => !dialog.Visible));
            return caption;
        }

        /// <summary>
        /// Without Start there is no settings.json, so the log shows the form's default URLs, and
        /// the raw settings.dat bytes must not contain the setting name in plain text.
        /// </summary>
        [Fact]
        public void StartShowsSavedUrlsAndWritesEncryptedSettings()
        {
            OpenForm();
            WaitFor(() => Log.Contains("DorvoTec Backend: https://dorvotec.example/api/v1/connector") && Log.Contains("Tally Prime Server: http://localhost:9000"));
            Assert.True(File.Exists(SettingsDat));
            Assert.DoesNotContain("BackendUrl", Encoding.UTF8.GetString(File.ReadAllBytes(SettingsDat)));
        }

        [Fact]
        public void BackendPresetsFillTheUrl()
        {
            OpenForm();
            Click("Local (8000)");
            WaitFor(() => Ui(() => Field<TextBox>("txtBackendUrl").Text) == "http://127.0.0.1:8000/api/v1/connector");
            Click("Cloud");
            WaitFor(() => Ui(() => Field<TextBox>("txtBackendUrl").Text) == "https://dorvotec.example/api/v1/connector");
        }

        /// <summary>
        /// Surrounding spaces and the trailing slash are dropped on saving; the mid-test Dispose
        /// ends the first form, and the reopened form reads what it saved, since the constructor
        /// does not run again.
        /// </summary>
        [Fact]
        public void SaveUrlsTrimsAndKeepsThem()
        {
            OpenForm();
            Ui(() =>
            {
                Field<TextBox>("txtBackendUrl").Text = "  http://localhost:8123/api/v1/connector/ ";
                Field<TextBox>("txtTallyUrl").Text = " http://localhost:9123/ ";
            });
            Click("Save URLs");
            Assert.Equal("DorvoTec Settings", CloseDialog());
            Dispose();
            OpenForm();
            Assert.Equal("http://localhost:8123/api/v1/connector", Ui(() => Field<TextBox>("txtBackendUrl").Text));
            Assert.Equal("http://localhost:9123", Ui(() => Field<TextBox>("txtTallyUrl").Text));
        }

        [Fact]
        public void PairDeviceWithThePinOnly()
        {
            Start();
            // A three-digit code is rejected before any request, so the backend records no call.
            Ui(() => Field<TextBox>("txtPairingCode").Text = "123");
            Click("Pair Device");
            Assert.Equal("Invalid PIN", CloseDialog());
            Assert.Empty(backend.Calls);

            // A six-digit code sure to differ from the real PIN, 000000 unless that is the PIN,
            // reaches the backend, which answers 400.
            Ui(() => Field<TextBox>("txtPairingCode").Text = backend.Pin == "000000" ? "111111" : "000000");
            Click("Pair Device");
            Assert.Equal("Pairing Failed", CloseDialog());
            Assert.Contains("Not Paired", PairStatus);

            Pair();
            Assert.Contains("Paired & Ready", PairStatus);
            Assert.True(Ui(() => Field<Button>("btnUnpair").Visible && !Field<TextBox>("txtPairingCode").Enabled));
            // The token the backend issued must be kept inside the encrypted settings.
            Assert.Contains(backend.Tokens.Single(), SavedSettings());
        }

        /// <summary>
        /// After a confirmed unpair, the token no longer appears in the decrypted settings.
        /// </summary>
        [Fact]
        public void UnpairClearsTheToken()
        {
            Start();
            Pair();
            Click("Unpair");
            Assert.Equal("Confirm Unpair", CloseDialog(DialogResult.Yes));
            WaitFor(() => PairStatus.Contains("Not Paired"));
            Assert.DoesNotContain(backend.Tokens.Single(), SavedSettings());
        }

        [Fact]
        public void TestTallyConnectionNamesTheOpenCompanies()
        {
            Start(companies: new[] { "Demo Traders", "Second Co" });
            Click("⚡ Test Tally Connection");
            Assert.Equal("Tally Connected", CloseDialog());
            Assert.Contains("Active Company: Demo Traders, Second Co", Log);

            // A TallyStub with no companies answers the List of Companies export with an empty
            // collection; its URL goes in through the text box and Save URLs.
            var closed = new TallyStub(FreePort(), new string[0]);
            closed.Start();
            Ui(() => Field<TextBox>("txtTallyUrl").Text = "http://localhost:" + closed.Port);
            Click("Save URLs");
            CloseDialog();
            Click("⚡ Test Tally Connection");
            Assert.Equal("No Open Company", CloseDialog());
            Assert.Contains("no open company", Log);

            // Nothing listens on the new port, so the test fails to connect.
            TallyAt(null);
            Click("⚡ Test Tally Connection");
            Assert.Equal("Connection Error", CloseDialog());
        }

        [Fact]
        public void SyncMastersSendsTheLedgersOnlyWhenPaired()
        {
            Start(companies: new[] { "Demo Traders" });
            Click("🔄 Sync Masters Now");
            // Before pairing, sync stops at a message box without calling the backend.
            Assert.Equal("Not Paired", CloseDialog());
            Assert.Empty(backend.Calls);

            Pair();
            // Posting straight to TallyStub imports the example voucher, whose ledger then joins
            // Cash and Profit & Loss A/c, which TallyStub gives every company.
            new System.Net.Http.HttpClient().PostAsync(TallyUrl, new System.Net.Http.StringContent(ExampleVoucher)).Wait();
            Click("🔄 Sync Masters Now");
            WaitFor(() => backend.Ledgers.ContainsKey("Demo Traders"));
            Assert.Equal(new[] { "Cash", "Profit & Loss A/c", "Demo Customer" }, backend.Ledgers["Demo Traders"].Select(l => (string)l["name"]));

            // The console is cleared so that the later check for "sync completed" sees only the
            // failing sync.
            Click("Clear Console");
            TallyAt(null);
            Click("🔄 Sync Masters Now");
            WaitFor(() => Log.Contains("❌ Manual master ledger sync failed"));
            Assert.DoesNotContain("sync completed", Log);
        }

        [Fact]
        public void PollingPushesJobsReportsThemAndReconciles()
        {
            Start(companies: new[] { "Demo Traders" }, jobs: new[] { ExampleVoucher, GhostVoucher });
            // Runs while unpaired: after Pair the backend holds only the pairing call, so this
            // tick made no backend request.
            Tick("PollingTimer_Tick");
            Pair();
            Assert.Single(backend.Calls);

            Poll();
            var heartbeat = backend.Heartbeats.Single();
            Assert.Equal("running", (string)heartbeat["tally_status"]);
            Assert.Equal(new[] { "Demo Traders" }, heartbeat["active_companies"].Select(c => (string)c));
            WaitFor(() => Ui(() => Field<Label>("lblTallyStatus").Text).Contains("Online (Demo Traders)"));
            // Job 1 imports as TallyStub's first voucher, VchID 1; job 2 fails on Ghost Ledger.
            // BackendStub leaves out jobs that have a status, so later polls fetch neither again.
            Assert.Equal("completed", (string)backend.Statuses[0]["status"]);
            Assert.Contains("(VchID: 1)", Log);
            Assert.Equal("RCT-1001", (string)tally.Companies["Demo Traders"].Vouchers.Single().Element("VOUCHERNUMBER"));
            Assert.Equal("failed", (string)backend.Statuses[1]["status"]);
            Assert.Equal("Ledger 'Ghost Ledger' does not exist!", (string)backend.Statuses[1]["errors"][0]);

            while (Field<int>("reconcileCounter") % 3 != 0) Poll();
            // The expected list is the VOUCHERNUMBER and then the REFERENCE that TallyStub's
            // AllVchNumbersCollection export gives for its one stored voucher.
            WaitFor(() => backend.Reconciles.Count > 0);
            Assert.Equal(new[] { "RCT-1001", "DT-JOB-1" }, backend.Reconciles.Single()["active_vouchers"].Select(v => (string)v));
        }

        [Fact]
        public void AJobDorvoTecDidNotTakeIsReportedAgainNotPushedAgain()
        {
            Start(companies: new[] { "Demo Traders" }, jobs: new[] { ExampleVoucher });
            Pair();
            string token = backend.Tokens.Single();
            // Tally takes the voucher while DorvoTec stops knowing this device, until the token is let in again.
            TallyAt(body =>
            {
                // Clearing the tokens as the import passes through makes the backend answer 401 to
                // the status report that follows it.
                if (body.Contains("<VOUCHER")) backend.Tokens.Clear();
                return new System.Net.Http.HttpClient().PostAsync(TallyUrl, new System.Net.Http.StringContent(body)).Result.Content.ReadAsStringAsync().Result;
            });
            Poll();
            Assert.Contains("DorvoTec did not take the result", Log);
            backend.Tokens.Add(token);
            // The job is still pending at the backend, yet the form only reports it again:
            // TallyStub keeps one voucher and the backend one completed status.
            Poll();
            Assert.Single(tally.Companies["Demo Traders"].Vouchers);
            Assert.Equal("completed", (string)backend.Statuses.Single()["status"]);
        }

        [Fact]
        public void AnUnreadableVoucherExportIsNotReconciled()
        {
            Start();
            Pair();
            TallyAt(body => "<ENVELOPE><VOUCHER>");
            // Polls at least once and then up to a tick where reconcileCounter is a multiple of 3,
            // while every export is unreadable XML.
            do Poll(); while (Field<int>("reconcileCounter") % 3 != 0);
            Assert.Empty(backend.Reconciles);
        }

        [Fact]
        public void LedgerSyncTickSendsTheLedgers()
        {
            Start(companies: new[] { "Demo Traders" });
            Pair();
            // The ledger sync handler is invoked directly instead of waiting for its timer.
            Tick("LedgerSyncTimer_Tick");
            WaitFor(() => backend.Ledgers.ContainsKey("Demo Traders"));
        }

        [Fact]
        public void TrayHidesShowsAndExits()
        {
            OpenForm();
            Click("Minimize to Tray");
            WaitFor(() => !Ui(() => form.Visible));
            var menu = Field<ContextMenuStrip>("trayMenu").Items.Cast<ToolStripItem>().ToList();
            Ui(() => menu.First(i => i.Text == "Open DorvoTec Connector").PerformClick());
            Assert.True(Ui(() => form.Visible));
            // Closing the form only hides it: its loop keeps running, so ended stays unset.
            Ui(() => form.Close());
            Assert.False(Ui(() => form.Visible));
            Assert.False(ended.IsSet);
            // The tray Exit item ends the loop, which ended then confirms.
            form.BeginInvoke(new Action(() => menu.First(i => i.Text == "Exit").PerformClick()));
            Assert.True(ended.Wait(10000));
        }

        [Fact]
        public void ConsoleCopiesAndClears()
        {
            Start();
            Click("Copy Logs");
            Assert.Equal("Copied", CloseDialog());
            string copied = null;
            // Clipboard.GetText needs an STA thread, so a new one reads the text.
            var reader = new Thread(() => copied = Clipboard.GetText());
            reader.SetApartmentState(ApartmentState.STA);
            reader.Start();
            reader.Join(10000);
            Assert.Equal(Log, copied);
            Click("Clear Console");
            WaitFor(() => Log == "");
        }

        [Fact]
        public void LegacySettingsJsonIsMigrated()
        {
            // The legacy settings.json is removed on start, and its token is kept only in
            // encrypted form, which leaves the device paired.
            Start(token: "legacy-token");
            Assert.False(File.Exists("settings.json"));
            Assert.DoesNotContain("legacy-token", Encoding.UTF8.GetString(File.ReadAllBytes(SettingsDat)));
            Assert.Contains("legacy-token", SavedSettings());
            Assert.Contains("Paired & Ready", PairStatus);
        }
    }
}
