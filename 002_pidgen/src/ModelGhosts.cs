using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;

namespace pidgen
{
    /// <summary>
    /// Preview ghosts for a model.json change set: equipment bodies, nozzle
    /// guides, pipe tubes, wire boxes and labels, collected in a GhostSketch
    /// rather than written to the drawing.
    /// </summary>
    internal static class ModelGhosts
    {
        /// <summary>Ghost sketch for a change set; parts the set deletes are
        /// drawn red at their current (about to disappear) position, updated
        /// parts are marked with their changed properties.</summary>
        public static GhostSketch ForChangeSet(Database db, ModelChangeSet cs,
            ModelReader.ModelInfo model, Log log)
        {
            var ghost = new GhostSketch(db);
            ModelLayout add = cs.Create ?? new ModelLayout();
            // Plant coordinates are inches in an imperial project and millimetres otherwise, so
            // one inch of offset is 1.0 or 25.4 drawing units.
            double unit = ModelConventions.ProjectImperial() ? 1.0 : 25.4;
            double span = 0;                   // drawing scale, for label height
            void Span(double[] a) { if (a != null) foreach (double v in a) span = Math.Max(span, Math.Abs(v)); }
            foreach (var p in model.Parts) { Span(p.Extents); Span(p.At); }
            foreach (var e in add.Equipment) Span(e.At);
            foreach (var p in add.Pipes) foreach (var pt in (p.Points ?? new List<double[]>())) Span(pt);
            foreach (var l in add.Inline) Span(l.At);
            // Label height is 3% of the largest absolute coordinate seen, never below three
            // inches; a model reaching 10000 mm gets 300 mm text.
            double height = Math.Max(3 * unit, span * 0.03);

            // ---- deletions: red boxes over the current extents ----
            foreach (string r in cs.Delete)
            {
                // A ref that no longer resolves, or a part without extents, gets no ghost rather
                // than failing the whole preview.
                var part = ModelChanges.Find(model, r, out _);
                if (part?.Extents == null) continue;
                ghost.WireBox(part.Extents, 1);
                // Labels sit one inch above the box top at its min X/Y corner; extents are read as
                // minX, minY, minZ, maxX, maxY, maxZ.
                ghost.Text3(new Point3d(part.Extents[0], part.Extents[1],
                    part.Extents[5] + unit), "- " + (part.Tag ?? part.PartType ?? r),
                    1, height);
            }

            // ---- updates: marked boxes ----
            foreach (var u in cs.Update)
            {
                var part = ModelChanges.Find(model, u.Ref, out _);
                if (part?.Extents == null) continue;
                ghost.WireBox(part.Extents, 30);
                var props = u.Props.Select(x => x.Key + "=" + x.Value).ToList();
                ghost.Text3(new Point3d(part.Extents[0], part.Extents[1],
                    part.Extents[5] + unit), "~ " + (part.Tag ?? part.PartType ?? u.Ref)
                    + (props.Count > 0 ? ": " + string.Join(", ", props) : ""), 30, height);
                // A moveBy shorter than three values is ignored, so no moved box is drawn.
                if (u.MoveBy != null && u.MoveBy.Length >= 3)
                {
                    // Both corners shift by the same vector, so the moved box keeps the original
                    // size.
                    var to = new[] { part.Extents[0] + u.MoveBy[0], part.Extents[1] + u.MoveBy[1],
                        part.Extents[2] + u.MoveBy[2], part.Extents[3] + u.MoveBy[0],
                        part.Extents[4] + u.MoveBy[1], part.Extents[5] + u.MoveBy[2] };
                    ghost.WireBox(to, 4);
                }
            }

            // ---- additions: equipment bodies ----
            var newPorts = new Dictionary<string, List<(Point3d at, Vector3d dir)>>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var eq in add.Equipment)
            {
                // Equipment without a full X/Y/Z position cannot be placed and gets neither a body
                // nor a label.
                if (eq.At == null || eq.At.Length < 3) continue;
                Point3d at = Model.Pt(eq.At);
                Extents3d? ext = null;
                try
                {
                    var type = EquipmentTypes.Load(eq.Package).Item1;
                    Equipment made = null;
                    using (var h = new EquipmentHelperScope())
                    {
                        // Each step of building the entity is tried on its own, so a failed
                        // project mapping or scaling still leaves the loaded type to draw.
                        try { type = h.Helper.MakeEquipmentForProject(type) ?? type; } catch { }
                        try { type.ScaleToProject(); } catch { }
                        try
                        {
                            made = h.Helper.CreateEquipmentEntity(type, string.Empty, 1.0,
                                                                  db,
                                                                  out PartSizeProperties psp,
                                                                  out var psc);
                        }
                        catch { }
                    }
                    // The entity is only built in memory and handed to the sketch, never appended
                    // to the drawing.
                    if (made != null)
                    {
                        made.Position = at;
                        if (Math.Abs(eq.Rotation) > 1e-9)
                            made.Rotation = eq.Rotation * Math.PI / 180.0;
                        try { ext = made.GeometricExtents; } catch { }
                        var ports = new List<(Point3d, Vector3d)>();
                        try
                        {
                            foreach (Port p in made.GetPorts(PortType.All))
                                if (p != null && !p.IsNull) ports.Add((p.Position, p.Direction));
                        }
                        catch { }
                        // Ports are recorded even when empty, so later pipe endpoints can look
                        // this id up before searching existing parts.
                        newPorts[eq.Id] = ports;
                        try
                        {
                            made.ColorIndex = 4;          // cyan ghost
                            ghost.Entities.Add(made);
                            ghost.Grow(ext);
                            // Once the sketch holds the entity, clearing the local stops the catch
                            // below from disposing an entity the sketch now owns.
                            made = null;
                        }
                        catch { made?.Dispose(); }
                    }
                }
                catch (Exception ex) { log?.Info("equipment ghost: " + ex.Message); }
                // Also reached when the body was built but its extents could not be read.
                if (ext == null)
                {
                    // No body resolvable: an approximate envelope still shows
                    // the import where it will land.
                    double env = 24 * unit;
                    // The 24 inch envelope stands on the insertion point and is centred on it in X
                    // and Y.
                    ext = new Extents3d(
                        new Point3d(at.X - env / 2, at.Y - env / 2, at.Z),
                        new Point3d(at.X + env / 2, at.Y + env / 2, at.Z + env));
                    ghost.WireBox((Extents3d)ext, 4);
                }
                // nozzle guides outward + label
                foreach (var (p, d) in newPorts.TryGetValue(eq.Id, out var ps) ? ps
                    : new List<(Point3d, Vector3d)>())
                    ghost.Line3(p, p + d * 2.0 * unit, 4);
                // ext is never null here: either the body's extents or the fallback envelope was
                // set above.
                ghost.Text3(new Point3d(((Extents3d)ext).MinPoint.X,
                    ((Extents3d)ext).MinPoint.Y, ((Extents3d)ext).MaxPoint.Z + unit),
                    "+ " + eq.Id, 4, height);
            }

