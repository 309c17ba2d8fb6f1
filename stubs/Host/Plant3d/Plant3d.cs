// Stand-in for the CAD host's API (not the real product): shared plumbing of the 3D stand-in (project parts, end types,
// tag formats, expressions of the catalogue and package files).
using System.Collections.Specialized;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;

namespace Autodesk.ProcessPower.PnP3dObjects;

internal static class P3d
{
    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, IncludeFields = true };

    internal static Project Part(string name) =>
        PlantApplication.ProjectPart(name) ?? throw new InvalidOperationException("The open project has no " + name + " part.");

    internal static PipingProject Piping() => (PipingProject)Part("Piping");
    internal static DataLinksManager PipingDlm() => Piping().DataLinksManager;
    internal static DataLinksManager PidDlm() => Part("PnId").DataLinksManager;
    internal static bool Imperial() => Piping().ProjectUnitsType != UnitsType.Metric;
    internal static string LengthUnit() => Imperial() ? "in" : "mm";

    /// <summary>Inches or millimetres to the other; other unit texts are taken as the project's.</summary>
    internal static double UnitFactor(string from, string to)
    {
        static bool Mm(string u) => u != null && u.StartsWith("m", StringComparison.OrdinalIgnoreCase);
        return Mm(from) == Mm(to) ? 1 : Mm(from) ? 1 / 25.4 : 25.4;
    }

    /// <summary>Flanged ends (FL..., LUG, WF) mate with flanged ends, all others (plain, bevel, weld) with each other.</summary>
    internal static bool Flanged(string end) =>
        end != null && (end.StartsWith("FL", StringComparison.OrdinalIgnoreCase) || end.Equals("LUG", StringComparison.OrdinalIgnoreCase)
                        || end.Equals("WF", StringComparison.OrdinalIgnoreCase));

    internal static bool Mate(string a, string b) => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && Flanged(a) == Flanged(b);

    /// <summary>The rows of a part's database whose class is (or derives from) the class; all rows for null.</summary>
    internal static List<RowData> Rows(DataLinksManager dlm, string className)
    {
        var db = dlm.GetPnPDatabase();
        db.Sync();
        return db.Rows.Values.Where(r => className == null || db.Tables[r.Class]?.IsKindOf(className) == true).ToList();
    }

    internal static string Tag(DataLinksManager dlm, int row) => dlm.Value(row, "Tag");

    internal static bool SameTag(string a, string b) =>
        !string.IsNullOrEmpty(a) && string.Equals(a.TrimEnd('?'), b?.TrimEnd('?'), StringComparison.OrdinalIgnoreCase);

    /// <summary>The values of a tag format's [Field]s read back from a tag, or null when the tag does not fit the format.</summary>
    internal static Dictionary<string, string> TagFields(string format, string tag)
    {
        var names = new List<string>();
        var pattern = "^" + string.Concat(Regex.Split(format, @"(\[[^\]]+\])").Select(s =>
        {
            if (!s.StartsWith('[')) return Regex.Escape(s);
            names.Add(s[1..^1]);
            return "(.+?)";
        })) + "$";
        var m = Regex.Match(tag ?? "", pattern);
        return m.Success ? names.Select((n, i) => (n, v: m.Groups[i + 1].Value)).ToDictionary(x => x.n, x => x.v) : null;
    }

    internal static void Set(DataLinksManager dlm, int row, IEnumerable<KeyValuePair<string, string>> values)
    {
        var names = new StringCollection();
        var vals = new StringCollection();
        foreach (var (k, v) in values) { names.Add(k); vals.Add(v ?? ""); }
        dlm.SetProperties(row, names, vals);
    }

    /// <summary>A number of a catalogue or package file: a JSON number, or an expression over named values ("L/2", "H+D/2").</summary>
    internal static double Eval(JsonElement e, IReadOnlyDictionary<string, double> vars)
    {
        if (e.ValueKind == JsonValueKind.Number) return e.GetDouble();
        var text = Regex.Replace(e.GetString() ?? "0", @"[A-Za-z_]\w*", m =>
            vars.TryGetValue(m.Value, out var v) ? v.ToString("R", CultureInfo.InvariantCulture)
            : throw new FormatException("Unknown name '" + m.Value + "' in '" + e.GetString() + "'."));
        return Convert.ToDouble(new System.Data.DataTable().Compute(text, null), CultureInfo.InvariantCulture);
    }

    internal static Point3d Point(JsonElement[] a, IReadOnlyDictionary<string, double> vars) =>
        a == null ? Point3d.Origin : new(Eval(a[0], vars), Eval(a[1], vars), Eval(a[2], vars));

    internal static Vector3d Vector(JsonElement[] a, IReadOnlyDictionary<string, double> vars) =>
        (Point(a, vars) - Point3d.Origin).GetNormal();

    internal static string Text(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
