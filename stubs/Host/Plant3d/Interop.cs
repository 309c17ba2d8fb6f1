// Stand-in for the CAD host's API (not the real product): the P&ID/3D interop. It reads the P&ID part's drawings (their
// files, or the open document), rows and line groups, the 3D part's rows, and the project's class mapping file
// PIDTo3dClassMapping.xml, plain XML:
//   <PIDTo3dClassMapping>
//     <Class pid="Equipment">                                   a P&ID class (its subclasses use it too)
//       <To class="Equipment" subTypes="CentrifugalPump,VerticalVessel" />
//       <Property pid="Type" to="Type" />                       copied from the P&ID row to the 3D row
//     </Class>
//   </PIDTo3dClassMapping>
using System.Collections;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnIDObjects;
using Autodesk.ProcessPower.PnP3dObjects;

namespace Autodesk.ProcessPower.Interop;

/// <summary>A P&ID item as the interop reports it.</summary>
public class PnPInteropPIDDataItem
{
    public enum Type { Line, LineGroup, Equipment, Asset, InlineAsset, Other }

    public enum PositionOnLine { None, From, To, InLine, Branch1, Branch2 }

    internal PnPInteropPIDDataItem() { }

    public int RowId { get; internal set; }
    public string TagValue { get; internal set; } = "";
    public string ClassName { get; internal set; } = "";
    public string DisplayName { get; internal set; } = "";
    public string EquipTagValue { get; internal set; } = "";
    public string Spec { get; internal set; } = "";
    public string Size { get; internal set; } = "";
    public Type PartType { get; internal set; }
    public PositionOnLine Position { get; internal set; }
    /// <summary>Where the item sits along its line (vertex index plus fraction).</summary>
    public double ParamOnLine { get; internal set; }
    public double StartParam { get; internal set; }
    public double EndParam { get; internal set; }
    /// <summary>A nozzle's equipment row, an asset's line row, a line's group row.</summary>
    public int RelatedRowId { get; internal set; }
    public int PortsCount { get; internal set; }
    public int DwgId { get; internal set; }
}

public static class PnP3dInterop
{
    public static void GetPIDDrawingNames(StringCollection guids, StringCollection names)
    {
        foreach (var d in P3d.Part("PnId").GetPnPDrawingFiles())
        {
            guids.Add(d.DrawingGuid);
            names.Add(d.Name);
        }
    }

    public static IEnumerable GetAll3dSpecs() => P3d.Piping().GetSpecNames();

    public static DataLinksManager GetPIDLinksManager() => P3d.PidDlm();

    public static string GetPIDClassName(int row) => P3d.PidDlm().GetObjectClassname(row);

    /// <summary>The line groups of the drawing's lines.</summary>
    public static List<PnPInteropPIDDataItem> GetPIDLineGroups(string drawingGuid)
    {
        var dlm = P3d.PidDlm();
        return GetPIDLineList(drawingGuid).Select(l => l.RelatedRowId).Where(g => g > 0).Distinct()
            .Select(g => Item(dlm, g, PnPInteropPIDDataItem.Type.LineGroup)).ToList();
    }

    /// <summary>The drawing's line segments (pipe lines as Line, others as Other).</summary>
    public static List<PnPInteropPIDDataItem> GetPIDLineList(string drawingGuid)
    {
        var dlm = P3d.PidDlm();
        var (db, dwg) = PidDrawings.Open(drawingGuid);
        var list = new List<PnPInteropPIDDataItem>();
        foreach (var seg in PidDrawings.ModelSpace<LineSegment>(db))
        {
            int row = dlm.RowOf(seg.ObjectId);
            if (row <= 0) continue;
            var kind = dlm.GetPnPDatabase().Tables[dlm.GetObjectClassname(row)]?.IsKindOf("PipeLines") == true
                ? PnPInteropPIDDataItem.Type.Line : PnPInteropPIDDataItem.Type.Other;
            var it = Item(dlm, row, kind);
            it.DwgId = dwg;
            it.EndParam = Math.Max(0, seg.Vertices.Count - 1);
            it.PortsCount = 2;
            it.RelatedRowId = PidDrawings.Group(dlm, row);
            list.Add(it);
        }
        return list;
    }

