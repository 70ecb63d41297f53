/*
 * Reads the character's state out of the running game process on each call to Read and returns it
 * as a fresh GameState. The process and a read handle are opened on first use and reused across
 * calls. They are dropped once the process exits, so the next Read searches again. Each field
 * comes from a fixed-address read that must return its full byte count.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace MuVoiceClient
{
    /// <summary>Le o estado do personagem da memoria do cliente do jogo (main.exe).</summary>
    internal sealed class IxsavanMemoryReader : IDisposable
    {
        private const string GAME_PROCESS = "main";
        private const int ADDR_IN_GAME = 0x07A00000;   // int, 1 = personagem no jogo
        private const int ADDR_CHAT_OPEN = 0x07A00004; // int, 1 = caixa de chat aberta
        private const int ADDR_CHAR_NAME = 0x07A00010; // ate 10 bytes ASCII, terminado em NUL
        private const int ADDR_MAP = 0x07A00020;       // byte, numero do mapa
        private const int ADDR_POS_X = 0x07A00024;     // float, tiles
        private const int ADDR_POS_Y = 0x07A00028;     // float, tiles
        private const int NAME_LEN = 10;

        private Process _proc;
        private IntPtr _handle = IntPtr.Zero;

        /// <summary>
        /// With no game process open, Read returns the default no-game state. GameRunning and the
        /// window fields are set before the memory reads, so a failed read still reports the game
        /// as running but not in game.
        /// </summary>
        public GameState Read()
        {
            GameState gs = new GameState();
            try
            {
                // An exited process is dropped first so that a restarted game is found again
                // below.
                if (_proc != null && _proc.HasExited) CloseProcess();
                if (_proc == null && !OpenGame()) return gs;

                gs.GameRunning = true;
                gs.GameHwnd = _proc.MainWindowHandle;
                // True only when the game's main window is the foreground window.
                gs.WindowFocused = Win32.GetForegroundWindow() == gs.GameHwnd;

                byte[] inGame = ReadBytes(ADDR_IN_GAME, 4);
                byte[] chat = ReadBytes(ADDR_CHAT_OPEN, 4);
                byte[] name = ReadBytes(ADDR_CHAR_NAME, NAME_LEN);
                byte[] map = ReadBytes(ADDR_MAP, 1);
                byte[] x = ReadBytes(ADDR_POS_X, 4);
                byte[] y = ReadBytes(ADDR_POS_Y, 4);
                if (inGame == null || chat == null || name == null || map == null || x == null || y == null)
                    return gs;

                // The name ends at the first zero byte, or uses all 10 bytes when there is none.
                // For example, "Elsa" followed by a zero gives length 4.
                int nameLen = Array.IndexOf(name, (byte)0);
                gs.CharName = Encoding.ASCII.GetString(name, 0, nameLen < 0 ? NAME_LEN : nameLen);
                gs.ChatInputOpen = BitConverter.ToInt32(chat, 0) != 0;
                gs.Map = map[0];
                gs.X = BitConverter.ToSingle(x, 0);
                gs.Y = BitConverter.ToSingle(y, 0);
                // Set last, so InGame is true only once every other field has been filled.
                gs.InGame = BitConverter.ToInt32(inGame, 0) != 0;
            }
            catch { }
            return gs;
        }

        private bool OpenGame()
        {
            foreach (Process p in Process.GetProcessesByName(GAME_PROCESS))
            {
                // The first matching process that grants a read handle is used, and the others are
                // skipped.
                IntPtr h = Win32.OpenProcess(Win32.PROCESS_VM_READ | Win32.PROCESS_QUERY_INFORMATION, false, p.Id);
                if (h != IntPtr.Zero)
                {
                    _proc = p;
                    _handle = h;
                    return true;
                }
            }
            return false;
        }

        private byte[] ReadBytes(int address, int size)
        {
            byte[] buf = new byte[size];
            int read;
            // A partial read counts as a failure, so callers never see half-filled values.
            if (!Win32.ReadProcessMemory(_handle, new IntPtr(address), buf, size, out read) || read != size)
                return null;
            return buf;
        }

        private void CloseProcess()
        {
            if (_handle != IntPtr.Zero) Win32.CloseHandle(_handle);
            _handle = IntPtr.Zero;
            _proc = null;
        }

        public void Dispose()
        {
            CloseProcess();
        }
    }
}
