/*
 * Holds one annotation layer (tool kind, points, colour, width and optional text) in image
 * coordinates and draws it onto any Graphics at a given view scale. Draw chooses a branch by Kind,
 * and each branch scales its points through Scaled, Rect or DrawArrow before drawing. Shapes with
 * too few points, or text shapes with no text, draw nothing. Bounds gives the same normalised
 * rectangle as Rect, but without scaling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Shot
{
    // 编辑图层
    public class Shape
    {
        public Tool Kind;
        /// <summary>
        /// Rect, Ellipse and Arrow read only the first two points, Pen and Highlighter read all of
        /// them as one polyline, and Text uses the first point as its top-left corner.
        /// </summary>
        public List<Point> Pts = new List<Point>();
        public Color Color = Color.Red;
        public int Width = 3;
        public string Text;

        public void Draw(Graphics g, float scale)
        {
            // Pen width follows the view scale but never drops below one pixel; for example, Width
            // 3 at scale 0.25 gives 0.75, which is clamped to 1.
            using (var pen = new Pen(Color, Math.Max(1, Width * scale)))
            {
                pen.LineJoin = LineJoin.Round;
                pen.StartCap = pen.EndCap = LineCap.Round;
                switch (Kind)
                {
                    case Tool.Highlighter:
                        // The highlighter ignores the shared pen. Alpha 90 makes it translucent,
                        // and its width is four times Width, but at least 8, before scaling; so
                        // Width 3 at scale 1 gives 12.
                        using (var hp = new Pen(Color.FromArgb(90, Color), Math.Max(8, Width * 4) * scale))
                        {
                            hp.LineJoin = LineJoin.Round; hp.StartCap = hp.EndCap = LineCap.Round;
                            if (Pts.Count >= 2) g.DrawLines(hp, Scaled(Pts, scale));
                        }
                        break;
                    case Tool.Rect:
                        if (Pts.Count >= 2) g.DrawRectangle(pen, Rect(Pts[0], Pts[1], scale));
                        break;
                    case Tool.Ellipse:
                        if (Pts.Count >= 2) g.DrawEllipse(pen, Rect(Pts[0], Pts[1], scale));
                        break;
                    case Tool.Arrow:
                        if (Pts.Count >= 2) DrawArrow(g, pen, Pts[0], Pts[1], scale);
                        break;
                    case Tool.Pen:
                        if (Pts.Count >= 2) g.DrawLines(pen, Scaled(Pts, scale));
                        break;
                    case Tool.Text:
                        if (!string.IsNullOrEmpty(Text) && Pts.Count >= 1)
                        {
                            // Font size follows the scale so the text keeps its size relative to
                            // the image; Width has no effect on text.
                            using (var f = new Font("微软雅黑", 12 * scale))
                            using (var sb = new SolidBrush(Color))
                                g.DrawString(Text, f, sb, Pts[0].X * scale, Pts[0].Y * scale);
                        }
                        break;
                }
            }
        }

        static Point[] Scaled(List<Point> pts, float s)
        {
            var a = new Point[pts.Count];
            for (int i = 0; i < pts.Count; i++) a[i] = new Point((int)(pts[i].X * s), (int)(pts[i].Y * s));
            return a;
        }
        static Rectangle Rect(Point a, Point b, float s)
        {
            // Taking the minimum corner and absolute extents gives a positive rectangle whatever
            // the drag direction; for example, corners (10,40) and (30,20) at scale 0.5 give
            // (5,10,10,10).
            int x = (int)(Math.Min(a.X, b.X) * s), y = (int)(Math.Min(a.Y, b.Y) * s);
            int w = (int)(Math.Abs(a.X - b.X) * s), h = (int)(Math.Abs(a.Y - b.Y) * s);
            return new Rectangle(x, y, w, h);
        }
        public static Rectangle Bounds(Point a, Point b)
        {
            int x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
            int w = Math.Abs(a.X - b.X), h = Math.Abs(a.Y - b.Y);
            return new Rectangle(x, y, w, h);
        }
        static void DrawArrow(Graphics g, Pen p, Point a, Point b, float s)
        {
            var A = new Point((int)(a.X * s), (int)(a.Y * s));
            var B = new Point((int)(b.X * s), (int)(b.Y * s));
            g.DrawLine(p, A, B);
            // The head points lie sz back from B at plus and minus 0.45 radians around the line's
            // direction, and they are filled as a triangle with its tip at B. The pen width is
            // already scaled, so the head is at least 10 pixels or 3.2 times the drawn width.
            double ang = Math.Atan2(B.Y - A.Y, B.X - A.X);
            double sz = Math.Max(10, p.Width * 3.2);
            var p1 = new PointF((float)(B.X - sz * Math.Cos(ang - 0.45)), (float)(B.Y - sz * Math.Sin(ang - 0.45)));
            var p2 = new PointF((float)(B.X - sz * Math.Cos(ang + 0.45)), (float)(B.Y - sz * Math.Sin(ang + 0.45)));
            using (var sb = new SolidBrush(p.Color))
                g.FillPolygon(sb, new[] { (PointF)B, p1, p2 });
        }
    }
}
