// Stand-in for the CAD host's API (not the real product): equipment types read from package (.peqx) and template (.peqs)
// files, and equipment entities built from them.
//
// Both files are plain JSON (a template also names its "package" and "name"):
//   { "type": "Pump", "subType": "Centrifugal Pump", "partType": "Equipment", "partSubType": "CentrifugalPump",
//     "class": "Equipment", "lengthUnit": "in",
//     "parameters": [ { "name": "L", "displayName": "Base length", "value": 48 }, ... ],
//     "categories": [ { "name": "Motor", "displayName": "Motor", "parameters": [ ... ] } ],
//     "partProperties": [ { "name": "Manufacturer", "displayName": "Manufacturer", "value": "" } ],
//     "bodyMin": ["-L/2", "-W/2", 0], "bodyMax": ["L/2", "W/2", "H"],
//     "nozzles": [ { "portIndex": 1, "portName": "S10001", "nozzleTag": "N-1", "size": 4, "nozzleEndType": "FL",
//                    "pressureClass": "150", "locationIndex": 1, "partSubType": "Suction", "at": ["-L/2", 0, "H"], "dir": [-1, 0, 0] } ] }
// Positions are expressions over the parameters (of the type and its categories), in the type's length unit.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.PnP3dParts;
using Autodesk.ProcessPower.PnP3dPartsRepository;
using Autodesk.ProcessPower.PnP3dProjectParts;

namespace Autodesk.ProcessPower.PnP3dEquipment;

public class NozzleInfo
{
    [JsonInclude] public int PortIndex { get; internal set; }
    [JsonInclude] public string PortName { get; internal set; } = "";
    [JsonInclude] public string NozzleTag { get; internal set; } = "";
    [JsonInclude] public string NozzleEndType { get; internal set; }
    [JsonInclude] public string EndType { get; internal set; }
    [JsonInclude] public int LocationIndex { get; internal set; }
    [JsonInclude] public string PartSubType { get; internal set; } = "";
    [JsonInclude] internal double Size { get; set; }
    [JsonInclude] internal string PressureClass { get; set; } = "";
    [JsonInclude] internal JsonElement[] At { get; set; }
    [JsonInclude] internal JsonElement[] Dir { get; set; }
    [JsonInclude] internal string Units { get; set; } = "in";

    public NominalDiameter NozzleSize => new(Size, Units);
}

public class CategoryInfo
{
    [JsonInclude] public string Name { get; internal set; } = "";
    [JsonInclude] public string DisplayName { get; internal set; } = "";
    [JsonInclude] public List<EquipmentParameter> Parameters { get; internal set; } = new();

    /// <summary>Sets a parameter of the category from its text (invariant culture).</summary>
    public void SetParameter(string name, string invariantValue)
    {
        var p = Parameters.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("The category " + Name + " has no parameter " + name + ".");
        p.Value = double.Parse(invariantValue, CultureInfo.InvariantCulture);
    }
}

public class EquipmentType
{
    [JsonInclude] public string Type { get; internal set; } = "";
    [JsonInclude] public string SubType { get; internal set; } = "";
    [JsonInclude] public string PartType { get; internal set; } = "";
    [JsonInclude] public string PartSubType { get; internal set; } = "";
    [JsonInclude] public string LengthUnit { get; internal set; } = "in";
    [JsonIgnore] public string PackageFileName { get; internal set; } = "";
    [JsonInclude] public List<EquipmentParameter> Parameters { get; internal set; } = new();
    [JsonInclude] public List<CategoryInfo> Categories { get; internal set; } = new();
    [JsonInclude] public List<NozzleInfo> Nozzles { get; internal set; } = new();
    [JsonInclude] public List<PartProperty> PartProperties { get; internal set; } = new();
    [JsonInclude] internal string Class { get; set; } = "Equipment";
    [JsonInclude] internal string Package { get; set; } = "";
    [JsonInclude] internal string Name { get; set; } = "";
    [JsonInclude] internal JsonElement[] BodyMin { get; set; }
    [JsonInclude] internal JsonElement[] BodyMax { get; set; }

    private IEnumerable<EquipmentParameter> AllParameters => Parameters.Concat(Categories.SelectMany(c => c.Parameters));

    /// <summary>The wanted tag: its fields (by the project's Equipment tag format) become part properties.</summary>
    [JsonIgnore]
    public string EquipmentTag
    {
        set
        {
            var format = PnP3dTagUtil.PnP3dTagFormat.getTagFormatString("Equipment");
            var fields = (format.Length > 0 ? P3d.TagFields(format, value) : null) ?? new() { ["Tag"] = value };
            foreach (var (k, v) in fields) Property(k).Value = v;
        }
    }

