// Stand-in for the CAD host's API (not the real product): P&ID assets (symbols) and line segments.
using System.Collections.Specialized;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PlantInstance;

namespace Autodesk.ProcessPower.PnIDObjects;

public enum AssetType
{
    /// <summary>Equipment and instruments.</summary>
    Symbol,
    Inline,
    Nozzle,
    Label,
    OffPage,
    OPC = OffPage,
}

/// <summary>A placed symbol: position, angle and scale, with its ports and extents taken from its style.</summary>
public class Asset : Entity
{
    public AssetType Type { get; internal set; }
    public string ClassName { get; internal set; } = "";
    internal string StyleName { get; set; } = "";
    public ObjectId StyleId => PnIDStyleUtils.GetStyleIdFromName(StyleName, true);
    public string TagValue => Pid.Tag(this);
    public Point3d Position { get; internal set; }
    /// <summary>Radians.</summary>
    public double XAxisAngle { get; internal set; }
    public Point3dCollection AttachmentPoints { get; internal set; } = new();
    internal Extents3d Box { get; set; }
    /// <summary>The segments connected to the asset or running through it.</summary>
    internal List<ObjectId> Segments { get; set; } = new();
    /// <summary>A nozzle's equipment.</summary>
    internal ObjectId NozzleOf { get; set; }

    public IEnumerable<ObjectId> LineSegmentIds => Segments.Where(s => !s.IsErased).ToList();

    public override Extents3d GeometricExtents => Box.IsSet ? Box : base.GeometricExtents;

    public override void TransformBy(Matrix3d m)
    {
        var x = new Vector3d(Math.Cos(XAxisAngle), Math.Sin(XAxisAngle), 0).TransformBy(m);
        XAxisAngle = Math.Atan2(x.Y, x.X);
        Position = Position.TransformBy(m);
        AttachmentPoints = new(AttachmentPoints.Select(p => p.TransformBy(m)).ToArray());
        var box = Box;
        box.TransformBy(m);
        Box = box;
        foreach (var n in Nozzles()) n.TransformBy(m);
    }

    internal override void OnErased()
    {
        Pid.EraseAnnotationsOf(this);
        foreach (var n in Nozzles()) n.Erase();
    }

    /// <summary>The nozzles added on this equipment: they move and go with it.</summary>
    private List<Asset> Nozzles() =>
        ObjectId.IsNull ? [] : Database.Objects.OfType<Asset>().Where(a => a.Type == AssetType.Nozzle && a.NozzleOf == ObjectId).ToList();
}

/// <summary>A run of pipe through its vertices; its line group is a row of its own in the data links.</summary>
public class LineSegment : Entity
{
    public string ClassName { get; internal set; } = "";
    internal string StyleName { get; set; } = "";
    public ObjectId StyleID => PnIDStyleUtils.GetStyleIdFromName(StyleName, true);
    public string TagValue => Pid.Tag(this);
    public Point3dCollection Vertices { get; internal set; } = new();

    /// <summary>The labels tied to this segment.</summary>
    public IEnumerable<ObjectId> Annotations => Pid.AnnotationsOf(this).Select(a => a.ObjectId).ToList();

    public override Extents3d GeometricExtents => Extents3d.Of(Vertices);

    public override void TransformBy(Matrix3d m) => Vertices = new(Vertices.Select(p => p.TransformBy(m)).ToArray());

    internal override void OnErased()
    {
        Pid.EraseAnnotationsOf(this);
        // What sits in the pipe goes with it.
        foreach (var a in Database.Objects.OfType<Asset>().Where(a => a.Type == AssetType.Inline && a.Segments.Contains(ObjectId)).ToList())
            a.Erase();
    }

    internal double DistanceTo(Point3d p) =>
        Enumerable.Range(0, Math.Max(0, Vertices.Count - 1))
            .Select(i => new LineSegment3d(Vertices[i], Vertices[i + 1]).GetDistanceTo(p)).DefaultIfEmpty(double.MaxValue).Min();
}

/// <summary>Shared plumbing of the P&ID objects.</summary>
internal static class Pid
{
    internal const double Tol = 0.01;

    /// <summary>The data links of the project's P&ID part, or null without one.</summary>
    internal static DataLinksManager? Dlm() => PlantApplication.ProjectPart("PnId")?.DataLinksManager;

    /// <summary>The tag the data links compute for the object's row; empty when it has none.</summary>
    internal static string Tag(Entity e)
    {
        var dlm = Dlm();
        if (dlm == null || e.ObjectId.IsNull) return "";
        try { return dlm.GetProperties(dlm.FindAcPpRowId(e.ObjectId), new StringCollection { "Tag" }, true)[0] ?? ""; }
        catch { return ""; }
    }

    internal static IEnumerable<PnIDAnnotation> AnnotationsOf(Entity e) =>
        e.ObjectId.IsNull ? [] : e.Database.Objects.OfType<PnIDAnnotation>().Where(a => a.Target == e.ObjectId);

    internal static void EraseAnnotationsOf(Entity e)
    {
        foreach (var a in AnnotationsOf(e).ToList()) a.Erase();
    }

    internal static IEnumerable<T> ModelSpace<T>(Database db) where T : Entity =>
        ((BlockTableRecord)db.Get(SymbolUtilityServices.GetBlockModelSpaceId(db))).Cast<ObjectId>().Select(db.Get).OfType<T>();
}
