// Stand-in for the CAD host's API (not the real product): 3D parts (pipes, equipment, inline assets) with ports in
// world coordinates that follow their placement, and the connections between ports.
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PartsRepository;

namespace Autodesk.ProcessPower.PnP3dObjects;

public enum PortType { All }

/// <summary>A connection point: where it is, which way it faces (outward), its end type and size.</summary>
public class Port
{
    internal Port(string name, Point3d position, Vector3d direction, string endType, NominalDiameter nd, double engagement)
    {
        Name = name;
        Position = position;
        Direction = direction;
        EndType = endType;
        NominalDiameter = nd;
        EngagementLength = engagement;
    }

    public string Name { get; }
    public Point3d Position { get; }
    public Vector3d Direction { get; }
    public string EndType { get; }
    public NominalDiameter NominalDiameter { get; }
    public double EngagementLength { get; }
    public bool IsNull => string.IsNullOrEmpty(Name);
}

/// <summary>A port in the part's own coordinates, as stored with the part or its symbol.</summary>
internal sealed class PortDef
{
    public string Name = "";
    public Point3d At;
    public Vector3d Dir;
    public string EndType = "";
    public double Size;
    public string Units = "";
    public double Engagement;

    internal Port World(Matrix3d m) =>
        new(Name, At.TransformBy(m), Dir.TransformBy(m).GetNormal(), EndType, new NominalDiameter(Size, Units), Engagement);
}

/// <summary>A plant part: a placement, ports and a box in its own coordinates, the catalogue record it was made from,
/// and its connections (port name -> "HANDLE:port" of the other part).</summary>
public class Part : Entity
{
    internal Point3d Origin { get; set; }
    internal string PartSpec { get; set; } = "";
    internal string PartId { get; set; } = "";
    internal string PartType { get; set; } = "";
    internal List<PortDef> Defs { get; set; } = new();
    internal Extents3d Box { get; set; }
    internal Dictionary<string, string> Links { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonIgnore]
    public virtual Point3d Position { get => Origin; set => Origin = value; }

    /// <summary>The catalogue record of the part (from its spec), or null.</summary>
    public PartSizeProperties PartSizeProperties => SpecManager.Find(PartSpec, PartId);

    internal virtual Matrix3d Placement => Matrix3d.Displacement(Origin.GetAsVector());
    internal virtual IEnumerable<PortDef> LocalPorts => Defs;
    internal virtual Extents3d LocalBox => Box;

    public IEnumerable<Port> GetPorts(PortType type) => LocalPorts.Select(p => p.World(Placement)).ToList();

    public override Extents3d GeometricExtents
    {
        get
        {
            var e = LocalBox;
            e.TransformBy(Placement);
            foreach (var p in GetPorts(PortType.All)) e.AddPoint(p.Position);
            return e.IsSet ? e : throw new InvalidOperationException("The part has no geometry.");
        }
    }

    public override void TransformBy(Matrix3d m) => Origin = Origin.TransformBy(m);

    internal override void OnErased() => Connections.DropAll(this);
}

/// <summary>A straight pipe: port S1 at its start and S2 at its end, facing away from the pipe.</summary>
public class Pipe : Part
{
    public Point3d StartPoint { get; set; }
    public Point3d EndPoint { get; set; }
    public double OuterDiameter { get; set; }

    [JsonIgnore]
    public override Point3d Position { get => StartPoint; set { var d = value - StartPoint; StartPoint = value; EndPoint += d; } }

    internal override Matrix3d Placement => Matrix3d.Identity;

    internal override IEnumerable<PortDef> LocalPorts
    {
        get
        {
            var u = (EndPoint - StartPoint).GetNormal();
            PortDef End(string name, Point3d at, Vector3d dir)
            {
                var d = Defs.FirstOrDefault(x => x.Name == name);
                return new PortDef { Name = name, At = at, Dir = dir, EndType = d?.EndType ?? "", Size = d?.Size ?? 0, Units = d?.Units ?? "" };
            }
            return [End("S1", StartPoint, -u), End("S2", EndPoint, u)];
        }
    }

    internal override Extents3d LocalBox
    {
        get
        {
            var r = new Vector3d(OuterDiameter / 2, OuterDiameter / 2, OuterDiameter / 2);
            var e = new Extents3d(StartPoint - r, StartPoint + r);
            e.AddExtents(new Extents3d(EndPoint - r, EndPoint + r));
            return e;
        }
    }

    public override void TransformBy(Matrix3d m)
    {
        StartPoint = StartPoint.TransformBy(m);
        EndPoint = EndPoint.TransformBy(m);
    }
}

/// <summary>Equipment: nozzles and a body box in its own coordinates, placed at Position and rotated about Z (radians).</summary>
public class Equipment : Part
{
    internal Equipment() { }

    public double Rotation { get; set; }
    internal string EquipmentClass { get; set; } = "";

    internal override Matrix3d Placement =>
        Matrix3d.Displacement(Origin.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin);

    public override void TransformBy(Matrix3d m)
    {
        var x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
        Rotation = Math.Atan2(x.Y, x.X);
        Origin = Origin.TransformBy(m);
    }
}

/// <summary>A fitting or valve in a pipe run (elbow, flange, valve): the ports and box of its symbol, oriented by an X and a Z axis.</summary>
public class PipeInlineAsset : Part
{
    public ObjectId SymbolId { get; set; }
    internal Vector3d AxisX { get; set; } = Vector3d.XAxis;
    internal Vector3d AxisZ { get; set; } = Vector3d.ZAxis;

