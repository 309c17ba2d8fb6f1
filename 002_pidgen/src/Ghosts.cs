using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace pidgen
{
    /// <summary>Transient preview of a change set — the proposed edit drawn in colour before it is written.
    /// Transients are view-only: they never enter the database, so no change is required and nothing can be
    /// committed by accident. Colours follow the change set: add = 4 (cyan), update = 30 (orange),
    /// remove = 1 (red).</summary>
    internal static class Ghosts
    {
        public const short New = 4, Removed = 1, Changed = 30, Issue = 6;
        private const string Key = "pidgen.Ghosts";

        /// <summary>
        /// The list is stored in AppDomain data rather than a field, so it stays reachable across
        /// documents and commands for the whole session.
        /// </summary>
        public static int Count => (AppDomain.CurrentDomain.GetData(Key) as List<Entity>)?.Count ?? 0;

        public static int Clear(Document doc = null)
        {
            if (!(AppDomain.CurrentDomain.GetData(Key) is List<Entity> old)) return 0;
            // The slot is emptied before erasing, so a failure partway through cannot leave a list
            // behind that a later Clear would erase and dispose a second time.
            AppDomain.CurrentDomain.SetData(Key, null);
            var tm = TransientManager.CurrentTransientManager;
            foreach (var e in old)
            {
                try { tm.EraseTransient(e, new IntegerCollection()); } catch { }
                try { e.Dispose(); } catch { }
            }
            try { (doc ?? App.DocumentManager.MdiActiveDocument)?.Editor.UpdateScreen(); } catch { }
            return old.Count;
        }

        public static void Show(Document doc, GhostSketch sketch)
        {
            // Any earlier preview is removed first, so at most one preview is ever on screen.
            Clear(doc);
            if (sketch.Entities.Count == 0) return;
            var tm = TransientManager.CurrentTransientManager;
            var added = new List<Entity>();
            foreach (var e in sketch.Entities)
            {
                // Only transients that were actually added are kept. One that is refused is
                // disposed here, so Clear never erases or disposes it again.
                try { tm.AddTransient(e, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection()); added.Add(e); }
                catch { e.Dispose(); }
            }
            AppDomain.CurrentDomain.SetData(Key, added);
            doc.Editor.UpdateScreen();
        }

        /// <summary>Builds the preview for a parsed change set against the model's current geometry. Moves
        /// ghost at the new position with an arrow from where the device sits now.</summary>
        public static GhostSketch ForChangeSet(Database db, ChangeSet cs, Reader.DrawingInfo model)
        {
            var sk = new GhostSketch(db);
            var create = cs.Create ?? new Layout();
            var styles = create.Equipment.Concat(create.Instruments).Concat(create.Offpage).Concat(create.Inline)
                .Select(i => i.Style).ToList();
            // Moves whose reference resolves to no item are dropped here, so they get neither a
            // ghost nor an arrow.
            var moveTo = cs.Update.Where(u => u.MoveTo != null).Select(u => (u, FindItem(model, u.Ref)))
                .Where(x => x.Item2 != null).ToList();
            // The styles of moved items are added to the styles of created items so that a single
            // SymbolStrokes call covers every glyph the preview draws.
            styles.AddRange(moveTo.Select(x => x.Item2.Style));
            var strokes = Conventions.SymbolStrokes(styles);

            foreach (var h in cs.Delete)
            {
                var gone = FindItem(model, h);
                if (gone != null)
                {
                    sk.Box(gone.Extents, Removed, 0.08, 0.03);
                    sk.Cross(gone.Extents, Removed);
                    sk.Label(gone.Extents, "- " + Name(gone), Removed);
                    continue;
                }
                // An item is tried before a line, so a key that matches both is drawn only as the
                // removed item.
                var line = FindLine(model, h);
                if (line == null) continue;
                sk.Stroke(line.Points.Select(P), Removed, 0.06);
                sk.LineLabel(line.Points, "- " + (line.Tag ?? line.Handle), Removed);
                // The things attached to it ride away with it — show them in the same colour.
                foreach (var i in model.Items.Where(i =>
                    (i.Kind == "valve" || i.Kind == "inline") && i.Lines.Contains(line.Handle)))
                    sk.Box(i.Extents, Removed, 0.06, 0.02);
            }

            foreach (var u in cs.Update)
            {
                var it = FindItem(model, u.Ref);
                // A line is looked up only when no item matches, the same order the delete loop
                // uses.
                var item = it == null ? FindLine(model, u.Ref) : null;
                var diff = u.Props.Concat(u.GroupProps).Select(p => p.Key + "=" + p.Value).ToList();
                var note = "~ " + (it == null ? item?.Tag ?? u.Ref : Name(it)) + (diff.Count > 0 ? ": " + string.Join(", ", diff) : "");
                if (it != null)
                {
                    sk.Box(it.Extents, Changed, 0.08, 0.03);
                    sk.Label(it.Extents, note, Changed);
                }
                else if (item != null)
                {
                    sk.Stroke(item.Points.Select(P), Changed, 0.05);
                    sk.LineLabel(item.Points, note, Changed, dash: true);
                }
            }

            foreach (var (u, it) in moveTo)
            {
                var to = new Point2d(u.MoveTo[0], u.MoveTo[1]);
                // The glyph is drawn at the target with the item's current rotation. The arrow
                // runs from the current insertion point, not from the centre of its extents.
                if (strokes.TryGetValue(it.Style ?? "", out var strokesOut) && strokesOut.Count > 0)
                    sk.Symbol(strokesOut, to, it.Rotation, 1, New);
                else
                    sk.Box(Shift(it.Extents, to.X - it.X, to.Y - it.Y), New, 0, 0.02);
                sk.Arrow(new Point2d(it.X, it.Y), to, Changed);
            }

            // New equipment, instruments and off-page connectors, each with its tag and angle.
            foreach (var it in create.Equipment.Concat(create.Instruments).Concat(create.Offpage))
                Place(sk, strokes, it, it.Rotation ?? 0.0);

            // New lines run in cyan, ending on the ports of the items they connect.
            var segments = new List<List<double[]>>();
            foreach (var l in create.Lines)
            {
                // Points with fewer than two coordinates are skipped. A line is dropped when fewer
                // than two usable points remain, which also gives Snap its precondition of two or
                // more points.
                var pts = l.Points.Where(p => p != null && p.Length >= 2).Select(P).ToList();
                if (pts.Count < 2) continue;
                var from = FindItem(model, l.From);
                var to = FindItem(model, l.To);
                // The segment starts and ends at the port it would actually use.
                if (from != null) Snap(pts, Ports(from), atStart: true, facing: from.Kind == "offpage");
                if (to != null) Snap(pts, Ports(to), atStart: false, facing: to.Kind == "offpage");
                sk.Stroke(pts, New, 0.04);
                sk.LineLabel(pts.Select(p => new[] { p.X, p.Y }).ToList(), "+ " + l.Id, New);
                segments.Add(pts.Select(p => new[] { p.X, p.Y }).ToList());
            }

            // Inline pieces on the new lines, at the angle a run through them would take.
            foreach (var it in create.Inline)
            {
                double? angle = it.Rotation;
                // The rotation is taken from the nearest segment among both the existing lines and
                // the new lines collected above, so those lines must be built first.
                double rot = angle ?? HostAngle(it.X, it.Y, model.Lines.Select(l => l.Points).Concat(segments));
                Place(sk, strokes, it, rot, inline: true);
            }
            return sk;
        }

        /// <summary>Draws one ghost item — the symbol, or a box when the style has no glyph — with its tag.
        /// Inline pieces take their tag below the piece on a horizontal run, or to its left on a vertical
        /// one.</summary>
        private static double[] Place(GhostSketch g, Dictionary<string, List<List<Point2d>>> symbols, Item it,
            double rotDeg, bool inline = false)
        {
            var at = new Point2d(it.X, it.Y);
            double[] ext;
            if (symbols.TryGetValue(it.Style ?? "", out var st) && st.Count > 0)
                ext = g.Symbol(st, at, rotDeg, it.Scale, New);
            else
                ext = g.Box(new[] { it.X - 0.5, it.Y - 0.5, it.X + 0.5, it.Y + 0.5 }, New, 0, 0.02);

            // A rotation is treated as horizontal when |sin| < 0.5, which is within 30° of
            // horizontal. At 20°, sin is 0.34, so it is horizontal; at 45°, sin is 0.71, so it is
            // vertical.
            var horizontal = Math.Abs(Math.Sin(rotDeg * Math.PI / 180)) < 0.5;
            if (!inline)
                g.Label(ext, "+ " + it.Id, New);
            else if (horizontal)
                g.Text(ext[0], ext[1] - 0.3, "+ " + it.Id, New, 0.16);
            else
                g.Text(ext[0] - 0.12, (ext[1] + ext[3]) / 2 - 0.08, "+ " + it.Id, New, rightAligned: true);
            return ext;
        }

        /// <summary>Moves a new segment's end onto the nearest port of the item it connects to, inserting a
        /// corner where needed so a horizontal or vertical end run stays orthogonal.</summary>
        private static void Snap(List<Point2d> pts, List<Point2d> ports, bool atStart, bool facing = false)
        {
            if (ports.Count == 0) return;
            int end = atStart ? 0 : pts.Count - 1, neighbour = atStart ? 1 : pts.Count - 2;
            var at = pts[end];
            var toward = pts[neighbour];
            // Ties keep the first port in list order, because OrderBy is a stable sort.
            var port = ports.OrderBy(p => p.GetDistanceTo(facing ? toward : at)).First();
            pts[end] = port;

            // Whether the end run is horizontal or vertical is tested on the original endpoint,
            // before it was replaced by the port.
            var horizontal = Math.Abs(at.Y - toward.Y) < 1e-6;
            var vertical = Math.Abs(at.X - toward.X) < 1e-6;
            if (horizontal && Math.Abs(port.Y - toward.Y) > 1e-6)
            {
                // For example, with a start run from (0,0) to (5,0) and a port at (0,1), the
                // points become (0,1), (5,1), (5,0). Inserting at Count-1 instead puts the corner
                // just before the last point.
                pts.Insert(atStart ? 1 : pts.Count - 1, new Point2d(toward.X, port.Y));
            }
            else if (vertical && Math.Abs(port.X - toward.X) > 1e-6)
            {
                pts.Insert(atStart ? 1 : pts.Count - 1, new Point2d(port.X, toward.Y));
            }
        }

        /// <summary>The ports a wire can meet a device on: the item's own ports when it has any, otherwise
        /// the midpoints of its extents' edges, or its insertion point when it has no extents.</summary>
        private static List<Point2d> Ports(Reader.ItemInfo item)
        {
            if (item.Ports?.Count > 0) return item.Ports.Select(P).ToList();
            var e = item.Extents;
            if (e == null) return new List<Point2d> { new Point2d(item.X, item.Y) };
            // Extents are read as {minX, minY, maxX, maxY}. The four ports are the midpoints of
            // the left, right, bottom and top edges.
            var cx = (e[0] + e[2]) / 2;
            var cy = (e[1] + e[3]) / 2;
            return new List<Point2d>
            {
                new Point2d(e[0], cy), new Point2d(e[2], cy), new Point2d(cx, e[1]), new Point2d(cx, e[3]),
            };
        }

        /// <summary>The direction, in degrees, of the line segment nearest to the given point.</summary>
        private static double HostAngle(double x, double y, IEnumerable<List<double[]>> lines)
        {
            // With no segments the result is 0°. Otherwise it lies in (-180, 180], and the first
            // segment found wins a tie in distance.
            var best = double.MaxValue;
            double ang = 0;
            var at = new Point2d(x, y);
            foreach (var pts in lines)
                for (var k = 0; k + 1 < pts.Count; k++)
                {
                    var a = P(pts[k]);
                    var b = P(pts[k + 1]);
                    var d = new LineSegment2d(a, b).GetDistanceTo(at);
                    if (d >= best) continue;
                    best = d;
                    ang = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
                }
            return ang;
        }

        /// <summary>Resolves a model reference. A key starting with '#' is a handle; other text names an
        /// item by tag, and matches nothing when the key is ambiguous — never a guess.</summary>
        internal static Reader.ItemInfo FindItem(Reader.DrawingInfo model, string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            // Handles are compared case-insensitively and include the leading '#'.
            if (key.StartsWith("#")) return model.Items.FirstOrDefault(i => i.Handle.Equals(key, StringComparison.OrdinalIgnoreCase));
            // A trailing '?' is ignored on both sides, so "P-101?" matches "P-101". Two or more
            // matches return null.
            var hit = model.Items.Where(i => i.Tag != null && string.Equals(i.Tag.TrimEnd('?'), key.TrimEnd('?'), StringComparison.OrdinalIgnoreCase)).ToList();
            return hit.Count == 1 ? hit[0] : null;
        }

        internal static Reader.LineInfo FindLine(Reader.DrawingInfo model, string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            if (key.StartsWith("#")) return model.Lines.FirstOrDefault(l => l.Handle.Equals(key, StringComparison.OrdinalIgnoreCase));
            var hit = model.Lines.Where(l => l.Tag != null && string.Equals(l.Tag.TrimEnd('?'), key.TrimEnd('?'), StringComparison.OrdinalIgnoreCase)).ToList();
            return hit.Count == 1 ? hit[0] : null;
        }

        /// <summary>
        /// Falls back to the class when the item has no tag.
        /// </summary>
        private static string Name(Reader.ItemInfo i) => string.IsNullOrEmpty(i.Tag) ? i.Class : i.Tag;
        private static Point2d P(double[] p) => new Point2d(p[0], p[1]);
        /// <summary>
        /// Null extents pass through as null.
        /// </summary>
        private static double[] Shift(double[] e, double dx, double dy)
            => e == null ? null : new[] { e[0] + dx, e[1] + dy, e[2] + dx, e[3] + dy };
    }
}
