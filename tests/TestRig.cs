using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// The tests share fixed ports, the client folder and the one game process: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The test folder, which is also the client folder of the programs under test.</summary>
    internal static class Rig
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        public static string TempFile(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "sytatra-tests");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>Pumps the UI message loop until cond holds; false when ms pass first.</summary>
        public static bool Until(Func<bool> cond, int ms = 8000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!cond())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static void Pump(int ms) { Until(() => false, ms); }

        public static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Call(object o, string method)
        {
            return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, null);
        }

        /// <summary>Sets the stand-in microphone: a raw PCM file of the given 16-bit sample, or none.</summary>
        public static void Mic(short? sample)
        {
            string path = null;
            if (sample.HasValue)
            {
                path = TempFile("mic.raw");
                byte[] pcm = new byte[32000];
                for (int i = 0; i < pcm.Length; i += 2) { pcm[i] = (byte)sample.Value; pcm[i + 1] = (byte)(sample.Value >> 8); }
                File.WriteAllBytes(path, pcm);
            }
            Environment.SetEnvironmentVariable("WIN32_STUB_MIC", path);
        }

        /// <summary>Writes the desktop stand-in's file: the window in front and the keys held.</summary>
        public static void Desktop(string foreground, string keys)
        {
            string path = TempFile("desktop.txt");
            File.WriteAllText(path, "foreground=" + foreground + "\nkeys=" + keys + "\n");
            Environment.SetEnvironmentVariable("WIN32_STUB_DESKTOP", path);
        }
    }

    /// <summary>The game client stand-in main.exe, running in a folder of its own with the character given.</summary>
    internal sealed class Game : IDisposable
    {
        private readonly string _dir = Path.GetDirectoryName(Rig.TempFile("game/x"));
        private readonly Process _proc;

        public Game(string character)
        {
            Directory.CreateDirectory(_dir);
            Set(character);
            _proc = Process.Start(new ProcessStartInfo(Path.Combine(Rig.Dir, "main.exe")) { WorkingDirectory = _dir, UseShellExecute = false });
        }

        /// <summary>Space-separated key=value pairs, as the lines of Character.txt.</summary>
        public void Set(string character)
        {
            File.WriteAllText(Path.Combine(_dir, "Character.txt"), character.Replace(' ', '\n'));
        }

        public void Dispose()
        {
            try { _proc.Kill(); _proc.WaitForExit(); } catch { }
        }
    }
}
