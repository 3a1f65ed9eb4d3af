/*
 * Shows whether this PC holds a licence for the local wa-bridge service and whether that service
 * is connected to WhatsApp, then builds a licence request that can be posted to a licence server,
 * mailed, copied or saved. OnLoad fills the fields from saved settings and a locally computed
 * machine id, then Detect reads the gateway's /license and /state answers into svc. RefreshStatus
 * turns svc, or the licence file when the service is silent, into the banners, the allowed request
 * type and the request text. Restart and Reset pairing run on a worker thread through StartWork,
 * which reports progress from the shared restartPhase on a UI timer. Inside that work, helpers
 * return null for success, the Denied sentinel when Windows refuses this user, or a reason; a
 * refusal leads to an administrator run, which for a reset is this same program started with
 * ResetArg.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WaBridge
{
    // One window: it shows whether this PC has a licence and whether it is
    // connected to WhatsApp, collects the what-to-ask-for half, and sends the
    // licence request to the licence server - or mails it when that fails.
    //
    // It talks to wa-bridge on this PC over its local HTTP API, and can restart
    // the service or reset its WhatsApp pairing.
    public class MainForm : Form
    {
        /// <summary>
        /// Recipient of the mailto: link, and the address named in the Copy and no-mail-program
        /// messages.
        /// </summary>
        const string MailTo  = "talneria@fentenex.com";
        /// <summary>
        /// Goes into the footer of the request text and into the User-Agent header of the POST.
        /// </summary>
        const string Version = "1.3.0";

        /// <summary>
        /// Licence-server base used when settings hold no "Api" value; OnSend adds a trailing slash
        /// if needed and then appends "api/licence/request".
        /// </summary>
        const string DefaultApi  = "https://reports.fentenex.com/";

        /// <summary>
        /// Looked for only beside this executable, and read only when the service does not answer
        /// Detect.
        /// </summary>
        const string LicenceFile = "wa-bridge.license.json";
        /// <summary>
        /// ByExpiry reports Expiring when 0 to 30 days are left: 30 days left gives Expiring, 31
        /// gives Active.
        /// </summary>
        const int    RenewWithinDays = 30;
        /// <summary>
        /// Separates the parts of a banner line; Compose swaps it for " - " so the request text
        /// stays plain.
        /// </summary>
        const string Sep = "  ·  ";

        /// <summary>
        /// The one name used for ServiceController calls, the service's registry key, the licence
        /// file's product check and the visible wording.
        /// </summary>
        const string ServiceName = "wa-bridge";

        // How long to wait for the service to answer after it was started.
        const int AnswerWaitSeconds = 120;

        // How long a restart waits for the licence to be collected.
        const int LicenceWaitSeconds = 30;

        // How long a reset waits for the new QR code.
        const int QrWaitSeconds = 60;

        // What the elevated child is started with. It runs ResetCore and exits.
        const string ResetArg = "--reset-pairing";

        #region Controls

        /// <summary>
        /// All controls are built in the constructor at fixed positions. txtBody is rewritten by
        /// Compose on every change to name, mobile, licence id or request type, and on each
        /// RefreshStatus.
        /// </summary>
        TextBox  txtName, txtMobile, txtLicId, txtGateway, txtMachineId, txtBody;
        Label    lblSource, lblHost, lblUser, lblService, lblStatus, lblTypeHint;
        Label    lblLicTitle, lblLicDetail, lblConn;
        Panel    pnlLicence, pnlConn;
        RadioButton rbNew, rbRenew;
        Button   btnDetect, btnRestart, btnReset, btnSend, btnMail, btnCopy, btnSave, btnClose;
        ToolTip  tips;

        #endregion

        #region State

        /// <summary>
        /// Null when MachineId.Compute returned null; Detect then fills it with the id the service
        /// reports.
        /// </summary>
        string          computedId;     // MachineId.Compute()
        /// <summary>
        /// Replaced by a fresh instance at the start of every Detect, so fields from an earlier
        /// answer never mix with a later one.
        /// </summary>
        ServiceInfo     svc = new ServiceInfo();

        /// <summary>
        /// Written only by EvaluateLicence, which clears them first, and read by LicenceTitle,
        /// ShowLicence, LockRequestType and Compose.
        /// </summary>
        LicenseState    lic;
        string          licIssuedTo, licExpires;
        int             licDaysLeft;
        bool            licFromFile;

        // The stop/start and the reset run on a worker thread so the window stays
        // live while the service is down. The timer ticks on this one and reads
        // these to say what is running and for how long.
        System.Windows.Forms.Timer restartTimer;

        /// <summary>
        /// Written on the worker thread by Reset and read on the UI thread by WorkDone, hence
        /// volatile; StartWork clears it before each run.
        /// </summary>
        volatile bool   showQrWhenDone;  // the new QR the unpair leads to
        /// <summary>
        /// Static because the static helpers StopService, StartService, ResetCore and WaitForAnswer
        /// set it from the worker thread, while the UI timer reads it.
        /// </summary>
        static volatile string restartPhase = "";
        /// <summary>
        /// UTC time at which StartWork began the current job; ShowRestartProgress counts whole
        /// seconds from it.
        /// </summary>
        DateTime        restartStarted;
        IntPtr          ownerHandle;     // the form's window, owner of the administrator prompt

        #endregion

        #region Construction

        /// <summary>
        /// Lays out the two banners, the four numbered groups, the request text and the action
        /// buttons, and wires their events. Settings, machine id and the first Detect are loaded
        /// later, in OnLoad.
        /// </summary>
        public MainForm()
        {
            Text            = "wa-bridge Manager";
            ClientSize      = new Size(646, 680);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox     = false;
            StartPosition   = FormStartPosition.CenterScreen;
            Font            = new Font("Segoe UI", 9f);
            // With font scaling, the fixed pixel bounds below grow together with the system font
            // size.
            AutoScaleMode   = AutoScaleMode.Font;

            var mono = new Font("Consolas", 9f);
            var big  = new Font("Consolas", 11f, FontStyle.Bold);

            // The licence banner across the top; ShowLicence sets its colour and both of its
            // labels.
            pnlLicence      = new Panel();
            pnlLicence.SetBounds(0, 0, 646, 54);
            pnlLicence.BackColor = IdleColour;
            Controls.Add(pnlLicence);

            lblLicTitle = Banner(12,  3, 622, 30, new Font("Segoe UI", 16f, FontStyle.Bold));
            pnlLicence.Controls.Add(lblLicTitle);
            lblLicDetail = Banner(14, 32, 620, 20, new Font("Segoe UI", 9f));
            pnlLicence.Controls.Add(lblLicDetail);

            // The connection banner just below; ShowConnection sets its colour and line.
            pnlConn = new Panel();
            pnlConn.SetBounds(0, 56, 646, 30);
            pnlConn.BackColor = IdleColour;
            Controls.Add(pnlConn);
            lblConn = Banner(12, 4, 622, 22, new Font("Segoe UI", 12f, FontStyle.Bold));
            pnlConn.Controls.Add(lblConn);

            // Who is asking
            var grpPerson = new GroupBox { Text = "1.  Who is asking" };
            grpPerson.SetBounds(12, 94, 622, 112);
            Controls.Add(grpPerson);

            grpPerson.Controls.Add(Lbl("Your name",  14,  32, 74));
            txtName = new TextBox(); txtName.SetBounds(94, 29, 208, 23);
            // Every keystroke in name, mobile and licence id recomposes the request text through
            // Recompose.
            txtName.MaxLength = 60; txtName.TextChanged += Recompose;
            grpPerson.Controls.Add(txtName);

            grpPerson.Controls.Add(Lbl("Mobile",    320,  32, 50));
            txtMobile = new TextBox(); txtMobile.SetBounds(374, 29, 150, 23);
            txtMobile.MaxLength = 20; txtMobile.TextChanged += Recompose;
            grpPerson.Controls.Add(txtMobile);

            grpPerson.Controls.Add(Lbl("Licence id", 14,  68, 74));
            txtLicId = new TextBox(); txtLicId.SetBounds(94, 65, 208, 23);
            txtLicId.MaxLength = 20; txtLicId.TextChanged += Recompose;
            grpPerson.Controls.Add(txtLicId);

            var lblLicHint = Lbl("your talneria ClientId - leave blank if you do not know it", 320, 68, 290);
            lblLicHint.ForeColor = Color.FromArgb(90, 90, 90);
            grpPerson.Controls.Add(lblLicHint);

            // This machine
            var grpPc = new GroupBox { Text = "2.  This machine" };
            grpPc.SetBounds(12, 214, 622, 186);
            Controls.Add(grpPc);

            grpPc.Controls.Add(Lbl("Machine id", 14, 32, 74));
            txtMachineId = new TextBox();
            txtMachineId.SetBounds(94, 27, 228, 27);
            txtMachineId.Font = big;
            // Read-only but kept white so it does not look disabled; OnLoad and Detect set its
            // text and colour.
            txtMachineId.ReadOnly = true; txtMachineId.BackColor = Color.White;
            grpPc.Controls.Add(txtMachineId);
            lblSource = Lbl("", 330, 33, 280);
            lblSource.ForeColor = Color.FromArgb(90, 90, 90);
            grpPc.Controls.Add(lblSource);

            grpPc.Controls.Add(Lbl("Host", 14, 64, 74));
            lblHost = Lbl("", 94, 64, 228);
            grpPc.Controls.Add(lblHost);
            grpPc.Controls.Add(Lbl("Windows user", 330, 64, 86));
            lblUser = Lbl("", 420, 64, 190);
            grpPc.Controls.Add(lblUser);

            grpPc.Controls.Add(Lbl("Gateway", 14, 96, 74));
            txtGateway = new TextBox(); txtGateway.SetBounds(94, 93, 206, 23);
            // Read through Gateway(), which normalises it, by Detect, restart, reset, ShowQr and
            // Compose; ValidateRequest saves it with the other fields.
            grpPc.Controls.Add(txtGateway);

            btnDetect = new Button { Text = "&Detect" };
            // Detect only reads; Restart and Reset pairing start worker jobs through StartWork.
            btnDetect.SetBounds(306, 92, 72, 25); btnDetect.Click += OnDetect;
            grpPc.Controls.Add(btnDetect);

            btnRestart = new Button { Text = "Res&tart service" };
            btnRestart.SetBounds(384, 92, 114, 25); btnRestart.Click += OnRestart;
            grpPc.Controls.Add(btnRestart);

            btnReset = new Button { Text = "Reset &pairing" };
            btnReset.SetBounds(504, 92, 106, 25); btnReset.Click += OnResetPairing;
            grpPc.Controls.Add(btnReset);

            // Two lines tall: Detect puts the state on the first line and the service's message,
            // when there is one, on the second.
            lblService = Lbl("", 94, 126, 516);
            lblService.Height = 48;
            grpPc.Controls.Add(lblService);
            grpPc.Controls.Add(Lbl("Service", 14, 126, 74));

            // Request type
            var grpType = new GroupBox { Text = "3.  What to ask for" };
            grpType.SetBounds(12, 408, 622, 62);
            Controls.Add(grpType);
            rbNew = new RadioButton { Text = "&New licence" };
            // New licence is checked by default; LockRequestType may later check one radio and
            // disable the other after each Detect.
            rbNew.SetBounds(20, 24, 120, 22);  rbNew.Checked = true; rbNew.CheckedChanged += Recompose;
            grpType.Controls.Add(rbNew);
            rbRenew = new RadioButton { Text = "&Renewal" };
            rbRenew.SetBounds(150, 24, 100, 22); rbRenew.CheckedChanged += Recompose;
            grpType.Controls.Add(rbRenew);
            lblTypeHint = Lbl("", 260, 17, 350);
            lblTypeHint.Height = 38;
            lblTypeHint.ForeColor = Color.FromArgb(90, 90, 90);
            grpType.Controls.Add(lblTypeHint);

            // The request itself
            Controls.Add(Lbl("4.  This is exactly what gets sent - edit it if you need to", 12, 478, 622));
            txtBody = new TextBox();
            txtBody.SetBounds(12, 498, 622, 108);
            txtBody.Multiline = true; txtBody.ScrollBars = ScrollBars.Vertical;
            // No word wrap, so the aligned "Key : value" columns of the request text stay on their
            // own lines.
            txtBody.Font = mono; txtBody.WordWrap = false;
            Controls.Add(txtBody);

            // Actions
            btnSend = new Button { Text = "&Send request" };
            btnSend.SetBounds(12, 616, 140, 28); btnSend.Click += OnSend;
            Controls.Add(btnSend);
            AcceptButton = btnSend;

            btnMail = new Button { Text = "Send by &e-mail" };
            btnMail.SetBounds(158, 616, 130, 28); btnMail.Click += OnMail;
            Controls.Add(btnMail);

            btnCopy = new Button { Text = "&Copy" };
            btnCopy.SetBounds(296, 616, 84, 28); btnCopy.Click += OnCopy;
            Controls.Add(btnCopy);

            btnSave = new Button { Text = "&Save as .txt" };
            btnSave.SetBounds(388, 616, 104, 28); btnSave.Click += OnSave;
            Controls.Add(btnSave);

            btnClose = new Button { Text = "Close" };
            btnClose.SetBounds(550, 616, 84, 28); btnClose.Click += delegate { Close(); };
            Controls.Add(btnClose);
            // Escape closes the window through btnClose.
            CancelButton = btnClose;

            lblStatus = Lbl("", 12, 652, 622);
            lblStatus.ForeColor = Color.FromArgb(90, 90, 90);
            Controls.Add(lblStatus);

            // A Windows Forms timer ticks on the UI thread, every 500 ms, only between StartWork
            // and WorkDone.
            restartTimer = new System.Windows.Forms.Timer();
            restartTimer.Interval = 500;
            restartTimer.Tick += ShowRestartProgress;

            tips = new ToolTip();
            // Tooltips stay up 20 s because several of them run to two lines.
            tips.AutoPopDelay = 20000;
            tips.InitialDelay = 400;
            tips.ReshowDelay  = 100;
            tips.ShowAlways   = true;
            tips.SetToolTip(btnDetect,  "Ask the wa-bridge service at the Gateway address for its machine id,\nlicence and WhatsApp state. Changes nothing.");
            tips.SetToolTip(btnRestart, "Stop and start wa-bridge on this PC. It collects an approved licence at once.\nWhatsApp reconnects by itself - nobody rescans the QR code.");
            tips.SetToolTip(btnReset,   "Unpair WhatsApp from this PC and show a new QR code to scan.\nUse it when the phone has unlinked this PC, or to change the number.");
            tips.SetToolTip(btnSend,    "Send the request below to the licence server.\nThis PC then waits for approval.");
            tips.SetToolTip(btnMail,    "Open your mail program with the same request,\nfor a PC that cannot reach the server.");
            tips.SetToolTip(btnCopy,    "Copy the request text, to paste into WhatsApp or anywhere else.");
            tips.SetToolTip(btnSave,    "Save the request text to a file.");
            tips.SetToolTip(btnClose,   "Close wa-bridge Manager. A restart or reset under way still finishes.");

            // Loading happens in OnLoad, once every control above exists.
            Load += OnLoad;
        }

        /// <summary>
        /// Fixed 20-pixel label without auto-size. UseMnemonic is off so an '&amp;' in service
        /// messages, host or user names shows as itself instead of becoming an access key.
        /// </summary>
        static Label Lbl(string text, int x, int y, int w)
        {
            var l = new Label { Text = text };
            l.SetBounds(x, y, w, 20);
            l.AutoSize = false;
            l.UseMnemonic = false;
            return l;
        }

        // A banner row: white text over a flat colour. AutoEllipsis cuts text
        // that is too long for the row.
        static Label Banner(int x, int y, int w, int h, Font font)
        {
            // Builds on Lbl, then sets the taller height, the banner font and white text.
            var l = Lbl("", x, y, w);
            l.Height = h;
            l.Font = font;
            l.ForeColor = Color.White;
            l.AutoEllipsis = true;
            return l;
        }

        #endregion

        #region Startup

        void OnLoad(object sender, EventArgs e)
        {
            // Adds TLS 1.2 to the enabled protocols with |=, keeping those already set, so the
            // HTTPS POST can negotiate it; any failure is ignored so the window still loads.
            try { ServicePointManager.SecurityProtocol |=
                  SecurityProtocolType.Tls12; } catch { }

            txtName.Text    = Settings.Read("Name",    "");
            txtMobile.Text  = Settings.Read("Mobile",  "");
            // With nothing saved, the gateway is the service's local address on port 3000.
            txtGateway.Text = Settings.Read("Gateway",
                "http://127.0.0.1:3000/");

            // No saved licence id: take the ClientId from winfas.ini.
            string licId = Settings.Read("LicId", "");
            // A saved licence id wins; winfas.ini is read only when none was saved.
            if (licId.Length == 0) licId = WinfasClientId();
            txtLicId.Text = licId;

            // A first value straightaway; Detect replaces it with the service's
            // own if that is different.
            computedId = MachineId.Compute();
            // With no computed id the field turns red and asks for Detect, which can fill it from
            // the service.
            if (computedId == null)
            {
                txtMachineId.Text = "(cannot read MachineGuid)";
                txtMachineId.ForeColor = Color.Firebrick;
                lblSource.Text = "press Detect - the service knows its own id";
            }
            else
            {
                txtMachineId.Text = computedId;
                lblSource.Text = "from the Windows MachineGuid";
            }

            // Failures leave the label empty, which Compose prints as "-".
            try { lblHost.Text = Environment.MachineName; } catch { }
            try { lblUser.Text = Environment.UserName;    } catch { }

            lblService.Text = "not checked yet - press Detect";
            // Compose first, so the request text exists even if Detect cannot reach the service;
            // Detect runs quietly, so a silent service sets no status message at startup.
            Compose();
            Detect(quiet: true);
        }

        #endregion

        #region Detect

        void OnDetect(object sender, EventArgs e)
        {
            Detect(quiet: false);
        }

        /// <summary>
        /// Runs on the UI thread: two GETs, each bounded by 2500 ms timeouts, block the window
        /// until they answer or fail. /state is read only after /license succeeded, and everything
        /// ends in RefreshStatus.
        /// </summary>
        void Detect(bool quiet)
        {
            string gw = Gateway();
            // An empty gateway gives an unreached svc, so EvaluateLicence falls back to the
            // licence file.
            if (gw.Length == 0)
            {
                svc = new ServiceInfo();
                lblService.Text = "no gateway address given";
                RefreshStatus();
                return;
            }

            // A fresh svc before any call means a failed /license leaves every field empty and
            // Reached false.
            svc = new ServiceInfo();
            Cursor = Cursors.WaitCursor;
            btnDetect.Enabled = false;
            try
            {
                // Json.Value yields strings; "true" is later compared as text, and a missing field
                // is treated as not true.
                string body = HttpGet(gw + "license", 2500);
                svc.Reached     = true;
                svc.MachineId   = Json.Value(body, "machineId");
                svc.Hostname    = Json.Value(body, "hostname");
                svc.Licensed    = Json.Value(body, "licensed");
                svc.Message     = Json.Value(body, "message");
                svc.IssuedTo    = Json.Value(body, "issuedTo");
                svc.Expires     = Json.Value(body, "expires");
                svc.Hub         = Json.Value(body, "hub");
                svc.HubDetail   = Json.Value(body, "hubDetail");

                // Own call, so a /state failure never erases what /license said.
                try
                {
                    string st = HttpGet(gw + "state", 2500);
                    svc.StateReached  = true;
                    svc.Connected     = Json.Value(st, "connected");
                    svc.QrPending     = Json.Value(st, "qrPending");
                    svc.Me            = Json.Value(st, "me");
                }
                catch { }
            }
            catch (Exception ex)
            {
                // The exception message is kept for lblService, which shows it under "no answer
                // from".
                svc.Reached = false;
                svc.Error   = ex.Message;
            }
            finally
            {
                btnDetect.Enabled = true;
                Cursor = Cursors.Default;
            }

            if (svc.Reached)
            {
                // Any Licensed value other than the text "true", including a missing field, reads
                // as NOT licensed.
                string state = svc.Licensed == "true" ? "licensed" : "NOT licensed";
                if (!string.IsNullOrEmpty(svc.Expires))
                    state += ", expires " + svc.Expires;
                // The hub reason is added only when not licensed; hub "not-ready" gives "NOT
                // licensed - licence server: not approved yet".
                if (svc.Licensed != "true")
                {
                    string hub = HubText(svc.Hub, svc.HubDetail);
                    if (hub.Length > 0) state += " - " + hub;
                }
                lblService.Text = "answered: " + state +
                    (string.IsNullOrEmpty(svc.Message) ? "" : "\r\n" + svc.Message);

                // An empty service id changes nothing; otherwise it either fills a missing local
                // id or is compared with it.
                if (!string.IsNullOrEmpty(svc.MachineId))
                {
                    if (computedId == null)
                    {
                        // This machine's MachineGuid was unreadable; use what the
                        // service computed, which is what it will verify().
                        computedId = svc.MachineId;
                        txtMachineId.Text = computedId;
                        txtMachineId.ForeColor = Color.Black;
                        lblSource.Text = "reported by the running service";
                        MachineId.Source = "service";
                    }
                    else if (!string.Equals(computedId, svc.MachineId, StringComparison.OrdinalIgnoreCase))
                    {
                        // Preserve both in the request.
                        txtMachineId.Text = svc.MachineId;
                        // Red marks the disagreement; computedId keeps this tool's value so
                        // Compose can print both ids in its mismatch block.
                        txtMachineId.ForeColor = Color.Firebrick;
                        lblSource.Text = "service disagrees - using the service's id";
                    }
                }

                // "Detected." is set even in quiet mode; WorkDone overwrites it afterwards with
                // the job's outcome.
                Status("Detected.");
            }
            else
            {
                // lblService is updated whether quiet or not; only the status line depends on
                // quiet.
                lblService.Text = "no answer from " + gw + "license\r\n" + (svc.Error ?? "");
                if (!quiet) Status("The service did not answer. The machine id above is still correct.");
            }
            // Both outcomes refresh the banners, the request type and the text.
            RefreshStatus();
        }

        /// <summary>
        /// Blocking GET. Proxy is null, so the request goes straight to the address and never
        /// through a configured proxy. Timeout bounds getting the response and ReadWriteTimeout
        /// bounds reading it. A non-success status makes GetResponse throw WebException, which
        /// every caller treats as no answer.
        /// </summary>
        internal static string HttpGet(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method            = "GET";
            req.Accept            = "application/json";
            req.Timeout           = timeoutMs;
            req.ReadWriteTimeout  = timeoutMs;
            req.Proxy             = null;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        // A GET that returns the raw bytes - the QR PNG - for the same local gateway.
        internal static byte[] HttpGetBytes(string url, int timeoutMs)
        {
            // Same rules as HttpGet, without an Accept header, and the body is copied into a byte
            // array instead of being decoded.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method            = "GET";
            req.Timeout           = timeoutMs;
            req.ReadWriteTimeout  = timeoutMs;
            req.Proxy             = null;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var s = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        string Gateway()
        {
            string v = txtGateway.Text.Trim();
            if (v.Length == 0) return "";
            if (!v.StartsWith("http://",  StringComparison.OrdinalIgnoreCase) &&
                !v.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                v = "http://" + v;
            if (!v.EndsWith("/")) v += "/";
            return v;
        }

        // The service's hub field, in words.
        static string HubText(string hub, string detail)
        {
            // A null hub falls to the default like any unknown value and gives "", which callers
            // leave out of their text.
            switch (hub ?? "")
            {
                case "delivered":  return "licence server: licence collected";
                case "current":    return "licence server: nothing newer";
                case "not-ready":  return "licence server: not approved yet";
                case "pending":    return "licence server: no answer yet";
                case "rejected":   return "licence server: its licence does not fit this PC";
                case "write-failed": return "licence server: the licence could not be saved";
                case "off":        return "licence collection is off in config.json";
                // Only "unreachable" carries the detail, in parentheses, when the service sent
                // one.
                case "unreachable":
                    return "licence server unreachable" +
                        (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")");
                default:           return "";
            }
        }

        #endregion

        #region Restart

        /// <summary>
        /// Returns null when the gateway runs on this PC and the service is installed, otherwise a
        /// sentence for the status line. The checks run in order: empty address, unparsable
        /// address, another host, service not installed. doThere finishes the another-host
        /// sentence.
        /// </summary>
        string LocalServiceProblem(string url, string doThere)
        {
            if (url.Length == 0)
                return "Type the gateway address first - normally http://127.0.0.1:3000/";

            string host;
            // The Uri constructor throws on anything that is not an absolute address, which
            // becomes the not-a-web-address message.
            try { host = new Uri(url).Host; }
            catch { return "The gateway address is not a web address: " + url; }

            if (!IsThisPc(host))
                return "The gateway runs on " + host + ", not on this PC - " + doThere + " there.";

            if (!ServiceInstalled())
                return "The wa-bridge service is not installed on this PC - run wa-bridge-setup.exe first.";
            return null;
        }

        /// <summary>
        /// Every check runs on the UI thread before any worker starts; url is captured once, so
        /// later edits to the gateway box do not affect the running job.
        /// </summary>
        void OnRestart(object sender, EventArgs e)
        {
            string url  = Gateway();
            string stop = LocalServiceProblem(url, "restart the service");
            if (stop != null) { Status(stop); return; }

            StartWork("Restarting wa-bridge", delegate { return Restart(url); });
        }

        /// <summary>
        /// Service and session folders are resolved here too, so the confirmation can show the
        /// exact folder that will be emptied; ResetCore resolves them again because the elevated
        /// child has no window state.
        /// </summary>
        void OnResetPairing(object sender, EventArgs e)
        {
            string url  = Gateway();
            string stop = LocalServiceProblem(url, "reset the pairing");
            if (stop != null) { Status(stop); return; }

            string dir = ServiceFolder();
            if (dir == null) { Status("The wa-bridge service's folder could not be found."); return; }
            string folder = SessionFolder(dir, out stop);
            if (folder == null) { Status(stop); return; }

            // ServesOffice decides only this wording, not what gets emptied.
            string where = ServesOffice(dir)
                ? "this PC, and from every workstation that sends through it"
                : "this PC";
            // No is the default button, so pressing Enter does not unpair.
            var ok = MessageBox.Show(this,
                "Reset pairing unpairs WhatsApp from " + where + ". Nothing can be sent until " +
                "someone scans a new QR code with the phone.\r\n\r\n" +
                "Session folder to empty:\r\n    " + folder + "\r\n\r\n" +
                "The licence, config.json and the logs are not touched.\r\n\r\nUnpair now?",
                "Reset pairing", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            if (ok != DialogResult.Yes) { Status("Not reset. Nothing was changed."); return; }

            StartWork("Unpairing WhatsApp", delegate { return Reset(url); });
        }

        // Runs the work on a worker thread while the timer shows its progress:
        // stopping and starting a Windows service, and emptying a folder, both
        // take seconds.
        void StartWork(string phase, Func<string> work)
        {
            // Busy state, a cleared QR flag, the start time and the phase are all set before the
            // timer and the thread start, so the first tick never shows the previous job.
            SetBusy(true);
            showQrWhenDone = false;
            restartStarted = DateTime.UtcNow;
            restartPhase = phase;
            // Read here, on the UI thread, so an administrator prompt has an owner.
            ownerHandle = this.Handle;
            restartTimer.Start();
            // Shows "phase... 0 s" at once instead of after the first 500 ms tick.
            ShowRestartProgress(null, EventArgs.Empty);

            // An exception in the job becomes a "Failed: ..." outcome. The result goes back to the
            // UI thread through BeginInvoke, and its failure is ignored, which covers a window
            // already closed.
            var t = new Thread(delegate()
            {
                string outcome;
                try   { outcome = work(); }
                catch (Exception ex) { outcome = "Failed: " + ex.Message; }
                try { BeginInvoke(new MethodInvoker(delegate() { WorkDone(outcome); })); }
                catch { }
            });
            // A foreground thread keeps the process alive until the job finishes even after the
            // window closes, which is what the Close tooltip promises.
            t.IsBackground = false;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// Runs on the UI thread. Detect comes before Status, so the job's outcome replaces
        /// Detect's "Detected."; the QR dialog opens last, over fresh banners.
        /// </summary>
        void WorkDone(string outcome)
        {
            restartTimer.Stop();
            SetBusy(false);
            Detect(quiet: true);
            Status(outcome);
            if (showQrWhenDone) ShowQr();
        }

        void ShowRestartProgress(object sender, EventArgs e)
        {
            // Whole seconds, truncated: 7.8 s elapsed shows "Stopping wa-bridge... 7 s".
            int s = (int)(DateTime.UtcNow - restartStarted).TotalSeconds;
            Status(restartPhase + "... " + s + " s");
        }

        /// <summary>
        /// Only Restart, Reset, Detect and Send are locked; Mail, Copy, Save and Close stay usable
        /// while a job runs.
        /// </summary>
        void SetBusy(bool on)
        {
            btnRestart.Enabled = !on;
            btnReset.Enabled   = !on;
            btnDetect.Enabled  = !on;
            btnSend.Enabled    = !on;
            Cursor = on ? Cursors.AppStarting : Cursors.Default;
        }

        // May be called from the worker thread, so it goes through Invoke.
        bool Ask(string question)
        {
            // Invoke blocks the worker until the user answers on the UI thread, then unboxes the
            // bool.
            return (bool)Invoke(new Func<bool>(delegate()
            {
                return MessageBox.Show(this, question, Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            }));
        }

        // Stop the service, start it, and wait until it says something.
        string Restart(string url)
        {
            // Stop, then Start. A Denied from either skips the rest and restarts the whole service
            // as administrator; any other failure is returned as it is.
            string res = StopService();
            if (res == null) res = StartService();
            if (res == Denied) res = RestartAsAdmin();
            if (res != null) return res;

            string body;
            // The service counts as up only once /license answers with a machine id; body holds
            // that answer.
            res = WaitForAnswer(url, out body);
            if (res != null) return res;

            // When the service has no licence yet, give it time to collect an
            // approved one, so the button completes a first licence without a
            // second restart. Best effort: "not approved yet" and "no answer"
            // are not errors here.
            if (Json.Value(body, "licensed") != "true" &&
                Json.Value(body, "hub") == "pending")
            {
                // Polls /license about once a second for up to 30 s while hub stays "pending". A
                // failed poll keeps the previous body, so the loop ends only on a new hub value or
                // the deadline.
                restartPhase = "Collecting the licence for this PC";
                var until = DateTime.UtcNow.AddSeconds(LicenceWaitSeconds);
                while (DateTime.UtcNow < until && Json.Value(body, "hub") == "pending")
                {
                    Thread.Sleep(1000);
                    try { body = HttpGet(url + "license", 2500); } catch { }
                }
            }

            // The final body chooses the message: licensed with hub "delivered" gives "Restarted -
            // licence collected, expires ...", licensed otherwise "Restarted - licensed".
            string hub = Json.Value(body, "hub");
            if (Json.Value(body, "licensed") == "true")
            {
                string expires = Json.Value(body, "expires");
                string note = hub == "delivered" ? "Restarted - licence collected" : "Restarted - licensed";
                return note + (string.IsNullOrEmpty(expires) ? "." : ", expires " + expires + ".");
            }
            // "not-ready" gets its own advice; other hub values get HubText's wording, or nothing
            // when HubText gives "".
            if (hub == "not-ready")
                return "Restarted - not approved yet. Approvals are signed every 5 minutes; try again then.";
            string why = HubText(hub, null);
            return "Restarted, but still not licensed" + (why.Length > 0 ? ": " + why + "." : ".");
        }

        string RestartAsAdmin()
        {
            // Looks for nssm.exe in the service folder first, then beside this program; without it
            // there is no administrator route.
            string nssm = NssmPath();
            if (nssm == null)
                return "This Windows user may not restart wa-bridge, and nssm.exe is not there to do it as administrator.";

            if (!Ask("Windows does not let this user restart the wa-bridge service.\r\n\r\n" +
                     "Restart it as administrator?"))
                return "Not restarted - it needs administrator rights on this PC.";

            restartPhase = "Restarting wa-bridge as administrator";
            // Runs nssm.exe elevated with "restart wa-bridge"; its exit code decides success, and
            // null means restarted.
            return RunElevated(nssm, "restart wa-bridge", "nssm restart");
        }

        // Unpair, then wait for the new QR code. The work is tried as this user
        // first; administrator rights are asked for only when Windows refuses.
        string Reset(string url)
        {
            // Tried as this user first. Only a Denied result asks for administrator rights, which
            // starts this same program elevated with ResetArg; Main sends that run to
            // ElevatedReset, whose exit code 0 becomes null here.
            string res = ResetCore();
            if (res == Denied)
            {
                if (!Ask("Windows does not let this user stop wa-bridge or empty its session folder.\r\n\r\n" +
                         "Reset the pairing as administrator?"))
                    return "Not reset - it needs administrator rights on this PC.";

                restartPhase = "Resetting the pairing as administrator";
                res = RunElevated(Application.ExecutablePath, ResetArg, "The reset");
            }
            if (res != null) return res;

            string body;
            res = WaitForAnswer(url, out body);
            // The unpairing already happened, so even a silent service is reported as "Unpaired,
            // but ...".
            if (res != null) return "Unpaired, but " + res;
            // Without a licence the service offers no QR code, so there is nothing to wait for.
            if (Json.Value(body, "licensed") != "true")
                return "Unpaired. wa-bridge is not licensed, so it offers a QR code only once it is.";

            restartPhase = "Waiting for the new QR code";
            // Polls /state about once a second for up to 60 s. qrPending ends the wait and sets
            // showQrWhenDone for WorkDone; connected means the service logged in with credentials
            // kept outside the emptied folder. Failed polls are ignored until the deadline.
            var deadline = DateTime.UtcNow.AddSeconds(QrWaitSeconds);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    string st = HttpGet(url + "state", 2500);
                    if (Json.Value(st, "qrPending") == "true")
                    {
                        showQrWhenDone = true;
                        return "Unpaired. Scan the new QR code with the phone.";
                    }
                    if (Json.Value(st, "connected") == "true")
                        return "wa-bridge reconnected without a QR code - its credentials are " +
                               "not in the folder that was emptied. Check sessionFilePath in config.json.";
                }
                catch { }
                Thread.Sleep(1000);
            }
            return "Unpaired, but no QR code came within " + QrWaitSeconds +
                   " s. Try Show QR in talneria.";
        }

        // The whole reset without any prompt: stop the service, empty the
        // session folder, remove the QR file, and start the service again.
        // Returns Denied when Windows refused this user, null when it worked,
        // and otherwise the reason it failed.
        static string ResetCore()
        {
            // Static and free of prompts, so the elevated child can run it without a window;
            // restartPhase is still set, but in the child no timer reads it.
            string dir = ServiceFolder();
            if (dir == null)
                return "The wa-bridge service's folder could not be found.";

            string problem;
            string folder = SessionFolder(dir, out problem);
            if (folder == null) return problem;

            // The service is stopped before anything is deleted, so its files are released; a
            // Denied from Stop goes straight back to Reset.
            problem = StopService();
            if (problem != null) return problem;

            restartPhase = "Emptying the session folder";
            Thread.Sleep(3000);   // let the service release its last file handles

            // The empty-folder result is held while the service is started anyway, so a failed
            // wipe does not leave it stopped. The wipe's reason wins: a denied wipe with a good
            // start returns Denied, and Reset then offers the administrator run.
            string wiped = EmptyFolder(folder);

            // qr.png is written by the service that was just stopped; without
            // this Reset would show this PC the old code instead of the new one.
            try { File.Delete(Path.Combine(dir, "qr.png")); } catch { }

            string started = StartService();
            return wiped ?? started;
        }

        // Files still held open are retried a few times, a second apart; a
        // refusal by Windows comes back as Denied.
        static string EmptyFolder(string folder)
        {
            // CreateDirectory first, so a missing folder simply counts as emptied. Attributes are
            // reset so read-only files can be deleted. UnauthorizedAccessException returns Denied
            // at once without a retry; IOException is retried, five attempts in all with four
            // one-second pauses, before the reason is returned.
            const int attempts = 5;
            for (int tries = 1; tries <= attempts; tries++)
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    foreach (string file in Directory.GetFiles(folder))
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    foreach (string dir in Directory.GetDirectories(folder))
                        Directory.Delete(dir, true);
                    return null;
                }
                catch (UnauthorizedAccessException) { return Denied; }
                catch (IOException ex)
                {
                    if (tries >= attempts)
                        return "Could not empty " + folder + " - something still has those files open. " + ex.Message;
                    Thread.Sleep(1000);
                }
            }
            return null;
        }

        // --reset-pairing: what the elevated child launched above runs instead
        // of showing the window. Exit status says whether the work happened; the
        // reason goes in a dialog, because this child shows nothing else.
        static int ElevatedReset()
        {
            // Exit code 0 means reset; RunElevated turns any other code into "failed (exit n)",
            // while the reason itself goes into the dialog below.
            string problem = ResetCore();
            if (problem == null) return 0;

            // This run already has administrator rights, so the Denied sentinel becomes readable
            // text.
            if (problem == Denied)
                problem = "Windows refused the reset even to an administrator.";
            MessageBox.Show(problem, "wa-bridge Manager - Reset pairing",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        void ShowQr()
        {
            // The dialog is given the normalised gateway; OK counts as paired, and f.Me holds the
            // WhatsApp id turned into "+digits" for the message.
            string gw = Gateway();
            using (var f = new QrForm(gw))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // Detect runs before the status line, so its "Detected." is replaced by the
                    // paired message.
                    Detect(quiet: true);
                    string n = WhatsAppNumber(f.Me);
                    Status("Paired - WhatsApp is connected" +
                        (n.Length > 0 ? " as " + n : "") + ".");
                }
                else Status("Not paired yet. Scan the QR code in talneria: Help > WhatsApp API Setting > Show QR.");
            }
        }

        // Waits until the service answers /license with a machine id; any such
        // answer counts. Gives up early when the service has stopped again.
        static string WaitForAnswer(string url, out string body)
        {
            // Polls once a second, plus up to the 2500 ms timeouts of a failed GET, for up to 120
            // s. Only a /license answer with a machineId field counts, and a service seen stopped
            // or paused ends the wait early.
            restartPhase = "Waiting for wa-bridge to answer";
            body = null;
            var deadline = DateTime.UtcNow.AddSeconds(AnswerWaitSeconds);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    string j = HttpGet(url + "license", 2500);
                    if (Json.Value(j, "machineId") != null)
                    {
                        body = j;
                        return null;
                    }
                }
                catch { }

                if (ServiceDown())
                    return "wa-bridge started, then stopped - the reason is in logs\\service-err.log beside it.";

                Thread.Sleep(1000);
            }
            // AnswerWaitSeconds / 60 is whole minutes: 120 gives "2 minutes".
            return "wa-bridge is running but did not answer within " +
                (AnswerWaitSeconds / 60) + " minutes.";
        }

        // Waits up to 60 s for the service to stop, so Start is safe to call
        // after it. Returns why it could not, or null.
        static string StopService()
        {
            // Already stopped returns null at once, without a phase. StopPending is only waited
            // on, because Stop is not sent a second time. The wait throws TimeoutException after
            // 60 s, and other InvalidOperationExceptions, such as an access refusal, go to
            // ServiceError.
            try
            {
                using (var sc = new ServiceController(ServiceName))
                {
                    if (sc.Status == ServiceControllerStatus.Stopped) return null;
                    restartPhase = "Stopping wa-bridge";
                    if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                }
                return null;
            }
            catch (System.ServiceProcess.TimeoutException) { return "wa-bridge did not stop in time."; }
            catch (InvalidOperationException ex) { return ServiceError("stop", ex); }
        }

        /// <summary>
        /// Paused resumes with Continue and Stopped starts with Start; in any other state, such as
        /// StartPending or Running, it only waits, up to 30 s, for Running.
        /// </summary>
        static string StartService()
        {
            try
            {
                using (var sc = new ServiceController(ServiceName))
                {
                    restartPhase = "Starting wa-bridge";
                    if (sc.Status == ServiceControllerStatus.Paused)
                        sc.Continue();
                    else if (sc.Status == ServiceControllerStatus.Stopped)
                        sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
                return null;
            }
            catch (System.ServiceProcess.TimeoutException) { return "wa-bridge did not start in time."; }
            catch (InvalidOperationException ex) { return ServiceError("start", ex); }
        }

        /// <summary>
        /// The outcome meaning Windows refused this user. Restart and Reset compare against it to
        /// switch to the administrator route, and ElevatedReset replaces it with readable text.
        /// </summary>
        const string Denied = "denied";

        // Windows' own reason is on the inner exception. Code 5, access denied,
        // becomes Denied so the caller can ask for administrator rights.
        static string ServiceError(string doing, InvalidOperationException ex)
        {
            // Without a Win32Exception inside, the outer exception's message is used instead.
            var win = ex.InnerException as Win32Exception;
            if (win != null && win.NativeErrorCode == 5) return Denied;
            return "Windows could not " + doing + " wa-bridge: " +
                (win != null ? win.Message : ex.Message);
        }

        // Runs the file as administrator through the runas verb and waits up to
        // three minutes for it to finish.
        string RunElevated(string file, string args, string what)
        {
            try
            {
                // The runas verb needs UseShellExecute, which makes Windows show the administrator
                // prompt; the working folder is the program's own.
                var psi = new ProcessStartInfo(file, args);
                psi.Verb = "runas";
                psi.UseShellExecute = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.WorkingDirectory = Path.GetDirectoryName(file);

                // The form's window owns the administrator prompt.
                psi.ErrorDialogParentHandle = ownerHandle;
                using (var proc = Process.Start(psi))
                {
                    // 180000 ms is the three minutes; a non-zero exit code is reported with its
                    // number.
                    if (!proc.WaitForExit(180000))
                        return what + " did not finish within 3 minutes.";
                    if (proc.ExitCode != 0)
                        return what + " as administrator failed (exit " + proc.ExitCode + ").";
                }
                return null;
            }
            catch (Win32Exception ex)
            {
                // 1223 is the administrator prompt being cancelled, not a fault.
                if (ex.NativeErrorCode == 1223)
                    return "Nothing was done - the administrator prompt was cancelled.";
                // Any other shell failure, such as a missing file, returns Windows' message.
                return "Could not run " + what + " as administrator: " + ex.Message;
            }
        }

        // The service's folder: AppDirectory under its registry Parameters key.
        static string ServiceFolder()
        {
            try
            {
                // Reads AppDirectory under the service's Parameters key, strips quotes, spaces and
                // trailing backslashes, and accepts only an existing folder longer than three
                // characters, so "C:" or "C:\" is refused. Any error, including a missing key,
                // returns null.
                using (var k = Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Services\" + ServiceName + @"\Parameters"))
                {
                    if (k == null) return null;
                    string v = (k.GetValue("AppDirectory") as string ?? "")
                        .Replace("\"", "").Trim().TrimEnd('\\');
                    if (v.Length > 3 && Directory.Exists(v)) return v;
                }
            }
            catch { }
            return null;
        }

        // config.json's sessionFilePath, resolved against the wa-bridge folder.
        static string SessionFolder(string dir, out string problem)
        {
            // An unreadable config.json or a missing sessionFilePath falls back to "./session".
            // Slashes become backslashes and the path is resolved against the service folder:
            // "C:\wa-bridge" with "./session" gives "C:\wa-bridge\session". An absolute
            // sessionFilePath replaces the folder entirely.
            problem = null;

            string cfg = null;
            try { cfg = Json.Value(File.ReadAllText(Path.Combine(dir, "config.json")), "sessionFilePath"); }
            catch { }
            if (string.IsNullOrEmpty(cfg)) cfg = "./session";

            string folder;
            try { folder = Path.GetFullPath(Path.Combine(dir, cfg.Replace('/', '\\'))).TrimEnd('\\'); }
            catch (Exception ex) { problem = "sessionFilePath in config.json is not a usable path: " + ex.Message; return null; }

            // Never empty a drive root, the service folder or a folder above it.
            string root = (Path.GetPathRoot(folder) ?? "").TrimEnd('\\');
            // Also refused: anything shorter than eight characters. The prefix test appends
            // backslashes to both sides, so with folder "C:\wa-bridge" and service folder
            // "C:\wa-bridge", the folder itself matches and is refused, while "C:\wa-bridge-old"
            // would not count as a parent.
            if (folder.Length < 8 ||
                string.Equals(folder, root, StringComparison.OrdinalIgnoreCase) ||
                (dir + "\\").StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))
            { problem = "sessionFilePath in config.json points at " + folder + ", which will not be emptied."; return null; }

            return folder;
        }

        // Whether this wa-bridge answers on a network address, which decides
        // only the wording of the confirmation: resetting then unpairs every
        // workstation that sends through it.
        static bool ServesOffice(string dir)
        {
            string bind = null;
            try { bind = Json.Value(File.ReadAllText(Path.Combine(dir, "config.json")), "bind"); }
            catch { }
            if (string.IsNullOrEmpty(bind)) return false;
            bind = bind.Trim();
            return !(bind == "localhost" || bind == "::1" || bind.StartsWith("127."));
        }

        static string NssmPath()
        {
            string dir = ServiceFolder();
            if (dir != null && File.Exists(Path.Combine(dir, "nssm.exe")))
                return Path.Combine(dir, "nssm.exe");
            // Application.StartupPath is this program's own folder, the fallback location.
            string beside = Path.Combine(Application.StartupPath, "nssm.exe");
            return File.Exists(beside) ? beside : null;
        }

        static bool ServiceInstalled()
        {
            // Scans every installed service for the name, ignoring case, and disposes each
            // controller; any error reads as not installed.
            bool found = false;
            try
            {
                foreach (var sc in ServiceController.GetServices())
                    using (sc)
                        if (string.Equals(sc.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase))
                            found = true;
            }
            catch { }
            return found;
        }

        // True when the service has stopped or is paused.
        static bool ServiceDown()
        {
            // Any error reads as not down, so WaitForAnswer keeps waiting until its deadline
            // instead of giving up early.
            try
            {
                using (var sc = new ServiceController(ServiceName))
                {
                    var s = sc.Status;
                    return s == ServiceControllerStatus.Stopped || s == ServiceControllerStatus.Paused;
                }
            }
            catch { return false; }
        }

        // Whether this PC is the one named in the URL.
        static bool IsThisPc(string host)
        {
            if (string.IsNullOrEmpty(host)) return false;
            // Uri.Host wraps IPv6 literals in brackets, which must go before IPAddress.TryParse
            // can read them.
            host = host.Trim('[', ']');
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;

            string me = Environment.MachineName;
            // The bare machine name, or any dotted name starting with it, such as
            // "PC1.office.local" for machine PC1, counts as this PC.
            if (string.Equals(host, me, StringComparison.OrdinalIgnoreCase) ||
                host.StartsWith(me + ".", StringComparison.OrdinalIgnoreCase))
                return true;

            // Any other name, an alias for instance, is not resolved and reads as another PC; an
            // IP literal matches loopback or one of the addresses DNS gives for this host name.
            IPAddress ip;
            if (!IPAddress.TryParse(host, out ip)) return false;
            if (IPAddress.IsLoopback(ip)) return true;
            try
            {
                foreach (var a in Dns.GetHostAddresses(Dns.GetHostName()))
                    if (a.Equals(ip)) return true;
            }
            catch { }
            return false;
        }

        #endregion

        #region The what-to-ask-for half

        /// <summary>
        /// Shared by both banners: green for good, amber for a warning, red for a problem, grey for
        /// unknown.
        /// </summary>
        static readonly Color OkColour   = Color.FromArgb(30, 123, 69);
        static readonly Color WarnColour = Color.FromArgb(154, 91, 0);
        static readonly Color BadColour  = Color.FromArgb(180, 35, 24);
        static readonly Color IdleColour = Color.FromArgb(95, 107, 118);

        /// <summary>
        /// Order matters: the licence is evaluated before it is shown, and the request type is
        /// locked before Compose, so the text's NEW/RENEWAL matches the radios.
        /// </summary>
        void RefreshStatus()
        {
            EvaluateLicence();
            ShowLicence();
            ShowConnection();
            LockRequestType();
            Compose();
        }

        void EvaluateLicence()
        {
            // Every result is cleared first, so an early return leaves Unknown with nothing from
            // an earlier run.
            lic = LicenseState.Unknown;
            licIssuedTo = null; licExpires = null; licDaysLeft = 0; licFromFile = false;

            // When the service answers, its own verdict is the authority. Only
            // when wa-bridge is down do we fall back to the file beside this tool.
            if (svc.Reached)
            {
                licIssuedTo = svc.IssuedTo;
                licExpires  = svc.Expires;
                string msg  = svc.Message ?? "";
                // Licensed goes by expiry. An unlicensed service without issuedTo has never had a
                // licence; a message containing "issued to machine" means another PC's licence;
                // any other unlicensed answer with an issuedTo counts as expired.
                if (svc.Licensed == "true")
                {
                    lic = ByExpiry();
                }
                else if (string.IsNullOrEmpty(svc.IssuedTo))
                {
                    lic = LicenseState.NotLicensed;
                }
                else if (msg.IndexOf("issued to machine", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    lic = LicenseState.OtherPc;
                }
                else
                {
                    lic = LicenseState.Expired;
                }
                return;
            }

            string path, json;
            try
            {
                // A missing or unreadable file returns with Unknown and licFromFile still false.
                path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), LicenceFile);
                if (!File.Exists(path)) return;
                json = File.ReadAllText(path, Encoding.UTF8);
            }
            catch { return; }

            // From here the banner says the verdict came from the file; a wrong product or a
            // missing signature field makes it NotLicensed.
            licFromFile = true;
            if (Json.Value(json, "product") != ServiceName ||
                string.IsNullOrEmpty(Json.Value(json, "signature")))
            {
                lic = LicenseState.NotLicensed;
                return;
            }
            licIssuedTo = Json.Value(json, "issuedTo");
            licExpires  = Json.Value(json, "expires");

            string bound = Json.Value(json, "machineId");
            string id    = EffectiveId();
            // An empty bound id or "ANY" fits every PC, and an unknown local id skips the
            // comparison, so only two known, different ids give OtherPc.
            if (!string.IsNullOrEmpty(bound) && bound != "ANY" && id.Length > 0 &&
                !string.Equals(bound, id, StringComparison.OrdinalIgnoreCase))
            {
                lic = LicenseState.OtherPc;
                return;
            }
            lic = ByExpiry();
        }

        LicenseState ByExpiry()
        {
            DateTime d;
            // "never", empty or unparsable expiry counts as Active with licDaysLeft left at 0.
            if (IsNever(licExpires) ||
                !DateTime.TryParseExact(licExpires, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out d))
                return LicenseState.Active;

            // Whole days from today: an expiry 10 days ahead gives 10 and Expiring, today gives 0
            // ("expires TODAY"), yesterday gives -1 and Expired.
            licDaysLeft = (d.Date - DateTime.Today).Days;
            if (licDaysLeft < 0)                  return LicenseState.Expired;
            if (licDaysLeft <= RenewWithinDays)   return LicenseState.Expiring;
            return LicenseState.Active;
        }

        static bool IsNever(string expires)
        {
            return string.IsNullOrEmpty(expires) || expires == "never";
        }

        static string NiceDate(string ymd)
        {
            // "yyyy-MM-dd" becomes "dd MMM yyyy" with invariant month names; anything else is
            // shown as it stands, or "-" when empty.
            DateTime d;
            if (!DateTime.TryParseExact(ymd, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out d))
                return Dash(ymd);
            return d.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
        }

        string LicenceTitle()
        {
            // The headline for each state; Expiring counts days, with "1 day" singular and 0 shown
            // as TODAY.
            switch (lic)
            {
                case LicenseState.Active:
                    return "LICENSED" + Sep + (IsNever(licExpires) ? "never expires"
                                                                   : "expires " + NiceDate(licExpires));
                case LicenseState.Expiring:
                    return "LICENSED" + Sep + (licDaysLeft == 0 ? "expires TODAY"
                                              : "expires in " + licDaysLeft + (licDaysLeft == 1 ? " day" : " days"));
                case LicenseState.Expired:
                    return "LICENCE EXPIRED" + (IsNever(licExpires) ? "" : Sep + NiceDate(licExpires));
                case LicenseState.OtherPc:
                    return "LICENCE IS FOR ANOTHER PC";
                case LicenseState.NotLicensed:
                    return "NOT LICENSED";
                default:
                    return "LICENCE UNKNOWN";
            }
        }

        void ShowLicence()
        {
            // Colour and second line by state; Unknown means neither the service nor a licence
            // file gave an answer.
            Color bg; string detail;
            switch (lic)
            {
                case LicenseState.Active:
                    bg = OkColour;
                    detail = "Issued to " + Dash(licIssuedTo);
                    break;
                case LicenseState.Expiring:
                    bg = WarnColour;
                    detail = "Issued to " + Dash(licIssuedTo) + "  ·  last day " + NiceDate(licExpires) + "  ·  ask for a renewal now";
                    break;
                case LicenseState.Expired:
                    bg = BadColour;
                    detail = "Issued to " + Dash(licIssuedTo) + "  ·  ask for a renewal";
                    break;
                case LicenseState.OtherPc:
                    bg = BadColour;
                    detail = "The licence here was issued to a different machine id - this PC needs its own";
                    break;
                case LicenseState.NotLicensed:
                    bg = BadColour;
                    detail = licFromFile ? "The licence file beside this tool is not a valid " + ServiceName + " licence"
                                         : "No licence has been issued to this PC yet";
                    break;
                default:
                    bg = IdleColour;
                    detail = "The " + ServiceName + " service is not running and no licence file was found beside this tool";
                    break;
            }
            // File verdicts say so on the detail line in every state.
            if (licFromFile) detail += "   (from licence file)";

            pnlLicence.BackColor = bg;
            lblLicTitle.Text  = LicenceTitle();
            lblLicDetail.Text = detail;
        }

        void ShowConnection()
        {
            // The order of tests matters: connected is checked before the licence, so a connected
            // service is green even if its licence answer says otherwise.
            Color bg; string line;
            if (!svc.Reached)
            {
                bg = IdleColour;
                line = "SERVICE NOT RUNNING";
            }
            else if (!svc.StateReached)
            {
                // The identity answered but /state did not: say the service is
                // up and leave WhatsApp out rather than guess at it.
                bg = OkColour;
                line = "SERVICE RUNNING";
            }
            else if (svc.Connected == "true")
            {
                string n = WhatsAppNumber(svc.Me);
                bg = OkColour;
                line = "SERVICE RUNNING" + Sep + "WHATSAPP CONNECTED" + (n.Length > 0 ? "  " + n : "");
            }
            else if (svc.Licensed != "true")
            {
                // No session exists yet without a licence, so no QR either.
                bg = WarnColour;
                line = "SERVICE RUNNING" + Sep + "WHATSAPP OFF UNTIL LICENSED";
            }
            else if (svc.QrPending == "true")
            {
                bg = WarnColour;
                line = "SERVICE RUNNING" + Sep + "SCAN THE QR CODE";
            }
            else
            {
                bg = WarnColour;
                line = "SERVICE RUNNING" + Sep + "WHATSAPP NOT CONNECTED";
            }

            pnlConn.BackColor = bg;
            lblConn.Text = line;
        }

        // The digits before the first ':' or '@' of a WhatsApp id, as "+digits".
        // Empty when there is no id or it does not start with a number.
        internal static string WhatsAppNumber(string jid)
        {
            // Example: "12345:6@x" gives "+12345", and "abc@x" gives "" because the part before
            // the cut is not all digits.
            if (string.IsNullOrEmpty(jid)) return "";
            int cut = jid.IndexOfAny(new char[] { ':', '@' });
            string num = cut < 0 ? jid : jid.Substring(0, cut);
            if (num.Length == 0) return "";
            foreach (char c in num)
                if (!char.IsDigit(c)) return "";
            return "+" + num;
        }

        void LockRequestType()
        {
            // Only an issued licence allows a renewal; OtherPc counts as none, because this PC
            // needs its own.
            bool hasLicence = lic == LicenseState.Active || lic == LicenseState.Expiring || lic == LicenseState.Expired;
            bool noLicence  = lic == LicenseState.NotLicensed || lic == LicenseState.OtherPc;

            if (hasLicence)
            {
                rbRenew.Enabled = true; rbRenew.Checked = true;
                rbNew.Enabled   = false;
                lblTypeHint.Text = "A licence is already issued to this PC, so only a renewal can be asked for.";
            }
            else if (noLicence)
            {
                rbNew.Enabled   = true; rbNew.Checked = true;
                rbRenew.Enabled = false;
                lblTypeHint.Text = lic == LicenseState.OtherPc
                    ? "The licence here belongs to another PC. Ask for a new one for this PC."
                    : "There is no licence on this PC to renew, so this is a new licence request.";
            }
            else
            {
                // Unknown leaves both radios enabled and keeps whichever is checked.
                rbNew.Enabled = true; rbRenew.Enabled = true;
                lblTypeHint.Text = "Start the " + ServiceName + " service and press Detect to check for an existing licence.";
            }
        }

        /// <summary>
        /// Shared handler for the text boxes and both radios.
        /// </summary>
        void Recompose(object sender, EventArgs e) { Compose(); }

        /// <summary>
        /// The running service's id comes first, then the computed one, else "". The same order is
        /// used by Compose, ValidateRequest, Post and the save file name.
        /// </summary>
        string EffectiveId()
        {
            if (svc.Reached && !string.IsNullOrEmpty(svc.MachineId)) return svc.MachineId;
            if (computedId != null) return computedId;
            return "";
        }

        string Subject()
        {
            string id = EffectiveId();
            // Example: "wa-bridge licence RENEWAL - Jo - <id>", with "-" for an empty name or id.
            return ServiceName + " licence " + (rbRenew.Checked ? "RENEWAL" : "REQUEST") +
                   " - " + Dash(txtName.Text.Trim()) + " - " + Dash(id);
        }

        static string Dash(string s) { return string.IsNullOrEmpty(s) ? "-" : s; }

        void Compose()
        {
            var sb = new StringBuilder();
            // Each line is built from current state, so the text is rebuilt as a whole and any
            // manual edit to it is replaced.
            sb.AppendLine(ServiceName + " LICENCE " + (rbRenew.Checked ? "RENEWAL" : "REQUEST"));
            sb.AppendLine();
            sb.AppendLine("Name         : " + Dash(txtName.Text.Trim()));
            sb.AppendLine("Mobile       : " + Dash(txtMobile.Text.Trim()));
            sb.AppendLine("Machine id   : " + Dash(EffectiveId()));
            // A licence id with no digits reads as 0 and prints as "(not known)".
            sb.AppendLine("Licence id   : " + (LicId() == 0 ? "(not known)" : LicId().ToString()));
            sb.AppendLine("Licence here : " + LicenceTitle().Replace(Sep, " - ") + (licFromFile ? " (from licence file)" : ""));
            sb.AppendLine("Id source    : " + IdSourceText());
            sb.AppendLine("Host         : " + Dash(lblHost.Text));
            sb.AppendLine("Windows user : " + Dash(lblUser.Text));
            // Local time with its UTC offset, formatted the same way under every culture.
            sb.AppendLine("Requested    : " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture));
            sb.AppendLine();
            sb.AppendLine(string.Format("-- reported by the {0} service on this PC --", ServiceName));
            if (svc.Reached)
            {
                sb.AppendLine("Gateway      : " + Gateway() + " (answered)");
                sb.AppendLine("Licensed     : " + (svc.Licensed == "true" ? "yes" : "no"));
                sb.AppendLine("Message      : " + Dash(svc.Message));
                sb.AppendLine("Issued to    : " + Dash(svc.IssuedTo));
                sb.AppendLine("Expires      : " + Dash(svc.Expires));
                sb.AppendLine("Service host : " + Dash(svc.Hostname));
                // Printed only when both ids exist and differ, ignoring case, so whoever receives
                // it sees both values.
                if (computedId != null && !string.IsNullOrEmpty(svc.MachineId) &&
                    !string.Equals(computedId, svc.MachineId, StringComparison.OrdinalIgnoreCase))
                {
                    sb.AppendLine();
                    sb.AppendLine("*** ID MISMATCH - sign for the service's id, not this tool's ***");
                    sb.AppendLine("    service computed : " + svc.MachineId);
                    sb.AppendLine("    tool computed    : " + computedId);
                    sb.AppendLine("    The service is authoritative: its id is what verify() checks.");
                }
            }
            else
            {
                sb.AppendLine("Gateway      : " + Gateway() + " (no answer)");
                sb.AppendLine("                the service is not running on this PC yet,");
                sb.AppendLine("                which is normal for a first licence request.");
            }
            sb.AppendLine();
            sb.AppendLine("-- sent by " + ServiceName + "-manager " + Version + " --");
            txtBody.Text = sb.ToString();
        }

        string IdSourceText()
        {
            // Same priority as EffectiveId; a Source other than "machineguid" without a service id
            // reads as unknown.
            if (svc.Reached && !string.IsNullOrEmpty(svc.MachineId))
                return "the running " + ServiceName + " service";
            if (MachineId.Source == "machineguid") return "Windows MachineGuid";
            return "unknown - could not read MachineGuid";
        }

        #endregion

        #region Send

        bool ValidateRequest()
        {
            // The name needs at least two characters once trimmed. The mobile counts only its
            // digits, so spaces, dashes and a leading "+" are ignored, and at least ten are
            // required.
            if (txtName.Text.Trim().Length < 2)
            {
                Status("Type your name first - a licence has to be issued to somebody.");
                txtName.Focus(); return false;
            }
            string digits = Regex.Replace(txtMobile.Text, "[^0-9]", "");
            if (digits.Length < 10)
            {
                Status("A 10-digit mobile number, please - it is how you get called back.");
                txtMobile.Focus(); return false;
            }
            if (EffectiveId().Length == 0)
            {
                Status("No machine id. Press Detect with the service running, or paste the id from " +
                    ServiceName + "-win-x64.exe --machine-id");
                return false;
            }
            // Settings are saved only once every check passes, so both Send and Mail remember the
            // fields.
            Settings.Save(txtName.Text.Trim(), txtMobile.Text.Trim(), txtGateway.Text.Trim(), txtLicId.Text.Trim());
            return true;
        }

        // Opens the mail program with the same request, for a PC that cannot
        // reach the licence server.
        void OnMail(object sender, EventArgs e)
        {
            if (!ValidateRequest()) return;

            string body = txtBody.Text;
            // Subject and body are escaped with Uri.EscapeDataString, so line breaks and '&'
            // survive the link.
            string link = "mailto:" + MailTo +
                "?subject=" + Uri.EscapeDataString(Subject()) +
                "&body="    + Uri.EscapeDataString(body);

            // Mail programs may stop reading a mailto: past roughly 2000
            // characters, so a long body is cut down and marked as trimmed.
            if (link.Length > 1900)
            {
                const string trimmed = "\r\n[trimmed - press Copy for the full text]";
                // Starts from the full length and rebuilds the whole link each round. A
                // 2500-character body is tried at 2400, then 2300, and so on; the loop stops once
                // the link fits or the kept part reaches 200 characters.
                int cut = body.Length;
                // Take off 100 characters at a time until the link fits.
                while (link.Length > 1900 && cut > 200)
                {
                    cut -= 100;
                    link = "mailto:" + MailTo +
                        "?subject=" + Uri.EscapeDataString(Subject()) +
                        "&body="    + Uri.EscapeDataString(body.Substring(0, cut) + trimmed);
                }
            }

            try
            {
                // The shell hands a mailto: link to the registered mail handler; with none,
                // Process.Start throws and the catch below explains it.
                Process.Start(link);
                Status("Your mail program has been opened with the request - press Send in it.");
            }
            catch (Exception ex)
            {
                Status("No mail program is set up on this PC (" + ex.Message + "). " +
                       "Press Copy and paste it into WhatsApp or webmail instead.");
                MessageBox.Show(this,
                    "Windows could not open a mail program.\r\n\r\n" +
                    "Press Copy, then paste the request into WhatsApp or webmail and send it to " + MailTo + ".",
                    "No mail program", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        void OnCopy(object sender, EventArgs e)
        {
            try
            {
                // The clipboard needs an STA thread, which Main's attribute provides.
                Clipboard.SetText(txtBody.Text);
                Status("Copied. Paste it into WhatsApp or e-mail to " + MailTo + ".");
            }
            catch (Exception ex) { Status("Could not reach the clipboard: " + ex.Message); }
        }

        void OnSave(object sender, EventArgs e)
        {
            using (var sd = new SaveFileDialog())
            {
                sd.Title    = "Save the licence request";
                sd.Filter   = "Text file (*.txt)|*.txt|All files (*.*)|*.*";
                // The id's dashes are removed; with no id the name ends "-request-.txt".
                sd.FileName = ServiceName + "-licence-request-" + EffectiveId().Replace("-", "") + ".txt";
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    File.WriteAllText(sd.FileName, txtBody.Text, Encoding.UTF8);
                    Status("Saved to " + sd.FileName);
                }
                catch (Exception ex) { Status("Could not save: " + ex.Message); }
            }
        }

        long LicId()
        {
            // Keeps digits only: "C-0042" gives 42. No digits, or more than a long can hold, which
            // MaxLength 20 allows, gives 0.
            string digits = new string(Array.FindAll(txtLicId.Text.ToCharArray(), char.IsDigit));
            long v;
            return long.TryParse(digits, out v) ? v : 0L;
        }

        // winfas.ini's [User Information] ClientId.
        static string WinfasClientId()
        {
            // Beside this exe first, then the usual talneria folders.
            string[] dirs = new string[] {
                Path.GetDirectoryName(Application.ExecutablePath),
                @"C:\talneria", @"C:\fas", @"C:\talneria\exe", @"C:\Program Files (x86)\rfas"
            };
            // The first folder whose winfas.ini has a non-empty ClientId wins; none gives "".
            foreach (string d in dirs)
            {
                if (string.IsNullOrEmpty(d)) continue;
                string f = Path.Combine(d, "winfas.ini");
                if (!File.Exists(f)) continue;
                string v = IniValue(f, "User Information", "ClientId");
                if (!string.IsNullOrEmpty(v)) return v;
            }
            return "";
        }

        static string IniValue(string file, string section, string key)
        {
            try
            {
                // Blank lines and ';' comments are skipped, and section and key names are compared
                // ignoring case. A line whose '=' comes first has no key and is skipped; the first
                // matching key returns its trimmed value, and a read error gives "".
                bool inSection = false;
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith(";")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    if (!inSection) continue;
                    int eq = line.IndexOf('=');
                    if (eq < 1) continue;
                    if (string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(eq + 1).Trim();
                }
            }
            catch { }
            return "";
        }

        void OnSend(object sender, EventArgs e)
        {
            if (!ValidateRequest()) return;

            // The server base comes from settings, defaulting to DefaultApi, and gets a trailing
            // slash so the path can be appended.
            string api = Settings.Read("Api", DefaultApi);
            if (!api.EndsWith("/")) api += "/";

            // The POST is synchronous on the UI thread and can block up to its 15 s timeouts.
            Cursor = Cursors.WaitCursor;
            btnSend.Enabled = false;
            try
            {
                string result;
                bool sent = Post(api + "api/licence/request", out result);
                if (sent)
                {
                    Status(result);
                    MessageBox.Show(this, result, "Request sent",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    Status(result);
                    var ask = MessageBox.Show(this,
                        result + "\r\n\r\nSend it by e-mail instead?",
                        "Could not reach the licence server",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    // Mailing runs ValidateRequest again, which passes here because nothing
                    // changed.
                    if (ask == DialogResult.Yes) OnMail(sender, e);
                }
            }
            finally
            {
                btnSend.Enabled = true;
                Cursor = Cursors.Default;
            }
        }

        // Hand-written JSON so this tool carries no serialiser.
        bool Post(string url, out string message)
        {
            // licId is a bare number and renewal a bare boolean; the strings pass through Esc, so
            // quotes, backslashes or line breaks in a name cannot break the JSON.
            string json = "{\"licId\":" + LicId() +
                          ",\"machineId\":\""  + Esc(EffectiveId()) + "\"" +
                          ",\"hostname\":\""   + Esc(lblHost.Text) + "\"" +
                          ",\"name\":\""       + Esc(txtName.Text.Trim()) + "\"" +
                          ",\"mobile\":\""     + Esc(txtMobile.Text.Trim()) + "\"" +
                          ",\"renewal\":"      + (rbRenew.Checked ? "true" : "false") + "}";
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method            = "POST";
                req.ContentType        = "application/json";
                req.Accept             = "application/json";
                req.Timeout            = 15000;
                req.ReadWriteTimeout   = 15000;
                req.UserAgent          = ServiceName + "-manager/" + Version;
                byte[] data = Encoding.UTF8.GetBytes(json);
                // ContentLength is set from the UTF-8 byte count before the body is written.
                req.ContentLength = data.Length;
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string body = sr.ReadToEnd();
                    // A success answer without a message field still reports as sent.
                    message = Json.Value(body, "message") ?? "Your request has been sent.";
                    return true;
                }
            }
            catch (WebException wx)
            {
                // A WebException with a response is a non-success status: the server's message
                // wins, then the 429 wording, then the bare code. Without a response the server
                // was not reached at all.
                var resp = wx.Response as HttpWebResponse;
                if (resp != null)
                {
                    try
                    {
                        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        {
                            string body = sr.ReadToEnd();
                            string msg = Json.Value(body, "message");
                            // Rate limit and validation errors are wordings worth keeping.
                            if (!string.IsNullOrEmpty(msg)) { message = msg; return false; }
                        }
                    }
                    catch { }
                    message = resp.StatusCode == (HttpStatusCode)429
                        ? "Too many requests from this connection. Wait ten minutes and try again."
                        : "The licence server answered " + (int)resp.StatusCode + ".";
                    return false;
                }
                message = "Could not reach the licence server (" + wx.Message + ").";
                return false;
            }
            catch (Exception ex)
            {
                message = "Could not send the request (" + ex.Message + ").";
                return false;
            }
        }

        static string Esc(string v)
        {
            // Null and empty both give "". Quotes and backslashes gain a backslash, control
            // characters become spaces, so a newline turns into one space; everything else passes
            // through as it is.
            if (string.IsNullOrEmpty(v)) return "";
            var sb = new StringBuilder(v.Length + 8);
            foreach (char c in v)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append(' ');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        void Status(string s)
        {
            // Single line used by every action; each call replaces the last message.
            lblStatus.Text = s;
        }

        #endregion

        #region Entry

        /// <summary>
        /// Returns the process exit code: 0 after the window closes, or ElevatedReset's result,
        /// which RunElevated reads. Only exactly one argument equal to ResetArg skips the window.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The elevated child started by Reset pairing runs the reset and exits.
            if (args.Length == 1 && args[0] == ResetArg)
                return ElevatedReset();

            Application.Run(new MainForm());
            return 0;
        }

        #endregion
    }
}
