/*
 * Nested helper types for Form1: a value record for player state, a round caption-button control
 * that paints a ring and one of three symbols, and a holder for the last applied settings folder.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolriRen
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Immutable snapshot of playback position, pause, volume, mute, rate, subtitle and audio
        /// delays and selected tracks; as a record it compares by value.
        /// </summary>
        private sealed record PlayerSnapshot(
            string Mrl,
            long Time,
            bool Paused,
            int Volume,
            bool Mute,
            float Rate,
            long SpuDelay,
            long AudioDelay,
            int SpuId,
            string SpuName,
            int AudioId,
            string AudioName
        );
        private sealed partial class RoundWindowButton : Control
        {
            public enum SymbolKind
            {
                Minus,
                Maximize,
                X
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                var r = ClientRectangle;
                // A 3px pen is centred on the ellipse outline, so it reaches 1.5px outward; the
                // 2px inset keeps the ring from being clipped.
                r.Inflate(-2, -2);
                const float isoStrokeWidth = 3f; // keep same weight as max/close
                using (var rim = new Pen(
                    _hover ? Color.FromArgb(210, 210, 210) : Color.FromArgb(170, 170, 170),
                    isoStrokeWidth))
                {
                    e.Graphics.DrawEllipse(rim, r);
                }

                const float lineW = 3f;
                using var p = new Pen(Color.FromArgb(83, 177, 238), lineW) { StartCap = LineCap.Round, EndCap = LineCap.Round };

                // Integer centre: a 30px control gives r.Left 2 and r.Width 26, so cx is 15.
                int cx = r.Left + r.Width / 2;
                int cy = r.Top + r.Height / 2;

                switch (_kind)
                {
                    case SymbolKind.Minus:
                        {
                            // With r.Width 26, half is 5, so the dash is 10px long.
                            int half = (int)(r.Width * 0.22f);
                            e.Graphics.DrawLine(p, cx - half, cy, cx + half, cy);
                            break;
                        }
                    case SymbolKind.Maximize:
                        {
                            // With r.Width 26, half is 4, giving an 8px square.
                            int half = (int)(r.Width * 0.18f);
                            e.Graphics.DrawRectangle(p, cx - half, cy - half, half * 2, half * 2);
                            break;
                        }
                    case SymbolKind.X:
                        {
                            // The same 18% as Maximize, so the X's diagonals fill the same box as
                            // the square.
                            int a = (int)(r.Width * 0.18f);
                            e.Graphics.DrawLine(p, cx - a, cy - a, cx + a, cy + a);
                            e.Graphics.DrawLine(p, cx + a, cy - a, cx - a, cy + a);
                            break;
                        }
                }
            }
        }

        private sealed class SettingsApplyState
        {
            /// <summary>
            /// Starts empty rather than null.
            /// </summary>
            public string LastAppliedFolder { get; set; } = string.Empty;
        }
    }
}
