/*
 * Runs a single-instance tray app that polls game state 20 times a second, decides when to send
 * microphone audio, and exchanges UDP packets with a voice server. Main loads the INI config and
 * runs a VoiceApplicationContext. Its constructor opens one UDP socket, builds the tray menu and
 * audio engine, then starts a receive thread, a heartbeat thread and a 50 ms UI timer. The timer
 * tick refreshes _lastGame and _transmitting, which the capture callback and heartbeat thread read
 * to build packets. The receive thread updates the nearby count and ack flag and passes incoming
 * voice frames to the audio engine, while Shutdown tears everything down once.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MuVoiceClient
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool created;
            // The named mutex is held for the whole run, so a second launch sees created as false
            // and exits at once.
            using (new Mutex(true, "ObveTec_VoiceClient", out created))
            {
                if (!created)
                {
                    return; // ja esta rodando um client de voz
                }
                // Only "--follow-game" is recognised, case-insensitively; any other argument is
                // ignored.
                bool followGame = false;
                for (int i = 0; i < args.Length; i++)
                {
                    if (string.Equals(args[i], "--follow-game", StringComparison.OrdinalIgnoreCase)) followGame = true;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The config is looked up next to the executable rather than in the working
                // directory.
                string cfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VoiceConfig.ini");
                VoiceConfig cfg = VoiceConfig.Load(cfgPath);
                // Blocks on the message loop until Shutdown calls ExitThread.
                Application.Run(new VoiceApplicationContext(cfg, followGame));
            }
        }
    }

    /// <summary>Roda o contexto do app de voz (tray + HUD + rede + voz).</summary>
    internal sealed class VoiceApplicationContext : ApplicationContext
    {
        private readonly VoiceConfig _cfg;
        private readonly bool _followGame;
        /// <summary>
        /// Computed once from a random Guid hash XORed with the process id, and sent in every
        /// heartbeat and voice packet so the server can tell clients apart.
        /// </summary>
        private readonly uint _clientId;

        private readonly IxsavanMemoryReader _mem = new IxsavanMemoryReader();
        private readonly VoiceOverlayForm _overlay = new VoiceOverlayForm();
        private readonly NotifyIcon _tray = new NotifyIcon();
        private readonly System.Windows.Forms.Timer _uiTimer = new System.Windows.Forms.Timer();

        private UdpClient _udp;
        private IPEndPoint _serverEp;
        private AudioEngine _audio;
        private Thread _recvThread;
        private Thread _hbThread;

        /// <summary>
        /// These flags are volatile because the UI thread, the capture callback and the two
        /// background threads read or write them without locks.
        /// </summary>
        private volatile bool _running = true;
        private volatile bool _openMic;   // alternancia por CTRL+K / menu
        private volatile bool _muted;     // alternancia por CTRL+M / menu

        // estado que a UI e o envio de audio leem (atualizado a 20 Hz pelo UI timer)
        private volatile bool _transmitting;
        /// <summary>
        /// Written only by the receive thread from type-3 packets and shown in the HUD labels.
        /// </summary>
        private volatile int _nearbyCount;

        // estado de conexao / debug do canal de voz
        private volatile bool _serverAcked = false;
        /// <summary>
        /// Replaced on every UI tick; the capture callback and heartbeat loop copy it into a local
        /// first so each packet is built from one snapshot.
        /// </summary>
        private GameState _lastGame = new GameState();

        /// <summary>
        /// Together with _startedUtc, drives the follow-game exit: quit once the game has been seen
        /// and is gone, or if it is never seen within 30 seconds.
        /// </summary>
        private bool _sawGameOnce;
        private readonly DateTime _startedUtc = DateTime.UtcNow;
        /// <summary>
        /// Last tick's combo states, kept so a held key combo toggles only on its first tick
        /// instead of 20 times a second.
        /// </summary>
        private bool _prevCtrlK, _prevCtrlM;

        /// <summary>
        /// Incremented with Interlocked and cut to 16 bits, so the sequence number wraps from 65535
        /// to 0.
        /// </summary>
        private int _seqCounter;

        public VoiceApplicationContext(VoiceConfig cfg, bool followGame)
        {
            _cfg = cfg;
            _followGame = followGame;
            _clientId = (uint)(Guid.NewGuid().GetHashCode() ^ Process.GetCurrentProcess().Id);

            // The socket and server endpoint must exist before the receive and heartbeat threads
            // start using _udp.
            SetupUdp();
            SetupTray();

            // The mute check is passed as a delegate so the engine reads the current _muted value
            // each time rather than a copy.
            _audio = new AudioEngine(_cfg.MicGain, _cfg.SpeakerVolume,
                _cfg.MicDeviceId, _cfg.SpeakerDeviceId,
                OnCapturedFrame,
                () => _muted);

            _recvThread = new Thread(RecvLoop) { IsBackground = true };
            _recvThread.Start();

            _hbThread = new Thread(HeartbeatLoop) { IsBackground = true };
            _hbThread.Start();

            // 50 ms gives 20 ticks per second, all on the UI thread.
            _uiTimer.Interval = 50;
            _uiTimer.Tick += OnUiTick;
            _uiTimer.Start();
        }

        private void SetupUdp()
        {
            IPAddress ip;
            // ServerIp may be a literal address or a host name; for a name the first DNS result is
            // used, and a failed lookup throws out of the constructor.
            if (!IPAddress.TryParse(_cfg.ServerIp, out ip))
            {
                IPAddress[] addrs = Dns.GetHostAddresses(_cfg.ServerIp);
                ip = addrs[0];
            }
            _serverEp = new IPEndPoint(ip, _cfg.ServerPort);

            // Port 0 lets the OS pick a local port; this one socket both sends and receives.
            _udp = new UdpClient(0);
            try
            {
                // Passing a false flag through SIO_UDP_CONNRESET stops Windows from turning an
                // ICMP port-unreachable into a SocketException on a later Receive; the catch
                // covers systems that reject the call.
                _udp.Client.IOControl((IOControlCode)Win32.SIO_UDP_CONNRESET, new byte[4], null);
            }
            catch { }
        }

        private void SetupTray()
        {
            ContextMenu menu = new ContextMenu();
            // These menu items flip the same flags as the keyboard combos, so both routes stay in
            // sync.
            menu.MenuItems.Add("Alternar Mic Aberto (CTRL+K)", delegate { _openMic = !_openMic; });
            menu.MenuItems.Add("Mutar / Desmutar (CTRL+M)", delegate { _muted = !_muted; });
            menu.MenuItems.Add("-");
            menu.MenuItems.Add("Sair", delegate { Shutdown(); });

            _tray.Icon = SystemIcons.Information;
            _tray.Text = "Mu Killer 97 - Chat de Voz (" + _cfg.KeyLabel + ")";
            _tray.ContextMenu = menu;
            _tray.Visible = true;
        }

        /// <summary>A 20 Hz: le a memoria do jogo, trata hotkeys globais, atualiza HUD/transmissao.</summary>
        private void OnUiTick(object sender, EventArgs e)
        {
            GameState gs = _mem.Read();
            _lastGame = gs;

            // Example: with --follow-game and no game found, the app quits on the first tick after
            // 30 seconds; once the game has been seen, it quits on the first tick the game is
            // gone.
            if (gs.GameRunning) _sawGameOnce = true;
            else if (_followGame && (_sawGameOnce || (DateTime.UtcNow - _startedUtc).TotalSeconds > 30))
            {
                Shutdown();
                return;
            }

            // --- Hotkeys globais (funcionam com o jogo em foco) ---
            bool ctrlDown = (Win32.GetAsyncKeyState((int)Keys.ControlKey) & 0x8000) != 0;
            bool pttDown = (Win32.GetAsyncKeyState((int)_cfg.PushToTalkKey) & 0x8000) != 0;
            bool mDown = (Win32.GetAsyncKeyState((int)Keys.M) & 0x8000) != 0;

            // Combos and push-to-talk only count while the game window is focused and its chat
            // input is closed, so typing in chat does not toggle or transmit.
            bool allowGlobal = gs.WindowFocused && !gs.ChatInputOpen;

            // Ctrl plus the configured push-to-talk key toggles open mic, and the toggle fires
            // only on the tick the combo becomes true.
            bool ctrlKNow = ctrlDown && pttDown && allowGlobal;
            if (ctrlKNow && !_prevCtrlK) _openMic = !_openMic;
            _prevCtrlK = ctrlKNow;

            bool ctrlMNow = ctrlDown && mDown && allowGlobal;
            if (ctrlMNow && !_prevCtrlM) _muted = !_muted;
            _prevCtrlM = ctrlMNow;

            // Push-to-talk requires Ctrl to be up, so pressing the open-mic combo does not also
            // count as talking.
            bool pttNow = pttDown && !ctrlDown && allowGlobal;

            // Transmitting needs a mic, being in game, not muted, and either open mic or
            // push-to-talk held; OnCapturedFrame checks this flag for every frame.
            _transmitting = _audio.HasMic && gs.InGame && !_muted &&
                (_openMic || pttNow);

            // --- HUD (overlay) ---
            if (_cfg.ShowOverlay)
            {
                // The HUD is visible only while the game runs, is focused and reports in-game.
                bool show = gs.GameRunning && gs.WindowFocused && gs.InGame;

                string label;
                Color lblColor, ringColor;
                // The label follows a fixed priority: no mic, then muted, then transmitting, then
                // waiting for the server, then idle. For example, muting during open mic shows the
                // muted label.
                if (!_audio.HasMic)
                {
                    label = "[SEM MIC] Ouvindo (" + _nearbyCount + " perto)";
                    lblColor = Color.FromArgb(245, 200, 90);
                    ringColor = Color.FromArgb(245, 200, 90);
                }
                else if (_muted)
                {
                    label = "[MUDO] CTRL+M";
                    lblColor = Color.FromArgb(255, 110, 100);
                    ringColor = Color.FromArgb(255, 80, 70);
                }
                else if (_transmitting)
                {
                    label = (_openMic ? "MIC ABERTO (" : "FALANDO (") + _nearbyCount + " perto)";
                    lblColor = Color.FromArgb(110, 255, 130);
                    ringColor = Color.FromArgb(52, 210, 88);
                }
                else if (!_serverAcked)
                {
                    label = "[" + _cfg.KeyLabel + "] Conectando voz...";
                    lblColor = Color.FromArgb(190, 190, 190);
                    ringColor = Color.FromArgb(160, 160, 160);
                }
                else
                {
                    label = "[" + _cfg.KeyLabel + "] Voz (" + _nearbyCount + " perto)";
                    lblColor = Color.FromArgb(235, 225, 195);
                    ringColor = Color.FromArgb(217, 167, 74);
                }

                _overlay.UpdateHud(show, gs.GameHwnd, label, lblColor, ringColor,
                    _audio.GetActiveSpeakers());
            }
        }

        /// <summary>Chamado pelo AudioEngine a cada frame de voz capturado (thread de captura).</summary>
        private void OnCapturedFrame(byte[] pcm)
        {
            // Runs on the capture thread; frames are dropped unless the last UI tick allowed
            // transmitting and the snapshot is in game.
            if (!_running || !_transmitting) return;
            GameState gs = _lastGame;
            if (!gs.InGame) return;

            // The name is capped at 32 bytes so its length fits the single length byte; a null
            // name is sent as "Player".
            byte[] nameBytes = Encoding.UTF8.GetBytes(gs.CharName ?? "Player");
            if (nameBytes.Length > 32)
            {
                byte[] tmp = new byte[32];
                Array.Copy(nameBytes, tmp, 32);
                nameBytes = tmp;
            }

            ushort seq = (ushort)(Interlocked.Increment(ref _seqCounter) & 0xFFFF);
            // Position is scaled by 10, rounded and clamped to 0..65535 to fit a ushort. Example:
            // X = 123.46 gives 1234.6, sent as 1235; the receiver divides by 10 to get 123.5.
            // Negative values become 0.
            ushort px = (ushort)Math.Max(0, Math.Min(65535, Math.Round(gs.X * 10f)));
            ushort py = (ushort)Math.Max(0, Math.Min(65535, Math.Round(gs.Y * 10f)));
            // The frame must be shorter than 65536 bytes for its length to fit this field.
            ushort pcmLen = (ushort)pcm.Length;

            // Layout is type(1) id(4) map(1) x(2) y(2) seq(2) nameLen(1) name pcmLen(2) pcm.
            // Example: a 5-byte name and 640 bytes of audio give 20 + 640 = 660 bytes.
            byte[] pkt = new byte[1 + 4 + 1 + 2 + 2 + 2 + 1 + nameBytes.Length + 2 + pcmLen];
            int pos = 0;
            pkt[pos++] = 2; // T_VOICE
            // BitConverter writes in machine byte order, which is little-endian on x86/x64
            // Windows; RecvLoop reads with BitConverter the same way.
            Buffer.BlockCopy(BitConverter.GetBytes(_clientId), 0, pkt, pos, 4); pos += 4;
            pkt[pos++] = gs.Map;
            Buffer.BlockCopy(BitConverter.GetBytes(px), 0, pkt, pos, 2); pos += 2;
            Buffer.BlockCopy(BitConverter.GetBytes(py), 0, pkt, pos, 2); pos += 2;
            Buffer.BlockCopy(BitConverter.GetBytes(seq), 0, pkt, pos, 2); pos += 2;
            pkt[pos++] = (byte)nameBytes.Length;
            if (nameBytes.Length > 0) { Buffer.BlockCopy(nameBytes, 0, pkt, pos, nameBytes.Length); pos += nameBytes.Length; }
            Buffer.BlockCopy(BitConverter.GetBytes(pcmLen), 0, pkt, pos, 2); pos += 2;
            Buffer.BlockCopy(pcm, 0, pkt, pos, pcmLen);

            // Send failures are swallowed, so a failed frame is simply lost.
            try { _udp.Send(pkt, pkt.Length, _serverEp); } catch { }
        }

        /// <summary>
        /// Every 500 ms while in game, sends position and name with the same header as a voice
        /// packet, minus the sequence number and audio. _serverAcked changes only when a type-3
        /// packet arrives.
        /// </summary>
        private void HeartbeatLoop()
        {
            while (_running)
            {
                GameState gs = _lastGame;
                if (gs.InGame)
                {
                    byte[] nameBytes = Encoding.UTF8.GetBytes(gs.CharName ?? "Player");
                    if (nameBytes.Length > 32)
                    {
                        byte[] tmp = new byte[32];
                        Array.Copy(nameBytes, tmp, 32);
                        nameBytes = tmp;
                    }
                    ushort px = (ushort)Math.Max(0, Math.Min(65535, Math.Round(gs.X * 10f)));
                    ushort py = (ushort)Math.Max(0, Math.Min(65535, Math.Round(gs.Y * 10f)));

                    // Example: a 4-byte name gives 1+4+1+2+2+1+4 = 15 bytes.
                    byte[] pkt = new byte[1 + 4 + 1 + 2 + 2 + 1 + nameBytes.Length];
                    int pos = 0;
                    pkt[pos++] = 1; // T_HEARTBEAT
                    Buffer.BlockCopy(BitConverter.GetBytes(_clientId), 0, pkt, pos, 4); pos += 4;
                    pkt[pos++] = gs.Map;
                    Buffer.BlockCopy(BitConverter.GetBytes(px), 0, pkt, pos, 2); pos += 2;
                    Buffer.BlockCopy(BitConverter.GetBytes(py), 0, pkt, pos, 2); pos += 2;
                    pkt[pos++] = (byte)nameBytes.Length;
                    if (nameBytes.Length > 0) { Buffer.BlockCopy(nameBytes, 0, pkt, pos, nameBytes.Length); pos += nameBytes.Length; }


                    try { _udp.Send(pkt, pkt.Length, _serverEp); } catch { }
                }
                // The loop sleeps even when not in game, so after _running turns false it exits
                // within about 500 ms.
                Thread.Sleep(500);
            }
        }

        private void RecvLoop()
        {
            // Receive overwrites this endpoint with each sender's address, and packets from any
            // source are parsed.
            IPEndPoint any = new IPEndPoint(IPAddress.Any, 0);
            while (_running)
            {
                try
                {
                    // Blocks until a datagram arrives. After Shutdown closes the socket, Receive
                    // throws and the loop ends through the ObjectDisposedException break or the
                    // _running check.
                    byte[] data = _udp.Receive(ref any);
                    if (data == null || data.Length < 1) continue;

                    // Type 3 carries a 16-bit nearby count at offset 1 and marks the server as
                    // answering.
                    if (data[0] == 3 && data.Length >= 5)
                    {
                        _nearbyCount = BitConverter.ToUInt16(data, 1);
                        _serverAcked = true;
                    }
                    else if (data[0] == 4 && data.Length >= 14)
                    {
                        // voz: clientId(4) map(1) x(2) y(2) nameLen(1) name pcmLen(2) pcm
                        uint sid = BitConverter.ToUInt32(data, 1);
                        // Offsets: id at 1..4, map at 5, x at 6..7, y at 8..9 (not read), nameLen
                        // at 10, name from 11.
                        byte map = data[5];
                        // Divides by 10 to undo the sender's scaling back to game units.
                        float spkX = BitConverter.ToUInt16(data, 6) / 10.0f;
                        int nameLen = data[10];
                        int pos = 11 + nameLen;
                        // Checks that the name and the 2-byte length fit before reading. Example:
                        // nameLen 5 gives pos 16, so at least 18 bytes are needed.
                        if (data.Length < pos + 2) continue;
                        string name = nameLen > 0 ? Encoding.UTF8.GetString(data, 11, nameLen) : "Player";
                        ushort pcmLen = BitConverter.ToUInt16(data, pos);
                        pos += 2;
                        // Empty or truncated audio is skipped, so a short packet never reads past
                        // the buffer.
                        if (pcmLen == 0 || data.Length < pos + pcmLen) continue;
                        byte[] pcm = new byte[pcmLen];
                        Buffer.BlockCopy(data, pos, pcm, 0, pcmLen);
                        // Hands a separate copy of the audio to the engine, tagged with sender id,
                        // name, map and x.
                        _audio.EnqueueRemoteFrame(sid, name, map, spkX, pcm);
                    }
                }
                catch (SocketException) { /* ignora erros leves de socket */ }
                catch (ObjectDisposedException) { break; }
                catch { }
            }
        }

        /// <summary>
        /// Runs from the tray menu or a UI tick, both on the UI thread. The _running check makes
        /// repeat calls do nothing.
        /// </summary>
        private void Shutdown()
        {
            if (!_running) return;
            _running = false;

            // The timer stops first so no later tick touches disposed objects; closing the socket
            // is what unblocks the receive thread.
            try { _uiTimer.Stop(); } catch { }
            try { _tray.Visible = false; _tray.Dispose(); } catch { }
            try { _overlay.Close(); _overlay.Dispose(); } catch { }
            try { if (_udp != null) _udp.Close(); } catch { }
            try { _audio.Dispose(); } catch { }
            try { _mem.Dispose(); } catch { }

            // Ends Application.Run in Main, which then releases the mutex scope.
            ExitThread();
        }
    }

    internal static class Win32
    {
        // Win32 P/Invoke
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, int dwProcessId);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, byte[] lpBuffer, int dwSize, out int lpNumberOfBytesRead);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left; public int Top; public int Right; public int Bottom; }
        [DllImport("user32.dll")]
        public static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X; public int Y; }
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vKey);

        // winmm para captura/reproducao de audio
        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        public static extern int waveInGetDevCaps(IntPtr uDeviceID, out WAVEINCAPS pwic, int cbwic);
        [DllImport("winmm.dll")]
        public static extern uint waveInGetNumDevs();
        [DllImport("winmm.dll")]
        public static extern int waveInOpen(out IntPtr phwi, int uDeviceID, ref WAVEFORMATEX pwfx, WaveInProc dwCallback, IntPtr dwInstance, int fdwOpen);
        [DllImport("winmm.dll")]
        public static extern int waveInPrepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);
        [DllImport("winmm.dll")]
        public static extern int waveInUnprepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);
        [DllImport("winmm.dll")]
        public static extern int waveInAddBuffer(IntPtr hwi, IntPtr pwh, int cbwh);
        [DllImport("winmm.dll")]
        public static extern int waveInStart(IntPtr hwi);
        [DllImport("winmm.dll")]
        public static extern int waveInReset(IntPtr hwi);
        [DllImport("winmm.dll")]
        public static extern int waveInClose(IntPtr hwi);

        [DllImport("winmm.dll")]
        public static extern uint waveOutGetNumDevs();
        [DllImport("winmm.dll")]
        public static extern int waveOutOpen(out IntPtr phwo, int uDeviceID, ref WAVEFORMATEX pwfx, IntPtr dwCallback, IntPtr dwInstance, int fdwOpen);
        [DllImport("winmm.dll")]
        public static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr pwh, int cbwh);
        [DllImport("winmm.dll")]
        public static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr pwh, int cbwh);
        [DllImport("winmm.dll")]
        public static extern int waveOutWrite(IntPtr hwo, IntPtr pwh, int cbwh);
        [DllImport("winmm.dll")]
        public static extern int waveOutReset(IntPtr hwo);
        [DllImport("winmm.dll")]
        public static extern int waveOutClose(IntPtr hwo);

        public const int PROCESS_VM_READ = 0x0010;
        public const int PROCESS_QUERY_INFORMATION = 0x0400;
        public const int WS_EX_TOOLWINDOW = 0x00000080;
        public const int WS_EX_LAYERED = 0x00080000;
        public const int WS_EX_TRANSPARENT = 0x00000020;
        public const int WS_EX_NOACTIVATE = 0x08000000;
        public const int CALLBACK_FUNCTION = 0x00030000;
        public const int MM_WIM_DATA = 0x03C0;
        public const int WHDR_DONE = 0x00000001;
        public const int WAVE_MAPPER = -1;
        /// <summary>
        /// unchecked is needed because the IOCTL code is above int.MaxValue.
        /// </summary>
        public const int SIO_UDP_CONNRESET = unchecked((int)0x9800000C);

        /// <summary>
        /// CharSet.Auto marshals szPname as a fixed 32-character string in the same character set
        /// as waveInGetDevCaps.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WAVEINCAPS
        {
            public ushort wMid, wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint dwFormats;
            public ushort wChannels, wReserved1;
        }

        /// <summary>
        /// Field order and sequential layout must match the native WAVEFORMATEX so it can be passed
        /// by ref.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WAVEFORMATEX
        {
            public ushort wFormatTag, nChannels;
            public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }

        /// <summary>
        /// Pointer fields are IntPtr so the struct size follows the process bitness.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags, dwLoops;
            public IntPtr lpNext, reserved;
        }

        /// <summary>
        /// A delegate passed as a native callback must stay referenced while the device is open, or
        /// the garbage collector may collect it.
        /// </summary>
        public delegate void WaveInProc(IntPtr hwi, uint uMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2);
    }
}
