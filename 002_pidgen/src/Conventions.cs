/*
 * Reads the project's projSymbolStyle.dwg into a side database and walks its named-objects
 * dictionary, collecting each Style as a name/class/kind record and each TagFormat as an anonymous
 * name/class/format object. StyleKinds folds those records into a case-insensitive name-to-kind
 * map; non-label styles are ordered first and TryAdd keeps the first entry, so a name shared by a
 * label and another style reports the other kind. SymbolStrokes reuses the same walk with a
 * visitor that samples block geometry while the transaction is still open. Get joins the styles
 * and formats with class tables from the engineering database and the fixed PortHints text into
 * one anonymous result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.Styles;
using Autodesk.ProcessPower.TagFormats;

namespace pidgen
{
    /// <summary>
    /// Reference data for layout-file authors: the project's P&amp;ID styles (from
    /// projSymbolStyle.dwg), their port geometry / connection rules (static catalogue), tag formats, and the engineering
    /// database's classes and properties.
    /// </summary>
    internal static class Conventions
    {
        // --------------------- styles + tag formats ---------------------

        /// <summary>Name->kind (symbol/line/label/offpage) from projSymbolStyle.dwg.</summary>
        public static Dictionary<string, string> StyleKinds() =>
            Load().styles.OrderBy(s => s.Kind == "label")
                         .Aggregate(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                                    (d, s) => { d.TryAdd(s.Name, s.Kind); return d; });

        /// <summary>
        /// Each call rereads the drawing from disk and nothing is cached. The optional visitor runs
        /// during the walk, for symbol and off-page styles only, and must finish its work there,
        /// because the transaction and database are disposed once Load returns.
        /// </summary>
        private static (List<StyleInfo> styles, List<dynamic> formats) Load(
            Action<Transaction, Style>? visit = null)
        {
            string path = Path.Combine(PlantApplication.CurrentProject.ProjectFolderPath,
                                       "projSymbolStyle.dwg");
            var styles = new List<StyleInfo>();
            var formats = new List<dynamic>();
            // Database(false, true) builds no default drawing content and is not bound to an open
            // document, so the file is read without opening it in the editor.
            using (var tempDb = new Database(false, true))
            {
                // Opened for shared reading; a missing or unreadable file throws out of Load to
                // the caller, since nothing here catches it.
                tempDb.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
                using (var tr = tempDb.TransactionManager.StartOpenCloseTransaction())
                {
                    Walk(tr, tempDb.NamedObjectsDictionaryId, 0, styles, formats, visit);
                    tr.Commit();
                    // Returning inside both using blocks commits first and then disposes the
                    // transaction and database; the returned lists hold only strings and anonymous
                    // values, so they stay usable afterwards.
                    return (styles, formats);
                }
            }
        }

        /// <summary>Stroke geometry of each requested symbol style; names missing from projSymbolStyle.dwg are left out.</summary>
        public static Dictionary<string, List<List<Point2d>>> SymbolStrokes(ICollection<string> names)
        {
            // Null names are dropped and matching ignores case, so "isa gate valve" finds "ISA
            // Gate Valve".
            var wanted = new HashSet<string>(names.Where(n => n != null), StringComparer.OrdinalIgnoreCase);
            var result = new Dictionary<string, List<List<Point2d>>>(StringComparer.OrdinalIgnoreCase);
            // With no names wanted the drawing file is never opened.
            if (wanted.Count == 0) return result;
            Load((tr, s) =>
            {
                // The first style with a given name wins; later duplicates in other dictionaries,
                // and styles without a block definition, are skipped.
                if (!wanted.Contains(s.Name) || result.ContainsKey(s.Name) || s.BlockTableRecord.IsNull) return;
                var strokes = new List<List<Point2d>>();
                // Any failure is swallowed and the name is still recorded, with whatever strokes
                // were gathered before the failure, possibly none.
                try { AddStrokes(tr, s.BlockTableRecord, Matrix3d.Identity, strokes, 0); } catch { }
                result[s.Name] = strokes;
            });
            return result;
        }

        /// <summary>
        /// Appends one list of 2D points per curve found in the block definition, recursing into
        /// nested block references; xf maps the current block's coordinates into those of the
        /// top-level style block.
        /// </summary>
        private static void AddStrokes(Transaction tr, ObjectId btrId, Matrix3d xf,
                                       List<List<Point2d>> strokes, int depth)
        {
            // Depth 0 is the style block itself, so references are followed at most three levels
            // below it; deeper blocks and ids that are not block definitions are ignored.
            if (depth > 3 || tr.GetObject(btrId, OpenMode.ForRead) is not BlockTableRecord btr) return;
            foreach (ObjectId id in btr)
            {
                var obj = tr.GetObject(id, OpenMode.ForRead);
                // Transforms compose outer-first: a point in the nested block goes through its own
                // BlockTransform and then through the parent's xf.
                if (obj is BlockReference br) { AddStrokes(tr, br.BlockTableRecord, xf * br.BlockTransform, strokes, depth + 1); continue; }
                // Xlines and rays are infinite and cannot be sampled end to end, so they and every
                // non-curve entity such as text are skipped.
                if (obj is not Curve c || obj is Xline || obj is Ray) continue;
                var pts = new List<Point3d>();
                // A curve that throws while sampling is dropped as a whole, while strokes from
                // other entities are kept.
                try
                {
                    if (obj is Autodesk.AutoCAD.DatabaseServices.Line ln) { pts.Add(ln.StartPoint); pts.Add(ln.EndPoint); }
                    else if (obj is Polyline pl)
                    {
                        // Arc segments are flattened: a segment with a nonzero bulge gets seven
                        // extra points at parameters i+1/8 through i+7/8. Example: an open
                        // three-vertex polyline with a bulge only on its first segment yields v0,
                        // seven arc points, v1, v2, ten points in all.
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                        {
                            pts.Add(pl.GetPoint3dAt(i));
                            // The last vertex's bulge describes the closing segment, so it only
                            // counts when the polyline is closed.
                            bool last = i == pl.NumberOfVertices - 1;
                            if (pl.GetBulgeAt(i) != 0 && (!last || pl.Closed))
                                for (int k = 1; k < 8; k++) pts.Add(pl.GetPointAtParameter(i + k / 8.0));
                        }
                        // Repeating the first point makes a closed polyline come out as a closed
                        // stroke.
                        if (pl.Closed && pts.Count > 0) pts.Add(pts[0]);
                    }
                    else
                    {
                        // Any other curve, such as an arc, circle, ellipse or spline, is sampled
                        // at 33 evenly spaced parameters with both ends included; a full circle
                        // therefore ends on its start point.
                        double s = c.StartParam, e = c.EndParam;
                        for (int k = 0; k <= 32; k++) pts.Add(c.GetPointAtParameter(s + (e - s) * k / 32.0));
                    }
                }
                catch { continue; }
                // Points are mapped through xf and then flattened by dropping Z; fewer than two
                // points makes no stroke.
                if (pts.Count > 1)
                    strokes.Add(pts.Select(p => { var w = p.TransformBy(xf); return new Point2d(w.X, w.Y); }).ToList());
            }
        }

        /// <summary>
        /// One style record from projSymbolStyle.dwg; Class is the style's ClassName and Kind is
        /// derived in Walk from the style's runtime type.
        /// </summary>
        public sealed class StyleInfo
        {
            public string Name { get; set; }
            public string Class { get; set; }
            public string Kind { get; set; }    // symbol | line | label | offpage
        }

        /// <summary>
        /// Summary of one engineering class; for a class the database lacks, only Class and an
        /// empty Properties list are set, and the other members stay null.
        /// </summary>
        public sealed class ClassInfo
        {
            public string Class { get; set; }
            /// <summary>
            /// Ancestors ordered from the direct parent up to the root; the class itself is not
            /// included.
            /// </summary>
            public List<string> BaseClasses { get; set; }
            public string TagFormat { get; set; }
            public string TagFormula { get; set; }
            public List<string> Properties { get; set; }
        }

        /// <summary>
        /// Builds the reference report. The search text filters only the style lists, while tag
        /// formats and classes are reported regardless of it; a null or empty classes list falls
        /// back to five default class names.
        /// </summary>
        public static object Get(DataLinksManager dlm, string? search, List<string>? classes)
        {
            var (styles, formats) = Load();
            var filtered = styles
                .Where(s => s.Kind != "label" || !s.Name.Contains('['))   // skip autonumber labels like [Tag]
                .ToList();
            // No filter text => all styles; with text,
            // case-insensitive substring match on style name or class name.
            var shown = string.IsNullOrWhiteSpace(search) ? filtered
                      : filtered.Where(s => s.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                                         || (s.Class ?? "").Contains(search, StringComparison.OrdinalIgnoreCase))
                                .ToList();

            var tables = dlm.GetPnPDatabase().Tables;
            var classNames = new List<string>(classes ?? new List<string>());
            if (classNames.Count == 0)
                classNames.AddRange(new[] { "Equipment", "Instrumentation", "HandValves", "PipeLines", "PipeLineGroup" });
            var classInfos = new List<ClassInfo>();
            foreach (string name in classNames)
            {
                var t = tables[name];
                // A class the database does not have is still listed, so the caller sees every
                // name that was asked for.
                if (t == null) { classInfos.Add(new ClassInfo { Class = name, Properties = new List<string>() }); continue; }
                var bases = new List<string>();
                for (var b = t.BaseTable; b != null; b = b.BaseTable) bases.Add(b.Name);
                string fmt = null;
                // The tag format is inherited: the first non-empty TagFormatName found on the
                // class or its nearest ancestor is used, and the loop stops there.
                for (var b = t; b != null && fmt == null; b = b.BaseTable)
                {
                    string v = b.GetTableAttributeValue("TagFormatName");
                    if (!string.IsNullOrEmpty(v)) fmt = v;
                }
                // TagFormula is the format string of the first collected tag format whose name
                // equals the inherited one, or null when none does; Properties keeps every column
                // name from AllColumns except those starting with PnP.
                classInfos.Add(new ClassInfo
                {
                    Class = t.Name,
                    BaseClasses = bases,
                    TagFormat = fmt,
                    TagFormula = formats.Where(f => f.name == fmt)
                                        .Select(f => (string)f.format)
                                        .FirstOrDefault(),
                    Properties = t.AllColumns.Cast<PnPColumn>().Select(c => c.Name)
                                    .Where(n => !n.StartsWith("PnP")).ToList(),
                });
            }

            // The result mixes project data (name, formats, classes, filtered styles) with fixed
            // guidance whose text does not depend on the project: the coordinate note, the notes,
            // and PortHints, which gives box and port positions relative to each listed style's
            // insertion point (x, y).
            return new
            {
                project = PlantApplication.CurrentProject.Name,
                coordinates = "drawing inches; an ANSI D P&ID sheet is about 27 x 20",
                tagFormats = formats,
                classes = classInfos,
                filter = new
                {
                    search = string.IsNullOrWhiteSpace(search) ? "(none: all P&ID styles)" : search,
                    symbolStyles = shown.Where(s => s.Kind == "symbol").Select(s => new { name = s.Name, @class = s.Class }),
                    lineStyles = shown.Where(s => s.Kind == "line").Select(s => new { name = s.Name, @class = s.Class }),
                    offPageConnectors = shown.Where(s => s.Kind == "offpage").Select(s => new { name = s.Name, @class = s.Class }),
                    annotations = shown.Where(s => s.Kind == "label").Select(s => s.Name).Distinct(),
                },
                portHints = PortHints,
                notes = new[]
                {
                    "A tag is computed from its tag format; set the formula's fields (e.g. Type, Number), not Tag itself.",
                    "A tag ending in '?' means Plant 3D sees it as a duplicate in the project's tag register.",
                    "Line tags combine segment props (Size, Spec) with group props (Service, LineNumber).",
                },
            };
        }

        /// <summary>
        /// Recursive search below the named-objects dictionary; depth 0 is that root, so at most
        /// four nested levels are entered and anything deeper is not reported.
        /// </summary>
        private static void Walk(Transaction tr, ObjectId dictId, int depth,
                                 List<StyleInfo> styles, List<dynamic> formats, Action<Transaction, Style>? visit)
        {
            if (depth > 4 || tr.GetObject(dictId, OpenMode.ForRead) is not DBDictionary d) return;
            foreach (DBDictionaryEntry e in d)
            {
                DBObject obj;
                // Entries that fail to open are skipped so one bad entry does not abort the walk.
                try { obj = tr.GetObject(e.Value, OpenMode.ForRead); }
                catch { continue; }
                if (obj is Style st)
                {
                    // Kind comes from the runtime type name, not from the style's class; any Style
                    // type not listed here counts as "symbol".
                    string kind = obj.GetType().Name switch
                    {
                        "AnnotationStyle" => "label",
                        "LineStyle" => "line",
                        "OffPageConnectorStyle" => "offpage",
                        _ => "symbol",
                    };
                    styles.Add(new StyleInfo { Name = st.Name, Class = st.ClassName, Kind = kind });
                    // Only symbol and off-page styles reach the visitor, so SymbolStrokes never
                    // samples line or label styles.
                    if ((kind == "symbol" || kind == "offpage") && visit != null) visit(tr, st);
                }
                else if (obj is TagFormat tf) formats.Add(new { name = tf.Name, @class = tf.ClassName, format = tf.FormatString });
                else if (obj is DBDictionary) Walk(tr, e.Value, depth + 1, styles, formats, visit);
            }
        }

        // -------------------- static port catalogue --------------------

        public static readonly object PortHints = new Dictionary<string, object>
        {
            ["ISA Tank Vessel"] = new
            {
                box = "2 x 3.4, insertion near bottom-left",
                ports = "none; lines snap to box side midpoints: bottom (x+1, y-0.187), top (x+1, y+3.188), left (x, y+1.5), right (x+2, y+1.5)",
            },
            ["ISA Centrifugal Pump 2"] = new
            {
                box = "(x-1.2, y-1.3) to (x+1.2, y+1.1)",
                ports = "suction left (x-1.204, y); discharge top-right (x+1.196, y+1). Both connect automatically: the preferred pump symbol.",
            },
            ["ISA Centrifugal Pump 1"] = new
            {
                box = "(x-0.75, y-1.15) to (x+1.25, y+0.75)",
                ports = "suction top (x, y+0.747); discharge right (x+1.25, y+0.5). Plant 3D refuses automatic connection to the top suction port; use ISA Centrifugal Pump 2 instead.",
            },
            ["ISA Heat Exchanger 1"] = new
            {
                box = "2 x 2 circle centred (x-0.25, y)",
                ports = "left (x-1.25, y), right (x+0.75, y), top (x-0.25, y+1), bottom (x-0.25, y-1)",
            },
            ["Field Mounted Discrete Instrument Style"] = new
            {
                box = "circle r=0.25 centred (x, y)",
                ports = "quadrants: bottom (x, y-0.25), top (x, y+0.25), left (x-0.25, y), right (x+0.25, y)",
            },
            ["ISA Gate Valve"] = new
            {
                box = "0.25 long, centred on (x, y)",
                ports = "inline: place on a straight line segment",
            },
            ["Check Valve Style"] = new
            {
                box = "0.5 long, centred on (x, y)",
                ports = "inline: place on a straight line segment; flow follows line direction",
            },
        };
    }
}
