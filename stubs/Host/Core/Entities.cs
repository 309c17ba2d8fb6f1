// Stand-in for the CAD host's API (not the real product): the plain drawing entities.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class Curve : Entity
{
    public virtual double StartParam => 0;
    public abstract double EndParam { get; }
    public abstract Point3d GetPointAtParameter(double param);

    internal IEnumerable<Point3d> Samples(int n) =>
        Enumerable.Range(0, n + 1).Select(k => GetPointAtParameter(StartParam + (EndParam - StartParam) * k / n));

    public override Extents3d GeometricExtents => Extents3d.Of(Samples(64));
}

public class Line : Curve
{
    public Line() { }
    public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
    public Point3d StartPoint { get; set; }
    public Point3d EndPoint { get; set; }
    public override double EndParam => StartPoint.DistanceTo(EndPoint);
    public override Point3d GetPointAtParameter(double t) =>
        EndParam == 0 ? StartPoint : StartPoint + (EndPoint - StartPoint) * (t / EndParam);
    public override Extents3d GeometricExtents => new(StartPoint, EndPoint);
    public override void TransformBy(Matrix3d m) { StartPoint = StartPoint.TransformBy(m); EndPoint = EndPoint.TransformBy(m); }
}

public class Xline : Curve
{
    public Point3d BasePoint { get; set; }
    public Vector3d UnitDir { get; set; }
    public override double EndParam => double.PositiveInfinity;
    public override Point3d GetPointAtParameter(double t) => BasePoint + UnitDir * t;
}

public class Ray : Xline
{
}

public class Circle : Curve
{
    public Circle() { }
    public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
    public Point3d Center { get; set; }
    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public double Radius { get; set; }
    public override double EndParam => 2 * Math.PI;
    public override Point3d GetPointAtParameter(double a) =>
        Center + new Vector3d(Radius * Math.Cos(a), Radius * Math.Sin(a), 0).TransformBy(Matrix3d.PlaneToWorld(Normal));
    public override void TransformBy(Matrix3d m) { Center = Center.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); }
}

public class Polyline : Curve
{
    [System.Text.Json.Serialization.JsonInclude] internal List<double[]> Vertices { get; set; } = new();   // x, y, bulge
    public bool Closed { get; set; }
    public double ConstantWidth { get; set; }
    public double Elevation { get; set; }
    public int NumberOfVertices => Vertices.Count;
    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
        Vertices.Insert(index, new[] { pt.X, pt.Y, bulge });
    public Point3d GetPoint3dAt(int i) => new(Vertices[i][0], Vertices[i][1], Elevation);
    public double GetBulgeAt(int i) => Vertices[i][2];
    public override double EndParam => Closed ? Vertices.Count : Vertices.Count - 1;

    public override Point3d GetPointAtParameter(double t)
    {
        int i = Math.Min((int)Math.Floor(t), Vertices.Count - 1);
        var f = t - i;
        var a = GetPoint3dAt(i % Vertices.Count);
        if (f == 0) return a;
        var b = GetPoint3dAt((i + 1) % Vertices.Count);
        var bulge = GetBulgeAt(i % Vertices.Count);
        if (bulge == 0) return a + (b - a) * f;
        // A bulge is tan(angle/4) of an arc from a to b; the point is found by rotating about the arc's centre.
        var angle = 4 * Math.Atan(bulge);
        var chord = b - a;
        var half = chord.Length / 2;
        var radius = half / Math.Sin(angle / 2);
        var mid = a + chord * 0.5;
        var normal = new Vector3d(-chord.Y, chord.X, 0).GetNormal();
        var center = mid + normal * (radius * Math.Cos(angle / 2));
        return a.TransformBy(Matrix3d.Rotation(angle * f, Vector3d.ZAxis, center));
    }

    public override void TransformBy(Matrix3d m)
    {
        foreach (var v in Vertices)
        {
            var p = new Point3d(v[0], v[1], Elevation).TransformBy(m);
            v[0] = p.X;
            v[1] = p.Y;
        }
    }
}

public class DBText : Entity
{
    public Point3d Position { get; set; }
    public string TextString { get; set; } = "";
    public double Height { get; set; } = 0.2;
    public double Rotation { get; set; }
    public Point3d AlignmentPoint { get; set; }
    public TextHorizontalMode HorizontalMode { get; set; }
    public override Extents3d GeometricExtents =>
        HorizontalMode == TextHorizontalMode.TextRight
            ? new(Position - new Vector3d(TextString.Length * Height * 0.8, 0, 0), Position + new Vector3d(0, Height, 0))
            : new(Position, Position + new Vector3d(TextString.Length * Height * 0.8, Height, 0));
    public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m); }
}

public enum TextHorizontalMode { TextLeft, TextCenter, TextRight }

public class BlockReference : Entity
{
    public Point3d Position { get; set; }
    public ObjectId BlockTableRecord { get; set; }
    public double Rotation { get; set; }
    public double ScaleFactor { get; set; } = 1;
    public Matrix3d BlockTransform =>
        Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * Matrix3d.Scaling(ScaleFactor, Point3d.Origin);
}
