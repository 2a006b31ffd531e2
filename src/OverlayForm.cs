/*
 * Shows a frozen capture of one monitor as a borderless topmost form, lets the user pick a region
 * by dragging or by clicking a hovered window, then annotate it and copy or save it. Each mouse
 * handler has two modes split by _editing: before EnterEdit it tracks a drag rectangle and the
 * window under the cursor, and after it builds Shape objects whose points are relative to the
 * selection. Painting goes through RenderFrozen, and Flatten repeats its selection part into a
 * standalone bitmap for the clipboard or a PNG file. The overlays share one list, and the first to
 * enter editing closes the others. Hovering draws window captures into _full, and _full0 is used
 * to undo each one when the hover moves on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Shot
{
    public class OverlayForm : Form
    {
        /// <summary>
        /// Frozen image whose pixels are addressed from _vs's top-left; hover captures are drawn
        /// into it, so it can differ from _full0.
        /// </summary>
        private readonly Bitmap _full;
        /// <summary>
        /// Virtual-screen rectangle in screen coordinates; adding its X and Y turns a _full
        /// position into a screen position.
        /// </summary>
        private readonly Rectangle _vs;
        /// <summary>
        /// Where this form's monitor sits inside _full; adding its X and Y turns a client point
        /// into a _full pixel.
        /// </summary>
        private readonly Rectangle _src;
        /// <summary>
        /// Overlay list passed in by the caller; EnterEdit closes every other entry and empties it.
        /// </summary>
        private readonly List<OverlayForm> _sib;
        private readonly List<Shape> _shapes = new List<Shape>();
        /// <summary>
        /// Undone shapes, newest last; starting a new drawn shape clears it.
        /// </summary>
        private readonly List<Shape> _redo = new List<Shape>();

        private Tool _tool = Tool.Rect;
        private Color _color = Color.Red;
        private int _width = 3;
        /// <summary>
        /// Selection in client coordinates, fixed once editing starts; shape points are stored
        /// relative to its top-left.
        /// </summary>
        private Rectangle _sel;
        private bool _selecting;
        private bool _editing;
        /// <summary>
        /// Drag anchor and current corner in client coordinates; SelLocal normalizes them.
        /// </summary>
        private Point _a, _b;
        /// <summary>
        /// Shape under an active drag; null between strokes, which makes OnMouseMove ignore moves.
        /// </summary>
        private Shape _cur;
        private Panel _bar;
        /// <summary>
        /// Untouched clone of the capture that RestoreRegion copies back from.
        /// </summary>
        private readonly Bitmap _full0;
        private IntPtr _hoverHwnd;
        /// <summary>
        /// Hovered window's rectangle in client coordinates; Width 0 means no window.
        /// </summary>
        private Rectangle _hover;
        private string _hoverTitle;
        private Point _downAt;
        /// <summary>
        /// Becomes true once the pointer moves more than 3 pixels on either axis from _downAt;
        /// until then a release picks the hovered window.
        /// </summary>
        private bool _moved;

        public OverlayForm(Bitmap full, Rectangle vs, Rectangle screen, List<OverlayForm> sib)
        {
            _full = full;
            _vs = vs;
            _sib = sib;
            _full0 = (Bitmap)full.Clone();
            // Example: virtual screen at (-1920, 0) and this monitor at (0, 0) 1920x1080 give _src
            // (1920, 0, 1920, 1080).
            _src = new Rectangle(screen.X - vs.X, screen.Y - vs.Y, screen.Width, screen.Height);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = screen;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.Black;
            // Lets OnKeyDown see Escape and the Ctrl shortcuts even while a toolbar button has
            // focus.
            KeyPreview = true;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (!_editing)
            {
                // Before editing, a right click closes the overlay instead of starting a drag.
                if (e.Button == MouseButtons.Right) { CancelAll(); return; }
                _selecting = true;
                _moved = false;
                _downAt = e.Location;
                _a = e.Location;
                _b = e.Location;
                Invalidate();
                return;
            }
            if (e.Button == MouseButtons.Right) { CancelAll(); return; }
            // Clicking outside the chosen region closes the overlay, discarding annotations.
            if (!_sel.Contains(e.Location)) { CancelAll(); return; }
            if (e.Clicks >= 2) { DoCopy(); return; }
            Point p = Local(e.Location);
            if (_tool == Tool.Text)
            {
                // The text tool makes a one-point shape from a modal prompt; cancelled or empty
                // input adds nothing.
                using (TextIn d = new TextIn())
                {
                    if (d.ShowDialog(this) == DialogResult.OK && d.Value.Length > 0)
                    {
                        Shape s = new Shape
                        {
                            Kind = Tool.Text, Text = d.Value, Color = _color, Width = _width
                        };
                        s.Pts.Add(p);
                        _shapes.Add(s);
                        Invalidate();
                    }
                }
                return;
            }
            // The start point is added twice: Pts[1] is the moving end for two-point tools, while
            // freehand tools append further points.
            _cur = new Shape { Kind = _tool, Color = _color, Width = _width };
            _cur.Pts.Add(p);
            _cur.Pts.Add(p);
            _shapes.Add(_cur);
            _redo.Clear();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!_editing)
            {
                if (_selecting)
                {
                    _b = e.Location;
                    // Example: pressing at (100, 100) and moving to (103, 104) marks a drag, since
                    // Y moved 4.
                    if (Math.Abs(_b.X - _downAt.X) > 3 || Math.Abs(_b.Y - _downAt.Y) > 3) _moved = true;
                }
                // Hover tracking stops once a drag is under way, so the hovered window stays
                // fixed.
                if (!_moved) UpdateHover(e.Location);
                Invalidate();
                return;
            }
            if (_cur == null) return;
            Point p = Local(e.Location);
            if (_cur.Kind == Tool.Pen || _cur.Kind == Tool.Highlighter || _cur.Kind == Tool.Mosaic) _cur.Pts.Add(p);
            else _cur.Pts[1] = p;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (!_editing)
            {
                if (!_selecting) return;
                _selecting = false;
                if (!_moved)
                {
                    UpdateHover(e.Location);
                    // A click without a drag takes the hovered window if it is larger than 8x8.
                    if (_hover.Width > 8 && _hover.Height > 8) { EnterEdit(_hover); return; }
                }
                Rectangle r = SelLocal();
                // Example: a drag from (10, 10) to (13, 50) is 3 wide, so the overlay closes; a
                // plain click with no window gives 0x0 and closes too.
                if (r.Width < 4 || r.Height < 4) { CancelAll(); return; }
                EnterEdit(r);
                return;
            }
            // Ends the stroke; the shape stays in _shapes.
            _cur = null;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape closes the overlay in either mode; the Ctrl shortcuts only act while editing.
            if (e.KeyCode == Keys.Escape) { CancelAll(); return; }
            if (!_editing) return;
            if (e.Control && e.KeyCode == Keys.Z) { UndoShape(); }
            else if (e.Control && e.KeyCode == Keys.Y) { RedoShape(); }
            else
            {
                if (e.Control && e.KeyCode == Keys.C) DoCopy();
                if (e.Control && e.KeyCode == Keys.S) DoSave();
            }
        }

        // 撤销最近一笔；正在画的那笔也撤回
        private void UndoShape()
        {
            // A stroke still being dragged is dropped without going to _redo, so it cannot be
            // redone.
            if (_cur != null) { _shapes.Remove(_cur); _cur = null; Invalidate(); return; }
            if (_shapes.Count == 0) return;
            Shape s = _shapes[_shapes.Count - 1];
            _shapes.RemoveAt(_shapes.Count - 1);
            _redo.Add(s);
            Invalidate();
        }

        /// <summary>
        /// Pops the most recently undone shape back onto the end of _shapes, pairing
        /// last-in-first-out with UndoShape.
        /// </summary>
        private void RedoShape()
        {
            if (_redo.Count == 0) return;
            Shape s = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            _shapes.Add(s);
            Invalidate();
        }

        private void UpdateHover(Point local)
        {
            // Client point to screen, e.g. local (5, 5) with _src (1920, 0) and _vs (-1920, 0)
            // gives screen (5, 5).
            Point screenPt = new Point(local.X + _src.X + _vs.X, local.Y + _src.Y + _vs.Y);
            Rectangle r; Rectangle fullRect; string t;
            IntPtr hwnd = WinEnum.WindowAt(screenPt, out r, out fullRect, out t);
            // Work is done only when the hovered window changes, so the capture and repaint do not
            // repeat on every move.
            if (hwnd == _hoverHwnd) return;
            _hoverHwnd = hwnd;
            // The previous window's area is put back from _full0 first, so captures do not pile up
            // in _full.
            if (_hover.Width > 0) RestoreRegion(_hover);
            if (hwnd == IntPtr.Zero) { _hover = Rectangle.Empty; _hoverTitle = null; Invalidate(); return; }
            // Screen to client coordinates, the inverse of the conversion above.
            _hover = new Rectangle(r.X - _vs.X - _src.X, r.Y - _vs.Y - _src.Y, r.Width, r.Height);
            _hoverTitle = t;
            Bitmap shot = WinEnum.PrintWindowCapture(hwnd, fullRect);
            if (shot != null)
            {
                // Position of r inside the capture, which starts at fullRect's corner.
                Rectangle inShot = new Rectangle(r.X - fullRect.X, r.Y - fullRect.Y, r.Width, r.Height);
                inShot.Intersect(new Rectangle(0, 0, shot.Width, shot.Height));
                // The capture is used only if r lies wholly inside it; otherwise just the outline
                // is shown.
                if (inShot.Width == r.Width && inShot.Height == r.Height)
                {
                    // PrintWindow 拿不到的（DRM 视频、部分黑客户端）会得到一张近乎纯黑的图
                    // —— 这里逐点对比确认：不一致就不画进冻结图，轮廓仍显示
                    using (Bitmap part = shot.Clone(inShot, shot.PixelFormat))
                    {
                        // Target area in _full coordinates, client position plus _src.
                        Rectangle dst = new Rectangle(_hover.X + _src.X, _hover.Y + _src.Y, part.Width, part.Height);
                        if (Agrees(part, dst))
                        using (Graphics g = Graphics.FromImage(_full)) g.DrawImage(part, dst);
                    }
                }
                shot.Dispose();
            }
            Invalidate();
        }

        /// <summary>窗口自身的绘制与当前屏幕大部分区域一致才算可信，否则当作不可抓。</summary>
        private bool Agrees(Bitmap shot, Rectangle dst)
        {
            int agree = 0, total = 0;
            // Samples a 24x24 grid at 1/25 to 24/25 of each side, skipping the edges, for up to
            // 576 points.
            for (int i = 1; i <= 24; i++)
                for (int j = 1; j <= 24; j++)
                {
                    int fx = dst.X + dst.Width * i / 25, fy = dst.Y + dst.Height * j / 25;
                    // Samples falling outside _full are not counted in total.
                    if (fx < 0 || fy < 0 || fx >= _full.Width || fy >= _full.Height) continue;
                    Color c = shot.GetPixel(shot.Width * i / 25, shot.Height * j / 25);
                    Color d = _full.GetPixel(fx, fy);
                    total++;
                    // A sample agrees when each channel differs by less than 40. For example, shot
                    // (200,10,10) agrees with screen (230,40,45), whose channels differ by 30, 30
                    // and 35, but not with (245,10,10), whose R differs by 45.
                    if (Math.Abs(c.R - d.R) < 40 && Math.Abs(c.G - d.G) < 40 && Math.Abs(c.B - d.B) < 40) agree++;
                }
            // Integer percentage, at least 60: 350 of 576 gives 60 and passes, 345 gives 59 and
            // fails; no samples fails.
            return total > 0 && agree * 100 / total >= 60;
        }

        /// <summary>
        /// Copies the same rectangle from _full0 into _full after converting client to _full
        /// coordinates.
        /// </summary>
        private void RestoreRegion(Rectangle local)
        {
            Rectangle r = new Rectangle(local.X + _src.X, local.Y + _src.Y, local.Width, local.Height);
            using (Graphics g = Graphics.FromImage(_full))
                g.DrawImage(_full0, r, r, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Normalizes the drag so any direction works, e.g. _a (50, 40) and _b (10, 90) give (10,
        /// 40, 40, 50).
        /// </summary>
        private Rectangle SelLocal()
        {
            return new Rectangle(Math.Min(_a.X, _b.X), Math.Min(_a.Y, _b.Y),
                Math.Abs(_a.X - _b.X), Math.Abs(_a.Y - _b.Y));
        }

        /// <summary>
        /// Client point to selection-relative, the form every shape point is stored in.
        /// </summary>
        private Point Local(Point client) { return new Point(client.X - _sel.X, client.Y - _sel.Y); }

        private void EnterEdit(Rectangle sel)
        {
            _sel = sel;
            _editing = true;
            // Other overlays are closed with exceptions swallowed, then the shared list is
            // emptied, so only this form stays.
            foreach (OverlayForm f in _sib) if (f != this) { try { f.Close(); } catch { } }
            _sib.Clear();
            BuildBar();
            Cursor = Cursors.Default;
            Invalidate();
        }

        private void BuildBar()
        {
            _bar = new Panel { Height = 36, BackColor = Color.FromArgb(52, 52, 56), Padding = new Padding(2, 0, 2, 0) };
            Controls.Add(_bar);
            _bar.BringToFront();
            AddBtn("矩形", (s, e) => _tool = Tool.Rect);
            AddBtn("椭圆", (s, e) => _tool = Tool.Ellipse);
            AddBtn("箭头", (s, e) => _tool = Tool.Arrow);
            AddBtn("画笔", (s, e) => _tool = Tool.Pen);
            AddBtn("荧光", (s, e) => _tool = Tool.Highlighter);
            AddBtn("文字", (s, e) => _tool = Tool.Text);
            AddBtn("马赛克", (s, e) => _tool = Tool.Mosaic);
            Color[] cols = { Color.Red, Color.Yellow, Color.Lime, Color.DeepSkyBlue, Color.White, Color.Black };
            foreach (Color c in cols)
            {
                Button b = new Button { Width = 18, Height = 18, Margin = new Padding(2, 9, 2, 0), BackColor = c, FlatStyle = FlatStyle.Flat, TabStop = false };
                // Each loop pass has its own c in C# 5 and later, so each swatch sets its own
                // color.
                b.Click += (s, e) => _color = c;
                _bar.Controls.Add(b);
            }
            AddBtn("细", (s, e) => _width = 2);
            AddBtn("中", (s, e) => _width = 4);
            AddBtn("粗", (s, e) => _width = 8);
            AddBtn("撤销", (s, e) => UndoShape());
            AddBtn("重做", (s, e) => RedoShape());
            AddBtn("保存", (s, e) => DoSave());
            AddBtn("复制", (s, e) => DoCopy());
            AddBtn("✕", (s, e) => CancelAll());
            int x = 2;
            // Controls are laid out left to right in insertion order with 6-pixel gaps; buttons,
            // swatches included, get top 8.
            foreach (Control c in _bar.Controls) { c.Left = x; if (c is Button) c.Top = 8; x += c.Width + 6; }
            _bar.Width = x + 4;
            // The bar sits 8 pixels below the selection, left-aligned, moved left if it would pass
            // the right edge and clamped at 0.
            int left = _sel.X;
            if (left + _bar.Width > ClientSize.Width) left = ClientSize.Width - _bar.Width;
            if (left < 0) left = 0;
            int top = _sel.Bottom + 8;
            // Example: with a 1080-high client and selection bottom 1060, 1068 + 36 overflows, so
            // the bar goes above the selection; if that is negative it returns below.
            if (top + _bar.Height > ClientSize.Height) top = _sel.Top - _bar.Height - 8;
            if (top < 0) top = _sel.Bottom + 8;
            _bar.Bounds = new Rectangle(left, top, _bar.Width, _bar.Height);
        }

        private void AddBtn(string text, EventHandler onClick)
        {
            // Width follows label length: 3 or more characters get 54, 2 get 46, 1 gets 30.
            Button b = new Button
            {
                Text = text,
                Width = text.Length > 2 ? 54 : (text.Length > 1 ? 46 : 30),
                Height = 22,
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(70, 70, 76)
            };
            b.Click += onClick;
            _bar.Controls.Add(b);
        }

        private void CancelAll()
        {
            // Closing may throw if the form is already closing; that is swallowed.
            try { Close(); } catch { }
        }

        private void FinishQuick(string msg)
        {
            try { Close(); } catch { }
            // Closes first, then reports the outcome in a toast with 1200 as its duration
            // argument.
            Program.ShowToast("Shot", msg, 1200);
        }

        private void FinishQuiet()
        {
            try { Close(); } catch { }
        }

        /// <summary>
        /// Draws the monitor's part of full, dims all of it with black at alpha 115, redraws the
        /// selection undimmed, then draws shapes clipped to it.
        /// </summary>
        public static void RenderFrozen(Graphics g, Bitmap full, Rectangle src, Size client, Rectangle sel, List<Shape> shapes)
        {
            // Nearest-neighbour with half-pixel offset keeps the one-to-one copy sharp and
            // aligned.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(full, new Rectangle(0, 0, client.Width, client.Height), src, GraphicsUnit.Pixel);
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(115, 0, 0, 0)))
                g.FillRectangle(dim, new Rectangle(0, 0, client.Width, client.Height));
            // With no selection only the dimmed picture is drawn.
            if (sel.Width <= 0 || sel.Height <= 0) return;
            Rectangle srcRect = new Rectangle(src.X + sel.X, src.Y + sel.Y, sel.Width, sel.Height);
            g.DrawImage(full, sel, srcRect, GraphicsUnit.Pixel);
            g.SetClip(sel);
            // The translation lets shapes draw with their selection-relative points.
            g.TranslateTransform(sel.X, sel.Y);
            foreach (Shape s in shapes)
                if (s.Kind == Tool.Mosaic) DrawMosaic(g, full, src, sel, s);
                else s.Draw(g, 1f);
            g.ResetTransform();
            g.ResetClip();
            // The border is drawn after the clip is reset, so its right and bottom lines are not
            // cut off.
            using (Pen blue = new Pen(Color.FromArgb(0, 174, 255), 1f)) g.DrawRectangle(blue, sel);
        }

        /// <summary>马赛克笔刷：取原图笔迹所在区域 → 缩到约 1/9 → 按最近邻放大回来，再按笔形裁剪贴回。</summary>
        public static void DrawMosaic(Graphics g, Bitmap full, Rectangle src, Rectangle sel, Shape sh)
        {
            if (sh.Pts.Count == 0) return;
            // Brush radius is at least 5: widths 2, 4 and 8 give 6, 12 and 24.
            int rr = Math.Max(5, sh.Width * 3);
            Rectangle b = new Rectangle(sh.Pts[0].X, sh.Pts[0].Y, 1, 1);
            foreach (Point p in sh.Pts) b = Rectangle.Union(b, new Rectangle(p.X, p.Y, 1, 1));
            // Bounding box of the points, widened by the radius plus 9 pixels.
            b.Inflate(rr + 9, rr + 9);
            // Limited to the selection in its local coordinates, then shifted into _full
            // coordinates and limited to the bitmap.
            Rectangle locB = Rectangle.Intersect(b, new Rectangle(0, 0, sel.Width, sel.Height));
            if (locB.Width < 2 || locB.Height < 2) return;
            Rectangle sb = new Rectangle(src.X + sel.X + locB.X, src.Y + sel.Y + locB.Y, locB.Width, locB.Height);
            sb.Intersect(new Rectangle(0, 0, full.Width, full.Height));
            if (sb.Width <= 1 || sb.Height <= 1) return;

            // Example: a 180x90 source shrinks to 20x10, so each small pixel becomes a block of
            // about 9x9.
            int bw = Math.Max(1, sb.Width / 9), bh = Math.Max(1, sb.Height / 9);
            Rectangle dst = new Rectangle(sb.X - src.X - sel.X, sb.Y - src.Y - sel.Y, sb.Width, sb.Height);
            // Save and Restore keep the path clip from affecting later shapes.
            GraphicsState save = g.Save();
            try
            {
                using (GraphicsPath path = new GraphicsPath())
                {
                    Point[] pts = sh.Pts.ToArray();
                    if (pts.Length == 1) { path.AddEllipse(pts[0].X - rr, pts[0].Y - rr, rr * 2, rr * 2); }
                    else
                    {
                        // The stroke outline is a disc at each point and a band along each
                        // segment, all wound clockwise so that Winding joins them (libgdiplus,
                        // which Mono draws with, has no GraphicsPath.Widen).
                        path.FillMode = FillMode.Winding;
                        foreach (Point p in pts) path.AddEllipse(p.X - rr, p.Y - rr, rr * 2, rr * 2);
                        for (int i = 1; i < pts.Length; i++)
                        {
                            Point a = pts[i - 1], c = pts[i];
                            double len = Math.Sqrt((c.X - a.X) * (c.X - a.X) + (c.Y - a.Y) * (c.Y - a.Y));
                            // Repeated points are skipped, which also avoids dividing by a zero
                            // length.
                            if (len == 0) continue;
                            // Normal to the segment scaled to rr: a (0, 0), c (10, 0), rr 6 give
                            // (0, -6), a band from y -6 to 6.
                            float nx = (float)((c.Y - a.Y) * rr / len), ny = (float)((a.X - c.X) * rr / len);
                            path.AddPolygon(new[] { new PointF(a.X + nx, a.Y + ny), new PointF(c.X + nx, c.Y + ny),
                                new PointF(c.X - nx, c.Y - ny), new PointF(a.X - nx, a.Y - ny) });
                        }
                    }
                    // Intersect keeps any clip the caller set, such as the selection in
                    // RenderFrozen.
                    g.SetClip(path, CombineMode.Intersect);
                }
                using (Bitmap part = full.Clone(sb, full.PixelFormat))
                using (Bitmap small = new Bitmap(bw, bh, PixelFormat.Format32bppArgb))
                {
                    using (Graphics t = Graphics.FromImage(small))
                    {
                        // Smooth downscaling averages each block's colors before the blocky
                        // nearest-neighbour upscale.
                        t.InterpolationMode = InterpolationMode.HighQualityBilinear;
                        t.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        t.DrawImage(part, new Rectangle(0, 0, bw, bh), new Rectangle(0, 0, part.Width, part.Height),
                            GraphicsUnit.Pixel);
                    }
                    InterpolationMode oIm = g.InterpolationMode;
                    PixelOffsetMode oPm = g.PixelOffsetMode;
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    // The small bitmap is stretched over the whole source area, and only the
                    // stroke-shaped clip shows.
                    g.DrawImage(small, dst, 0, 0, bw, bh, GraphicsUnit.Pixel);
                    g.InterpolationMode = oIm;
                    g.PixelOffsetMode = oPm;
                }
            }
            finally { g.Restore(save); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Editing shows the fixed selection, dragging shows the live rectangle, otherwise
            // none.
            Rectangle sel = _editing ? _sel : (_selecting ? SelLocal() : Rectangle.Empty);
            RenderFrozen(g, _full, _src, ClientSize, sel, _shapes);
            if (sel.Width > 0 && sel.Height > 0)
            {
                // Label shows size and top-left in screen coordinates.
                string d = sel.Width + " × " + sel.Height + "   (" + (sel.X + _src.X + _vs.X) + ", " + (sel.Y + _src.Y + _vs.Y) + ")";
                DrawLabel(g, d, new Point(sel.X + 3, Math.Max(0, sel.Top - 22)));
            }
            // The hover outline is shown only before editing and before a drag begins.
            if (!_editing && !_moved && _hover.Width > 0)
            {
                using (Pen orange = new Pen(Color.FromArgb(255, 170, 0), 2f)) g.DrawRectangle(orange, _hover);
                string title = _hoverTitle ?? "";
                // Titles longer than 28 characters are cut and marked with an ellipsis.
                if (title.Length > 28) title = title.Substring(0, 28) + "…";
                DrawLabel(g, title + "    " + _hover.Width + " × " + _hover.Height,
                    new Point(_hover.X + 3, Math.Max(0, _hover.Top - 22)));
            }
            if (!_editing)
            {
                // Paint has no mouse position, so the cursor is read and converted to client
                // coordinates.
                Point m = PointToClient(Cursor.Position);
                if (ClientRectangle.Contains(m)) DrawMagnifier(g, m);
            }
        }

        private void DrawMagnifier(Graphics g, Point m)
        {
            int zoom = 6, size = 128;
            // r is 128 / 12 = 10, so a 20x20 area is scaled into the 128-pixel box.
            int r = size / (2 * zoom);
            Rectangle src = new Rectangle(_src.X + m.X - r, _src.Y + m.Y - r, r * 2, r * 2);
            src.Intersect(new Rectangle(0, 0, _full.Width, _full.Height));
            if (src.Width <= 0 || src.Height <= 0) return;
            Rectangle dst = new Rectangle(m.X + 18, m.Y + 18, size, size);
            // The box flips to the other side of the cursor when it would pass the form's edge.
            if (m.X + 18 + size > Width) dst.X = m.X - 18 - size;
            if (m.Y + 18 + size > Height) dst.Y = m.Y - 18 - size;
            using (SolidBrush bg = new SolidBrush(Color.Black)) g.FillRectangle(bg, dst);
            g.DrawImage(_full, dst, src, GraphicsUnit.Pixel);
            using (Pen white = new Pen(Color.White)) g.DrawRectangle(white, dst);
            using (Pen red = new Pen(Color.FromArgb(255, 80, 80)))
            {
                g.DrawLine(red, dst.X + dst.Width / 2, dst.Y, dst.X + dst.Width / 2, dst.Y + dst.Height);
                g.DrawLine(red, dst.X, dst.Y + dst.Height / 2, dst.X + dst.Width, dst.Y + dst.Height / 2);
            }
            // Cursor position shown in screen coordinates.
            DrawLabel(g, (_src.X + m.X + _vs.X) + ", " + (_src.Y + m.Y + _vs.Y),
                new Point(dst.X, dst.Bottom + 2));
        }

        private void DrawLabel(Graphics g, string text, Point at)
        {
            using (Font f = new Font("Consolas", 9f))
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
            using (SolidBrush tx = new SolidBrush(Color.White))
            {
                SizeF s = g.MeasureString(text, f);
                // The background is the measured text plus 8 pixels wide and 2 high.
                Rectangle r = new Rectangle(at.X, at.Y, (int)s.Width + 8, (int)s.Height + 2);
                g.FillRectangle(bg, r);
                g.DrawString(text, f, tx, r.X + 4, r.Y + 1);
            }
        }

        /// <summary>
        /// Repeats RenderFrozen's selection drawing without dimming or border into a new bitmap the
        /// caller owns; points are already selection-relative, so no transform is needed.
        /// </summary>
        private Bitmap Flatten()
        {
            Bitmap bmp = new Bitmap(_sel.Width, _sel.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                Rectangle srcRect = new Rectangle(_src.X + _sel.X, _src.Y + _sel.Y, _sel.Width, _sel.Height);
                g.DrawImage(_full, new Rectangle(0, 0, _sel.Width, _sel.Height), srcRect, GraphicsUnit.Pixel);
                foreach (Shape s in _shapes)
                    if (s.Kind == Tool.Mosaic) DrawMosaic(g, _full, _src, _sel, s);
                    else s.Draw(g, 1f);
            }
            return bmp;
        }

        private void DoCopy()
        {
            try
            {
                Bitmap bmp = Flatten();
                // The false argument means the clipboard data is not kept after the process exits.
                Clipboard.SetDataObject(bmp, false);
                FinishQuick("已复制到剪贴板");
            }
            catch (Exception ex) { FinishQuick("复制失败：" + ex.Message); }
        }

        private void DoSave()
        {
            string dir = Cfg.SaveDir;
            string path;
            try
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // File name carries the time down to milliseconds, in the pattern
                // Shot_yyyyMMdd_HHmmss_fff.png.
                path = Path.Combine(dir, "Shot_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png");
            }
            catch (Exception ex) { FinishQuick("保存目录不可用：" + ex.Message); return; }
            // The image is built before the form closes; the PNG write then runs through
            // Program.RunInBackground, whose delegate disposes bmp on success and on failure.
            Bitmap bmp = Flatten();
            FinishQuiet();
            string name = Path.GetFileName(path);
            Program.RunInBackground(delegate
            {
                try
                {
                    bmp.Save(path, ImageFormat.Png);
                    Program.ShowToast("Shot", "已保存 " + name, 1400);
                }
                catch (Exception ex) { Program.ShowToast("Shot 保存失败", ex.Message, 3000); }
                finally { bmp.Dispose(); }
            });
        }
    }
}
