// Stand-in for the CAD host's API (not the real product): placing assets and line segments, and connecting them.
using System.Collections.Specialized;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PnIDObjects;
using Autodesk.ProcessPower.Styles;

namespace Autodesk.ProcessPower.PnPCommonDbx;

public enum AssetContext { Start, End }

/// <summary>Places symbols in a drawing's model space, each with a data-link row of its style's class.
/// With insertInline, an inline symbol placed on a line segment is inserted into it.</summary>
public sealed class AssetAdder(Database db, bool insertInline) : IDisposable
{
    private bool _closed;

    /// <summary>Returns the new asset's row.</summary>
    public int Add(Point3d position, double rotation, string styleName, Scale3d scale)
    {
        ObjectDisposedException.ThrowIf(_closed, this);
        var style = PnIDStyleUtils.Find<SymbolStyle>(styleName) ?? throw new ArgumentException("Unknown symbol style '" + styleName + "'.");
        var dlm = Connector.Dlm();
        var xf = Matrix3d.Displacement(position.GetAsVector()) * Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin)
                 * Matrix3d.Scaling(scale.X, Point3d.Origin);
        var asset = new Asset
        {
            Type = style.AssetType,
            ClassName = style.ClassName,
            StyleName = style.Name,
            Position = position,
            XAxisAngle = rotation,
            AttachmentPoints = new(style.Ports.Select(p => p.TransformBy(xf)).ToArray()),
            Box = Connector.Extents(style, xf, position),
        };
        var id = db.AddToModelSpace(asset);
        var row = dlm.AddObjectRow(id, style.ClassName);
        if (insertInline && asset.Type == AssetType.Inline)
        {
            var host = Pid.ModelSpace<LineSegment>(db).Select(s => (s, d: s.DistanceTo(position))).Where(x => x.d <= 0.05)
                          .OrderBy(x => x.d).Select(x => x.s).FirstOrDefault();
            if (host != null) asset.Segments.Add(host.ObjectId);
        }
        return row;
    }

    public void Dispose() => _closed = true;
}

/// <summary>Draws line segments, each with a row of its style's class and (with createGroup) a new line group.</summary>
public sealed class LineSegmentAdder(Database db, bool createGroup) : IDisposable
{
    private bool _closed;

    /// <summary>Attach ends that meet an asset's port (or, for one without ports, its outline).</summary>
    public bool CreateConnections { get; set; }
    /// <summary>Where an end meets equipment without a port, add a nozzle there.</summary>
    public bool CreateNozzle { get; set; }
    public bool MergeGroups { get; set; }
    public bool MergeLines { get; set; }

    /// <summary>Returns the new segment's row.</summary>
    public int Add(Point3dCollection vertices, string styleName)
    {
        ObjectDisposedException.ThrowIf(_closed, this);
        if (MergeLines || MergeGroups) throw new NotImplementedException("The stand-in does not merge lines or line groups.");
        var style = PnIDStyleUtils.Find<LineStyle>(styleName) ?? throw new ArgumentException("Unknown line style '" + styleName + "'.");
        if (vertices.Count < 2) throw new ArgumentException("A line segment needs at least two vertices.");
        var dlm = Connector.Dlm();
        var seg = new LineSegment { ClassName = style.ClassName, StyleName = style.Name, Vertices = new(vertices.ToArray()) };
        var id = db.AddToModelSpace(seg);
        var row = dlm.AddObjectRow(id, style.ClassName);
        if (createGroup)
            dlm.SetValue(row, LineGroupManager.GroupKey, dlm.AddRow("PipeLineGroup", db).ToString());
        if (CreateConnections)
            foreach (var atStart in new[] { true, false })
            {
                var end = atStart ? seg.Vertices[0] : seg.Vertices[^1];
                var near = Pid.ModelSpace<Asset>(db).OrderBy(a => a.AttachmentPoints.Select(p => p.DistanceTo(end)).DefaultIfEmpty(double.MaxValue).Min());
                foreach (var a in near)
                    if (Connector.Meets(a, seg, atStart, out _) is { } at) { Connector.Attach(dlm, a, seg, atStart, at, CreateNozzle); break; }
            }
        return row;
    }

    public void Dispose() => _closed = true;
}

public static class LineUtil
{
    /// <summary>Connects the end of the line that meets the asset; throws when neither does.</summary>
    public static void ConnectLineWithAsset(ObjectId line, ObjectId asset)
    {
        var seg = line.Database.Get(line) as LineSegment ?? throw new ArgumentException("Not a line segment.", nameof(line));
        var a = asset.Database.Get(asset) as Asset ?? throw new ArgumentException("Not an asset.", nameof(asset));
        if (a.Segments.Contains(line)) return;
        string? why = null;
        foreach (var atStart in new[] { true, false })
            if (Connector.Meets(a, seg, atStart, out var w) is { } at) { Connector.Attach(Connector.Dlm(), a, seg, atStart, at, false); return; }
            else why ??= w;
        throw new InvalidOperationException(why ?? "Neither end of the line meets the asset.");
    }
}

