using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Autodesk.ProcessPower.DataLinks;              // DataLinksManager (PIDLINK)
using Autodesk.ProcessPower.Interop;                // PnP3dInterop, PnP3dInteropMapping
using Autodesk.ProcessPower.PnIDObjects;            // LineGroupManager (PIDDR)

namespace pidgen
{
    /// <summary>
    /// Read a P&amp;ID drawing out of an OPEN Plant 3D project and shape it for the model: the P&amp;ID (graph) side of
    /// pidgen's generative modelling. A P&amp;ID drawing becomes the input for building a model from it.
    /// Everything rides the `PnP3dInterop` C++/CLI shim over `PnP3dInterop.dll` (the documented PIDTO3D interop):
    ///
    ///   PnP3dInterop.GetPIDDrawingNames / GetPIDLineList / GetPIDLineSegmentAssets     the P&amp;ID side
    ///   PnP3dInterop.GetPIDLineGroups                                                  line groups
    ///   PnP3dInteropMapping.GetInteropMapping (+ Load)                                 the project's P&amp;ID class to 3D class mapping
    ///
    /// The result is a description of what to build, not a model: pids (from "#<line row>" / class tags), the equipment
    /// and valves with their 3D classes/sub-types, the lines with from/to and inline parts, spec/size mapped and ready to
    /// write with preview_model_changes.
    /// </summary>
    internal static class PidTo3d
    {
        /// <summary>Everything we know about a P&amp;ID item that may end up in the model.</summary>
        public sealed class PidItem
        {
            public int      Row { get; set; }                                    // AutoCAD row id the interop found it by
            public string   Tag { get; set; }
            public string   Class { get; set; }                                  // P&amp;ID class (e.g. VALVE, NOZZLE, FLANGE)
            public string   DisplayName { get; set; }
            public string   Equipment { get; set; }                              // equipment item the tag belongs to, if tagged that way
            public string   Spec { get; set; }
            public string   Size { get; set; }
            public string   Size3d { get; set; }                                 // the 3D size the P&ID size maps to, when present
            public List<string> Classes3d { get; set; }                          // 3D classes this P&ID class maps to
            public List<string> SubTypes3d { get; set; }
            public string   Position { get; set; }                               // line-segment position: From/To/In-Line/Branch
            public int?     Placed3dRow { get; set; }                            // the 3D item carrying this tag, when one exists
            public string   Placed3dTag { get; set; }
        }

        public sealed class PidLine
        {
            public int      Row { get; set; }
            public string   Tag { get; set; }
            public string   Class { get; set; }
            public string   Spec { get; set; }
            public string   Size { get; set; }
            public string   Size3d { get; set; }
            public string   Spec3d { get; set; }                                 // the project's 3D spec of the same name, when there is one
            public string   GroupTag { get; set; }
            public PidItem  From { get; set; }
            public PidItem  To { get; set; }
            public List<PidItem> Inline { get; set; } = new();                   // everything on the line that is not an endpoint or a branch
            public List<PidItem> Branches { get; set; } = new();
            public int?     Placed3dGroup { get; set; }                          // the 3D line group of this line, when one exists
        }

        public sealed class PidGroup
        {
            public int          Row { get; set; }                                // 0 for lines without a group
            public string       Tag { get; set; }
            public List<PidLine> Lines { get; set; } = new();
        }

        /// <summary>Read a P&amp;ID drawing (by name or file name) out of the open project into the shape the modelling tools take.</summary>
        public static object Read(string drawing, Log log)
        {
            // The drawing name is checked before the slow read: an unknown name throws here with
            // the list of P&ID names.
            string drawingGuid = DrawingGuid(drawing, out var drawingTitle);     // validate the name before the (slow) read
            // Mapping throws when the project has none, so no interop read happens for such a
            // project.
            var map = Mapping();                                                 // ...and the mapping, so a project without one fails before we read anything
            // An empty list here means no P&ID spec gets a Spec3d.
            var specs3d = SafeList(() => Autodesk.ProcessPower.Interop.PnP3dInterop.GetAll3dSpecs().Cast<string>().ToList());

