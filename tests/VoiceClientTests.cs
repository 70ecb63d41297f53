/*
 * Runs the voice client against a UDP socket owned by each test and a game process configured
 * through Character.txt. It checks config loading, game reading, hotkeys, packets sent and
 * received, playback and the HUD. Rig.Desktop sets the foreground window and held keys the client
 * reads. Each test changes them, then waits with Rig.Until for the client's private flags or for
 * packets. Dispose shuts the client down and clears the microphone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MuVoiceClient;
using Xunit;

namespace Tests
{
    public class VoiceClientTests : IDisposable
    {
        /// <summary>
        /// Character fields the game exposes; chat=0 keeps the hotkeys active.
        /// </summary>
        private const string IN_GAME = "name=Elsa map=3 x=130.5 y=120.25 ingame=1 chat=0";

        /// <summary>
        /// Port 0 lets the system pick a free loopback port, and Start points the client at it.
        /// </summary>
        private readonly UdpClient _server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private IPEndPoint _client;
        private VoiceApplicationContext _ctx;

        public VoiceClientTests()
        {
            // Starts with window 0 in front and no keys held, which the tests treat as the game
            // being focused.
            Rig.Desktop("0", "");
        }

        /// <summary>Starts the voice client against this test's server socket.</summary>
        private VoiceApplicationContext Start(VoiceConfig cfg = null, bool followGame = false)
        {
            cfg = cfg ?? new VoiceConfig();
            // Replaces any configured port so the client always talks to this test's socket.
            cfg.ServerPort = ((IPEndPoint)_server.Client.LocalEndPoint).Port;
            return _ctx = new VoiceApplicationContext(cfg, followGame);
        }

        private bool Flag(string name) { return Rig.Get<bool>(_ctx, name); }

        /// <summary>The next packet of the given type that reaches the server, or null when none comes in time.</summary>
        private byte[] Receive(byte type, int ms = 3000)
        {
            byte[] found = null;
            Rig.Until(() =>
            {
                // Drains every waiting datagram and drops those of other types. It remembers the
                // sender so tests can reply to the client.
                while (found == null && _server.Available > 0)
                {
                    IPEndPoint from = null;
                    byte[] data = _server.Receive(ref from);
                    if (data[0] == type) { found = data; _client = from; }
                }
                return found != null;
            }, ms);
            return found;
        }

        public void Dispose()
        {
            // Shutdown is private, so it is called through reflection.
            if (_ctx != null) Rig.Call(_ctx, "Shutdown");
            _server.Close();
            Rig.Mic(null);
        }

        [Fact]
        public void Start_LoadsTheLauncherConfig_AndRunsTrayTimerAndThreads()
        {
            string path = Rig.TempFile("VoiceConfig.ini");
            // "SpeakerVolume=0,5" does not parse with the invariant culture, and
            // "SpeakerDeviceId=" is empty, so these keep their defaults of 1.0 and -1.
            File.WriteAllText(path, "[Voice]\r\nServerIp=10.9.8.7\r\nServerPort=56000\r\npushtotalkkey=L\r\nMicGain=1.1\r\n" +
                "SpeakerVolume=0,5\r\nShowOverlay=0\r\nMicDeviceId=0\r\nSpeakerDeviceId=\r\n");
            VoiceConfig cfg = VoiceConfig.Load(path);
            Assert.Equal(new object[] { "10.9.8.7", 56000, Keys.L, "L", 1.1f, 1.0f, false, 0, -1 },
                new object[] { cfg.ServerIp, cfg.ServerPort, cfg.PushToTalkKey, cfg.KeyLabel, cfg.MicGain, cfg.SpeakerVolume, cfg.ShowOverlay, cfg.MicDeviceId, cfg.SpeakerDeviceId });
            VoiceConfig def = VoiceConfig.Load(Rig.TempFile("missing.ini"));
            Assert.Equal(new object[] { "127.0.0.1", 55999, Keys.K, 1.0f, true, -1 },
                new object[] { def.ServerIp, def.ServerPort, def.PushToTalkKey, def.MicGain, def.ShowOverlay, def.MicDeviceId });

            Start(def);
            Thread recv = Rig.Get<Thread>(_ctx, "_recvThread"), hb = Rig.Get<Thread>(_ctx, "_hbThread");
            Assert.True(recv.IsAlive && hb.IsAlive && Rig.Get<System.Windows.Forms.Timer>(_ctx, "_uiTimer").Enabled);
            Assert.True(Rig.Get<NotifyIcon>(_ctx, "_tray").Visible);
            // No microphone file is set in this test, so no capture device opens.
            Assert.False(Rig.Get<AudioEngine>(_ctx, "_audio").HasMic);
            Rig.Call(_ctx, "Shutdown");
            // Shutdown must stop both threads within two seconds.
            Assert.True(recv.Join(2000) && hb.Join(2000));
        }

        [Fact]
        public void Game_IsRead_AndFollowGameExitsWhenItEnds()
        {
            Game game = new Game(IN_GAME.Replace("chat=0", "chat=1"));
            using (IxsavanMemoryReader reader = new IxsavanMemoryReader())
            {
                GameState gs = null;
                // Retries until the game process is up and reports InGame.
                Assert.True(Rig.Until(() => (gs = reader.Read()).InGame));
                Assert.Equal(new object[] { true, true, "Elsa", (byte)3, 130.5f, 120.25f, true },
                    new object[] { gs.GameRunning, gs.WindowFocused, gs.CharName, gs.Map, gs.X, gs.Y, gs.ChatInputOpen });

                bool exited = false;
                // With followGame set, the context ends its thread once a game it has seen goes
                // away.
                Start(null, true).ThreadExit += (s, e) => exited = true;
                // Waits until the client has seen the game at least once before ending it.
                Assert.True(Rig.Until(() => Flag("_sawGameOnce")));
                game.Dispose();
                Assert.True(Rig.Until(() => exited));
                gs = reader.Read();
                // Once the process has exited, Read drops it and returns the no-game state.
                Assert.False(gs.GameRunning || gs.InGame);
            }
        }

        [Fact]
        public void Hotkeys_ActOnlyWithTheGameInFrontAndChatClosed_AndTrayTogglesTheSame()
        {
            Rig.Mic(1000);
            using (Game game = new Game(IN_GAME))
            {
                Start();
                Rig.Desktop("0", "75");
                // Holding the talk key alone turns transmitting on.
                Assert.True(Rig.Until(() => Flag("_transmitting")));
                Rig.Desktop("0", "17,75");
                // Adding the modifier turns open mic on. Open mic must stay on, and keep
                // transmitting, after every key is released.
                Assert.True(Rig.Until(() => Flag("_openMic")));
                Rig.Desktop("0", "");
                Rig.Pump(200);
                Assert.True(Flag("_openMic") && Flag("_transmitting"));
                Rig.Desktop("0", "17,77");
                // This combination mutes and stops transmitting, even with open mic on.
                Assert.True(Rig.Until(() => Flag("_muted") && !Flag("_transmitting")));

                Rig.Desktop("9", "17,77");            // another window in front
                // Held for 200 ms with another window in front, the combination must not toggle
                // mute back off.
                Rig.Pump(200);
                game.Set(IN_GAME.Replace("chat=0", "chat=1"));
                Assert.True(Rig.Until(() => Rig.Get<GameState>(_ctx, "_lastGame").ChatInputOpen));
                Rig.Desktop("0", "17,77");            // typing in chat
                // With the chat box open the same keys are ignored as well, so mute and open mic
                // stay unchanged.
                Rig.Pump(300);
                Assert.True(Flag("_muted") && Flag("_openMic"));

                Menu.MenuItemCollection items = Rig.Get<NotifyIcon>(_ctx, "_tray").ContextMenu.MenuItems;
                // Tray items 0 and 1 toggle open mic and mute, here both back off. Item 3 then
                // stops the client.
                items[0].PerformClick();
                items[1].PerformClick();
                Assert.False(Flag("_openMic") || Flag("_muted"));
                items[3].PerformClick();
                Assert.False(Flag("_running"));
            }
        }

        [Fact]
        public void Sends_HeartbeatsAndVoiceWithGain_AndNoVoiceWhenMuted()
        {
            Rig.Mic(1000);
            using (new Game(IN_GAME))
            {
                Start(new VoiceConfig { MicGain = 2.5f });
                // Heartbeats are type 1. The positions come from IN_GAME in tenths of a tile as
                // little-endian 16-bit values: 130.5 gives 1305 and 120.25 gives 1203.
                byte[] hb = Receive(1);
                Assert.Equal(new byte[] { 3, 0x19, 0x05, 0xB2, 0x04, 4 }, hb.Skip(5).Take(6));   // map 3, x 1305, y 1203, name length
                Assert.Equal("Elsa", Encoding.UTF8.GetString(hb, 11, 4));
                DateTime first = DateTime.UtcNow;
                Assert.NotNull(Receive(1));
                // Two heartbeats must arrive between 350 and 700 ms apart.
                Assert.InRange((DateTime.UtcNow - first).TotalMilliseconds, 350, 700);

                // No voice is sent before the talk key is held.
                Assert.Null(Receive(2, 300));
                Rig.Desktop("0", "75");
                byte[] voice = Receive(2);
                // The 16-bit PCM length sits at offset 17, and the samples fill the rest of the
                // packet from offset 19.
                int pcmLen = BitConverter.ToUInt16(voice, 17);
                Assert.True(pcmLen > 0 && pcmLen == voice.Length - 19);
                // Each sample is the microphone's 1000 times gain 2.5, which gives 2500.
                Assert.All(Enumerable.Range(0, pcmLen / 2), i => Assert.Equal(2500, BitConverter.ToInt16(voice, 19 + 2 * i)));

                Rig.Desktop("0", "17,77");
                Assert.True(Rig.Until(() => Flag("_muted")));
                Rig.Desktop("0", "75");
                Rig.Pump(200);
                // Discards anything queued before mute took effect, so only new packets are
                // checked.
                while (_server.Available > 0) { IPEndPoint any = null; _server.Receive(ref any); }
                Assert.Null(Receive(2, 500));
            }
        }

        /// <summary>
        /// Builds a type 4 packet as the server would: four bytes after the type, then map and
        /// position as in the heartbeat, the name with its length byte, a 16-bit byte count and the
        /// samples. It goes to the address the last Receive recorded.
        /// </summary>
        private void SendVoice(string name, short[] samples)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] pkt = new byte[] { 4, 7, 0, 0, 0, 3, 0x19, 0x05, 0xB2, 0x04, (byte)nameBytes.Length }
                .Concat(nameBytes).Concat(BitConverter.GetBytes((ushort)(samples.Length * 2)))
                .Concat(samples.SelectMany(BitConverter.GetBytes)).ToArray();
            _server.Send(pkt, pkt.Length, _client);
        }

        [Fact]
        public void Receives_StatusAndVoice_AndPlaysItAtTheSpeakerVolume()
        {
            string speaker = Rig.TempFile("speaker.raw");
            File.Delete(speaker);
            Environment.SetEnvironmentVariable("WIN32_STUB_SPEAKER", speaker);
            using (new Game(IN_GAME))
            {
                Start(new VoiceConfig { SpeakerVolume = 2f });
                AudioEngine audio = Rig.Get<AudioEngine>(_ctx, "_audio");
                Assert.NotNull(Receive(1));
                // A type 3 packet carrying 2 makes the client count two nearby players and mark
                // the server as answering.
                _server.Send(new byte[] { 3, 2, 0, 0, 0 }, 5, _client);
                Assert.True(Rig.Until(() => Flag("_serverAcked") && Rig.Get<int>(_ctx, "_nearbyCount") == 2));

                // At speaker volume 2, 1000 and -1000 double, while 30000 and -30000 clip to 32767
                // and -32768.
                SendVoice("Bob", new short[] { 1000, -1000, 30000, -30000 });
                Assert.True(Rig.Until(() => audio.GetActiveSpeakers().Contains("Bob")));
                // Four 16-bit samples make 8 bytes in the speaker output file.
                Assert.True(Rig.Until(() => File.Exists(speaker) && new FileInfo(speaker).Length == 8));
                byte[] played = File.ReadAllBytes(speaker);
                Assert.Equal(new short[] { 2000, -2000, 32767, -32768 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToInt16(played, 2 * i)));
                // With no further frames, the sender drops off the list once the 500 ms window
                // passes.
                Assert.True(Rig.Until(() => audio.GetActiveSpeakers().Count == 0, 1500));
            }
        }

        [Fact]
        public void Hud_ShowsEachStateOverTheGame_AndHidesWhenTheGameIsNotInFront()
        {
            Rig.Mic(1000);
            using (new Game(IN_GAME))
            {
                Start();
                VoiceOverlayForm hud = Rig.Get<VoiceOverlayForm>(_ctx, "_overlay");
                Func<string, bool> shows = label => Rig.Until(() => hud.Visible && Rig.Get<string>(hud, "_label") == label);
                // Before the server answers, the label shows the talk key and a connecting notice.
                Assert.True(shows("[K] Conectando voz..."));
                // The bounds match the game's client area.
                Assert.Equal(new Rectangle(0, 0, 800, 600), hud.Bounds);
                Rig.Desktop("0", "75");
                Assert.True(shows("FALANDO (0 perto)"));
                Assert.Equal(Color.FromArgb(52, 210, 88), Rig.Get<Color>(hud, "_ringColor"));
                Rig.Desktop("0", "17,77");
                Assert.True(shows("[MUDO] CTRL+M"));
                // Unmutes through the tray so that the next label can show the nearby count.
                Rig.Get<NotifyIcon>(_ctx, "_tray").ContextMenu.MenuItems[1].PerformClick();
                Rig.Desktop("0", "");
                Assert.NotNull(Receive(1));
                _server.Send(new byte[] { 3, 1, 0, 0, 0 }, 5, _client);
                // After a type 3 packet with count 1, the idle label shows the key and one nearby
                // player.
                Assert.True(shows("[K] Voz (1 perto)"));
                SendVoice("Bob", new short[] { 1, 2 });
                Assert.True(Rig.Until(() => Rig.Get<List<string>>(hud, "_speakers").Contains("Bob")));

                Rig.Desktop("9", "");
                // With another window in front, the HUD hides.
                Assert.True(Rig.Until(() => !hud.Visible));
            }
        }
    }
}
