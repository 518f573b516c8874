/*
 * Paints a fullscreen player's bottom bar with GDI+ and turns mouse input on it into LibVLC
 * MediaPlayer commands. The host calls RecalcLayout to fill the hit-test rectangles, then Draw to
 * paint and HandleMouseDown/Move/Up to route clicks, so both painting and hit testing depend on
 * layout having run first. Transport and volume buttons act on the player directly or through
 * MediaPlayerCommands. The equalizer, subtitles and check buttons only raise events so the host
 * can open its own popups, and short feedback text goes out through StatusRequested. Most player
 * reads and writes sit in try/catch blocks that swallow errors and fall back to drawing defaults.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using SolriRen.Subtitles;

namespace SolriRen
{
    /// <summary>
    /// Native VLC-style bottom bar painted directly inside the fullscreen form.
    /// Buttons are round with a thin gray / blue ring, icons drawn as filled shapes and
    /// thin accent strokes. No external controls; everything is WinForms + System.Drawing.
    /// </summary>
    public sealed class BottomBarPlaybackControls
    {
        // ---------- Palette ----------
        private readonly Color _accentBlue = Color.FromArgb(210, 105, 185, 242);
        /// <summary>
        /// Idle ring color for the primary play button; the other buttons use the dimmer _ringDim
        /// below.
        /// </summary>
        private readonly Color _ring       = Color.FromArgb(145, 150, 150, 150);
        private readonly Color _ringDim    = Color.FromArgb(120, 125, 125, 125);
        /// <summary>
        /// Black at low alpha, so the disc behind each icon only slightly darkens the video under
        /// the bar.
        /// </summary>
        private readonly Color _innerFill  = Color.FromArgb(18, 0, 0, 0);

        // ---------- Hit-test state ----------
        private readonly MediaPlayer _mp;
        /// <summary>
        /// Rectangles in bar-local pixels, set by RecalcLayout and read by both hit testing and
        /// painting; they stay empty until the first layout, so clicks miss and GetRightEdgePx
        /// returns 0 until then.
        /// </summary>
        private Rectangle _progressRect;
        private Rectangle _btnPlayRect;
        private Rectangle _btnStopRect;
        private Rectangle _btnPrevRect;
        private Rectangle _btnNextRect;
        private Rectangle _btnEqualizerRect;
        private Rectangle _btnSubtitlesRect;
        private Rectangle _btnCheckSubtitleRect;
        private Rectangle _btnMuteRect;
        private Rectangle _btnVolPlusRect;
        private Rectangle _btnVolMinusRect;

        /// <summary>Opens the equalizer popup.</summary>
        public event Action EqualizerRequested;

        /// <summary>Opens the subtitles (download) popup.</summary>
        public event Action SubtitlesRequested;

        /// <summary>Subtitle check / token popup.</summary>
        public event Action CheckSubtitleRequested;

        /// <summary>Short status line for the fullscreen shortcut indicator (e.g. "+5 sec").</summary>
        public event Action<string> StatusRequested;

        /// <summary>True while the equalizer popup is open (draws anchored active indicator).</summary>
        public bool EqualizerActive { get; set; }

        /// <summary>True while the subtitles popup is open.</summary>
        public bool SubtitlesActive { get; set; }

        /// <summary>Point where bottom-bar popups should anchor (top-center of button).</summary>
        public Point GetPopupAnchor(bool equalizer)
        {
            // Top-center of the chosen button; with the sample layout the equalizer (x 270, 46
            // wide, top 29) gives (293, 29), and false picks the subtitles button instead.
            return equalizer
                ? new Point(_btnEqualizerRect.Left + _btnEqualizerRect.Width / 2, _btnEqualizerRect.Top)
                : new Point(_btnSubtitlesRect.Left + _btnSubtitlesRect.Width / 2, _btnSubtitlesRect.Top);
        }

        // ---------- Ring controls ----------
        private const float PlayInnerRadius = 20f;
        /// <summary>
        /// Distances from the play button's center: up to 20 px toggles play/pause, 21 to 29 px
        /// starts a ring scrub; a 58 px button has a 29 px half-width, so the ring band reaches its
        /// edge and the thin 20 to 21 px band does nothing.
        /// </summary>
        private const float SeekRingInnerRadius = 21f;
        private const float SeekRingOuterRadius = 29f;
        /// <summary>
        /// Set by a mouse-down inside the seek ring and cleared on mouse-up; while set, every mouse
        /// move seeks again.
        /// </summary>
        private bool _scrubbingPlayRing = false;

        // ---------- Constructor ----------
        public BottomBarPlaybackControls(MediaPlayer mp)
        {
            _mp = mp;
        }

        /// <summary>
        /// Size and vertical gap of the stacked volume plus and minus mini buttons.
        /// </summary>
        private const int VolSmallSize = 19;
        private const int VolSmallGap = 4;

        // ---------- Layout ----------
        public void RecalcLayout(int width, int height)
        {
            const int progressBaseY = 10;
            const int btnBaseY      = 52;  // vertical center of the button row

            // Track starts 120 px in and stops 120 px short of the right edge, but never shrinks
            // below 120 px; for width 1920 it spans x 120 to 1800 and is 6 px tall.
            _progressRect = new Rectangle(
                120, progressBaseY,
                Math.Max(120, width - 240), 6);

            // Buttons are placed left to right by advancing x: play 18 to 76, previous 90, stop
            // 150, next 210, equalizer 270, subtitles 330, check 390 and mute 450 to 496.
            int x = 18;

            // Play is the main, slightly larger action. Center it in the same row
            // as every other button instead of using a lower baseline.
            _btnPlayRect = new Rectangle(x, btnBaseY - 58 / 2, 58, 58);
            // 72 is the 58 px play button plus the same 14 px gap used between the 46 px buttons.
            x += 72;

            // Previous aligns beside play and remains the same size as stop + seek.
            _btnPrevRect = new Rectangle(x, btnBaseY - 46 / 2, 46, 46);
            x += 46 + 14;

            _btnStopRect = new Rectangle(x, btnBaseY - 46 / 2, 46, 46); x += 46 + 14;
            _btnNextRect = new Rectangle(x, btnBaseY - 46 / 2, 46, 46); x += 46 + 14;
            _btnEqualizerRect = new Rectangle(x, btnBaseY - 46 / 2, 46, 46); x += 46 + 14;
            _btnSubtitlesRect = new Rectangle(x, btnBaseY - 46 / 2, 46, 46); x += 46 + 14;
            _btnCheckSubtitleRect = new Rectangle(x, btnBaseY - 46 / 2, 46, 46); x += 46 + 14;
            _btnMuteRect = new Rectangle(x, btnBaseY - 46 / 2, 46, 46);

            // Volume +/- mini circles to the right of the mute button.
            const int volGap = 10;
            // The two mini buttons stack centered on the row: totalH is 19 + 4 + 19 = 42, so top =
            // 52 - 21 = 31, giving plus at y 31 to 50 and minus at 54 to 73, both at x 506 when
            // mute ends at 496.
            int plusX  = _btnMuteRect.Right + volGap;
            int totalH = VolSmallSize * 2 + VolSmallGap;
            int top    = btnBaseY - totalH / 2;

            _btnVolPlusRect  = new Rectangle(plusX, top,                                   VolSmallSize, VolSmallSize);
            _btnVolMinusRect = new Rectangle(plusX, top + VolSmallSize + VolSmallGap, VolSmallSize, VolSmallSize);
        }

        // ---------- Mouse handling ----------
        public bool HandleMouseDown(Point pt, int width, int height)
        {
            // Play is tested by radius, not just its square: a click inside the square but outside
            // both zones, such as a corner, falls through to the other tests, none of which
            // overlap it, and ends with false.
            if (_btnPlayRect.Contains(pt))
            {
                float d = DistanceFromPlayCenter(pt);
                if (d <= PlayInnerRadius) { TogglePlayPause(); return true; }
                if (d >= SeekRingInnerRadius && d <= SeekRingOuterRadius)
                {
                    _scrubbingPlayRing = true;
                    SeekToPlayRing(pt);
                    return true;
                }
            }
            // Errors from Stop are swallowed, and the click still counts as handled.
            if (_btnStopRect.Contains(pt)) { try { _mp?.Stop(); } catch { } return true; }
            // Previous and next seek backward or forward by the same step instead of changing
            // tracks.
            if (_btnPrevRect.Contains(pt)) { SeekByMs(-MediaPlayerCommands.SeekStepMs); return true; }
            if (_btnNextRect.Contains(pt)) { SeekByMs(MediaPlayerCommands.SeekStepMs); return true; }

            if (_btnVolPlusRect.Contains(pt)) { AdjustVolume(MediaPlayerCommands.VolumeStepPercent); return true; }
            if (_btnVolMinusRect.Contains(pt)) { AdjustVolume(-MediaPlayerCommands.VolumeStepPercent); return true; }

            // Progress bar scrubbing.
            if (_progressRect.Contains(pt))
            {
                // The linear bar seeks once per press; only the play ring follows the mouse while
                // dragging.
                SeekToMouseX(pt.X);
                return true;
            }

            // Menu buttons — fire events instead of showing native ContextMenuStrip
            // so the host can show its own popup above fullscreen VLC.
            if (_btnEqualizerRect.Contains(pt))
            {
                EqualizerRequested?.Invoke();
                return true;
            }
            if (_btnSubtitlesRect.Contains(pt))
            {
                SubtitlesRequested?.Invoke();
                return true;
            }
            if (_btnCheckSubtitleRect.Contains(pt))
            {
                CheckSubtitleRequested?.Invoke();
                return true;
            }

            if (_btnMuteRect.Contains(pt))
            {
                // ToggleMute's returned bool is taken as the new muted state when choosing the
                // status text.
                StatusRequested?.Invoke(MediaPlayerCommands.ToggleMute(_mp) ? "Muted" : "Unmuted");
                return true;
            }

            // False means no control lies under the point.
            return false;
        }

        public bool HandleMouseMove(Point pt)
        {
            // Moves are ignored unless a ring scrub is in progress.
            if (!_scrubbingPlayRing) return false;
            SeekToPlayRing(pt);
            return true;
        }

        /// <summary>Ends play-ring drag. Returns true if we were scrubbing (caller should repaint).</summary>
        public bool HandleMouseUp(Point pt)
        {
            if (!_scrubbingPlayRing) return false;
            // Seeks once more at the release point before clearing the flag, so the final position
            // matches where the button was let go.
            SeekToPlayRing(pt);
            _scrubbingPlayRing = false;
            return true;
        }


        // ---------- Drawing ----------
        public void Draw(Graphics g)
        {
            // Both parts read live player state, so each repaint shows the current position and
            // play and mute states.
            DrawProgress(g);
            DrawButtons(g);
        }

        /// <summary>Right edge of the rightmost bar button, for minimal idle mouse mask.</summary>
        public int GetRightEdgePx()
        {
            // Starts at 0 and skips empty rectangles, so the result is 0 before layout; with the
            // sample layout the volume buttons give 525.
            int right = 0;
            void Take(Rectangle r)
            {
                if (!r.IsEmpty && r.Right > right) right = r.Right;
            }
            Take(_btnPlayRect);
            Take(_btnPrevRect);
            Take(_btnStopRect);
            Take(_btnNextRect);
            Take(_btnEqualizerRect);
            Take(_btnSubtitlesRect);
            Take(_btnCheckSubtitleRect);
            Take(_btnMuteRect);
            Take(_btnVolPlusRect);
            Take(_btnVolMinusRect);
            return right;
        }

        private void DrawProgress(Graphics g)
        {
            float pos = 0f;
            // A non-positive length or any player error leaves pos at 0, drawing an empty track.
            try { if (_mp != null && _mp.Length > 0) pos = Math.Clamp(_mp.Position, 0f, 1f); }
            catch { pos = 0f; }

            float midY = _progressRect.Top + _progressRect.Height / 2f;
            const float lineW = 5.2f;

            using (var back = new Pen(Color.FromArgb(110, 85, 85, 85), lineW))
            {
                back.StartCap = LineCap.Round;
                back.EndCap = LineCap.Round;
                g.DrawLine(back,
                           _progressRect.Left, midY,
                           _progressRect.Right, midY);
            }

            // Fill length in pixels: a 1680 px track at position 0.25 gives 420; the clamp keeps
            // rounding inside the track.
            int fillX = (int)Math.Round(_progressRect.Width * pos);
            fillX = Math.Clamp(fillX, 0, _progressRect.Width);

            using (var fill = new Pen(Color.FromArgb(215, 105, 185, 242), lineW))
            {
                fill.StartCap = LineCap.Round;
                // Flat end cap stops the blue fill exactly at its pixel end, while the gray track
                // underneath keeps round caps at both ends.
                fill.EndCap = LineCap.Flat;
                g.DrawLine(fill,
                           _progressRect.Left, midY,
                           _progressRect.Left + fillX, midY);
            }
        }

        private void DrawButtons(Graphics g)
        {
            // Play / pause: inner face shows pause while playing.
            bool isPlaying = false;
            // Any error while reading playback state shows the play icon.
            try { isPlaying = _mp != null && _mp.IsPlaying; } catch { }

            DrawCircleButton(g, _btnPlayRect, isPlaying ? Icon.Pause : Icon.Play,
                    isPrimary: true, small: false, active: false);

            // Play-state arc along the ring, drawn over the button ring.
            DrawPlayProgress(g);

            // Previous follows the same button language as stop/next.
            DrawCircleButton(g, _btnPrevRect, Icon.SeekLeft,
                    isPrimary: false, small: false, active: false);
            DrawCircleButton(g, _btnStopRect, Icon.Stop,
                    isPrimary: false, small: false, active: false);
            DrawCircleButton(g, _btnNextRect, Icon.SeekRight,
                    isPrimary: false, small: false, active: false);

            // Equalizer / subtitles popups.
            DrawCircleButton(g, _btnEqualizerRect, Icon.Equalizer,
                    isPrimary: false, small: false, active: EqualizerActive);
            DrawCircleButton(g, _btnSubtitlesRect, Icon.Subtitles,
                    isPrimary: false, small: false, active: SubtitlesActive);

            // The check button's active ring follows SubtitleQuickDownload.IsBusy, read on each
            // paint.
            DrawCircleButton(g, _btnCheckSubtitleRect, Icon.CheckSubtitle,
                    isPrimary: false, small: false,
                    active: SubtitleQuickDownload.IsBusy);

            // Volume mute toggle — crosses while muted so the state is obvious.
            bool muted = false;
            // If reading Mute throws, the mute button draws as unmuted.
            try { muted = _mp.Mute; } catch { }
            DrawCircleButton(g, _btnMuteRect, Icon.Mute,
                    isPrimary: false, small: false, active: muted);
            // The volume mini buttons never show an active ring.
            DrawCircleButton(g, _btnVolPlusRect, Icon.Plus,
                    isPrimary: false, small: true);
            DrawCircleButton(g, _btnVolMinusRect, Icon.Minus,
                    isPrimary: false, small: true);
        }

        // ---------- Shared button renderer ----------
        private enum Icon
        {
            Play, Pause, Stop, SeekLeft, SeekRight,
            Equalizer, Subtitles, CheckSubtitle,
            Mute, Plus, Minus
        }

        // Gray = unset, blue = set/active.
        private const float RingW_Play = 2.8f;
        /// <summary>
        /// Ring strokes are 2.8 px on the play button and 2.2 px on all others; icon strokes are
        /// 2.4 px.
        /// </summary>
        private const float RingW_Small = 2.2f;
        private const float IconW = 2.4f;

        private void DrawCircleButton(Graphics g, Rectangle rect, Icon icon, bool isPrimary,
                              bool small = false, bool active = false)
        {
            // isPrimary selects both the thicker ring and the brighter ring color.
            float ringW = isPrimary ? RingW_Play : RingW_Small;
            Color ring   = isPrimary ? _ring  : _ringDim;

            // The ellipse is shrunk by half the pen width so the stroke's outer edge stays within
            // rect.
            var ringRect = RectToInflatedEllipse(rect, ringW);

            using (var ringPen = new Pen(ring, ringW)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            })
            {
                g.DrawEllipse(ringPen, ringRect);
            }

            // Active state: inner accent ring (separate from the idle ring).
            if (active)
            {
                using (var activePen = new Pen(_accentBlue, 2.0f))
                {
                    // The active ring sits 4 px inside the idle ring on every side, in the accent
                    // color.
                    g.DrawEllipse(activePen, RectangleF.Inflate(ringRect, -4, -4));
                }
            }

            // Inner dark disc stays inset so the icon sits inside the real circle.
            var inner = rect;
            // Disc inset: a 58 px play button gets a 44 px disc, a 46 px button a 34 px disc, a 19
            // px mini button a 7 px disc.
            int innerPad = isPrimary ? 7 : 6;
            inner.Inflate(-innerPad, -innerPad);
            using (var innerBrush = new SolidBrush(_innerFill))
                g.FillEllipse(innerBrush, inner);

            // Icon strokes use round caps and joins.
            using (var iconPen = new Pen(_accentBlue, IconW)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            })
            using (var iconBrush = new SolidBrush(Color.FromArgb(235, _accentBlue)))
            {
                // DrawIcon receives the unpadded rect, so icon size scales with the whole button
                // rather than with the disc.
                DrawIcon(g, rect, icon, iconPen, iconBrush);
            }
        }

        // ---------- Icon drawing (blue strokes / filled shapes) ----------
        private void DrawIcon(Graphics g, Rectangle r, Icon icon, Pen p, Brush b)
        {
            int cx = r.Left + r.Width / 2;
            int cy = r.Top + r.Height / 2;
            // d is the button's shorter side, 58, 46 or 19 with the current layout, and every icon
            // coordinate is a fraction of it.
            float d = Math.Min(r.Width, r.Height);

            switch (icon)
            {
                case Icon.Play:
                {
                    // For d = 58, w is 16.24 and h 12.76, so the vertical base sits at cx - 8.9
                    // and the tip at cx + 12.2, placing the triangle a little right of center.
                    float w = d * 0.28f;
                    float h = d * 0.22f;
                    var pts = new[]
                    {
                        new PointF(cx - w * 0.55f, cy - h),
                        new PointF(cx - w * 0.55f, cy + h),
                        new PointF(cx + w * 0.75f, cy)
                    };
                    g.FillPolygon(b, pts);
                    break;
                }
                case Icon.Pause:
                {
                    // For d = 58, two bars 4.64 px wide and 30.16 px tall, their inner edges 3.48
                    // px either side of center.
                    float barW = d * 0.26f;
                    float barT = d * 0.08f;
                    float gap = d * 0.06f;
                    var left  = new RectangleF(cx - gap - barT, cy - barW, barT, barW * 2);
                    var right = new RectangleF(cx + gap, cy - barW, barT, barW * 2);
                    g.FillRectangle(b, left);
                    g.FillRectangle(b, right);
                    break;
                }
                case Icon.Stop:
                {
                    // A square of side 0.36d, 16.56 px on a 46 px button.
                    float s = d * 0.18f;
                    var rect = new RectangleF(cx - s, cy - s, s * 2, s * 2);
                    g.FillRectangle(b, rect);
                    break;
                }
                case Icon.SeekLeft:
                {
                    DrawDoubleTriangle(g, b, cx, cy, d, true);
                    break;
                }
                case Icon.SeekRight:
                {
                    DrawDoubleTriangle(g, b, cx, cy, d, false);
                    break;
                }
                case Icon.Equalizer:
                {
                    for (int i = 0; i < 3; i++)
                    {
                        float x = cx + (i - 1) * d * 0.17f;
                        g.DrawLine(p, x, cy - d * 0.25f, x, cy + d * 0.25f);
                        float y = (i == 1) ? cy + d * 0.12f : (i == 0 ? cy - d * 0.08f : cy - d * 0.13f);
                        g.DrawLine(p, x - d * 0.07f, y, x + d * 0.07f, y);
                    }
                    break;
                }
                case Icon.Subtitles:
                {
                    for (int i = 0; i < 3; i++)
                    {
                        float y = cy + (i - 1) * d * 0.15f;
                        g.DrawLine(p, cx - d * 0.24f, y, cx + d * 0.13f, y);
                        g.FillRectangle(b, cx + d * 0.20f, y - d * 0.035f, d * 0.07f, d * 0.07f);
                    }
                    break;
                }
                case Icon.CheckSubtitle:
                {
                    // Two short lines at the left and a circle with a diagonal handle leaving its
                    // lower right.
                    g.DrawLine(p, cx - d * 0.25f, cy - d * 0.16f, cx + d * 0.02f, cy - d * 0.16f);
                    g.DrawLine(p, cx - d * 0.25f, cy + d * 0.02f, cx - d * 0.02f, cy + d * 0.02f);
                    g.DrawEllipse(p, cx + d * 0.01f, cy - d * 0.04f, d * 0.25f, d * 0.25f);
                    g.DrawLine(p, cx + d * 0.21f, cy + d * 0.16f, cx + d * 0.34f, cy + d * 0.29f);
                    break;
                }
                case Icon.Mute:
                {
                    // Speaker: cabinet + horn as one polygon, plus a sound wave.
                    float w  = d * 0.14f;   // cabinet half-height

                    // Cabinet and horn.
                    var cabinet = new[]
                    {
                        new PointF(cx - d * 0.18f, cy - w),
                        new PointF(cx - d * 0.06f, cy - w),
                        new PointF(cx + d * 0.06f, cy - d * 0.22f),
                        new PointF(cx + d * 0.06f, cy + d * 0.22f),
                        new PointF(cx - d * 0.06f, cy + w),
                        new PointF(cx - d * 0.18f, cy + w)
                    };
                    g.FillPolygon(b, cabinet);

                    // Sound wave (arc to the right of the horn).
                    float waveR = d * 0.20f;
                    // Wave pen is at least 2.2 px and grows with d; the arc from -35 to +35
                    // degrees shows only the right-hand slice of a circle whose left edge is just
                    // left of center.
                    using (var wp = new Pen(Color.FromArgb(235, _accentBlue), Math.Max(RingW_Small, d * 0.04f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        var waveRect = new RectangleF(cx - d * 0.02f, cy - waveR, waveR * 2, waveR * 2);
                        g.DrawArc(wp, waveRect, -35f, 70f);
                        bool muted = false;
                        // Mute state is read again here, apart from DrawButtons, and a failed read
                        // leaves the wave without a cross.
                        try { muted = _mp.Mute; } catch { }
                        if (muted)
                        {
                            // Two diagonals between cx + 0.10d and cx + 0.30d form an X over the
                            // wave, drawn with the icon pen.
                            g.DrawLine(p, cx + d * 0.10f, cy - d * 0.13f, cx + d * 0.30f, cy + d * 0.13f);
                            g.DrawLine(p, cx + d * 0.30f, cy - d * 0.13f, cx + d * 0.10f, cy + d * 0.13f);
                        }
                    }
                    break;
                }
                case Icon.Plus:
                {
                    // On a 19 px mini button each arm is 3.42 px, so the plus spans about 7 px.
                    float arm = d * 0.18f; // half-extent of each arm
                    g.DrawLine(p, cx - arm, cy, cx + arm, cy);
                    g.DrawLine(p, cx, cy - arm, cx, cy + arm);
                    break;
                }
                case Icon.Minus:
                {
                    float arm = d * 0.18f;
                    g.DrawLine(p, cx - arm, cy, cx + arm, cy);
                    break;
                }
            }
        }

        private static void DrawDoubleTriangle(Graphics g, Brush br, float cx, float cy, float d, bool left)
        {
            // Each triangle is 2w tall with its tip h from its base; for d = 46 both are 6.44 px
            // and offset is 1.84 px.
            float h = d * 0.14f;   // triangle height
            float w = d * 0.14f;   // triangle width
            float offset = d * 0.04f; // gap between pair
            PointF[] face, back;

            if (left)
            {
                // The face triangle's base is at cx + offset with its tip h to the left; the back
                // triangle's base is 2 times offset left of that tip, leaving a thin gap, and the
                // pair spans cx - 2h - offset to cx + offset.
                face = new[]
                {
                    new PointF(cx + offset, cy - w),
                    new PointF(cx + offset, cy + w),
                    new PointF(cx - h + offset, cy)
                };
                back = new[]
                {
                    new PointF(cx - h - offset, cy - w),
                    new PointF(cx - h - offset, cy + w),
                    new PointF(cx - 2.0f * h - offset, cy)
                };
            }
            else
            {
                // Mirror image of the leftward pair about cx.
                face = new[]
                {
                    new PointF(cx - offset, cy - w),
                    new PointF(cx - offset, cy + w),
                    new PointF(cx + h - offset, cy)
                };
                back = new[]
                {
                    new PointF(cx + h + offset, cy - w),
                    new PointF(cx + h + offset, cy + w),
                    new PointF(cx + 2.0f * h + offset, cy)
                };
            }

            g.FillPolygon(br, face);
            g.FillPolygon(br, back);
        }

        private static RectangleF RectToInflatedEllipse(Rectangle r, float penW)
        {
            // Inflate by half the pen width so stroke stays inside the intended circle.
            var rf = new RectangleF(r.Left, r.Top, r.Width - 1, r.Height - 1);
            // For a 58 px button and a 2.8 px pen, (18, 23, 57, 57) becomes (19.4, 24.4, 54.2,
            // 54.2), since Inflate moves every side by half.
            float half = penW / 2f;
            rf.Inflate(-half, -half);
            return rf;
        }
// ---------- Playback helpers ----------
        private void TogglePlayPause()
        {
            try
            {
                // Play or pause is chosen by IsPlaying at click time; exceptions from the player
                // are swallowed.
                if (_mp == null) return;
                if (_mp.IsPlaying) _mp.Pause();
                else _mp.Play();
            }
            catch { }
        }

        private void SeekByMs(long deltaMs)
        {
            try
            {
                MediaPlayerCommands.SeekRelativeMs(_mp, deltaMs);
                // The status text depends only on the sign of deltaMs.
                StatusRequested?.Invoke(deltaMs < 0 ? "-5 sec" : "+5 sec");
            }
            catch { }
        }

        private void AdjustVolume(int delta)
        {
            try
            {
                // The status shows whatever AdjustVolumePercent returns, followed by a percent
                // sign.
                StatusRequested?.Invoke("Volume " + MediaPlayerCommands.AdjustVolumePercent(_mp, delta) + "%");
            }
            catch { }
        }

        private float DistanceFromPlayCenter(Point point)
        {
            float cx = _btnPlayRect.Left + _btnPlayRect.Width / 2f;
            float cy = _btnPlayRect.Top + _btnPlayRect.Height / 2f;
            float dx = point.X - cx, dy = point.Y - cy;
            // Plain Euclidean distance from the button center, compared against the ring radii in
            // HandleMouseDown.
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        private void SeekToPlayRing(Point point)
        {
            try
            {
                // An unknown or zero length stops the seek, and any player error is swallowed.
                if (_mp.Length <= 0) return;
                double cx = _btnPlayRect.Left + _btnPlayRect.Width / 2.0;
                double cy = _btnPlayRect.Top + _btnPlayRect.Height / 2.0;
                // Screen Y grows downward, so the angle increases clockwise from 3 o'clock: a
                // point straight below center gives pi/2 and frac 0.5, and one straight left gives
                // pi and frac 0.75.
                double a = Math.Atan2(point.Y - cy, point.X - cx);
                // Start at 12 o'clock so the ring reads like a clock sweep.
                double frac = (a + Math.PI / 2.0) / (Math.PI * 2.0);
                // Atan2 returns -pi to pi, so the shifted value lies between -0.25 and 0.75; only
                // the upper-left quadrant is negative and wraps by +1, giving a continuous 0 to 1
                // clockwise from 12 o'clock.
                if (frac < 0) frac += 1.0;
                // Length is in milliseconds: for 90000 ms media a point straight below center
                // seeks to 45000 ms.
                long target = (long)Math.Round(frac * _mp.Length);
                _mp.Time = Math.Clamp(target, 0, _mp.Length);
            }
            catch { }
        }

        private void DrawPlayProgress(Graphics g)
        {
            float frac = 0f;
            try { if (_mp.Length > 0) frac = Math.Clamp((float)_mp.Time / _mp.Length, 0f, 1f); } catch { }
            // Nothing is drawn at zero or unknown progress, so the gray ring shows alone.
            if (frac <= 0f) return;

            using var pen = new Pen(_accentBlue, RingW_Play)
            {
                StartCap = LineCap.Round, EndCap = LineCap.Round
            };
            var rect = RectToInflatedEllipse(_btnPlayRect, RingW_Play);
            // Starts at -90 degrees, 12 o'clock, and sweeps clockwise, matching SeekToPlayRing's
            // mapping; frac 0.25 ends at 3 o'clock, and 0.9999 or more snaps to a full 360
            // degrees.
            g.DrawArc(pen, rect, -90f, frac >= 0.9999f ? 360f : frac * 360f);
        }

        private void SeekToMouseX(int mouseX)
        {
            try
            {
                if (_mp == null || _mp.Length <= 0) return;
                if (_progressRect.Width <= 0) return;
                // Maps x linearly across the track: with left 120 and width 1680, mouseX 960 gives
                // 0.5; points past either end clamp to 0 or 1.
                float pos = (float)(mouseX - _progressRect.Left) / _progressRect.Width;
                pos = Math.Clamp(pos, 0f, 1f);
                // Position is a 0 to 1 fraction of the media, the same scale DrawProgress reads.
                _mp.Position = pos;
            }
            catch { }
        }
}
}
