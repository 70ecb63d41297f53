/*
 * Drives the launcher window in-process and checks its start-up, saved settings, server status,
 * file updates and Play button. Each test opens one form through Open, which records every status
 * text shown. Assertions can therefore search that history rather than only the current text.
 * Dispose closes the form and deletes both settings files, so each test starts without them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SytaTra;
using Xunit;

namespace Tests
{
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Runs before any test creates a form, so the launcher probes the loopback address; the
        /// expected online text shows that address.
        /// </summary>
        static LauncherTests()
        {
            Environment.SetEnvironmentVariable("LAUNCHER_SERVER_IP", "127.0.0.1");
        }

        private readonly List<string> _statusTexts = new List<string>();
        private LauncherForm _form;

        private LauncherForm Open()
        {
            _form = new LauncherForm();
            Label status = Rig.Get<Label>(_form, "_lblStatus");
            // Statuses replace each other as probes and updates finish, so each change is kept in
            // order.
            status.TextChanged += (s, e) => _statusTexts.Add(status.Text);
            _form.Show();
            return _form;
        }

        private T Ctl<T>(string field) { return Rig.Get<T>(_form, field); }

        public void Dispose()
        {
            if (_form != null) _form.Dispose();
            foreach (string f in new[] { "Config.ini", "VoiceConfig.ini" })
                File.Delete(Path.Combine(Rig.Dir, f));
            Rig.Mic(null);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Window_OpensWithArtAndMicrophoneList(bool mic)
        {
            // With a microphone set, the list gains one device after the default entry; without
            // one, only the default remains.
            Rig.Mic(mic ? (short?)0 : null);
            Open();
            Assert.True(Rig.Until(() => _form.Visible));
            Assert.Equal(new Size(376, 376), Rig.Get<Image>(_form, "_heroImg").Size);
            Assert.Equal("JOGAR AGORA", Ctl<Button>("_btnPlay").Text);
            string[] expected = mic ? new[] { "Padrão do Windows", "Microfone do stand-in" } : new[] { "Padrão do Windows" };
            Assert.Equal(expected, Ctl<ComboBox>("_cmbMic").Items.Cast<string>());
        }

        /// <summary>
        /// The mic column is the expected combo index, and the file stores that index minus one, so
        /// index 1 is MicDeviceId 0. The second row omits WindowMode and Borderless yet expects the
        /// window box checked and borderless unchecked.
        /// </summary>
        [Theory]
        [InlineData("Resolution=2\nWindowMode=0\nBorderless=1\nLangSelection=eng", "1024 x 768", "English", false, true, 1)]
        [InlineData("Resolution=8\nLangSelection=Deu", "1280 x 720 (HD)", "Português", true, false, 0)]
        public void SavedSettings_FillTheControls(string config, string res, string lang, bool window, bool borderless, int mic)
        {
            Rig.Mic(0);
            File.WriteAllText(Path.Combine(Rig.Dir, "Config.ini"), "[Window]\n" + config + "\n");
            File.WriteAllText(Path.Combine(Rig.Dir, "VoiceConfig.ini"), "[Voice]\nMicDeviceId=" + (mic - 1) + "\n");
            Open();
            Assert.Equal(res, Ctl<ComboBox>("_cmbRes").SelectedItem);
            Assert.Equal(lang, Ctl<ComboBox>("_cmbLang").SelectedItem);
            Assert.Equal(window, Ctl<CheckBox>("_chkWindow").Checked);
            Assert.Equal(borderless, Ctl<CheckBox>("_chkBorderless").Checked);
            Assert.Equal(mic, Ctl<ComboBox>("_cmbMic").SelectedIndex);
        }

        [Theory]
        [InlineData(true, "● SERVIDOR ONLINE (127.0.0.1)")]
        [InlineData(false, "● SERVIDOR OFFLINE / MANUTENÇÃO")]
        public void Status_ShowsWhetherTheServerAnswers(bool listening, string expected)
        {
            // The status probe targets this loopback port. When the listener is not started,
            // connections are refused and the offline text must appear.
            TcpListener server = new TcpListener(IPAddress.Loopback, 44405);
            if (listening) server.Start();
            try
            {
                Open();
                // On failure, the message lists every status seen.
                Assert.True(Rig.Until(() => _statusTexts.Contains(expected)), string.Join(" | ", _statusTexts));
            }
            finally { server.Stop(); }
        }

        private static string Sha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        [Fact]
        public void Updates_DownloadMissingAndChangedFiles_Only()
        {
            string news = Path.Combine(Rig.Dir, "Data", "Local", "news.txt");
            string changed = Path.Combine(Rig.Dir, "changed.txt");
            string same = Path.Combine(Rig.Dir, "same.txt");
            // A sibling of the client folder, reached by the manifest entry "../outside.txt".
            string outside = Path.Combine(Path.GetDirectoryName(Rig.Dir.TrimEnd('/')), "outside.txt");
            string tampered = Path.Combine(Rig.Dir, "tampered.txt");
            if (File.Exists(news)) File.Delete(news);
            File.WriteAllText(changed, "old");
            File.WriteAllText(same, "same");
            // Kept to show that the unchanged file is never rewritten.
            DateTime sameTime = File.GetLastWriteTimeUtc(same);

            Dictionary<string, string> files = new Dictionary<string, string>
            {
                { "tampered.txt", "evil" }, { "Data/Local/news.txt", "news" }, { "changed.txt", "new" }, { "same.txt", "same" }, { "../outside.txt", "x" }
            };
            // Each entry lists the hash of its served content except tampered.txt. That one is
            // hashed as "good" while the server sends "evil", so its download fails the check.
            string manifest = "{\"files\":[" + string.Join(",", files.Select(f =>
                "{\"path\":\"" + f.Key + "\",\"url\":\"/updates/" + f.Key + "\",\"sha256\":\"" + Sha256(f.Key == "tampered.txt" ? "good" : f.Value) + "\"}")) + "]}";

            HttpListener site = new HttpListener();
            site.Prefixes.Add("http://127.0.0.1:80/");
            site.Start();
            // Serves the manifest and each file by path. The loop ends when the listener closes or
            // a path is not in the dictionary.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext ctx = site.GetContext();
                        string path = ctx.Request.Url.AbsolutePath;
                        string body = path == "/updates/manifest.json" ? manifest : files[path.Substring("/updates/".Length)];
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            try
            {
                Open();
                // Only news.txt (missing) and changed.txt (different hash) count toward the 2.
                // same.txt matches, outside.txt points outside the folder, and tampered.txt fails
                // its hash.
                Assert.True(Rig.Until(() => _statusTexts.Contains("● ATUALIZADO (2 arquivo) • ONLINE")), string.Join(" | ", _statusTexts));
                Assert.Equal("news", File.ReadAllText(news));
                Assert.Equal("new", File.ReadAllText(changed));
                Assert.Equal(sameTime, File.GetLastWriteTimeUtc(same));
                Assert.False(File.Exists(outside));
                // After a hash mismatch, neither the final file nor a ".tmp" copy may remain.
                Assert.False(File.Exists(tampered) || File.Exists(tampered + ".tmp"));
            }
            finally { site.Close(); }
        }

        /// <summary>Ids of the running voice clients that were started to follow the game.</summary>
        private static int[] VoiceClients()
        {
            // Linux lists processes as numeric folders under /proc, and cmdline separates
            // arguments with NUL bytes. This therefore matches a voice client whose next argument
            // is --follow-game. Processes that vanish mid-scan are skipped by the catch.
            return Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(p => p.All(char.IsDigit))
                .Where(p => { try { return File.ReadAllText("/proc/" + p + "/cmdline").Contains("MuVoiceClient.exe\0--follow-game"); } catch { return false; } })
                .Select(int.Parse).ToArray();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Play_SavesSettings_StartsGameAndVoiceClient(bool voice)
        {
            Open();
            Ctl<ComboBox>("_cmbRes").SelectedIndex = 7;
            Ctl<ComboBox>("_cmbLang").SelectedIndex = 2;
            Ctl<CheckBox>("_chkWindow").Checked = false;
            Ctl<CheckBox>("_chkBorderless").Checked = true;
            Ctl<CheckBox>("_chkVoice").Checked = voice;
            Ctl<Button>("_btnPlay").PerformClick();
            try
            {
                // Indexes 7 and 2 are written as Resolution=7 and LangSelection=Spn, and the
                // unchecked window box as WindowMode=0. The voice file gets defaults with MicGain
                // 1.1 and the default microphone as -1.
                Assert.Equal("[Language]\r\nLangSelection=Spn\r\n[Window]\r\nWindowMode=0\r\nBorderless=1\r\nResolution=7\r\n",
                    File.ReadAllText(Path.Combine(Rig.Dir, "Config.ini")));
                Assert.Equal("[Voice]\r\nServerIp=127.0.0.1\r\nServerPort=55999\r\nPushToTalkKey=K\r\nMicGain=1.1\r\n" +
                    "SpeakerVolume=1.0\r\nShowOverlay=1\r\nMicDeviceId=-1\r\n", File.ReadAllText(Path.Combine(Rig.Dir, "VoiceConfig.ini")));
                // Play closes the launcher once the game has started.
                Assert.True(_form.IsDisposed);
                Assert.NotEmpty(Process.GetProcessesByName("main"));
                Assert.Equal(voice, VoiceClients().Length > 0);
            }
            finally
            {
                // Runs even when an assertion fails, so no game or voice client outlives the test.
                foreach (Process p in Process.GetProcessesByName("main")) p.Kill();
                foreach (int id in VoiceClients()) Process.GetProcessById(id).Kill();
            }
        }
    }
}
