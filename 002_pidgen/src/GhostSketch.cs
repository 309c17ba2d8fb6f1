using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace pidgen;

/// <summary>
/// A preview drawn in memory: entities that are never added to the drawing (Ghosts shows them as
/// transient graphics and disposes them), and the extents of everything drawn. 2D members work in
/// drawing inches on the P&amp;ID plane; the 3D members serve the model preview. Colours are colour
/// indices (1 red, 4 cyan, 6 magenta, 30 orange). Extents arrays that are null draw nothing.
/// </summary>
internal sealed class GhostSketch(Database db)
{
    public List<Entity> Entities { get; } = new();
    /// <summary>Union of everything drawn; null while nothing is.</summary>
    public Extents3d? Bounds { get; private set; }

    private const double TextHeight = 0.16;

    public void Grow(Extents3d? e)
    {
        if (e == null) return;
        // The first extents drawn start the bounds; empty extents would hold the origin.
        var b = Bounds ?? e.Value;
        b.AddExtents(e.Value);
        Bounds = b;
    }

    // ---------------------------------------------------------------- 2D

    /// <summary>A rectangle around [minX, minY, maxX, maxY] grown by pad; returns the box drawn.</summary>
    public double[] Box(double[] ext4, short color, double pad, double width)
    {
        if (ext4 == null) return null;
        var b = new[] { ext4[0] - pad, ext4[1] - pad, ext4[2] + pad, ext4[3] + pad };
        Poly(new[] { new Point2d(b[0], b[1]), new Point2d(b[2], b[1]), new Point2d(b[2], b[3]), new Point2d(b[0], b[3]) },
             color, width, closed: true);
        return b;
    }

    /// <summary>An X over the box.</summary>
    public void Cross(double[] ext4, short color)
    {
        if (ext4 == null) return;
        Poly(new[] { new Point2d(ext4[0], ext4[1]), new Point2d(ext4[2], ext4[3]) }, color, 0.02);
        Poly(new[] { new Point2d(ext4[0], ext4[3]), new Point2d(ext4[2], ext4[1]) }, color, 0.02);
    }

    /// <summary>Text just above the box's top-left corner.</summary>
    public void Label(double[] ext4, string text, short color)
    {
        if (ext4 == null) return;
        Text(ext4[0], ext4[3] + 0.08, text, color);
    }

    public void Stroke(IEnumerable<Point2d> pts, short color, double width) => Poly(pts.ToList(), color, width);

    /// <summary>
    /// Text above the middle of the polyline's longest segment; with <paramref name="dash"/> a dashed
    /// leader joins it to the line.
    /// </summary>
    public void LineLabel(List<double[]> pts, string text, short color, bool dash = false)
    {
        var good = pts?.Where(p => p != null && p.Length >= 2).ToList();
        if (good == null || good.Count == 0) return;
        double x = good[0][0], y = good[0][1], longest = -1;
        for (int i = 0; i + 1 < good.Count; i++)
        {
            var d = Math.Abs(good[i + 1][0] - good[i][0]) + Math.Abs(good[i + 1][1] - good[i][1]);
            if (d <= longest) continue;
            longest = d;
            x = (good[i][0] + good[i + 1][0]) / 2;
            y = (good[i][1] + good[i + 1][1]) / 2;
        }
        const double lift = 0.3;
        Text(x, y + lift, text, color);
        if (dash)
            for (double t = 0.05; t < lift - 0.05; t += 0.1)
                Poly(new[] { new Point2d(x, y + t), new Point2d(x, y + t + 0.05) }, color, 0);
    }

