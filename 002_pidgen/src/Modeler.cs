using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PnP3dDataLinks;
using Autodesk.ProcessPower.PnP3dEquipment;
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.PnP3dPipeRouting;
using Autodesk.ProcessPower.PnP3dTagUtil;

namespace pidgen;

/// <summary>
/// Creates Plant 3D objects from a <see cref="ModelLayout"/>: equipment, pipes with
/// their elbows and flanges, and items inserted into pipes.
///
/// Each object receives an id (<see cref="Ids"/>) that a change set can refer to,
/// and is linked to a P&amp;ID item when the layout names one.
/// </summary>
internal sealed class Modeler
{
    /// <summary>Id of the change set item -> AutoCAD object.</summary>
    public Dictionary<string, ObjectId> Ids { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Id of a pipe -> the Plant 3D runs it became (a pipe with inline items breaks into several runs).</summary>
    public Dictionary<string, List<ObjectId>> Runs { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Everything this run created: id, object, kind of object.</summary>
    public List<(string Id, ObjectId Oid, string Type)> Created { get; } = new();

    private readonly SpecManager _sm = SpecManager.GetSpecManager();
    private readonly ContentManager _cm = ContentManager.GetContentManager();

    public Modeler(Database db, DataLinksManager dlm, DataLinksManager3d dlm3d, Log log)
    {
        Db = db;
        Dlm = dlm;
        Dlm3d = dlm3d;
        Log = log;
        Imperial = ModelConventions.ProjectImperial();
    }

    public Database Db { get; }
    public DataLinksManager Dlm { get; }
    public DataLinksManager3d Dlm3d { get; }
    public Log Log { get; }
    public bool Imperial { get; }

    /// <summary>Equipment first (pipes connect to their nozzles), then pipes with their fittings, then free-standing items.</summary>
    public void Create(ModelLayout layout)
    {
        foreach (var e in layout.Equipment)
            Try($"equipment {e.Id}", () => PlaceEquipment(e));
        foreach (var p in layout.Pipes)
            Try($"pipe {p.Id}", () => RoutePipe(p));
        foreach (var i in layout.Inline)
            Try($"inline {i.Id}", () => PlaceInline(i));
    }

    private void Try(string what, Action a)
    {
        try
        {
            a();
        }
        catch (ApiException e)
        {
            Log.Error($"{what}: {e.Message}");
        }
        catch (Exception e)
        {
            Log.Error(what, e);
        }
    }

    // --- equipment ---------------------------------------------------------

    private void PlaceEquipment(ModelEquipment e)
    {
        if (e.At == null || e.At.Length < 3)
            throw new ApiException("'at' needs [x, y, z].");

        var (equipment, package) = EquipmentTypes.Load(e.Package);
        using var scope = new EquipmentHelperScope();
        var helper = scope.Helper;

        // Adapt the type to the project.
        try { equipment = helper.MakeEquipmentForProject(equipment) ?? equipment; }
        catch (Exception ex) { Log.Info("MakeEquipmentForProject: " + ex.Message); }
        // Scaling failures are ignored, and the type is used as loaded.
        try { equipment.ScaleToProject(); } catch { }

        foreach (var (key, value) in e.Params)
            SetParam(equipment, key, value);

        try { helper.InitTagRelatedProperties(equipment); }
        catch (Exception ex) { Log.Info("InitTagRelatedProperties: " + ex.Message); }
        if (e.Props.TryGetValue("Tag", out var tag) && !string.IsNullOrEmpty(tag))
            equipment.EquipmentTag = tag;

        var part = helper.CreateEquipmentEntity(equipment, "", 1.0, Db, out var sizeProps, out var col)
            ?? throw new ApiException($"Plant 3D could not build equipment from {package}.");
        // Position and rotation are set before the adder writes the entity. Rotation is given in
        // degrees and converted to radians.
        part.Position = Model.Pt(e.At);
        if (Math.Abs(e.Rotation) > 1e-9)
            part.Rotation = e.Rotation * Math.PI / 180.0;

        int row;
        using (var adder = new PipingObjectAdder(Dlm3d, Db))
            row = adder.Add(sizeProps, part, col);

        var oid = part.ObjectId;
        // Only the id is kept after Dispose. Later steps reopen the object through transactions.
        part.Dispose();

        Register(e.Id, oid, "equipment");
        if (e.Pid != null)
            LinkPid(e.Id, oid, e.Pid, 0);
        SetProps(e.Id, oid, e.Props);
        Log.Info($"equipment {e.Id}: {e.Package} at ({e.At[0]},{e.At[1]},{e.At[2]}) row={row} #{oid.Handle}");
    }

    /// <summary>Sets a parameter of the equipment type by name, on the type itself or else on the category that has it.</summary>
    private void SetParam(EquipmentType eq, string name, double value)
    {
        bool done = false;
        try
        {
            // Parameters are a collection of typed property objects with Name and Value.
            foreach (var p in eq.Parameters.Cast<object>())
            {
                var t = p.GetType();
                if (!string.Equals(t.GetProperty("Name")?.GetValue(p) as string, name, StringComparison.OrdinalIgnoreCase))
                    continue;
                var vp = t.GetProperty("Value") ?? t.GetProperty("DoubleValue");
                if (vp != null && vp.CanWrite)
                {
                    // Converts the double to the property's own type, for example int, which would
                    // throw for string. The exception is caught below and only noted.
                    vp.SetValue(p, Convert.ChangeType(value, vp.PropertyType));
                    done = true;
                }
            }
            if (!done)
            {
                foreach (var c in eq.Categories.Cast<CategoryInfo>())
                {
                    if (c.Parameters == null) continue;
                    if (c.Parameters.Cast<object>().Any(p =>
                        string.Equals(p.GetType().GetProperty("Name")?.GetValue(p) as string, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The category takes a string, so the value is formatted with the
                        // invariant culture to keep '.' as the decimal separator.
                        c.SetParameter(name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        done = true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Note($"parameter {name}: {ex.Message}");
        }
        if (!done)
            Log.Note($"parameter '{name}' not found on {eq.Type}; ignored.");
    }

    // --- pipes -------------------------------------------------------------

    private void RoutePipe(ModelPipe p)
    {
        if (string.IsNullOrWhiteSpace(p.Spec))
            throw new ApiException("'spec' is required (see get_model_conventions).");

        var spec = ModelConventions.EnsureSpecLoaded(p.Spec!, Log);
        var nd = Nd.Parse(p.Size, Imperial);
        var pipePart = SelectPart(spec, "Pipe", nd, null, "pipe");

        var pts = (p.Points ?? new()).Where(v => v != null && v.Length >= 3).Select(Model.Pt).ToList();

        // Port references (nozzles, valves) pull the ends to their connection points.
        var fromPort = ResolvePort(p.From);
        var toPort = ResolvePort(p.To);
        if (fromPort != null)
        {
            // With no points given, the ports alone supply the route. from gives pts[0], and to
            // appends when fewer than two points exist, otherwise it replaces the last point.
            if (pts.Count == 0) pts.Add(fromPort.At);
            else pts[0] = fromPort.At;
        }
        if (toPort != null)
        {
            // With exactly one point and a to-port, the to-point is added, not substituted, so
            // that one point becomes the start.
            if (pts.Count < 2) pts.Add(toPort.At);
            else pts[^1] = toPort.At;
        }
        if (pts.Count < 2)
            throw new ApiException("a pipe needs at least two points (or from/to ports).");

        // Clean the route before anything reads it: a corner point that repeats or that
        // doubles straight back would become a fitting that cannot exist.
        for (int i = pts.Count - 1; i >= 1; i--)
            if (pts[i].DistanceTo(pts[i - 1]) < 1e-6) pts.RemoveAt(i);
        for (int i = pts.Count - 2; i >= 1; i--)
        {
            var a = (pts[i] - pts[i - 1]).GetNormal();
            if (a.IsParallelTo((pts[i + 1] - pts[i]).GetNormal()))
            {
                // Kept only if it is a real corner, i.e. the path doubles back.
                var d = pts[i] - pts[i - 1];
                // A positive dot product means the point lies on a straight line with its
                // neighbours and is dropped. A negative one, a 180° turn, is kept, and SelectElbow
                // later rejects it unless the spec has such an elbow.
                if (d.DotProduct(pts[i + 1] - pts[i]) > 0) pts.RemoveAt(i);
            }
        }
        if (pts.Count < 2)
            throw new ApiException("the points collapse to a single point.");

        // One line number per pipe, put the whole routing into one line group.
        int lineGroup = LineGroup(p);

        // A pipe-to-pipe connection needs both ends to be the same kind of end (flange
        // against flange). When the adjacent nozzle is flanged and the pipe is not,
        // insert a flange at that end instead of reporting an unconnected pipe.
        string? pipeEnd = PortEndType(pipePart, "S1");
        // The flange end type is checked against the pipe's S1 port only. The same end condition
        // is assumed at both ends.
        if (fromPort != null && p.AutoFlange && NeedsFlange(pipeEnd, fromPort.EndType))
        {
            var (_, flanged) = PlaceFlange(spec, nd, fromPort, lineGroup, p.Id + " flange at " + p.From);
            fromPort = flanged;
            // The route now starts at the flange's plain port, so the first run is shortened by
            // the flange length.
            pts[0] = flanged.At;
        }
        if (toPort != null && p.AutoFlange && NeedsFlange(pipeEnd, toPort.EndType))
        {
            var (_, flanged) = PlaceFlange(spec, nd, toPort, lineGroup, p.Id + " flange at " + p.To);
            toPort = flanged;
            pts[^1] = flanged.At;
        }

        // Straight runs between corners, with an elbow placed at each corner.
        var segments = new List<(Point3d, Point3d)>();
        var elbows = new List<(ObjectId Oid, Point3d Corner)>();
        var start = pts[0];
        for (int i = 1; i < pts.Count; i++)
        {
            var corner = pts[i];
            if (i == pts.Count - 1)
            {
                segments.Add((start, corner));
                break;
            }
            var uIn = (corner - pts[i - 1]).GetNormal();
            var uOut = (pts[i + 1] - corner).GetNormal();
            double bendDeg = uIn.GetAngleTo(uOut) * 180.0 / Math.PI;
            // Bends under 0.5° get no elbow, and the run continues from the same start through
            // this corner. The last segment then spans both legs as one straight pipe.
            if (bendDeg < 0.5) continue;

            var (elbowPart, localPorts) = SelectElbow(spec, nd, bendDeg);
            var (oid, a, b) = PlaceAtCorner(elbowPart, localPorts, corner, uIn, uOut, lineGroup,
                $"{p.Id} elbow {i}");
            elbows.Add((oid, corner));
            segments.Add((start, a));
            start = b;
        }

        var runs = new List<ObjectId>();
        int run = 0;
        for (int si = 0; si < segments.Count; si++)
        {
            var (a, b) = segments[si];
            if (a.DistanceTo(b) < 1e-6)
            {
                Log.Note($"pipe {p.Id}: a run between fittings has zero length and was skipped.");
                // A null placeholder keeps runs aligned with segments. It is filtered out wherever
                // runs are read, and the ".n" suffix only counts placed runs.
                runs.Add(ObjectId.Null);
                continue;
            }
            var pipe = new Pipe { StartPoint = a, EndPoint = b };
            // Outside diameter of the catalogue part, when it gives one.
            double od = PartOd(pipePart);
            if (od > 0) pipe.OuterDiameter = od;

            ObjectId oid;
            using (var adder = new PipingObjectAdder(Dlm3d, Db))
            {
                if (lineGroup > 0) adder.LineGroupId = lineGroup;
                adder.Add(pipePart, pipe);
            }
            oid = pipe.ObjectId;
            pipe.Dispose();
            runs.Add(oid);

            // A single-segment pipe keeps its id as is. Several segments get "id.1", "id.2", and
            // so on, and the plain id is then pointed at the first real run below.
            string id = segments.Count == 1 ? p.Id : $"{p.Id}.{++run}";
            Register(id, oid, "pipe");
            SetProps(id, oid, p.Props);
            Log.Info($"pipe {id}: ({a.X:0.###},{a.Y:0.###},{a.Z:0.###}) -> ({b.X:0.###},{b.Y:0.###},{b.Z:0.###}) #{oid.Handle}");
        }
        if (segments.Count > 1)
            Ids[p.Id] = runs.FirstOrDefault(x => !x.IsNull);
        Runs[p.Id] = runs.Where(x => !x.IsNull).ToList();
        if (p.Pid != null)
            LinkPid(p.Id, Runs[p.Id].FirstOrDefault(), p.Pid, lineGroup);

        // Connect both ends to the touching runs or elbows, and each elbow to its runs.
        var toConnect = new List<ObjectId>();
        toConnect.AddRange(runs.Where(x => !x.IsNull));
        toConnect.AddRange(elbows.Select(x => x.Oid));
        // Ends are connected after all runs and elbows exist, because ConnectAt matches ports by
        // position against live objects.
        if (fromPort != null) ConnectAt(fromPort, toConnect, p.Id + " start");
        if (toPort != null) ConnectAt(toPort, toConnect, p.Id + " end");
        foreach (var (oid, corner) in elbows)
            foreach (var ep in PortsOf(oid))
                ConnectAt(ep, runs.Where(x => !x.IsNull).ToList(), p.Id + " elbow");

        // Pipe-level attributes (the line group itself).
        if (p.GroupProps.Count > 0 && lineGroup > 0)
            SetRowProps(p.Id + " (line group)", lineGroup, p.GroupProps);
    }

    /// <summary>True when the port end is flanged and the pipe end is not.</summary>
    private static bool NeedsFlange(string? pipeEnd, string? portEnd)
    {
        if (string.IsNullOrEmpty(pipeEnd) || string.IsNullOrEmpty(portEnd)) return false;
        bool p = IsFlanged(pipeEnd), q = IsFlanged(portEnd);
        // Only the case of a flanged port against a non-flanged pipe is handled. Unknown end types
        // on either side give false.
        return q && !p;
    }

    private static bool IsFlanged(string? endType)
        => endType != null && (endType.StartsWith("FL", StringComparison.OrdinalIgnoreCase)
            || endType.Equals("LUG", StringComparison.OrdinalIgnoreCase)
            || endType.Equals("WF", StringComparison.OrdinalIgnoreCase));

    /// <summary>The Plant 3D line group for the pipe's line number; 0 when there is no line number or Plant 3D refuses the tag.</summary>
    private int LineGroup(ModelPipe p)
    {
        if (string.IsNullOrWhiteSpace(p.LineNumber)) return 0;
        try
        {
            int g = PnP3dTagFormat.findOrCreateNewLineGroup(p.LineNumber!);
            // A zero or negative result is returned unchanged. Callers treat anything at or below
            // 0 as no line group.
            if (g <= 0) Log.Note($"pipe {p.Id}: Plant 3D did not create a line group for '{p.LineNumber}'.");
            return g;
        }
        catch (Exception ex)
        {
            Log.Note($"pipe {p.Id}: line group '{p.LineNumber}' not assigned ({ex.Message}).");
            return 0;
        }
    }

    /// <summary>The part of the given type at the given nominal diameter; with a match (e.g. the valve body type) the first part that also matches that property's value.</summary>
    public SpecPart SelectPart(string spec, string type, NominalDiameter nd,
        Dictionary<string, string>? match, string what)
    {
        var parts = new List<SpecPart>();
        using (var r = _sm.SelectParts(spec, type, nd))
            while (r.Next()) parts.Add(new SpecPart(r.Current, true));

        if (parts.Count == 0)
            throw new ApiException($"{what}: spec {spec} has no '{type}' at {Nd.Display(nd)}. " +
                $"See get_model_conventions with spec=\"{spec}\".");

        if (match != null && match.Count > 0)
        {
            // Each match entry is a case-insensitive substring test, so "150" also matches "1500".
            // Every entry must hold.
            var narrowed = parts.Where(c => match.All(m => PropContains(c, m.Key, m.Value))).ToList();
            if (narrowed.Count == 0)
                throw new ApiException($"{what}: no '{type}' at {Nd.Display(nd)} in spec {spec} matches {string.Join(", ", match.Select(m => m.Key + "~" + m.Value))}. " +
                    $"Candidates: {string.Join(" | ", parts.Take(8).Select(Describe))}.");
            parts = narrowed;
        }
        if (parts.Count > 1)
            Log.Note($"{what}: {parts.Count} '{type}' parts fit; using \"{Describe(parts[0])}\". Add a 'match' (e.g. ValveBodyType, PressureClass, EndType) to pick another.");
        // With several candidates the first one in catalogue order wins. That choice is only noted
        // in the log, not treated as an error.
        return parts[0];
    }

    /// <summary>One property of a part; null when the part does not have it.</summary>
    public static string? Prop(PartSizeProperties p, string name)
    {
        try
        {
            foreach (string n in p.PropNames)
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                    return p.PropValue(n)?.ToString();
        }
        catch { }
        return null;
    }

    /// <summary>One property of a port (a nozzle, the end of a valve); null when not found.</summary>
    public static string? PortProp(SpecPort port, string name)
    {
        try
        {
            foreach (string n in port.PropNames)
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                    return port.PropValue(n)?.ToString();
        }
        catch { }
        return null;
    }

    private static bool PropContains(PartSizeProperties p, string name, string value)
    {
        try
        {
            string? v = Prop(p, name);
            // EndType, PressureClass and the like live on the end points, not on the part itself.
            if (v == null)
                foreach (string portName in p.PortNames)
                {
                    string? pv = PortProp(p.Port(portName), name);
                    if (pv != null) { v = pv; break; }
                }
            // When the part itself lacks the property, the first port that has it decides. A null
            // value matches any present property.
            return v != null && v.Contains(value ?? "", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static string Describe(PartSizeProperties p)
    {
        string? desc = Prop(p, "PartSizeLongDesc");
        return !string.IsNullOrEmpty(desc) ? desc! : $"{p.Name} {Nd.Display(p.NominalDiameter)}";
    }

    /// <summary>End condition of a port of the part; null when unknown.</summary>
    private static string? PortEndType(PartSizeProperties p, string port)
    {
        try { return p.Port(port)?.EndCondition; }
        catch { return null; }
    }

    /// <summary>Outside diameter the part is built at: the matching pipe's OD of its end ports, else the clause "D=" of the definition.</summary>
    public static double PartOd(PartSizeProperties p)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        try
        {
            foreach (string portName in p.PortNames)
                if (double.TryParse(PortProp(p.Port(portName), "MatchingPipeOd"),
                        System.Globalization.NumberStyles.Float, inv, out var od) && od > 0)
                    return od;
        }
        catch { }
        try
        {
            foreach (string clause in (p.Definition ?? "").Split(','))
            {
                var kv = clause.Split('=');
                if (kv.Length == 2 && kv[0].Trim().Equals("D", StringComparison.OrdinalIgnoreCase)
                    && double.TryParse(kv[1], System.Globalization.NumberStyles.Float, inv, out var d) && d > 0)
                    return d;
            }
        }
        catch { }
        return 0;
    }

    // --- ports and connections --------------------------------------------

    /// <summary>Ports of a part in its own coordinates (not transformed).</summary>
    private (ObjectId Symbol, List<LocalPort> Ports) LocalPorts(PartSizeProperties part)
    {
        var symbol = _cm.GetSymbol(part, Db);
        if (symbol.IsNull)
            throw new ApiException("Plant 3D has no symbol for " + Describe(part) + ".");
        var ports = new List<LocalPort>();
        using (var x = new Db3dXData(symbol))
            foreach (Port p in x.GetBlockStaticPorts())
                if (p != null && !p.IsNull)
                    ports.Add(new LocalPort { Name = p.Name, At = p.Position, Dir = p.Direction.GetNormal(), EndType = p.EndType });
        if (ports.Count == 0)
            throw new ApiException("The symbol of " + Describe(part) + " has no ports.");
        return (symbol, ports);
    }

    private sealed class LocalPort
    {
        public string Name = "";
        public Point3d At;
        public Vector3d Dir;
        public string EndType = "";
    }

    /// <summary>The elbow of the spec with the requested bend angle; error when the size has no elbow with that angle.</summary>
    private (SpecPart Part, List<LocalPort> Ports) SelectElbow(string spec, NominalDiameter nd, double angle)
    {
        var list = new List<SpecPart>();
        using (var r = _sm.SelectParts(spec, "Elbow", nd))
            while (r.Next()) list.Add(new SpecPart(r.Current, true));
        if (list.Count == 0)
            throw new ApiException($"spec {spec} has no elbows at {Nd.Display(nd)}; make the pipe straight or pick another spec.");

        // The right bend angle; among elbows with that angle the first by description.
        var withAngle = list.Select(c => (Part: c, Angle: ElbowAngle(c))).Where(x => x.Angle > 0).ToList();
        // Angles within 0.5° match, so 89.7° picks a 90° elbow. Ties are broken by description, so
        // the choice does not depend on catalogue order.
        var part = withAngle.Where(x => Math.Abs(x.Angle - angle) < 0.5)
            .OrderBy(x => Describe(x.Part)).Select(x => x.Part).FirstOrDefault();
        if (part == null)
        {
            var available = withAngle.Select(x => x.Angle).Distinct().OrderBy(x => x)
                .Select(a => a.ToString("0.#")).ToList();
            throw new ApiException($"spec {spec} has no {angle:0.#}° elbow at {Nd.Display(nd)} (available: " +
                $"{string.Join(", ", available)}°). Use those corner angles.");
        }

        var (_, localPorts) = LocalPorts(part);
        return (part, localPorts);
    }

    private static double ElbowAngle(PartSizeProperties p)
    {
        foreach (string name in new[] { "PathAngle", "Angle", "ElbowAngle", "BendAngle" })
        {
            // Named properties are tried in this order, and the first positive value wins.
            if (double.TryParse(Prop(p, name), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0)
                return v;
        }
        try
        {
            // The definition collection also names other clauses; only "A=" is the bend angle.
            foreach (string clause in (p.Definition ?? "").Split(','))
            {
                var kv = clause.Split('=');
                if (kv.Length == 2 && kv[0].Trim().Equals("A", StringComparison.OrdinalIgnoreCase)
                    && double.TryParse(kv[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v))
                    return v;
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Places an elbow at the corner of the path: the meeting point of the elbow's two
    /// port lines comes to rest exactly on the corner point. The run ends are computed
    /// from the local geometry, as a Plant 3D elbow keeps its ports in from its corner.
    /// </summary>
    private (ObjectId Oid, Point3d A, Point3d B) PlaceAtCorner(SpecPart part, List<LocalPort> local, Point3d corner,
        Vector3d uIn, Vector3d uOut, int lineGroup, string what)
    {
        var p1 = local[0];
        var p2 = local[1];
        var d = p1.Dir - p2.Dir;
        // Solves for the point where the two port lines meet. With d = Dir1 - Dir2, k = (At1 -
        // At2)·d / |d|². For ports at (1,0,0) and (0,1,0) facing +X and +Y, d = (1,-1,0) and k =
        // 1/2 = 0.5... so the corner sits at At1 - Dir1*k. When the directions are equal, d is
        // zero and k falls back to 0.
        double k = d.LengthSqrd < 1e-12 ? 0 : (p1.At - p2.At).DotProduct(d) / d.LengthSqrd;
        var geomCorner = p1.At - p1.Dir * k;            // meeting point of the two run lines, local

        // The first port faces back along the incoming run (-uIn) and the second faces along the
        // outgoing run (uOut), so port directions point away from the elbow body.
        var R = Align(p1.Dir, p2.Dir, -uIn, uOut);
        // Moves the rotated local corner onto the path corner. Position is applied after rotation,
        // so geomCorner is transformed by R before it is subtracted.
        var position = corner - geomCorner.TransformBy(R).GetAsVector();

        var oid = PlaceAsset(part, R, position, lineGroup, what);
        // Each run stops k from the corner along its own leg, the same distance the elbow's ports
        // sit from its local corner. Both ends use the same k, so this only holds for elbows whose
        // two legs are equally long.
        var e1 = corner + (-uIn) * k;                   // first run end
        var e2 = corner + uOut * k;                     // second run end
        return (oid, e1, e2);
    }

    /// <summary>Rotation mapping (a, b) onto (a2, b2): a->a2, b->b2 over the b plane.</summary>
    private static Matrix3d Align(Vector3d a, Vector3d b, Vector3d a2, Vector3d b2)
    {
        var n1 = a.GetNormal();
        var v1 = b - n1 * b.DotProduct(n1);
        // When b is parallel to a, the plane is undefined and any perpendicular is used. Rotation
        // about a is then arbitrary.
        v1 = v1.Length < 1e-9 ? n1.GetPerpendicularVector() : v1.GetNormal();
        var w1 = n1.CrossProduct(v1);

        var n2 = a2.GetNormal();
        var v2 = b2 - n2 * b2.DotProduct(n2);
        v2 = v2.Length < 1e-9 ? n2.GetPerpendicularVector() : v2.GetNormal();
        var w2 = n2.CrossProduct(v2);

        // Both frames are right-handed orthonormal (n, v, n×v), so the result is a pure rotation
        // about the origin. Translation is applied separately by the callers.
        return Matrix3d.AlignCoordinateSystem(Point3d.Origin, n1, v1, w1, Point3d.Origin, n2, v2, w2);
    }

    /// <summary>Places a part at a rotation (= the rotation of its ports) and a position, adds it to the pipe group and returns the object.</summary>
    private ObjectId PlaceAsset(PartSizeProperties part, Matrix3d rotation, Point3d position,
        int lineGroup, string what)
    {
        var (symbol, _) = LocalPorts(part);
        var asset = new PipeInlineAsset
        {
            SymbolId = symbol
        };
        asset.SetOrientation(Vector3d.XAxis.TransformBy(rotation), Vector3d.ZAxis.TransformBy(rotation));
        asset.Position = position;

        ObjectId oid;
        using (var adder = new PipingObjectAdder(Dlm3d, Db))
        {
            if (lineGroup > 0) adder.LineGroupId = lineGroup;
            adder.Add(part, asset);
        }
        oid = asset.ObjectId;
        asset.Dispose();
        Register(what, oid, part.Type?.ToLowerInvariant() ?? "part");
        Log.Info($"{what}: {Describe(part)} at ({position.X:0.###},{position.Y:0.###},{position.Z:0.###}) #{oid.Handle}");
        return oid;
    }

    /// <summary>
    /// Places a flange from the catalogue onto a port under the port's pressure class,
    /// so that the pipe and the port end types agree. The flanged end of the flange
    /// takes the port's position and direction; the plain end continues the pipe.
    /// </summary>
    private (ObjectId Oid, PortRef Plain) PlaceFlange(string spec, NominalDiameter nd, PortRef port,
        int lineGroup, string what)
    {
        SpecPart part;
        try
        {
            part = SelectPart(spec, "Flange", nd,
                string.IsNullOrEmpty(port.PressureClass) ? null
                    : new() { ["PressureClass"] = port.PressureClass! }, what);
        }
        catch (ApiException ex) when (!string.IsNullOrEmpty(port.PressureClass))
        {
            Log.Note(ex.Message + " A flange of another pressure class is used.");
            part = SelectPart(spec, "Flange", nd, null, what);
        }

        var (_, localPorts) = LocalPorts(part);
        // If no port is flanged, port 0 is treated as the flanged end. A single-port symbol gives
        // plain == flanged.
        var flanged = localPorts.FirstOrDefault(l => IsFlanged(l.EndType)) ?? localPorts[0];
        var plain = localPorts.FirstOrDefault(l => l != flanged) ?? localPorts[^1];

        var R = Align(flanged.Dir, plain.Dir, -port.Dir, port.Dir);
        var position = port.At - flanged.At.TransformBy(R).GetAsVector();
        var oid = PlaceAsset(part, R, position, lineGroup, what);

        // The port of the flange that the pipe continues from.
        var ports = PortsOf(oid);
        // Ports are read back from the placed object, and the one nearest the transformed local
        // plain port is chosen. The PortRef returned must carry the live Port for ConnectAt.
        var plainNow = ports.OrderBy(x => x.At.DistanceTo(position + plain.At.TransformBy(R).GetAsVector())).First();
        // The flange is connected to the nozzle right away. The pipe run is connected to the plain
        // end later by RoutePipe.
        ConnectAt(port, new() { oid }, what);
        return (oid, plainNow);
    }

    // --- items on a pipe ---------------------------------------------------

    private void PlaceInline(ModelInline it)
    {
        if (it.At == null || it.At.Length < 3) throw new ApiException("'at' needs [x, y, z].");

        // Host pipe (of this change set or of the drawing).
        var host = Resolve(it.On);
        if (host.IsNull)
            throw new ApiException("'on' " + it.On + " is not a pipe of this change set or the drawing.");

        // A pipe of the change set may have been split by earlier inline items; the run
        // nearest to the requested point is the host then.
        if (it.On != null && Runs.TryGetValue(it.On, out var rs) && rs.Count > 1)
        {
            var want = Model.Pt(it.At);
            using var tr = Db.TransactionManager.StartOpenCloseTransaction();
            host = rs.OrderBy(r => tr.GetObject(r, OpenMode.ForRead) is Pipe runPipe
                    ? ((Curve3d)new LineSegment3d(runPipe.StartPoint, runPipe.EndPoint)).GetDistanceTo(want)
                    : double.MaxValue)
                .First();
            tr.Commit();
        }
        Pipe pipe;
        PartSizeProperties constructorProps;
        Point3d a, b;
        using (var tr = Db.TransactionManager.StartOpenCloseTransaction())
        {
            pipe = tr.GetObject(host, OpenMode.ForRead) as Pipe
                ?? throw new ApiException("'on' " + it.On + " is not a pipe.");
            constructorProps = pipe.PartSizeProperties;
            // The ends are read while the pipe is open.
            a = pipe.StartPoint;
            b = pipe.EndPoint;
            tr.Commit();
        }

        // The part: the host pipe's spec and size unless given, a valve unless another type is asked.
        var spec = ModelConventions.EnsureSpecLoaded(it.Spec ?? constructorProps.Spec, Log);
        var nd = string.IsNullOrWhiteSpace(it.Size) ? constructorProps.NominalDiameter : Nd.Parse(it.Size, Imperial);
        var part = SelectPart(spec, it.Type ?? "Valve", nd, it.Match, "inline " + it.Id);
        var (symbol, local) = LocalPorts(part);
        var p1 = local[0];
        var p2 = local.Count > 1 ? local[1] : local[0];

        // Position: the projection of the requested point onto the pipe axis.
        var axis = (b - a).GetNormal();
        double t = (Model.Pt(it.At) - a).DotProduct(axis);
        // The item is clamped onto the run. A point beyond an end lands at that end, and the fit
        // check below only logs a note.
        t = Math.Clamp(t, 0, a.DistanceTo(b));
        var point = a + axis * t;

        // The item is aligned to the pipe; its centre at the item's mid point of the connection points.
        double itemLength = p1.At.DistanceTo(p2.At);
        double half = itemLength / 2.0;
        if (t - half < 0.01 || t + half > a.DistanceTo(b) - 0.01)
            Log.Note($"inline {it.Id}: the item does not fit inside the pipe run at that point " +
                $"(pipe length {a.DistanceTo(b):0.##}, item length {2 * half:0.##}).");

        // Near-vertical pipes use X as the reference up direction, because Z would be parallel to
        // the axis and leave Align with no plane.
        var up = Math.Abs(axis.DotProduct(Vector3d.ZAxis)) > 0.99 ? Vector3d.XAxis : Vector3d.ZAxis;
        // The centre is the midpoint of the first two ports. For a one-port symbol the length is 0
        // and the centre is the port itself.
        var at = p1.At + (p2.At - p1.At) * 0.5;
        var R = Align(p1.Dir, Vector3d.ZAxis, -axis, up);
        var position = point - at.TransformBy(R).GetAsVector();

        var asset = new PipeInlineAsset { SymbolId = symbol };
        asset.SetOrientation(Vector3d.XAxis.TransformBy(R), Vector3d.ZAxis.TransformBy(R));
        asset.Position = position;

        ObjectId newPipe;
        // The break shortens the host and adds a run beyond the item; the pipes before it tell which run is new.
        var pipesBefore = it.On != null && Runs.ContainsKey(it.On) ? Pipes() : null;
        try
        {
            newPipe = RoutingHelper.BreakPipeWithAsset(host, asset, part, 0, 1, true);
        }
        catch (Exception ex)
        {
            throw new ApiException("Plant 3D could not insert " + Describe(part) + " into the pipe: " + ex.Message);
        }
        // When the break returns null, the asset's own id is used, because it may have been added
        // to the database directly.
        if (newPipe.IsNull) newPipe = asset.ObjectId;     // may come back in place

        try { asset.Dispose(); } catch { }
        if (newPipe.IsNull) throw new ApiException("Plant 3D did not return the inserted item.");
        // Later items on the same change-set pipe look for their run among the pieces.
        if (pipesBefore != null) Runs[it.On!].AddRange(Pipes().Except(pipesBefore));

        Register(it.Id, newPipe, part.Type?.ToLowerInvariant() ?? "inline");
        if (it.Pid != null) LinkPid(it.Id, newPipe, it.Pid, 0);
        SetProps(it.Id, newPipe, it.Props);
        Log.Info($"inline {it.Id}: {Describe(part)} on #{host.Handle} at ({point.X:0.###},{point.Y:0.###},{point.Z:0.###}) #{newPipe.Handle}");
    }

    // --- ports and connecting ----------------------------------------------

    /// <summary>Port of a part (change-set id, tag or #handle) by name, nozzle tag or number; ':' separates the key from the port name.</summary>
    private PortRef? ResolvePort(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        string basePart = key!;
        string? portName = null;
        // The last ':' splits the key. A ':' at index 0 is not a separator, so ":N1" is resolved
        // as a whole.
        int slash = key!.LastIndexOf(':');
        if (slash > 0)
        {
            basePart = key.Substring(0, slash);
            portName = key.Substring(slash + 1);
        }
        var oid = Resolve(basePart);
        if (oid.IsNull)
            throw new ApiException("'" + basePart + "' is neither an id of this change set nor a tag or #handle in the drawing.");
        var ports = PortsOf(oid);
        if (ports.Count == 0)
            throw new ApiException(basePart + " has no connection ports.");

        PortRef? port;
        if (portName != null)
        {
            port = ports.FirstOrDefault(p => string.Equals(p.Name, portName, StringComparison.OrdinalIgnoreCase))
                ?? ports.FirstOrDefault(p => p.NozzleTag != null && p.NozzleTag.Equals(portName, StringComparison.OrdinalIgnoreCase));
            // "N1" both as the port's nozzle number and as port index (ports are numbered from 1).
            if (port == null)
            {
                int k = ModelReader.NozzleIndex(portName);
                if (k > 0)
                    port = ports.FirstOrDefault(p => ModelReader.NozzleIndex(p.Name) == k)
                        ?? (k <= ports.Count ? ports[k - 1] : null);
            }
            if (port == null)
                throw new ApiException($"{basePart} has no port '{portName}'. Ports: {string.Join(", ", ports.Select(p => p.Name + (p.NozzleTag != null ? " (" + p.NozzleTag + ")" : "")))}.");
        }
        else
        {
            // Without a port name, the first unconnected port is used, or port 0 when all are
            // taken.
            port = ports.FirstOrDefault(p => !IsConnected(p)) ?? ports[0];
        }
        return port;
    }

    /// <summary>All connection ports of an object, with their nozzle tag, pressure class and end type where present.</summary>
    private List<PortRef> PortsOf(ObjectId oid)
    {
        var list = new List<PortRef>();
        using var tr = Db.TransactionManager.StartOpenCloseTransaction();
        var p = tr.GetObject(oid, OpenMode.ForRead) as Part;
        if (p != null)
            foreach (Port port in p.GetPorts(PortType.All))
            {
                if (port == null || port.IsNull) continue;
                // Duplicate ports, with the same name at the same position, are skipped.
                if (list.Any(x => x.Name == port.Name && x.At.DistanceTo(port.Position) < 1e-6)) continue;
                var r = new PortRef { Owner = oid, Port = port, At = port.Position, Dir = port.Direction.GetNormal(), EndType = port.EndType, Name = port.Name };
                // Nozzle-specific attributes come from the data link of the nozzle row.
                try
                {
                    int nz = p is Equipment ? ModelReader.NozzleIndex(port.Name) : 0;
                    // Equipment nozzles have their own data rows, keyed by nozzle index. Other
                    // parts use the object's main row.
                    PpObjectId po = nz > 0 ? Dlm.MakeAcPpObjectId(oid, nz) : Dlm.MakeAcPpObjectId(oid);
                    var vals = Dlm.GetProperties(po, new System.Collections.Specialized.StringCollection { "Tag", "PressureClass", "EndType" }, true);
                    if (vals.Count == 3)
                    {
                        if (nz > 0 && !string.IsNullOrEmpty(vals[0])) r.NozzleTag = vals[0];
                        if (!string.IsNullOrEmpty(vals[1])) r.PressureClass = vals[1];
                        // The end type from data only fills in when the port geometry has none.
                        if (string.IsNullOrEmpty(r.EndType) && !string.IsNullOrEmpty(vals[2])) r.EndType = vals[2];
                    }
                }
                catch { }
                list.Add(r);
            }
        tr.Commit();
        return list;
    }

    private sealed class PortRef
    {
        public ObjectId Owner;
        public Port Port;
        public Point3d At;
        public Vector3d Dir;
        public string EndType = "";
        public string Name = "";
        public string? NozzleTag;
        public string? PressureClass;
    }

    private ConnectionManager? _conn;
    private ConnectionManager Conn => _conn ??= new ConnectionManager();

    private bool IsConnected(PortRef p)
    {
        try { return Conn.IsConnected(new Pair { ObjectId = p.Owner, Port = p.Port }); }
        catch { return false; }
    }

    /// <summary>Connects a port to the touching port of the first other object in the list that has one.</summary>
    private void ConnectAt(PortRef port, List<ObjectId> candidates, string what)
    {
        foreach (var c in candidates)
        {
            if (c == port.Owner) continue;
            // Ports within 0.01 drawing units count as touching.
            var other = PortsOf(c).FirstOrDefault(o => o.At.DistanceTo(port.At) < 1e-2);
            if (other == null) continue;
            try
            {
                var a = new Pair { ObjectId = port.Owner, Port = port.Port };
                var b = new Pair { ObjectId = c, Port = other.Port };
                // The first touching candidate ends the search, whatever the outcome. Later
                // candidates are never tried.
                if (Conn.IsConnected(a))
                {
                    Log.Info($"{what}: {port.Name} already connected");
                    return;
                }
                // Ask Plant 3D first: parts whose ends it does not accept as a pair (for
                // example flange against plain end) stay unconnected without aborting the run.
                if (!Conn.CanConnect(a, b))
                {
                    Log.Note($"{what}: Plant 3D will not connect {port.Name} ({port.EndType}) of #{port.Owner.Handle} to {other.Name} ({other.EndType}) of #{c.Handle}; the ends meet but stay unconnected (end types differ?).");
                    return;
                }
                Conn.Connect(a, b);
                Log.Info($"{what}: connected #{port.Owner.Handle}:{port.Name} to #{c.Handle}:{other.Name}");
                return;
            }
            catch (Exception ex)
            {
                Log.Note($"{what}: connection failed ({ex.Message}).");
                return;
            }
        }
    }

    // --- update and delete --------------------------------------------------

    /// <summary>Properties of an existing object; equipment and supports may be moved, everything else must be deleted and re-created.</summary>
    public void Apply(ModelUpdate u)
    {
        try
        {
            var oid = Resolve(u.Ref);
            if (oid.IsNull) { Log.Error("update: nothing matches '" + u.Ref + "'"); return; }
            SetProps(u.Ref, oid, u.Props);

            if (u.MoveBy != null && u.MoveBy.Length >= 3)
            {
                using var tr = Db.TransactionManager.StartTransaction();
                var ent = tr.GetObject(oid, OpenMode.ForWrite) as Entity;
                // Only equipment and supports are moved. Properties were already set above even
                // when the move is refused.
                if (ent is Equipment or Support)
                {
                    ent!.TransformBy(Matrix3d.Displacement(new Vector3d(u.MoveBy[0], u.MoveBy[1], u.MoveBy[2])));
                    Log.Info($"moved {u.Ref} by ({u.MoveBy[0]},{u.MoveBy[1]},{u.MoveBy[2]})");
                    Log.Note(u.Ref + " was moved; pipes connected to it were not rerouted.");
                }
                else
                {
                    Log.Error("update " + u.Ref + ": only equipment and supports can be moved (delete and recreate pipes).");
                }
                tr.Commit();
            }
        }
        catch (Exception e) { Log.Error("update " + u.Ref, e); }
    }

    public void Delete(string key)
    {
        try
        {
            var oid = Resolve(key);
            if (oid.IsNull) { Log.Error("delete: nothing matches '" + key + "'"); return; }
            // Disconnect first (pipes attached to the part), then erase.
            try { RoutingHelper.DisconnectPart(oid, true); }
            catch (Exception ex) { Log.Info("disconnect " + key + ": " + ex.Message); }
            using var tr = Db.TransactionManager.StartTransaction();
            var o = tr.GetObject(oid, OpenMode.ForWrite);
            if (!o.IsErased) o.Erase();
            tr.Commit();
            Log.Info("deleted " + key);
        }
        catch (Exception e) { Log.Error("delete " + key, e); }
    }

    /// <summary>A change-set id or a 'tag' / '#handle' from the drawing.</summary>
    public ObjectId Resolve(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return ObjectId.Null;
        // Change-set ids take precedence over handles and tags.
        if (Ids.TryGetValue(key!, out var oid)) return oid;
        if (key.StartsWith("#"))
        {
            try
            {
                // Handles are hexadecimal after '#'. Bad input or an erased object gives Null, not
                // an error.
                var h = new Handle(Convert.ToInt64(key.Substring(1), 16));
                var only = Db.GetObjectId(false, h, 0);
                return only.IsErased ? ObjectId.Null : only;
            }
            catch { return ObjectId.Null; }
        }
        var matches = FindByTag(key);
        if (matches.Count > 1)
            throw new ApiException($"Tag '{key}' matches {matches.Count} parts ({string.Join(", ", matches.Select(h => "#" + h.Handle))}). Use a #handle instead.");
        return matches.Count == 1 ? matches[0] : ObjectId.Null;
    }

    /// <summary>The pipes in model space.</summary>
    private HashSet<ObjectId> Pipes()
    {
        using var tr = Db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForRead);
        var pipes = ms.Cast<ObjectId>().Where(oid => tr.GetObject(oid, OpenMode.ForRead) is Pipe).ToHashSet();
        tr.Commit();
        return pipes;
    }

    private List<ObjectId> FindByTag(string tag)
    {
        var list = new List<ObjectId>();
        using var tr = Db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForRead);
        foreach (ObjectId oid in ms)
        {
            var obj = tr.GetObject(oid, OpenMode.ForRead);
            if (obj is not Part) continue;
            // Connector objects are skipped, so tags only match real parts.
            if (Autodesk.ProcessPower.AcPp3dObjectsUtils.Runtime.IsPnP3dConnector(oid)) continue;
            string? t = null;
            try
            {
                var vals = Dlm.GetProperties(oid, new System.Collections.Specialized.StringCollection { "Tag" }, true);
                if (vals.Count == 1) t = vals[0];
            }
            catch { }
            // Tags are compared without a trailing '?'.
            if (!string.IsNullOrEmpty(t) && string.Equals(t!.TrimEnd('?'), tag.TrimEnd('?'), StringComparison.OrdinalIgnoreCase))
                list.Add(oid);
        }
        tr.Commit();
        return list;
    }

    // --- data link with the P&ID -------------------------------------------

    /// <summary>Copies the data of a P&amp;ID item (#handle or tag) onto the line group and onto the 3D part.</summary>
    private void LinkPid(string key, ObjectId oid, string pid, int lineGroup)
    {
        try
        {
            int rowP = PidTo3d.ResolveRow(pid);
            if (rowP <= 0)
                { Log.Error(key + ": no P&ID item matches '" + pid + "' (use read_pid_for_3d)"); return; }
            string label = PidTo3d.Describe(rowP);
            if (lineGroup > 0)
            {
                bool takenLg = PidTo3d.CopyToLineGroup(rowP, lineGroup);
                Log.Info($"{key}: line group {(takenLg ? "took" : "did not take")} the data of {label}");
                if (!takenLg)
                    Log.Note(key + ": Plant 3D did not copy the line data of " + label + " onto the 3D line group.");
            }
            if (oid.IsNull) return;
            int rowP3d = Dlm.FindAcPpRowId(oid);
            if (PidTo3d.CopyToPart(rowP, rowP3d))
                Log.Info(key + ": linked to " + label);
            else
                Log.Note(key + ": Plant 3D did not copy the data of " + label + " onto the part (no mapped properties for this class?).");
        }
        catch (Exception e)
        {
            Log.Error(key + ": link to P&ID '" + pid + "'", e);
        }
    }

    private void Register(string? key, ObjectId oid, string what)
    {
        if (!string.IsNullOrEmpty(key)) Ids[key!] = oid;
        // Objects without a key are listed under their handle.
        Created.Add((key ?? "#" + oid.Handle, oid, what));
    }

    /// <summary>Sets catalogue or user properties on the object's data row.</summary>
    private void SetProps(string key, ObjectId oid, Dictionary<string, string>? props)
    {
        if (props == null || props.Count == 0) return;
        int row;
        try { row = Dlm.FindAcPpRowId(oid); }
        catch (Exception e) { Log.Error(key + ": no data row (" + e.Message + ")"); return; }
        SetRowProps(key, row, props);
    }

    private void SetRowProps(string key, int row, Dictionary<string, string> props)
    {
        foreach (var (name, value) in props)
        {
            try
            {
                Dlm.SetProperties(row, new System.Collections.Specialized.StringCollection { name }, new System.Collections.Specialized.StringCollection { value });
                var back = Dlm.GetProperties(row, new System.Collections.Specialized.StringCollection { name }, true);
                // Unknown, read-only and computed properties (a Tag from its tag format)
                // refuse a set without an error; reading back tells.
                if (back.Count != 1 || back[0] != value)
                    Log.Error($"{key}: could not set {name}={value} (unknown property, read-only, or computed by a tag format)");
            }
            catch (Exception ex)
            {
                Log.Error($"{key}: could not set {name}={value}", ex);
            }
        }
    }
}