    /// <summary>What is on the line: equipment (by its nozzle when it has one there), inline assets, other assets; at its
    /// ends (From/To), in it (InLine) or touching it elsewhere (Branch1). Off-page connectors and labels only when asked.</summary>
    public static PnPInteropPIDDataItem[] GetPIDLineSegmentAssets(int lineRow, bool includeLabels, bool includeOffPage)
    {
        var dlm = P3d.PidDlm();
        var link = dlm.FindAcPpObjectIds(lineRow).FirstOrDefault() ?? throw new ArgumentException("The row " + lineRow + " has no line segment.");
        var (db, dwg) = PidDrawings.Open(PidDrawings.Guid(dlm, link.DwgId));
        var seg = db.Find(link.dbHandle) as LineSegment ?? throw new ArgumentException("The row " + lineRow + " is not a line segment.");
        var v = seg.Vertices;
        var list = new List<PnPInteropPIDDataItem>();
        var on = PidDrawings.ModelSpace<Asset>(db).Where(a => a.Segments.Contains(seg.ObjectId)).ToList();
        foreach (var a in on)
        {
            if (a.Type == AssetType.OffPage && !includeOffPage || a.Type == AssetType.Label && !includeLabels) continue;
            // Equipment whose nozzle is on the line is reported through that nozzle.
            if (on.Any(n => n.Type == AssetType.Nozzle && n.NozzleOf == a.ObjectId)) continue;
            int row = dlm.RowOf(a.ObjectId);
            var it = Item(dlm, row, PnPInteropPIDDataItem.Type.Asset);
            it.DwgId = dwg;
            it.PortsCount = a.AttachmentPoints.Count;
            it.RelatedRowId = lineRow;
            it.ParamOnLine = PidDrawings.ParamOf(v, a.Position);
            it.EndParam = Math.Max(0, v.Count - 1);
            bool At(int i) => v.Count > 0 && a.AttachmentPoints.Cast<Point3d>().Any(p => p.DistanceTo(v[i]) < 0.01);
            it.Position = a.Type == AssetType.Inline ? PnPInteropPIDDataItem.PositionOnLine.InLine
                : At(0) ? PnPInteropPIDDataItem.PositionOnLine.From
                : At(v.Count - 1) ? PnPInteropPIDDataItem.PositionOnLine.To : PnPInteropPIDDataItem.PositionOnLine.Branch1;
            var equipment = a.Type == AssetType.Nozzle ? db.Find(a.NozzleOf.Handle.Value) as Asset
                : a.Type == AssetType.Symbol && row > 0 && dlm.GetPnPDatabase().Tables[it.ClassName]?.IsKindOf("Equipment") == true ? a : null;
            if (equipment != null)
            {
                it.PartType = PnPInteropPIDDataItem.Type.Equipment;
                int er = dlm.RowOf(equipment.ObjectId);
                it.EquipTagValue = er > 0 ? P3d.Tag(dlm, er) : "";
                if (equipment != a) it.RelatedRowId = er;
            }
            else if (a.Type == AssetType.Inline) it.PartType = PnPInteropPIDDataItem.Type.InlineAsset;
            else if (a.Type == AssetType.OffPage) it.PartType = PnPInteropPIDDataItem.Type.Other;
            list.Add(it);
        }
        return list.ToArray();
    }

