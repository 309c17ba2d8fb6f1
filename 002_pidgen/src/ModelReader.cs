using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PnP3dObjects;

namespace pidgen;

/// <summary>
/// Dumps the open 3D model into a JSON document (read_model): every part in model space with its
/// handle, tag, class, ends, extents, world ports, nozzles and data-link properties. Everything is
/// copied out and rounded to 3 decimals, so the same model reads the same and hashes the same.
/// </summary>
internal static class ModelReader
{
    public static ModelInfo Read(Database db, string drawingName, DataLinksManager dlm)
    {
        var info = new ModelInfo { Drawing = drawingName };
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Part part) continue;
                var props = Props(dlm, id);
                // The tag is read as apply reads it back, and kept out of props so it appears once.
                props.Remove("Tag");
                var tag = Tag(dlm, id);
                var ports = new List<PortInfo>();
                try
                {
                    foreach (Port p in part.GetPorts(PortType.All))
                        if (p != null && !p.IsNull)
                            ports.Add(new PortInfo { Name = p.Name, At = Model.P(p.Position), Dir = Model.V(p.Direction.GetNormal()) });
                }
                catch { }
                var pipe = part as Pipe;
                info.Parts.Add(new PartInfo
                {
                    Handle = "#" + part.Handle,
                    Kind = pipe != null ? "pipe" : part is Equipment ? "equipment" : part.GetType().Name.ToLowerInvariant(),
                    Class = ClassName(dlm, id) ?? part.GetType().Name,
                    PartType = Safe(() => part.PartSizeProperties?.Type),
                    Tag = tag,
                    At = Safe(() => Model.P(part.Position)),
                    Start = pipe == null ? null : Model.P(pipe.StartPoint),
                    End = pipe == null ? null : Model.P(pipe.EndPoint),
                    Extents = Safe(() =>
                    {
                        var x = part.GeometricExtents;
                        return new[] { R(x.MinPoint.X), R(x.MinPoint.Y), R(x.MinPoint.Z), R(x.MaxPoint.X), R(x.MaxPoint.Y), R(x.MaxPoint.Z) };
                    }),
                    Ports = ports,
                    Nozzles = part is Equipment ? Nozzles(dlm, id, ports) : null,
                    Props = props,
                });
            }
            tr.Commit();
        }
        info.Fingerprint = Fingerprint(info);
        return info;
    }

    /// <summary>SHA-1 (first 16 hex digits) of the model's JSON without the fingerprint, as Reader.Fingerprint.</summary>
    public static string Fingerprint(ModelInfo info)
    {
        var core = new ModelInfo { Drawing = info.Drawing, Parts = info.Parts };
        string json = JsonSerializer.Serialize(core);
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(json)))[..16];
    }

    /// <summary>
    /// The 1-based nozzle number a port name or nozzle reference names: "S10002", "N-2", "N2" and "2" all
    /// give 2. Anything else (null, pipe ports "S1"/"S2", other names) gives 0.
    /// </summary>
    public static int NozzleIndex(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        var m = Regex.Match(s.Trim(), @"^(?:S1(\d{4})|N-?(\d+)|(\d+))$", RegexOptions.IgnoreCase);
        if (!m.Success) return 0;
        var digits = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
        return int.TryParse(digits, out var n) ? n : 0;
    }

    /// <summary>Equipment nozzles: port name to the tag of the nozzle's own data row.</summary>
    private static List<NozzleRef> Nozzles(DataLinksManager dlm, ObjectId id, List<PortInfo> ports)
    {
        var list = new List<NozzleRef>();
        foreach (var p in ports)
        {
            int nz = NozzleIndex(p.Name);
            if (nz <= 0) continue;
            string tag = null;
            try
            {
                var vals = dlm.GetProperties(dlm.MakeAcPpObjectId(id, nz), new System.Collections.Specialized.StringCollection { "Tag" }, true);
                if (vals.Count == 1 && !string.IsNullOrEmpty(vals[0])) tag = vals[0];
            }
            catch { }
            list.Add(new NozzleRef { Port = p.Name, Index = nz, Tag = tag });
        }
        return list;
    }

    private static string Tag(DataLinksManager dlm, ObjectId id)
    {
        try
        {
            var vals = dlm.GetProperties(id, new System.Collections.Specialized.StringCollection { "Tag" }, true);
            return vals.Count == 1 && !string.IsNullOrEmpty(vals[0]) ? vals[0] : null;
        }
        catch { return null; }
    }

    private static string ClassName(DataLinksManager dlm, ObjectId id)
    {
        try { return dlm.GetObjectClassname(dlm.FindAcPpRowId(id)); }
        catch { return null; }
    }

    /// <summary>Non-empty data-link properties in the manager's order; bookkeeping ("PnP...") left out.</summary>
    private static Dictionary<string, string> Props(DataLinksManager dlm, ObjectId id)
    {
        var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (KeyValuePair<string, string> kv in dlm.GetAllProperties(id, true))
                if (!string.IsNullOrEmpty(kv.Value) && !kv.Key.StartsWith("PnP")) p[kv.Key] = kv.Value;
        }
        catch { }
        return p;
    }

    private static T Safe<T>(Func<T> f) where T : class
    {
        try { return f(); }
        catch { return null; }
    }

    private static double R(double v) => Math.Round(v, 3);

    /// <summary>Root document of read_model. <c>Parts</c> is never null.</summary>
    public sealed class ModelInfo
    {
        public string Drawing { get; set; }
        /// <summary>Hash of the rest; equal for an unchanged model, different after any edit.</summary>
        public string Fingerprint { get; set; }
        public List<PartInfo> Parts { get; set; } = new();
    }

    /// <summary>One part in model space: pipe, equipment, inline component, support...</summary>
    public sealed class PartInfo
    {
        /// <summary>"#HEX": the drawing handle.</summary>
        public string Handle { get; set; }
        /// <summary>"pipe", "equipment", or the part's type name in lower case.</summary>
        public string Kind { get; set; }
        /// <summary>Data-link class name, else the part's type name.</summary>
        public string Class { get; set; }
        /// <summary>Type of the catalogue record the part was made from (Pipe, Elbow, Valve...), else null.</summary>
        public string PartType { get; set; }
        public string Tag { get; set; }
        /// <summary>Position [x, y, z].</summary>
        public double[] At { get; set; }
        /// <summary>Pipes only: end points [x, y, z].</summary>
        public double[] Start { get; set; }
        public double[] End { get; set; }
        /// <summary>[minX, minY, minZ, maxX, maxY, maxZ], or null when they cannot be computed.</summary>
        public double[] Extents { get; set; }
        /// <summary>World ports with outward directions.</summary>
        public List<PortInfo> Ports { get; set; } = new();
        /// <summary>Equipment only: nozzle port name and tag.</summary>
        public List<NozzleRef> Nozzles { get; set; }
        public Dictionary<string, string> Props { get; set; } = new();
    }

    public sealed class PortInfo
    {
        public string Name { get; set; }
        public double[] At { get; set; }
        public double[] Dir { get; set; }
    }

    public sealed class NozzleRef
    {
        /// <summary>Port name, e.g. "S10001".</summary>
        public string Port { get; set; }
        /// <summary>1-based nozzle number.</summary>
        public int Index { get; set; }
        /// <summary>Nozzle tag, e.g. "N-1", or null.</summary>
        public string Tag { get; set; }
    }
}