    /// <summary>
    /// A style's glyph strokes (block coordinates) scaled, rotated by degrees and moved to
    /// <paramref name="at"/>; returns their extents [minX, minY, maxX, maxY].
    /// </summary>
    public double[] Symbol(List<List<Point2d>> strokes, Point2d at, double rotationDeg, double scale, short color)
    {
        double a = rotationDeg * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
        var ext = new[] { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
        foreach (var stroke in strokes)
        {
            var pts = stroke.Select(p => new Point2d(at.X + scale * (p.X * cos - p.Y * sin), at.Y + scale * (p.X * sin + p.Y * cos))).ToList();
            foreach (var p in pts)
            {
                ext[0] = Math.Min(ext[0], p.X); ext[1] = Math.Min(ext[1], p.Y);
                ext[2] = Math.Max(ext[2], p.X); ext[3] = Math.Max(ext[3], p.Y);
            }
            Poly(pts, color, 0.02);
        }
        // No points at all: the insertion point stands for the symbol.
        return ext[0] <= ext[2] ? ext : new[] { at.X, at.Y, at.X, at.Y };
    }

    /// <summary>A line from one point to another with an arrow head at the end.</summary>
    public void Arrow(Point2d from, Point2d to, short color)
    {
        Poly(new[] { from, to }, color, 0.02);
        var back = Math.Atan2(from.Y - to.Y, from.X - to.X);
        foreach (var side in new[] { -0.45, 0.45 })
            Poly(new[] { to, new Point2d(to.X + 0.25 * Math.Cos(back + side), to.Y + 0.25 * Math.Sin(back + side)) }, color, 0.02);
    }

    /// <summary>Text with its baseline starting at (x, y), or ending there when right-aligned.</summary>
    public void Text(double x, double y, string text, short color, double height = TextHeight, bool rightAligned = false)
    {
        var at = new Point3d(x, y, 0);
        Add(new DBText
        {
            Position = at,
            AlignmentPoint = at,
            TextString = text ?? "",
            Height = height,
            HorizontalMode = rightAligned ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft,
        }, color);
    }

    /// <summary>A circle as a closed polyline of two half arcs, so it takes a width like the strokes.</summary>
    public void Circle(double cx, double cy, double radius, short color, double width)
    {
        var pl = new Polyline { Closed = true, ConstantWidth = width };
        pl.AddVertexAt(0, new Point2d(cx - radius, cy), 1, width, width);
        pl.AddVertexAt(1, new Point2d(cx + radius, cy), 1, width, width);
        Add(pl, color);
    }

    private void Poly(IList<Point2d> pts, short color, double width, bool closed = false)
    {
        if (pts.Count < 2) return;
        var pl = new Polyline { Closed = closed, ConstantWidth = width };
        for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, pts[i], 0, width, width);
        Add(pl, color);
    }

    // ---------------------------------------------------------------- 3D

    /// <summary>The 12 edges of [minX, minY, minZ, maxX, maxY, maxZ].</summary>
    public void WireBox(double[] ext6, short color)
    {
        if (ext6 == null || ext6.Length < 6) return;
        WireBox(new Extents3d(new Point3d(ext6[0], ext6[1], ext6[2]), new Point3d(ext6[3], ext6[4], ext6[5])), color);
    }

    public void WireBox(Extents3d ext, short color)
    {
        Point3d lo = ext.MinPoint, hi = ext.MaxPoint;
        Point3d C(int i) => new((i & 1) == 0 ? lo.X : hi.X, (i & 2) == 0 ? lo.Y : hi.Y, (i & 4) == 0 ? lo.Z : hi.Z);
        // Corners 0..7 by bits x, y, z; an edge joins two corners that differ in one bit.
        for (int i = 0; i < 8; i++)
            foreach (var bit in new[] { 1, 2, 4 })
                if ((i & bit) == 0) Line3(C(i), C(i | bit), color);
    }

    public void Text3(Point3d at, string text, short color, double height) =>
        Add(new DBText { Position = at, AlignmentPoint = at, TextString = text ?? "", Height = height }, color);

    // Qualified: the bare name is pidgen.Line, a line of a layout.
    public void Line3(Point3d a, Point3d b, short color) => Add(new Autodesk.AutoCAD.DatabaseServices.Line(a, b), color);

    /// <summary>A tube from a to b: a ring at each end and four lines along its side.</summary>
    public void Cylinder(Point3d a, Point3d b, double radius, short color)
    {
        var axis = b - a;
        if (axis.Length < 1e-9) return;
        Add(new Circle(a, axis.GetNormal(), radius), color);
        Add(new Circle(b, axis.GetNormal(), radius), color);
        var u = axis.GetPerpendicularVector().GetNormal() * radius;
        var v = axis.GetNormal().CrossProduct(u);
        foreach (var off in new[] { u, -u, v, -v }) Line3(a + off, b + off, color);
    }

    /// <summary>Three great circles, one per axis.</summary>
    public void Sphere(Point3d center, double radius, short color)
    {
        foreach (var n in new[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis })
            Add(new Circle(center, n, radius), color);
    }

    private void Add(Entity e, short color)
    {
        e.ColorIndex = color;
        Entities.Add(e);
        try { Grow(e.GeometricExtents); } catch { }
    }
}
