/*
 * A Windows Forms control that paints an animated launch screen by hand, with no child controls. A
 * 30 ms timer advances one shared phase angle and invalidates the control. Every moving element
 * takes its opacity, size or position from sines of that phase. OnPaintBackground draws either the
 * blurred bitmap built by SetBlurredBackground or a gradient, and OnPaint then layers the emblem,
 * sparks, orb, captions and progress segment on top. Callers start and stop the timer, and the
 * control owns and frees the blurred bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FendaNix.App
{
    sealed class LaunchOverlay : Control
    {
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so the phase update and Invalidate need no
        /// locking.
        /// </summary>
        readonly Timer animation;
        /// <summary>
        /// Angle in radians, kept within [0, 2π) by the tick handler.
        /// </summary>
        float phase;
        /// <summary>
        /// Owned by this control; null selects the gradient fallback in OnPaintBackground.
        /// </summary>
        Bitmap blurredBackground;

        public LaunchOverlay()
        {
            // Background and foreground are both drawn in WM_PAINT into one buffer, so the frames
            // do not flicker. ResizeRedraw is needed because every coordinate is derived from
            // Width and Height.
            SetStyle(ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(8, 7, 16);
            // A 30 ms interval is about 33 frames per second. At 0.045 rad per tick, one full
            // cycle takes about 140 ticks, or roughly 4.2 s.
            animation = new Timer { Interval = 30 };
            animation.Tick += delegate
            {
                phase += 0.045f;
                // Subtracting rather than zeroing keeps the overshoot, so the base sine continues
                // without a jump.
                if (phase > (float)(Math.PI * 2.0)) phase -= (float)(Math.PI * 2.0);
                Invalidate();
            };
        }

        public void StartAnimation()
        {
            // Repeated calls leave a running timer untouched.
            if (!animation.Enabled)
                animation.Start();
        }

        public void StopAnimation()
        {
            // Phase is not reset, so a later StartAnimation resumes from the last frame.
            animation.Stop();
        }

        public void SetBlurredBackground(Image source)
        {
            // The old bitmap is freed first, so a null or empty source returns the control to the
            // gradient.
            if (blurredBackground != null)
            {
                blurredBackground.Dispose();
                blurredBackground = null;
            }

            if (source == null || source.Width < 1 || source.Height < 1)
            {
                Invalidate();
                return;
            }

            // The blur comes from shrinking the image to 1/14 and stretching it back. For example,
            // 1400x840 becomes 100x60, and interpolation smears each small pixel over about 14
            // pixels. Max(1) keeps images narrower than 14 px drawable.
            int smallWidth = Math.Max(1, source.Width / 14);
            int smallHeight = Math.Max(1, source.Height / 14);
            using (var small = new Bitmap(smallWidth, smallHeight))
            {
                using (var graphics = Graphics.FromImage(small))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    graphics.SmoothingMode = SmoothingMode.HighQuality;
                    graphics.DrawImage(source, new Rectangle(0, 0, smallWidth, smallHeight));
                    // The bitmap is sized to the source, not the control; OnPaintBackground
                    // stretches it to the client area.
                    blurredBackground = new Bitmap(source.Width, source.Height);
                    using (var enlarged = Graphics.FromImage(blurredBackground))
                    {
                        enlarged.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        enlarged.SmoothingMode = SmoothingMode.HighQuality;
                        enlarged.DrawImage(small, new Rectangle(0, 0, source.Width, source.Height));
                    }
                }
            }
            Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Rectangle rectangle = ClientRectangle;
            if (blurredBackground != null)
            {
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(blurredBackground, rectangle);
                // An alpha of 132/255 (about 52%) tints the snapshot dark so the foreground stands
                // out.
                using (var overlay = new SolidBrush(Color.FromArgb(132, 7, 6, 16)))
                    e.Graphics.FillRectangle(overlay, rectangle);
            }
            else
            {
                using (var background = new LinearGradientBrush(rectangle,
                    Color.FromArgb(19, 13, 39), Color.FromArgb(6, 8, 17), 35f))
                    e.Graphics.FillRectangle(background, rectangle);
            }
            // Glow alpha swings between 20 and 30. The 560x500 ellipse stays a fixed size, centred
            // on the control.
            using (var glow = new SolidBrush(Color.FromArgb(
                20 + (int)(10 * (0.5 + 0.5 * Math.Sin(phase))), 131, 54, 255)))
                e.Graphics.FillEllipse(glow, Width / 2 - 280, Height / 2 - 260, 560, 500);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // The pulse ranges from 0.915 to 1.005.
            float pulse = (float)(0.96 + 0.045 * Math.Sin(phase));
            float cx = Width / 2f;
            // The emblem sits at 41% of the height, leaving the lower part for captions and the
            // bar.
            float cy = Height * 0.41f;
            // The layout fits a 900x620 reference and never enlarges past it. A 1800x1240 window
            // gives 1, and 450x310 gives 0.5, before the pulse and the 0.66 factor.
            float scale = Math.Min(1f, Math.Min(Width / 900f, Height / 620f)) * pulse * 0.66f;
            // These are the nine bolt vertices in reference units, offset from the centre.
            PointF[] points =
            {
                new PointF(cx + 30f * scale, cy - 178f * scale),
                new PointF(cx - 28f * scale, cy - 82f * scale),
                new PointF(cx - 75f * scale, cy - 20f * scale),
                new PointF(cx - 20f * scale, cy - 20f * scale),
                new PointF(cx - 63f * scale, cy + 103f * scale),
                new PointF(cx + 77f * scale, cy + 4f * scale),
                new PointF(cx + 22f * scale, cy + 4f * scale),
                new PointF(cx + 92f * scale, cy - 119f * scale),
                new PointF(cx + 32f * scale, cy - 119f * scale)
            };

            using (var boltPath = new GraphicsPath())
            {
                boltPath.AddPolygon(points);
                // The wide translucent stroke, narrow bright stroke and fill are drawn in that
                // order. The fill covers the inner half of each stroke, leaving outer rims as glow
                // and outline. Glow alpha runs from 38 to 68 at twice the phase speed.
                using (var glow = new Pen(Color.FromArgb(38 + (int)(30 * (0.5 + 0.5 * Math.Sin(phase * 2))), 151, 77, 255), 42f * scale))
                {
                    glow.LineJoin = LineJoin.Round;
                    graphics.DrawPath(glow, boltPath);
                }
                using (var highlight = new Pen(Color.FromArgb(205, 119, 62, 255), 8f * scale))
                {
                    highlight.LineJoin = LineJoin.Round;
                    graphics.DrawPath(highlight, boltPath);
                }
                // Gradient bounds come from the path, so the colour ramp spans exactly the bolt.
                RectangleF bounds = boltPath.GetBounds();
                using (var gradient = new LinearGradientBrush(bounds, Color.FromArgb(255, 248, 255),
                    Color.FromArgb(143, 80, 255), 55f))
                    graphics.FillPath(gradient, boltPath);
            }

            // Flicker runs from 0.55 to 1.0, which puts spark alpha at about 37 to 68 for the halo
            // and 99 to 180 for the core.
            float flicker = (float)(0.55 + 0.45 * Math.Abs(Math.Sin(phase * 2.7)));
            using (var lightning = new Pen(Color.FromArgb((int)(68 * flicker), 163, 99, 255), 10f * scale))
            using (var core = new Pen(Color.FromArgb((int)(180 * flicker), 218, 187, 255), 2.2f * scale))
            {
                lightning.LineJoin = core.LineJoin = LineJoin.Round;
                lightning.EndCap = core.EndCap = LineCap.Round;
                lightning.StartCap = core.StartCap = LineCap.Round;
                // Each spark begins at a bolt vertex from points, so the sparks appear to leave
                // the bolt's corners.
                PointF[][] arcs =
                {
                    new[] { new PointF(cx - 28f * scale, cy - 82f * scale), new PointF(cx - 93f * scale, cy - 105f * scale), new PointF(cx - 115f * scale, cy - 139f * scale) },
                    new[] { new PointF(cx - 20f * scale, cy - 20f * scale), new PointF(cx - 106f * scale, cy + 2f * scale), new PointF(cx - 135f * scale, cy + 34f * scale) },
                    new[] { new PointF(cx + 22f * scale, cy + 4f * scale), new PointF(cx + 111f * scale, cy + 26f * scale), new PointF(cx + 137f * scale, cy + 59f * scale) },
                    new[] { new PointF(cx + 32f * scale, cy - 119f * scale), new PointF(cx + 92f * scale, cy - 151f * scale), new PointF(cx + 111f * scale, cy - 177f * scale) }
                };
                foreach (PointF[] arc in arcs)
                {
                    using (var arcPath = new GraphicsPath())
                    {
                        arcPath.AddLines(arc);
                        // The dim wide stroke goes under the thin bright core, which gives each
                        // spark a halo.
                        graphics.DrawPath(lightning, arcPath);
                        graphics.DrawPath(core, arcPath);
                    }
                }
            }

            // The orb swings ±128 scaled units sideways, 83 units below the centre, and bobs ±9
            // vertically at double frequency.
            float orbit = (float)Math.Sin(phase * 1.7f);
            float orbX = cx + orbit * 128f * scale;
            float orbY = cy + 83f * scale + (float)Math.Sin(phase * 3.4f) * 9f * scale;
            float orbRadius = 11f * scale;
            // The trail is drawn on the side facing the centre: on the right, direction -1 runs it
            // leftward from the orb.
            float direction = orbit >= 0f ? -1f : 1f;
            using (var trail = new Pen(Color.FromArgb(70, 181, 120, 255), 3f * scale))
            {
                trail.StartCap = LineCap.Round;
                trail.EndCap = LineCap.Round;
                graphics.DrawLine(trail, orbX + direction * 38f * scale, orbY - 4f * scale,
                    orbX - direction * 7f * scale, orbY);
            }
            using (var orbPath = new GraphicsPath())
            {
                // The halo radius is 2.4 times the body, fading to zero alpha at its edge.
                orbPath.AddEllipse(orbX - orbRadius * 2.4f, orbY - orbRadius * 2.4f, orbRadius * 4.8f, orbRadius * 4.8f);
                using (var glow = new PathGradientBrush(orbPath))
                {
                    glow.CenterColor = Color.FromArgb(135, 174, 106, 255);
                    glow.SurroundColors = new[] { Color.FromArgb(0, 110, 50, 255) };
                    graphics.FillPath(glow, orbPath);
                }
            }
            using (var orbBody = new GraphicsPath())
            {
                orbBody.AddEllipse(orbX - orbRadius, orbY - orbRadius, orbRadius * 2f, orbRadius * 2f);
                using (var gradient = new PathGradientBrush(orbBody))
                {
                    // Shifting the bright centre up and left makes the body look spherical.
                    gradient.CenterPoint = new PointF(orbX - orbRadius * 0.28f, orbY - orbRadius * 0.32f);
                    gradient.CenterColor = Color.White;
                    gradient.SurroundColors = new[] { Color.FromArgb(239, 157, 83, 255) };
                    graphics.FillPath(gradient, orbBody);
                }
            }

            // Title size is 17 px scaled by width up to 1000, floored at 14; a 700 px width gives
            // 14. Pixel units keep the size independent of DPI.
            using (var titleFont = new Font("Segoe UI", Math.Max(14f, 17f * Math.Min(1f, Width / 1000f)),
                FontStyle.Bold, GraphicsUnit.Pixel))
            using (var subtitleFont = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var titleBrush = new SolidBrush(Color.White))
            using (var subtitleBrush = new SolidBrush(Color.FromArgb(179, 177, 201)))
            using (var textFormat = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            })
            {
                // Captions are anchored to the bottom edge and do not follow the emblem scale.
                var titleY = Height - 94;
                graphics.DrawString("MINECRAFT ЗАПУСКАЕТСЯ", titleFont, titleBrush,
                    new RectangleF(0, titleY - 18, Width, 27), textFormat);
                graphics.DrawString("Подготавливаем игровое окно", subtitleFont, subtitleBrush,
                    new RectangleF(0, titleY + 8, Width, 18), textFormat);
            }

            // The bar is 28% of the width, clamped to 190–280; an 800 px width gives 224.
            float barWidth = Math.Min(280f, Math.Max(190f, Width * 0.28f));
            float barHeight = 4f;
            float left = (Width - barWidth) / 2f;
            float top = Height - 27f;
            using (var track = new SolidBrush(Color.FromArgb(100, 177, 145, 255)))
                FillRoundedRectangle(graphics, track, new RectangleF(left, top, barWidth, barHeight), barHeight / 2f);
            float segmentWidth = barWidth * 0.27f;
            // The offset sweeps from 0 to barWidth − segmentWidth, so the segment never leaves the
            // track; it moves at 0.72 times the phase speed.
            float segmentOffset = (barWidth - segmentWidth) * (0.5f + 0.5f * (float)Math.Sin(phase * 0.72f));
            using (var segment = new LinearGradientBrush(new RectangleF(left + segmentOffset, top - 1,
                segmentWidth, barHeight + 2), Color.FromArgb(25, 173, 112, 255),
                Color.FromArgb(245, 220, 192, 255), 0f))
            {
                FillRoundedRectangle(graphics, segment, new RectangleF(left + segmentOffset, top - 1,
                    segmentWidth, barHeight + 2), barHeight / 2f + 1f);
            }
        }

        static void FillRoundedRectangle(Graphics graphics, Brush brush, RectangleF bounds, float radius)
        {
            // A track radius of 2 gives diameter 4, equal to the bar height, so the ends are fully
            // round. Max(1) keeps AddArc from receiving a zero size.
            float diameter = Math.Max(1f, radius * 2f);
            using (var path = new GraphicsPath())
            {
                // Corners are added clockwise from the top-left, and GraphicsPath joins
                // consecutive arcs with straight edges.
                path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
                path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
                path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
                path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
                path.CloseFigure();
                graphics.FillPath(brush, path);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Managed resources are released only on explicit disposal, not from a finalizer.
            if (disposing)
            {
                animation.Dispose();
                if (blurredBackground != null)
                    blurredBackground.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