            // Keyed by tag, ignoring case. An entry made for an equipment tag starts as a
            // placeholder with Row 0 and class "Equipment"; its list gathers that equipment's
            // nozzles.
            var items = new Dictionary<string, (PidItem first, List<PidItem> all)>(StringComparer.OrdinalIgnoreCase);   // tag -> what the P&ID calls it (equipment tag first)
            var groupsByDataRow = PnP3dInterop.GetPIDLineGroups(drawingGuid).ToDictionary(g => g.RowId, g => new PidGroup { Row = g.RowId, Tag = NullIfEmpty(g.TagValue) });
            var root = new PidGroup { Row = 0 };                                 // lines without a header: a project can have several headerless lines

            foreach (var d in PnP3dInterop.GetPIDLineList(drawingGuid).Where(d => d.PartType == Autodesk.ProcessPower.Interop.PnPInteropPIDDataItem.Type.Line).ToList())
            {
                var line = new PidLine
                {
                    Row   = d.RowId,
                    Tag   = NullIfEmpty(d.TagValue),
                    Class = d.ClassName,
                    Spec  = NullIfEmpty(d.Spec),
                    Size  = NullIfEmpty(d.Size),
                    GroupTag = Safe(() => NullIfEmpty(PnP3dInteropValidate.LineGroupTag(d.RowId, false))),
                };
                if (line.Size != null) line.Size3d = Safe(() => PnP3dInterop.Get3dEquivalentSize(line.Size));
                // Spec3d is the project's own spelling of the matching 3D spec name.
                if (line.Spec != null) line.Spec3d = specs3d.FirstOrDefault(s => string.Equals(s, line.Spec, StringComparison.OrdinalIgnoreCase));
                int lineRow = Safe(() => PnP3dInterop.Find3dLineGroup(d.RowId));
                if (lineRow > 0) line.Placed3dGroup = lineRow;

                Autodesk.ProcessPower.Interop.PnPInteropPIDDataItem[] assets;
                try
                {
                    // A null from the interop counts as a line with no assets.
                    assets = PnP3dInterop.GetPIDLineSegmentAssets(d.RowId, false, false) ?? Array.Empty<Autodesk.ProcessPower.Interop.PnPInteropPIDDataItem>();
                }
                catch (Exception ex)
                {
                    // A line whose assets cannot be read is still listed, with no ends, inline
                    // parts or branches.
                    log?.Info("line " + line.Tag + ": assets not read: " + ex.Message, false);
                    assets = Array.Empty<Autodesk.ProcessPower.Interop.PnPInteropPIDDataItem>();
                }

                foreach (var a in assets)
                {
                    var it = Item(a, map);
                    switch (a.PartType)
                    {
                        case Autodesk.ProcessPower.Interop.PnPInteropPIDDataItem.Type.Equipment:
                            if (it.Equipment != null)
                            {
                                if (!items.ContainsKey(it.Equipment))
                                    items[it.Equipment] = (new PidItem { Tag = it.Equipment, Class = "Equipment" }, new List<PidItem>());
                                // The same nozzle can be an end of several lines, so it is added
                                // only once per row id.
                                if (items[it.Equipment].all.All(n => n.Row != it.Row)) items[it.Equipment].all.Add(it);
                            }
                            AttachEnd(line, a.Position, it);
                            break;
                        case Autodesk.ProcessPower.Interop.PnPInteropPIDDataItem.Type.Asset:
                            if (it.Tag != null)
                            {
                                // The first asset seen with a tag wins. It is replaced only when
                                // the entry is still the Row 0 equipment placeholder, and the
                                // nozzles already gathered are kept.
                                if (!items.TryGetValue(it.Tag, out var prev))
                                    items[it.Tag] = (it, new List<PidItem>());
                                else if (prev.first.Row == 0)
                                    items[it.Tag] = (it, prev.all);                   // a tag can be both an equipment name and an asset tag: keep both
                            }
                            break;
                        default:
                            switch (a.Position)
                            {
                                case Autodesk.ProcessPower.Interop.PnPInteropPIDDataItem.PositionOnLine.Branch1:
                                case Autodesk.ProcessPower.Interop.PnPInteropPIDDataItem.PositionOnLine.Branch2: line.Branches.Add(it); break;
                                case Autodesk.ProcessPower.Interop.PnPInteropPIDDataItem.PositionOnLine.InLine: line.Inline.Add(it); break;
                                // Ends without an equipment tag and unknown positions are placed
                                // through AttachEnd like equipment ends.
                                default: AttachEnd(line, a.Position, it); break;          // from/to without an equipment tag, or an end we could not place
                            }
                            break;
                    }
                }

                // the group the line is written into: the line's own header first
                int groupRow = Safe(() => PnP3dInteropValidate.LineGroupRowId(d.RowId, false));
                // Fallback order for the group row: the line's header row, then the drawing's own
                // grouping, then the first group whose tag equals the line's group tag exactly
                // (case-sensitive). A row of 0 or less means not found at each step.
                if (groupRow <= 0) groupRow = GroupOf(d.RowId);                      // ...then the drawing's own grouping, when the header does not say
                if (groupRow <= 0 && line.GroupTag != null)
                    groupRow = groupsByDataRow.Values.FirstOrDefault(g => g.Tag == line.GroupTag)?.Row ?? 0;
                (groupsByDataRow.TryGetValue(groupRow, out var group) ? group : root).Lines.Add(line);
            }