    /// <summary>A P&ID size ("4\"", "1 1/2\"", "100mm", "4") as the 3D size of the project's units.</summary>
    public static string Get3dEquivalentSize(string pidSize)
    {
        var m = Regex.Match(pidSize ?? "", @"^\s*(?:(\d+(?:\.\d+)?)\s*)?(?:(\d+)/(\d+))?\s*(mm|in|"")?\s*$", RegexOptions.IgnoreCase);
        if (!m.Success || !m.Groups[1].Success && !m.Groups[2].Success) return "";
        double v = (m.Groups[1].Success ? double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0)
                   + (m.Groups[2].Success ? double.Parse(m.Groups[2].Value) / double.Parse(m.Groups[3].Value) : 0);
        string unit = m.Groups[4].Value.Equals("mm", StringComparison.OrdinalIgnoreCase) || !m.Groups[4].Success && !P3d.Imperial() ? "mm" : "in";
        var nd = new NominalDiameter(v, unit);
        return P3d.Imperial() ? new NominalDiameter(nd.Inches, "in").ToString() : new NominalDiameter(nd.Millimetres, "mm").ToString();
    }

    /// <summary>The 3D line group with the tag of the P&ID line's group, 0 when none.</summary>
    public static int Find3dLineGroup(int pidLineRow)
    {
        string tag = PnP3dInteropValidate.LineGroupTag(pidLineRow, false);
        if (string.IsNullOrEmpty(tag)) return 0;
        var dlm = P3d.PipingDlm();
        return P3d.Rows(dlm, "P3dLineGroup").FirstOrDefault(r => P3d.SameTag(P3d.Tag(dlm, r.Id), tag))?.Id ?? 0;
    }

    /// <summary>The 3D row with the tag (a nozzle of the equipment with equipTag when that is given), 0 when none.</summary>
    public static int FindTaggedItemIn3d(string tag, string equipTag)
    {
        var dlm = P3d.PipingDlm();
        if (string.IsNullOrEmpty(equipTag))
            return P3d.Rows(dlm, null).FirstOrDefault(r => P3d.SameTag(P3d.Tag(dlm, r.Id), tag))?.Id ?? 0;
        var rows = P3d.Rows(dlm, null);
        return P3d.Rows(dlm, "Nozzle").FirstOrDefault(n => P3d.SameTag(P3d.Tag(dlm, n.Id), tag) && n.Links.Any(l =>
            rows.Any(e => e.Links.Any(x => x.Dwg == l.Dwg && x.Handle == l.Handle && x.Sub == 0) && P3d.SameTag(P3d.Tag(dlm, e.Id), equipTag))))?.Id ?? 0;
    }

    /// <summary>The P&ID row with the tag (a nozzle of the equipment with equipTag when that is given), 0 when none.</summary>
    public static int FindTaggedItemInPID(string tag, string equipTag)
    {
        var dlm = P3d.PidDlm();
        var hits = P3d.Rows(dlm, null).Where(r => P3d.SameTag(P3d.Tag(dlm, r.Id), tag)).ToList();
        if (string.IsNullOrEmpty(equipTag)) return hits.FirstOrDefault()?.Id ?? 0;
        foreach (var r in hits)
            foreach (var l in r.Links)
            {
                var (db, _) = PidDrawings.Open(PidDrawings.Guid(dlm, l.Dwg));
                if (db.Find(l.Handle) is Asset { Type: AssetType.Nozzle } n && db.Find(n.NozzleOf.Handle.Value) is Asset eq
                    && dlm.RowOf(eq.ObjectId) is > 0 and var er && P3d.SameTag(P3d.Tag(dlm, er), equipTag))
                    return r.Id;
            }
        return 0;
    }

    /// <summary>True when the P&ID and 3D line group tag formats use the same fields; exact when the formats are equal.</summary>
    public static bool LineGroupTagFormatsMatch(ref bool exact)
    {
        string pid = P3d.PidDlm().GetPnPDatabase().TagFormatOf("PipeLineGroup")?.FormatString ?? "";
        string p3d = P3d.PipingDlm().GetPnPDatabase().TagFormatOf("P3dLineGroup")?.FormatString ?? "";
        exact = pid.Length > 0 && pid == p3d;
        static string Fields(string f) => string.Join(",", Regex.Matches(f, @"\[([^\]]+)\]").Select(m => m.Groups[1].Value.ToLowerInvariant()).Order());
        return pid.Length > 0 && Fields(pid) == Fields(p3d);
    }

