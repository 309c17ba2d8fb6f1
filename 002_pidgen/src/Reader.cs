using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PnIDObjects;

namespace pidgen;

/// <summary>
/// Dumps the open P&amp;ID drawing into a JSON document (drawing.json). One transaction; everything the
/// reader returns is copies, so the JSON is valid after the drawing closes. Captured: centrelines,
/// attachment ports, extents, styles, tags and data-link properties.
/// </summary>
internal static class Reader
{
    public static DrawingInfo Read(Database db, string drawingName, DataLinksManager dlm)
    {
        DrawingInfo info = new() { Drawing = drawingName };
        var kinds = new KindResolver(dlm);
        var lineGroups = new LineGroupManager(dlm);

        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            // Model space only; paper-space objects are never read, so a symbol placed on a layout
            // is not in the document.
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                DBObject obj = tr.GetObject(id, OpenMode.ForRead);

                if (obj is Asset asset)
                {
                    // Labels are left out of Items; annotations that are not assets are counted in
                    // Labels further down instead.
                    if (asset.Type == AssetType.Label) continue;

                    double[] extents = SafeExtents(asset);
                    int? row = null;
                    OffPage.Link linkedTo = null;
                    if (asset.Type == AssetType.OffPage)
                    {
                        // A failed row lookup leaves Row null rather than aborting the read; only
                        // a positive row is followed to its linked connector.
                        try { row = dlm.FindAcPpRowId(id); } catch { }
                        if (row is > 0 && OffPage.LinkedRow(dlm, row.Value) is { } far)
                        {
                            OffPage.Info other = OffPage.Describe(dlm, far);
                            linkedTo = new OffPage.Link
                            {
                                Row = far,
                                Drawing = other.Drawing,
                                Handle = other.Handle,
                            };
                        }
                    }
                    // Every coordinate, angle and extent goes through R, so values differ only
                    // past the third decimal place compare equal and hash the same.
                    info.Items.Add(new ItemInfo
                    {
                        Row = row,
                        LinkedTo = linkedTo,
                        Handle = "#" + asset.Handle,
                        Kind = kinds.Kind(asset.ClassName, asset.Type),
                        Class = asset.ClassName,
                        Style = SafeStyle(asset.StyleId),
                        Tag = asset.TagValue,
                        X = R(asset.Position.X),
                        Y = R(asset.Position.Y),
                        Rotation = R(asset.XAxisAngle * 180 / Math.PI),
                        Extents = extents,
                        Ports = asset.AttachmentPoints.Cast<Point3d>().Select(p => new[] { R(p.X), R(p.Y) }).ToList(),
                        Props = Props(dlm, id),
                        Lines = asset.LineSegmentIds.Cast<ObjectId>().Select(l => "#" + l.Handle).ToList(),
                    });
                }
                else if (obj is LineSegment line)
                {
                    Dictionary<string, string> p = Props(dlm, id);
                    // From and To are taken out of Props so they appear once, as line ends, and
                    // never twice in the JSON.
                    p.Remove("From", out string from);
                    p.Remove("To", out string to);

                    string lineNumber = null, service = null;
                    try
                    {
                        // A group id of zero or less means the segment is in no line group, and
                        // LineNumber and Service stay null.
                        int group = lineGroups.GroupId(id);
                        if (group > 0)
                        {
                            lineNumber = lineGroups.LineNumber(group);
                            service = lineGroups.Service(group);
                        }
                    }
                    catch { }

                    info.Lines.Add(new LineInfo
                    {
                        Handle = "#" + line.Handle,
                        Class = line.ClassName,
                        Style = SafeStyle(line.StyleID),
                        Tag = line.TagValue,
                        Points = line.Vertices.Cast<Point3d>().Select(pt => new[] { R(pt.X), R(pt.Y) }).ToList(),
                        From = from,
                        To = to,
                        LineNumber = NullIfEmpty(lineNumber),
                        Service = NullIfEmpty(service),
                        Props = p,
                    });
                }
                else if (PnIDAnnotationUtils.IsPnIDAnnotation(id))
                {
                    info.Labels++;
                }
            }
            // Everything stored in info is a string or a number copied out during the loop, so
            // nothing in it needs the transaction once it commits.
            tr.Commit();
        }

        // Fill in the empty ends of each line that an off-page connector joins with "off-page #<handle>".
        // An off-page whose port lies on the line's first vertex becomes its From; otherwise To, then From.
        foreach (LineInfo line in info.Lines)
        {
            // A connector joined to both ends of a line names the first empty end in list order; a
            // line whose ends are already filled is left unchanged.
            foreach (ItemInfo item in info.Items.Where(i => i.Kind == "offpage" && i.Lines.Contains(line.Handle)))
            {
                string name = "off-page " + item.Handle;
                // The first-vertex test uses wp, a 0.01-unit box on both axes, so a port at
                // (10.004, 5) matches a vertex at (10, 5).
                if (line.Points.Count > 0 && item.Ports.Any(p => wp(p, line.Points[0])) && string.IsNullOrEmpty(line.From))
                    line.From = name;
                else if (string.IsNullOrEmpty(line.To))
                    line.To = name;
                else if (string.IsNullOrEmpty(line.From))
                    line.From = name;
            }
        }

        // The valves and inline items attached to each line, by tag (or handle when untagged).
        foreach (LineInfo line in info.Lines)
        {
            // Kind must match the exact strings KindResolver returns; items of any other kind
            // never appear in Inline.
            line.Inline = info.Items
                .Where(i => i.Kind is "valve" or "inline" && i.Lines.Contains(line.Handle))
                .Select(i => string.IsNullOrEmpty(i.Tag) ? i.Handle : i.Tag)
                .ToList();
        }

        // Computed after both fix-up passes, so the synthesised From/To ends and the Inline lists
        // are part of the hash.
        info.Fingerprint = Fingerprint(info);
        return info;
    }

    /// <summary>
    /// SHA-1 (first 16 hex digits) over the drawing's JSON serialisation, with the fingerprint field
    /// itself left out so the hash doesn't depend on its own value.
    /// </summary>
    public static string Fingerprint(DrawingInfo info)
    {
        // Fingerprint is left at null on the copy so the hash is the same whether or not the field
        // was already set.
        DrawingInfo core = new()
        {
            Drawing = info.Drawing,
            Items = info.Items,
            Lines = info.Lines,
            Labels = info.Labels,
        };
        string json = JsonSerializer.Serialize(core);
        // Hex of a 20-byte SHA-1 is 40 characters; the first 16 give 64 bits.
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(json)))[..16];
    }

    // Object records and authoring bookkeeping; none of it is drawing content.
    private static readonly HashSet<string> Noise = new(StringComparer.OrdinalIgnoreCase)
    {
        "ClassName", "Description", "FlagValue", "AcquisitionProperties", "Status",
        "ParamOnLine", "Spec Part", "SpecPartGuid",
    };

    private static Dictionary<string, string> Props(DataLinksManager dlm, ObjectId id)
    {
        // Case-insensitive keys, so names differing only in case fold into one entry and the last
        // value read wins.
        Dictionary<string, string> p = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Any failure partway through keeps the properties already copied and returns those.
            foreach (KeyValuePair<string, string> kv in dlm.GetAllProperties(id, true))
            {
                // Tag is dropped because it is already carried by the Tag field of the item or
                // line.
                if (string.IsNullOrEmpty(kv.Value) || kv.Key.StartsWith("PnP") || Noise.Contains(kv.Key) || kv.Key == "Tag") continue;
                p[kv.Key] = kv.Value;
            }
        }
        catch { }
        return p;
    }

    /// <summary>
    /// Null, not an empty array, when the extents cannot be computed.
    /// </summary>
    private static double[] SafeExtents(Entity e)
    {
        try
        {
            Extents3d x = e.GeometricExtents;
            return new[] { R(x.MinPoint.X), R(x.MinPoint.Y), R(x.MaxPoint.X), R(x.MaxPoint.Y) };
        }
        catch { return null; }
    }

    private static string SafeStyle(ObjectId id)
    {
        try { return PnIDStyleUtils.GetStyleNameFromId(id); }
        catch { return null; }
    }

    private static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>
    /// Both points must hold at least two coordinates; only index 0 and 1 are compared.
    /// </summary>
    internal static bool wp(double[] p, double[] q) =>
        Math.Abs(p[0] - q[0]) < 0.01 && Math.Abs(p[1] - q[1]) < 0.01;

    private static double R(double v) => Math.Round(v, 3);

    /// <summary>
    /// One drawn asset (symbol). <c>Handle</c> is the AutoCAD handle as "#HEX"; <c>Kind</c> is one of
    /// equipment/instrument/valve/nozzle/offpage/inline/other.
    /// </summary>
    public sealed class ItemInfo
    {
        /// <summary>"#HEX": the AutoCAD handle.</summary>
        public string Handle { get; set; }
        /// <summary>"equipment" | "instrument" | "valve" | "nozzle" | "offpage" | "inline" | "other".</summary>
        public string Kind { get; set; }
        /// <summary>Class name (e.g. "Pipe Valve Single Segment").</summary>
        public string Class { get; set; }
        /// <summary>Style name, or null when it can't be resolved.</summary>
        public string Style { get; set; }
        /// <summary>TagValue; may be empty for untagged items.</summary>
        public string Tag { get; set; }
        /// <summary>Position.X (drawing units, 3dp).</summary>
        public double X { get; set; }
        /// <summary>Position.Y (drawing units, 3dp).</summary>
        public double Y { get; set; }
        /// <summary>XAxisAngle (degrees, 3dp).</summary>
        public double Rotation { get; set; }
        /// <summary>Geometric extents [minX,minY,maxX,maxY] (3dp), or null when they can't be computed.</summary>
        public double[] Extents { get; set; }
        /// <summary>Attachment points [[x,y],...] in drawing units.</summary>
        public List<double[]> Ports { get; set; }
        /// <summary>Non-empty data-link properties, bookkeeping left out.</summary>
        public Dictionary<string, string> Props { get; set; }
        /// <summary>"#HEX" handles of the line segments attached to this asset.</summary>
        public List<string> Lines { get; set; }
        /// <summary>Off-page only: the PnP row id.</summary>
        public int? Row { get; set; }
        /// <summary>Off-page only: the linked off-page connector, or null when there is none.</summary>
        public OffPage.Link LinkedTo { get; set; }
    }

    /// <summary>
    /// One drawn line segment: <c>Handle</c> ("#HEX") and <c>Points</c> (its vertices), plus what it
    /// connects and its line-group data.
    /// </summary>
    public sealed class LineInfo
    {
        /// <summary>"#HEX": the AutoCAD handle.</summary>
        public string Handle { get; set; }
        /// <summary>Class name (e.g. "Pipe Line").</summary>
        public string Class { get; set; }
        /// <summary>Style name, or null when it can't be resolved.</summary>
        public string Style { get; set; }
        /// <summary>TagValue.</summary>
        public string Tag { get; set; }
        /// <summary>Vertex chain [[x,y],...] in drawing units.</summary>
        public List<double[]> Points { get; set; }
        /// <summary>The "From" property, or "off-page #HEX" when an off-page connector fills the empty end.</summary>
        public string From { get; set; }
        /// <summary>Same as <see cref="From"/>, for the other end.</summary>
        public string To { get; set; }
        /// <summary>Line number of the line group, or null.</summary>
        public string LineNumber { get; set; }
        /// <summary>Service of the line group, or null.</summary>
        public string Service { get; set; }
        /// <summary>Non-empty data-link properties, bookkeeping and From/To left out.</summary>
        public Dictionary<string, string> Props { get; set; }
        /// <summary>Tags (or "#HEX" when untagged) of the valves and inline items on this line.</summary>
        public List<string> Inline { get; set; }
    }

    /// <summary>
    /// Root document. <c>Items</c> and <c>Lines</c> are never null; an empty drawing is empty lists.
    /// <c>Labels</c> is just a count.
    /// </summary>
    public sealed class DrawingInfo
    {
        /// <summary>Drawing name.</summary>
        public string Drawing { get; set; }
        /// <summary>Hash of the rest of the document; see <see cref="Reader.Fingerprint"/>.</summary>
        public string Fingerprint { get; set; }
        /// <summary>Number of P&amp;ID annotations in the drawing.</summary>
        public int Labels { get; set; }
        /// <summary>Every asset in model space except labels.</summary>
        public List<ItemInfo> Items { get; set; } = new();
        /// <summary>Every line segment in model space.</summary>
        public List<LineInfo> Lines { get; set; } = new();
    }
}
