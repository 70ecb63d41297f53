/*
 * Runs a borderless Windows Forms launcher for a game client. It finds the client folder beside
 * the executable, loads saved settings from Config.ini and VoiceConfig.ini into the controls, and
 * starts two background threads: one probes the game server's TCP port, and one syncs client files
 * against a downloaded manifest by SHA-256. Both threads report to the shared status label only
 * through BeginInvoke. Pressing play writes both ini files back, optionally starts the voice
 * client, then starts main.exe in the client folder and closes the launcher.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace SytaTra
{
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// The LAUNCHER_SERVER_IP environment variable, when set, replaces the built-in host.
        /// SITE_URL, MANIFEST_URL, the port probe and the ServerIp written to VoiceConfig.ini all
        /// derive from this one value.
        /// </summary>
        private static readonly string SERVER_IP = Environment.GetEnvironmentVariable("LAUNCHER_SERVER_IP") ?? "203.0.113.10";
        /// <summary>
        /// Only the status probe in CheckServerStatusAsync connects to this port; the voice port is
        /// written separately as a fixed value in SaveConfigIni.
        /// </summary>
        private const int SERVER_PORT = 44405;
        private static readonly string SITE_URL = "http://" + SERVER_IP;
        /// <summary>
        /// Manifest file URLs are appended directly to SITE_URL in CheckUpdatesAsync, so entries
        /// are expected to be root-relative paths starting with a slash.
        /// </summary>
        private static readonly string MANIFEST_URL = SITE_URL + "/updates/manifest.json";

        /// <summary>
        /// Set once in the constructor; every config path, manifest target path and launched
        /// executable is resolved against this folder.
        /// </summary>
        private readonly string _clientDir;
        private readonly string _configPath;
        private readonly string _voiceConfigPath;

        // Resolution labels, indexed by the Resolution value in Config.ini
        private static readonly string[] RESOLUTIONS = {
            "640 x 480",      // 0
            "800 x 600",      // 1
            "1024 x 768",     // 2
            "1280 x 1024",    // 3
            "1280 x 720 (HD)",// 4
            "1366 x 768",     // 5
            "1600 x 900",     // 6
            "1920 x 1080 (Full HD)" // 7
        };

        // LangSelection values as stored in Config.ini: Eng / Por / Spn
        private static readonly string[] LANG_CODES = { "Por", "Eng", "Spn" };
        /// <summary>
        /// Matched to LANG_CODES by position, so the combo index chosen from a label picks the code
        /// at the same index when saving.
        /// </summary>
        private static readonly string[] LANG_LABELS = { "Português", "English", "Español" };

        /// <summary>
        /// Stays null if the embedded resource is missing or unreadable, which leaves the picture
        /// box empty.
        /// </summary>
        private Image _heroImg;
        private Label _lblStatus;
        private ComboBox _cmbRes;
        private ComboBox _cmbLang;
        private ComboBox _cmbMic;
        private CheckBox _chkWindow;
        private CheckBox _chkBorderless;
        private CheckBox _chkVoice;
        private Button _btnPlay;
        private Button _btnSite;
        private Button _btnClose;

        /// <summary>
        /// The call order matters: BuildUi must fill the combo boxes before LoadConfigIni sets
        /// their SelectedIndex, and the handle must exist before the two background checks post
        /// back.
        /// </summary>
        public LauncherForm()
        {
            // Find client directory (main.exe presence check)
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // main.exe beside the launcher wins; otherwise a Client subfolder is tried, and if
            // neither exists the base folder is still used, so OnPlayClick later reports the
            // missing executable.
            if (File.Exists(Path.Combine(baseDir, "main.exe")))
            {
                _clientDir = baseDir;
            }
            else if (File.Exists(Path.Combine(baseDir, "Client", "main.exe")))
            {
                _clientDir = Path.Combine(baseDir, "Client");
            }
            else
            {
                // Fallback to base directory anyway
                _clientDir = baseDir;
            }

            _configPath = Path.Combine(_clientDir, "Config.ini");
            _voiceConfigPath = Path.Combine(_clientDir, "VoiceConfig.ini");

            this.Text = "ElsaRo 97 Original — Launcher";
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(760, 440);
            this.BackColor = Color.FromArgb(8, 10, 18);
            this.DoubleBuffered = true;

            LoadEmbeddedHero();
            BuildUi();
            LoadConfigIni();
            CreateHandle(); // the checks below report through BeginInvoke, which needs the handle
            CheckServerStatusAsync();
            CheckUpdatesAsync();
        }

        private void LoadEmbeddedHero()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                // A null stream (resource name not found) simply skips the image; any decoding
                // exception is swallowed by the empty catch.
                using (Stream stream = asm.GetManifestResourceStream("hero-art.jpg"))
                {
                    if (stream != null)
                        using (Image img = Image.FromStream(stream))
                            _heroImg = new Bitmap(img);
                }
            }
            catch { }
        }

        /// <summary>
        /// Lays out all controls at fixed pixel positions for the 760 x 440 client area set in the
        /// constructor; nothing here reads saved settings.
        /// </summary>
        private void BuildUi()
        {
            // Top drag-bar & close button
            Panel titleBar = new Panel { Left = 0, Top = 0, Width = ClientSize.Width, Height = 36, BackColor = Color.FromArgb(14, 17, 28) };
            // The title bar and its label both start a window drag, since the form has no system
            // border to grab.
            titleBar.MouseDown += DragWindow;

            Label lblTitle = new Label
            {
                Text = "ELSARO 97 ORIGINAL — LAUNCHER OFICIAL",
                Left = 14, Top = 9, Width = 500, Height = 20,
                ForeColor = Color.FromArgb(255, 224, 138),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                BackColor = Color.Transparent
            };
            lblTitle.MouseDown += DragWindow;
            titleBar.Controls.Add(lblTitle);

            _btnClose = new Button
            {
                Text = "X", Left = ClientSize.Width - 36, Top = 4, Width = 30, Height = 28,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(145, 22, 24), ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold), Cursor = Cursors.Hand
            };
            _btnClose.FlatAppearance.BorderSize = 0;
            _btnClose.Click += (s, e) => Close();
            titleBar.Controls.Add(_btnClose);
            this.Controls.Add(titleBar);

            // Hero Image Panel
            PictureBox pic = new PictureBox
            {
                Left = 14, Top = 48, Width = 376, Height = 376,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(10, 12, 20),
                Image = _heroImg
            };
            this.Controls.Add(pic);

            // Right Side Status & Config Form
            int panelX = 406;
            int panelW = 338;

            _lblStatus = new Label
            {
                Text = "Verificando servidor...",
                Left = panelX, Top = 50, Width = panelW, Height = 26,
                ForeColor = Color.FromArgb(215, 220, 235),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            this.Controls.Add(_lblStatus);

            Label lblDesc = new Label
            {
                Text = "97j Original • 350x~200x • Drop 15% • 10.000 Resets (15 pts)",
                Left = panelX, Top = 78, Width = panelW, Height = 20,
                ForeColor = Color.FromArgb(165, 178, 204),
                Font = new Font("Segoe UI", 8.2f, FontStyle.Regular)
            };
            this.Controls.Add(lblDesc);

            GroupBox grp = new GroupBox
            {
                Text = "Configurações do Jogo & Microfone",
                Left = panelX, Top = 104, Width = panelW, Height = 214,
                ForeColor = Color.FromArgb(245, 206, 110),
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                BackColor = Color.FromArgb(13, 16, 26)
            };

            Label lblRes = new Label { Text = "Resolução:", Left = 14, Top = 28, Width = 90, Height = 20, ForeColor = Color.FromArgb(220, 226, 238), Font = new Font("Segoe UI", 8.8f) };
            _cmbRes = new ComboBox { Left = 108, Top = 25, Width = 212, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(18, 22, 36), ForeColor = Color.White, Font = new Font("Segoe UI", 8.8f) };
            _cmbRes.Items.AddRange(RESOLUTIONS);

            Label lblLang = new Label { Text = "Idioma:", Left = 14, Top = 62, Width = 90, Height = 20, ForeColor = Color.FromArgb(220, 226, 238), Font = new Font("Segoe UI", 8.8f) };
            _cmbLang = new ComboBox { Left = 108, Top = 59, Width = 212, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(18, 22, 36), ForeColor = Color.White, Font = new Font("Segoe UI", 8.8f) };
            _cmbLang.Items.AddRange(LANG_LABELS);

            _chkWindow = new CheckBox { Text = "Modo Janela", Left = 14, Top = 98, Width = 140, Height = 22, ForeColor = Color.FromArgb(225, 230, 240), Font = new Font("Segoe UI", 8.8f), Checked = true };
            _chkBorderless = new CheckBox { Text = "Sem Bordas", Left = 166, Top = 98, Width = 140, Height = 22, ForeColor = Color.FromArgb(225, 230, 240), Font = new Font("Segoe UI", 8.8f), Checked = false };

            // Checked by default; LoadConfigIni does not restore this box, so it starts checked on
            // every run and is only read by OnPlayClick.
            _chkVoice = new CheckBox { Text = "Ativar Chat de Voz por Proximidade (Tecla K)", Left = 14, Top = 126, Width = 310, Height = 22, ForeColor = Color.FromArgb(130, 235, 165), Font = new Font("Segoe UI", 8.8f, FontStyle.Bold), Checked = true };

            Label lblMic = new Label { Text = "Microfone:", Left = 14, Top = 156, Width = 86, Height = 20, ForeColor = Color.FromArgb(220, 226, 238), Font = new Font("Segoe UI", 8.6f) };
            _cmbMic = new ComboBox { Left = 104, Top = 153, Width = 216, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(18, 22, 36), ForeColor = Color.White, Font = new Font("Segoe UI", 8.4f) };
            // Combo index 0 is the system default and wave-in device i sits at index i + 1;
            // LoadConfigIni and SaveConfigIni convert through this offset.
            _cmbMic.Items.Add("Padrão do Windows");
            uint totalMics = waveInGetNumDevs();
            for (uint i = 0; i < totalMics; i++)
            {
                WAVEINCAPS caps;
                // A zero return means the capabilities were read; on any other result a numbered
                // placeholder keeps the list positions aligned with device IDs.
                if (waveInGetDevCaps(new IntPtr(i), out caps, Marshal.SizeOf(typeof(WAVEINCAPS))) == 0)
                    _cmbMic.Items.Add(caps.szPname);
                else
                    _cmbMic.Items.Add("Microfone #" + (i + 1));
            }
            _cmbMic.SelectedIndex = 0;

            Label lblVoiceKeys = new Label { Text = "Segure K para falar • CTRL+K Mic Aberto • CTRL+M Mutar", Left = 14, Top = 184, Width = 312, Height = 20, ForeColor = Color.FromArgb(150, 165, 190), Font = new Font("Segoe UI", 7.8f) };

            grp.Controls.AddRange(new Control[] { lblRes, _cmbRes, lblLang, _cmbLang, _chkWindow, _chkBorderless, _chkVoice, lblMic, _cmbMic, lblVoiceKeys });
            this.Controls.Add(grp);

            // Play Button
            _btnPlay = new Button
            {
                Text = "JOGAR AGORA",
                Left = panelX, Top = 326, Width = panelW, Height = 48,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(217, 162, 52),
                ForeColor = Color.FromArgb(20, 14, 5),
                Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnPlay.FlatAppearance.BorderColor = Color.FromArgb(255, 230, 148);
            _btnPlay.FlatAppearance.BorderSize = 1;
            _btnPlay.Click += OnPlayClick;
            this.Controls.Add(_btnPlay);

            // Open Site Button
            _btnSite = new Button
            {
                Text = "SITE OFICIAL / CRIAR CONTA",
                Left = panelX, Top = 384, Width = panelW, Height = 38,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(138, 20, 24),
                ForeColor = Color.FromArgb(255, 240, 210),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnSite.FlatAppearance.BorderColor = Color.FromArgb(217, 162, 52);
            _btnSite.FlatAppearance.BorderSize = 1;
            // Failures opening the site in the default handler are swallowed, so the click simply
            // does nothing.
            _btnSite.Click += (s, e) => { try { Process.Start(SITE_URL); } catch { } };
            this.Controls.Add(_btnSite);
        }

        private void DragWindow(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // The control's mouse capture is released first so the message sent to the form's
                // own handle can take over the drag.
                ReleaseCapture();
                SendMessage(this.Handle, 0xA1, 0x02, 0);
            }
        }

        [DllImport("winmm.dll")]
        private static extern uint waveInGetNumDevs();

        /// <summary>
        /// Field order and sizes must match the native capabilities structure exactly, or the
        /// marshalled name and formats read garbage; the name is a fixed 32-character buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WAVEINCAPS
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint dwFormats;
            public ushort wChannels;
            public ushort wReserved1;
        }

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern int waveInGetDevCaps(IntPtr uDeviceID, out WAVEINCAPS pwic, int cbwic);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen borderPen = new Pen(Color.FromArgb(217, 162, 52), 2f))
            {
                // The rectangle is inset by one pixel so the two-pixel pen draws fully inside the
                // client area as a gold frame.
                e.Graphics.DrawRectangle(borderPen, 1, 1, ClientSize.Width - 2, ClientSize.Height - 2);
            }
        }

        /// <summary>
        /// Reads each file as flat key=value lines, ignoring section headers, so a key matches in
        /// any section and a later duplicate overrides an earlier one. Exceptions from reading
        /// either file are not caught here and reach the constructor.
        /// </summary>
        private void LoadConfigIni()
        {
            // Defaults apply when the file or a key is missing or a value is not an integer; for
            // example, "Resolution=abc" keeps index 4.
            int savedResIndex = 4; // 1280 x 720
            int savedWindowMode = 1; // Windowed default
            int savedBorderless = 0;
            string savedLang = "Por"; // Português default

            if (File.Exists(_configPath))
            {
                string[] lines = File.ReadAllLines(_configPath);
                foreach (string rawLine in lines)
                {
                    string line = rawLine.Trim();
                    int eqIdx = line.IndexOf('=');
                    // Requiring eqIdx > 0 skips section lines, blank lines and lines that begin
                    // with '=', since those have no key.
                    if (eqIdx > 0)
                    {
                        string key = line.Substring(0, eqIdx).Trim();
                        string val = line.Substring(eqIdx + 1).Trim();

                        int parsed;
                        if (key.Equals("Resolution", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out parsed))
                            savedResIndex = parsed;
                        else if (key.Equals("WindowMode", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out parsed))
                            savedWindowMode = parsed;
                        else if (key.Equals("Borderless", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out parsed))
                            savedBorderless = parsed;
                        else if (key.Equals("LangSelection", StringComparison.OrdinalIgnoreCase) && val.Length > 0)
                            savedLang = val;
                    }
                }
            }

            // Validate & Set UI
            if (savedResIndex < 0 || savedResIndex >= RESOLUTIONS.Length)
                savedResIndex = 4;
            _cmbRes.SelectedIndex = savedResIndex;

            // Any nonzero value counts as enabled, so WindowMode=2 still checks the box.
            _chkWindow.Checked = (savedWindowMode != 0);
            _chkBorderless.Checked = (savedBorderless != 0);

            // An unrecognised code leaves index 0, the first entry of LANG_CODES; the comparison
            // ignores case, so "eng" selects English.
            int langIndex = 0;
            for (int i = 0; i < LANG_CODES.Length; i++)
            {
                if (string.Equals(LANG_CODES[i], savedLang, StringComparison.OrdinalIgnoreCase))
                {
                    langIndex = i;
                    break;
                }
            }
            _cmbLang.SelectedIndex = langIndex;

            // Load MicDeviceId
            int savedMicId = -1;
            if (File.Exists(_voiceConfigPath))
            {
                string[] vLines = File.ReadAllLines(_voiceConfigPath);
                foreach (string vRaw in vLines)
                {
                    string vLine = vRaw.Trim();
                    int eq = vLine.IndexOf('=');
                    if (eq > 0)
                    {
                        string k = vLine.Substring(0, eq).Trim();
                        string v = vLine.Substring(eq + 1).Trim();
                        int p;
                        if (k.Equals("MicDeviceId", StringComparison.OrdinalIgnoreCase) && int.TryParse(v, out p))
                            savedMicId = p;
                    }
                }
            }
            // Undoes the combo offset: MicDeviceId=-1 or a missing key gives index 0 (default),
            // and MicDeviceId=2 gives index 3 only if at least three devices were listed;
            // otherwise it falls back to 0.
            int comboMicIdx = savedMicId + 1;
            if (comboMicIdx < 0 || comboMicIdx >= _cmbMic.Items.Count) comboMicIdx = 0;
            _cmbMic.SelectedIndex = comboMicIdx;
        }

        /// <summary>
        /// Overwrites both files whole, so only the keys written here remain in them afterwards.
        /// </summary>
        private void SaveConfigIni()
        {
            // Math.Max guards against SelectedIndex being -1 when nothing is selected, which would
            // otherwise index LANG_CODES out of range.
            int selRes = Math.Max(0, _cmbRes.SelectedIndex);
            int selLang = Math.Max(0, _cmbLang.SelectedIndex);

            string selLangCode = LANG_CODES[selLang];
            int wmode = _chkWindow.Checked ? 1 : 0;
            int borderless = _chkBorderless.Checked ? 1 : 0;

            string content =
                "[Language]\r\n" +
                "LangSelection=" + selLangCode + "\r\n" +
                "[Window]\r\n" +
                "WindowMode=" + wmode + "\r\n" +
                "Borderless=" + borderless + "\r\n" +
                "Resolution=" + selRes + "\r\n";

            File.WriteAllText(_configPath, content, Encoding.ASCII);

            // Save VoiceConfig.ini
            int selMic = _cmbMic.SelectedIndex - 1; // 0 = Default, 1..N = hardware WaveIn ID
            // Apart from ServerIp and MicDeviceId, every voice setting is written as a fixed
            // value, so user edits to the others do not survive a launch.
            string vContent =
                "[Voice]\r\n" +
                "ServerIp=" + SERVER_IP + "\r\n" +
                "ServerPort=55999\r\n" +
                "PushToTalkKey=K\r\n" +
                "MicGain=1.1\r\n" +
                "SpeakerVolume=1.0\r\n" +
                "ShowOverlay=1\r\n" +
                "MicDeviceId=" + selMic + "\r\n";
            File.WriteAllText(_voiceConfigPath, vContent, Encoding.ASCII);
        }

        private void CheckServerStatusAsync()
        {
            // A background thread keeps the UI responsive during the connect wait and does not
            // keep the process alive after the form closes.
            Thread t = new Thread(delegate()
            {
                bool online = false;
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        IAsyncResult result = client.BeginConnect(SERVER_IP, SERVER_PORT, null, null);
                        // Waits at most 2500 ms; on timeout the using block disposes the client
                        // and online stays false. Any exception, such as a refused connection,
                        // also leaves it false.
                        if (result.AsyncWaitHandle.WaitOne(2500, false))
                        {
                            if (client.Connected)
                                online = true;
                        }
                    }
                }
                catch { }

                try
                {
                    // BeginInvoke runs the label update on the UI thread. The catch covers a form
                    // that was closed before the probe finished, when posting to it throws.
                    this.BeginInvoke((Action)delegate()
                    {
                        if (online)
                        {
                            _lblStatus.Text = "● SERVIDOR ONLINE (" + SERVER_IP + ")";
                            _lblStatus.ForeColor = Color.FromArgb(72, 232, 118);
                        }
                        else
                        {
                            _lblStatus.Text = "● SERVIDOR OFFLINE / MANUTENÇÃO";
                            _lblStatus.ForeColor = Color.FromArgb(255, 95, 85);
                        }
                    });
                }
                catch { }
            });
            t.IsBackground = true;
            t.Start();
        }

        private static string ComputeSha256(string path)
        {
            // A missing file yields an empty string, which never equals a manifest hash because
            // the regex requires at least one character, so missing files are always downloaded.
            if (!File.Exists(path)) return "";
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(fs);
                // Produces lowercase hexadecimal, two characters per byte, so a SHA-256 digest
                // becomes 64 characters.
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                    sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        private static bool IsInsideDirectory(string baseDir, string fullPath)
        {
            string root = Path.GetFullPath(baseDir);
            // The trailing separator stops a sibling folder from passing; for example, a path
            // inside "ClientX" does not start with "Client\".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            // fullPath must already be normalised by Path.GetFullPath, as the caller does, or ".."
            // segments would slip past this prefix test.
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void CheckUpdatesAsync()
        {
            Thread t = new Thread(delegate()
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        // The ticks query string makes each request URL unique so an intermediate
                        // cache cannot serve a stale manifest.
                        string jsonStr = client.DownloadString(MANIFEST_URL + "?t=" + DateTime.UtcNow.Ticks);

                        // Regex extract "path", "url", "sha256"
                        MatchCollection mc = Regex.Matches(jsonStr, "\"path\"\\s*:\\s*\"([^\"]+)\"\\s*,\\s*\"url\"\\s*:\\s*\"([^\"]+)\"\\s*,\\s*\"sha256\"\\s*:\\s*\"([^\"]+)\"");
                        int updated = 0;
                        foreach (Match m in mc)
                        {
                            // Manifest paths use forward slashes and are converted to Windows
                            // separators before being combined with the client folder.
                            string relPath = m.Groups[1].Value.Replace("/", "\\");
                            string fileUrl = m.Groups[2].Value;
                            string expectedHash = m.Groups[3].Value.ToLowerInvariant();

                            string localPath = Path.GetFullPath(Path.Combine(_clientDir, relPath));
                            // Entries whose resolved path lands outside the client folder, such as
                            // ones using "..", are skipped without downloading.
                            if (!IsInsideDirectory(_clientDir, localPath))
                                continue;
                            string currentHash = ComputeSha256(localPath);
                            if (!string.Equals(currentHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                            {
                                // hash mismatch or missing
                                try
                                {
                                    this.BeginInvoke((Action)delegate()
                                    {
                                        _lblStatus.Text = "↓ Atualizando " + relPath + "...";
                                        _lblStatus.ForeColor = Color.FromArgb(255, 215, 100);
                                    });
                                }
                                catch { }

                                string dir = Path.GetDirectoryName(localPath);
                                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                                    Directory.CreateDirectory(dir);

                                // The download goes to a temporary file first, so a failed or
                                // mismatched transfer never replaces the existing file.
                                string tempFile = localPath + ".tmp";
                                client.DownloadFile(SITE_URL + fileUrl + "?t=" + DateTime.UtcNow.Ticks, tempFile);
                                // A downloaded file whose hash still differs is deleted and the
                                // entry skipped, so it does not count toward updated.
                                if (!string.Equals(ComputeSha256(tempFile), expectedHash, StringComparison.OrdinalIgnoreCase))
                                {
                                    File.Delete(tempFile);
                                    continue;
                                }

                                // Replace
                                if (File.Exists(localPath)) File.Delete(localPath);
                                File.Move(tempFile, localPath);
                                updated++;
                            }
                        }

                        // This message replaces whatever the server probe last wrote, since both
                        // threads update the same label and the later post wins.
                        if (updated > 0)
                        {
                            try
                            {
                                this.BeginInvoke((Action)delegate()
                                {
                                    _lblStatus.Text = "● ATUALIZADO (" + updated + " arquivo) • ONLINE";
                                    _lblStatus.ForeColor = Color.FromArgb(72, 232, 118);
                                });
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            });
            t.IsBackground = true;
            t.Start();
        }

        private void OnPlayClick(object sender, EventArgs e)
        {
            try
            {
                // Settings are saved before launching so the client and voice client read the
                // current choices; a write failure lands in the catch below and nothing starts.
                SaveConfigIni();

                string mainExe = Path.Combine(_clientDir, "main.exe");
                if (!File.Exists(mainExe))
                {
                    MessageBox.Show("Arquivo main.exe não encontrado em:\n" + _clientDir, "ElsaRo 97 Original", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Launch Voice Client if enabled
                if (_chkVoice.Checked)
                {
                    string voiceExe = Path.Combine(_clientDir, "MuVoiceClient.exe");
                    if (File.Exists(voiceExe))
                    {
                        // The voice client starts before the game and only if its executable
                        // exists; when the box is checked but the file is absent, the game still
                        // launches.
                        Process.Start(new ProcessStartInfo(voiceExe, "--follow-game") { WorkingDirectory = _clientDir });
                    }
                }

                Process.Start(new ProcessStartInfo(mainExe) { WorkingDirectory = _clientDir });
                // The launcher closes only after Process.Start returns without throwing; an
                // exception keeps it open and shows the error message instead.
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao iniciar o jogo:\n" + ex.Message, "ElsaRo 97 Original", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread for dialogs and
        /// COM-based controls.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Runs the message loop until the launcher form closes, which happens after a launch
            // or the close button.
            Application.Run(new LauncherForm());
        }
    }
}
