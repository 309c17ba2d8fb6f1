/*
 * Runs a fixed series of checks over a P&ID drawing already read into a Reader.DrawingInfo,
 * returns the findings as numbered issues, and can draw those issues as markers. Run makes one
 * pass per check (open line ends, valves outside lines, tag problems, line-number spec and size
 * changes, diagonal segments, equipment overlap, unconnected instruments), and each pass appends
 * through a shared add helper. The collected issues are then sorted by severity and numbered from
 * 1. Markers needs that numbering, so it should be given the list Run returned. Points are handled
 * as [x, y] double arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using PnP = PnP3dObjectsMgd.ProjectObject.ProjectParts;
using MgdPath = PnP3dObjectsMgd.ProjectObject.Base.MgdPath;
using ACE = PnP3dObjectsMgd.ProjectObject.Equipment.AbstractEquipment;
using APE = PnP3dObjectsMgd.ProjectObject.Equipment.AbstractProcessingEquipment;
using AVI = PnP3dObjectsMgd.ProjectObject.Equipment.AbstractValveInstrument;
using LN = PnP3dObjectsMgd.ProjectObject.Line.Line;

namespace pidgen
{
    internal static class Checker
    {
        /// <summary>
        /// Distance within which a line endpoint counts as touching a port, an item's extents or
        /// another line; only the open-end pass uses it.
        /// </summary>
        private const double Tol = 0.02;

        /// <summary>
        /// One finding. Run sets N after sorting, At is a drawing point [x, y] or null, and Refs
        /// holds the handles of the objects involved.
        /// </summary>
        public sealed class Issue
        {
            public int N { get; set; }
            public string Severity { get; set; }
            public string Check { get; set; }
            public string Message { get; set; }
            public List<string> Refs { get; set; }
            public double[] At { get; set; }
        }

        public static List<Issue> Run(Reader.DrawingInfo m)
        {
            string Name(Reader.ItemInfo i) => string.IsNullOrEmpty(i.Tag) ? i.Class + " " + i.Handle : i.Tag;
            string LineName(Reader.LineInfo l) => string.IsNullOrEmpty(l.Tag) ? "line " + l.Handle : "line " + l.Tag;
            // Extents are read as [minX, minY, maxX, maxY], so extents {0, 0, 4, 2} give the
            // center (2, 1); an item without extents falls back to its X, Y.
            double[] Center(Reader.ItemInfo i) => i.Extents != null
                ? new[] { (i.Extents[0] + i.Extents[2]) / 2, (i.Extents[1] + i.Extents[3]) / 2 }
                : new[] { i.X, i.Y };

            var issues = new List<Issue>();
            // Every pass adds through here, so issues stay in pass order until the final sort.
            Action<string, string, string, double[], string[]> add = (sev, check, msg, at, refs) =>
                issues.Add(new Issue { Severity = sev, Check = check, Message = msg, At = at, Refs = refs.ToList() });

            // Open ends: line endpoints that touch nothing.
            foreach (var l in m.Lines.Where(l => l.Points.Count >= 2))
            {
                // Only the first and last points are tested, because interior vertices cannot be
                // open ends.
                foreach (var end in new[] { l.Points[0], l.Points[l.Points.Count - 1] })
                {
                    var p = new Point2d(end[0], end[1]);
                    // An endpoint counts as attached when it lies within Tol of any port, or
                    // inside an item's extents widened by Tol on every side.
                    bool onItem = m.Items.Any(i => (i.Ports ?? new List<double[]>()).Any(q => p.GetDistanceTo(new Point2d(q[0], q[1])) < Tol)
                        || (i.Extents != null && end[0] >= i.Extents[0] - Tol && end[0] <= i.Extents[2] + Tol
                            && end[1] >= i.Extents[1] - Tol && end[1] <= i.Extents[3] + Tol));
                    // The line itself is excluded, since its own endpoint lies at distance zero
                    // from it. Touching any segment of another line counts, so a branch that meets
                    // a header mid-run is not flagged.
                    bool onLine = m.Lines.Where(o => !ReferenceEquals(o, l))
                        .Any(o => DistanceTo(o.Points, p) < Tol);
                    if (!onItem && !onLine)
                        add("warning", "open-end", $"{LineName(l)} ends at ({end[0]}, {end[1]}) without connecting to anything. Connect it, or end it with an off-page connector.",
                            end, new[] { l.Handle });
                }
            }

            // Valves not inserted in a line.
            foreach (var i in m.Items.Where(i => (i.Kind == "valve" || i.Kind == "inline") && i.Lines.Count == 0))
                add("error", "valve-not-in-line", Name(i) + " is not inserted into any line.", Center(i), new[] { i.Handle });

            // Untagged.
            foreach (var i in m.Items.Where(i => i.Kind == "equipment" || i.Kind == "instrument" || i.Kind == "valve"))
            {
                // The branches exclude each other, so each item reports at most one tag problem; a
                // trailing ? that Incomplete does not catch is read as Plant 3D's
                // project-duplicate mark.
                if (string.IsNullOrEmpty(i.Tag))
                    add("warning", "untagged", i.Class + " " + i.Handle + " has no tag.", Center(i), new[] { i.Handle });
                else if (Incomplete(i.Tag))
                    add("warning", "tag-incomplete", i.Tag + " has empty tag fields (shown as ?).", Center(i), new[] { i.Handle });
                else if (i.Tag.EndsWith("?"))
                    add("error", "tag-duplicate-in-project", i.Tag + " is flagged by Plant 3D as a duplicate of a tag elsewhere in the project.", Center(i), new[] { i.Handle });
            }

            // Line tag pieces.
            foreach (var l in m.Lines)
            {
                // Untagged lines fall here too; if the line has no points, Mid returns null and
                // the issue gets no marker.
                if (string.IsNullOrEmpty(l.Tag) || Incomplete(l.Tag))
                    add("warning", "line-tag-incomplete", LineName(l) + " is missing tag fields (size, spec, service or line number).", Mid(l.Points), new[] { l.Handle });
            }

            // Duplicate tags within the drawing.
            foreach (var g in m.Items.Where(i => i.Kind != "nozzle" && !string.IsNullOrEmpty(i.Tag) && !Incomplete(i.Tag))
                .GroupBy(i => i.Tag.TrimEnd('?'), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                add("error", "tag-duplicate", $"Tag {g.Key} is used {g.Count()} times in this drawing.", Center(g.First()), g.Select(i => i.Handle).ToArray());

            // Line number rules.
            foreach (var g in m.Lines.Where(l => !string.IsNullOrEmpty(l.LineNumber)).GroupBy(l => l.LineNumber))
            {
                // Prop drops missing or empty values, so a segment without a spec is not counted
                // as a change; values are compared as exact strings.
                var specs = g.Select(l => Prop(l, "Spec")).Where(s => s != null).Distinct().ToList();
                var sizes = g.Select(l => Prop(l, "Size")).Where(s => s != null).Distinct().ToList();
                var refs = g.Select(l => l.Handle).ToArray();
                if (specs.Count > 1)
                    add("warning", "spec-change", $"Line number {g.Key} changes spec ({string.Join(" / ", specs)}). Add a spec break or split the line number.", Mid(g.First().Points), refs);
                if (sizes.Count > 1)
                    add("info", "size-change", $"Line number {g.Key} changes size ({string.Join(" / ", sizes)}). Check that a reducer is shown.", Mid(g.First().Points), refs);
            }

            // Diagonal segments on process lines.
            foreach (var l in m.Lines)
            {
                for (int j = 0; j + 1 < l.Points.Count; j++)
                {
                    var a = l.Points[j]; var b = l.Points[j + 1];
                    // A segment is diagonal when it moves more than 0.001 in both x and y.
                    if (Math.Abs(a[0] - b[0]) > 0.001 && Math.Abs(a[1] - b[1]) > 0.001)
                    {
                        add("info", "diagonal-segment", LineName(l) + " has a diagonal segment.",
                            new[] { (a[0] + b[0]) / 2, (a[1] + b[1]) / 2 }, new[] { l.Handle });
                        // Only the first diagonal segment of each line is reported.
                        break;
                    }
                }
            }

            // Overlapping equipment.
            var eqs = m.Items.Where(i => i.Kind == "equipment" && i.Extents != null).ToList();
            // Each unordered pair is compared once, so an overlapping pair yields one issue.
            for (int j = 0; j < eqs.Count; j++)
                for (int k = j + 1; k < eqs.Count; k++)
                {
                    var a = eqs[j].Extents; var b = eqs[k].Extents;
                    // ox and oy are the widths of the boxes' intersection and are negative when
                    // they are apart; a = {0,0,4,4}, b = {3,1,6,2} give ox = 1 and oy = 1, which
                    // is reported. An overlap of 0.05 or less in either direction passes.
                    double ox = Math.Min(a[2], b[2]) - Math.Max(a[0], b[0]);
                    double oy = Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]);
                    if (ox > 0.05 && oy > 0.05)
                        add("warning", "overlap", Name(eqs[j]) + " and " + Name(eqs[k]) + " overlap.", Center(eqs[j]), new[] { eqs[j].Handle, eqs[k].Handle });
                }

            // Unconnected instruments.
            foreach (var i in m.Items.Where(i => i.Kind == "instrument" && i.Lines.Count == 0))
                add("info", "instrument-unconnected", Name(i) + " is not connected to any line.", Center(i), new[] { i.Handle });

            var order = new[] { "error", "warning", "info" };
            // OrderBy is stable, so issues of equal severity keep the order their passes added
            // them.
            var sorted = issues.OrderBy(i => Array.IndexOf(order, i.Severity)).ToList();
            // N is 1-based in sorted order, and Markers prints this number.
            for (int j = 0; j < sorted.Count; j++) sorted[j].N = j + 1;
            return sorted;
        }

        public static GhostSketch Markers(Database db, List<Issue> issues)
        {
            var sk = new GhostSketch(db);
            foreach (var it in issues.Where(i => i.At != null))
            {
                // Issues whose At is null were skipped above. The rest get a circle of radius 0.4
                // at the point, with the number placed up and to the right of it.
                sk.Circle(it.At[0], it.At[1], 0.4, 6, 0.03);
                sk.Text(it.At[0] + 0.35, it.At[1] + 0.35, it.N.ToString(), 6, 0.22, false);
            }
            return sk;
        }

        /// <summary>
        /// After trailing ? are trimmed, a tag is incomplete if it still contains a ?, ends in a
        /// hyphen, or starts with ?; "P-101?" is not incomplete, but "P-?-101" is.
        /// </summary>
        private static bool Incomplete(string tag) => tag.TrimEnd('?').Contains('?') || tag.TrimEnd('?').EndsWith("-") || tag.StartsWith("?");

        private static string Prop(Reader.LineInfo l, string name)
        {
            string v;
            // Yields null when Props is null or the value is missing or empty, so callers can
            // filter with a single null test.
            return l.Props != null && l.Props.TryGetValue(name, out v) && !string.IsNullOrEmpty(v) ? v : null;
        }

        private static double[] Mid(List<double[]> pts)
        {
            if (pts == null || pts.Count == 0) return null;
            // A single point is returned as the same array, not a copy.
            if (pts.Count == 1) return pts[0];
            // Picks the longest segment by |dx| + |dy|, and the earliest one on a tie; for (0,0),
            // (1,0), (1,5) the lengths are 1 and 5, so the midpoint returned is (1, 2.5).
            int seg = Enumerable.Range(0, pts.Count - 1).OrderByDescending(i => Math.Abs(pts[i + 1][0] - pts[i][0]) + Math.Abs(pts[i + 1][1] - pts[i][1])).First();
            return new[] { (pts[seg][0] + pts[seg + 1][0]) / 2, (pts[seg][1] + pts[seg + 1][1]) / 2 };
        }

        private static double DistanceTo(List<double[]> pts, Point2d p)
        {
            // With fewer than two points no segment exists and double.MaxValue is returned, so
            // such a line never counts as touched.
            double best = double.MaxValue;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var seg = new LineSegment2d(new Point2d(pts[i][0], pts[i][1]), new Point2d(pts[i + 1][0], pts[i + 1][1]));
                best = Math.Min(best, seg.GetDistanceTo(p));
            }
            return best;
        }
    }
}