            // ---- additions: pipes as thick round tubes through the vertices ----
            foreach (var pipe in add.Pipes)
            {
                // Vertices with fewer than three coordinates are dropped rather than failing the
                // pipe.
                var pts = (pipe.Points ?? new List<double[]>())
                    .Where(p => p != null && p.Length >= 3)
                    .Select(Model.Pt).ToList();
                // Endpoints that land on nozzles: drawn as a straight stub to
                // the mapped port when it can be resolved (new parts first).
                var fromPt = PortPoint(model, newPorts, pipe.From);
                var toPt = PortPoint(model, newPorts, pipe.To);
                // A resolved endpoint replaces the first or last vertex; with too few vertices it
                // is appended, so "from" and "to" alone still give a two-point run.
                if (fromPt != null) { if (pts.Count == 0) pts.Add((Point3d)fromPt); else pts[0] = (Point3d)fromPt; }
                if (toPt != null) { if (pts.Count < 2) pts.Add((Point3d)toPt); else pts[pts.Count - 1] = (Point3d)toPt; }
                // A pipe needs at least two points to draw a segment.
                if (pts.Count < 2) continue;
                // An unparseable or missing size leaves a one-unit bore.
                double pbore = 1.0;
                try { pbore = Nd.Parse(pipe.Size, ModelConventions.ProjectImperial()).Value
                              * (ModelConventions.ProjectImperial() ? 1.0 : 1.0); }
                catch { }
                // The tube is drawn slightly thicker than half the bore but never thinner than a
                // quarter inch, so small lines stay visible.
                double pr = Math.Max(pbore * 0.55, 0.25 * unit);   // visible tube radius
                for (int i = 0; i + 1 < pts.Count; i++)
                    ghost.Cylinder(pts[i], pts[i + 1], pr, 4);
                // Spheres go only on interior vertices, filling the gap where two cylinders meet
                // at an angle.
                for (int i = 1; i + 1 < pts.Count; i++)       // smooth elbows
                    ghost.Sphere(pts[i], pr, 4);
                // For two points this is the end vertex; for three it is the middle one.
                var mid = pts[pts.Count / 2];
                ghost.Text3(new Point3d(mid.X, mid.Y, mid.Z + pr + unit),
                    "+ " + pipe.Id + (pipe.LineNumber != null ? " " + pipe.LineNumber : ""),
                    4, height);
            }