    private static PnPInteropPIDDataItem Item(DataLinksManager dlm, int row, PnPInteropPIDDataItem.Type type)
    {
        if (row <= 0) return new PnPInteropPIDDataItem { PartType = type };
        string cls = dlm.GetObjectClassname(row);
        return new PnPInteropPIDDataItem
        {
            RowId = row, PartType = type, ClassName = cls, TagValue = P3d.Tag(dlm, row),
            DisplayName = dlm.GetPnPDatabase().Tables[cls]?.GetTableAttributeValue("DisplayName") ?? cls,
            Spec = dlm.Value(row, "Spec"), Size = dlm.Value(row, "Size"),
        };
    }
}

public static class PnP3dInteropValidate
{
    public static int LineGroupRowId(int lineRow, bool create) => PidDrawings.Group(P3d.PidDlm(), lineRow);

    public static string LineGroupTag(int lineRow, bool create) =>
        LineGroupRowId(lineRow, create) is > 0 and var g ? P3d.Tag(P3d.PidDlm(), g) : "";

    public static string Get3DTagByRowId(int row) => P3d.Tag(P3d.PipingDlm(), row);

    public static string GetPIDTagByRowId(int row) => P3d.Tag(P3d.PidDlm(), row);
}

/// <summary>The project's P&ID-to-3D class mapping.</summary>
public class PnP3dInteropMapping
{
    private sealed record Entry(string Pid, List<(string Class, List<string> SubTypes)> To, List<(string Pid, string To)> Props);

    private readonly string _file;
    private Dictionary<string, Entry> _map;

    private PnP3dInteropMapping(string file) => _file = file;

    /// <summary>The mapping of the open project, or null when it has no mapping file.</summary>
    public static PnP3dInteropMapping GetInteropMapping()
    {
        var folder = PlantApplication.CurrentProject?.ProjectFolderPath;
        var file = folder == null ? null : Path.Combine(folder, "PIDTo3dClassMapping.xml");
        return file != null && File.Exists(file) ? new PnP3dInteropMapping(file) : null;
    }

    public string GetMappingFile() => _file;
    public bool IsLoaded() => _map != null;

