using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnP3dDataLinks;

namespace pidgen;

/// <summary>
/// The 3D side of the open project: its Piping part and data links, what kind a drawing is, and
/// points to and from JSON.
/// </summary>
internal static class Model
{
    /// <summary>[x, y, z] to a point; a missing z is 0.</summary>
    public static Point3d Pt(double[] a) => new(a[0], a[1], a.Length > 2 ? a[2] : 0);

    /// <summary>A point for a JSON reply, rounded like the readers round.</summary>
    public static double[] P(Point3d p) => new[] { R(p.X), R(p.Y), R(p.Z) };

    /// <summary>A direction for a JSON reply.</summary>
    public static double[] V(Vector3d v) => new[] { R(v.X), R(v.Y), R(v.Z) };

    /// <summary>The project's Piping part; its absence is how "no 3D project" shows up.</summary>
    public static PipingProject Piping() =>
        PlantApplication.ProjectPart("Piping") as PipingProject
        ?? throw new ApiException(PlantApplication.CurrentProject == null
            ? "No Plant 3D project is open. Open the project in Project Manager."
            : "The open project has no Piping (3D) part.");

    /// <summary>The Piping part's data links: rows of the parts in model drawings.</summary>
    public static DataLinksManager Dlm() => Piping().DataLinksManager;

    /// <summary>The 3D data links over the same rows, for adding piping objects.</summary>
    public static DataLinksManager3d Dlm3d() => DataLinksManager3d.Get3dManager(Dlm());

    public static bool IsModelDrawing(Database db) => Knows("Piping", db);

    public static bool IsPnIdDrawing(Database db) => Knows("PnId", db);

    /// <summary>"pid", "model" or "other"; a P&amp;ID wins, as in status.</summary>
    public static string Kind(Database db) => IsPnIdDrawing(db) ? "pid" : IsModelDrawing(db) ? "model" : "other";

    /// <summary>Whether the part's data links know the drawing (its drawing id is not -1).</summary>
    private static bool Knows(string part, Database db) =>
        db != null && PlantApplication.ProjectPart(part)?.DataLinksManager.GetDrawingId(db) is int id && id != -1;

    private static double R(double v) => Math.Round(v, 3);
}
