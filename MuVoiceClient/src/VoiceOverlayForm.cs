/*
 * Draws a borderless, always-on-top window over the game's client area, with a status ring, a
 * label and one line per active speaker. Each UpdateHud call moves the window, stores fresh data
 * and repaints it. It hides the window when it should not or cannot be shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MuVoiceClient
{
    /// <summary>HUD sobre a area cliente do jogo: anel de estado, texto e quem esta falando.</summary>
    internal sealed class VoiceOverlayForm : Form
    {
        /// <summary>
        /// This colour is both the background and the transparency key, so every unpainted pixel is
        /// see-through. No colour drawn in OnPaint may equal it.
        /// </summary>
        private static readonly Color KEY_COLOR = Color.FromArgb(1, 2, 3);

        private string _label = "";
        private Color _lblColor, _ringColor;
        private List<string> _speakers = new List<string>();

        public VoiceOverlayForm()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.StartPosition = FormStartPosition.Manual;
            this.BackColor = KEY_COLOR;
            this.TransparencyKey = KEY_COLOR;
            this.DoubleBuffered = true;
        }

        /// <summary>
        /// Showing the window does not take focus from the game.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // The tool-window style keeps it off the taskbar and Alt+Tab. The transparent
                // style passes mouse input to the game below, and no-activate keeps clicks from
                // focusing it.
                cp.ExStyle |= Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_LAYERED | Win32.WS_EX_TRANSPARENT | Win32.WS_EX_NOACTIVATE;
                return cp;
            }
        }

        public void UpdateHud(bool show, IntPtr gameHwnd, string label, Color lblColor, Color ringColor, List<string> speakers)
        {
            Win32.RECT rc;
            Win32.POINT origin = new Win32.POINT();
            // The window hides when asked to, when the game is minimized, or when either call
            // fails. ClientToScreen turns the client origin (0,0) into screen coordinates.
            if (!show || Win32.IsIconic(gameHwnd) || !Win32.GetClientRect(gameHwnd, out rc) || !Win32.ClientToScreen(gameHwnd, ref origin))
            {
                if (Visible) Hide();
                return;
            }

            _label = label;
            _lblColor = lblColor;
            _ringColor = ringColor;
            _speakers = speakers;

            // GetClientRect gives a size with a zero origin, so the window covers exactly the
            // client area. For example, an 800 by 600 client at screen origin gives bounds
            // (0,0,800,600).
            Bounds = new Rectangle(origin.X, origin.Y, rc.Right - rc.Left, rc.Bottom - rc.Top);
            if (!Visible) Show();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            using (Pen ring = new Pen(_ringColor, 4f))
                g.DrawEllipse(ring, 12, 12, 28, 28);
            using (Font font = new Font("Segoe UI", 10f, FontStyle.Bold))
            using (Brush lbl = new SolidBrush(_lblColor))
            using (Brush names = new SolidBrush(Color.FromArgb(110, 255, 130)))
            {
                g.DrawString(_label, font, lbl, 48, 17);
                // Names stack under the label 20 pixels apart, the first at 46 and the second at
                // 66.
                int y = 46;
                foreach (string name in _speakers)
                {
                    g.DrawString("\u266A " + name, font, names, 48, y);
                    y += 20;
                }
            }
        }
    }
}
