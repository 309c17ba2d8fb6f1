using System.Collections.Specialized;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PnIDObjects;
using Autodesk.ProcessPower.PnPCommonDbx;

namespace pidgen;

sealed class Drawer(Database db, DataLinksManager dlm, Log log)
{
    public Database Db { get; } = db;
    public DataLinksManager Dlm { get; } = dlm;
    public Log Log { get; } = log;

    // Item or line id -> drawing row number
    public Dictionary<string, int> Rows { get; } = new(StringComparer.OrdinalIgnoreCase);
    // Item or line id -> ObjectId
    public Dictionary<string, ObjectId> Ids { get; } = new(StringComparer.OrdinalIgnoreCase);

    public void Create(Layout layout)
    {
        // Before lines, so attachment points and nozzles exist when lines connect.
        PlaceAssets(layout.Equipment, "equipment", hosted: false);
        PlaceAssets(layout.Instruments, "instrument", hosted: false);
        PlaceAssets(layout.Offpage, "offpage", hosted: false);

        foreach (var line in layout.Lines)
            DrawLine(line);

        // After lines, so an inline asset can take its angle from the pipe it sits on.
        PlaceAssets(layout.Inline, "inline", hosted: true);

        foreach (var item in layout.Equipment.Concat(layout.Instruments).Concat(layout.Offpage).Concat(layout.Inline)
                                             .Where(i => i.Label != null))
            AddLabel(item.Id, item.Label!, item.LabelAt, isLine: false);

        foreach (var line in layout.Lines.Where(l => l.Label != null))
            AddLabel(line.Id, line.Label!, line.LabelAt, isLine: true);
    }

