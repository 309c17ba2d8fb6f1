// Stand-in for the CAD host's API (not the real product): routing helpers (breaking a pipe around an inline asset,
// dropping a part's connections) and the spec's elbows.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PnP3dDataLinks;
using Autodesk.ProcessPower.PnP3dObjects;

namespace Autodesk.ProcessPower.PnP3dPipeRouting;

public static class RoutingHelper
{
    /// <summary>Drops every connection of the part (on both sides).</summary>
    public static void DisconnectPart(ObjectId part, bool updateOthers) => Connections.DropAll(Connections.PartOf(part));

    /// <summary>
    /// Puts the asset into the pipe: the pipe ends at the asset's port startPort, the asset is added (in the pipe's line
    /// group), a new pipe with the same part and row values runs from port endPort to the old end, and the pieces are
    /// connected (the old end's connection moves to the new pipe). Returns the asset.
    /// </summary>
    public static ObjectId BreakPipeWithAsset(ObjectId pipeId, PipeInlineAsset asset, PartSizeProperties part, int startPort, int endPort, bool connect)
    {
        var db = pipeId.Database;
        var pipe = db.Get(pipeId) as Pipe ?? throw new ArgumentException(pipeId.Handle + " is not a pipe.");
        var ports = asset.GetPorts(PortType.All).ToList();
        if (ports.Count <= Math.Max(startPort, endPort)) throw new InvalidOperationException("The asset has no ports " + startPort + " and " + endPort + ".");
        var axis = new LineSegment3d(pipe.StartPoint, pipe.EndPoint);
        var u = (pipe.EndPoint - pipe.StartPoint).GetNormal();
        double len = pipe.StartPoint.DistanceTo(pipe.EndPoint);
        Port near = ports[startPort], far = ports[endPort];
        double t0 = (near.Position - pipe.StartPoint).DotProduct(u), t1 = (far.Position - pipe.StartPoint).DotProduct(u);
        if (axis.GetDistanceTo(near.Position) > 0.01 || axis.GetDistanceTo(far.Position) > 0.01)
            throw new InvalidOperationException("The asset's ports are not on the pipe's axis.");
        if (t0 < 0.01 || t1 > len - 0.01 || t1 <= t0) throw new InvalidOperationException("The asset does not fit inside the pipe.");
        var record = pipe.PartSizeProperties ?? throw new InvalidOperationException("The pipe's spec record is not available.");

        var dlm = P3d.PipingDlm();
        int pipeRow = dlm.FindAcPpRowId(pipeId);
        var oldEnd = Connections.Other(pipe, "S2");
        Connections.Drop(pipe, "S2");
        var rest = new Pipe { StartPoint = pipe.StartPoint + u * t1, EndPoint = pipe.EndPoint, OuterDiameter = pipe.OuterDiameter, Defs = pipe.Defs };
        pipe.EndPoint = pipe.StartPoint + u * t0;
        db.MarkModified();
        var adder = new PipingObjectAdder(DataLinksManager3d.Get3dManager(dlm), db);
        adder.LineGroupId = int.TryParse(dlm.Value(pipeRow, "PnPGroupRow"), out var g) ? g : 0;
        adder.Add(part, asset);
        int restRow = adder.AddPart(record, rest, "Pipe");
        foreach (var (k, v) in dlm.GetPnPDatabase().Row(pipeRow).Values.ToList()) dlm.SetValue(restRow, k, v);

        if (connect)
        {
            var cm = new ConnectionManager();
            void Join(ObjectId a, Port pa, ObjectId b, Port pb)
            {
                var x = new Pair { ObjectId = a, Port = pa };
                var y = new Pair { ObjectId = b, Port = pb };
                if (cm.CanConnect(x, y)) cm.Connect(x, y);
            }
            Join(pipeId, pipe.GetPorts(PortType.All).Last(), asset.ObjectId, near);
            Join(asset.ObjectId, far, rest.ObjectId, rest.GetPorts(PortType.All).First());
        }
        // The far end's connection moves with the end to the new piece.
        if (oldEnd is { } o) Connections.Link(rest.ObjectId, "S2", o.Part.ObjectId, o.Port);
        return asset.ObjectId;
    }
}

/// <summary>An elbow of a spec at a size, with its geometry in its own coordinates.</summary>
public class ElbowPart
{
    private ElbowPart() { }

    public double Angle { get; private set; }
    public double Radius { get; private set; }
    public Point3d Center { get; private set; }
    public double OuterDiameter { get; private set; }
    public bool Asymmetric { get; private set; }
    public bool CanCutback { get; private set; }
    /// <summary>Null: an elbow found in the catalogue has no symbol in a drawing yet (ContentManager.GetSymbol makes one).</summary>
    public ObjectId SymbolId => ObjectId.Null;
    public Port StartPort { get; private set; }
    public Port EndPort { get; private set; }
    public PartSizeProperties PartSizeProperties { get; private set; }

    /// <summary>The elbows of the spec at the size: bend angle and leg from their two ports (asymmetric ones only when asked).</summary>
    public static ElbowPart[] FindElbows(NominalDiameter nd, string spec, bool includeAsymmetric)
    {
        var list = new List<ElbowPart>();
        using var r = SpecManager.GetSpecManager().SelectParts(spec, "Elbow", nd);
        while (r.Next())
        {
            var p = r.Current;
            var ports = p.Ports.Where(x => x.At != null).Select(x => new Port(x.Name, x.At.Value, x.Dir, x.EndCondition, x.NominalDiameter, x.Engagement)).ToList();
            if (ports.Count < 2) continue;
            Port a = ports[0], b = ports[1];
            var d = a.Direction - b.Direction;
            double k = d.LengthSqrd < 1e-12 ? 0 : (a.Position - b.Position).DotProduct(d) / d.LengthSqrd;
            var corner = a.Position - a.Direction * k;
            bool asym = Math.Abs(corner.DistanceTo(a.Position) - corner.DistanceTo(b.Position)) > 1e-6;
            if (asym && !includeAsymmetric) continue;
            // The bend is tangent to each port's axis: its centre lies square to port a's axis, towards b, at the
            // radius that gives the leg from the corner, leg = radius * tan(bend / 2).
            double bend = Math.PI - a.Direction.GetAngleTo(b.Direction);
            double radius = Math.Tan(bend / 2) < 1e-9 ? 0 : corner.DistanceTo(a.Position) / Math.Tan(bend / 2);
            var toB = b.Position - a.Position;
            var side = toB - a.Direction.GetNormal() * toB.DotProduct(a.Direction.GetNormal());
            list.Add(new ElbowPart
            {
                Angle = bend * 180 / Math.PI, Radius = radius, Center = a.Position + (side.Length < 1e-12 ? side : side.GetNormal() * radius),
                OuterDiameter = p.Od, Asymmetric = asym, CanCutback = p.PropValue("CanCutback") as string == "true",
                StartPort = a, EndPort = b, PartSizeProperties = p,
            });
        }
        return list.ToArray();
    }
}