            var groups = groupsByDataRow.Values.ToList();
            // The root group is listed only when some line landed in it.
            if (root.Lines.Count > 0) groups.Add(root);
            return new
            {
                drawing = drawingTitle,
                drawingGuid,
                equipment = items.Values.Select(v => new
                {
                    v.first.Tag, v.first.Row, v.first.Class, v.first.DisplayName, v.first.Classes3d,
                    v.first.Placed3dRow,
                    placed3dTag = v.first.Placed3dTag,
                    nozzles = v.all.Select(n => new { row = n.Row, tag = n.Tag, @class = n.Class, size = n.Size, size3d = n.Size3d, position = n.Position }).ToList(),
                }).OrderBy(e => e.Tag).ToList(),
                groups,
                specs3d = specs3d,                    // the project's own 3D spec list: what a P&ID spec should be compared against
                lineTagFormatsMatch = Safe(() =>
                {
                    bool exact = false;
                    // Three outcomes: "no" when the formats do not match, "partly" when they match
                    // but not exactly, "yes" when they match exactly. Any exception gives null
                    // through Safe.
                    if (!PnP3dInterop.LineGroupTagFormatsMatch(ref exact)) return "no";
                    return exact ? "yes" : "partly";
                }),
                note = "Build the model with preview_model_changes: equipment items with \"pid\": \"<equipment tag>\", "
                     + "one pipe per P&ID line with \"pid\": \"#<line row>\" (or its tag), its from/to on the 3D nozzles "
                     + "that match the P&ID line's from/to nozzles, inline valves with \"pid\": \"<valve tag>\". On apply "
                     + "the P&ID data (tags, line number, service, mapped properties) is copied onto the 3D parts: that is "
                     + "the P&ID/3D link. classes3d / subTypes3d come from the project's P&ID-to-3D class mapping; pick the "
                     + "equipment package and valve type/body to match. Items with placed3dRow already exist in a model: do not place them again.",
            };
        }

        /// <summary>A P&amp;ID data item as a <see cref="PidItem"/>: its 3D size, mapped 3D classes and sub-types, and the 3D item that already carries its tag.</summary>
        private static PidItem Item(Autodesk.ProcessPower.Interop.PnPInteropPIDDataItem d, PnP3dInteropMapping map)
        {
            var it = new PidItem
            {
                Row         = d.RowId,
                Tag         = NullIfEmpty(d.TagValue),
                Class       = d.ClassName,
                DisplayName = d.DisplayName,
                Equipment   = NullIfEmpty(d.EquipTagValue),
                Spec        = NullIfEmpty(d.Spec),
                Size        = NullIfEmpty(d.Size),
                Position    = d.Position.ToString(),
            };
            if (it.Size != null) it.Size3d = Safe(() => PnP3dInterop.Get3dEquivalentSize(it.Size));
            // SafeList never returns null, so the sub-type query below can enumerate Classes3d
            // without a check.
            it.Classes3d = SafeList(() => map.GetMapped3dClasses(d.ClassName)?.Cast<string>().ToList());
            // Sub-types are gathered for every mapped 3D class and de-duplicated. A class with no
            // sub-types contributes nothing.
            it.SubTypes3d = SafeList(() => it.Classes3d
                .SelectMany(c => map.GetMapped3dSubTypes(d.ClassName, c)?.Cast<string>() ?? Enumerable.Empty<string>())
                .Distinct()
                .ToList());
            // Equipment parts are not looked up in 3D. Only tagged non-equipment items get
            // Placed3dRow/Placed3dTag.
            if (it.Tag != null && d.PartType != Autodesk.ProcessPower.Interop.PnPInteropPIDDataItem.Type.Equipment)
            {
                // With no equipment tag the lookup gets an empty equipment name rather than null.
                // A failed lookup gives 0 through Safe and leaves the item unplaced.
                int r = Safe(() => PnP3dInterop.FindTaggedItemIn3d(it.Tag, it.Equipment ?? ""));
                if (r > 0)
                {
                    it.Placed3dRow = r;
                    it.Placed3dTag = Safe(() => PnP3dInteropValidate.Get3DTagByRowId(r));
                }
            }
            return it;
        }