    internal PartProperty Property(string name)
    {
        var p = PartProperties.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (p == null) PartProperties.Add(p = new PartProperty { Name = name, DisplayName = name });
        return p;
    }

    /// <summary>Converts the lengths (parameters, nozzle sizes stay nominal) to the project's length unit.</summary>
    public void ScaleToProject()
    {
        string unit = P3d.LengthUnit();
        double k = P3d.UnitFactor(LengthUnit, unit);
        foreach (var p in AllParameters) { p.Value *= k; p.Default *= k; }
        LengthUnit = unit;
    }

    /// <summary>The type in a package file, or null when the file cannot be read.</summary>
    public static EquipmentType GetFromPackage(string file)
    {
        try
        {
            var t = JsonSerializer.Deserialize<EquipmentType>(File.ReadAllText(file), P3d.Json)!;
            t.PackageFileName = Path.GetFullPath(file);
            foreach (var p in t.AllParameters) p.Default = p.Value;
            return t;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Builds the equipment (not yet in a drawing): body box and nozzles from the parameters, lengths times scale.</summary>
    internal Equipment Build(double scale)
    {
        var vars = AllParameters.GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.Last().Value * scale);
        var e = new Equipment { EquipmentClass = Class, PartType = "Equipment" };
        if (BodyMin != null && BodyMax != null)
            e.Box = new Extents3d(P3d.Point(BodyMin, vars), P3d.Point(BodyMax, vars));
        e.Defs = Nozzles.Select(n => new PortDef
        {
            Name = n.PortName, At = P3d.Point(n.At, vars), Dir = P3d.Vector(n.Dir, vars), EndType = n.NozzleEndType ?? n.EndType ?? "",
            Size = n.Size, Units = n.Units,
        }).ToList();
        return e;
    }
}

public class EquipmentHelper : IDisposable
{
    /// <summary>The folder of the equipment packages: the project's equipment folder (shared with the saved templates).</summary>
    public string EquipmentPackageFolder => P3d.Piping().EquipmentSnapshotDirectory;

    public List<EquipmentType> EquipmentPackages =>
        Directory.Exists(EquipmentPackageFolder ?? "")
            ? Directory.GetFiles(EquipmentPackageFolder, "*.peqx").Order().Select(EquipmentType.GetFromPackage).Where(t => t != null).ToList()
            : new();

    public string[] GetEquipmentTemplates(string directory) => Directory.GetFiles(directory, "*.peqs").Order().ToArray();

    /// <summary>A saved template (.peqs): the type with its saved values, its name and package, and when it was saved.</summary>
    public EquipmentType LoadTemplate(string file, out EquipmentTemplateInfo info, out DateTime saved)
    {
        var t = EquipmentType.GetFromPackage(file);
        info = t == null ? null : new EquipmentTemplateInfo(t.Name.Length > 0 ? t.Name : Path.GetFileNameWithoutExtension(file), t.Package);
        saved = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : default;
        return t;
    }

    /// <summary>The type adapted to the project (its lengths in the project's unit).</summary>
    public EquipmentType MakeEquipmentForProject(EquipmentType type)
    {
        type.ScaleToProject();
        return type;
    }

    /// <summary>Gives the type a part property for each field of the project's Equipment tag format.</summary>
    public void InitTagRelatedProperties(EquipmentType type)
    {
        var format = PnP3dTagUtil.PnP3dTagFormat.getTagFormatString("Equipment");
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(format, @"\[([^\]]+)\]"))
            type.Property(m.Groups[1].Value);
    }

    /// <summary>The equipment entity of the type (not in a drawing), its catalogue record and one record per nozzle.</summary>
    public Equipment CreateEquipmentEntity(EquipmentType type, string name, double scale, Database db,
        out PartSizeProperties sizeProps, out PartSizePropertiesCollection nozzles)
    {
        var e = type.Build(scale);
        sizeProps = new PartSizeProperties
        {
            Type = "Equipment", Name = string.IsNullOrEmpty(name) ? type.SubType : name, LinearUnit = type.LengthUnit, Domain = "Equipment",
            Props = type.PartProperties.Where(p => !string.IsNullOrEmpty(p.Value)).ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase),
        };
        nozzles = new PartSizePropertiesCollection();
        nozzles.AddRange(type.Nozzles.Select(n => new PartSizeProperties
        {
            Type = "Nozzle", Name = n.PortName, PartId = n.PortIndex.ToString(CultureInfo.InvariantCulture), NominalDiameter = n.NozzleSize,
            Props = new(StringComparer.OrdinalIgnoreCase) { ["Tag"] = n.NozzleTag, ["PressureClass"] = n.PressureClass, ["EndType"] = n.NozzleEndType ?? n.EndType ?? "" },
        }));
        return e;
    }

    public void Dispose() { }
}
