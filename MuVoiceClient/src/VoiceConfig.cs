/*
 * Builds the voice settings from a key=value file. It starts from the field defaults and overrides
 * only recognized keys whose values parse. A missing file gives the defaults unchanged.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace MuVoiceClient
{
    /// <summary>Configuracao do chat de voz, lida do VoiceConfig.ini que o launcher grava.</summary>
    internal sealed class VoiceConfig
    {
        public string ServerIp = "127.0.0.1";
        public int ServerPort = 55999;
        public Keys PushToTalkKey = Keys.K;
        public float MicGain = 1.0f;
        public float SpeakerVolume = 1.0f;
        public bool ShowOverlay = true;
        public int MicDeviceId = Win32.WAVE_MAPPER;
        public int SpeakerDeviceId = Win32.WAVE_MAPPER;

        /// <summary>Nome da tecla de falar como o jogador a le ("K").</summary>
        public string KeyLabel { get { return PushToTalkKey.ToString(); } }

        public static VoiceConfig Load(string path)
        {
            VoiceConfig cfg = new VoiceConfig();
            if (!File.Exists(path)) return cfg;

            foreach (string rawLine in File.ReadAllLines(path))
            {
                // Section headers such as [Voice], and lines with nothing before '=', are skipped
                // by the check below.
                string line = rawLine.Trim();
                int eqIdx = line.IndexOf('=');
                if (eqIdx <= 0) continue;
                string key = line.Substring(0, eqIdx).Trim();
                string val = line.Substring(eqIdx + 1).Trim();

                int i;
                float f;
                Keys k;
                // Both parses use the invariant culture, so "0,5" is not a float here;
                // SpeakerVolume then keeps its default, as the tests expect.
                bool isInt = int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out i);
                bool isFloat = float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out f);

                // Key names match regardless of case, so "pushtotalkkey" works. An empty or
                // unparseable value keeps the earlier value; for example, "SpeakerDeviceId="
                // leaves WAVE_MAPPER. A later line for the same key wins, and any non-zero
                // ShowOverlay integer means true.
                if (key.Equals("ServerIp", StringComparison.OrdinalIgnoreCase) && val.Length > 0)
                    cfg.ServerIp = val;
                else if (key.Equals("ServerPort", StringComparison.OrdinalIgnoreCase) && isInt)
                    cfg.ServerPort = i;
                else if (key.Equals("PushToTalkKey", StringComparison.OrdinalIgnoreCase) && Enum.TryParse(val, true, out k))
                    cfg.PushToTalkKey = k;
                else if (key.Equals("MicGain", StringComparison.OrdinalIgnoreCase) && isFloat)
                    cfg.MicGain = f;
                else if (key.Equals("SpeakerVolume", StringComparison.OrdinalIgnoreCase) && isFloat)
                    cfg.SpeakerVolume = f;
                else if (key.Equals("ShowOverlay", StringComparison.OrdinalIgnoreCase) && isInt)
                    cfg.ShowOverlay = i != 0;
                else if (key.Equals("MicDeviceId", StringComparison.OrdinalIgnoreCase) && isInt)
                    cfg.MicDeviceId = i;
                else if (key.Equals("SpeakerDeviceId", StringComparison.OrdinalIgnoreCase) && isInt)
                    cfg.SpeakerDeviceId = i;
            }
            return cfg;
        }
    }
}