    public bool Load()
    {
        try
        {
            _map = XDocument.Load(_file).Root!.Elements("Class").Select(c => new Entry((string)c.Attribute("pid"),
                    c.Elements("To").Select(t => ((string)t.Attribute("class"), ((string)t.Attribute("subTypes") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList())).ToList(),
                    c.Elements("Property").Select(p => ((string)p.Attribute("pid"), (string)p.Attribute("to") ?? (string)p.Attribute("pid"))).ToList()))
                .ToDictionary(e => e.Pid, StringComparer.OrdinalIgnoreCase);
            return true;
        }
        catch (Exception e) when (e is IOException or System.Xml.XmlException or ArgumentException) { return false; }
    }

    /// <summary>The mapping of the P&ID class or of its nearest base class that has one.</summary>
    private Entry For(string pidClass)
    {
        if (!IsLoaded() && !Load()) throw new InvalidOperationException("The mapping file " + _file + " cannot be read.");
        var tables = P3d.PidDlm().GetPnPDatabase().Tables;
        for (string c = pidClass; !string.IsNullOrEmpty(c); c = tables[c]?.BaseTableName)
            if (_map.TryGetValue(c, out var e)) return e;
        return null;
    }

    public List<string> GetMapped3dClasses(string pidClass) => For(pidClass)?.To.Select(t => t.Class).ToList() ?? new();

    public List<string> GetFirstMapped3dClasses(string pidClass) => GetMapped3dClasses(pidClass).Take(1).ToList();

    public List<string> GetMapped3dSubTypes(string pidClass, string class3d) =>
        For(pidClass)?.To.Where(t => t.Class.Equals(class3d, StringComparison.OrdinalIgnoreCase)).SelectMany(t => t.SubTypes).ToList() ?? new();

    public void GetMappedProperties(string pidClass, StringCollection pidProperties, StringCollection properties3d)
    {
        foreach (var (pid, to) in For(pidClass)?.Props ?? new())
        {
            pidProperties.Add(pid);
            properties3d.Add(to);
        }
    }

    /// <summary>Copies the mapped, non-empty properties of the P&ID row onto the 3D row (over values it has only when overwrite); true when any took.</summary>
    public bool CopyPIDDataTo3d(int pidRow, int modelRow, bool overwrite)
    {
        var pid = P3d.PidDlm();
        var p3d = P3d.PipingDlm();
        var values = (For(pid.GetObjectClassname(pidRow))?.Props ?? new())
            .Select(p => (p.To, Value: pid.Value(pidRow, p.Pid)))
            .Where(p => p.Value.Length > 0 && (overwrite || p3d.Value(modelRow, p.To).Length == 0)).ToList();
        P3d.Set(p3d, modelRow, values.Select(p => new KeyValuePair<string, string>(p.To, p.Value)));
        return values.Any(p => p3d.Value(modelRow, p.To) == p.Value);
    }

    /// <summary>Copies the mapped properties of a P&ID line and of its line group onto a 3D line group row.</summary>
    public bool PushSegmentDataToLineGroup(int pidLineRow, int modelLineGroupRow)
    {
        int group = PidDrawings.Group(P3d.PidDlm(), pidLineRow);
        bool line = CopyPIDDataTo3d(pidLineRow, modelLineGroupRow, true);
        return (group > 0 && CopyPIDDataTo3d(group, modelLineGroupRow, true)) | line;
    }
}

/// <summary>The P&ID drawings as the interop reads them: the open document, else the drawing's file.</summary>
internal static class PidDrawings
{
    internal static (Database Db, int DwgId) Open(string guid)
    {
        var dlm = P3d.PidDlm();
        int dwg = dlm.GetDrawingId(guid);
        var d = P3d.Part("PnId").GetPnPDrawingFiles().FirstOrDefault(x => x.DrawingGuid == guid)
                ?? throw new ArgumentException("No P&ID drawing " + guid + ".");
        var db = dlm.GetDrawing(dwg);
        if (db == null)
        {
            db = new Database(false, true);
            db.ReadDwgFile(d.AbsoluteFileName, FileOpenMode.OpenForReadAndAllShare, true, "");
        }
        return (db, dwg);
    }

    internal static string Guid(DataLinksManager dlm, int dwgId) =>
        dlm.GetPnPDatabase().Drawings.FirstOrDefault(x => x.Id == dwgId)?.Guid ?? throw new ArgumentException("No drawing " + dwgId + ".");

    internal static IEnumerable<T> ModelSpace<T>(Database db) where T : Entity =>
        ((BlockTableRecord)db.Get(SymbolUtilityServices.GetBlockModelSpaceId(db))).Cast<ObjectId>().Select(db.Get).OfType<T>();

    /// <summary>The parameter of the point of the polyline nearest p: vertex index plus fraction.</summary>
    internal static double ParamOf(Point3dCollection v, Point3d p)
    {
        double best = double.MaxValue, param = 0;
        for (int i = 0; i + 1 < v.Count; i++)
        {
            var d = v[i + 1] - v[i];
            double t = d.LengthSqrd < 1e-12 ? 0 : Math.Clamp((p - v[i]).DotProduct(d) / d.LengthSqrd, 0, 1);
            double dist = (v[i] + d * t).DistanceTo(p);
            if (dist < best) (best, param) = (dist, i + t);
        }
        return param;
    }

    /// <summary>The line group row of a line row (its PnPGroupRow), 0 when none.</summary>
    internal static int Group(DataLinksManager dlm, int lineRow) => int.TryParse(dlm.Value(lineRow, "PnPGroupRow"), out var g) ? g : 0;
}
