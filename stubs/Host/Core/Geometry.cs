// Stand-in for the CAD host's API (not the real product): plain 2D/3D geometry.
using System.Collections;

namespace Autodesk.AutoCAD.Geometry;

public readonly struct Point2d(double x, double y)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
    public override string ToString() => $"({X},{Y})";
}

public readonly struct Vector3d(double x, double y, double z)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public double Length => Math.Sqrt(LengthSqrd);
    public double LengthSqrd => X * X + Y * Y + Z * Z;
    public Vector3d GetNormal() { var l = Length; return l == 0 ? this : new(X / l, Y / l, Z / l); }
    public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
    public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    public bool IsParallelTo(Vector3d v) => Length > 0 && v.Length > 0 && GetNormal().CrossProduct(v.GetNormal()).Length < 1e-9;
    public double GetAngleTo(Vector3d v)
    {
        var d = Length * v.Length;
        return d == 0 ? 0 : Math.Acos(Math.Clamp(DotProduct(v) / d, -1, 1));
    }
    public Vector3d GetPerpendicularVector() =>
        Math.Abs(X) < 1.0 / 64 && Math.Abs(Y) < 1.0 / 64 ? new Vector3d(Z, 0, -X) : new Vector3d(-Y, X, 0);
    public Vector3d TransformBy(Matrix3d m) => m.Apply(this);
    public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator *(Vector3d a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static Vector3d operator *(double k, Vector3d a) => a * k;
    public static Vector3d operator /(Vector3d a, double k) => new(a.X / k, a.Y / k, a.Z / k);
    public override string ToString() => $"({X},{Y},{Z})";
}

public readonly struct Point3d(double x, double y, double z)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;
    public static Point3d Origin => new(0, 0, 0);
    public double DistanceTo(Point3d p) => (this - p).Length;
    public Vector3d GetAsVector() => new(X, Y, Z);
    public Point3d TransformBy(Matrix3d m) => m.Apply(this);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d a, Vector3d v) => new(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
    public static Point3d operator -(Point3d a, Vector3d v) => new(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
    public override string ToString() => $"({X},{Y},{Z})";
}

public readonly struct Scale3d(double x, double y, double z)
{
    public Scale3d(double uniform) : this(uniform, uniform, uniform) { }
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;
}

/// <summary>A 4x4 affine matrix, row-major; points are column vectors.</summary>
public readonly struct Matrix3d
{
    private readonly double[] _m;
    public Matrix3d(double[] m) => _m = m;
    internal double[] Elements => _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    public double this[int row, int col] => Elements[row * 4 + col];
    public static Matrix3d Identity => new(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
    public static Matrix3d Displacement(Vector3d v) => new(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
    public static Matrix3d Scaling(double k, Point3d c) =>
        new(new double[] { k, 0, 0, c.X * (1 - k), 0, k, 0, c.Y * (1 - k), 0, 0, k, c.Z * (1 - k), 0, 0, 0, 1 });
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var u = axis.GetNormal();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        var r = new Matrix3d(new double[]
        {
            t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
            t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
            t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
            0, 0, 0, 1,
        });
        var o = center.GetAsVector();
        return Displacement(o) * r * Displacement(-o);
    }
    /// <summary>Columns are the three axes and the origin.</summary>
    public static Matrix3d FromAxes(Point3d o, Vector3d x, Vector3d y, Vector3d z) =>
        new(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 });
    public static Matrix3d PlaneToWorld(Vector3d normal)
    {
        var z = normal.GetNormal();
        // The arbitrary axis rule: X from world Y or Z crossed with the normal.
        var x = (Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(z) : Vector3d.ZAxis.CrossProduct(z)).GetNormal();
        return FromAxes(Point3d.Origin, x, z.CrossProduct(x), z);
    }
    public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromX, Vector3d fromY, Vector3d fromZ,
        Point3d toOrigin, Vector3d toX, Vector3d toY, Vector3d toZ) =>
        FromAxes(toOrigin, toX, toY, toZ) * FromAxes(fromOrigin, fromX, fromY, fromZ).Inverse();
    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        double[] x = a.Elements, y = b.Elements, r = new double[16];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                for (int k = 0; k < 4; k++) r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
        return new Matrix3d(r);
    }
    public Matrix3d Inverse()
    {
        // Gauss-Jordan on [M | I].
        var a = (double[])Elements.Clone();
        var inv = Identity.Elements;
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
            if (Math.Abs(a[p * 4 + c]) < 1e-15) throw new InvalidOperationException("The matrix is singular.");
            for (int k = 0; k < 4; k++)
            {
                (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]);
                (inv[c * 4 + k], inv[p * 4 + k]) = (inv[p * 4 + k], inv[c * 4 + k]);
            }
            var d = a[c * 4 + c];
            for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
            for (int r = 0; r < 4; r++)
            {
                if (r == c) continue;
                var f = a[r * 4 + c];
                for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
            }
        }
        return new Matrix3d(inv);
    }
    internal Point3d Apply(Point3d p)
    {
        var m = Elements;
        return new(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3], m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7], m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
    }
    internal Vector3d Apply(Vector3d v)
    {
        var m = Elements;
        return new(m[0] * v.X + m[1] * v.Y + m[2] * v.Z, m[4] * v.X + m[5] * v.Y + m[6] * v.Z, m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
    }
}

public class Curve3d
{
    public virtual double GetDistanceTo(Point3d p) => throw new NotSupportedException();
}

public class LineSegment3d(Point3d start, Point3d end) : Curve3d
{
    public Point3d StartPoint { get; } = start;
    public Point3d EndPoint { get; } = end;
    /// <summary>Distance to the bounded segment (clamped at its ends).</summary>
    public override double GetDistanceTo(Point3d p)
    {
        var d = EndPoint - StartPoint;
        var t = d.LengthSqrd == 0 ? 0 : Math.Clamp((p - StartPoint).DotProduct(d) / d.LengthSqrd, 0, 1);
        return p.DistanceTo(StartPoint + d * t);
    }
}

public class LineSegment2d(Point2d start, Point2d end)
{
    public Point2d StartPoint { get; } = start;
    public Point2d EndPoint { get; } = end;
    public double GetDistanceTo(Point2d p) =>
        new LineSegment3d(new(StartPoint.X, StartPoint.Y, 0), new(EndPoint.X, EndPoint.Y, 0)).GetDistanceTo(new(p.X, p.Y, 0));
}

public class Point3dCollection : IEnumerable<Point3d>
{
    internal readonly List<Point3d> Items = new();
    public Point3dCollection() { }
    public Point3dCollection(Point3d[] points) => Items.AddRange(points);
    public int Count => Items.Count;
    public Point3d this[int i] { get => Items[i]; set => Items[i] = value; }
    public int Add(Point3d p) { Items.Add(p); return Items.Count - 1; }
    public IEnumerator<Point3d> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
}

public class IntegerCollection : List<int>
{
}
