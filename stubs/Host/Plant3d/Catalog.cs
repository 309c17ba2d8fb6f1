// Stand-in for the CAD host's API (not the real product): the spec manager over the project's spec files (plain JSON,
// see SpecData below), nominal sizes, catalogue ports and the symbols (static ports) of fittings.
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;

namespace Autodesk.ProcessPower.PartsRepository;

/// <summary>A nominal size in inches ("in") or millimetres ("mm").</summary>
public class NominalDiameter
{
    public NominalDiameter(double value, string units)
    {
        Value = value;
        Units = units ?? "";
    }

    public double Value { get; }
    public string Units { get; }

    private static readonly (double In, double Mm)[] Dn = [(0.5, 15), (0.75, 20), (1, 25), (1.25, 32), (1.5, 40), (2, 50), (2.5, 65), (3, 80), (4, 100), (6, 150), (8, 200), (10, 250), (12, 300)];

    /// <summary>The size in inches: millimetre sizes by the DN table (else /25.4).</summary>
    internal double Inches => !Units.StartsWith("m", StringComparison.OrdinalIgnoreCase) ? Value
        : Dn.Where(d => d.Mm == Value).Select(d => d.In).DefaultIfEmpty(Value / 25.4).First();

    /// <summary>The size in millimetres: inch sizes by the DN table (else *25.4).</summary>
    internal double Millimetres => Units.StartsWith("m", StringComparison.OrdinalIgnoreCase) ? Value
        : Dn.Where(d => d.In == Value).Select(d => d.Mm).DefaultIfEmpty(Value * 25.4).First();

    internal bool Same(NominalDiameter o) => o != null && Math.Abs(Inches - o.Inches) < 1e-6;

    public override string ToString() => P3d.Text(Value) + (Units.StartsWith("m", StringComparison.OrdinalIgnoreCase) ? "mm" : "\"");
}

/// <summary>A port of a catalogue record: its end condition, size and properties (and, for fittings, its place on the symbol).</summary>
public class SpecPort
{
    internal string Name { get; set; } = "";
    public string EndCondition { get; internal set; } = "";
    public NominalDiameter NominalDiameter { get; internal set; }
    internal Dictionary<string, string> Props { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    internal Point3d? At { get; set; }
    internal Vector3d Dir { get; set; }
    internal double Engagement { get; set; }

    public IEnumerable<string> PropNames => Props.Keys.ToList();
    public object PropValue(string name) => Props.TryGetValue(name, out var v) ? v : null;
}

/// <summary>A catalogue record picked for use.</summary>
public class SpecPart : PartSizeProperties
{
    public SpecPart(PartSizeProperties part, bool readOnly) : base(part) { }
}

/// <summary>Reads the records a selection found, one at a time.</summary>
public class SpecPartReader : IDisposable
{
    private readonly List<PartSizeProperties> _parts;
    private int _at = -1;

    internal SpecPartReader(IEnumerable<PartSizeProperties> parts) => _parts = parts.ToList();

    public PartSizeProperties Current => _at >= 0 && _at < _parts.Count ? _parts[_at] : null;
    public bool Next() => ++_at < _parts.Count;
    public void Dispose() { }
}

/// <summary>The specs of the open project: loaded from their files, then queried by part type and size.</summary>
public class SpecManager
{
    private static readonly SpecManager One = new();
    private readonly Dictionary<string, SpecData> _loaded = new(StringComparer.OrdinalIgnoreCase);

    public static SpecManager GetSpecManager() => One;

    /// <summary>Loads a spec by its name in the project or by its file; false when there is no such spec or the file is unreadable.</summary>
    public bool LoadSpec(string nameOrFile)
    {
        string file = File.Exists(nameOrFile) ? nameOrFile : SpecData.FileOf(nameOrFile);
        if (file == null || !File.Exists(file)) return false;
        try { _loaded[Path.GetFileNameWithoutExtension(file)] = SpecData.Read(file); return true; }
        catch (Exception) { return false; }
    }

    /// <summary>A spec's data, (re)loaded when its file in the open project differs from the loaded one.</summary>
    internal SpecData Data(string spec)
    {
        var file = SpecData.FileOf(spec);
        if (!_loaded.TryGetValue(spec ?? "", out var d) || file != null && !d.IsFrom(file))
            if (!LoadSpec(spec)) throw new ArgumentException("The spec '" + spec + "' is not in the project or cannot be read.");
        return _loaded[spec];
    }

    public string[] GetAvailablePartTypes(string spec) => Data(spec).Parts.Select(p => p.Type).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public Specification.PipePartSpecification GetRepository(string spec) => new(Data(spec));

    public SpecPartReader SelectParts(string spec, string partType) =>
        new(Data(spec).Parts.Where(p => p.Type.Equals(partType, StringComparison.OrdinalIgnoreCase)));

    public SpecPartReader SelectParts(string spec, string partType, NominalDiameter nd) =>
        new(Data(spec).Parts.Where(p => p.Type.Equals(partType, StringComparison.OrdinalIgnoreCase) && p.NominalDiameter.Same(nd)));

    /// <summary>A record by spec and part id, or null.</summary>
    internal static PartSizeProperties Find(string spec, string partId)
    {
        if (string.IsNullOrEmpty(spec) || string.IsNullOrEmpty(partId)) return null;
        try { return One.Data(spec).Parts.FirstOrDefault(p => p.PartId == partId); }
        catch (ArgumentException) { return null; }
    }
}

/// <summary>Symbols of fittings: the static ports and box of a catalogue record, kept once per drawing.</summary>
public class ContentManager
{
    private static readonly ContentManager One = new();