            // ---- additions: inline components ----
            foreach (var il in add.Inline)
            {
                if (il.At == null || il.At.Length < 3) continue;
                Point3d at = Model.Pt(il.At);
                double bore = 4 * unit;
                // A size that fails to parse keeps the default four inch bore.
                try { if (il.Size != null) bore = Nd.Parse(il.Size, ModelConventions.ProjectImperial()).Value; }
                catch { }
                // inserted-piece envelope: short and stout
                var len = 2 * bore; var wid = 1.6 * bore;
                ghost.WireBox(new Extents3d(
                    new Point3d(at.X - len / 2, at.Y - wid / 2, at.Z - wid / 2),
                    new Point3d(at.X + len / 2, at.Y + wid / 2, at.Z + wid / 2)), 4);
                ghost.Text3(new Point3d(at.X - len / 2, at.Y - wid / 2, at.Z + wid / 2 + unit),
                    "+ " + il.Id, 4, height);
            }
            return ghost;
        }

        /// <summary>World point of a pipe endpoint referenced as "tag" or
        /// "tag:port": newly added equipment resolves through its nozzles by
        /// 1-based port number; anything else through a part's ports (by name,
        /// nozzle tag or number), then its origin.</summary>
        private static Point3d? PortPoint(ModelReader.ModelInfo model,
            Dictionary<string, List<(Point3d at, Vector3d dir)>> newPorts, string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            string handle = key;
            string port = null;
            // The last ":" splits handle from port.
            int cut = key.LastIndexOf(':');
            // A cut at index 0 (leading ":") is not a split, so the whole key stays the handle.
            if (cut > 0) { handle = key.Substring(0, cut); port = key.Substring(cut + 1); }
            // Newly added equipment first, by id.
            if (newPorts.TryGetValue(handle, out var nps) && nps.Count > 0)
            {
                // New equipment resolves by 1-based nozzle number only; a missing or out-of-range
                // port falls back to its first port.
                int idx = ModelReader.NozzleIndex(port);
                if (idx >= 1 && idx <= nps.Count) return nps[idx - 1].at;
                return nps[0].at;
            }
            var part = ModelChanges.Find(model, handle, out _);
            if (part == null) return null;
            var cands = new List<(string name, string alt, double[] at)>();
            if (part.Ports != null)
                cands.AddRange(part.Ports.Where(x => x.At != null)
                    .Select(x => (x.Name, part.Nozzles?.FirstOrDefault(n => n.Port == x.Name)?.Tag, x.At)));
            if (cands.Count == 0)
            {
                // Without ports, the part's placement origin is the join point.
                return part.At != null ? Model.Pt(part.At) : (Point3d?)null;
            }
            if (port != null)
            {
                // Name or nozzle tag first; the numeric forms below only apply when neither
                // matches.
                var m = cands.FirstOrDefault(x => string.Equals(x.name, port, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.alt, port, StringComparison.OrdinalIgnoreCase));
                if (m.at != null) return Model.Pt(m.at);
                int idx = ModelReader.NozzleIndex(port);
                if (idx > 0)
                {
                    // A port whose own name carries the number wins over position in the list.
                    var n = cands.FirstOrDefault(x => ModelReader.NozzleIndex(x.name) == idx);
                    if (n.at != null) return Model.Pt(n.at);
                    if (idx <= cands.Count) return Model.Pt(cands[idx - 1].at);
                }
            }
            // An unmatched port name still joins the first port rather than giving up.
            return Model.Pt(cands[0].at);
        }