        /// <summary>Row id of the Data-table row that is the line group the drawing says the line belongs to, or 0.</summary>
        private static int GroupOf(int lineRow)
        {
            try
            {
                var mgr = PnP3dInterop.GetPIDLinksManager();
                var ids = mgr.FindAcPpObjectIds(lineRow);
                // A row with no drawing objects has no group.
                if (ids.Count == 0) return 0;
                var o  = ids.First.Value;
                var db = mgr.GetDrawing(o.DwgId);
                // Without the drawing's database, the id is made from the object alone.
                var id = db != null ? mgr.MakeAcDbObjectId(o, db) : mgr.MakeAcDbObjectId(o);
                // Any failure in this lookup yields 0, which the caller treats as "no group".
                return id.IsNull ? 0 : new LineGroupManager(mgr).GroupId(id);
            }
            catch { return 0; }
        }

        /// <summary>Put an asset on the line at its end, when it is an end position: `From`/`To` first, then the spare end, else it is inline furniture.</summary>
        private static void AttachEnd(PidLine l, Autodesk.ProcessPower.Interop.PnPInteropPIDDataItem.PositionOnLine pos, PidItem it)
        {
            // Order matters: a declared From/To fills its own slot only while that slot is empty.
            // Otherwise the item takes the first empty end, and only a third end goes inline.
            // Example: two From items on one line become From and To.
            if (pos == Autodesk.ProcessPower.Interop.PnPInteropPIDDataItem.PositionOnLine.From && l.From == null) l.From = it;
            else if (pos == Autodesk.ProcessPower.Interop.PnPInteropPIDDataItem.PositionOnLine.To && l.To == null) l.To = it;
            else if (l.From == null) l.From = it;
            else if (l.To == null) l.To = it;
            else l.Inline.Add(it);                                               // an end we could not place: keep it on the line
        }

        // ---- which P&ID item an "pid" attribute means, so the model can be told to bring it in ---------------------

        /// <summary>Row id of the P&ID item (or line) a human meant by the tag: a `#<row id>`, a tag, or "equip:tag", else 0 (not in the open project).</summary>
        public static int ResolveRow(string pid)
        {
            if (string.IsNullOrWhiteSpace(pid)) return 0;
            pid = pid.Trim();
            // "#<n>" is returned as the row id without checking that the row exists. "#abc" fails
            // the parse and falls through to the tag lookup as a literal tag.
            if (pid.StartsWith("#") && int.TryParse(pid.Substring(1), out var row)) return row;
            var tag = pid; var equip = "";
            int colon = pid.IndexOf(':');
            // Only a colon after at least one character splits "equip:tag". For ":x" the colon is
            // at 0, so the whole text is the tag, and the line search below is skipped as well.
            if (colon > 0) { equip = pid.Substring(0, colon); tag = pid.Substring(colon + 1); }
            int r = Safe(() => PnP3dInterop.FindTaggedItemInPID(tag, equip));          // find an item by the tag the drawing gave it
            if (r > 0) return r;
            // Lines are searched across every P&ID drawing in the project, in the order the
            // interop lists them. The first line whose tag matches, ignoring case, wins.
            if (colon < 0)                                                       // no equipment part: look the tag up among the P&ID lines
            {
                var guids = new StringCollection();
                var names = new StringCollection();
                PnP3dInterop.GetPIDDrawingNames(guids, names);
                foreach (var g in guids)
                {
                    var l = Safe(() => PnP3dInterop.GetPIDLineList(g).FirstOrDefault(x => string.Equals(x.TagValue, tag, StringComparison.OrdinalIgnoreCase)));
                    if (l != null) return l.RowId;                                   // a line tag tells the 3D pipe what its P&ID line data is ("#<line row>")
                }
            }
            return 0;
        }

