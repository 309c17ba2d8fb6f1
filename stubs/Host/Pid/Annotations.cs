// Stand-in for the CAD host's API (not the real product): P&ID labels and the lookup of styles by name.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.Styles;

namespace Autodesk.ProcessPower.PnIDObjects;

/// <summary>A label tied to an asset or a line segment: it shows the target's tag, centred on its position.</summary>
public class PnIDAnnotation : Entity
{
    public PnIDAnnotation() { }

    internal Point3d Position { get; set; }
    internal string StyleName { get; set; } = "";
    internal double TextHeight { get; set; } = 0.16;
    internal ObjectId Target { get; set; }

    /// <summary>Adds the label to the target's drawing.</summary>
    public void Create(Point3d at, ObjectId styleId, ObjectId target)
    {
        if (!ObjectId.IsNull) throw new InvalidOperationException("The annotation was already created.");
        if (styleId.IsNull || styleId.Database.Get(styleId) is not AnnotationStyle style)
            throw new ArgumentException("Not an annotation style.", nameof(styleId));
        if (target.IsNull || target.IsErased || target.Database.Get(target) is not (Asset or LineSegment))
            throw new ArgumentException("A label needs an asset or a line segment to tie to.", nameof(target));
        Position = at;
        StyleName = style.Name;
        TextHeight = style.TextHeight;
        Target = target;
        target.Database.AddToModelSpace(this);
    }

    internal string Text => Target.IsNull || Target.IsErased ? "" : Target.Database.Get(Target) switch
    {
        Asset a => a.TagValue,
        LineSegment s => s.TagValue,
        _ => "",
    };

    public override Extents3d GeometricExtents
    {
        get
        {
            var half = new Vector3d(Math.Max(1, Text.Length) * TextHeight * 0.4, TextHeight / 2, 0);
            return new Extents3d(Position - half, Position + half);
        }
    }

    public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
}

public static class PnIDAnnotationUtils
{
    public static bool IsPnIDAnnotation(ObjectId id)
    {
        if (id.IsNull || id.IsErased) return false;
        var o = id.Database.Get(id);
        return o is PnIDAnnotation || o is Asset { Type: AssetType.Label };
    }
}

/// <summary>Styles by name and name by style, from the open project's projSymbolStyle.dwg (read once per file version).</summary>
public static class PnIDStyleUtils
{
    private static (string path, DateTime stamp, Database db)? _library;

    internal static Database? Library()
    {
        var folder = PlantApplication.CurrentProject?.ProjectFolderPath;
        if (folder == null) return null;
        var path = Path.Combine(folder, "projSymbolStyle.dwg");
        if (!File.Exists(path)) return null;
        var stamp = File.GetLastWriteTimeUtc(path);
        if (_library is { } l && l.path == path && l.stamp == stamp) return l.db;
        var db = new Database(false, true);
        db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
        _library = (path, stamp, db);
        return db;
    }

    internal static T? Find<T>(string? name) where T : Style =>
        name == null ? null : Library()?.Objects.OfType<T>().FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>ObjectId.Null when the project has no style of that name.</summary>
    public static ObjectId GetStyleIdFromName(string name, bool ignoreCase)
    {
        var s = Find<Style>(name);
        return s != null && (ignoreCase || s.Name == name) ? s.ObjectId : ObjectId.Null;
    }

    public static string GetStyleNameFromId(ObjectId id) =>
        !id.IsNull && id.Database.Get(id) is Style s ? s.Name : throw new ArgumentException("Not a style.", nameof(id));
}