        /// <summary>Zooms the active viewport to the extents of parts plus an
        /// optional extra box, so a proposed change set lands in view before
        /// its ghosts are shown.  Switches to model space first; an iso
        /// view direction is applied only when the view still points along
        /// +Z, so a user-chosen view is kept.  False when nothing has
        /// geometry.</summary>
        public static bool ZoomTo(Document doc, Extents3d? extra, bool iso)
        {
            using (doc.LockDocument())
            {
                // Model space is made current before reading extents and setting the view.
                if (Convert.ToInt32(Application.GetSystemVariable("TILEMODE")) != 1)
                    Application.SetSystemVariable("TILEMODE", 1);
                var db = doc.Database;
                // With no extra box, the first part's extents start the box, which "any" tracks;
                // empty extents would hold the origin.
                Extents3d box = extra ?? new Extents3d();
                bool any = extra.HasValue;
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                    {
                        // Only Plant parts count towards the extents; other model-space entities
                        // are ignored.
                        if (!(tr.GetObject(id, OpenMode.ForRead) is Part part)) continue;
                        try { var e = part.GeometricExtents; if (any) box.AddExtents(e); else box = e; any = true; } catch { }
                    }
                    tr.Commit();
                }
                if (!any) return false;
                var view = doc.Editor.GetCurrentView();
                if (iso && view.ViewDirection.IsParallelTo(Vector3d.ZAxis))
                    view.ViewDirection = new Vector3d(-1, -1, 1);
                // The box is transformed into view coordinates, where X/Y are across the screen,
                // so width and height match what is seen.
                Matrix3d ucs2wcs = Matrix3d.PlaneToWorld(view.ViewDirection);
                ucs2wcs = Matrix3d.Displacement(view.Target - Point3d.Origin) * ucs2wcs;
                ucs2wcs = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * ucs2wcs;
                ucs2wcs = ucs2wcs.Inverse();
                var v2 = new Extents3d(box.MinPoint, box.MaxPoint);
                v2.TransformBy(ucs2wcs);
                // 15% margin around the box; the 1e-3 floor keeps a flat or point box from giving
                // a zero size.
                double w = Math.Max(1e-3, (v2.MaxPoint.X - v2.MinPoint.X) * 1.15);
                double h = Math.Max(1e-3, (v2.MaxPoint.Y - v2.MinPoint.Y) * 1.15);
                double ratio = view.Width / view.Height;
                // The smaller side is widened to the viewport's aspect, so the whole box fits; a
                // 100 by 50 box in a 1:1 viewport becomes 100 by 100.
                if (w / h > ratio) h = w / ratio; else w = h * ratio;
                view.CenterPoint = new Point2d((v2.MinPoint.X + v2.MaxPoint.X) / 2, (v2.MinPoint.Y + v2.MaxPoint.Y) / 2);
                view.Width = w; view.Height = h;
                doc.Editor.SetCurrentView(view);
                return true;
            }
        }
    }
}