        /// <summary>
        /// Names a P&amp;ID row for messages: its tag when it has one, else "#&lt;row&gt;". A
        /// failed class lookup leaves the class blank.
        /// </summary>
        public static string Describe(int pidRow)
        {
            var cls = Safe(() => PnP3dInterop.GetPIDClassName(pidRow));
            var tag = Safe(() => PnP3dInteropValidate.GetPIDTagByRowId(pidRow));
            return tag != null && tag.Length > 0 ? $"P&ID {cls} {tag}" : $"P&ID {cls} #{pidRow}";
        }

        /// <summary>Copy the mapped attributes of the P&amp;ID row `pidRow` onto the 3D part row `modelRow`.</summary>
        public static bool CopyToPart(int pidRow, int modelRow) => Mapping().CopyPIDDataTo3d(pidRow, modelRow, true);

        /// <summary>Copy the mapped attributes of the P&amp;ID line (row id) of P&amp;ID data table row `pidLineRow` onto the 3D line group row `modelGroupRow`.</summary>
        public static bool CopyToLineGroup(int pidLineRow, int modelGroupRow) => Mapping().PushSegmentDataToLineGroup(pidLineRow, modelGroupRow);

        /// <summary>The P&amp;ID to 3D property mapping of the open project, made usable - or an <see cref="ApiException"/> that says so: without one the copy calls above have nothing to copy.</summary>
        private static PnP3dInteropMapping Mapping()
        {
            // Every copy call goes through here, so a project without a mapping fails with an
            // ApiException rather than copying nothing.
            var map = PnP3dInteropMapping.GetInteropMapping() ?? throw new ApiException("Plant 3D has no P&ID-to-3D mapping for this project.");
            // Load is tried only when the mapping is not yet loaded. A failed load names the
            // mapping file.
            if (!map.IsLoaded() && !map.Load()) throw new ApiException("The P&ID-to-3D mapping could not be loaded (" + map.GetMappingFile() + ").");
            return map;
        }

        /// <summary>The id of the project's P&amp;ID drawing named `drawing` (file name, with or without extension), with its file name in `title`.</summary>
        private static string DrawingGuid(string drawing, out string title)
        {
            var guids = new StringCollection();
            var names = new StringCollection();
            PnP3dInterop.GetPIDDrawingNames(guids, names);
            if (guids.Count == 0) throw new ApiException("The project has no P&ID drawings.");
            // The match ignores folder and extension. For example, "Area1\P-101.dwg" matches a
            // drawing named "P-101.dwg". A null name becomes empty.
            string wanted = Path.GetFileNameWithoutExtension(drawing ?? "");
            for (int i = 0; i < guids.Count; i++)
            {
                string name = names[i] ?? "";
                // The drawing matches on its name without extension, or on the full name exactly,
                // ignoring case. The first match in list order is used.
                if (string.Equals(Path.GetFileNameWithoutExtension(name), wanted, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, drawing, StringComparison.OrdinalIgnoreCase))
                {
                    title = name;
                    return guids[i];
                }
            }
            throw new ApiException($"No P&ID drawing named '{drawing}'. P&IDs: {string.Join(", ", names.Cast<string>())}.");
        }

        /// <summary>
        /// Any exception becomes the fallback, default for T. Callers read an int 0 as "not found"
        /// and a null string as "no value".
        /// </summary>
        private static T Safe<T>(Func<T> f, T fallback = default)
        {
            try { return f(); }
            catch { return fallback; }
        }

        /// <summary>
        /// Both a null result and an exception become an empty list, so callers never see null.
        /// </summary>
        private static List<string> SafeList(Func<List<string>> f)
        {
            try { return f() ?? new List<string>(); }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Turns empty interop strings into null, so the "!= null" checks treat empty and missing
        /// alike.
        /// </summary>
        private static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;
    }
}