    /// <summary>
    /// An item, a line, or "#" followed by a handle. #handles are how you refer to an
    /// untagged item, or to one that already has a tag.
    /// </summary>
    public ObjectId Resolve(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return ObjectId.Null;

        // Ids registered in this run take precedence over a tag already in the drawing.
        if (Ids.TryGetValue(key, out var id))
            return id;

        if (key.StartsWith("#"))
        {
            try
            {
                // The text after # is read as hexadecimal. A malformed or unknown handle gives
                // Null through the catch rather than an error.
                var handle = new Handle(Convert.ToInt64(key[1..], 16));
                var found = Db.GetObjectId(false, handle, 0);
                // An erased object's handle still resolves, so it is filtered out here.
                return found.IsErased ? ObjectId.Null : found;
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        // A tag can be repeated, but line segments of a run all share the group's tag, and a
        // connection should not land on just one of them.
        var matches = FindByTag(key);
        // Two or more matches are refused rather than resolved to the first.
        if (matches.Count > 1)
            throw new ApiException($"Tag '{key}' matches {matches.Count} objects " +
                $"({string.Join(", ", matches.Select(h => "#" + h.Handle))}). Use a #handle instead.");
        return matches.Count == 1 ? matches[0] : ObjectId.Null;
    }

    /// <summary>Every object whose tag matches, including the ? inside a line segment's tag.</summary>
    public List<ObjectId> FindByTag(string tag)
    {
        List<ObjectId> found = [];
        using var tr = Db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            var obj = tr.GetObject(id, OpenMode.ForRead);
            var objTag = obj is Asset a ? a.TagValue : (obj as LineSegment)?.TagValue;
            // The trailing ? is trimmed on both sides, as preview compares (Api.Same).
            if (objTag != null && string.Equals(objTag.TrimEnd('?'), tag.TrimEnd('?'), StringComparison.OrdinalIgnoreCase))
                found.Add(id);
        }
        tr.Commit();
        return found;
    }

    private void PlaceAssets(List<Item> items, string kind, bool hosted)
    {
        if (items.Count == 0) return;

        // Asset locations are writable only while the adder is open; closing it commits them.
        using var adder = new AssetAdder(Db, true);
        foreach (var item in items)
        {
            try
            {
                var pt = new Point3d(item.X, item.Y, 0);
                // An explicit rotation, given in degrees, wins. Otherwise a hosted asset takes the
                // angle of the nearest pipe and anything else stays at 0.
                var rotation = item.Rotation != null ? Deg(item.Rotation.Value) : hosted ? HostAngle(pt) : 0.0;
                var row = adder.Add(pt, rotation, item.Style, new Scale3d(item.Scale));

                // A failure after Add still leaves the asset placed and registered; only the
                // remaining steps for that item are skipped.
                Register(item.Id, row);
                SetProps(item.Id, row, item.Props);
                if (item.LinkTo.HasValue)
                    LinkConnector(item.Id, row, item.LinkTo.Value);
                Log.Info($"{kind} {item.Id}: {item.Style} at ({item.X},{item.Y}) row={row}");
            }
            catch (Exception e)
            {
                // One bad item is logged and the rest of the batch still gets placed.
                Log.Error($"{kind} {item.Id} ({item.Style})", e);
            }
        }
    }

    private void DrawLine(Line line)
    {
        try
        {
            var pts = line.Points.Select(p => new Point3d(p[0], p[1], 0)).ToList();
            if (pts.Count < 2)
            {
                Log.Error($"line {line.Id}: needs at least 2 points");
                return;
            }

            var fromId = Resolve(line.From);
            var toId = Resolve(line.To);
            // An unknown endpoint is reported, but the line is still drawn, just without snapping
            // there.
            if (line.From != null && fromId.IsNull) Log.Error($"line {line.Id}: unknown 'from' {line.From}");
            if (line.To != null && toId.IsNull) Log.Error($"line {line.Id}: unknown 'to' {line.To}");

            // The pipe's end goes on the asset's boundary, in the direction the rest of the run
            // comes from: a valve's middle, an equipment's edge.
            if (!fromId.IsNull) SnapEnd(fromId, pts, atStart: true);
            if (!toId.IsNull) SnapEnd(toId, pts, atStart: false);

            var collection = new Point3dCollection(pts.ToArray());
            // CreateNozzle adds a point where the pipe meets an asset.
            int row;
            using (var adder = new LineSegmentAdder(Db, true) { CreateConnections = true, CreateNozzle = true, MergeGroups = false, MergeLines = false })
                row = adder.Add(collection, line.Style);
            Register(line.Id, row);
            Log.Info($"line {line.Id}: {line.Style} {string.Join(" ", pts.Select(p => $"({p.X:0.###},{p.Y:0.###})"))} row={row}");

            // Make sure the line is attached to what was asked for before trusting it.
            if (!fromId.IsNull) EnsureConnected(line.Id, fromId, line.From!, AssetContext.Start);
            if (!toId.IsNull) EnsureConnected(line.Id, toId, line.To!, AssetContext.End);

            SetProps(line.Id, row, line.Props);
            if (line.GroupProps.Count > 0)
            {
                // Ids[line.Id] is present because Register ran just before. If Register found no
                // object, the KeyNotFoundException is caught below as a line error.
                var groupId = new LineGroupManager(Dlm).GroupId(Ids[line.Id]);
                SetProps(line.Id + " (group)", groupId, line.GroupProps);
            }
        }
        catch (Exception e)
        {
            Log.Error($"line {line.Id}", e);
        }
    }

    /// <summary>
    /// Lead the run into an asset at 90 degrees, and move the end there.
    /// </summary>
    private void SnapEnd(ObjectId assetId, List<Point3d> pts, bool atStart)
    {
        // The end point and its neighbour set the direction of approach; a line always has at
        // least two points here, because DrawLine stops earlier otherwise.
        int endIx = atStart ? 0 : pts.Count - 1, priorIx = atStart ? 1 : pts.Count - 2;
        var end = pts[endIx];
        var prior = pts[priorIx];

        // An off-page connector must connect with its label: connecting the pipe to whichever
        // attachment point is nearest splits it between the connector's two lead lines, and the
        // connection is refused. So the lead heads for the label, off the connector's edge.
        var attach = NearestAttachment(assetId, IsOffPage(assetId) ? prior : end);
        pts[endIx] = attach;

        // Only an axis-aligned approach gets a corner added; a diagonal last section is left to
        // meet the attachment point as it is.
        var headingHorizontal = Math.Abs(end.Y - prior.Y) < 1e-6;
        var headingVertical = Math.Abs(end.X - prior.X) < 1e-6;
        Point3d? extra = null;
        if (headingHorizontal && Math.Abs(attach.Y - prior.Y) > 1e-6)
            extra = new Point3d(prior.X, attach.Y, 0);
        else if (headingVertical && Math.Abs(attach.X - prior.X) > 1e-6)
            extra = new Point3d(attach.X, prior.Y, 0);
        // The snapped end already lies on the approach's axis, so moving it was enough.
        if (extra == null) return;

        if (pts.Count == 2)
        {
            // With only two points, a point part way along and a corner beside it are added,
            // so the lead stays square.
            var dir = (end - prior).GetNormal();
            // The lead runs at most one unit before turning, or half the segment if it is shorter.
            // For a segment from (0,0) to (10,0), mid is (1,0); from (0,0) to (1,0), mid is
            // (0.5,0).
            var mid = prior + dir * Math.Min(1.0, end.DistanceTo(prior) / 2);
            var corner = headingHorizontal
                ? new Point3d(mid.X, attach.Y, 0) : new Point3d(attach.X, mid.Y, 0);
            // Inserting both at index 1 in reverse order leaves prior, mid, corner, attach for the
            // start. For the end the order is prior, mid, corner, attach, with prior kept at index
            // 0.
            if (atStart) { pts.Insert(1, mid); pts.Insert(1, corner); }
            else { pts.Insert(1, mid); pts.Insert(2, corner); }
        }
        else
            pts.Insert(atStart ? 1 : pts.Count - 1, extra.Value);
    }

    private bool IsOffPage(ObjectId assetId)
    {
        using var tr = Db.TransactionManager.StartOpenCloseTransaction();
        var off = tr.GetObject(assetId, OpenMode.ForRead) is Asset a && a.Type == AssetType.OPC;
        tr.Commit();
        return off;
    }

    /// <summary>
    /// The asset boundary point nearest to <paramref name="near"/>. Real attachment points where
    /// there are any; otherwise either end of each edge midline, which is where a pipe's unbroken
    /// symbol wants to start and end: the middle of a valve, the middle of an equipment's side.
    /// </summary>
    private Point3d NearestAttachment(ObjectId assetId, Point3d near)
    {
        List<Point3d> candidates;
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            var asset = (Asset)tr.GetObject(assetId, OpenMode.ForRead);
            candidates = asset.AttachmentPoints.Cast<Point3d>().ToList();
            if (candidates.Count == 0)
            {
                var g = asset.GeometricExtents;
                double cx = (g.MinPoint.X + g.MaxPoint.X) / 2, cy = (g.MinPoint.Y + g.MaxPoint.Y) / 2;
                candidates.AddRange(new[]
                {
                    new Point3d(g.MinPoint.X, cy, 0), new Point3d(g.MaxPoint.X, cy, 0), // left, right
                    new Point3d(cx, g.MinPoint.Y, 0), new Point3d(cx, g.MaxPoint.Y, 0), // bottom, top
                });
            }
            tr.Commit();
        }
        // There is always at least one candidate, either real attachment points or the four edge
        // midpoints.
        return candidates.OrderBy(p => p.DistanceTo(near)).First();
    }

    /// <summary>
    /// Checks the line is now connected to the asset, and asks for the connection if it is not.
    /// </summary>
    private void EnsureConnected(string lineKey, ObjectId assetId, string assetKey, AssetContext fallback)
    {
        var lineId = Ids[lineKey];
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            var asset = (Asset)tr.GetObject(assetId, OpenMode.ForRead);
            // The asset's own list of segments is what counts as connected, whatever the adder
            // reported.
            bool connected = asset.LineSegmentIds.Cast<ObjectId>().Contains(lineId);
            tr.Commit();
            if (connected)
            {
                Log.Info($"  {lineKey} connected to {assetKey}");
                return;
            }
        }

        try
        {
            LineUtil.ConnectLineWithAsset(lineId, assetId);
            Log.Info($"  {lineKey} connected to {assetKey} (explicit)");
        }
        catch (Exception e)
        {
            // This is a note, not an error, because the line exists and only the link is missing.
            Log.Note($"{lineKey} could not be connected to {assetKey} ({e.Message}). " +
                "Approach that port from another direction, or connect it by hand in Plant 3D.");
        }
    }

    /// <summary>
    /// The direction of the line segment nearest to the point, used to orientate an inline asset.
    /// </summary>
    private double HostAngle(Point3d pt)
    {
        // The shortest distance to a line, and that line's orientation, gives the angle and the
        // closest match at once. A strict "between vertices" test misses a point that lands exactly
        // on a vertex, or half a unit away from where the line actually sits.
        double best = double.MaxValue, angle = 0;
        using (var tr = Db.TransactionManager.StartOpenCloseTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not LineSegment ln) continue;
                var verts = ln.Vertices;
                // Each pair of consecutive vertices is one straight section measured separately.
                for (int i = 0; i + 1 < verts.Count; i++)
                {
                    double d = new LineSegment3d(verts[i], verts[i + 1]).GetDistanceTo(pt);
                    if (d < best) { best = d; angle = Math.Atan2(verts[i + 1].Y - verts[i].Y, verts[i + 1].X - verts[i].X); }
                }
            }
            tr.Commit();
        }
        // Distances up to 0.01 count as on the pipe. MaxValue means no line exists, so the angle
        // stays 0 with no note.
        if (best > 0.01 && best < double.MaxValue)
            Log.Note($"inline point ({pt.X},{pt.Y}) is {best:0.###} off the nearest line, so it may not be inserted into the pipe");
        return angle;
    }

    public void Apply(Update u)
    {
        try { ApplyUpdate(u); }
        catch (Exception e) { Log.Error($"update {u.Ref}", e); }
    }

    private void ApplyUpdate(Update u)
    {
        var id = Resolve(u.Ref);
        if (id.IsNull) { Log.Error($"update: nothing matches '{u.Ref}'"); return; }

        // Updates work by row number, so an object found by handle or tag is mapped to its row
        // first.
        int row = Dlm.FindAcPpRowId(id);
        SetProps(u.Ref, row, u.Props);

        if (u.GroupProps.Count > 0)
        {
            int groupRow = new LineGroupManager(Dlm).GroupId(id);
            // A non-positive group id means the object is not a line segment.
            if (groupRow > 0) SetProps(u.Ref + " (group)", groupRow, u.GroupProps);
            else Log.Error($"update {u.Ref}: groupProps only apply to lines");
        }

        if (u.Unlink)
        {
            // Unlinking runs before LinkTo, so one update can replace a link in a clear order.
            try { OffPage.Disconnect(Dlm, row); Log.Info($"unlinked {u.Ref}"); }
            catch (Exception e) { Log.Error($"unlink {u.Ref}", e); }
        }
        if (u.LinkTo.HasValue)
            LinkConnector(u.Ref, row, u.LinkTo.Value);

        if (u.MoveTo != null)
        {
            using var tr = Db.TransactionManager.StartTransaction();
            // Only assets are moved; a line segment fails the cast but the transaction is still
            // committed harmlessly.
            if (tr.GetObject(id, OpenMode.ForWrite) is Asset asset)
            {
                var target = new Point3d(u.MoveTo[0], u.MoveTo[1], 0);
                // The move is a displacement from the current insertion point, so rotation and
                // scale are kept.
                asset.TransformBy(Matrix3d.Displacement(target - asset.Position));
                Log.Info($"moved {u.Ref} to ({target.X},{target.Y})");
            }
            else Log.Error($"update {u.Ref}: only equipment, valves and instruments can be moved");
            tr.Commit();
        }
    }

    /// <summary>
    /// Erases a line with its annotations, or an asset.
    /// </summary>
    public void Delete(string key)
    {
        try
        {
            var id = Resolve(key);
            if (id.IsNull) { Log.Error($"delete: nothing matches '{key}'"); return; }

            using var tr = Db.TransactionManager.StartTransaction();
            var obj = tr.GetObject(id, OpenMode.ForRead);
            if (obj is LineSegment ls)
            {
                // Annotations' IsErased lags behind until the database is updated, so check the
                // cast objects rather than the ids.
                foreach (ObjectId annId in ls.Annotations)
                    if (!annId.IsErased && tr.GetObject(annId, OpenMode.ForWrite) is Entity e
                        && !e.IsErased)
                        e.Erase();
            }
            // Deleting a line can already erase the segment along with its annotations, so it is
            // checked before erasing.
            if (!obj.IsErased) { obj.UpgradeOpen(); obj.Erase(); }
            tr.Commit();
            Log.Info($"deleted {key}");
        }
        catch (Exception e) { Log.Error($"delete {key}", e); }
    }

    /// <summary>Connects two off-page connectors, replacing any prior link.</summary>
    private void LinkConnector(string key, int row, int otherRow)
    {
        try
        {
            // Linking is only attempted from an off-page connector; the other row isn't checked
            // here.
            if (!OffPage.IsConnector(Dlm, row))
            {
                Log.Error($"{key}: only off-page connectors can be linked");
                return;
            }
            OffPage.Connect(Dlm, row, otherRow);
            var other = OffPage.Describe(Dlm, otherRow);
            Log.Info($"linked {key} to connector {other.Handle} in {other.Drawing}");
        }
        catch (Exception e) { Log.Error($"link {key} to row {otherRow}", e); }
    }

    private void Register(string? key, int row)
    {
        // An item without an id is still kept under a made-up key, so its row stays reachable.
        key ??= "#row" + row;
        Rows[key] = row;
        var ids = Dlm.FindAcPpObjectIds(row);
        // Only the first object of the row is kept. A row with no objects leaves Ids unchanged, so
        // Resolve can't find that key.
        if (ids.Count > 0) Ids[key] = Dlm.MakeAcDbObjectId(ids.First!.Value);
    }

    private void SetProps(string key, int row, Dictionary<string, string>? props)
    {
        if (props == null) return;
        // Set one property at a time and read it back, so one that is not applied is reported.
        foreach (var (name, value) in props)
        {
            if (!TrySet(row, name, value))
                Log.Error($"{key}: could not set {name}={value} " +
                    $"(unknown property, or computed by a tag format)");
        }
    }

    private bool TrySet(int row, string name, string value)
    {
        try
        {
            Dlm.SetProperties(row, new StringCollection { name }, new StringCollection { value });
            var back = Dlm.GetProperties(row, new StringCollection { name }, true);
            // A value that reads back differently, for example one rewritten by a tag format,
            // counts as not set.
            return back.Count == 1 && back[0] == value;
        }
        catch { return false; }
    }

    private void AddLabel(string? key, string style, double[]? at, bool isLine)
    {
        // Items that failed to place were never registered, so their labels are skipped silently.
        if (key == null || !Ids.TryGetValue(key, out var target)) return;
        try
        {
            var styleId = PnIDStyleUtils.GetStyleIdFromName(style, true);
            if (styleId.IsNull) { Log.Error($"{key}: unknown label style '{style}'"); return; }

            // Positions in the layout are 2D, so Z is always 0.
            var pt = at != null ? new Point3d(at[0], at[1], 0) : DefaultLabelPoint(target, isLine);

            var ann = new PnIDAnnotation();
            ann.Create(pt, styleId, target);
            Log.Info($"label {key}: {style} at ({pt.X:0.###},{pt.Y:0.###})");
        }
        catch (Exception e) { Log.Error($"label {key} ({style})", e); }
    }

    /// <summary>Where a label lands by default: just below the item, or above a line.</summary>
    private Point3d DefaultLabelPoint(ObjectId target, bool isLine)
    {
        using var tr = Db.TransactionManager.StartTransaction();
        var obj = (Entity)tr.GetObject(target, OpenMode.ForRead);
        Point3d pt;
        if (isLine && obj is LineSegment ls)
        {
            var v = ls.Vertices.Cast<Point3d>().ToList();
            var segs = Enumerable.Range(0, v.Count - 1).Select(i => (a: v[i], b: v[i + 1])).ToList();
            // The longest horizontal section, so the label lies along it.
            var seg = segs
                .Where(s => Math.Abs(s.a.Y - s.b.Y) < 1e-6)
                .DefaultIfEmpty(segs[0])
                .OrderByDescending(s => s.a.DistanceTo(s.b)).First();
            // The label sits 0.25 units above the midpoint of the chosen section.
            pt = new Point3d((seg.a.X + seg.b.X) / 2, (seg.a.Y + seg.b.Y) / 2 + 0.25, 0);
        }
        else
        {
            var g = obj.GeometricExtents;
            // The label is centred under the item, 0.4 units below its lowest extent.
            pt = new Point3d((g.MinPoint.X + g.MaxPoint.X) / 2, g.MinPoint.Y - 0.4, 0);
        }
        tr.Commit();
        return pt;
    }

    private static double Deg(double d) => d * Math.PI / 180;
}
