/*
 * Records the microphone and plays remote voices through the winmm API, all as 16 kHz 16-bit mono
 * PCM. The constructor opens one input device and queues a ring of capture buffers. The driver
 * calls OnWaveIn on its own thread as each buffer fills; OnWaveIn scales the frame by the mic gain
 * and hands it to the capture callback unless muted. EnqueueRemoteFrame gives each remote sender
 * id its own output device and frees written buffers once they have played. GetActiveSpeakers
 * reads the same table under _sync, and Dispose sets _closing before it tears down both sides.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MuVoiceClient
{
    /// <summary>Captura do microfone e reproducao das vozes recebidas (winmm, PCM 16 bits mono).</summary>
    internal sealed class AudioEngine : IDisposable
    {
        private const int SAMPLE_RATE = 16000;
        /// <summary>
        /// Playback runs at 32000 bytes per second (16000 samples times 2 bytes), so 1280 bytes is
        /// 640 samples.
        /// </summary>
        private const int FRAME_BYTES = 1280; // 40 ms a 16 kHz, 16 bits mono
        /// <summary>
        /// Several buffers stay queued so the driver has another to fill while OnWaveIn handles a
        /// filled one.
        /// </summary>
        private const int CAPTURE_BUFFERS = 4;
        /// <summary>
        /// A sender counts as speaking if a frame from it arrived within this window.
        /// </summary>
        private static readonly TimeSpan ACTIVE_SPEAKER = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Byte size of the unmanaged header, passed to every prepare, add, write and unprepare
        /// call.
        /// </summary>
        private static readonly int HDR_SIZE = Marshal.SizeOf(typeof(Win32.WAVEHDR));

        /// <summary>
        /// State for one remote sender id: its own output device, the name shown for it, and the
        /// headers written to that device but not yet freed.
        /// </summary>
        private sealed class Speaker
        {
            public IntPtr WaveOut;
            public string Name;
            public DateTime LastHeardUtc;
            public readonly List<IntPtr> Pending = new List<IntPtr>();
        }

        private readonly float _micGain, _speakerVolume;
        private readonly int _speakerDeviceId;
        private readonly Action<byte[]> _onCaptured;
        private readonly Func<bool> _isMuted;
        private readonly Win32.WaveInProc _waveInProc; // mantido num campo para o GC nao coletar
        private readonly List<IntPtr> _captureHeaders = new List<IntPtr>();
        /// <summary>
        /// Keyed by sender id. An entry is added on a sender's first frame and is only removed in
        /// Dispose.
        /// </summary>
        private readonly Dictionary<uint, Speaker> _speakers = new Dictionary<uint, Speaker>();
        private readonly object _sync = new object();
        private IntPtr _waveIn = IntPtr.Zero;
        /// <summary>
        /// The driver callback reads this without the lock, so it is volatile. Once it is true,
        /// captured buffers are no longer requeued and remote frames are dropped.
        /// </summary>
        private volatile bool _closing;

        public bool HasMic { get; private set; }

        public AudioEngine(float micGain, float speakerVolume, int micDeviceId, int speakerDeviceId,
            Action<byte[]> onCaptured, Func<bool> isMuted)
        {
            _micGain = micGain;
            _speakerVolume = speakerVolume;
            _speakerDeviceId = speakerDeviceId;
            _onCaptured = onCaptured;
            _isMuted = isMuted;
            _waveInProc = OnWaveIn;

            // With no input device, or when opening fails below, HasMic stays false but remote
            // voices still play.
            if (Win32.waveInGetNumDevs() == 0) return;
            Win32.WAVEFORMATEX fmt = Format();
            if (Win32.waveInOpen(out _waveIn, micDeviceId, ref fmt, _waveInProc, IntPtr.Zero, Win32.CALLBACK_FUNCTION) != 0)
            {
                _waveIn = IntPtr.Zero;
                return;
            }
            // Each header owns unmanaged memory that is freed only in Dispose. All of them are
            // queued before waveInStart, so the driver has buffers from the first sample.
            for (int i = 0; i < CAPTURE_BUFFERS; i++)
            {
                IntPtr hdr = NewHeader(new byte[FRAME_BYTES]);
                _captureHeaders.Add(hdr);
                Win32.waveInPrepareHeader(_waveIn, hdr, HDR_SIZE);
                Win32.waveInAddBuffer(_waveIn, hdr, HDR_SIZE);
            }
            // HasMic is true only if recording actually started.
            HasMic = Win32.waveInStart(_waveIn) == 0;
        }

        private static Win32.WAVEFORMATEX Format()
        {
            Win32.WAVEFORMATEX fmt = new Win32.WAVEFORMATEX();
            fmt.wFormatTag = 1; // WAVE_FORMAT_PCM
            fmt.nChannels = 1;
            fmt.nSamplesPerSec = SAMPLE_RATE;
            fmt.wBitsPerSample = 16;
            // Each mono 16-bit sample takes 2 bytes, giving an average rate of 32000 bytes per
            // second.
            fmt.nBlockAlign = 2;
            fmt.nAvgBytesPerSec = SAMPLE_RATE * 2;
            return fmt;
        }

        /// <summary>WAVEHDR e seus dados em memoria nao gerenciada, com os bytes dados.</summary>
        private static IntPtr NewHeader(byte[] data)
        {
            // The bytes are copied into unmanaged memory, so the caller's array stays separate.
            // Both blocks must be released through FreeHeader.
            Win32.WAVEHDR h = new Win32.WAVEHDR();
            h.lpData = Marshal.AllocHGlobal(data.Length);
            h.dwBufferLength = (uint)data.Length;
            Marshal.Copy(data, 0, h.lpData, data.Length);
            IntPtr hdr = Marshal.AllocHGlobal(HDR_SIZE);
            Marshal.StructureToPtr(h, hdr, false);
            return hdr;
        }

        private static void FreeHeader(IntPtr hdr)
        {
            // The header is read back to find its data pointer, which is why this must run before
            // the header block itself is freed.
            Win32.WAVEHDR h = (Win32.WAVEHDR)Marshal.PtrToStructure(hdr, typeof(Win32.WAVEHDR));
            Marshal.FreeHGlobal(h.lpData);
            Marshal.FreeHGlobal(hdr);
        }

        /// <summary>Multiplica amostras de 16 bits pelo ganho, cortando no limite.</summary>
        private static void Scale(byte[] pcm, float gain)
        {
            // Works on little-endian sample pairs and leaves a trailing odd byte as it is. For
            // example, 30000 at gain 2 gives 60000, which is clamped to 32767, and -30000 gives
            // -32768.
            for (int i = 0; i + 1 < pcm.Length; i += 2)
            {
                float s = BitConverter.ToInt16(pcm, i) * gain;
                short v = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(s)));
                pcm[i] = (byte)v;
                pcm[i + 1] = (byte)(v >> 8);
            }
        }

        private void OnWaveIn(IntPtr hwi, uint uMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2)
        {
            // Only filled-buffer notices are handled. During Dispose, returned buffers are not
            // requeued, so they can be unprepared.
            if (uMsg != Win32.MM_WIM_DATA || _closing) return;
            Win32.WAVEHDR h = (Win32.WAVEHDR)Marshal.PtrToStructure(dwParam1, typeof(Win32.WAVEHDR));
            // The recorded byte count can be less than the buffer length. An empty buffer is only
            // requeued.
            int n = (int)h.dwBytesRecorded;
            if (n > 0)
            {
                byte[] frame = new byte[n];
                Marshal.Copy(h.lpData, frame, 0, n);
                // Gain is applied to a managed copy, so the unmanaged buffer can go straight back
                // to the driver. The mute check comes afterwards, on every frame.
                Scale(frame, _micGain);
                if (!_isMuted())
                {
                    // Errors from the consumer are swallowed so the buffer below is still requeued
                    // and capture does not stall.
                    try { _onCaptured(frame); } catch { }
                }
            }
            // Hands the same header back to the driver to be filled again.
            if (!_closing) Win32.waveInAddBuffer(hwi, dwParam1, HDR_SIZE);
        }

        public void EnqueueRemoteFrame(uint sid, string name, byte map, float x, byte[] pcm)
        {
            // Cloned so that scaling leaves the caller's array unchanged.
            byte[] data = (byte[])pcm.Clone();
            Scale(data, _speakerVolume);
            lock (_sync)
            {
                if (_closing) return;
                Speaker spk;
                if (!_speakers.TryGetValue(sid, out spk))
                {
                    IntPtr hwo;
                    Win32.WAVEFORMATEX fmt = Format();
                    // The device is opened with no callback, so finished buffers are found by
                    // polling WHDR_DONE below. If it fails to open, the frame is dropped and no
                    // entry is kept, so the sender's next frame tries again.
                    if (Win32.waveOutOpen(out hwo, _speakerDeviceId, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0) return;
                    spk = new Speaker { WaveOut = hwo };
                    _speakers[sid] = spk;
                }
                spk.Name = name;
                // Refreshed on every frame, which keeps the sender listed until 500 ms after its
                // latest frame.
                spk.LastHeardUtc = DateTime.UtcNow;

                // libera os buffers que ja tocaram
                for (int i = spk.Pending.Count - 1; i >= 0; i--)
                {
                    IntPtr done = spk.Pending[i];
                    Win32.WAVEHDR h = (Win32.WAVEHDR)Marshal.PtrToStructure(done, typeof(Win32.WAVEHDR));
                    if ((h.dwFlags & Win32.WHDR_DONE) == 0) continue;
                    Win32.waveOutUnprepareHeader(spk.WaveOut, done, HDR_SIZE);
                    FreeHeader(done);
                    spk.Pending.RemoveAt(i);
                }

                IntPtr hdr = NewHeader(data);
                Win32.waveOutPrepareHeader(spk.WaveOut, hdr, HDR_SIZE);
                // Tracked before writing so Dispose can unprepare and free it even if it never
                // finishes.
                spk.Pending.Add(hdr);
                Win32.waveOutWrite(spk.WaveOut, hdr, HDR_SIZE);
            }
        }

        public List<string> GetActiveSpeakers()
        {
            List<string> names = new List<string>();
            DateTime now = DateTime.UtcNow;
            lock (_sync)
            {
                foreach (Speaker spk in _speakers.Values)
                {
                    // For example, a frame at t is listed when checked at t + 400 ms but not at t
                    // + 600 ms.
                    if (now - spk.LastHeardUtc <= ACTIVE_SPEAKER) names.Add(spk.Name);
                }
            }
            return names;
        }

        public void Dispose()
        {
            // Set first so the callback stops requeuing the buffers that waveInReset is about to
            // return.
            _closing = true;
            if (_waveIn != IntPtr.Zero)
            {
                // Reset hands every queued buffer back to the application, so the loop can
                // unprepare and free them.
                Win32.waveInReset(_waveIn);
                foreach (IntPtr hdr in _captureHeaders)
                {
                    Win32.waveInUnprepareHeader(_waveIn, hdr, HDR_SIZE);
                    FreeHeader(hdr);
                }
                Win32.waveInClose(_waveIn);
                _waveIn = IntPtr.Zero;
                _captureHeaders.Clear();
            }
            // The lock keeps EnqueueRemoteFrame from writing to a device while it closes; later
            // calls see _closing and return.
            lock (_sync)
            {
                foreach (Speaker spk in _speakers.Values)
                {
                    // Stops playback and marks the pending buffers done so they can be unprepared.
                    Win32.waveOutReset(spk.WaveOut);
                    foreach (IntPtr hdr in spk.Pending)
                    {
                        Win32.waveOutUnprepareHeader(spk.WaveOut, hdr, HDR_SIZE);
                        FreeHeader(hdr);
                    }
                    Win32.waveOutClose(spk.WaveOut);
                }
                _speakers.Clear();
            }
        }
    }
}