    public static ContentManager GetContentManager() => One;

    /// <summary>The record's symbol in the drawing (made on first use); Null for records without placed ports (pipes).</summary>
    public ObjectId GetSymbol(PartSizeProperties part, Database db)
    {
        if (part.Ports.Count == 0 || part.Ports.Any(p => p.At == null)) return ObjectId.Null;
        string key = part.Spec + "/" + part.PartId;
        var found = db.Objects.OfType<PartSymbol>().FirstOrDefault(s => s.Key == key);
        if (found != null) return found.ObjectId;
        var r = new Vector3d(part.Od / 2, part.Od / 2, part.Od / 2);
        var box = new Extents3d();
        foreach (var p in part.Ports) box.AddExtents(new Extents3d(p.At.Value - r, p.At.Value + r));
        return db.Add(new PartSymbol
        {
            Key = key,
            Box = box,
            Ports = part.Ports.Select(p => new PortDef
            {
                Name = p.Name, At = p.At.Value, Dir = p.Dir, EndType = p.EndCondition,
                Size = p.NominalDiameter.Value, Units = p.NominalDiameter.Units, Engagement = p.Engagement,
            }).ToList(),
        });
    }
}

/// <summary>
/// A spec file of the project (Spec Sheets/&lt;name&gt;.pspx), plain JSON:
///   { "description": "...", "units": "in", "domain": "Piping", "types": { "Elbow": "Elbows", ... },
///     "parts": [ { "key": "ELL90", "type": "Elbow", "name": "...", "desc": "ELL 90 LR, {size}", "definition": "D={od},A=90",
///                  "props": { "PathAngle": "90" },
///                  "ports": [ { "name": "S1", "end": "BV", "at": ["L", 0, 0], "dir": [1, 0, 0], "props": {} }, ... ],
///                  "sizes": [ { "nd": 4, "od": 4.5, "L": 6 }, ... ] } ] }
/// Each size of a part is one record; "{name}" in texts and names in "at" are that size's values, "{size}" its nominal size.
/// </summary>
internal sealed class SpecData
{
    public string Description = "";
    public string Units = "in";
    public string Domain = "Piping";
    public Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase);
    [System.Text.Json.Serialization.JsonPropertyName("parts")] public List<PartEntry> Entries { get; set; } = new();

    [System.Text.Json.Serialization.JsonIgnore] internal List<PartSizeProperties> Parts = new();
    [System.Text.Json.Serialization.JsonIgnore] internal string File = "";
    [System.Text.Json.Serialization.JsonIgnore] internal DateTime Stamp;

    internal sealed class PartEntry
    {
        public string Key = "", Type = "", Name = "", Desc = "", Definition = "";
        public Dictionary<string, string> Props = new();
        public List<PortEntry> Ports = new();
        public List<Dictionary<string, double>> Sizes = new();
    }

    internal sealed class PortEntry
    {
        public string Name = "", End = "";
        public double Engagement;
        public JsonElement[] At, Dir;
        public Dictionary<string, string> Props = new();
    }

    /// <summary>The spec's file in the open project, or null.</summary>
    internal static string FileOf(string spec)
    {
        try { return string.IsNullOrEmpty(spec) ? null : P3d.Piping().GetSpecFileName(spec); }
        catch (InvalidOperationException) { return null; }
    }

    internal bool IsFrom(string file) =>
        string.Equals(Path.GetFullPath(file), File, StringComparison.OrdinalIgnoreCase) && System.IO.File.GetLastWriteTimeUtc(file) == Stamp;

    internal static SpecData Read(string file)
    {
        var d = JsonSerializer.Deserialize<SpecData>(System.IO.File.ReadAllText(file), P3d.Json)!;
        d.File = Path.GetFullPath(file);
        d.Stamp = System.IO.File.GetLastWriteTimeUtc(file);
        string spec = Path.GetFileNameWithoutExtension(file);
        foreach (var e in d.Entries)
            foreach (var size in e.Sizes)
            {
                var nd = new NominalDiameter(size["nd"], d.Units);
                string Sub(string s) => size.Aggregate(s.Replace("{size}", nd.ToString()), (t, kv) => t.Replace("{" + kv.Key + "}", P3d.Text(kv.Value)));
                var props = e.Props.ToDictionary(kv => kv.Key, kv => Sub(kv.Value), StringComparer.OrdinalIgnoreCase);
                props["PartSizeLongDesc"] = Sub(e.Desc);
                size.TryGetValue("od", out var od);
                d.Parts.Add(new PartSizeProperties
                {
                    Type = e.Type, Name = e.Name, Spec = spec, PartId = e.Key + "-" + P3d.Text(nd.Value), NominalDiameter = nd,
                    Definition = Sub(e.Definition), LinearUnit = d.Units, Domain = d.Domain, Od = od, Props = props,
                    Ports = e.Ports.Select(p =>
                    {
                        var pp = p.Props.ToDictionary(kv => kv.Key, kv => Sub(kv.Value), StringComparer.OrdinalIgnoreCase);
                        pp["EndType"] = p.End;
                        if (od > 0) pp["MatchingPipeOd"] = P3d.Text(od);
                        if (props.TryGetValue("PressureClass", out var pc)) pp.TryAdd("PressureClass", pc);
                        return new SpecPort
                        {
                            Name = p.Name, EndCondition = p.End, NominalDiameter = nd, Props = pp, Engagement = p.Engagement,
                            At = p.At == null ? null : P3d.Point(p.At, size), Dir = p.Dir == null ? default : P3d.Vector(p.Dir, size),
                        };
                    }).ToList(),
                });
            }
        return d;
    }
}