    public void SetOrientation(Vector3d xAxis, Vector3d zAxis)
    {
        AxisX = xAxis.GetNormal();
        AxisZ = zAxis.GetNormal();
    }

    private PartSymbol Symbol => SymbolId.IsNull ? null : SymbolId.Database.Get(SymbolId) as PartSymbol;

    internal override Matrix3d Placement => Matrix3d.FromAxes(Origin, AxisX, AxisZ.CrossProduct(AxisX), AxisZ);
    internal override IEnumerable<PortDef> LocalPorts => Symbol?.Ports ?? new();
    internal override Extents3d LocalBox => Symbol?.Box ?? default;

    public override void TransformBy(Matrix3d m)
    {
        Origin = Origin.TransformBy(m);
        AxisX = AxisX.TransformBy(m).GetNormal();
        AxisZ = AxisZ.TransformBy(m).GetNormal();
    }
}

/// <summary>A pipe support.</summary>
public class Support : Part
{
}

/// <summary>The static geometry of a catalogue part (its ports and box), kept once per drawing.</summary>
internal sealed class PartSymbol : DBObject
{
    internal string Key { get; set; } = "";
    internal List<PortDef> Ports { get; set; } = new();
    internal Extents3d Box { get; set; }
}

/// <summary>The static ports of a symbol, in its own coordinates.</summary>
public class Db3dXData(ObjectId symbol) : IDisposable
{
    public IEnumerable<Port> GetBlockStaticPorts() =>
        ((PartSymbol)symbol.Database.Get(symbol)).Ports.Select(p => p.World(Matrix3d.Identity)).ToList();

    public void Dispose() { }
}

/// <summary>One end of a connection: a part and one of its ports.</summary>
public class Pair
{
    public ObjectId ObjectId { get; set; }
    public Port Port { get; set; }
}

/// <summary>Connections between the ports of parts; both parts keep the record.</summary>
public class ConnectionManager
{
    public bool IsConnected(Pair p) => Connections.PartOf(p.ObjectId).Links.ContainsKey(p.Port.Name);

    /// <summary>True when the two ports meet (within 0.01), belong to different parts, are both free and their end types mate.</summary>
    public bool CanConnect(Pair a, Pair b) =>
        a.ObjectId != b.ObjectId && !IsConnected(a) && !IsConnected(b)
        && a.Port.Position.DistanceTo(b.Port.Position) < 0.01 && P3d.Mate(a.Port.EndType, b.Port.EndType);

    public void Connect(Pair a, Pair b)
    {
        if (!CanConnect(a, b))
            throw new InvalidOperationException($"Port {a.Port.Name} ({a.Port.EndType}) of {a.ObjectId.Handle} cannot be connected to {b.Port.Name} ({b.Port.EndType}) of {b.ObjectId.Handle}.");
        Connections.Link(a.ObjectId, a.Port.Name, b.ObjectId, b.Port.Name);
    }
}

internal static class Connections
{
    internal static Part PartOf(ObjectId id) => id.Database.Get(id) as Part ?? throw new ArgumentException(id.Handle + " is not a plant part.");

    internal static void Link(ObjectId a, string pa, ObjectId b, string pb)
    {
        PartOf(a).Links[pa] = b.Handle + ":" + pb;
        PartOf(b).Links[pb] = a.Handle + ":" + pa;
        a.Database.MarkModified();
    }

    /// <summary>The part and port at the other end of a port's connection, or null.</summary>
    internal static (Part Part, string Port)? Other(Part p, string port)
    {
        if (!p.Links.TryGetValue(port, out var to)) return null;
        var cut = to.LastIndexOf(':');
        var other = p.Database.Find(Convert.ToInt64(to[..cut], 16)) as Part;
        return other == null ? null : (other, to[(cut + 1)..]);
    }

    internal static void Drop(Part p, string port)
    {
        if (Other(p, port) is { } o) o.Part.Links.Remove(o.Port);
        p.Links.Remove(port);
        p.Database?.MarkModified();
    }

    internal static void DropAll(Part p)
    {
        foreach (var port in p.Links.Keys.ToList()) Drop(p, port);
    }
}

/// <summary>A catalogue record: one part of a spec at one size, with its properties and ports.</summary>
public class PartSizeProperties
{
    internal PartSizeProperties() { }

    internal PartSizeProperties(PartSizeProperties p)
    {
        Type = p.Type; Name = p.Name; Spec = p.Spec; PartId = p.PartId; NominalDiameter = p.NominalDiameter;
        Definition = p.Definition; LinearUnit = p.LinearUnit; Domain = p.Domain; Od = p.Od; Props = p.Props; Ports = p.Ports;
    }

    public string Type { get; internal set; } = "";
    public string Name { get; internal set; } = "";
    public string Spec { get; internal set; } = "";
    public string PartId { get; internal set; } = "";
    public string PartGuid => new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(Spec + "/" + PartId))).ToString("B");
    public NominalDiameter NominalDiameter { get; internal set; }
    public string Definition { get; internal set; } = "";
    public string LinearUnit { get; internal set; } = "";
    public string Domain { get; internal set; } = "";
    internal double Od { get; set; }
    internal Dictionary<string, string> Props { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    internal List<SpecPort> Ports { get; set; } = new();

    public IEnumerable<string> PropNames => Props.Keys.ToList();
    public object PropValue(string name) => Props.TryGetValue(name, out var v) ? v : null;
    public IEnumerable<string> PortNames => Ports.Select(p => p.Name).ToList();
    public SpecPort Port(string name) => Ports.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
}