internal static class Connector
{
    internal static DataLinksManager Dlm() => Pid.Dlm() ?? throw new InvalidOperationException("No project with a P&ID part is open.");

    /// <summary>The extents of the style's block geometry placed by xf; a point box at the position when it has none.</summary>
    internal static Extents3d Extents(SymbolStyle style, Matrix3d xf, Point3d position)
    {
        var e = new Extents3d();
        if (!style.BlockTableRecord.IsNull && style.Database.Get(style.BlockTableRecord) is BlockTableRecord btr)
            foreach (ObjectId id in btr)
            {
                var pts = style.Database.Get(id) switch
                {
                    Line l => [l.StartPoint, l.EndPoint],
                    Polyline p => Enumerable.Range(0, p.NumberOfVertices).Select(p.GetPoint3dAt).Concat(p.Samples(64)),
                    Curve c => c.Samples(64),
                    _ => [],
                };
                foreach (var p in pts) e.AddPoint(p.TransformBy(xf));
            }
        foreach (var p in style.Ports) e.AddPoint(p.TransformBy(xf));
        if (!e.IsSet) e.AddPoint(position);
        return e;
    }

    /// <summary>Where the segment's end meets the asset: at a port, or on the outline of an asset without ports.
    /// A line meets an off-page connector only at a port and along its arrow.</summary>
    internal static Point3d? Meets(Asset a, LineSegment seg, bool atStart, out string? why)
    {
        why = null;
        var v = seg.Vertices;
        Point3d end = atStart ? v[0] : v[^1], next = atStart ? v[1] : v[^2];
        var port = a.AttachmentPoints.Where(p => p.DistanceTo(end) <= Pid.Tol).Cast<Point3d?>().FirstOrDefault();
        if (a.Type == AssetType.OffPage)
        {
            if (port == null) { why = "the line end is not at an end of the off-page connector"; return null; }
            var axis = new Vector3d(Math.Cos(a.XAxisAngle), Math.Sin(a.XAxisAngle), 0);
            if (!(next - end).IsParallelTo(axis)) { why = "the line must leave the off-page connector along its arrow"; return null; }
            return port;
        }
        if (port != null) return port;
        if (a.AttachmentPoints.Count == 0 && a.Box.IsSet)
        {
            var (lo, hi) = (a.Box.MinPoint, a.Box.MaxPoint);
            bool inX = end.X >= lo.X - Pid.Tol && end.X <= hi.X + Pid.Tol, inY = end.Y >= lo.Y - Pid.Tol && end.Y <= hi.Y + Pid.Tol;
            bool onX = Math.Abs(end.X - lo.X) <= Pid.Tol || Math.Abs(end.X - hi.X) <= Pid.Tol;
            bool onY = Math.Abs(end.Y - lo.Y) <= Pid.Tol || Math.Abs(end.Y - hi.Y) <= Pid.Tol;
            if (inX && inY && (onX || onY)) return end;
        }
        why = "the line end is not at a port of the asset";
        return null;
    }

    /// <summary>Records the connection on the asset, and the asset's tag as the segment's From or To.</summary>
    internal static void Attach(DataLinksManager dlm, Asset a, LineSegment seg, bool atStart, Point3d at, bool nozzle)
    {
        if (!a.Segments.Contains(seg.ObjectId)) a.Segments.Add(seg.ObjectId);
        if (nozzle && a.Type == AssetType.Symbol && a.AttachmentPoints.Count == 0)
        {
            var n = new Asset
            {
                Type = AssetType.Nozzle, ClassName = "Nozzle", Position = at, NozzleOf = a.ObjectId,
                AttachmentPoints = new([at]), Box = new Extents3d(at - new Vector3d(0.05, 0.05, 0), at + new Vector3d(0.05, 0.05, 0)),
                Segments = [seg.ObjectId],
            };
            dlm.AddObjectRow(a.Database.AddToModelSpace(n), "Nozzle");
        }
        var tag = a.TagValue;
        var key = atStart ? "From" : "To";
        if (a.Type != AssetType.OffPage && tag != "" && HasColumn(dlm, seg.ClassName, key))
            dlm.SetProperties(dlm.FindAcPpRowId(seg.ObjectId), new StringCollection { key }, new StringCollection { tag });
    }

    private static bool HasColumn(DataLinksManager dlm, string cls, string name) =>
        dlm.GetPnPDatabase().Tables[cls]?.AllColumns.Contains(name) == true;
}
